using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace MelvoBex.Services;

/// <summary>Kurze Toast-Meldung (Avalonia hat kein TaskDialog.ShowToast).</summary>
public static class ToastHelper
{
    public static void Show(Window? owner, string message)
    {
        // Posting to the UI thread lets callers on server or worker threads raise a toast; the
        // window must be created and shown on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var toast = new Window
                {
                    WindowDecorations = WindowDecorations.None,
                    CanResize = false,
                    ShowInTaskbar = false,
                    Topmost = true,
                    Width = 380,
                    Height = 84,
                    Background = new SolidColorBrush(Color.Parse("#0F172A"))
                };

                toast.Content = new Border
                {
                    Padding = new Thickness(16, 12),
                    Child = new TextBlock
                    {
                        Text = message,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = Brushes.White,
                        FontSize = 13,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };

                // Position manuell zur unteren rechten Bildschirmecke setzen.
                toast.WindowStartupLocation = WindowStartupLocation.Manual;
                // Screens may be unavailable before the owner is shown or after it closes, so any
                // failure here falls back to centering.
                PixelRect? area = null;
                try
                {
                    if (owner is not null)
                        area = owner.Screens?.ScreenFromWindow(owner)?.WorkingArea;
                    // If the owner's own screen cannot be found, the primary screen's working area
                    // is used instead.
                    area ??= owner?.Screens?.Primary?.WorkingArea;
                }
                catch { }
                if (area is not null)
                {
                    var margin = 24;
                    // The working area is in pixels while Width and Height are device-independent,
                    // so the size is scaled by the owner's desktop scaling. Example: a working area
                    // of 1920x1040 at 0,0 and 100 % puts the toast at x = 1920 - 380 - 24 = 1516,
                    // y = 1040 - 84 - 24 = 932; at 150 % it takes 570x126 pixels.
                    var scaling = owner?.DesktopScaling ?? 1;
                    var x = area.Value.X + area.Value.Width - (int)(toast.Width * scaling) - margin;
                    var y = area.Value.Y + area.Value.Height - (int)(toast.Height * scaling) - margin;
                    toast.Position = new PixelPoint(x, y);
                }
                else
                {
                    toast.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                toast.Show();

                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                // The timer stops before closing so the tick fires once; Close is guarded in case
                // the window has already gone.
                timer.Tick += (_, _) => { timer.Stop(); try { toast.Close(); } catch { } };
                timer.Start();
            }
            catch
            {
                // Toast ist rein kosmetisch.
            }
        });
    }
}
