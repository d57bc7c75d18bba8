using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Melsavio.Controls;

// A country passport stamp card for the CountryPassportStampItem in its DataContext:
// country name, stamp status and the date it was earned.
public class CountryPassportStampView : UserControl
{
    public CountryPassportStampView()
    {
        var code = Line("CountryCode", 22, FontWeight.Bold, "#B6D9FC");
        var name = Line("CountryName", 14, FontWeight.SemiBold, "#D8ECF8");
        var status = Line("StampStatus", 11, FontWeight.SemiBold, "#9DA7BA");
        var date = Line("EarnedDateDisplay", 11, FontWeight.Normal, "#81899B");

        var card = new Border
        {
            MinWidth = 120,
            Padding = new Thickness(12, 10),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(2),
            BorderBrush = Brush.Parse("#4FC3E8"),
            Background = Brush.Parse("#141B2A"),
            Child = new StackPanel { Spacing = 2, Children = { code, name, status, date } }
        };
        card.Bind(OpacityProperty, new Binding("StampOpacity") { FallbackValue = 1.0 });
        Content = card;
    }

    private static TextBlock Line(string path, double fontSize, FontWeight weight, string color)
    {
        var text = new TextBlock
        {
            FontSize = fontSize,
            FontWeight = weight,
            Foreground = Brush.Parse(color),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }
}
