using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace MelvoBex.Services;

/// <summary>
/// Answers the phone app's "PCs suchen" broadcast on UDP 18766 with alias and HTTP port, so the
/// user only picks the alias and types the PIN. The PIN itself is never sent.
/// </summary>
public sealed class DiscoveryService : IDisposable
{
    public const int UdpPort = 18766;

    private readonly Func<string> _getAlias;
    private readonly Func<int> _getPort;
    private readonly Action<string> _log;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;

    public DiscoveryService(Func<string> getAlias, Func<int> getPort, Action<string> log)
    {
        _getAlias = getAlias;
        _getPort = getPort;
        _log = log;
    }

    public void Start()
    {
        // Like HttpReceiveServer.Start: a second Start rebinds, a busy port fails the whole start.
        Stop();
        UdpClient udp;
        try
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, UdpPort));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"UDP-Port {UdpPort} konnte nicht geöffnet werden.\n" +
                $"Ist der Port schon belegt (andere Instanz)?\n{ex.Message}", ex);
        }

        _udp = udp;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _ = Task.Run(() => ReceiveLoopAsync(udp, token), token);
        _log($"Suche gestartet auf UDP-Port {UdpPort}");
    }

    public void Stop()
    {
        var wasRunning = _udp != null;
        try { _cts?.Cancel(); } catch { /* ignore */ }
        _udp?.Dispose();
        _udp = null;
        _cts = null;
        if (wasRunning)
            _log("Suche gestoppt");
    }

    public void Dispose() => Stop();

    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var request = await udp.ReceiveAsync(ct);
                // Alias and port are read at each answer, so edits in the window apply at once.
                var answer = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    app = "taltetro-ablage-sync",
                    alias = _getAlias(),
                    port = _getPort(),
                });
                await udp.SendAsync(answer, request.RemoteEndPoint, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex)
            {
                // One failed answer (e.g. the sender is gone) must not end discovery.
                if (!ct.IsCancellationRequested)
                    _log($"UDP-Fehler: {ex.Message}");
            }
        }
    }

    /// <summary>IPv4 addresses of all interfaces that are up, loopback included.</summary>
    public static List<string> LocalIpv4Addresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString())
            .Distinct()
            .ToList();
}
