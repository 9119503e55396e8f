/*
 * Keeps the client's server address, tunnel mappings and UI flags, stores them as DPAPI-encrypted
 * JSON, and can sync mappings with a dashboard API. Save serializes the whole object, encrypts it
 * with machine scope and writes the same bytes to both a machine-wide and a per-user data folder.
 * Load reads one of those files, tries machine-scope and then user-scope decryption, and falls
 * back to defaults on any failure. Every Load path resets ServerIp and ServerPort to the built-in
 * values, so saved values for them are never used. RestoreFromCloudAsync replaces only Mappings
 * and then calls Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Client.Modern;

public class ClientSettings
{
    public string ServerIp { get; set; } = "203.0.113.10";
    public string ServerPort { get; set; } = "55788";
    public List<ClientMapping> Mappings { get; set; } = new();
    public bool ShowBalloonTip { get; set; } = true;
    public bool AutoStart { get; set; } = false;
    
    // Auth & Sync
    public string AuthToken { get; set; } = "";
    public string DashboardApiUrl { get; set; } = "";
    public bool DarkMode { get; set; } = true;
    public bool IsFirstRun { get; set; } = true;

    
    /// <summary>
    /// The getter creates the roaming folder as a side effect, so even Load and SettingsPath create
    /// it.
    /// </summary>
    private static string UserSettingsPath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SS_Private_Data_Link", "Client");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "client_settings.dat");
        }
    }

    /// <summary>
    /// Unlike the per-user path, this getter does not create the folder; Save creates it before
    /// writing.
    /// </summary>
    private static string ProgramDataSettingsPath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SS_Private_Data_Link", "Client");
            return Path.Combine(dir, "client_settings.dat");
        }
    }

    // Which file Load() should read.
    private static string SettingsPath
    {
        // The per-user file wins when both exist, so the machine-wide copy is read only when the
        // per-user file is absent.
        get
        {
            var user = UserSettingsPath;
            if (File.Exists(user)) return user;
            var pd = ProgramDataSettingsPath;
            if (File.Exists(pd)) return pd;
            return user; // default location when no file exists yet
        }
    }

    public void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            // LocalMachine scope with no extra entropy lets any account on this machine decrypt
            // the bytes, but not another machine.
            var encryptedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.LocalMachine);

            // Save to ProgramData
            try
            {
                var pdPath = ProgramDataSettingsPath;
                var pdDir = Path.GetDirectoryName(pdPath)!;
                if (!Directory.Exists(pdDir)) Directory.CreateDirectory(pdDir);
                // Each write has its own try, so a failure at one location does not stop the write
                // to the other.
                File.WriteAllBytes(pdPath, encryptedBytes);
            }
            catch { }

            // Also save to %APPDATA%
            try
            {
                var userPath = UserSettingsPath;
                var userDir = Path.GetDirectoryName(userPath)!;
                if (!Directory.Exists(userDir)) Directory.CreateDirectory(userDir);
                File.WriteAllBytes(userPath, encryptedBytes);
            }
            catch { }
        }
        catch (Exception) { }
    }

    public static ClientSettings Load()
    {
        try
        {
            var settingsPath = SettingsPath;
            if (!File.Exists(settingsPath)) return new ClientSettings();
            var encryptedBytes = File.ReadAllBytes(settingsPath);

            // First try: LocalMachine scope
            try
            {
                // If decryption or deserialization throws here, the user-scope attempt runs; if
                // that also throws, the outer catch returns defaults.
                var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.LocalMachine);
                var json = Encoding.UTF8.GetString(decryptedBytes);
                var settings = JsonSerializer.Deserialize<ClientSettings>(json) ?? new ClientSettings();
                // The server address from the file is discarded, so changing it only through Save
                // has no effect after the next Load.
                settings.ServerIp = "203.0.113.10";
                settings.ServerPort = "55788";
                return settings;
            }
            catch
            {
                // Second try: CurrentUser scope
                var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(decryptedBytes);
                var settings = JsonSerializer.Deserialize<ClientSettings>(json) ?? new ClientSettings();
                settings.ServerIp = "203.0.113.10";
                settings.ServerPort = "55788";
                return settings;
            }
        }
        catch (Exception) { }
        
        // Fallback on error (corruption or unreadable file)
        return new ClientSettings { ServerIp = "203.0.113.10", ServerPort = "55788" };
    }

    public async Task BackupToCloudAsync()
    {
        // Backup is skipped silently unless both the token and the API URL are set.
        if (string.IsNullOrEmpty(AuthToken) || string.IsNullOrEmpty(DashboardApiUrl)) return;
        try {
            // Only these four values go into the payload; the server address, AutoStart and
            // IsFirstRun stay local.
            var payload = JsonSerializer.Serialize(new { AuthToken, ShowBalloonTip, DarkMode, Mappings });
            var dto = new { authToken = AuthToken, agentType = "Client", settingsJson = payload };
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var apiBase = DashboardApiUrl.TrimEnd('/');
            var content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(dto), System.Text.Encoding.UTF8, "application/json");
            // The response is ignored, and timeouts or errors are swallowed, so the caller cannot
            // tell whether the backup succeeded.
            await http.PostAsync($"{apiBase}/Api/Settings/Sync", content);
        } catch {}
    }

    public async Task<bool> RestoreFromCloudAsync()
    {
        if (string.IsNullOrEmpty(AuthToken) || string.IsNullOrEmpty(DashboardApiUrl)) return false;
        try {
            var apiBase = DashboardApiUrl.TrimEnd('/');
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // The token is escaped because it travels in the query string.
            var r = await http.GetAsync($"{apiBase}/Api/Settings/Sync?token={Uri.EscapeDataString(AuthToken)}&agentType=Client");
            if (r.IsSuccessStatusCode) {
                var json = await r.Content.ReadAsStringAsync();
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("settingsJson", out var sj)) {
                    var settingsJson = sj.GetString();
                    if (!string.IsNullOrEmpty(settingsJson)) {
                        // Case-insensitive matching accepts both the PascalCase payload that
                        // BackupToCloudAsync sends and camelCase variants.
                        var cfg = System.Text.Json.JsonSerializer.Deserialize<ClientSettings>(settingsJson, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        // Only a non-empty mapping list replaces the local one; other fields in
                        // the cloud copy are ignored, and an empty list returns false without
                        // saving.
                        if (cfg != null && cfg.Mappings != null && cfg.Mappings.Count > 0) { Mappings = cfg.Mappings; Save(); return true; }
                    }
                }
            }
        } catch {}
        return false;
    }
}

/// <summary>
/// Holds one forwarding entry. Ports are kept as strings, and Mode and Protocol have no
/// initializer, so they default to Client and TCP.
/// </summary>
public class ClientMapping
{
    public string Name { get; set; } = "Default";
    public string TargetId { get; set; } = "PC1";
    public string LocalHost { get; set; } = "127.0.0.1";
    public string LocalPort { get; set; } = "3307";
    public ClientMode Mode { get; set; }
    public bool EnableCompression { get; set; } = false;
    public TransportProtocol Protocol { get; set; }
}

public enum ClientMode
{
    Client,
    Server
}

public enum TransportProtocol
{
    TCP,
    UDP
}
