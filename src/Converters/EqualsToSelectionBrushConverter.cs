/*
 * Highlights the item whose value matches the converter parameter. Both are compared as strings,
 * with null treated as empty, and the ordinal, case-sensitive match returns a shared dark fill
 * brush, otherwise a fully transparent one.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Melsavio.Converters;

public class EqualsToSelectionBrushConverter : IValueConverter
{
    private static readonly IBrush SelectedBrush = new SolidColorBrush(Color.Parse("#333D50"));
    private static readonly IBrush DefaultBrush = new SolidColorBrush(Color.Parse("#00000000"));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var a = value?.ToString() ?? string.Empty;
        var b = parameter?.ToString() ?? string.Empty;

        return a == b ? SelectedBrush : DefaultBrush;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
