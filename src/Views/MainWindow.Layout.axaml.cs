/*
 * Builds the whole main window in code instead of loading markup. It sets the window properties,
 * docks a header card above a four-tab control, and builds each tab from bordered "card" panels.
 * Every data-facing control gets its value, and every button its command, through a path binding
 * that resolves against the inherited DataContext. Brushes are looked up once while the tree is
 * built. List rows come from item-builder methods such as BuildHistoryItem, and double taps go to
 * handlers such as OnHistoryDoubleTapped.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using MelvoBex.Models;
using MelvoBex.Services;
using MelvoBex.ViewModels;

namespace MelvoBex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Comma-separated family list: the first installed family in this order is used, so the IP
    /// line, the log and the changelog stay monospaced even where the first two fonts are absent.
    /// </summary>
    private const string MonoFontNames = "Cascadia Mono,Consolas,monospace";

    /// <summary>
    /// Hand-built replacement for XAML loading. Every binding path below ("IsReceiving", "Pin",
    /// "StartReceiveCommand", …) resolves against the window's DataContext at run time, so renaming a
    /// view-model member breaks the binding silently instead of failing the build.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        Name = "Root";
        nameScope.Register("Root", this);

        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://MelvoBex/Assets/app.ico")));
        Title = "TalteTro Ablage Sync";
        Width = 980;
        Height = 720;
        MinWidth = 760;
        MinHeight = 580;
        Background = Resource("NdBg");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new DockPanel { Margin = new Thickness(24) };
        root.Children.Add(BuildHeader());
        root.Children.Add(BuildTabs());
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The value is looked up once, when the control is built, and assigned directly rather than
    /// bound as a dynamic resource, so replacing the resource later does not repaint these
    /// controls. When the found value is not an IBrush, the as cast gives null and the property is
    /// set to null.
    /// </summary>
    private IBrush? Resource(string key) => this.FindResource(key) as IBrush;

    /// <summary>
    /// Static because it touches no window state. The command binding resolves against whatever
    /// DataContext the button inherits, so a misspelled path leaves the button without a command
    /// and raises no build error. The style class ("primary" or "secondary") only has an effect
    /// when a matching style selector exists in the loaded styles.
    /// </summary>
    private static Button CommandButton(string content, string commandPath, string styleClass) => new Button
    {
        Content = content,
        Classes = { styleClass },
        [!Button.CommandProperty] = new Binding(commandPath),
    };

    /// <summary>
    /// Shared shape for small grey captions such as "Port" and "PIN"; only the text and size vary
    /// between uses.
    /// </summary>
    private TextBlock MutedText(string text, double fontSize) => new TextBlock
    {
        Text = text,
        Foreground = Resource("NdMuted"),
        FontSize = fontSize,
    };

    /// <summary>
    /// Returns the top card. Title and status share the star column and the badge uses the Auto
    /// column, so the status text can use whatever width the badge leaves.
    /// </summary>
    private Control BuildHeader()
    {
        // Sits in the Auto column of the header grid. It is visible only while IsReceiving is true,
        // so the title column then narrows by the badge width.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 8),
            Background = Resource("NdAccent"),
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsReceiving"),
            Child = new TextBlock
            {
                Text = "Empfang aktiv",
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                FontSize = 12,
            },
        };
        // The title stack gets no column call and so lands in column 0, the star column.
        Grid.SetColumn(badge, 1);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    // The same literal is also used as the window Title and on the Info tab, so
                    // renaming the app means changing all three.
                    Text = "TalteTro Ablage Sync",
                    FontSize = 26,
                    FontWeight = FontWeight.Bold,
                    Foreground = Resource("NdText"),
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("StatusText"),
                    FontSize = 13,
                    Foreground = Resource("NdMuted"),
                },
            },
        });
        grid.Children.Add(badge);

        // The 16 px bottom margin is the gap between the header card and the tab strip below it.
        var header = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 16),
            Padding = new Thickness(20, 16),
            Child = grid,
        };
        // Docked to the top. The tab control is added after it with no dock set, so as the root
        // DockPanel's last child it fills the remaining space.
        DockPanel.SetDock(header, Dock.Top);
        return header;
    }

    private Control BuildTabs()
    {
        // SelectedIndex binds two-way by default, so a tab click updates SelectedTabIndex and a
        // change from the view model switches tabs.
        var tabs = new TabControl
        {
            [!SelectingItemsControl.SelectedIndexProperty] = new Binding("SelectedTabIndex"),
        };
        // Indices follow the order of these Add calls: 0 Empfang, 1 Kalender, 2 Suche, 3 Info. For
        // example, SelectedTabIndex = 2 shows the search tab. Reordering the calls changes what
        // every index means.
        tabs.Items.Add(new TabItem { Header = "Empfang", Content = BuildReceiveTab() });
        tabs.Items.Add(new TabItem { Header = "Kalender", Content = BuildCalendarTab() });
        tabs.Items.Add(new TabItem { Header = "Suche", Content = BuildSearchTab() });
        tabs.Items.Add(new TabItem { Header = "Info", Content = BuildInfoTab() });
        return tabs;
    }

    /// <summary>
    /// Builds the receive tab as a vertical stack of cards (connection, pairing QR, root folder,
    /// notice, transfer, history, hint, log) inside a ScrollViewer. Cards bound to IsVisible drop
    /// out of the stack while their flag is false.
    /// </summary>
    private Control BuildReceiveTab()
    {
        // Verbindung
        var pinRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // TextBox.Text binds two-way by default, so every edit is written straight back to Pin.
        // The "Neu" button sits in the Auto column beside it, and its 8 px left margin keeps it
        // apart from the box.
        pinRow.Children.Add(new TextBox { [!TextBox.TextProperty] = new Binding("Pin") });
        var newPinButton = CommandButton("Neu", "NewPinCommand", "secondary");
        Grid.SetColumn(newPinButton, 1);
        newPinButton.Margin = new Thickness(8, 0, 0, 0);
        pinRow.Children.Add(newPinButton);

        var portPanel = new StackPanel
        {
            Spacing = 6,
            Width = 110,
            Children =
            {
                MutedText("Port", 12),
                new TextBox { [!TextBox.TextProperty] = new Binding("Port") },
            },
        };
        Grid.SetColumn(portPanel, 2);

        // Worked example: the port panel is fixed at 110 px in the Auto column and column 1 is an
        // 8 px gap. In a 600 px wide card the PIN stack therefore gets 600 − 8 − 110 = 482 px. The
        // PIN stack has no column set, so it sits in column 0.
        var pinPortGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,Auto"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        pinPortGrid.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children = { MutedText("PIN", 12), pinRow },
        });
        pinPortGrid.Children.Add(portPanel);

        // The leading "!" in "!IsReceiving" negates the bound value. Start is therefore enabled
        // only while not receiving and Stop only while receiving, so these two bindings never
        // enable both buttons at once.
        var startButton = CommandButton("Empfang starten", "StartReceiveCommand", "primary");
        startButton[!InputElement.IsEnabledProperty] = new Binding("!IsReceiving");
        var stopButton = CommandButton("Stoppen", "StopReceiveCommand", "secondary");
        stopButton[!InputElement.IsEnabledProperty] = new Binding("IsReceiving");

        var connectionCard = new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Verbindung", FontWeight = FontWeight.SemiBold, FontSize = 16 },
                    MutedText("PC-Name (Alias für die App)", 12),
                    new TextBox
                    {
                        [!TextBox.TextProperty] = new Binding("Alias"),
                        PlaceholderText = "z. B. Büro-PC",
                    },
                    pinPortGrid,
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("IpText"),
                        FontFamily = new FontFamily(MonoFontNames),
                        FontSize = 12,
                        Foreground = Resource("NdMuted"),
                        Margin = new Thickness(0, 4, 0, 0),
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Margin = new Thickness(0, 8, 0, 0),
                        Children =
                        {
                            startButton,
                            stopButton,
                            CommandButton("IPs aktualisieren", "RefreshIpsCommand", "secondary"),
                        },
                    },
                },
            },
        };

        // Koppeln per QR
        var qrFrame = new Border
        {
            Width = 168,
            Height = 168,
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 16, 0),
            Background = Brushes.White,
            BorderBrush = Resource("NdBorder"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Image
            {
                [!Image.SourceProperty] = new Binding("PairingQr"),
                Stretch = Stretch.Uniform,
                [!Visual.IsVisibleProperty] = new Binding("HasPairingQr"),
            },
        };

        // Children of a vertical StackPanel stretch horizontally by default, so without Left
        // alignment this button would span the whole text column.
        var refreshQrButton = CommandButton("QR aktualisieren", "RefreshPairingQrCommand", "secondary");
        refreshQrButton.HorizontalAlignment = HorizontalAlignment.Left;

        var pairingText = new StackPanel
        {
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "Mit Handy koppeln", FontWeight = FontWeight.SemiBold, FontSize = 16 },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("PairingHint"),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Resource("NdMuted"),
                    FontSize = 13,
                },
                new TextBlock
                {
                    Text = "In der TalteTro-App: Ablage-Einstellungen → „PC-QR scannen“.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Resource("NdMuted"),
                    FontSize = 13,
                },
                refreshQrButton,
            },
        };
        // Column 1 is the star column of qrGrid, so the pairing text takes all width the QR frame
        // leaves.
        Grid.SetColumn(pairingText, 1);

        // The Auto column takes the frame's 168 px plus its 16 px right margin, 184 px in all.
        // Inside the frame, the 1 px border and 8 px padding on each side leave 168 − 2 − 16 = 150
        // px for the image, which Stretch.Uniform fills without distorting it. When HasPairingQr
        // is false, only the empty white frame shows.
        var qrGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        qrGrid.Children.Add(qrFrame);
        qrGrid.Children.Add(pairingText);
        var qrCard = new Border { Classes = { "card" }, Child = qrGrid };

        // Stammordner
        var folderRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // Two-way binding, so both typed paths and paths set by the browse command meet in
        // RootDir. The chooser button follows the same star/Auto pattern as the PIN row.
        folderRow.Children.Add(new TextBox { [!TextBox.TextProperty] = new Binding("RootDir") });
        var chooseButton = CommandButton("Wählen…", "BrowseRootFolderCommand", "secondary");
        Grid.SetColumn(chooseButton, 1);
        chooseButton.Margin = new Thickness(8, 0, 0, 0);
        folderRow.Children.Add(chooseButton);

        // AutoStart binds IsChecked two-way, so ticking the box writes the flag straight back to
        // the view model. ArchiveDirDisplay is shown read-only beneath the editable root path.
        var folderCard = new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Stammordner", FontWeight = FontWeight.SemiBold, FontSize = 16 },
                    new TextBlock
                    {
                        Text = "Tagesablage liegt direkt hier. Archiv automatisch als Unterordner „Archiv“.",
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = Resource("NdMuted"),
                        FontSize = 12,
                    },
                    folderRow,
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("ArchiveDirDisplay"),
                        Foreground = Resource("NdMuted"),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new CheckBox
                    {
                        [!ToggleButton.IsCheckedProperty] = new Binding("AutoStart"),
                        Content = "Mit Windows starten",
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            CommandButton("Ordner neu einlesen", "RescanCatalogCommand", "secondary"),
                            CommandButton("Selbsttest", "RunSelfTestCommand", "secondary"),
                        },
                    },
                },
            },
        };

        // Hinweis
        var noticeCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(12),
            [!Visual.IsVisibleProperty] = new Binding("ShowToastBanner"),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ToastBanner"),
                FontWeight = FontWeight.SemiBold,
                Foreground = Resource("NdAccent"),
                TextWrapping = TextWrapping.Wrap,
            },
        };

        // Fortschritt
        var transferCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(12),
            [!Visual.IsVisibleProperty] = new Binding("IsTransferActive"),
            Margin = new Thickness(0),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        // The bar below reads TransferProgress on the 0–100 scale set by Minimum
                        // and Maximum. For example, 37.5 fills 37.5 % of the bar, and values
                        // outside the range are coerced to its ends.
                        [!TextBlock.TextProperty] = new Binding("TransferStatus"),
                        FontWeight = FontWeight.SemiBold,
                    },
                    new ProgressBar
                    {
                        Minimum = 0,
                        Maximum = 100,
                        Height = 10,
                        [!RangeBase.ValueProperty] = new Binding("TransferProgress"),
                    },
                },
            },
        };

        // Letzte Empfänge
        var historyHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        // Columns "*,Auto,Auto": the title takes the star column 0 and pushes both buttons to the
        // right edge, with open-folder in column 1 and export in column 2.
        historyHeader.Children.Add(new TextBlock
        {
            Text = "Letzte Empfänge",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The 8 px right margin is the only gap between the two header buttons, because the grid
        // itself has no spacing.
        var openFolderButton = CommandButton("Ordner öffnen", "OpenReceiveRecordCommand", "secondary");
        Grid.SetColumn(openFolderButton, 1);
        openFolderButton.Margin = new Thickness(0, 0, 8, 0);
        historyHeader.Children.Add(openFolderButton);
        var exportButton = CommandButton("Protokoll exportieren", "ExportLogCommand", "secondary");
        Grid.SetColumn(exportButton, 2);
        historyHeader.Children.Add(exportButton);

        // The fixed 140 px height matters because a vertical StackPanel inside a ScrollViewer
        // gives its children unlimited height, so the list would otherwise grow to show every
        // record instead of scrolling. The template matches only ReceiveRecord items and ignores
        // its arguments. The row control it builds takes the record as DataContext, so its
        // bindings resolve against that record.
        var historyList = new ListBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("ReceiveHistory"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedReceiveRecord"),
            Height = 140,
            ItemTemplate = new FuncDataTemplate<ReceiveRecord>((_, _) => BuildHistoryItem()),
        };
        // The subscription is attached once, here, when the tab is built.
        historyList.DoubleTapped += OnHistoryDoubleTapped;

        var historyCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Spacing = 8,
                Children = { historyHeader, historyList },
            },
        };

        // Static text with no binding, placed between the history card and the log card.
        var discoveryHint = new TextBlock
        {
            Text = "Oder: PCs suchen → Alias wählen → PIN eintragen (gleicher WLAN).",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Resource("NdMuted"),
            FontSize = 13,
        };

        // Protokoll
        var logCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "Protokoll", FontWeight = FontWeight.SemiBold },
                    new ScrollViewer
                    {
                        Height = 160,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("LogText"),
                            IsReadOnly = true,
                            AcceptsReturn = true,
                            TextWrapping = TextWrapping.NoWrap,
                            BorderThickness = new Thickness(0),
                            Background = Brushes.Transparent,
                            FontFamily = new FontFamily(MonoFontNames),
                            FontSize = 12,
                            Foreground = Resource("NdMuted"),
                        },
                    },
                },
            },
        };

        // Child order here is the display order. MaxWidth caps the card column at 760 px however
        // wide the window grows.
        return new ScrollViewer
        {
            Padding = new Thickness(0, 12, 0, 0),
            Content = new StackPanel
            {
                Spacing = 14,
                MaxWidth = 760,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Children =
                {
                    connectionCard,
                    qrCard,
                    folderCard,
                    noticeCard,
                    transferCard,
                    historyCard,
                    discoveryHint,
                    logCard,
                },
            },
        };
    }

    /// <summary>
    /// Builds the calendar as a four-row grid: navigation card, status text, month card, then the
    /// day's entries in the last, star-sized row, which takes all remaining height.
    /// </summary>
    private Control BuildCalendarTab()
    {
        // Width 40 and font size 18 keep the single-glyph month arrows the same size, next to each
        // other around the title.
        var previousButton = CommandButton("‹", "PrevMonthCommand", "secondary");
        previousButton.Width = 40;
        previousButton.FontSize = 18;
        var nextButton = CommandButton("›", "NextMonthCommand", "secondary");
        nextButton.Width = 40;
        nextButton.FontSize = 18;

        var monthNavigation = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                previousButton,
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("CalendarTitle"),
                    FontSize = 20,
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0),
                    Foreground = Resource("NdText"),
                },
                nextButton,
            },
        };

        // Placed in column 2 (Auto). The empty star column 1 between the two groups pushes these
        // actions to the right edge, and the month navigation, with no column set, stays in column
        // 0.
        var calendarActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                CommandButton("Heute", "GotoTodayCommand", "secondary"),
                CommandButton("Aktualisieren", "RescanCatalogCommand", "secondary"),
            },
        };
        Grid.SetColumn(calendarActions, 2);

        var navigationGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        navigationGrid.Children.Add(monthNavigation);
        navigationGrid.Children.Add(calendarActions);

        var navigationCard = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(14, 12),
            Child = navigationGrid,
        };

        var calendarInfo = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("CalendarStatus"),
            Margin = new Thickness(4, 0, 4, 8),
            Foreground = Resource("NdMuted"),
            TextWrapping = TextWrapping.Wrap,
        };
        // Row 1 of four. The navigation card has no row set and so sits in row 0.
        Grid.SetRow(calendarInfo, 1);

        // Seven equal columns, Monday first. The day cells below line up under these names only if
        // their items panel also places seven cells per row in the same order.
        var weekdays = new UniformGrid { Columns = 7, Margin = new Thickness(0, 0, 0, 2) };
        foreach (string day in new[] { "Mo", "Di", "Mi", "Do", "Fr", "Sa", "So" })
        {
            weekdays.Children.Add(new TextBlock
            {
                Text = day,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontWeight = FontWeight.SemiBold,
                Foreground = Resource("NdMuted"),
            });
        }

        // ItemsPanel is a template rather than a single panel instance, so each call builds a new
        // panel; a panel can have only one parent. The item template matches DayCellVm entries
        // from CalendarDays.
        var dayCells = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("CalendarDays"),
            VerticalAlignment = VerticalAlignment.Top,
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildDayCellsPanel()),
            ItemTemplate = new FuncDataTemplate<DayCellVm>((_, _) => BuildDayCell()),
        };

        var monthCard = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(8),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new StackPanel
            {
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Top,
                Children = { weekdays, dayCells },
            },
        };
        Grid.SetRow(monthCard, 2);

        var dayTitle = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("CalendarDayHeader"),
            FontWeight = FontWeight.SemiBold,
            FontSize = 15,
            Margin = new Thickness(4, 0, 4, 8),
            Foreground = Resource("NdText"),
        };
        DockPanel.SetDock(dayTitle, Dock.Top);

        var dayList = new ListBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("DayObjects"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedDayObject"),
            ItemTemplate = new FuncDataTemplate<ObjectEntry>((_, _) => BuildDayEntryItem()),
        };
        dayList.DoubleTapped += OnDayListDoubleTapped;
        // The style is added to this list's own Styles, so only the day-entry rows lose their
        // padding, stretch to full width and get an 8 px gap between them. Other ListBoxes keep
        // their default item look.
        dayList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
            },
        });

        var dayPanel = new DockPanel { Children = { dayTitle, dayList } };
        // Row 3 is the star row, so the day panel gets all height below the month card. Inside it,
        // the title is docked to the top and the list, as the last child, fills the rest and
        // scrolls.
        Grid.SetRow(dayPanel, 3);

        var grid = new Grid
        {
            Margin = new Thickness(0, 12, 0, 0),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
        };
        grid.Children.Add(navigationCard);
        grid.Children.Add(calendarInfo);
        grid.Children.Add(monthCard);
        grid.Children.Add(dayPanel);
        return grid;
    }

    /// <summary>
    /// Builds the search tab: a filter card docked to the top, with the result list filling the
    /// space below.
    /// </summary>
    private Control BuildSearchTab()
    {
        var searchRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*") };
        searchRow.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("SearchQuery"),
            PlaceholderText = "Livesuche: Straße, Projekt, Anschluss…",
        });

        // Columns: label 0, project box 1, 12 px gap 2, label 3, connection box 4, clear button 5,
        // refresh button 6. The two star columns split what is left equally. For example, if the
        // labels and buttons with their margins take 358 px of an 800 px row, then 800 − 358 − 12
        // = 430 px gives each combo box 215 px.
        var filterGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,12,Auto,*,Auto,Auto") };

        filterGrid.Children.Add(new TextBlock
        {
            Text = "Projekt",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Foreground = Resource("NdMuted"),
        });

        // SelectedItem binds two-way by default, so choosing an option writes it to
        // SelectedProjectFilter.
        var projectBox = new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("ProjectFilterOptions"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedProjectFilter"),
        };
        Grid.SetColumn(projectBox, 1);
        filterGrid.Children.Add(projectBox);

        var connectionLabel = new TextBlock
        {
            Text = "Anschluss",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Foreground = Resource("NdMuted"),
        };
        Grid.SetColumn(connectionLabel, 3);
        filterGrid.Children.Add(connectionLabel);

        var connectionBox = new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("AnschlussFilterOptions"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedAnschlussFilter"),
        };
        Grid.SetColumn(connectionBox, 4);
        filterGrid.Children.Add(connectionBox);

        // The 8 px left margins on this button and the next separate them from the column before,
        // since the grid has no spacing.
        var clearButton = CommandButton("Filter leeren", "ClearSearchFiltersCommand", "secondary");
        Grid.SetColumn(clearButton, 5);
        clearButton.Margin = new Thickness(8, 0, 0, 0);
        filterGrid.Children.Add(clearButton);

        var refreshButton = CommandButton("Aktualisieren", "RescanCatalogCommand", "secondary");
        Grid.SetColumn(refreshButton, 6);
        refreshButton.Margin = new Thickness(8, 0, 0, 0);
        filterGrid.Children.Add(refreshButton);

        var filterCard = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 12),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    searchRow,
                    filterGrid,
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SearchStatus"),
                        Foreground = Resource("NdMuted"),
                    },
                },
            },
        };
        DockPanel.SetDock(filterCard, Dock.Top);

        // As the DockPanel's last child, the list fills the space under the filter card and
        // scrolls its own items. Its template matches ObjectEntry, the same item type as the
        // calendar's day list, but builds rows with BuildSearchEntryItem.
        var resultList = new ListBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("SearchResults"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedSearchHit"),
            ItemTemplate = new FuncDataTemplate<ObjectEntry>((_, _) => BuildSearchEntryItem()),
        };
        resultList.DoubleTapped += OnSearchListDoubleTapped;

        return new DockPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
            Children = { filterCard, resultList },
        };
    }

    /// <summary>
    /// Builds the static info tab: an about card with the bound version text, and a changelog card,
    /// both stacked inside a ScrollViewer.
    /// </summary>
    private Control BuildInfoTab()
    {
        var aboutCard = new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "TalteTro Ablage Sync", FontWeight = FontWeight.Bold, FontSize = 18 },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("VersionText"),
                        Foreground = Resource("NdMuted"),
                    },
                    new TextBlock
                    {
                        Text = "Ein Stammordner für die Tagesablage; Archiv liegt darunter als Unterordner „Archiv“.",
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = Resource("NdMuted"),
                    },
                },
            },
        };

        // The read-only, wrapping TextBox lets the changelog text be selected and copied.
        // MinHeight 280 keeps the card tall when the text is short, and the outer ScrollViewer
        // handles longer text.
        var changelogCard = new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "Changelog", FontWeight = FontWeight.SemiBold, FontSize = 16 },
                    new TextBox
                    {
                        [!TextBox.TextProperty] = new Binding("ChangelogText"),
                        IsReadOnly = true,
                        AcceptsReturn = true,
                        TextWrapping = TextWrapping.Wrap,
                        BorderThickness = new Thickness(0),
                        Background = Brushes.Transparent,
                        FontFamily = new FontFamily(MonoFontNames),
                        FontSize = 12,
                        Foreground = Resource("NdMuted"),
                        MinHeight = 280,
                    },
                },
            },
        };

        // Uses the same 760 px cap and 14 px card spacing as the receive tab, so both scrolling
        // tabs line up.
        return new ScrollViewer
        {
            Padding = new Thickness(0, 12, 0, 0),
            Content = new StackPanel
            {
                Spacing = 14,
                MaxWidth = 760,
                Children = { aboutCard, changelogCard },
            },
        };
    }
}
