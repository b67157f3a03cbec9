/*
 * Tests the UDP discovery responder over loopback: what an answer contains, that Stop frees the
 * port, and that a port already in use makes Start fail. Both tests bind the service's fixed UDP
 * port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MelvoBex.Services;

namespace MelvoBex.Tests;

public sealed class DiscoveryServiceTests
{
    [Fact]
    public async Task Datagram_IsAnsweredWithAliasAndPort_NeverThePin()
    {
        var alias = "Büro-PC";
        using var discovery = new DiscoveryService(() => alias, () => 18999, _ => { });
        discovery.Start();
        // The alias changes after Start, which checks that each answer reads the current value
        // rather than one captured at start.
        alias = "Werkstatt";

        using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await phone.SendAsync("TalteTro?"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, DiscoveryService.UdpPort));
        // The token limits the wait to five seconds, so a missing answer fails the test instead of
        // hanging it.
        var answer = await phone.ReceiveAsync(new CancellationTokenSource(5000).Token);

        var json = JsonDocument.Parse(answer.Buffer).RootElement;
        Assert.Equal("taltetro-ablage-sync", json.GetProperty("app").GetString());
        Assert.Equal("Werkstatt", json.GetProperty("alias").GetString());
        Assert.Equal(18999, json.GetProperty("port").GetInt32());
        // Searching the raw bytes without regard to case catches a PIN field under any
        // capitalisation.
        Assert.DoesNotContain("pin", Encoding.UTF8.GetString(answer.Buffer), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void Stop_FreesThePort_AndABusyPortFailsStart()
    {
        var log = new List<string>();
        using var discovery = new DiscoveryService(() => "PC", () => 1, log.Add);
        discovery.Start();
        discovery.Stop();
        // While another socket holds the port, Start throws. Once the using block releases the
        // port, Start succeeds again.
        using (var other = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryService.UdpPort)))
            Assert.Throws<InvalidOperationException>(discovery.Start);
        discovery.Start();
        // The failed start logs nothing: its leading Stop found no socket, and it threw before the
        // start message.
        Assert.Equal(["Suche gestartet auf UDP-Port 18766", "Suche gestoppt", "Suche gestartet auf UDP-Port 18766"], log);
    }
}
