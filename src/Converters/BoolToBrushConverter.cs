/*
 * Maps a boolean binding value to one of two configurable brushes, and flips booleans in both
 * binding directions.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace MelvoBex.Converters;

/// <summary>
/// Derives from AvaloniaObject so that TrueBrush and FalseBrush are styled properties, which can be
/// set or bound in markup.
/// </summary>
public sealed class BoolToBrushConverter : AvaloniaObject, IValueConverter
{
    public static readonly StyledProperty<IBrush?> TrueBrushProperty =
        AvaloniaProperty.Register<BoolToBrushConverter, IBrush?>(nameof(TrueBrush));

    public static readonly StyledProperty<IBrush?> FalseBrushProperty =
        AvaloniaProperty.Register<BoolToBrushConverter, IBrush?>(nameof(FalseBrush));

    public IBrush? TrueBrush
    {
        get => GetValue(TrueBrushProperty);
        set => SetValue(TrueBrushProperty, value);
    }

    public IBrush? FalseBrush
    {
        get => GetValue(FalseBrushProperty);
        set => SetValue(FalseBrushProperty, value);
    }

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Only a boxed true selects TrueBrush, while false, null and any non-bool value fall back
        // to FalseBrush.
        return value is true ? TrueBrush : FalseBrush;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class InvertBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is bool b ? !b : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is bool b ? !b : value;
}
