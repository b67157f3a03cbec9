/*
 * Lets only one desktop instance run by creating a named system mutex; if another process already
 * holds it, this instance posts a shutdown. The first instance keeps the mutex in a static field
 * until the Exit handler releases and disposes it. It then builds one MainViewModel, shared as
 * DataContext by the application and the main window.
 */
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using MelvoBex.ViewModels;
using MelvoBex.Views;

namespace MelvoBex
{
    public class App : Avalonia.Application
    {
        /// <summary>
        /// Stays set for the whole process run and is cleared to null again by the Exit handler.
        /// </summary>
        private static Mutex? _singleInstance;

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // -------- Singleton (ohne externe Packages) --------
                _singleInstance = new Mutex(initiallyOwned: true,
                    name: "Global\\MelvoBex_SingleInstance",
                    createdNew: out var isNew);

                if (!isNew)
                {
                    // Bereits laufende Instanz: einfach diese beenden
                    // Posted, because a Shutdown before the main loop runs makes the loop throw.
                    Dispatcher.UIThread.Post(() => desktop.Shutdown());
                    // This return also skips the base call below and creates no window.
                    return;
                }

                desktop.Exit += (_, _) =>
                {
                    // ReleaseMutex throws when the current thread does not own the mutex; the
                    // empty catch lets Dispose still run.
                    try { _singleInstance?.ReleaseMutex(); } catch { }
                    _singleInstance?.Dispose();
                    _singleInstance = null;
                };
                // ---------------------------------------------------

                var mainVm = new MainViewModel();
                DataContext = mainVm;

                desktop.MainWindow = new MainWindow
                {
                    DataContext = mainVm
                };

                // With explicit shutdown, closing the main window alone does not end the process;
                // Shutdown must be called.
                desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown;
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
