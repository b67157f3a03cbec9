/*
 * Headless Avalonia tests that show MainWindow over a MainViewModel started on a fresh root folder
 * and free port, then search the visual tree and simulate mouse clicks. Each window test starts
 * the view model through TestEnv.StartViewModel, shows it with Show, finds controls by type with
 * All and clicks them through TestEnv.Click. Paths the program opens are read back from the file
 * written by the xdg-open script on PATH. The toast test uses its own plain owner window, and the
 * tray test binds the application's DataContext instead of a window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelvoBex.Services;
using MelvoBex.ViewModels;
using MelvoBex.Views;
using static MelvoBex.Tests.TestEnv;

namespace MelvoBex.Tests;

public sealed class MainWindowTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty root folder.
    /// </summary>
    private readonly string _root = NewFolder();

    /// <summary>
    /// The DataContext is set before showing so bindings resolve on first layout, and the tab is
    /// chosen afterwards and followed by UpdateLayout so that tab's controls exist before the test
    /// searches for them.
    /// </summary>
    private static MainWindow Show(MainViewModel vm, int tab)
    {
        var window = new MainWindow { DataContext = vm, Width = 1200, Height = 1400 };
        window.Show();
        vm.SelectedTabIndex = tab;
        window.UpdateLayout();
        return window;
    }

    /// <summary>
    /// Only realized visuals are searched, so content of a tab that is not selected may be absent;
    /// tests switch the tab and call UpdateLayout first.
    /// </summary>
    private static IEnumerable<T> All<T>(Window window) => window.GetVisualDescendants().OfType<T>();

    [AvaloniaFact]
    public void Window_HasFourTabs_AndItsControlsShowTheViewModel()
    {
        using var vm = StartViewModel(_root, FreePort());
        var window = Show(vm, 0);

        Assert.Equal("TalteTro Ablage Sync", window.Title);
        // Headers are compared in order, so reordering the tabs fails this.
        Assert.Equal(["Empfang", "Kalender", "Suche", "Info"], All<TabItem>(window).Select(t => t.Header));
        Assert.Contains(All<TextBox>(window), t => t.Text == "Test-PC");
        Assert.Contains(All<TextBox>(window), t => t.Text == _root);
        // The image must hold the very same QR instance and also be effectively visible.
        Assert.Contains(All<Image>(window), i => i.Source == vm.PairingQr && i.IsEffectivelyVisible);
        Assert.Contains(All<Button>(window), b => b.Command == vm.RunSelfTestCommand);

        vm.SelectedTabIndex = 1;
        window.UpdateLayout();
        // The grid includes empty padding cells, which must be disabled.
        var days = All<Button>(window).Where(b => b.Classes.Contains("cal-day")).ToList();
        Assert.Equal(42, days.Count);
        Assert.False(days.First(b => b.DataContext is DayCellVm { IsEmpty: true }).IsEffectivelyEnabled);
        // A non-selected day is chosen so the click really changes SelectedYymmdd.
        var other = days.First(b => b.DataContext is DayCellVm { IsEmpty: false, IsSelected: false });
        var yymmdd = ((DayCellVm)other.DataContext!).Yymmdd;
        Click(window, other);
        Assert.Equal(yymmdd, vm.SelectedYymmdd);
    }

    [AvaloniaFact]
    public async Task EntryCard_OpensFolderAndPhoto_AndPagesItsThumbnails()
    {
        // The folder name starts with today's date code so the object shows up as DayObjects[0] on
        // the calendar tab.
        var today = MelvoBex.Services.LocalCatalog.DateToYymmdd(DateTime.Today);
        var folder = AddObject(_root, $"{today}_Bau/Hauptstr 5", 12);
        using var vm = StartViewModel(_root, FreePort());
        var window = Show(vm, 1);
        // opened.txt is shared by the whole process, so earlier entries are cleared.
        ResetOpened();

        Click(window, All<Button>(window).Single(b => Equals(b.Content, "Ordner")));
        // The open runs through an external script, so the test polls for it.
        await WaitUntil(() => Opened().Length == 1);
        Assert.Equal(folder, Opened()[0]);

        // With 12 photos, one step forward leaves 10 thumbnails whose first is foto_03.
        Click(window, All<Button>(window).Single(b => b.Command == vm.DayObjects[0].PreviewNextCommand));
        window.UpdateLayout();
        var thumbs = All<Button>(window).Where(b => b.Command == vm.OpenPhotoCommand).ToList();
        Assert.Equal(10, thumbs.Count);
        Click(window, thumbs[0]);
        await WaitUntil(() => Opened().Length == 2);
        Assert.Equal(Path.Combine(folder, "foto_03.png"), Opened()[1]);
    }

    [AvaloniaFact]
    public void Toast_StaysInsideTheWorkingArea_At200Percent()
    {
        var owner = new Window();
        owner.Show();
        owner.SetRenderScaling(2);
        Window? toast = null;
        // The ??= keeps the first window opened, and disposing the handle unregisters the handler.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => toast ??= w);
        ToastHelper.Show(owner, "Empfangen: 261214_Bau · 1 Dateien");
        Dispatcher.UIThread.RunJobs();

        var area = owner.Screens!.ScreenFromWindow(owner)!.WorkingArea;
        // Width and Height are in device-independent units, so at scaling 2 they are doubled to
        // compare with the pixel working area.
        Assert.True(toast!.Position.X + toast.Width * 2 <= area.Right);
        Assert.True(toast.Position.Y + toast.Height * 2 <= area.Bottom);
    }

    [AvaloniaFact]
    public void Closing_OnlyHidesTheWindow()
    {
        using var vm = StartViewModel(_root, FreePort());
        var window = Show(vm, 0);
        // Close only hides the window and receiving continues; ForceClose is what stops it.
        window.Close();

        Assert.False(window.IsVisible);
        Assert.True(vm.IsReceiving);
        window.ForceClose();
        Assert.False(vm.IsReceiving);
    }

    [AvaloniaFact]
    public void TrayMenu_RunsTheViewModelsCommands()
    {
        using var vm = StartViewModel(_root, FreePort());
        // The tray icon binds to the application's DataContext, so this wires its commands.
        Application.Current!.DataContext = vm;
        var icon = TrayIcon.GetIcons(Application.Current)!.Single();

        Assert.Equal(vm.ShowWindowCommand, icon.Command);
        // Separators are skipped and the remaining commands must appear in this order.
        Assert.Equal([vm.ShowWindowCommand, vm.StartReceiveCommand, vm.StopReceiveCommand, vm.ExitAppCommand],
            icon.Menu!.Items.OfType<NativeMenuItem>().Where(i => i is not NativeMenuItemSeparator).Select(i => i.Command));
    }
}
