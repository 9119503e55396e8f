/*
 * Runs the agent's main window: it loads the saved settings, shows the mappings in an editable and
 * filterable list, and starts one ClientMappingInstance per client mapping plus one per server
 * TargetId group. A single in-memory _settings object is shared by everything. UI edits live in
 * Mappings until SaveAllFields copies them back, saves them, backs them up to the dashboard API
 * and asks the running instances to re-register. The dashboard API URL is found by a TLS query to
 * the relay, and that URL is then used for cloud import, cloud backup and self-update. The
 * constructor runs these steps in order: load settings, create the tray, fill the UI, then hook
 * window closing so that closing hides the window. InitializeApp then connects after a short
 * delay, and a periodic loop copies instance statuses and byte counts into the UI.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WinRT.Interop;
using Windows.System;
using Microsoft.UI.Input;


namespace Client.Modern
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window, IClientStatusReporter
    {
        /// <summary>
        /// Win32 ShowWindow command values. SW_MAXIMIZE is the one passed when the constructor or
        /// the tray brings the window up.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_MAXIMIZE = 3;
        private const int SW_RESTORE = 9;

        /// <summary>
        /// P/Invoke used with the HWND from WindowNative.GetWindowHandle to show the WinUI window
        /// maximized.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static string AppVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

        /// <summary>
        /// Mappings holds every row being edited, and FilteredMappings is the visible subset.
        /// ApplyFilter puts the same object instances into both, so edits made in the filtered view
        /// land in Mappings.
        /// </summary>
        public ObservableCollection<MappingViewModel> Mappings { get; } = new();
        public ObservableCollection<MappingViewModel> FilteredMappings { get; } = new();
        /// <summary>
        /// Log lines waiting to be appended to TxtLog. Log can run on background threads, so lines
        /// are queued here and flushed on the UI thread.
        /// </summary>
        private ConcurrentQueue<string> _logQueue = new();

        /// <summary>
        /// Always assigned in the constructor, either by ClientSettings.Load or by the
        /// default-settings fallback.
        /// </summary>
        private ClientSettings _settings = null!;
        /// <summary>
        /// Status text per mapping name, matched case-insensitively. It is handed to every instance
        /// and read by the dashboard loop using m.Name. ConnectAsync replaces it with a fresh
        /// dictionary on each connect.
        /// </summary>
        private ConcurrentDictionary<string, string> _instanceStatuses = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Instances started by ConnectAsync. Disconnect stops them, SaveAllFields re-registers
        /// them, and the dashboard loop sums their byte counters.
        /// </summary>
        private List<ClientMappingInstance> _activeInstances = new();
        /// <summary>
        /// Only UpdateUiState reads this. The connect and disconnect handlers set the button states
        /// directly.
        /// </summary>
        private bool _isConnected;

        private StableTrayHelper? _trayHelper;
        /// <summary>
        /// Set once the startup delay has passed, and it keeps UpdateDashboardPeriodicallyAsync
        /// looping. Nothing in this class sets it back to false.
        /// </summary>
        private bool _isInitialized;

        public MainWindow()
        {
            this.Title = "SS Client Agent";
            DebugLog("MainWindow Constructor: Start");

            try
            {
                // This failure is rethrown because every later step uses controls that
                // InitializeComponent creates. The steps after it only log their failures and
                // carry on.
                this.InitializeComponent();
                this.SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop();
                DebugLog("InitializeComponent finished");
            }
            catch (Exception ex)
            {
                DebugLog("InitializeComponent FAILED: " + ex.Message);
                throw;
            }

            try
            {
                // An empty ServerIp is replaced with the loopback address so that the relay
                // connection always has a host. If loading throws, default settings are used.
                _settings = ClientSettings.Load();
                DebugLog("Settings loaded");
                if (string.IsNullOrEmpty(_settings.ServerIp)) _settings.ServerIp = "127.0.0.1";
            }
            catch (Exception ex)
            {
                DebugLog("Settings load FAILED: " + ex.Message);
                _settings = new ClientSettings();
            }

            try
            {
                // The tray is created before the closing hook, because once closing only hides the
                // window, the tray's open and exit actions are the way back.
                InitializeTray();
                DebugLog("MainWindow Constructor: Tray initialized");
            }
            catch (Exception ex) { DebugLog("MainWindow Constructor: Tray init FAILED: " + ex.Message); }

            try
            {
                LoadSettingsToUi();
                TxtVersion.Text = "Version: " + AppVersion;
                DebugLog("MainWindow Constructor: UI populated");
            }
            catch (Exception ex) { DebugLog("MainWindow Constructor: UI population FAILED: " + ex.Message); }

            try
            {
                // Gets the AppWindow from the native handle so the icon can be set and the Closing
                // event hooked. A failure here only costs the icon and the hide-on-close
                // behaviour.
                var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
                var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);
                if (appWindow != null)
                {
                    appWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "tray_icon.ico"));
                    appWindow.Closing += AppWindow_Closing;
                    DebugLog("MainWindow Constructor: Closing hook registered");
                }
            }
            catch (Exception ex) { DebugLog("MainWindow Constructor: Closing hook FAILED: " + ex.Message); }

            // _isConnected is still false here, so Connect starts enabled and Disconnect disabled.
            UpdateUiState();

            bool isAutoStart = Environment.GetCommandLineArgs().Any(a => a.Equals("--autostart", StringComparison.OrdinalIgnoreCase));
            // Settings count as present only with a token and after at least one save, because
            // SaveAllFields is what clears IsFirstRun.
            bool hasSettings = !string.IsNullOrEmpty(_settings.AuthToken) && !_settings.IsFirstRun;

            // The constructor itself shows the window only on a manual start without usable
            // settings. With --autostart, or after a token has been saved once, it leaves the
            // window's visibility alone.
            if (!hasSettings && !isAutoStart)
            {
                ShowWindow(WindowNative.GetWindowHandle(this), SW_MAXIMIZE);
            }
            // Not awaited, so the constructor returns at once. The connection starts after
            // InitializeApp's delay.
            InitializeApp();
        }

        /// <summary>
        /// Appends to startup_debug.txt in the application folder. Unlike Log, it needs no
        /// controls, so it works before InitializeComponent, and any write error is swallowed so
        /// logging can never break startup.
        /// </summary>
        private void DebugLog(string message)
        {
            try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "startup_debug.txt"), $"[{DateTime.Now:HH:mm:ss}] [MainWindow] {message}\n"); } catch { }
        }

        private async Task InitializeApp()
        {
            // The delay lets construction finish before ConnectAsync touches StatusText and the
            // badge. _isInitialized is set first so that the dashboard loop started by
            // ConnectAsync actually runs.
            await Task.Delay(500);
            _isInitialized = true;
            ConnectAsync();
        }

        private void MainWindow_Activated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs args) { }

        private void UpdateUiState()
        {
            BtnConnect.IsEnabled = !_isConnected;
            BtnDisconnect.IsEnabled = _isConnected;
        }

        /// <summary>
        /// The open callback is run through DispatcherQueue before ShowWindow and Activate touch
        /// the window. Exit calls Application.Current.Exit, which is the path out of the app
        /// because closing only hides the window.
        /// </summary>
        private void InitializeTray()
        {
            try { _trayHelper = new StableTrayHelper(() => DispatcherQueue.TryEnqueue(() => { DebugLog("Tray: Open requested"); ShowWindow(WindowNative.GetWindowHandle(this), SW_MAXIMIZE); Activate(); }), () => { DebugLog("Tray: Exit requested"); Application.Current.Exit(); }); }
            catch (Exception ex) { DebugLog("InitializeTray FAILED: " + ex.Message); }
        }

        /// <summary>
        /// Copies _settings into the controls and rebuilds the mapping rows. Import, reload and
        /// cloud import all call it after _settings changes.
        /// </summary>
        private void LoadSettingsToUi()
        {
            try
            {
                if (PbAuthToken != null && _settings != null)
                {
                    PbAuthToken.Password = _settings.AuthToken;
                    CbAutoStart.IsChecked = _settings.AutoStart;
                    // Brings the startup registration in line with the saved AutoStart flag,
                    // registering or unregistering only when the two disagree.
                    if (_settings.AutoStart && !StartupHelper.IsRegistered()) StartupHelper.Register();
                    else if (!_settings.AutoStart && StartupHelper.IsRegistered()) StartupHelper.Unregister();
                    bool isTask = StartupHelper.IsBootTaskRegistered();
                    // The button label reflects whether a boot task is currently registered, not
                    // any saved flag.
                    BtnBootTask.Content = isTask ? "Unregister System Boot Task" : "Register as System Boot Task (Admin)";
                }

                Mappings.Clear();
                if (_settings?.Mappings != null)
                {
                    foreach (var m in _settings.Mappings)
                    {
                        Mappings.Add(new MappingViewModel { Name = m.Name ?? "Default", Mode = m.Mode.ToString(), TargetId = m.TargetId ?? "PC1", HostIp = m.LocalHost ?? "127.0.0.1", LocalPort = m.LocalPort ?? "3306", Protocol = m.Protocol.ToString().ToUpper(), Compression = m.EnableCompression, Status = "Ready" });
                    }
                }
                // The rows are new objects, so the filtered view has to be rebuilt and the mapping
                // count refreshed.
                ApplyFilter();
                UpdateDashboardStats();
            }
            catch (Exception ex) { DebugLog("LoadSettingsToUi FAILED: " + ex.Message); }
        }

        /// <summary>
        /// Shows the number of configured rows, not the number of running instances.
        /// </summary>
        private void UpdateDashboardStats() { if (TxtActiveMappings != null) TxtActiveMappings.Text = Mappings.Count.ToString(); }

        private void AppWindow_Closing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
        {
            DebugLog("AppWindow_Closing: Hiding window");
            // Cancelling the close and hiding the window keeps the app and its tunnels running in
            // the background.
            args.Cancel = true;
            AppWindow.Hide();
        }

        /// <summary>
        /// The new row has compression on and empty fields. It lives only in Mappings until
        /// SaveAllFields, where an empty Mode and Protocol become Client and TCP.
        /// </summary>
        private void BtnAddMapping_Click(object sender, RoutedEventArgs e) { DispatcherQueue.TryEnqueue(() => { Mappings.Add(new MappingViewModel { Compression = true }); ApplyFilter(); UpdateDashboardStats(); }); }

        private void BtnDeleteMapping_Click(object sender, RoutedEventArgs e)
        {
            // Acts on the selected row. ApplyFilter then drops it from the visible list, and it
            // leaves the saved settings only on the next save.
            if (LvMappings.SelectedItem is MappingViewModel m) { Mappings.Remove(m); ApplyFilter(); UpdateDashboardStats(); }
        }

        private void BtnSaveMappings_Click(object sender, RoutedEventArgs e) { SaveAllFields(); }

        /// <summary>
        /// Replaces the whole settings object with a JSON file chosen by the user, saves it and
        /// refreshes the UI. Running instances keep the settings object they were created with
        /// until the next ConnectAsync.
        /// </summary>
        private async void BtnImportSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker();
                picker.FileTypeFilter.Add(".json");
                picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;

                // Initialize with window handle for WinUI 3
                var hwnd = WindowNative.GetWindowHandle(this);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

                var file = await picker.PickSingleFileAsync();
                if (file != null)
                {
                    var json = await File.ReadAllTextAsync(file.Path);
                    // Property names match case-insensitively. A file holding JSON null leaves the
                    // settings unchanged, and malformed JSON ends in the catch below.
                    var newSettings = JsonSerializer.Deserialize<ClientSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (newSettings != null)
                    {
                        _settings = newSettings;
                        _settings.Save();
                        LoadSettingsToUi();
                        DebugLog($"Settings imported from {file.Path}");
                    }
                }
            }
            catch (Exception ex) { DebugLog("Import FAILED: " + ex.Message); Log("Import Error: " + ex.Message); }
        }

        /// <summary>
        /// Pulls the settings stored on the dashboard for the token typed in the box, which may
        /// differ from the saved one. If the dashboard URL is unknown, it is first discovered
        /// through the relay.
        /// </summary>
        private async void BtnImportCloud_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(PbAuthToken.Password))
            {
                ShowTrayNotification("Import Failed", "Auth Token is required.");
                return;
            }

            Log("Connecting to relay for cloud import...");
            // Re-enabled in the finally block, which also covers the early returns.
            BtnImportCloud.IsEnabled = false;

            try
            {
                // 1. Discovery via relay IP/Port
                if (string.IsNullOrEmpty(_settings.DashboardApiUrl))
                {
                    // A discovered URL is saved so that later imports, backups and update checks
                    // skip the relay query.
                    var url = await FetchDashboardUrlFromRelayAsync(PbAuthToken.Password);
                    if (!string.IsNullOrEmpty(url))
                    {
                        _settings.DashboardApiUrl = url;
                        _settings.Save();
                    }
                    else
                    {
                        Log($"Could not fetch Dashboard URL from relay ({_settings.ServerIp}:{_settings.ServerPort}).");
                        var err = new Microsoft.UI.Xaml.Controls.InfoBar
                        {
                            Title = "Discovery Failed",
                            Message = $"Could not locate Dashboard. Check Relay connection at {_settings.ServerIp}:{_settings.ServerPort}.",
                            Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error,
                            IsOpen = true
                        };
                        // The container is cleared first, so it shows one message at a time.
                        SettingsMessageContainer.Children.Clear();
                        SettingsMessageContainer.Children.Add(err);
                        BtnImportCloud.IsEnabled = true;
                        return;
                    }
                }

                // 2. Fetch from Dashboard using /Sync
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);
                // Trailing slashes are trimmed before the path is added. For example, a base URL
                // ending in "/" still gives one "/Api/Settings/Sync?token=…&agentType=Client",
                // with the token escaped.
                var apiBase = _settings.DashboardApiUrl.TrimEnd('/');
                var syncUrl = $"{apiBase}/Api/Settings/Sync?token={Uri.EscapeDataString(PbAuthToken.Password)}&agentType=Client";

                var res = await client.GetAsync(syncUrl);
                if (res.IsSuccessStatusCode)
                {
                    var json = await res.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    // The response must be an object with a settingsJson string. Without that
                    // property nothing changes and no message is shown, and a non-string value
                    // makes GetString throw into the catch.
                    if (root.TryGetProperty("settingsJson", out var configProp))
                    {
                        var configJson = configProp.GetString();
                        if (!string.IsNullOrEmpty(configJson))
                        {
                            // Any exception rethrown by ProcessCloudSettings lands in the catch
                            // below, so no success message is shown.
                            ProcessCloudSettings(configJson);
                            Log("✓ Settings imported from cloud.");
                            var info = new Microsoft.UI.Xaml.Controls.InfoBar { Title = "Import Successful", Message = "Settings imported from cloud.", Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success, IsOpen = true };
                            SettingsMessageContainer.Children.Clear();
                            SettingsMessageContainer.Children.Add(info);
                        }
                        else
                        {
                            Log("No settings found in cloud for this token.");
                            var warn = new Microsoft.UI.Xaml.Controls.InfoBar { Title = "No Settings Found", Message = "Cloud profile is empty.", Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning, IsOpen = true };
                            SettingsMessageContainer.Children.Clear();
                            SettingsMessageContainer.Children.Add(warn);
                        }
                    }
                    // Returning from here still runs the finally block.
                    return;
                }
                else
                {
                    Log($"Cloud Import failed: {res.StatusCode} from {apiBase}/Api/Settings/Sync");
                    var info = new Microsoft.UI.Xaml.Controls.InfoBar { Title = "Import Failed", Message = $"Server returned {res.StatusCode}", Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error, IsOpen = true };
                    SettingsMessageContainer.Children.Clear();
                    SettingsMessageContainer.Children.Add(info);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log("Import Error: " + ex.Message);
                ShowTrayNotification("Error", ex.Message);
            }
            finally
            {
                BtnImportCloud.IsEnabled = true;
            }
        }

        /// <summary>
        /// Merges cloud JSON into the current settings, reading only ShowBalloonTip, DarkMode and
        /// Mappings, so the token and relay address stay local. The settings are saved and the UI
        /// reloaded only when Mappings is present. A JSON with just the two flags changes them in
        /// memory without saving.
        /// </summary>
        private void ProcessCloudSettings(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // GetBoolean throws if the value is not a JSON boolean, which aborts the import
                // through the rethrow below.
                if (root.TryGetProperty("ShowBalloonTip", out var sbt)) _settings.ShowBalloonTip = sbt.GetBoolean();
                if (root.TryGetProperty("DarkMode", out var dm)) _settings.DarkMode = dm.GetBoolean();

                if (root.TryGetProperty("Mappings", out var mappingsElem))
                {
                    // The mapping list is replaced wholesale, not merged. An empty array leaves no
                    // mappings.
                    _settings.Mappings.Clear();
                    foreach (var el in mappingsElem.EnumerateArray())
                    {
                        // Missing or non-string, non-number values fall back to these defaults.
                        var modeStr = GetSafeString(el, "Mode", "Client");
                        var protoStr = GetSafeString(el, "Protocol", "TCP");

                        // The TryParse results are ignored. On failure the out value is the enum's
                        // zero value, and the overload used is case-sensitive, so "server" fails
                        // while "Server" or numeric text such as "1" parses.
                        Enum.TryParse<ClientMode>(modeStr, out ClientMode modeEnum);
                        Enum.TryParse<TransportProtocol>(protoStr, out TransportProtocol protoEnum);

                        // Compression is on only for a literal JSON true. A missing key, false or
                        // a string all give false. LocalPort defaults to "3307" here, not the
                        // "3306" used by LoadSettingsToUi.
                        var mapping = new ClientMapping
                        {
                            Name = GetSafeString(el, "Name", ""),
                            Mode = modeEnum,
                            TargetId = GetSafeString(el, "TargetId", ""),
                            LocalHost = GetSafeString(el, "LocalHost", "127.0.0.1"),
                            LocalPort = GetSafeString(el, "LocalPort", "3307"),
                            Protocol = protoEnum,
                            EnableCompression = el.TryGetProperty("EnableCompression", out var c) && c.ValueKind == JsonValueKind.True
                        };
                        _settings.Mappings.Add(mapping);
                    }
                    // Reloading gives every imported row Status "Ready" and refreshes the filter
                    // and count.
                    _settings.Save();
                    LoadSettingsToUi();
                }
            }
            catch (Exception ex)
            {
                Log("Error parsing cloud settings: " + ex.Message);
                throw; // The caller reports the failed import instead of a success
            }
        }

        /// <summary>
        /// Pushes the token, the two flags and the mappings to the dashboard. It returns silently
        /// when the token or dashboard URL is missing, and the URL is set only by discovery or an
        /// imported file.
        /// </summary>
        private async Task AutoBackupToCloudAsync()
        {
            if (string.IsNullOrEmpty(_settings.AuthToken) || string.IsNullOrEmpty(_settings.DashboardApiUrl)) return;

            try
            {
                Log("Starting cloud backup...");
                // Prepare data: send the network settings as a JSON string
                var onlyNetwork = new
                {
                    AuthToken = _settings.AuthToken,
                    ShowBalloonTip = _settings.ShowBalloonTip,
                    DarkMode = _settings.DarkMode,
                    Mappings = _settings.Mappings
                };
                // Serialized with default options, so property names keep their C# casing, which
                // is what ProcessCloudSettings looks up on import.
                string configJson = System.Text.Json.JsonSerializer.Serialize(onlyNetwork);

                // The settings travel as a JSON string inside the payload, matching the
                // settingsJson string that the GET side returns.
                var payload = new
                {
                    token = _settings.AuthToken,
                    agentType = "Client",
                    configJson = configJson
                };

                using var client = new HttpClient();
                // SaveAllFields does not await this call, so failures are only logged and the
                // short timeout bounds how long it stays pending.
                client.Timeout = TimeSpan.FromSeconds(5);
                string apiBase = _settings.DashboardApiUrl.TrimEnd('/');
                var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

                // Same endpoint as the cloud import: POST stores the settings and GET retrieves
                // them.
                var response = await client.PostAsync($"{apiBase}/Api/Settings/Sync", content);
                if (response.IsSuccessStatusCode)
                {
                    Log("✓ Cloud backup completed successfully.");
                }
                else
                {
                    var err = await response.Content.ReadAsStringAsync();
                    Log($"✗ Cloud backup failed: {response.StatusCode} - {err}");
                }
            }
            catch (Exception ex)
            {
                Log($"✗ Cloud backup error: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads a property as text. Strings are returned as-is and numbers as their raw JSON text,
        /// e.g. 3307 becomes "3307". Missing, null, boolean, object and array values give
        /// defaultVal.
        /// </summary>
        private string GetSafeString(JsonElement el, string propName, string defaultVal)
        {
            if (!el.TryGetProperty(propName, out var prop)) return defaultVal;
            if (prop.ValueKind == JsonValueKind.String) return prop.GetString() ?? defaultVal;
            if (prop.ValueKind == JsonValueKind.Number) return prop.GetRawText();
            return defaultVal;
        }

        /// <summary>
        /// Opens a TLS connection to the relay, sends one query line and parses one reply. Any
        /// timeout, error or unexpected reply returns null, which BtnImportCloud_Click treats as a
        /// discovery failure.
        /// </summary>
        private async Task<string?> FetchDashboardUrlFromRelayAsync(string authToken)
        {
            try
            {
                using var client = new TcpClient();
                Log($"Attempting to connect to Relay at {_settings.ServerIp}:{_settings.ServerPort}...");
                // A non-numeric ServerPort makes int.Parse throw, and the catch below turns that
                // into null.
                var connectTask = client.ConnectAsync(_settings.ServerIp, int.Parse(_settings.ServerPort));
                // A 5-second timeout is made by racing the connect against Task.Delay. On timeout,
                // disposing the client at the end of the using ends the pending connect.
                if (await Task.WhenAny(connectTask, Task.Delay(5000)) != connectTask)
                {
                    Log("Connection to Relay timed out.");
                    return null;
                }
                // Awaiting the finished task rethrows any connect error into the catch.
                await connectTask;

                // Certificate checks are delegated to ClientMappingInstance.IsRelayCertificate,
                // and the name passed to AuthenticateAsClientAsync is the fixed "Tunnel", not
                // ServerIp.
                using var sslStream = new SslStream(client.GetStream(), false, ClientMappingInstance.IsRelayCertificate);
                await sslStream.AuthenticateAsClientAsync("Tunnel");

                // The query is one newline-terminated line: the command word, a space and the
                // token.
                var cmd = $"QUERY_DASHBOARD {authToken}\n";
                await sslStream.WriteAsync(Encoding.UTF8.GetBytes(cmd));

                // Only the bytes returned by a single read, at most 1024, are examined. The read
                // gets the same 5-second race as the connect.
                var buffer = new byte[1024];
                var readTask = sslStream.ReadAsync(buffer, 0, buffer.Length);
                if (await Task.WhenAny(readTask, Task.Delay(5000)) != readTask)
                {
                    Log("Timeout waiting for Dashboard URL response.");
                    return null;
                }

                int n = await readTask;
                var resp = Encoding.UTF8.GetString(buffer, 0, n);
                Log("Relay Response: " + resp.Trim());

                if (resp.Contains("DASHBOARD_URL="))
                {
                    // The reply is split on spaces, CR and LF, and the first token with the prefix
                    // is used. For example, "OK DASHBOARD_URL=abc\n" gives "abc", while a bare
                    // "DASHBOARD_URL=" gives an empty string, which is logged and returned.
                    var url = resp.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                                  .FirstOrDefault(p => p.StartsWith("DASHBOARD_URL="))?
                                  .Substring("DASHBOARD_URL=".Length);
                    if (string.IsNullOrEmpty(url)) Log("Relay returned empty Dashboard URL.");
                    return url;
                }
                else
                {
                    Log("Relay response did not contain DASHBOARD_URL. Ensure Relay has DashboardApiUrl configured.");
                }
            }
            catch (Exception ex)
            {
                Log($"FetchDashboardUrl Error: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Re-reads the settings from disk, discarding unsaved row edits and any settings changed
        /// only in memory.
        /// </summary>
        private void BtnReloadSettings_Click(object sender, RoutedEventArgs e) { _settings = ClientSettings.Load(); LoadSettingsToUi(); Log("Settings reloaded."); }

        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e) { SaveAllFields(); }

        /// <summary>
        /// Applies the startup registration immediately. The flag itself reaches disk only on the
        /// next save, and the handler does nothing while _settings is still null.
        /// </summary>
        private void CbAutoStart_Changed(object sender, RoutedEventArgs e) { if (_settings == null) return; _settings.AutoStart = CbAutoStart.IsChecked ?? false; if (_settings.AutoStart) StartupHelper.Register(); else StartupHelper.Unregister(); }

        /// <summary>
        /// Toggles the boot task. The settings are saved before registering, and the label is
        /// refreshed on the UI thread after a 2-second delay by re-reading the registration, not
        /// assumed from the call.
        /// </summary>
        private void BtnBootTask_Click(object sender, RoutedEventArgs e)
        {
            if (StartupHelper.IsBootTaskRegistered()) StartupHelper.UnregisterBootTask();
            else { _settings.Save(); StartupHelper.RegisterBootTask(); }
            _ = Task.Run(async () => { await Task.Delay(2000); DispatcherQueue.TryEnqueue(() => { var isTask = StartupHelper.IsBootTaskRegistered(); BtnBootTask.Content = isTask ? "Unregister System Boot Task" : "Register as System Boot Task (Admin)"; }); });
        }

        /// <summary>
        /// Stops the instances but leaves them in _activeInstances. Until the next ConnectAsync
        /// clears the list, their counters still feed the bandwidth total and SaveAllFields still
        /// calls ReRegisterAsync on them.
        /// </summary>
        private void BtnDisconnect_Click(object sender, RoutedEventArgs e) { foreach (var instance in _activeInstances) instance.Stop(); StatusText.Text = "Disconnected"; StatusBadge.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray); BtnConnect.IsEnabled = true; BtnDisconnect.IsEnabled = false; }

        /// <summary>
        /// Validates the rows, copies them into _settings, saves, starts a cloud backup and asks
        /// the running instances to re-register. Each message is created twice because one XAML
        /// element can have only one parent, and both message areas show it.
        /// </summary>
        private void SaveAllFields()
        {
            try
            {
                DebugLog("SaveAllFields: Started");
                this.Log("Saving settings...");
                // The token is copied before validation, so a failed validation still leaves the
                // new token in memory, though unsaved.
                if (PbAuthToken != null) _settings.AuthToken = PbAuthToken.Password;

                foreach (var m in Mappings)
                {
                    // Only the space character is checked. The first offending row stops the save
                    // before _settings.Mappings is touched.
                    if (!string.IsNullOrEmpty(m.Name) && m.Name.Contains(" "))
                    {
                        var err = new Microsoft.UI.Xaml.Controls.InfoBar { Title = "Validation Failed", Message = $"Name '{m.Name}' contains spaces. Please use underscores or camelCase instead.", Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error, IsOpen = true };
                        MappingsMessageContainer.Children.Clear();
                        MappingsMessageContainer.Children.Add(err);
                        
                        var err2 = new Microsoft.UI.Xaml.Controls.InfoBar { Title = "Validation Failed", Message = $"Name '{m.Name}' contains spaces. Please use underscores or camelCase instead.", Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error, IsOpen = true };
                        SettingsMessageContainer.Children.Clear();
                        SettingsMessageContainer.Children.Add(err2);
                        return;
                    }
                    if (!string.IsNullOrEmpty(m.TargetId) && m.TargetId.Contains(" "))
                    {
                        var err = new Microsoft.UI.Xaml.Controls.InfoBar { Title = "Validation Failed", Message = $"Target ID '{m.TargetId}' contains spaces. Please use underscores or camelCase instead.", Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error, IsOpen = true };
                        MappingsMessageContainer.Children.Clear();
                        MappingsMessageContainer.Children.Add(err);
                        
                        var err2 = new Microsoft.UI.Xaml.Controls.InfoBar { Title = "Validation Failed", Message = $"Target ID '{m.TargetId}' contains spaces. Please use underscores or camelCase instead.", Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error, IsOpen = true };
                        SettingsMessageContainer.Children.Clear();
                        SettingsMessageContainer.Children.Add(err2);
                        return;
                    }
                }

                // Rows are converted back to settings: Mode "Server" becomes Server and anything
                // else Client, and Protocol "UDP" becomes UDP and anything else TCP.
                _settings.Mappings.Clear();
                foreach (var m in Mappings) { _settings.Mappings.Add(new ClientMapping { Name = m.Name, Mode = m.Mode == "Server" ? ClientMode.Server : ClientMode.Client, TargetId = m.TargetId, LocalHost = m.HostIp, LocalPort = m.LocalPort, Protocol = m.Protocol == "UDP" ? TransportProtocol.UDP : TransportProtocol.TCP, EnableCompression = m.Compression }); }
                // Clearing IsFirstRun makes the next start count as having settings, provided a
                // token is present.
                _settings.IsFirstRun = false;
                _settings.Save();

                // Trigger cloud sync
                _ = AutoBackupToCloudAsync();

                // Live hot-reload the active instances
                Log("Settings saved successfully. Triggering hot-reload...");
                foreach (var instance in _activeInstances)
                {
                    // Only already-running instances are re-registered. Added or removed rows get
                    // or lose their instance only on the next ConnectAsync.
                    _ = Task.Run(async () => await instance.ReRegisterAsync());
                }

                var info = new Microsoft.UI.Xaml.Controls.InfoBar { Title = "Success", Message = "Settings saved locally.", Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success, IsOpen = true };
                SettingsMessageContainer.Children.Clear();
                SettingsMessageContainer.Children.Add(info);

                var info2 = new Microsoft.UI.Xaml.Controls.InfoBar { Title = "Success", Message = "Settings saved locally.", Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success, IsOpen = true };
                MappingsMessageContainer.Children.Clear();
                MappingsMessageContainer.Children.Add(info2);

                DebugLog("SaveAllFields: Finished");
            }
            catch (Exception ex)
            {
                this.Log("Save error: " + ex.Message);
                // Save errors, e.g. from _settings.Save, are shown in both message areas, like the
                // success messages.
                var err = new Microsoft.UI.Xaml.Controls.InfoBar { Title = "Save Failed", Message = "Error: " + ex.Message, Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error, IsOpen = true };
                SettingsMessageContainer.Children.Clear();
                SettingsMessageContainer.Children.Add(err);

                var err2 = new Microsoft.UI.Xaml.Controls.InfoBar { Title = "Save Failed", Message = "Error: " + ex.Message, Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error, IsOpen = true };
                MappingsMessageContainer.Children.Clear();
                MappingsMessageContainer.Children.Add(err2);

                DebugLog("SaveAllFields ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds every tunnel instance from the saved settings, not from unsaved rows. It is
        /// called at startup by InitializeApp and by the Connect button, and contains no awaits.
        /// </summary>
        private async void ConnectAsync()
        {
            try
            {
                DebugLog("ConnectAsync: Started");
                Log("Starting client instances...");
                StatusText.Text = "Connecting...";
                StatusBadge.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange);
                // Old instances are stopped and dropped before new ones are built, so a reconnect
                // never leaves two instances for the same mapping in the list.
                foreach (var instance in _activeInstances) instance.Stop();
                _activeInstances.Clear();
                // Stopped instances may still write their last status; they write it to the old set.
                _instanceStatuses = new(StringComparer.OrdinalIgnoreCase);

                if (_settings?.Mappings != null)
                {
                    // Server-mode mappings are grouped by TargetId, and each group gets one
                    // instance with its first mapping plus the whole group. For example, server
                    // mappings with TargetIds A, A and B give two instances, and each client
                    // mapping gets its own.
                    var serverGroups = _settings.Mappings.Where(m => m.Mode == ClientMode.Server).GroupBy(m => m.TargetId);
                    foreach (var group in serverGroups)
                    {
                        var instance = new ClientMappingInstance(group.First(), _settings, this, _instanceStatuses, group.ToList());
                        _activeInstances.Add(instance);
                        // StartAsync runs on the thread pool. Its failures are not observed here
                        // and surface only through the status reporter.
                        _ = Task.Run(() => instance.StartAsync());
                    }
                    foreach (var m in _settings.Mappings.Where(m => m.Mode == ClientMode.Client))
                    {
                        var instance = new ClientMappingInstance(m, _settings, this, _instanceStatuses);
                        _activeInstances.Add(instance);
                        _ = Task.Run(() => instance.StartAsync());
                    }
                }

                BtnConnect.IsEnabled = false;
                BtnDisconnect.IsEnabled = true;

                // Every call that reaches here starts another dashboard loop, and the loops run
                // while _isInitialized stays true.
                _ = Task.Run(UpdateDashboardPeriodicallyAsync);
                DebugLog("ConnectAsync: Finished");
            }
            catch (Exception ex)
            {
                DebugLog("ConnectAsync CRITICAL ERROR: " + ex.Message);
                Log("Critical connection error: " + ex.Message);
            }
        }

        /// <summary>
        /// Every 5 seconds it queues a low-priority UI update. Bandwidth is the integer KB total of
        /// sent plus received, e.g. 3000 + 2000 bytes gives "4 KB". Statuses are copied onto rows
        /// by name, so rows sharing a name show the same status.
        /// </summary>
        private async Task UpdateDashboardPeriodicallyAsync()
        {
            while (_isInitialized)
            {
                try
                {
                    await Task.Delay(5000);
                    DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
                    {
                        try
                        {
                            // _activeInstances is read inside the UI-thread lambda, the same
                            // thread that ConnectAsync uses to replace its contents.
                            long totalSent = _activeInstances.Sum(i => i.BytesSent);
                            long totalReceived = _activeInstances.Sum(i => i.BytesReceived);
                            TxtBandwidth.Text = $"{(totalSent + totalReceived) / 1024} KB";

                            foreach (var m in Mappings)
                            {
                                if (_instanceStatuses.TryGetValue(m.Name, out var status))
                                {
                                    m.Status = status;
                                }
                            }
                        }
                        catch { /* ignore UI thread errors */ }
                    });
                }
                catch { }
            }
        }

        private void Filter_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        /// <summary>
        /// Every non-empty filter box must match (AND), each as a case-insensitive substring, e.g.
        /// port filter "33" keeps both "3306" and "3307". Empty boxes, or boxes that are still
        /// null, match everything.
        /// </summary>
        private void ApplyFilter()
        {
            if (Mappings == null || FilteredMappings == null) return;
            string fName = FilterName?.Text?.Trim() ?? "";
            string fId = FilterTargetId?.Text?.Trim() ?? "";
            string fIp = FilterHostIp?.Text?.Trim() ?? "";
            string fPort = FilterLocalPort?.Text?.Trim() ?? "";
            string fStatus = FilterStatus?.Text?.Trim() ?? "";

            var filtered = Mappings.Where(m =>
                (string.IsNullOrEmpty(fName) || (m.Name ?? "").Contains(fName, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrEmpty(fId) || (m.TargetId ?? "").Contains(fId, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrEmpty(fIp) || (m.HostIp ?? "").Contains(fIp, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrEmpty(fPort) || (m.LocalPort ?? "").Contains(fPort, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrEmpty(fStatus) || (m.Status ?? "").Contains(fStatus, StringComparison.OrdinalIgnoreCase))
            ).ToList();

            // The collection is updated in place rather than replaced, so the bound list keeps its
            // selection. Iterating backwards keeps RemoveAt from shifting indices not yet checked.
            for (int i = FilteredMappings.Count - 1; i >= 0; i--)
            {
                if (!filtered.Contains(FilteredMappings[i])) FilteredMappings.RemoveAt(i);
            }
            // Newly matching rows are appended at the end, so their order can differ from
            // Mappings.
            foreach (var item in filtered)
            {
                if (!FilteredMappings.Contains(item)) FilteredMappings.Add(item);
            }
        }

        /// <summary>
        /// Win32 virtual-key code for Tab and the key-up flag used by keybd_event.
        /// </summary>
        private const byte VK_TAB = 0x09;
        private const uint KEYEVENTF_KEYUP = 0x0002;
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, uint dwExtraInfo);

        /// <summary>
        /// Enter in a mapping field is consumed and replaced by a synthesized Tab press and
        /// release, which moves focus to the next field. The keystroke is queued so it is sent
        /// after the current key event finishes.
        /// </summary>
        private void MappingControl_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
            {
                e.Handled = true;
                DispatcherQueue.TryEnqueue(() =>
                {
                    keybd_event(VK_TAB, 0, 0, 0);
                    keybd_event(VK_TAB, 0, KEYEVENTF_KEYUP, 0);
                });
            }
        }

        private void BtnConnect_Click(object sender, RoutedEventArgs e) { ConnectAsync(); }

        /// <summary>
        /// Status callback for the instances, marshalled to the UI thread. Matching is by
        /// substring: text containing "Active", "Failed" or "Disconnected" is logged, and only
        /// "Active" changes the header to a green "Online". Failures do not change the badge here.
        /// </summary>
        public void UpdateStatus(string status)
        {
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                if (status.Contains("Active") || status.Contains("Failed") || status.Contains("Disconnected"))
                {
                    this.Log("[Status] " + status);
                }

                if (status.Contains("Active")) 
                { 
                    StatusText.Text = "Online"; 
                    StatusBadge.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Green); 
                }
            });
        }

        /// <summary>
        /// Does nothing when the tray could not be created.
        /// </summary>
        public void ShowTrayNotification(string title, string message) { _trayHelper?.ShowBalloon(title, message); }

        /// <summary>
        /// Timestamps the line and queues it. The caller that sees the queue holding exactly one
        /// line schedules a flush that drains every line queued by then into one TextBox append.
        /// For example, three quick calls cause one scheduled flush that appends all three.
        /// </summary>
        private void Log(string message)
        {
            string line = $"[{DateTime.Now:HH:mm:ss}] {message}\r\n";
            _logQueue.Enqueue(line);
            if (_logQueue.Count == 1)
            {
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
                {
                    var batch = new StringBuilder();
                    while (_logQueue.TryDequeue(out var item)) batch.Append(item);
                    if (batch.Length > 0)
                    {
                        TxtLog.Text += batch.ToString();
                        // Past 50000 characters only the last 40000 are kept, so the log cannot
                        // grow without bound. The caret is then moved to the end.
                        if (TxtLog.Text.Length > 50000) TxtLog.Text = TxtLog.Text.Substring(TxtLog.Text.Length - 40000);
                        TxtLog.Select(TxtLog.Text.Length, 0);
                    }
                });
            }
        }

        /// <summary>
        /// Reads version.txt under the dashboard URL and, if a newer version exists, offers to
        /// download it. The one InfoBar is updated in place for each outcome, and any failure,
        /// including an empty URL, ends up as the error message.
        /// </summary>
        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            var updateInfo = new Microsoft.UI.Xaml.Controls.InfoBar { Title = "Checking...", Message = "Checking for updates...", Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational, IsOpen = true };
            SettingsMessageContainer.Children.Clear();
            SettingsMessageContainer.Children.Add(updateInfo);
            BtnCheckUpdate.IsEnabled = false;
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(5);
                var url = _settings.DashboardApiUrl.Trim().TrimEnd('/');
                // Checked after trimming, so a URL made only of spaces or slashes also counts as
                // not configured.
                if (string.IsNullOrEmpty(url)) throw new Exception("Dashboard API URL not configured.");

                var versionUrl = $"{url}/Updates/Client/version.txt";
                var response = await client.GetAsync(versionUrl);
                if (response.IsSuccessStatusCode)
                {
                    var latestVersion = (await response.Content.ReadAsStringAsync()).Trim();
                    if (IsNewerVersion(latestVersion, AppVersion))
                    {
                        updateInfo.Title = "Update Available";
                        updateInfo.Message = $"Version {latestVersion} is available.";
                        updateInfo.Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning;

                        // A ContentDialog needs the window's XamlRoot to know where to display.
                        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                        {
                            Title = "Update Available",
                            Content = $"A new version (v{latestVersion}) is available. Current: v{AppVersion}.\n\nDownload and update now?",
                            PrimaryButtonText = "Download & Update",
                            CloseButtonText = "Cancel",
                            XamlRoot = Content.XamlRoot
                        };

                        var result = await dialog.ShowAsync();
                        if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
                        {
                            // The executable is fetched from the same Updates/Client folder as
                            // version.txt.
                            await PerformAutomaticUpdate($"{url}/Updates/Client/Client.Modern.exe");
                        }
                    }
                    else
                    {
                        updateInfo.Title = "Up to Date";
                        updateInfo.Message = "You are running the latest version.";
                        updateInfo.Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success;
                    }
                }
                else
                {
                    throw new Exception($"Update check failed (Status: {response.StatusCode})");
                }
            }
            catch (Exception ex)
            {
                updateInfo.Title = "Update Error";
                updateInfo.Message = ex.Message;
                updateInfo.Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error;
            }
            finally
            {
                BtnCheckUpdate.IsEnabled = true;
            }
        }

        /// <summary>
        /// Downloads the new executable next to the current one as update_new.exe, writes a batch
        /// script that swaps it in and restarts it, launches the script and exits. Any failure
        /// before the exit is only logged, and the running app continues.
        /// </summary>
        private async Task PerformAutomaticUpdate(string downloadUrl)
        {
            try
            {
                this.Log("Downloading update...");
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(30);

                // Get the current executable path
                var currentExePath = Process.GetCurrentProcess().MainModule?.FileName ?? "Client.Modern.exe";
                var currentDir = Path.GetDirectoryName(currentExePath)!;
                var newExePath = Path.Combine(currentDir, "update_new.exe");
                var batchPath = Path.Combine(currentDir, "updater.bat");

                // Download new executable
                var response = await client.GetAsync(downloadUrl);
                // A non-success status throws here, before anything is written.
                response.EnsureSuccessStatusCode();

                // FileMode.Create overwrites a leftover update_new.exe from an earlier attempt.
                using (var fs = new FileStream(newExePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await response.Content.CopyToAsync(fs);
                }

                this.Log("Restarting to apply update...");

                // Create a batch file to replace and restart
                var batchContent = $@"
@echo off
:retry
timeout /t 1 /nobreak > nul
del /f /q ""{currentExePath}""
if exist ""{currentExePath}"" goto retry
rename ""{newExePath}"" ""{Path.GetFileName(currentExePath)}""
start """" ""{currentExePath}""
del ""%~f0""
";
                File.WriteAllText(batchPath, batchContent);

                // Start the batch file and exit
                Process.Start(new ProcessStartInfo
                {
                    FileName = batchPath,
                    CreateNoWindow = true,
                    UseShellExecute = true
                });

                // Exits at once so the executable file is released for the script to replace.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                this.Log("Update failed: " + ex.Message);
            }
        }

        private bool IsNewerVersion(string latest, string current)
        {
            try
            {
                var vLatest = new Version(latest);
                var vCurrent = new Version(current);
                return vLatest > vCurrent;
            }
            catch  { return latest != current; }
        }
    }
}
