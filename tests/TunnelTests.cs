/*
 * Runs ClientMappingInstance against the in-process Relay stub on loopback. The tests check that
 * TCP and UDP tunnels carry bytes both ways, with and without compression, and that an agent
 * serves each mapping of its TargetId group by name. They also check that relay refusals and an
 * untrusted certificate show up as statuses. Each test starts a relay, Echo servers as the served
 * programs, an agent machine and a client machine. It then polls statuses with Until, because
 * StartAsync runs unawaited. tunnel.pfx in the working folder is shared state: StartRelay
 * overwrites it so that clients trust the newest relay.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Client.Modern;
using Stubs;
using Xunit;

namespace Client.Modern.Tests;

public class TunnelTests
{
    private const string Token = "tok";
    private const string DashboardUrl = "http://127.0.0.1:9/dashboard";

    private sealed class Reporter : IClientStatusReporter
    {
        /// <summary>
        /// Written from the instances' threads and read by the test thread, hence volatile.
        /// </summary>
        public volatile string Last = "";
        public void UpdateStatus(string status) => Last = status;
    }

    // One machine running the program: its settings point at the relay on 127.0.0.1.
    private sealed record Machine(ClientSettings Settings, ConcurrentDictionary<string, string> Statuses, Reporter Reporter, List<ClientMappingInstance> Instances);

    /// <summary>
    /// A TCP server on a free loopback port that writes every byte back on the same connection; it
    /// counts connections ever accepted and connections still open.
    /// </summary>
    private sealed class Echo
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public int Accepted, Open;
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public Echo()
        {
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var c = await _listener.AcceptTcpClientAsync();
                    Interlocked.Increment(ref Accepted);
                    Interlocked.Increment(ref Open);
                    // Copying the stream onto itself echoes the data; Open drops only when that
                    // copy ends, when the peer closes or the connection fails.
                    _ = c.GetStream().CopyToAsync(c.GetStream()).ContinueWith(_ => Interlocked.Decrement(ref Open));
                }
            });
        }
    }

    // The client trusts the relay through its certificate in tunnel.pfx.
    private static Relay StartRelay(bool trusted = true)
    {
        var relay = new Relay(0, Token, DashboardUrl);
        // An untrusted relay leaves the previous certificate in tunnel.pfx, so clients refuse its
        // handshake.
        if (trusted) File.WriteAllBytes("tunnel.pfx", relay.PublicCertificate);
        relay.Start();
        return relay;
    }

    // Joins the instances as MainWindow.ConnectAsync does: one agent per TargetId group, one per client mapping.
    private static Machine Start(Relay relay, string token, params ClientMapping[] mappings)
    {
        // Statuses is keyed by mapping name, case-insensitively, and each instance writes its row
        // into it.
        var machine = new Machine(new ClientSettings { ServerIp = "127.0.0.1", ServerPort = relay.Port.ToString(), AuthToken = token, Mappings = mappings.ToList() },
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase), new Reporter(), new List<ClientMappingInstance>());
        // Server mappings are grouped by TargetId: one agent instance per group, built on the
        // group's first mapping and given the whole group list.
        foreach (var group in machine.Settings.Mappings.Where(m => m.Mode == ClientMode.Server).GroupBy(m => m.TargetId))
            machine.Instances.Add(new ClientMappingInstance(group.First(), machine.Settings, machine.Reporter, machine.Statuses, group.ToList()));
        foreach (var m in machine.Settings.Mappings.Where(m => m.Mode == ClientMode.Client))
            machine.Instances.Add(new ClientMappingInstance(m, machine.Settings, machine.Reporter, machine.Statuses));
        // Not awaited, so Start returns while the instances are still connecting.
        foreach (var instance in machine.Instances) _ = Task.Run(() => instance.StartAsync());
        return machine;
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Polls every 50 ms for at most 200 tries, about 10 seconds, then asserts, so a condition that
    /// never holds fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    private static async Task<Machine> StartAgent(Relay relay, params ClientMapping[] mappings)
    {
        var agent = Start(relay, Token, mappings);
        // Only the first mapping's status is awaited; for a group this is the agent's own row.
        await Until(() => agent.Statuses.GetValueOrDefault(mappings[0].Name) == "Online (Agent)");
        return agent;
    }

    private static async Task<byte[]> RoundTrip(int localPort, byte[] payload)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, localPort);
        var stream = tcp.GetStream();
        // Writing and reading at once keeps the echo flowing; awaiting a 200,000-byte write first
        // could stall once the socket buffers on both sides fill.
        var write = stream.WriteAsync(payload).AsTask();
        var back = new byte[payload.Length];
        await stream.ReadExactlyAsync(back).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        await write;
        return back;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ClientTcpTunnel_CarriesBytesBothWays(bool compress)
    {
        var echo = new Echo();
        var relay = StartRelay();
        await StartAgent(relay, new ClientMapping { Name = "db", TargetId = "PC1", LocalPort = echo.Port.ToString(), Mode = ClientMode.Server });
        int local = FreePort();
        var client = Start(relay, Token, new ClientMapping { Name = "db", TargetId = "PC1", LocalPort = local.ToString(), Mode = ClientMode.Client, EnableCompression = compress });
        await Until(() => client.Statuses.GetValueOrDefault("db") == $"Online (Local:{local})");

        // "SELECT 1; " is 10 bytes, so 20,000 repeats give 200,000 bytes of highly repetitive
        // text.
        var payload = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("SELECT 1; ", 20000)));
        Assert.Equal(payload, await RoundTrip(local, payload));

        var instance = client.Instances[0];
        await Until(() => instance.BytesReceived == payload.Length && instance.BytesSent > 0);
        // With compression, at most payload.Length / 10 = 20,000 bytes may be counted as sent,
        // which LZ4 meets easily on this text; without it, sent must equal the 200,000 bytes.
        if (compress) Assert.InRange(instance.BytesSent, 1, payload.Length / 10);
        else await Until(() => instance.BytesSent == payload.Length);
        // The relay appends DASHBOARD_URL= to its OK line, and the client is expected to take it
        // into its settings.
        Assert.Equal(DashboardUrl, client.Settings.DashboardApiUrl);
    }

    [Fact]
    public async Task ClientUdpTunnel_CarriesDatagramsBothWays()
    {
        var echo = new Echo();
        var relay = StartRelay();
        await StartAgent(relay, new ClientMapping { Name = "game", TargetId = "PC1", LocalPort = echo.Port.ToString(), Mode = ClientMode.Server, Protocol = TransportProtocol.UDP });
        int local = FreePort();
        var client = Start(relay, Token, new ClientMapping { Name = "game", TargetId = "PC1", LocalPort = local.ToString(), Mode = ClientMode.Client, Protocol = TransportProtocol.UDP, EnableCompression = true });
        await Until(() => client.Statuses.GetValueOrDefault("game") == $"UDP Online ({local})");

        using var udp = new UdpClient();
        udp.Connect(IPAddress.Loopback, local);
        // "ping " times 200 gives a 1,000-byte datagram.
        var datagram = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("ping ", 200)));
        await udp.SendAsync(datagram);
        var reply = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(datagram, reply.Buffer);

        // A burst from a new sender: one tunnel for it, and no datagram lost to overlapping writes.
        using var burst = new UdpClient();
        burst.Connect(IPAddress.Loopback, local);
        for (int round = 0; round < 2; round++)
        {
            for (int i = 0; i < 50; i++) await burst.SendAsync(datagram);
            // Counts bytes rather than datagrams until 50 × 1,000 = 50,000 bytes return, because
            // the echo is a TCP stream and may hand the data back in different pieces.
            for (int received = 0; received < 50 * datagram.Length;) received += (await burst.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10))).Buffer.Length;
        }
        // Two open echo connections: one tunnel for the first sender and one for the burst sender,
        // reused across both rounds.
        await Until(() => echo.Open == 2);
    }

    [Fact]
    public async Task ServerAgent_ServesEachMappingOfItsGroupByName()
    {
        var web = new Echo();
        var db = new Echo();
        var relay = StartRelay();
        var agent = await StartAgent(relay,
            new ClientMapping { Name = "web", TargetId = "PC1", LocalPort = web.Port.ToString(), Mode = ClientMode.Server },
            new ClientMapping { Name = "db", TargetId = "PC1", LocalPort = db.Port.ToString(), Mode = ClientMode.Server });
        int local = FreePort();
        var client = Start(relay, Token, new ClientMapping { Name = "db", TargetId = "PC1", LocalPort = local.ToString(), Mode = ClientMode.Client });
        await Until(() => client.Statuses.ContainsKey("db"));

        var payload = Encoding.ASCII.GetBytes("hello db");
        Assert.Equal(payload, await RoundTrip(local, payload));
        // Only db's echo was reached, so the agent picked the mapping by the name "db" and not by
        // the group's first entry.
        Assert.Equal((0, 1), (web.Accepted, db.Accepted));

        // A certificate update longer than a command line is written whole.
        var certificate = relay.PublicCertificate;
        await relay.SendToAgentAsync("PC1", "CERT_UPDATE " + Convert.ToBase64String(certificate));
        // The agent reports the update under its own row, the group's first mapping "web".
        await Until(() => agent.Statuses["web"] == "Cert Updated");
        // The relay's own certificate is sent, so tunnel.pfx keeps trusting this relay after it is
        // rewritten.
        Assert.Equal(certificate, File.ReadAllBytes("tunnel.pfx"));

        // A host and port that no mapping names reach the group's first mapping, not that port.
        var other = new Echo();
        // "ghost" names no mapping, so the counts below show the tunnel went to web's echo and
        // never to other's port.
        var tunnel = await relay.OpenTunnelAsync("PC1", "127.0.0.1", other.Port, "ghost");
        await tunnel!.WriteAsync(payload);
        await tunnel.ReadExactlyAsync(new byte[payload.Length]).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((1, 1, 0), (web.Accepted, db.Accepted, other.Accepted));

        // Disconnect: a stopped agent closes its tunnels; a stopped client frees its port.
        using var open = new TcpClient();
        await open.ConnectAsync(IPAddress.Loopback, local);
        // Waits until the held connection has been tunnelled through to db, so stopping the agent
        // has an open tunnel to close.
        await Until(() => db.Accepted == 2);
        agent.Instances.Single().Stop();
        // A read returning 0 means the relay side closed the client's local connection once the
        // agent stopped.
        Assert.Equal(0, await open.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        client.Instances.Single().Stop();
        // Nothing listens on the client's local port after Stop, so the connect is refused.
        await Assert.ThrowsAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, local));
    }

    [Fact]
    public async Task RelayRejections_SurfaceAsStatus()
    {
        var relay = StartRelay();
        int wrongToken = FreePort(), offline = FreePort();
        // Three failures at once: a client with the wrong token, a client whose target PC9 has no
        // agent, and an agent registering with the wrong token.
        var intruder = Start(relay, "wrong", new ClientMapping { Name = "db", TargetId = "PC1", LocalPort = wrongToken.ToString(), Mode = ClientMode.Client });
        var client = Start(relay, Token, new ClientMapping { Name = "db", TargetId = "PC9", LocalPort = offline.ToString(), Mode = ClientMode.Client });
        var agent = Start(relay, "wrong", new ClientMapping { Name = "srv", TargetId = "PC1", LocalPort = "1", Mode = ClientMode.Server });
        await Until(() => intruder.Statuses.ContainsKey("db") && client.Statuses.ContainsKey("db"));

        // Each client dials the relay only after a local connection arrives, so each connection
        // here triggers one rejected CONNECT.
        using (var c1 = new TcpClient()) await c1.ConnectAsync(IPAddress.Loopback, wrongToken);
        using (var c2 = new TcpClient()) await c2.ConnectAsync(IPAddress.Loopback, offline);
        await Until(() => intruder.Statuses["db"].StartsWith("Reject: ERROR") && client.Statuses["db"].StartsWith("Reject: ERROR"));
        Assert.Equal("Reject: ERROR Target PC9 offline", client.Statuses["db"]);
        // The summary line given to the reporter wraps the mapping's reject text in an "Error: "
        // prefix.
        Assert.StartsWith("Error: Reject: ERROR", intruder.Reporter.Last);

        await Until(() => agent.Statuses.GetValueOrDefault("srv", "").StartsWith("Disconnected: Registration failed: ERROR"));

        // A relay whose certificate is not the one in tunnel.pfx is refused before any command.
        var impostor = StartRelay(trusted: false);
        int spied = FreePort();
        var fooled = Start(impostor, Token, new ClientMapping { Name = "db", TargetId = "PC1", LocalPort = spied.ToString(), Mode = ClientMode.Client });
        var fooledAgent = Start(impostor, Token, new ClientMapping { Name = "srv", TargetId = "PC1", LocalPort = "1", Mode = ClientMode.Server });
        await Until(() => fooled.Statuses.ContainsKey("db"));
        using (var c3 = new TcpClient()) await c3.ConnectAsync(IPAddress.Loopback, spied);
        await Until(() => fooled.Statuses["db"].StartsWith("Conn Error:") && fooledAgent.Statuses["srv"].StartsWith("Disconnected:"));
    }
}
