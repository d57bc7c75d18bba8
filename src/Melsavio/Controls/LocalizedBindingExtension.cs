/*
 * Wraps the caller's binding in a MultiBinding whose second source is
 * LocalizationService.Revision. A change of Revision re-runs the converter, which translates the
 * current value again.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Melsavio.Services;

namespace Melsavio.Controls;

// {controls:LocalizedBinding Path} or {controls:LocalizedBinding {Binding ...}}: the bound
// value, translated by LocalizationService, and refreshed when the language changes.
public class LocalizedBindingExtension : MarkupExtension
{
    public LocalizedBindingExtension(object binding) => Binding = binding;

    public object Binding { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Binding may be an IBinding or a path string. Anything else falls back to new
        // Binding(string.Empty).
        var source = Binding as IBinding ?? new Binding(Binding as string ?? string.Empty);
        return new MultiBinding
        {
            Bindings =
            {
                source,
                new Binding(nameof(LocalizationService.Revision)) { Source = LocalizationService.Instance }
            },
            Converter = TranslatingConverter.Instance
        };
    }

    private sealed class TranslatingConverter : IMultiValueConverter
    {
        public static readonly TranslatingConverter Instance = new();

        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Only the first value is translated; Revision is read just so a language change
            // triggers a new conversion. Non-string values such as numbers pass through unchanged.
            var value = values.Count > 0 ? values[0] : null;
            return value is string text ? LocalizationService.Instance.Translate(text) : value;
        }
    }
}
