/*
 * Checks that settings backed up to the Dashboard stub can be restored into fresh ClientSettings
 * with the same token, and that another token restores nothing. StartDashboard finds a free
 * loopback port by binding port 0 for a moment, then starts the stub on that port with the temp
 * folder as its update folder.
 */
using System.Net;
using System.Net.Sockets;
using Client.Modern;
using Stubs;
using Xunit;

namespace Client.Modern.Tests;

public class CloudBackupTests
{
    private static string StartDashboard()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        new Dashboard(port, Path.GetTempPath()).Start();
        return $"http://127.0.0.1:{port}/";
    }

    [Fact]
    public async Task Backup_ThenRestore_BringsBackTheMappings()
    {
        var url = StartDashboard();
        var saved = new ClientSettings { ServerIp = "127.0.0.1", AuthToken = "tok", DashboardApiUrl = url, Mappings =
        {
            new ClientMapping { Name = "db", TargetId = "PC1", LocalPort = "3306", Mode = ClientMode.Server },
            new ClientMapping { Name = "game", TargetId = "PC2", LocalPort = "27015", Protocol = TransportProtocol.UDP, EnableCompression = true },
        } };
        await saved.BackupToCloudAsync();

        var restored = new ClientSettings { ServerIp = "127.0.0.1", AuthToken = "tok", DashboardApiUrl = url };
        Assert.True(await restored.RestoreFromCloudAsync());
        // Compares the mappings as tuples of their fields, so the order of the mappings and every
        // listed field must survive the round trip.
        Assert.Equal(saved.Mappings.Select(m => (m.Name, m.TargetId, m.LocalPort, m.Mode, m.Protocol, m.EnableCompression)),
                     restored.Mappings.Select(m => (m.Name, m.TargetId, m.LocalPort, m.Mode, m.Protocol, m.EnableCompression)));

        // The stub stores settings under the token and agent type, so the token "other" finds no
        // entry; restore must then report false and leave Mappings empty.
        var other = new ClientSettings { ServerIp = "127.0.0.1", AuthToken = "other", DashboardApiUrl = url };
        Assert.False(await other.RestoreFromCloudAsync());
        Assert.Empty(other.Mappings);
    }
}
