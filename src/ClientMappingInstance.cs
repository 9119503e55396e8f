/*
 * Runs one mapping's end of a TLS relay tunnel. In Client mode it listens on a local TCP or UDP
 * port and gives each local connection or UDP sender its own TLS connection to the relay. That
 * connection is opened with a CONNECT line and then carries data both ways, in 11-byte-header
 * frames for UDP always and for TCP when compression is on. In any other mode it keeps a
 * registered control connection alive with heartbeats and answers each CONNECT_REQ by opening a
 * DATA connection and bridging it to a local service. Every socket registers on one stop token, so
 * Stop closes them all. Status text is written per instance into a caller-supplied dictionary that
 * UpdateTrayStatus summarizes for the reporter.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using K4os.Compression.LZ4;

namespace Client.Modern
{
    public class ClientMappingInstance
    {
        private readonly ClientMapping _mapping;
        private readonly ClientSettings _settings;
        /// <summary>
        /// When set, the agent registers every mapping in this list and resolves incoming data
        /// connections among them; when null, only _mapping is used.
        /// </summary>
        private readonly List<ClientMapping>? _groupMappings;
        private readonly IClientStatusReporter _statusReporter;
        /// <summary>
        /// Status text keyed by instance Id; UpdateTrayStatus summarizes every entry, so entries
        /// written by other holders of the same dictionary count too.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _instanceStatuses;
        /// <summary>
        /// Serializes the writes made through UdpToTunnel and WriteAsync so a frame or command line
        /// is never interleaved with another; one lock covers all streams of this instance.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        /// <summary>
        /// Cancelled only by Stop; listeners, sessions and connections register on it to close
        /// their sockets, and UpdateTrayStatus goes silent once it is set.
        /// </summary>
        private readonly CancellationTokenSource _stopCts = new();
        /// <summary>
        /// _sslStream and _cts hold the current agent control connection and its per-connection
        /// token, set in StartAgent so ReRegisterAsync can write to it; they keep pointing at the
        /// last connection after it ends.
        /// </summary>
        private SslStream? _sslStream;
        private CancellationTokenSource? _cts;

        public string Id { get; }
        /// <summary>
        /// The copy loops update these counters; in compressed TCP bridging, outgoing bytes count
        /// whole frames including the 11-byte header, while incoming bytes count decoded payload.
        /// </summary>
        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }

        /// <summary>
        /// Only stores its arguments; nothing connects until StartAsync.
        /// </summary>
        public ClientMappingInstance(ClientMapping mapping, ClientSettings settings, IClientStatusReporter statusReporter, ConcurrentDictionary<string, string> instanceStatuses, List<ClientMapping>? groupMappings = null)
        {
            _mapping = mapping;
            _settings = settings;
            _statusReporter = statusReporter;
            _instanceStatuses = instanceStatuses;
            _groupMappings = groupMappings;
            // Id is the mapping name and also the key into the status dictionary, so two mappings
            // with the same name share one entry.
            Id = mapping.Name;
        }

        // Ends the listener or agent and closes its open tunnels.
        public void Stop() => _stopCts.Cancel();

        // The relay's certificate must pass the system's checks or be the one kept in tunnel.pfx,
        // which CERT_UPDATE replaces.
        public static bool IsRelayCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
        {
            // Any chain or host-name error falls through to the pin check; a self-signed relay
            // certificate fails chain building but still passes if its hash matches tunnel.pfx.
            if (errors == SslPolicyErrors.None) return true;
            if (certificate == null || !File.Exists("tunnel.pfx")) return false;
            // The file is read on every handshake, so a certificate written by CERT_UPDATE applies
            // to the next connection; EphemeralKeySet keeps any private key in the file out of the
            // persistent key store.
            using var pinned = new X509Certificate2(File.ReadAllBytes("tunnel.pfx"), (string?)null, X509KeyStorageFlags.EphemeralKeySet);
            // Compares the hex hash strings of both certificates, so only an identical certificate
            // matches, not merely one with the same subject.
            return pinned.GetCertHashString() == certificate.GetCertHashString();
        }

        /// <summary>
        /// Chooses the role once: Client mode listens locally over UDP or TCP, every other mode
        /// runs the agent loop; the returned task lasts as long as that listener or agent runs.
        /// </summary>
        public async Task StartAsync()
        {
            if (_mapping.Mode == ClientMode.Client)
            {
                if (_mapping.Protocol == TransportProtocol.UDP)
                {
                    await StartUdpListener();
                }
                else
                {
                    await StartListener();
                }
            }
            else
            {
                await StartAgent();
            }
        }

        private async Task StartListener()
        {
            try
            {
                // LocalPort is a string; a non-numeric value throws here and ends in the catch
                // with an Error status.
                int port = int.Parse(_mapping.LocalPort);
                
                IPAddress localIp;
                string host = _mapping.LocalHost?.Trim();
                
                if (string.IsNullOrEmpty(host) || host == "*" || host == "0.0.0.0")
                {
                    localIp = IPAddress.Any; // Listen on all interfaces (LAN)
                }
                else
                {
                    localIp = IPAddress.Parse(host);
                }

                TcpListener listener = new TcpListener(localIp, port);
                listener.Start();
                // Stopping the listener makes the pending accept throw, which leaves the loop
                // through the catch; the tray is not updated then because UpdateTrayStatus returns
                // once stopped.
                _stopCts.Token.Register(listener.Stop);
                
                string bindInfo = localIp == IPAddress.Any ? "LAN" : "Local";
                _instanceStatuses[Id] = $"Online ({bindInfo}:{port})";
                UpdateTrayStatus();

                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    ConfigureTcpClient(client);
                    // Each connection runs unawaited so accepting continues at once; its failures
                    // are handled inside HandleClientConnection.
                    _ = HandleClientConnection(client);
                }
            }
            catch (Exception ex)
            {
                _instanceStatuses[Id] = $"Error: {ex.Message}";
                UpdateTrayStatus();
            }
        }

        private async Task StartUdpListener()
        {
            try
            {
                int port = int.Parse(_mapping.LocalPort);
                // UDP has no connections, so each remote endpoint sending to this port becomes its
                // own session in the dictionary below.
                UdpClient udpListener = new UdpClient(port);
                _instanceStatuses[Id] = $"UDP Online ({port})";
                UpdateTrayStatus();

                // One relay TLS stream per sender endpoint, with the time of the last packet from
                // that sender; HandleUdpIncoming, TunnelToUdp and the cleanup task all work on
                // this dictionary.
                var sessions = new ConcurrentDictionary<IPEndPoint, (SslStream ssl, DateTime lastActivity)>();
                // On Stop, closing the socket ends the receive loop and disposing each session
                // stream ends its TunnelToUdp reader.
                _stopCts.Token.Register(() => { udpListener.Close(); foreach (var s in sessions) s.Value.ssl.Dispose(); });
                
                // Cleanup task
                _ = Task.Run(async () => {
                    // Every 5 seconds, removes sessions with no packet from their sender for over
                    // 60 seconds; a sender silent since time t is dropped on the first sweep after
                    // t plus 60 seconds, so after 60 to 65 seconds of idleness.
                    while(!_stopCts.IsCancellationRequested) {
                        await Task.Delay(5000);
                        var now = DateTime.Now;
                        foreach(var s in sessions) {
                            if ((now - s.Value.lastActivity).TotalSeconds > 60) {
                                // TryRemove makes the sweep dispose only an entry it actually
                                // removed, not one another task removed first.
                                if (sessions.TryRemove(s.Key, out var removed)) {
                                    try { removed.ssl.Dispose(); } catch {}
                                }
                            }
                        }
                    }
                });

                while (true)
                {
                    // Each datagram is handled unawaited, so several packets from one sender can
                    // reach HandleUdpIncoming at the same time; the session dictionary settles
                    // that race.
                    var result = await udpListener.ReceiveAsync();
                    _ = HandleUdpIncoming(udpListener, result, sessions);
                }
            }
            catch (Exception ex)
            {
                _instanceStatuses[Id] = $"UDP Error: {ex.Message}";
                UpdateTrayStatus();
            }
        }

        /// <summary>
        /// Finds or opens the relay session for the packet's sender, then forwards the packet as
        /// one frame; the first packet from a new sender waits for a TCP connect, a TLS handshake
        /// and the CONNECT exchange before it is sent.
        /// </summary>
        private async Task HandleUdpIncoming(UdpClient listener, UdpReceiveResult packet, ConcurrentDictionary<IPEndPoint, (SslStream ssl, DateTime lastActivity)> sessions)
        {
            // Check if session exists
            if (!sessions.TryGetValue(packet.RemoteEndPoint, out var sessionData))
            {
                // Create new session
                try 
                {
                    TcpClient proxyClient = new TcpClient();
                    // Any failure while opening the session, including a rejected CONNECT, drops
                    // this packet without a status change.
                    await proxyClient.ConnectAsync(_settings.ServerIp, int.Parse(_settings.ServerPort));
                    ConfigureTcpClient(proxyClient);
                    Stream rawStream = proxyClient.GetStream();
                    
                    SslStream sslStream = new SslStream(rawStream, false, IsRelayCertificate);
                    await sslStream.AuthenticateAsClientAsync("Tunnel");
                    
                    string token = _settings.AuthToken ?? "";
                    string compMode = _mapping.EnableCompression ? "COMP" : "RAW";
                    // The request names target, token, mapping, compression mode and protocol
                    // separated by single spaces, so none of these values can contain a space.
                    string connectCmd = $"CONNECT {_mapping.TargetId} {token} {_mapping.Name} {compMode} UDP\n";
                    await sslStream.WriteAsync(Encoding.UTF8.GetBytes(connectCmd));
                    
                    string resp = await ReadLineAsync(sslStream) ?? "";
                    // A reply not starting with OK closes the connection without creating a
                    // session, so the next packet from this sender tries again.
                    if (!resp.StartsWith("OK"))
                    {
                        proxyClient.Close();
                        return;
                    }

                    // Dynamic Dashboard Sync
                    if (resp.Contains("DASHBOARD_URL="))
                    {
                        var urlPart = resp.Split(' ').FirstOrDefault(p => p.StartsWith("DASHBOARD_URL="));
                        if (urlPart != null)
                        {
                            string dashboardUrl = urlPart.Substring("DASHBOARD_URL=".Length);
                            if (!string.IsNullOrEmpty(dashboardUrl) && 
                                dashboardUrl != "http://localhost:7070" && 
                                _settings.DashboardApiUrl != dashboardUrl)
                            {
                                _settings.DashboardApiUrl = dashboardUrl;
                                _settings.Save();
                            }
                        }
                    }
                    
                    sessionData = (sslStream, DateTime.Now);
                    // TryAdd decides the race between concurrent first packets: only the winner
                    // starts the reader that sends relay data back to this sender.
                    if (sessions.TryAdd(packet.RemoteEndPoint, sessionData))
                        _ = TunnelToUdp(sslStream, listener, packet.RemoteEndPoint, sessions);
                    else
                    {
                        // Another packet from this sender opened its session first: send through that one.
                        proxyClient.Close();
                        // The indexer throws if the winner's session was removed in between, and
                        // the catch then drops this packet.
                        sessionData = sessions[packet.RemoteEndPoint];
                    }
                }
                catch { return; }
            }
            else 
            {
                // Update activity, unless the session has been removed meanwhile
                sessions.TryUpdate(packet.RemoteEndPoint, (sessionData.ssl, DateTime.Now), sessionData);
            }

            // Forward outgoing data in LZ4 frames
            await UdpToTunnel(packet.Buffer, sessionData.ssl, _mapping.EnableCompression);
        }
        /// <summary>
        /// Wraps one datagram as a frame: 'L', 'Z', a flags byte, the original length and the
        /// payload length as 4-byte integers, then the payload; flag value 2 marks UDP and value 1
        /// compression, so a compressed datagram carries 3.
        /// </summary>
        private async Task UdpToTunnel(byte[] data, Stream tunnel, bool compress)
        {
             // Max packet header (11 bytes) + compressed data
            int maxOut = LZ4Codec.MaximumOutputSize(data.Length) + 11;
            var targetBuf = ArrayPool<byte>.Shared.Rent(maxOut);
            try
            {
                byte flags = 2; // IsUDP
                int finalSize;
                
                if (compress)
                {
                    flags |= 1;
                    // Encodes right after the 11-byte header; 1200 bytes shrinking to 300 give a
                    // header holding 1200 and 300 and a 311-byte write.
                    finalSize = LZ4Codec.Encode(data, 0, data.Length, targetBuf, 11, maxOut - 11, LZ4Level.L00_FAST);
                }
                else
                {
                    Buffer.BlockCopy(data, 0, targetBuf, 11, data.Length);
                    finalSize = data.Length;
                }

                targetBuf[0] = (byte)'L'; targetBuf[1] = (byte)'Z'; targetBuf[2] = flags;
                // BitConverter uses the machine's byte order, so both ends must share it to read
                // the sizes back.
                BitConverter.GetBytes(data.Length).CopyTo(targetBuf, 3);
                BitConverter.GetBytes(finalSize).CopyTo(targetBuf, 7);
                
                // The lock keeps the 11-byte header and payload of one frame together when other
                // tasks write at the same time.
                await _writeLock.WaitAsync();
                try { await tunnel.WriteAsync(targetBuf, 0, finalSize + 11); }
                finally { _writeLock.Release(); }
                BytesSent += (finalSize + 11);
            }
            catch {}
            finally { ArrayPool<byte>.Shared.Return(targetBuf); }
        }

        /// <summary>
        /// Reads frames from one session's relay stream and sends each payload to the sender
        /// endpoint until the stream ends, sends something that is not a frame, or stays silent for
        /// 60 seconds; on exit it removes its session and disposes the stream.
        /// </summary>
        private async Task TunnelToUdp(SslStream tunnel, UdpClient udp, IPEndPoint ep, ConcurrentDictionary<IPEndPoint, (SslStream ssl, DateTime lastActivity)> sessions)
        {
            var header = new byte[11];
            try
            {
                while(true)
                {
                    var readTask = tunnel.ReadAsync(header, 0, 11);
                    // The 60-second limit covers only the wait for a header; once a header has
                    // arrived, the payload read waits without limit.
                    var timeoutTask = Task.Delay(60000);
                    if (await Task.WhenAny(readTask, timeoutTask) == timeoutTask) break;
                    
                    int r = await readTask;
                    if (r <= 0) break;
                    // A header can arrive split across reads, so the loop tops it up to 11 bytes;
                    // a close mid-header leaves r below 11 and the check below ends the session.
                    while (r < 11) {
                         int r2 = await tunnel.ReadAsync(header, r, 11 - r);
                         if (r2 <= 0) break;
                         r += r2;
                    }
                    if (r < 11 || header[0] != 'L' || header[1] != 'Z') break;

                    // Only flag value 1, compression, is acted on here; the UDP flag is not
                    // checked.
                    int originalSize = BitConverter.ToInt32(header, 3);
                    int packetSize = BitConverter.ToInt32(header, 7);
                    byte flags = header[2];

                    // Rent can return a larger array, so only packetSize bytes are read into it
                    // and sent.
                    var packet = ArrayPool<byte>.Shared.Rent(packetSize);
                    try
                    {
                        int tr = 0;
                        while(tr < packetSize)
                        {
                            int r2 = await tunnel.ReadAsync(packet, tr, packetSize - tr);
                            // A close in the middle of a payload returns at once; the finally
                            // blocks still return the buffer and clean up the session.
                            if (r2 <= 0) return;
                            tr += r2;
                        }

                        // Counts frame bytes as received from the relay, header included, before
                        // any decoding.
                        BytesReceived += packetSize + 11;

                        if ((flags & 1) != 0) // Compressed
                        {
                            var decoded = ArrayPool<byte>.Shared.Rent(originalSize);
                            try
                            {
                                // originalSize from the header is both the decode limit and the
                                // length of the datagram sent.
                                LZ4Codec.Decode(packet, 0, packetSize, decoded, 0, originalSize);
                                await udp.SendAsync(decoded, originalSize, ep);
                            }
                            finally { ArrayPool<byte>.Shared.Return(decoded); }
                        }
                        else
                        {
                            await udp.SendAsync(packet, packetSize, ep);
                        }
                    }
                    finally { ArrayPool<byte>.Shared.Return(packet); }
                }
            }
            catch { }
            finally
            {
                // Removes the entry only if it still holds this stream, so a newer session opened
                // for the same endpoint is left in place.
                if (sessions.TryGetValue(ep, out var current) && current.ssl == tunnel) sessions.TryRemove(ep, out _);
                try { tunnel.Dispose(); } catch {}
            }
        }
        /// <summary>
        /// Bridges one accepted local TCP connection through its own relay connection: connect and
        /// TLS handshake within 10 seconds each, a CONNECT reply within 15 seconds, then two copy
        /// loops; disposing both clients at the end closes whichever direction is still open.
        /// </summary>
        private async Task HandleClientConnection(TcpClient localClient)
        {
            using (localClient)
            using (TcpClient proxyClient = new TcpClient())
            using (_stopCts.Token.Register(() => { localClient.Close(); proxyClient.Close(); }))
            {
                ConfigureTcpClient(proxyClient);
                ConfigureTcpClient(localClient);
                
                try
                {
                    
                    var proxyConnectTask = proxyClient.ConnectAsync(_settings.ServerIp, int.Parse(_settings.ServerPort));
                    // The delay races the connect; on timeout the exception leads to a Conn Error
                    // status and the usings close the half-open client.
                    if (await Task.WhenAny(proxyConnectTask, Task.Delay(10000)) != proxyConnectTask)
                    {
                        throw new Exception("Connection Timeout (10s)");
                    }
                    await proxyConnectTask;

                    using (NetworkStream proxyStream = proxyClient.GetStream())
                    using (SslStream sslStream = new SslStream(proxyStream, false, IsRelayCertificate))
                    {
                        
                        var authTask = sslStream.AuthenticateAsClientAsync("Tunnel");
                        if (await Task.WhenAny(authTask, Task.Delay(10000)) != authTask)
                        {
                            throw new Exception("TLS Handshake Timeout (10s)");
                        }
                        await authTask;

                        string token = _settings.AuthToken ?? "";
                        string comp = _mapping.EnableCompression ? "COMP" : "RAW";
                        string proto = _mapping.Protocol.ToString().ToUpper();
                        string cmd = $"CONNECT {_mapping.TargetId} {token} {_mapping.Name} {comp} {proto}\n";
                        await sslStream.WriteAsync(Encoding.UTF8.GetBytes(cmd));

                        // A timeout throws out of ReadLineAsync and ends as a Conn Error; a closed
                        // stream gives null, which becomes an empty reply and a Reject status.
                        string res = await ReadLineAsync(sslStream, 15000) ?? "";
                        if (res == null || !res.StartsWith("OK")) 
                        {
                             _instanceStatuses[Id] = "Reject: " + res;
                             UpdateTrayStatus();
                             return;
                        }

                        // Dynamic Dashboard Sync
                        if (res.Contains("DASHBOARD_URL="))
                        {
                            var urlPart = res.Split(' ').FirstOrDefault(p => p.StartsWith("DASHBOARD_URL="));
                            if (urlPart != null)
                            {
                                string dashboardUrl = urlPart.Substring("DASHBOARD_URL=".Length);
                                if (!string.IsNullOrEmpty(dashboardUrl) && 
                                    dashboardUrl != "http://localhost:7070" && 
                                    _settings.DashboardApiUrl != dashboardUrl)
                                {
                                    _settings.DashboardApiUrl = dashboardUrl;
                                    _settings.Save();
                                }
                            }
                        }

                        _instanceStatuses[Id] = $"Bridging ({_mapping.Name})";
                        UpdateTrayStatus();

                        try
                        {
                            // With compression, local data goes to the relay as LZ4 frames and
                            // frames from the relay are decoded before reaching the local client.
                            if (_mapping.EnableCompression)
                            {
                                Task t1 = CopyWithLZ4Async(localClient.GetStream(), sslStream, true, c => BytesSent += c);
                                Task t2 = CopyWithLZ4Async(sslStream, localClient.GetStream(), false, c => BytesReceived += c);
                                // WhenAny returns when either direction finishes, such as the
                                // local client closing; the other copy is then cut off when the
                                // usings dispose both sockets.
                                await Task.WhenAny(t1, t2);
                            }
                            else
                            {
                                Task t1 = CopyWithTracking(localClient.GetStream(), sslStream, c => BytesSent += c);
                                Task t2 = CopyWithTracking(sslStream, localClient.GetStream(), c => BytesReceived += c);
                                await Task.WhenAny(t1, t2);
                            }
                        }
                        finally
                        {
                            // Runs whether the bridge ended normally or by an error, so the status
                            // leaves Bridging once this connection ends.
                            int lp = int.Parse(_mapping.LocalPort);
                            _instanceStatuses[Id] = $"Online (Local:{lp})";
                            UpdateTrayStatus();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _instanceStatuses[Id] = "Conn Error: " + ex.Message;
                    UpdateTrayStatus();
                }
            }
        }

        /// <summary>
        /// Copies until the source reports end of stream, counting each chunk only after it has
        /// been written; any exception ends the copy quietly, and callers treat that like an end of
        /// stream.
        /// </summary>
        private async Task CopyWithTracking(Stream source, Stream destination, Action<long> onBytesRead)
        {
            var buffer = ArrayPool<byte>.Shared.Rent(81920);
            try
            {
                int bytesRead;
                while ((bytesRead = await source.ReadAsync(buffer, 0, 81920)) > 0)
                {
                    await destination.WriteAsync(buffer, 0, bytesRead);
                    onBytesRead(bytesRead);
                }
            }
            catch { } // Stream closed
            finally { ArrayPool<byte>.Shared.Return(buffer); }
        }

        /// <summary>
        /// Keeps one control connection to the relay: register, sync mappings, send heartbeats,
        /// then serve requests until the connection drops, starting over 5 seconds later until
        /// Stop.
        /// </summary>
        private async Task StartAgent()
        {
            while (!_stopCts.IsCancellationRequested)
            {
                try
                {
                    _instanceStatuses[Id] = "Connecting...";
                    UpdateTrayStatus();

                    using (var client = new TcpClient())
                    using (_stopCts.Token.Register(client.Close))
                    {
                        await client.ConnectAsync(_settings.ServerIp, int.Parse(_settings.ServerPort));
                        ConfigureTcpClient(client);
                        
                        var stream = client.GetStream();
                        using var sslStream = new SslStream(stream, false, IsRelayCertificate); 
                        await sslStream.AuthenticateAsClientAsync("Tunnel");

                        string token = _settings.AuthToken ?? "";
                        string regCmd = $"REGISTER {_mapping.TargetId} {token}\n";
                        await sslStream.WriteAsync(Encoding.UTF8.GetBytes(regCmd));

                        string response = await ReadLineAsync(sslStream) ?? "";
                        // A missing or non-OK reply throws, so the status shows the reply and the
                        // loop retries after the delay.
                        if (response == null || !response.StartsWith("OK")) throw new Exception($"Registration failed: {response}");

                        // Dynamic Dashboard Sync
                        if (response.Contains("DASHBOARD_URL="))
                        {
                            var urlPart = response.Split(' ').FirstOrDefault(p => p.StartsWith("DASHBOARD_URL="));
                            if (urlPart != null)
                            {
                                string dashboardUrl = urlPart.Substring("DASHBOARD_URL=".Length);
                                if (!string.IsNullOrEmpty(dashboardUrl) && 
                                    dashboardUrl != "http://localhost:7070" && 
                                    _settings.DashboardApiUrl != dashboardUrl)
                                {
                                    _settings.DashboardApiUrl = dashboardUrl;
                                    _settings.Save();
                                }
                            }
                        }

                        // A token per control connection; cancelling it in the finally below stops
                        // this connection's heartbeat without touching _stopCts.
                        var cts = new CancellationTokenSource();
                        _cts = cts;
                        // Published for ReRegisterAsync, which writes through the same lock as the
                        // heartbeat so their lines never interleave.
                        _sslStream = sslStream;

                        _instanceStatuses[Id] = "Online (Agent)";
                        UpdateTrayStatus();

                        // Sends REGISTER_AUTO lines now that _sslStream and _cts are set; before
                        // that, ReRegisterAsync returns without sending.
                        await ReRegisterAsync();

                        // Heartbeat
                        _ = Task.Run(async () => {
                            // Both a failed write and the cancellation at the end of the
                            // connection land in the catch and close the client, which makes any
                            // pending control read end.
                            try {
                                while (!cts.Token.IsCancellationRequested) 
                                {
                                    // Every 5 seconds a lone newline goes out; the reader below
                                    // skips the empty lines it receives.
                                    await Task.Delay(5000, cts.Token);
                                    await WriteAsync(sslStream, "\n", cts.Token);
                                }
                            } catch {
                                // Force close if heartbeat fails
                                try { client?.Close(); } catch {}
                            }
                        }, cts.Token);

                        try
                        {
                            while (true)
                            {
                                // CERT_UPDATE carries a whole certificate file in base64.
                                string? result = await ReadLineAsync(sslStream, 0, 65536);
                                // Null means the relay closed the connection; the loop breaks to
                                // the finally and the outer loop reconnects.
                                if (result == null) break;
                                if (string.IsNullOrEmpty(result)) continue; // Ignore Heartbeats
                            
                                // An ERROR line ends this connection without an exception, so the
                                // status stays Online (Agent) until the next Connecting attempt.
                                if (result.StartsWith("ERROR")) break;
                                var parts = result.Split(' ');
                                if (parts[0] == "CONNECT_REQ" && parts.Length >= 2)
                                {
                                    string connId = parts[1];
                                    // Fields are chosen by count: five or more give id, host, port
                                    // and mapping name, four give id, host and port, three give id
                                    // and port, and with only the id, host and port stay empty and
                                    // zero; a non-numeric port throws and drops the control
                                    // connection.
                                    string reqHost = "";
                                    int reqPort = 0;
                                    string mappingName = "";

                                    if (parts.Length >= 5) // CONNECT_REQ connId host port mappingName
                                    {
                                        reqHost = parts[2];
                                        reqPort = int.Parse(parts[3]);
                                        mappingName = parts[4];
                                    }
                                    else if (parts.Length >= 4) // CONNECT_REQ connId host port
                                    {
                                        reqHost = parts[2];
                                        reqPort = int.Parse(parts[3]);
                                    }
                                    else if (parts.Length >= 3) // CONNECT_REQ connId port (Legacy)
                                    {
                                        reqPort = int.Parse(parts[2]);
                                    }
                                    // Each request is served unawaited on its own relay
                                    // connection, so the control loop keeps reading.
                                    _ = HandleAgentDataConnection(connId, reqHost, reqPort, mappingName);
                                }
                                else if (parts[0] == "CERT_UPDATE" && parts.Length >= 2)
                                {
                                    try
                                    {   
                                        // The certificate arrives as one base64 token after
                                        // CERT_UPDATE; a bad encoding throws before anything is
                                        // written and is ignored.
                                        byte[] certBytes = Convert.FromBase64String(parts[1]);
                                        File.WriteAllBytes("tunnel.pfx", certBytes);
                                        _instanceStatuses[Id] = "Cert Updated";
                                        UpdateTrayStatus();
                                    }
                                    catch {}
                                }
                            }
                        }
                        finally
                        {
                            // Stops the heartbeat whichever way the read loop ended.
                            cts.Cancel();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _instanceStatuses[Id] = $"Disconnected: {ex.Message}";
                    UpdateTrayStatus();
                }

                // Reconnect delay
                await Task.Delay(5000);
            }
        }

        /// <summary>
        /// Writes one command under _writeLock; the token can cancel both the wait for the lock and
        /// the write itself.
        /// </summary>
        private async Task WriteAsync(Stream stream, string command, CancellationToken ct)
        {
            await _writeLock.WaitAsync(ct);
            try
            {
                byte[] b = Encoding.UTF8.GetBytes(command);
                await stream.WriteAsync(b, 0, b.Length, ct);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Sends a REGISTER_AUTO line for every group mapping, or for this instance's mapping
        /// alone, over the live control connection; it does nothing outside Server mode or before
        /// StartAgent has connected.
        /// </summary>
        public async Task ReRegisterAsync()
        {
            if (_mapping.Mode != ClientMode.Server || _sslStream == null || _cts == null) return;
            try
            {
                var toRegister = _groupMappings ?? new List<ClientMapping> { _mapping };
                foreach (var m in toRegister)
                {
                    string comp = m.EnableCompression ? "COMP" : "RAW";
                    string proto = m.Protocol.ToString().ToUpper();
                    // Each line carries target, token, name, compression, protocol and local port;
                    // a null token becomes an empty field.
                    string cmdStr = $"REGISTER_AUTO {m.TargetId} {_settings.AuthToken} {m.Name} {comp} {proto} {m.LocalPort}\n";
                    await WriteAsync(_sslStream, cmdStr, _cts.Token);
                }
            }
            catch (Exception ex)
            {
                // A failed write only sets Sync Error; the heartbeat and the read loop are left to
                // notice a broken connection.
                _instanceStatuses[Id] = "Sync Error: " + ex.Message;
                UpdateTrayStatus();
            }
        }

        /// <summary>
        /// Reads one line a byte at a time so nothing past the newline is consumed and later bytes
        /// stay on the stream for the next reader; each byte becomes one char, so only single-byte
        /// text comes back intact.
        /// </summary>
        private static async Task<string?> ReadLineAsync(Stream stream, int timeoutMs = 0, int maxLength = 1024)
        {
            CancellationTokenSource? cts = null;
            if (timeoutMs > 0)
            {
                // The timeout token cancels the pending read, so a timeout surfaces as an
                // exception, not as null.
                cts = new CancellationTokenSource(timeoutMs);
            }

            try
            {
                    var sb = new StringBuilder(128);
                    byte[] b = new byte[1];
                    // At maxLength the partial line is returned and the rest stays unread; with
                    // the default 1024, a 1500-character line comes back as its first 1024
                    // characters and the next call reads the remaining 476.
                    while (sb.Length < maxLength)
                    {
                        int len = await stream.ReadAsync(b, 0, 1, cts?.Token ?? CancellationToken.None);
                        // At end of stream, returns what was read, or null when nothing was; this
                        // is how callers tell a closed connection from an empty heartbeat line.
                        if (len <= 0) return sb.Length > 0 ? sb.ToString().Trim() : null;
                        char c = (char)b[0];
                        // Carriage returns are dropped and the result is trimmed, so "OK\r\n" and
                        // " OK \n" both give OK.
                        if (c == '\n') return sb.ToString().Trim();
                        if (c != '\r') sb.Append(c);
                    }
                    return sb.ToString().Trim();
            }
            finally
            {
                cts?.Dispose();
            }
        }

        /// <summary>
        /// Serves one CONNECT_REQ: opens a DATA connection to the relay naming connId, connects to
        /// the local service chosen from the mappings, and copies both ways; every failure ends
        /// quietly, and only a failed service connect sets a status.
        /// </summary>
        private async Task HandleAgentDataConnection(string connId, string reqHost, int reqPort, string mappingName)
        {
            try
            {
                using (var proxyClient = new TcpClient())
                using (var serviceClient = new TcpClient())
                using (_stopCts.Token.Register(() => { proxyClient.Close(); serviceClient.Close(); }))
                {
                    ConfigureTcpClient(proxyClient);
                    ConfigureTcpClient(serviceClient);

                    await proxyClient.ConnectAsync(_settings.ServerIp, int.Parse(_settings.ServerPort));
                    
                    using (var sslStream = new SslStream(proxyClient.GetStream(), false, IsRelayCertificate))
                    {
                        await sslStream.AuthenticateAsClientAsync("Tunnel");

                        await sslStream.WriteAsync(Encoding.UTF8.GetBytes($"DATA {connId}\n"));
                        // Anything but an exact OK after trimming ends the request before any
                        // local connection is made.
                        if (await ReadLineAsync(sslStream) != "OK") return;

                        string host = "";
                        int port = 0;
                        
                        // 1. Try to resolve from multiple mapping configuration
                        if (_groupMappings != null)
                        {
                            // If server specified a mapping name (and it's not just a port-based fallback)
                            ClientMapping? m = null;
                            // A name match wins over a port match, so a request naming B for port
                            // 80 uses mapping B even when mapping A has local port 80.
                            if (!string.IsNullOrEmpty(mappingName))
                                m = _groupMappings.FirstOrDefault(x => x.Name == mappingName);
                            
                            // If no name match, try by port match
                            if (m == null && reqPort > 0)
                                m = _groupMappings.FirstOrDefault(x => x.LocalPort == reqPort.ToString());
                            
                            if (m != null)
                            {
                                host = m.LocalHost;
                                // A matching mapping with an empty host still sets a port, so the
                                // fallback below is skipped and the host becomes 127.0.0.1.
                                port = int.Parse(m.LocalPort);
                            }
                        }

                        // 2. Fallback to the single mapping: a host or port that no mapping names is not served
                        if (string.IsNullOrEmpty(host) && port == 0)
                        {
                            // Both fields still empty means no group mapping matched or there is
                            // no group, so the instance's own mapping is used.
                            host = _mapping.LocalHost;
                            port = int.Parse(_mapping.LocalPort);
                        }

                        if (string.IsNullOrEmpty(host) || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) host = "127.0.0.1";
                        if (port == 0) port = 3306;

                        try
                        {
                            // A failed connect returns, and the usings close the relay connection,
                            // so the relay side of connId simply ends.
                            await serviceClient.ConnectAsync(host, port);
                        }
                        catch (Exception ex)
                        {
                            _instanceStatuses[Id] = $"Target Error ({port}): {ex.Message}";
                            UpdateTrayStatus();
                            return;
                        }

                        // Data from the service counts as sent and data from the relay as
                        // received; no LZ4 framing is used here, whatever the mapping's
                        // compression setting.
                        Task t1 = CopyWithTracking(serviceClient.GetStream(), sslStream, c => BytesSent += c);
                        Task t2 = CopyWithTracking(sslStream, serviceClient.GetStream(), c => BytesReceived += c);
                        
                        await Task.WhenAny(t1, t2);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves data between a plain stream and a framed one: with compress set, each read of up
        /// to 81920 bytes becomes one LZ4 frame, otherwise frames are read, decoded and written as
        /// plain bytes; it ends quietly on end of stream, a bad header, an oversized frame or any
        /// exception.
        /// </summary>
        private async Task CopyWithLZ4Async(Stream source, Stream destination, bool compress, Action<long> onBytesRead)
        {
            var buffer = ArrayPool<byte>.Shared.Rent(81920);
            // The target buffer holds the largest frame this side can produce, and the reading
            // side also uses its size to bound incoming frames.
            int maxTargetSize = LZ4Codec.MaximumOutputSize(81920) + 11;
            var target = ArrayPool<byte>.Shared.Rent(maxTargetSize);
            
            try
            {
                if (compress)
                {
                    int r;
                    while ((r = await source.ReadAsync(buffer, 0, 81920)) > 0)
                    {
                        // Every chunk is compressed, even when LZ4 makes it larger, and the flags
                        // byte is always 1; 81920 read bytes that encode to 20000 go out as a
                        // 20011-byte frame.
                        int c = LZ4Codec.Encode(buffer, 0, r, target, 11, maxTargetSize - 11, LZ4Level.L00_FAST);
                        target[0] = (byte)'L'; target[1] = (byte)'Z'; target[2] = 1;
                        BitConverter.GetBytes(r).CopyTo(target, 3);
                        BitConverter.GetBytes(c).CopyTo(target, 7);
                        await destination.WriteAsync(target, 0, c + 11);
                        // The counter receives the frame size, not the number of plain bytes read.
                        onBytesRead(c + 11);
                    }
                }
                else
                {
                    byte[] header = new byte[11];
                    while (true)
                    {
                        int read = 0;
                        while (read < 11)
                        {
                            int n = await source.ReadAsync(header, read, 11 - read);
                            // End of stream between or inside headers returns without error.
                            if (n <= 0) return;
                            read += n;
                        }
                        // The flags byte is not checked here; every payload goes to the LZ4
                        // decoder.
                        if (header[0] != 'L' || header[1] != 'Z') break;

                        int originalSize = BitConverter.ToInt32(header, 3);
                        int compressedSize = BitConverter.ToInt32(header, 7);

                        // Safety: Bounds check
                        if (compressedSize > maxTargetSize) break;

                        // The payload fills the target buffer from offset 0; in this mode the
                        // buffer is used only for incoming frames.
                        int readData = 0;
                        while (readData < compressedSize)
                        {
                            int n = await source.ReadAsync(target, readData, compressedSize - readData);
                            if (n <= 0) return;
                            readData += n;
                        }
                        
                        var decoded = ArrayPool<byte>.Shared.Rent(originalSize);
                        try 
                        {
                            // Decodes into a buffer rented for originalSize, and exactly
                            // originalSize bytes go to the destination and the counter.
                            LZ4Codec.Decode(target, 0, compressedSize, decoded, 0, originalSize);
                            await destination.WriteAsync(decoded, 0, originalSize);
                            onBytesRead(originalSize);
                        }
                        finally { ArrayPool<byte>.Shared.Return(decoded); }
                    }
                }
            }
            catch { } // Stream closed
            finally 
            { 
                ArrayPool<byte>.Shared.Return(buffer); 
                ArrayPool<byte>.Shared.Return(target); 
            }
        }

        /// <summary>
        /// Sums up every entry in the status dictionary as one tray line: with three entries, two
        /// of them reading Online or Bridging, it reports Relay Client: 2/3 Active; the first entry
        /// containing Error or Reject replaces that line.
        /// </summary>
        private void UpdateTrayStatus()
        {
            if (_stopCts.IsCancellationRequested) return; // A stopped instance no longer reports
            int activeCount = _instanceStatuses.Values.Count(s => s.StartsWith("Online") || s.Contains("Bridging"));
            int totalCount = _instanceStatuses.Count;
            
            string status = $"Relay Client: {activeCount}/{totalCount} Active";
            
            var firstError = _instanceStatuses.Values.FirstOrDefault(s => s.Contains("Error") || s.Contains("Reject"));
            if (firstError != null) status = "Error: " + firstError;

            _statusReporter.UpdateStatus(status);
        }

        /// <summary>
        /// Applies the same options to every relay and local socket: no Nagle delay, 64 KB buffers,
        /// and TCP keepalive probes after 60 seconds idle, one per second, up to 5; the first
        /// option that throws skips the rest, and the error is ignored.
        /// </summary>
        private void ConfigureTcpClient(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                client.SendBufferSize = 65536;
                client.ReceiveBufferSize = 65536;
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 60); 
                client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 1); 
                client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 5); 
            }
            catch { }
        }
    }
}
