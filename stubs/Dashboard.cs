// Stand-in for the dashboard API that SS Client Agent backs its settings up to; not the real
// dashboard. It keeps the posted settings in memory per token and agent type, hands them back, and
// serves the update files (version.txt, Client.Modern.exe) from a folder.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Stubs;

public sealed class Dashboard
{
    private readonly HttpListener _http = new();
    private readonly string _updatesFolder;
    private readonly ConcurrentDictionary<string, string> _settings = new();

    public Dashboard(int port, string updatesFolder)
    {
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _updatesFolder = updatesFolder;
    }

    public void Start()
    {
        _http.Start();
        _ = ServeLoopAsync();
    }

    public void Stop() => _http.Stop();

    private async Task ServeLoopAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            try { context = await _http.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath;
            if (path.Equals("/Api/Settings/Sync", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "POST")
            {
                // ClientSettings posts authToken/settingsJson, MainWindow token/configJson.
                using var body = await JsonDocument.ParseAsync(request.InputStream);
                var root = body.RootElement;
                var token = Text(root, "authToken") ?? Text(root, "token");
                var json = Text(root, "settingsJson") ?? Text(root, "configJson");
                if (string.IsNullOrEmpty(token) || json == null) { response.StatusCode = 400; return; }
                _settings[$"{token}|{Text(root, "agentType")}"] = json;
            }
            else if (path.Equals("/Api/Settings/Sync", StringComparison.OrdinalIgnoreCase))
            {
                if (!_settings.TryGetValue($"{request.QueryString["token"]}|{request.QueryString["agentType"]}", out var json)) { response.StatusCode = 404; return; }
                await WriteAsync(response, "application/json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { settingsJson = json })));
            }
            else if (path.StartsWith("/Updates/Client/", StringComparison.OrdinalIgnoreCase)
                     && File.Exists(Path.Combine(_updatesFolder, Path.GetFileName(path))))
            {
                await WriteAsync(response, "application/octet-stream", await File.ReadAllBytesAsync(Path.Combine(_updatesFolder, Path.GetFileName(path))));
            }
            else response.StatusCode = 404;
        }
        catch (JsonException) { response.StatusCode = 400; }
        finally { response.Close(); }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static async Task WriteAsync(HttpListenerResponse response, string contentType, byte[] body)
    {
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }
}
