/*
 * Runs the main view model in the headless Avalonia test host against a real root folder and a
 * free port. It covers settings and their saving, stopping and starting both listeners, uploads
 * reaching history and calendar, pairing data, autostart, self-test, the history limit, log
 * export, the calendar, search and the info text. StartViewModel gives each test a running model
 * with alias Test-PC and PIN 424242. All tests but the exit test dispose it with using, which
 * frees both ports for the next test. Uploads, search and folder opening finish asynchronously, so
 * those checks poll with WaitUntil.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using MelvoBex.Models;
using MelvoBex.Services;
using static MelvoBex.Tests.TestEnv;

namespace MelvoBex.Tests;

public sealed class MainViewModelTests
{
    private readonly string _root = NewFolder();
    private readonly int _port = FreePort();

    /// <summary>
    /// Reads the settings file the model wrote, to check what was saved rather than what is shown.
    /// </summary>
    private static JsonElement SavedConfig() => JsonDocument.Parse(File.ReadAllText(AppConfig.ConfigPath)).RootElement;

    [AvaloniaFact]
    public void Start_KeepsTheSavedSettings_AndStartsReceiving()
    {
        using var vm = StartViewModel(_root, _port);

        // The view model holds the port as text, hence the ToString.
        Assert.Equal(("Test-PC", "424242", _port.ToString(), _root), (vm.Alias, vm.Pin, vm.Port, vm.RootDir));
        var saved = SavedConfig();
        Assert.Equal("424242", saved.GetProperty("pin").GetString());
        Assert.Equal(_port, saved.GetProperty("port").GetInt32());
        Assert.True(vm.IsReceiving);
        Assert.Equal($"Empfang aktiv · „Test-PC“ · Port {_port}", vm.StatusText);
        // Starting also creates the Archiv folder under the root.
        Assert.True(Directory.Exists(Path.Combine(_root, "Archiv")));
    }

    [AvaloniaFact]
    public void Settings_FallBackOnBadPortAndEmptyAlias_AndAreSaved()
    {
        using var vm = StartViewModel(_root, _port);
        // While typing, the fields stay as typed; the next command normalizes them.
        vm.Alias = "Büro ";
        vm.Pin = "";
        vm.Port = "";
        Assert.Equal(("Büro ", "", ""), (vm.Alias, vm.Pin, vm.Port));

        vm.Alias = " ";
        vm.Port = "70000";
        // Running any command normalises the fields. NewPin also replaces the PIN, and all three
        // settings are then saved.
        vm.NewPinCommand.Execute(null);

        // The blank alias falls back to the machine name, and the out-of-range port 70000 falls
        // back to 18765.
        Assert.Equal((Environment.MachineName, "18765"), (vm.Alias, vm.Port));
        var saved = SavedConfig();
        Assert.Equal(Environment.MachineName, saved.GetProperty("alias").GetString());
        Assert.Equal(18765, saved.GetProperty("port").GetInt32());
        Assert.Equal(vm.Pin, saved.GetProperty("pin").GetString());
        Assert.NotEqual("424242", vm.Pin);
    }

    [AvaloniaFact]
    public void StopAndStart_FreeAndRebindBothPorts_AndABusyPortFailsTheStart()
    {
        using var vm = StartViewModel(_root, _port);
        vm.StopReceiveCommand.Execute(null);
        Assert.Equal((false, "Empfang gestoppt"), (vm.IsReceiving, vm.StatusText));

        // Holding the HTTP port makes the next start fail and leaves the model stopped.
        var busy = new TcpListener(IPAddress.Any, _port);
        busy.Start();
        vm.StartReceiveCommand.Execute(null);
        Assert.Equal((false, "Start fehlgeschlagen"), (vm.IsReceiving, vm.StatusText));
        busy.Stop();
        // The failed start left no discovery socket behind.
        new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryService.UdpPort)).Dispose();

        vm.StartReceiveCommand.Execute(null);
        Assert.True(vm.IsReceiving);
        // The tray's "Empfang starten" while receiving leaves no listener that Stop cannot reach.
        vm.StartReceiveCommand.Execute(null);
        Assert.True(vm.IsReceiving);
        vm.StopReceiveCommand.Execute(null);
        // Binding the port again after the last stop shows it was freed; TcpListener.Start would
        // throw if it were still in use.
        busy.Start();
        busy.Stop();
    }

    [AvaloniaFact]
    public async Task Upload_IsFiled_ListedInHistoryAndCalendar_AndTheProgressEnds()
    {
        // Clears the stored history first, so the single record below comes from this upload.
        DeleteHistory();
        using var vm = StartViewModel(_root, _port);
        // A folder dated today lets the object appear in the day list without selecting a day.
        var today = LocalCatalog.DateToYymmdd(DateTime.Today);

        var upload = SendAsync(_port, "POST", "/taltetro-sync/v1/upload-day", Zip($"{today}_Bau/Hauptstr 5/a.png"),
            headers: $"X-TalteTro-Folder-Name: {today}_Bau");
        // Waits for both the HTTP answer and the history entry, which may arrive in either order.
        await WaitUntil(() => upload.IsCompleted && vm.ReceiveHistory.Count == 1);

        Assert.Equal(200, upload.Result.Status);
        Assert.Equal($"{today}_Bau", vm.ReceiveHistory[0].Folder);
        Assert.Equal("Hauptstr 5", vm.DayObjects.Single().Title);
        // A finished upload shows the banner and clears the transfer flag. The record is also
        // written to the stored history.
        Assert.True(vm.ShowToastBanner);
        Assert.False(vm.IsTransferActive);
        Assert.Single(ReceiveHistoryStore.Load());
    }

    [AvaloniaFact]
    public void PairingQr_AndAddresses_FollowTheEdits()
    {
        using var vm = StartViewModel(_root, _port);
        vm.Alias = "Werkstatt";
        vm.Port = "18999";

        Assert.NotNull(vm.PairingQr);
        Assert.Contains("Werkstatt", vm.PairingHint);
        // The hint ends with the edited port after a colon, so it shows host and port together.
        Assert.EndsWith(":18999", vm.PairingHint);
        vm.RefreshIpsCommand.Execute(null);
        // Loopback is listed because LocalIpv4Addresses includes it.
        Assert.Contains("127.0.0.1", vm.IpText);
    }

    [AvaloniaFact]
    public void RootFolder_ChangesArchivDisplay_AndRescansTheCatalogue()
    {
        using var vm = StartViewModel(_root, _port);
        var other = NewFolder();
        AddObject(other, "Archiv/Glasfaser/Nord/260301_Hauptstr 5");

        vm.RootDir = other;
        // The archive display follows the new root at once. The test rescans before it reads the
        // project options.
        Assert.Equal("Archiv: " + Path.Combine(other, "Archiv"), vm.ArchiveDirDisplay);
        vm.RescanCatalogCommand.Execute(null);
        // The "(alle)" option comes first, followed by the projects found.
        Assert.Equal(["(alle)", "Glasfaser"], vm.ProjectFilterOptions);
    }

    [AvaloniaFact]
    public void AutoStart_CreatesAndRemovesTheLoginEntry()
    {
        using var vm = StartViewModel(_root, _port);
        // This is the XDG entry AutostartHelper writes, so the test expects a run on a system
        // other than Windows.
        var entry = Path.Combine(Root, "config", "autostart", "MelvoBex.desktop");

        vm.AutoStart = true;
        // The Exec line quotes the process path, and the setting is saved as well.
        Assert.Contains($"Exec=\"{Environment.ProcessPath}\"", File.ReadAllText(entry));
        Assert.True(SavedConfig().GetProperty("autoStart").GetBoolean());
        vm.AutoStart = false;
        // Switching autostart off deletes the entry file.
        Assert.False(File.Exists(entry));
    }

    [AvaloniaFact]
    public async Task SelfTest_ReportsUdpAndHttpInfo()
    {
        // The LAN probe would send traffic to a private address of this machine.
        Assert.SkipWhen(DiscoveryService.LocalIpv4Addresses().Any(i => i.StartsWith("192.168.") || i.StartsWith("10.")),
            "LAN-Adresse vorhanden");
        using var vm = StartViewModel(_root, _port);

        // Awaiting the async command means the whole self-test has run and logged before the
        // checks.
        await vm.RunSelfTestCommand.ExecuteAsync(null);

        Assert.Contains("UDP-Socket: OK", vm.LogText);
        Assert.Contains("HTTP /info: OK (200)", vm.LogText);
        Assert.Contains("Fertig.", vm.LogText);
    }

    [AvaloniaFact]
    public async Task History_KeepsTheNewest80_AndOpensTheRecordsFolder()
    {
        DeleteHistory();
        // 81 records against a limit of 80: the oldest, Upload 1, is dropped, and the newest comes
        // first.
        for (var i = 1; i <= 81; i++)
            ReceiveHistoryStore.Add(new ReceiveRecord { Folder = "Upload " + i, Path = _root });
        var history = ReceiveHistoryStore.Load();
        Assert.Equal((80, "Upload 81", "Upload 2"), (history.Count, history[0].Folder, history[^1].Folder));

        ResetOpened();
        using var vm = StartViewModel(_root, _port);
        // A record must be selected before the open command runs. The command opens the record's
        // Path, here the root.
        vm.SelectedReceiveRecord = vm.ReceiveHistory[0];
        vm.OpenReceiveRecordCommand.Execute(null);
        await WaitUntil(() => Opened().Length == 1);
        Assert.Equal(_root, Opened()[0]);
    }

    [AvaloniaFact]
    public async Task ExportLog_WritesTheLog_AndOpensItsFolder()
    {
        ResetOpened();
        using var vm = StartViewModel(_root, _port);
        vm.ExportLogCommand.Execute(null);

        // Exports go to an exports folder under the app's data folder. The file is found by its
        // content, since older exports may be there too.
        var exports = Path.Combine(Root, "data", "MelvoBex", "exports");
        var file = Directory.GetFiles(exports, "protokoll_*.txt").Single(f => File.ReadAllText(f).Contains("Ablage Sync bereit."));
        await WaitUntil(() => Opened().Length == 1);
        Assert.Equal(exports, Opened()[0]);
        // Removes the export so files do not pile up across runs.
        File.Delete(file);
    }

    [AvaloniaFact]
    public void Calendar_IsMondayFirst_MarksDays_AndListsTheSelectedDay()
    {
        AddObject(_root, "260301_Bau/Hauptstr 5");
        using var vm = StartViewModel(_root, _port);
        // Stepping back one month from a set month tests the navigation command as well as the
        // grid.
        vm.SelectedMonth = new DateTime(2026, 4, 1);
        vm.PrevMonthCommand.Execute(null);

        // March 2026 starts on a Sunday: six blank cells first.
        Assert.Equal("März 2026", vm.CalendarTitle);
        // 42 cells, six rows of seven. With Monday first, Sunday is the seventh column, so the
        // first day sits at index 6.
        Assert.Equal(42, vm.CalendarDays.Count);
        Assert.All(vm.CalendarDays.Take(6), c => Assert.True(c.IsEmpty));
        var first = vm.CalendarDays[6];
        Assert.Equal(("1", true), (first.DayNumber, first.HasObjects));
        // Only days with objects are marked; the second day has none.
        Assert.False(vm.CalendarDays[7].HasObjects);

        vm.SelectDayCommand.Execute(first);
        // The header shows the date as dd.MM.yyyy and the number of objects.
        Assert.Equal("01.03.2026: 1 Objekt(e)", vm.CalendarDayHeader);
        Assert.Equal("Hauptstr 5", vm.DayObjects.Single().Title);
        Assert.True(vm.CalendarDays[6].IsSelected);

        // Going to today selects today's cell, so that cell is both IsToday and IsSelected.
        vm.GotoTodayCommand.Execute(null);
        var today = vm.CalendarDays.Single(c => c.IsToday);
        Assert.Equal((DateTime.Today.Day.ToString(), true), (today.DayNumber, today.IsSelected));
    }

    [AvaloniaFact]
    public async Task Search_RunsLive_AndTheAreasFollowTheProject()
    {
        AddObject(_root, "260314_Bau/Müllerstraße 12");
        AddObject(_root, "Archiv/Glasfaser/Nord/260301_Hauptstr 5");
        AddObject(_root, "Archiv/Kupfer/Süd/260302_Hauptstr 7");
        using var vm = StartViewModel(_root, _port);

        // Search runs without a command, so the test waits for the status text.
        vm.SearchQuery = "müller";
        await WaitUntil(() => vm.SearchStatus == "1 Treffer");
        Assert.Equal("Müllerstraße 12", vm.SearchResults.Single().Title);

        vm.SearchQuery = "";
        // Choosing a project narrows the area options at once, while the results arrive later.
        vm.SelectedProjectFilter = "Kupfer";
        Assert.Equal(["(alle)", "Süd"], vm.AnschlussFilterOptions);
        await WaitUntil(() => vm.SearchResults.Count == 1 && vm.SearchResults[0].Title == "Hauptstr 7");

        // Clearing resets the project filter, so the areas of all projects come back. With no
        // query the results are empty.
        vm.ClearSearchFiltersCommand.Execute(null);
        Assert.Equal(["(alle)", "Nord", "Süd"], vm.AnschlussFilterOptions);
        Assert.Empty(vm.SearchResults);
    }

    [AvaloniaFact]
    public void Info_ShowsVersionAndChangelog()
    {
        using var vm = StartViewModel(_root, _port);
        // The version text and the changelog must name the same version.
        Assert.Equal("Version 1.2.1", vm.VersionText);
        Assert.Contains("1.2.1", vm.ChangelogText);
    }

    [AvaloniaFact]
    public void Exit_SavesTheConfig_AndStopsReceiving()
    {
        // No using here: the exit command itself must stop receiving and save the current alias.
        var vm = StartViewModel(_root, _port);
        vm.Alias = "Neuer Name";
        vm.ExitAppCommand.Execute(null);

        Assert.False(vm.IsReceiving);
        Assert.Equal("Neuer Name", SavedConfig().GetProperty("alias").GetString());
        // Binding the HTTP port shows that exiting released it.
        var free = new TcpListener(IPAddress.Any, _port);
        free.Start();
        free.Stop();
    }
}
