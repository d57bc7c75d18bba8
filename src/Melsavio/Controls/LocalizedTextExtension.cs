using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Melsavio.Services;

namespace Melsavio.Controls;

// {controls:LocalizedText Key}: the catalog text for Key in the active language,
// refreshed when the language changes.
public class LocalizedTextExtension : MarkupExtension
{
    public LocalizedTextExtension(string key) => Key = key;

    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var key = Key;
        return new Binding(nameof(LocalizationService.Revision))
        {
            Source = LocalizationService.Instance,
            Mode = BindingMode.OneWay,
            Converter = new FuncValueConverter<int, string>(_ => LocalizationService.Instance[key])
        };
    }
}
