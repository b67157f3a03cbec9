/*
 * Runs the main window of a desktop receiver. It loads the app config, mirrors it into bindable
 * fields, and starts an HTTP receive server and a discovery service; their callbacks are posted
 * onto the UI thread. Each received upload goes into the receive history, triggers a rescan of the
 * local catalog of day and archive folders, and shows a toast. The catalog feeds a month calendar,
 * the object list of the selected day, and a debounced search with a project filter and a
 * dependent second filter. Most commands call ApplyConfigFromUi first, so the config matches the
 * fields before it is saved, used to start receiving or used to build the pairing QR code.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelvoBex.Models;
using MelvoBex.Services;
using MelvoBex.Views;

namespace MelvoBex.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// One config instance for the whole session. The server reads it through a lambda rather than
    /// receiving a value, so later edits made by ApplyConfigFromUi are what it sees when it asks.
    /// </summary>
    private readonly AppConfig _config;
    private readonly LocalCatalog _catalog = new();
    /// <summary>
    /// _http and _discovery are null while not receiving. StartReceive creates both and StopReceive
    /// stops, disposes and clears them.
    /// </summary>
    private HttpReceiveServer? _http;
    private DiscoveryService? _discovery;
    /// <summary>
    /// Owned by this class: the PairingQr setter disposes the previous bitmap whenever a new one is
    /// assigned.
    /// </summary>
    private Bitmap? _pairingQr;

    [ObservableProperty] private int _selectedTabIndex;

    [ObservableProperty] private string _alias = "";
    [ObservableProperty] private string _pin = "";
    [ObservableProperty] private string _port = "18765";
    [ObservableProperty] private string _rootDir = "";
    [ObservableProperty] private string _archiveDirDisplay = "";
    [ObservableProperty] private bool _autoStart;
    [ObservableProperty] private bool _isReceiving;
    [ObservableProperty] private string _statusText = "Empfang gestoppt";
    [ObservableProperty] private string _ipText = "";
    [ObservableProperty] private string _logText = "";

    [ObservableProperty] private bool _isTransferActive;
    [ObservableProperty] private double _transferProgress;
    [ObservableProperty] private string _transferStatus = "";
    [ObservableProperty] private string _pairingHint = "";
    [ObservableProperty] private string _versionText = "";
    [ObservableProperty] private string _changelogText = "";
    [ObservableProperty] private string _toastBanner = "";
    [ObservableProperty] private bool _showToastBanner;

    /// <summary>
    /// SelectedMonth is always set to the first day of a month. SelectedYymmdd holds the catalog's
    /// day key as produced by LocalCatalog.DateToYymmdd.
    /// </summary>
    [ObservableProperty] private DateTime _selectedMonth;
    [ObservableProperty] private string _selectedYymmdd = "";
    [ObservableProperty] private ObjectEntry? _selectedDayObject;
    [ObservableProperty] private ObjectEntry? _selectedSearchHit;
    [ObservableProperty] private ReceiveRecord? _selectedReceiveRecord;
    [ObservableProperty] private string _calendarTitle = "";
    [ObservableProperty] private string _calendarStatus = "";
    [ObservableProperty] private string _calendarDayHeader = "";

    [ObservableProperty] private string _searchQuery = "";
    /// <summary>
    /// "(alle)" is the sentinel for "no filter"; RunSearch and RefreshAnschlussOptions map it to
    /// null before querying the catalog.
    /// </summary>
    [ObservableProperty] private string _selectedProjectFilter = "(alle)";
    [ObservableProperty] private string _selectedAnschlussFilter = "(alle)";
    [ObservableProperty] private string _searchStatus = "Tippen – Suche startet automatisch.";

    public ObservableCollection<DayCellVm> CalendarDays { get; } = new();
    public ObservableCollection<ObjectEntry> DayObjects { get; } = new();
    public ObservableCollection<ObjectEntry> SearchResults { get; } = new();
    public ObservableCollection<string> ProjectFilterOptions { get; } = new();
    public ObservableCollection<string> AnschlussFilterOptions { get; } = new();
    public ObservableCollection<ReceiveRecord> ReceiveHistory { get; } = new();
    /// <summary>
    /// HasPairingQr is computed from this property, so the setter raises change notifications for
    /// both.
    /// </summary>
    public Bitmap? PairingQr
    {
        get => _pairingQr;
        private set
        {
            // Assigning the same bitmap again must return here, or the Dispose below would destroy
            // the bitmap that is still being shown.
            if (ReferenceEquals(_pairingQr, value))
                return;
            _pairingQr?.Dispose();
            _pairingQr = value;
            OnPropertyChanged(nameof(PairingQr));
            OnPropertyChanged(nameof(HasPairingQr));
        }
    }

    public bool HasPairingQr => PairingQr is not null;

    public MainViewModel()
    {
        _config = AppConfig.Load();
        // The first assignment already runs ApplyConfigFromUi (OnAliasChanged → RefreshPairingQr),
        // which copies the still empty fields into _config; so the loaded values are taken first.
        var loaded = (_config.Alias, _config.Pin, _config.Port, _config.RootDir, _config.AutoStart);
        Alias = loaded.Alias;
        Pin = loaded.Pin;
        Port = loaded.Port.ToString();
        RootDir = loaded.RootDir;
        AutoStart = loaded.AutoStart;
        // When the loaded flag is true, the assignment above already fired OnAutoStartChanged.
        // When it is false, the value did not change and no hook ran, so this call syncs the OS
        // setting in that case too.
        AutostartHelper.SetEnabled(AutoStart);
        SelectedMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        SelectedYymmdd = LocalCatalog.DateToYymmdd(DateTime.Today);
        // The sentinel entries are seeded so the pickers have a valid selection before
        // RescanCatalog rebuilds both lists via FillFilters.
        ProjectFilterOptions.Add("(alle)");
        AnschlussFilterOptions.Add("(alle)");
        SelectedProjectFilter = "(alle)";
        SelectedAnschlussFilter = "(alle)";

        ReloadHistory();
        // ToString(3) gives major.minor.build; the literal is used only when the assembly reports
        // no version.
        VersionText = "Version " + (typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.1.0");
        ChangelogText = LoadChangelog();
        RefreshIps();
        RescanCatalog();
        RefreshPairingQr();
        AppendLog("TalteTro Ablage Sync bereit.");
        // Posted to the dispatcher, so the server starts after the constructor has returned rather
        // than inside it.
        Dispatcher.UIThread.Post(StartReceive);
    }

    [RelayCommand]
    private void ShowWindow()
    {
        // Does nothing when there is no desktop lifetime or main window.
        var w = GetMainWindow();
        if (w is null)
            return;
        w.Show();
        w.WindowState = WindowState.Normal;
        w.Activate();
    }

    [RelayCommand]
    private void ExitApp()
    {
        // Config is applied and saved before the server is stopped. ForceClose and Shutdown come
        // last so that the save happens while the app is still running.
        ApplyConfigFromUi();
        _config.Save();
        StopReceive();
        if (GetMainWindow() is MainWindow mainWindow)
            mainWindow.ForceClose();
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }

    [RelayCommand]
    private void NewPin()
    {
        // Setting Pin already refreshes the QR through OnPinChanged; the calls below then
        // normalize, persist and rebuild it with the saved value.
        Pin = AppConfig.NewPin();
        ApplyConfigFromUi();
        _config.Save();
        RefreshPairingQr();
    }

    [RelayCommand]
    private void RefreshPairingQr()
    {
        ApplyConfigFromUi();
        var ip = DiscoveryService.LocalIpv4Addresses().FirstOrDefault(a => !a.StartsWith("127.")) ?? "127.0.0.1";
        var uri = PcSyncQrPayload.BuildUri(ip, _config.Port, _config.Pin, _config.Alias);
        // FromText may return null, which the hint below reports. The setter disposes whatever QR
        // bitmap was shown before.
        PairingQr = QrBitmapFactory.FromText(uri);
        PairingHint = PairingQr is null
            ? "QR konnte nicht erzeugt werden."
            : $"QR scannen in der TalteTro-App · {_config.Alias} · {ip}:{_config.Port}";
    }

    [RelayCommand]
    private async Task BrowseRootFolderAsync()
    {
        // An empty result means there was no main window or the picker was cancelled; the current
        // root then stays unchanged.
        var dir = await PickFolderAsync(RootDir);
        if (!string.IsNullOrEmpty(dir))
        {
            RootDir = dir;
            ApplyConfigFromUi();
            Directory.CreateDirectory(_config.ArchiveTargetDir);
            _config.Save();
            RescanCatalog();
        }
    }

    [RelayCommand]
    private void RefreshIps()
    {
        var ips = DiscoveryService.LocalIpv4Addresses();
        // All addresses are listed, loopback included. The QR rebuild follows because the address
        // it embeds may have changed.
        IpText = "PC-Adresse(n):\n" + string.Join("\n", ips.Select(ip => "  • " + ip));
        RefreshPairingQr();
    }

    [RelayCommand]
    private void StartReceive()
    {
        try
        {
            // A start while receiving (tray menu) restarts, as HttpReceiveServer.Start does;
            // otherwise the running server would keep the port, out of StopReceive's reach.
            StopReceive();
            ApplyConfigFromUi();
            _config.Save();
            // Both target folders are created before the server starts, so incoming uploads have
            // somewhere to land.
            Directory.CreateDirectory(_config.DayTargetDir);
            Directory.CreateDirectory(_config.ArchiveTargetDir);
            // Every server callback is posted to the UI thread because each one updates bound
            // properties or collections.
            _http = new HttpReceiveServer(() => _config,
                msg => Dispatcher.UIThread.Post(() => AppendLog(msg)),
                record => Dispatcher.UIThread.Post(() => OnUploadReceived(record)),
                (frac, label) => Dispatcher.UIThread.Post(() =>
                {
                    // A negative fraction hides the progress bar. Otherwise the fraction is scaled
                    // to percent and clamped: for example 0.375 gives 37.5, and 1.2 gives 100.
                    if (frac < 0)
                    {
                        IsTransferActive = false;
                        TransferProgress = 0;
                        TransferStatus = "";
                    }
                    else
                    {
                        IsTransferActive = true;
                        TransferProgress = Math.Clamp(frac * 100.0, 0, 100);
                        TransferStatus = label;
                    }
                }));
            _http.Start();
            // Firewall rules are requested for both the receive port and the discovery port.
            FirewallHelper.EnsureAllowRules(_config.Port, DiscoveryService.UdpPort,
                msg => Dispatcher.UIThread.Post(() => AppendLog(msg)));
            _discovery = new DiscoveryService(() => _config.Alias, () => _config.Port,
                msg => Dispatcher.UIThread.Post(() => AppendLog(msg)));
            _discovery.Start();
            IsReceiving = true;
            StatusText = $"Empfang aktiv · „{_config.Alias}“ · Port {_config.Port}";
            RefreshPairingQr();
            RescanCatalog();
        }
        catch (Exception ex)
        {
            AppendLog(ex.Message);
            StopReceive();
            StatusText = "Start fehlgeschlagen";
        }
    }

    [RelayCommand]
    private void StopReceive()
    {
        // Null-conditional calls make this a no-op for services that were never created, which is
        // why StartReceive can call it both first and from its catch block.
        _discovery?.Stop();
        _discovery?.Dispose();
        _discovery = null;
        _http?.Stop();
        _http?.Dispose();
        _http = null;
        IsReceiving = false;
        StatusText = "Empfang gestoppt";
        IsTransferActive = false;
        TransferProgress = 0;
        TransferStatus = "";
    }

    [RelayCommand]
    private void RescanCatalog()
    {
        ApplyConfigFromUi();
        // Rescan returns the number of indexed objects; ScannedAt may be null, in which case the
        // time part of the log line stays empty.
        var n = _catalog.Rescan(_config.DayTargetDir, _config.ArchiveTargetDir);
        AppendLog($"Index: {n} Objekte ({_catalog.ScannedAt?.ToString("HH:mm:ss") ?? ""})");
        // Filters are rebuilt first because FillFilters may reset the selected filters. The search
        // reruns only when a query or filter is active, so its hits reflect the new index.
        FillFilters();
        RenderCalendar();
        ShowSelectedDay();
        if (!string.IsNullOrWhiteSpace(SearchQuery) || SelectedProjectFilter != "(alle)" || SelectedAnschlussFilter != "(alle)")
            RunSearch();
    }

    [RelayCommand]
    private void PrevMonth()
    {
        // Moving from the first of a month keeps day 1. The selected day and its object list stay
        // as they are; only the grid changes.
        SelectedMonth = SelectedMonth.AddMonths(-1);
        RenderCalendar();
    }

    [RelayCommand]
    private void NextMonth()
    {
        SelectedMonth = SelectedMonth.AddMonths(1);
        RenderCalendar();
    }

    [RelayCommand]
    private void GotoToday()
    {
        SelectedMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        SelectedYymmdd = LocalCatalog.DateToYymmdd(DateTime.Today);
        RenderCalendar();
        ShowSelectedDay();
    }

    [RelayCommand]
    private void SelectDay(DayCellVm? cell)
    {
        // Padding cells carry an empty key, so clicks on them are ignored.
        if (cell is null || string.IsNullOrEmpty(cell.Yymmdd))
            return;
        SelectedYymmdd = cell.Yymmdd;
        // The grid is rebuilt so that the IsSelected highlight moves to the new day.
        RenderCalendar();
        ShowSelectedDay();
    }

    [RelayCommand]
    private void OpenDayObject()
    {
        OpenEntry(SelectedDayObject);
    }

    [RelayCommand]
    private void OpenFolderPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            ExplorerHelper.OpenFolder(path);
        }
        catch (Exception ex)
        {
            AppendLog(ex.Message);
        }
    }

    [RelayCommand]
    private void OpenPhoto(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            ExplorerHelper.OpenFolder(path);
        }
        catch (Exception ex)
        {
            AppendLog(ex.Message);
        }
    }

    [RelayCommand]
    private void OpenSearchHit()
    {
        OpenEntry(SelectedSearchHit);
    }

    [RelayCommand]
    private void RunSearch()
    {
        // With no query and both filters at "(alle)", the results are cleared instead of searching
        // the whole catalog.
        var project = SelectedProjectFilter == "(alle)" ? null : SelectedProjectFilter;
        var anschluss = SelectedAnschlussFilter == "(alle)" ? null : SelectedAnschlussFilter;
        if (string.IsNullOrWhiteSpace(SearchQuery) && project == null && anschluss == null)
        {
            SearchStatus = "Tippen – Suche startet automatisch.";
            SearchResults.Clear();
            return;
        }

        var hits = _catalog.Search(SearchQuery, project, anschluss);
        SearchResults.Clear();
        foreach (var h in hits)
            SearchResults.Add(h);
        SearchStatus = hits.Count > 0 ? $"{hits.Count} Treffer" : "Keine Treffer";
    }

    /// <summary>
    /// Holds the token source of the pending live search; each new trigger cancels the previous
    /// one.
    /// </summary>
    private CancellationTokenSource? _searchDebounce;

    private void ScheduleLiveSearch()
    {
        try
        {
            // Any exception from Cancel is swallowed, so a new search can always be scheduled.
            _searchDebounce?.Cancel();
        }
        catch
        {
        }

        _searchDebounce?.Dispose();
        _searchDebounce = new CancellationTokenSource();
        var token = _searchDebounce.Token;
        // The search runs only after 220 ms without another trigger. For example, typing "abc"
        // with 100 ms gaps cancels the first two delays, and a single search runs 220 ms after
        // "c".
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(220, token);
                // RunSearch is posted back to the UI thread because it changes SearchResults.
                Dispatcher.UIThread.Post(RunSearch);
            }
            catch (OperationCanceledException)
            {
                // Eingabe kam zuvor
            }
        }, token);
    }

    partial void OnSearchQueryChanged(string value) => ScheduleLiveSearch();

    partial void OnSelectedProjectFilterChanged(string value)
    {
        // The second filter's options depend on the chosen project, so they are rebuilt before the
        // search is scheduled.
        RefreshAnschlussOptions();
        ScheduleLiveSearch();
    }

    partial void OnSelectedAnschlussFilterChanged(string value) => ScheduleLiveSearch();

    /// <summary>
    /// Alias, PIN and port edits rebuild the QR code on each keystroke without rewriting the
    /// fields.
    /// </summary>
    partial void OnAliasChanged(string value) => RefreshPairingQrWhileEditing();

    partial void OnPinChanged(string value) => RefreshPairingQrWhileEditing();

    partial void OnPortChanged(string value) => RefreshPairingQrWhileEditing();

    /// <summary>
    /// True while an edit of the alias, PIN or port refreshes the QR code. The typed text still
    /// reaches the config, but ApplyConfigFromUi writes no normalized value back into the fields,
    /// so a space, a cleared PIN or a cleared port stays as typed until the next command.
    /// </summary>
    private bool _editingField;

    private void RefreshPairingQrWhileEditing()
    {
        _editingField = true;
        // The finally block clears the flag even when RefreshPairingQr throws, so later commands
        // write normalized values back again.
        try { RefreshPairingQr(); }
        finally { _editingField = false; }
    }

    /// <summary>
    /// The preview path is built from the trimmed root plus "Archiv". ApplyConfigFromUi later
    /// replaces it with the config's ArchiveTargetDir.
    /// </summary>
    partial void OnRootDirChanged(string value) => ArchiveDirDisplay = string.IsNullOrWhiteSpace(value) ? "" : "Archiv: " + Path.Combine(value.Trim(), "Archiv");

    partial void OnAutoStartChanged(bool value)
    {
        // An autostart change is persisted right away instead of waiting for the next command.
        _config.AutoStart = value;
        AutostartHelper.SetEnabled(value);
        _config.Save();
    }

    [RelayCommand]
    private void ClearSearchFilters()
    {
        // Each assignment that changes a value schedules a live search through its hook. With no
        // criteria left, that search sets its own idle text about 220 ms later.
        SearchQuery = "";
        SelectedProjectFilter = "(alle)";
        // Called explicitly because the project hook does not fire when the filter was already
        // "(alle)".
        RefreshAnschlussOptions();
        SelectedAnschlussFilter = "(alle)";
        SearchResults.Clear();
        SearchStatus = "Filter geleert.";
    }

    private void OpenEntry(ObjectEntry? entry)
    {
        if (entry is null)
            return;
        try
        {
            // Errors from opening the path go to the log instead of propagating out of the
            // command.
            ExplorerHelper.OpenFolder(entry.Path);
        }
        catch (Exception ex)
        {
            AppendLog(ex.Message);
        }
    }

    /// <summary>
    /// Copies the UI fields into the config and writes the normalized values back. Empty alias
    /// becomes the machine name, an empty PIN gets a fresh one, and a port outside 1–65535 or not
    /// numeric falls back to 18765. For example, " 8080 " gives 8080, while "0" or "70000" give
    /// 18765. While the user edits the alias, PIN or port, nothing is written back.
    /// </summary>
    private void ApplyConfigFromUi()
    {
        _config.Alias = string.IsNullOrWhiteSpace(Alias) ? Environment.MachineName : Alias.Trim();
        // Writing back re-enters through the On…Changed hooks only when the value actually
        // changed. That second pass writes nothing back, so the recursion stops there.
        if (!_editingField)
            Alias = _config.Alias;
        _config.Pin = string.IsNullOrWhiteSpace(Pin) ? AppConfig.NewPin() : Pin.Trim();
        if (!_editingField)
            Pin = _config.Pin;
        // A non-numeric port or one outside the range is replaced by 18765 before it is stored.
        if (!int.TryParse(Port.Trim(), out var p) || p < 1 || p > 65535)
            p = 18765;
        if (!_editingField)
            Port = p.ToString();
        _config.Port = p;
        // An empty root folder keeps the config's previous root. Unlike the alias, PIN and port,
        // RootDir is written back even during field edits.
        var root = string.IsNullOrWhiteSpace(RootDir) ? _config.RootDir : RootDir.Trim();
        _config.RootDir = root;
        RootDir = root;
        ArchiveDirDisplay = "Archiv: " + _config.ArchiveTargetDir;
        _config.AutoStart = AutoStart;
    }

    private void OnUploadReceived(ReceiveRecord record)
    {
        // Runs on the UI thread because the server callback posts it. The record is stored first
        // so that ReloadHistory includes it, then the catalog is rescanned to pick up the new
        // files.
        ReceiveHistoryStore.Add(record);
        ReloadHistory();
        RescanCatalog();
        // Conflicts counts PC files that were overwritten; the longer message is used only when it
        // is above zero.
        var msg = record.Conflicts > 0
            ? $"Empfangen: {record.Folder} · {record.Files} Dateien · {record.Conflicts} neuere PC-Dateien überschrieben"
            : $"Empfangen: {record.Folder} · {record.Files} Dateien";
        ShowToast(msg);
    }

    private void ReloadHistory()
    {
        ReceiveHistory.Clear();
        foreach (var r in ReceiveHistoryStore.Load())
            ReceiveHistory.Add(r);
    }

    private void ShowToast(string message)
    {
        // Shows both the in-window banner and the ToastHelper notification. The banner is hidden
        // again on the UI thread after 3.5 s.
        ToastBanner = message;
        ShowToastBanner = true;
        var win = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        ToastHelper.Show(win, message);
        _ = Task.Run(async () =>
        {
            await Task.Delay(3500);
            Dispatcher.UIThread.Post(() => ShowToastBanner = false);
        });
    }

    [RelayCommand]
    private void OpenReceiveRecord()
    {
        var r = SelectedReceiveRecord;
        if (r is null || string.IsNullOrWhiteSpace(r.Path))
            return;
        try
        {
            ExplorerHelper.OpenFolder(r.Path);
        }
        catch (Exception ex)
        {
            AppendLog(ex.Message);
        }
    }

    [RelayCommand]
    private void ExportLog()
    {
        try
        {
            // The log is split on '\n'. Because every log line ends with a newline, the last
            // element is an empty string.
            var path = ReceiveHistoryStore.ExportLog(LogText.Split('\n'));
            AppendLog("Protokoll exportiert: " + path);
            // Opens the folder containing the exported file rather than the file itself.
            ExplorerHelper.OpenFolder(Path.GetDirectoryName(path));
        }
        catch (Exception ex)
        {
            AppendLog(ex.Message);
        }
    }

    [RelayCommand]
    private async Task RunSelfTestAsync()
    {
        ApplyConfigFromUi();
        AppendLog("Selbsttest läuft …");
        try
        {
            // The self test uses the normalized alias, PIN and port produced by ApplyConfigFromUi
            // just above.
            var report = await SelfTestService.RunAsync(_config.Alias, _config.Pin, _config.Port);
            foreach (var line in report.Split('\n'))
                AppendLog(line.TrimEnd());
            ShowToast("Selbsttest fertig – siehe Protokoll");
        }
        catch (Exception ex)
        {
            AppendLog("Selbsttest-Fehler: " + ex.Message);
        }
    }

    [RelayCommand]
    private void ShowAbout()
    {
        // Switches the window to the tab at index 3.
        SelectedTabIndex = 3;
    }

    private static string LoadChangelog()
    {
        try
        {
            // Reads the changelog embedded as an Avalonia resource; any failure returns the
            // fallback text instead.
            using var s = AssetLoader.Open(new Uri("avares://MelvoBex/Assets/CHANGELOG.txt"));
            using var r = new StreamReader(s);
            return r.ReadToEnd();
        }
        catch
        {
            return "Changelog nicht gefunden.";
        }
    }

    private void FillFilters()
    {
        // Keeps the chosen project if it still exists after the rebuild, otherwise it falls back
        // to "(alle)".
        var savedProject = SelectedProjectFilter;
        ProjectFilterOptions.Clear();
        ProjectFilterOptions.Add("(alle)");
        foreach (var p in _catalog.Projects())
            ProjectFilterOptions.Add(p);
        SelectedProjectFilter = ProjectFilterOptions.Contains(savedProject) ? savedProject : "(alle)";
        // The project setter's hook refreshes the second list only when the value changes, so this
        // explicit call covers the unchanged case.
        RefreshAnschlussOptions();
    }

    private void RefreshAnschlussOptions()
    {
        var saved = SelectedAnschlussFilter;
        var project = SelectedProjectFilter == "(alle)" ? null : SelectedProjectFilter;
        AnschlussFilterOptions.Clear();
        AnschlussFilterOptions.Add("(alle)");
        foreach (var a in _catalog.Anschlussgebiete(project))
            AnschlussFilterOptions.Add(a);
        SelectedAnschlussFilter = AnschlussFilterOptions.Contains(saved) ? saved : "(alle)";
    }

    private void RenderCalendar()
    {
        // Index 0 is empty so that the 1-based DateTime.Month can index the array directly.
        var months = new[] { "", "Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember" };
        CalendarTitle = $"{months[SelectedMonth.Month]} {SelectedMonth.Year}";

        var dayKeys = _catalog.DaysWithObjects();
        // Keys are parsed to dates, kept only when they fall in the shown month, and formatted
        // back; keys that fail to parse are dropped.
        var inMonth = dayKeys
            .Select(LocalCatalog.YymmddToDate)
            .Where(d => d != null && d.Value.Year == SelectedMonth.Year && d.Value.Month == SelectedMonth.Month)
            .Select(d => LocalCatalog.DateToYymmdd(d!.Value))
            .OrderBy(x => x)
            .ToList();
        CalendarStatus = inMonth.Count > 0
            ? "Tage mit Objekten: " + string.Join(", ", inMonth.Select(LocalCatalog.FormatYymmddDe))
            : "In diesem Monat keine Objekte in Tagesordner/Archiv.";

        CalendarDays.Clear();
        var first = new DateTime(SelectedMonth.Year, SelectedMonth.Month, 1);
        // DayOfWeek puts Sunday at 0, so (+6)%7 maps Monday to 0 and Sunday to 6. A month starting
        // on Wednesday (3) therefore gets 2 blank leading cells.
        var offset = ((int)first.DayOfWeek + 6) % 7; // Mo=0
        var daysInMonth = DateTime.DaysInMonth(SelectedMonth.Year, SelectedMonth.Month);

        for (var i = 0; i < offset; i++)
            CalendarDays.Add(new DayCellVm { DayNumber = "", Yymmdd = "", IsEmpty = true });

        for (var d = 1; d <= daysInMonth; d++)
        {
            var date = new DateTime(SelectedMonth.Year, SelectedMonth.Month, d);
            var yymmdd = LocalCatalog.DateToYymmdd(date);
            CalendarDays.Add(new DayCellVm
            {
                DayNumber = d.ToString(),
                Yymmdd = yymmdd,
                HasObjects = dayKeys.Contains(yymmdd),
                IsToday = date.Date == DateTime.Today,
                IsSelected = yymmdd == SelectedYymmdd
            });
        }

        // Pads the grid to 6 weeks of 7 days. For example, 31 days starting on Sunday gives 6 + 31
        // = 37 cells, plus 5 blank ones.
        while (CalendarDays.Count < 42)
            CalendarDays.Add(new DayCellVm { DayNumber = "", Yymmdd = "", IsEmpty = true });
    }

    private void ShowSelectedDay()
    {
        DayObjects.Clear();
        var dayLabel = LocalCatalog.FormatYymmddDe(SelectedYymmdd);
        var entries = _catalog.ObjectsForDay(SelectedYymmdd);
        // An empty day only gets a header; the list was already cleared above.
        if (entries.Count == 0)
        {
            CalendarDayHeader = $"{dayLabel}: keine Objekte";
            return;
        }

        CalendarDayHeader = $"{dayLabel}: {entries.Count} Objekt(e)";
        foreach (var e in entries)
            DayObjects.Add(e);
    }

    private void AppendLog(string line)
    {
        var ts = DateTime.Now.ToString("HH:mm:ss");
        // Every entry is stamped with local time and ends with a newline, which ExportLog relies
        // on when it splits the text.
        LogText += ts + "  " + line + "\n";
    }

    private static async Task<string?> PickFolderAsync(string? initial)
    {
        var window = GetMainWindow();
        if (window is null)
            return null;

        var start = await TryGetFolderAsync(window.StorageProvider, initial);
        // The picker opens at the current root only when that folder exists; otherwise the start
        // location is left null.
        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Ordner wählen",
            AllowMultiple = false,
            SuggestedStartLocation = start
        });
        // TryGetLocalPath can return null for a picked folder that has no local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    private static async Task<IStorageFolder?> TryGetFolderAsync(IStorageProvider sp, string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return null;
        return await sp.TryGetFolderFromPathAsync(path);
    }

    private static Window? GetMainWindow()
    {
        return (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }

    public void Dispose()
    {
        // Cancels any pending live search. Setting PairingQr to null disposes the bitmap through
        // the setter, then receiving is stopped and the config is saved.
        try { _searchDebounce?.Cancel(); } catch { }
        _searchDebounce?.Dispose();
        PairingQr = null;
        StopReceive();
        _config.Save();
    }
}
