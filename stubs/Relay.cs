// Stand-in for the TLS relay that SS Client Agent connects to; not the real relay. It speaks the
// one-line commands the client sends (REGISTER, REGISTER_AUTO, CONNECT, DATA, QUERY_DASHBOARD),
// pipes each tunnel between a client and the agent that serves its target, and can send an agent
// CERT_UPDATE. Clients trust it through its certificate in their tunnel.pfx.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using K4os.Compression.LZ4;

namespace Stubs;

public sealed class Relay
{
    private sealed class Agent(SslStream stream)
    {
        public readonly SemaphoreSlim Lock = new(1, 1);
        public readonly ConcurrentDictionary<string, int> Ports = new();

        public async Task SendAsync(string line)
        {
            await Lock.WaitAsync();
            try { await WriteLineAsync(stream, line); }
            finally { Lock.Release(); }
        }
    }

    private sealed record DataLink(SslStream Stream, TaskCompletionSource Done);

    private readonly TcpListener _listener;
    private readonly X509Certificate2 _certificate;
    private readonly string? _token;
    private readonly string? _dashboardUrl;
    private readonly ConcurrentDictionary<string, Agent> _agents = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<DataLink>> _pending = new();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The certificate without its key, as a client keeps it in tunnel.pfx.</summary>
    public byte[] PublicCertificate => X509CertificateLoader.LoadCertificate(_certificate.RawData).Export(X509ContentType.Pkcs12);

    /// <param name="token">When set, commands carrying another token get an ERROR line.</param>
    /// <param name="dashboardUrl">Handed to clients as DASHBOARD_URL=.</param>
    public Relay(int port, string? token = null, string? dashboardUrl = null)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _token = token;
        _dashboardUrl = dashboardUrl;
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Tunnel", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var selfSigned = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        _certificate = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pfx), null);
    }

    public void Start()
    {
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public void Stop() => _listener.Stop();

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = HandleAsync(client);
        }
    }

    private bool TokenOk(string token) => string.IsNullOrEmpty(_token) || token == _token;

    private string DashboardSuffix => string.IsNullOrEmpty(_dashboardUrl) ? "" : $" DASHBOARD_URL={_dashboardUrl}";

    private async Task HandleAsync(TcpClient client)
    {
        try
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                await ssl.AuthenticateAsServerAsync(_certificate);
                var p = (await ReadLineAsync(ssl) ?? "").Split(' ');
                if (p.Length >= 2 && p[0] != "DATA" && !TokenOk(p[0] == "QUERY_DASHBOARD" ? p[1] : p.ElementAtOrDefault(2) ?? ""))
                    await WriteLineAsync(ssl, "ERROR Invalid token");
                else if (p[0] == "REGISTER" && p.Length >= 3) await RegisterAsync(ssl, p[1]);
                else if (p[0] == "CONNECT" && p.Length >= 6) await ConnectAsync(ssl, p[1], p[3], p[4] == "COMP", p[5] == "UDP");
                else if (p[0] == "DATA" && p.Length >= 2 && _pending.TryRemove(p[1], out var waiting))
                {
                    var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    waiting.TrySetResult(new DataLink(ssl, done));
                    await done.Task;
                }
                else if (p[0] == "QUERY_DASHBOARD") await WriteLineAsync(ssl, $"DASHBOARD_URL={_dashboardUrl}");
                else await WriteLineAsync(ssl, "ERROR Unknown command");
            }
        }
        catch { /* connection dropped */ }
    }

    // The agent's control line: REGISTER_AUTO names the mappings it serves; empty lines are heartbeats.
    private async Task RegisterAsync(SslStream ssl, string targetId)
    {
        var agent = new Agent(ssl);
        _agents[targetId] = agent;
        try
        {
            await agent.SendAsync("OK" + DashboardSuffix);
            string? line;
            while ((line = await ReadLineAsync(ssl)) != null)
            {
                var p = line.Split(' ');
                if (p[0] != "REGISTER_AUTO" || p.Length < 7) continue;
                if (!TokenOk(p[2])) { await agent.SendAsync("ERROR Invalid token"); return; }
                agent.Ports[p[3]] = int.Parse(p[6]);
            }
        }
        finally { _agents.TryRemove(KeyValuePair.Create(targetId, agent)); }
    }

    /// <summary>Sends one line to the agent of targetId, such as CERT_UPDATE.</summary>
    public Task SendToAgentAsync(string targetId, string line) => _agents[targetId].SendAsync(line);

    /// <summary>Asks the agent of targetId for a tunnel to host:port of mapping name; returns the relay's end.</summary>
    public async Task<Stream?> OpenTunnelAsync(string targetId, string host, int port, string name)
    {
        var link = await RequestAsync(_agents[targetId], host, port, name);
        if (link != null) await WriteLineAsync(link.Stream, "OK");
        return link?.Stream;
    }

    private async Task<DataLink?> RequestAsync(Agent agent, string host, int port, string name)
    {
        var connId = Guid.NewGuid().ToString("N");
        var waiting = new TaskCompletionSource<DataLink>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[connId] = waiting;
        await agent.SendAsync($"CONNECT_REQ {connId} {host} {port} {name}");
        if (await Task.WhenAny(waiting.Task, Task.Delay(10000)) == waiting.Task) return waiting.Task.Result;
        _pending.TryRemove(connId, out _);
        return null;
    }

    private async Task ConnectAsync(SslStream client, string targetId, string name, bool compress, bool udp)
    {
        if (!_agents.TryGetValue(targetId, out var agent))
        {
            await WriteLineAsync(client, $"ERROR Target {targetId} offline");
            return;
        }
        // Port 0 when the agent has not named this mapping yet: the agent then finds it by name.
        var link = await RequestAsync(agent, "127.0.0.1", agent.Ports.GetValueOrDefault(name), name);
        if (link == null)
        {
            await WriteLineAsync(client, "ERROR Agent did not answer");
            return;
        }
        try
        {
            await WriteLineAsync(link.Stream, "OK");
            await WriteLineAsync(client, "OK" + DashboardSuffix);
            // The client frames its data when it compresses or carries UDP; the agent speaks plain bytes.
            bool framed = compress || udp;
            var up = framed ? UnframeAsync(client, link.Stream) : client.CopyToAsync(link.Stream);
            var down = framed ? FrameAsync(link.Stream, client, compress, udp) : link.Stream.CopyToAsync(client);
            await Task.WhenAny(up, down);
        }
        finally { link.Done.TrySetResult(); }
    }

    // Frame: 'L','Z', flags (1 = LZ4, 2 = UDP), original size, packed size, then the packed bytes.
    private static async Task UnframeAsync(Stream source, Stream destination)
    {
        var header = new byte[11];
        while (true)
        {
            await source.ReadExactlyAsync(header);
            if (header[0] != 'L' || header[1] != 'Z') return;
            int originalSize = BitConverter.ToInt32(header, 3);
            var data = new byte[BitConverter.ToInt32(header, 7)];
            await source.ReadExactlyAsync(data);
            if ((header[2] & 1) != 0)
            {
                var decoded = new byte[originalSize];
                LZ4Codec.Decode(data, 0, data.Length, decoded, 0, originalSize);
                data = decoded;
            }
            await destination.WriteAsync(data);
        }
    }

    private static async Task FrameAsync(Stream source, Stream destination, bool compress, bool udp)
    {
        var buffer = new byte[32768];
        var frame = new byte[LZ4Codec.MaximumOutputSize(buffer.Length) + 11];
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            int size = read;
            if (compress) size = LZ4Codec.Encode(buffer, 0, read, frame, 11, frame.Length - 11, LZ4Level.L00_FAST);
            else Buffer.BlockCopy(buffer, 0, frame, 11, read);
            frame[0] = (byte)'L'; frame[1] = (byte)'Z'; frame[2] = (byte)((compress ? 1 : 0) | (udp ? 2 : 0));
            BitConverter.TryWriteBytes(frame.AsSpan(3), read);
            BitConverter.TryWriteBytes(frame.AsSpan(7), size);
            await destination.WriteAsync(frame.AsMemory(0, size + 11));
        }
    }

    private static Task WriteLineAsync(Stream stream, string line) => stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n")).AsTask();

    // Byte by byte, so that nothing after the line is taken from the stream.
    private static async Task<string?> ReadLineAsync(Stream stream)
    {
        var line = new StringBuilder();
        var b = new byte[1];
        while (await stream.ReadAsync(b) > 0)
        {
            if (b[0] == '\n') return line.ToString().TrimEnd('\r');
            line.Append((char)b[0]);
        }
        return line.Length > 0 ? line.ToString() : null;
    }
}
