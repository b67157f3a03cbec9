/*
 * Runs three network checks in sequence and collects one text report. Each check catches its own
 * exceptions, so a failure is recorded as a line and the next check still runs.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace MelvoBex.Services;

/// <summary>Prüft UDP-Bind, lokalen HTTP /info und LAN-Erreichbarkeit.</summary>
public static class SelfTestService
{
    public static async Task<string> RunAsync(string alias, string pin, int httpPort, CancellationToken ct = default)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Selbsttest · {DateTime.Now:HH:mm:ss}");
        sb.AppendLine($"Alias: {alias} · Port HTTP {httpPort} / UDP {DiscoveryService.UdpPort}");

        var ips = DiscoveryService.LocalIpv4Addresses();
        sb.AppendLine("IPs: " + string.Join(", ", ips));

        try
        {
            using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Port 0 lets the OS choose a free port on loopback. This only shows that a UDP socket
            // can be created; DiscoveryService.UdpPort itself is not bound.
            udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            sb.AppendLine("UDP-Socket: OK (lokal)");
        }
        catch (Exception ex)
        {
            sb.AppendLine("UDP-Socket: FEHLER · " + ex.Message);
        }

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-TalteTro-Pin", pin);
            var url = $"http://127.0.0.1:{httpPort}{HttpReceiveServer.ApiPrefix}/info";
            var res = await http.GetAsync(url, ct);
            var body = await res.Content.ReadAsStringAsync(ct);
            // A 401 still proves the server answered, so it is reported as a PIN problem rather
            // than unreachability.
            sb.AppendLine(res.IsSuccessStatusCode
                ? $"HTTP /info: OK ({(int)res.StatusCode})"
                : res.StatusCode == HttpStatusCode.Unauthorized
                    ? "HTTP /info: Port erreichbar, PIN prüfen (401)"
                    : $"HTTP /info: {(int)res.StatusCode} · Empfang gestartet?");
        }
        catch (Exception ex)
        {
            // The 4-second timeout and cancellation through ct both surface as exceptions and end
            // up here.
            sb.AppendLine("HTTP /info: FEHLER · " + ex.Message);
            sb.AppendLine("→ Empfang starten? Windows-Firewall (TCP " + httpPort + ")?");
        }

        // Picks the first address in the 192.168. or 10. private ranges. Without one, the LAN
        // check is skipped entirely.
        var lan = ips.FirstOrDefault(i => i.StartsWith("192.168.") || i.StartsWith("10."));
        if (!string.IsNullOrEmpty(lan))
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-TalteTro-Pin", pin);
                var url = $"http://{lan}:{httpPort}{HttpReceiveServer.ApiPrefix}/info";
                var res = await http.GetAsync(url, ct);
                // Here 401 counts as reachable, since only reachability over the LAN address is
                // being tested.
                sb.AppendLine(res.IsSuccessStatusCode || res.StatusCode == HttpStatusCode.Unauthorized
                    ? $"LAN {lan}:{httpPort}: erreichbar"
                    : $"LAN {lan}:{httpPort}: Status {(int)res.StatusCode}");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"LAN {lan}:{httpPort}: FEHLER · {ex.Message}");
                sb.AppendLine("→ Firewall-Freigabe für MelvoBex prüfen (TCP/UDP).");
            }
        }

        sb.AppendLine("Fertig.");
        return sb.ToString().TrimEnd();
    }
}
