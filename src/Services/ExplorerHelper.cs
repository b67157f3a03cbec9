using System.Diagnostics;

namespace MelvoBex.Services;

/// <summary>
/// Hands a folder or photo to the system, so it opens in the file manager or the image viewer the
/// user has chosen. Failures throw; every caller logs them.
/// </summary>
public static class ExplorerHelper
{
    public static void OpenFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(path) { UseShellExecute = true }
            : new ProcessStartInfo("xdg-open") { ArgumentList = { path } };
        Process.Start(start)?.Dispose();
    }
}
