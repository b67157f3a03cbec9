using System.Diagnostics;

namespace MelvoBex.Services;

/// <summary>
/// Opens Windows' firewall for the HTTP and discovery ports, so phones on the LAN reach the PC
/// without the user adding rules by hand. Other systems are left as they are.
/// </summary>
public static class FirewallHelper
{
    public static void EnsureAllowRules(int tcpPort, int udpPort, Action<string> log)
    {
        if (!OperatingSystem.IsWindows())
            return;
        // A firewall problem must never stop receiving; the self-test points the user to it.
        try
        {
            EnsureRule("TCP", tcpPort, log);
            EnsureRule("UDP", udpPort, log);
        }
        catch (Exception ex)
        {
            log($"Firewall: {ex.Message}");
        }
    }

    private static void EnsureRule(string protocol, int port, Action<string> log)
    {
        var name = $"MelvoBex {protocol} {port}";
        // "show rule" exits with 0 only when a rule of that name exists, so no duplicate is added.
        if (RunNetsh($"advfirewall firewall show rule name=\"{name}\"").ExitCode == 0)
            return;
        var (code, output) = RunNetsh(
            $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol={protocol} localport={port}");
        log(code == 0
            ? $"Firewall-Regel angelegt: {name}"
            : $"Firewall-Regel „{name}“ nicht angelegt (Administratorrechte nötig): {output.Trim()}");
    }

    private static (int ExitCode, string Output) RunNetsh(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("netsh", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
