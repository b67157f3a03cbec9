/*
 * Builds in code the controls that show apps in two ways: as compact icon buttons laid out in a
 * horizontal row, or as rows with an icon, a name and a description. Each data template is created
 * on first access and then kept in its field. Tile buttons take their command from the window's
 * data context and pass the item's Code. Every other binding resolves against the templated item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace MelvoBex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// One immutable brush is shared by every tile and row built here. It fills the frame behind
    /// each icon.
    /// </summary>
    private static readonly IBrush IconBackground = new ImmutableSolidColorBrush(0xFFE2E8F0);

    private IDataTemplate? _appTileTemplate;
    private IDataTemplate? _appRowTemplate;

    public ITemplate<Panel?> AppTilesPanelTemplate { get; } =
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 });

    /// <summary>
    /// The builder ignores both lambda arguments, so every item gets an identical control tree. The
    /// tree's bindings pick up the item later through the inherited DataContext.
    /// </summary>
    public IDataTemplate AppTileTemplate =>
        _appTileTemplate ??= new FuncDataTemplate<object>((_, _) => BuildAppTile());

    public IDataTemplate AppRowTemplate =>
        _appRowTemplate ??= new FuncDataTemplate<object>((_, _) => BuildAppRow());

    private Control BuildAppTile()
    {
        var button = new Button
        {
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Setting Source to the window makes the path resolve from the window rather than from the
        // item. This reaches the command on the window's data context, while the parameter on the
        // next line still reads Code from the item.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectAppCommand") { Source = this });
        button.Bind(Button.CommandParameterProperty, new Binding("Code"));

        var image = new Image { Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, new Binding("Icon"));

        button.Content = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Background = IconBackground,
            BorderBrush = this.FindResource("NdBorder") as IBrush,
            BorderThickness = new Thickness(1),
            Child = image
        };

        return button;
    }

    private Control BuildAppRow()
    {
        var icon = new Image { Stretch = Stretch.UniformToFill };
        icon.Bind(Image.SourceProperty, new Binding("Icon"));
        // When Icon is null, the image is hidden, but the frame stays in place and still shows the
        // background fill.
        icon.Bind(Visual.IsVisibleProperty, new Binding("Icon") { Converter = ObjectConverters.IsNotNull });

        var iconFrame = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 10, 0),
            ClipToBounds = true,
            Background = IconBackground,
            VerticalAlignment = VerticalAlignment.Top,
            Child = icon
        };

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));

        var description = new TextBlock
        {
            FontSize = 12,
            Foreground = this.FindResource("NdMuted") as IBrush,
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));

        var texts = new StackPanel { Spacing = 2 };
        // The Auto first column sizes to the 56-wide frame plus its 10 right margin. This star
        // column takes the remaining width, which gives the description a width to wrap within.
        Grid.SetColumn(texts, 1);
        texts.Children.Add(title);
        texts.Children.Add(description);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        grid.Children.Add(iconFrame);
        grid.Children.Add(texts);

        return new Border
        {
            Padding = new Thickness(8, 10, 8, 10),
            Margin = new Thickness(2),
            Child = grid
        };
    }
}
