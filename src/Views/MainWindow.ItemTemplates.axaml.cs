using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MelvoBex.Converters;
using MelvoBex.Models;

namespace MelvoBex.Views;

/// <summary>
/// Item templates of the calendar, the object lists, the thumbnail strip and the receive history.
/// Item controls have the item as data context, so window commands are bound through
/// "DataContext.…" with the window as source, as in the entry card.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly InvertBoolConverter InvertBool = new();

    /// <summary>Seven columns in the order of the Mo…So header; RenderCalendar pads to 42 cells.</summary>
    private static Panel BuildDayCellsPanel() => new UniformGrid { Columns = 7 };

    private Control BuildDayCell()
    {
        // Nested layers: today's background stays visible as a ring around the object and
        // selection colours, so every combination of the three marks can be told apart.
        var number = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding("DayNumber"),
            [!TextBlock.ForegroundProperty] = new Binding("IsSelected")
            {
                Converter = new BoolToBrushConverter { TrueBrush = Brushes.White, FalseBrush = Resource("NdText") },
            },
        };
        var selected = new Border { CornerRadius = new CornerRadius(8), Child = number };
        selected.Bind(Border.BackgroundProperty, BrushWhen("IsSelected", "NdSelected"));
        var hasObjects = new Border { CornerRadius = new CornerRadius(8), Child = selected };
        hasObjects.Bind(Border.BackgroundProperty, BrushWhen("HasObjects", "NdHasObjects"));
        var today = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(3), Child = hasObjects };
        today.Bind(Border.BackgroundProperty, BrushWhen("IsToday", "NdToday"));

        return new Button
        {
            Classes = { "cal-day" },
            Height = 40,
            Margin = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = today,
            [!InputElement.IsEnabledProperty] = new Binding("IsEmpty") { Converter = InvertBool },
            [!Button.CommandProperty] = new Binding("DataContext.SelectDayCommand") { Source = this },
            [!Button.CommandParameterProperty] = new Binding("."),
        };
    }

    private Binding BrushWhen(string flagPath, string brushKey) =>
        new(flagPath) { Converter = new BoolToBrushConverter { TrueBrush = Resource(brushKey) } };

    private Control BuildDayEntryItem() => BuildEntryCard();

    private Control BuildSearchEntryItem() => BuildEntryCard();

    private static Panel BuildPhotoItemsPanel() =>
        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

    private Control BuildPhotoPreviewItem(PhotoPreview photo) => new Button
    {
        Padding = new Thickness(0),
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent,
        CommandParameter = photo.Path,
        [!Button.CommandProperty] = new Binding("DataContext.OpenPhotoCommand") { Source = this },
        Content = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            Background = Resource("NdBorder"),
            Child = new Image { Source = photo.Thumb, Stretch = Stretch.UniformToFill },
        },
    };

    private static Control BuildHistoryItem() => new TextBlock
    {
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        [!TextBlock.TextProperty] = new Binding("Label"),
    };
}
