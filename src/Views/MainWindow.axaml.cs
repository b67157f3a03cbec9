using Avalonia.Controls;
using Avalonia.Input;
using MelvoBex.ViewModels;

namespace MelvoBex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Never reset, so once set every later close goes through.
    /// </summary>
    private bool _forceClose;

    public MainWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
    }

    public void ForceClose()
    {
        // Set before Close, because OnClosing reads this flag to let the close through and dispose
        // the view model.
        _forceClose = true;
        Close();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_forceClose)
        {
            // Wirklich schließen
            if (DataContext is MainViewModel vm)
                vm.Dispose();
            return;                 // Closing läuft → App endet
        }
        // Cancelling keeps the window and its view model alive, so the window can be shown again
        // later.
        e.Cancel = true;
        Hide();                     // Klick auf X → nur ausblenden
    }

    // Doppelklick in der Tagesansicht: Objekt öffnen
    private void OnDayListDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.OpenDayObjectCommand.Execute(null);
    }

    // Doppelklick in der Suchtrefferliste: Objekt öffnen
    private void OnSearchListDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.OpenSearchHitCommand.Execute(null);
    }

    // Doppelklick im Empfangsverlauf: Objekt öffnen
    private void OnHistoryDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.OpenReceiveRecordCommand.Execute(null);
    }
}
