/*
 * Builds a four-line card in code and, on every DataContext change, picks which property paths
 * those lines bind to. A ProfileViewModel gets the three holder paths, and the fourth line is
 * hidden. Any other DataContext gets the four stamp paths. The card's opacity binds to
 * StampOpacity and falls back to 1.0 when that path doesn't resolve.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Melsavio.ViewModels;

namespace Melsavio.Controls;

// A country passport stamp card for the CountryPassportStampItem in its DataContext:
// country name, stamp status and the date it was earned. On the own profile header its
// DataContext is the ProfileViewModel: the card shows the passport holder's name, rank and flights.
public class CountryPassportStampView : UserControl
{
    /// <summary>
    /// Entry i of either array binds to _lines[i], so CountryCode gets the largest, bold line, and
    /// Username does on the profile header.
    /// </summary>
    private static readonly string[] StampPaths = { "CountryCode", "CountryName", "StampStatus", "EarnedDateDisplay" };
    private static readonly string[] HolderPaths = { "Username", "RankDisplay", "CompletedFlightsDisplay" };
    private readonly TextBlock[] _lines;

    public CountryPassportStampView()
    {
        _lines = new[]
        {
            Line(22, FontWeight.Bold, "#B6D9FC"),
            Line(14, FontWeight.SemiBold, "#D8ECF8"),
            Line(11, FontWeight.SemiBold, "#9DA7BA"),
            Line(11, FontWeight.Normal, "#81899B")
        };

        var card = new Border
        {
            MinWidth = 120,
            Padding = new Thickness(12, 10),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(2),
            BorderBrush = Brush.Parse("#4FC3E8"),
            Background = Brush.Parse("#141B2A"),
            Child = new StackPanel { Spacing = 2, Children = { _lines[0], _lines[1], _lines[2], _lines[3] } }
        };
        card.Bind(OpacityProperty, new Binding("StampOpacity") { FallbackValue = 1.0 });
        Content = card;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        var paths = DataContext is ProfileViewModel ? HolderPaths : StampPaths;
        for (var i = 0; i < _lines.Length; i++)
        {
            _lines[i].IsVisible = i < paths.Length;
            if (i < paths.Length) _lines[i].Bind(TextBlock.TextProperty, new Binding(paths[i]));
        }
    }

    /// <summary>
    /// Lines wrap instead of clipping, so a long value makes the card taller rather than cutting
    /// the text off.
    /// </summary>
    private static TextBlock Line(double fontSize, FontWeight weight, string color)
    {
        return new TextBlock
        {
            FontSize = fontSize,
            FontWeight = weight,
            Foreground = Brush.Parse(color),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
    }
}
