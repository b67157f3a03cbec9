using Microsoft.Win32;

namespace MelvoBex.Services;

/// <summary>
/// Starts the program at login: the per-user Run key on Windows, an XDG autostart entry elsewhere.
/// Never throws, because the view model applies the saved value in its constructor.
/// </summary>
public static class AutostartHelper
{
    private const string AppName = "MelvoBex";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void SetEnabled(bool enabled)
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey);
                if (enabled)
                    key.SetValue(AppName, $"\"{exe}\"");
                else
                    key.DeleteValue(AppName, throwOnMissingValue: false);
                return;
            }

            var entry = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolderOption.Create),
                "autostart", AppName + ".desktop");
            if (!enabled)
            {
                File.Delete(entry);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
            File.WriteAllText(entry,
                "[Desktop Entry]\nType=Application\nName=TalteTro Ablage Sync\n" +
                $"Exec=\"{exe}\"\nX-GNOME-Autostart-enabled=true\n");
        }
        catch
        {
            // Autostart is a convenience; a locked registry or read-only folder must not stop the app.
        }
    }
}
