// Stand-in for Material.Icons.Avalonia.MaterialIcon (package Material.Icons.Avalonia, which needs
// Avalonia 12): a plain control with the Kind property. It draws a simple glyph for the kinds it
// knows (HelpCircleOutline: a ring with a question mark) in the inherited text foreground.
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Material.Icons.Avalonia;

public class MaterialIcon : Control
{
    public static readonly StyledProperty<MaterialIconKind> KindProperty =
        AvaloniaProperty.Register<MaterialIcon, MaterialIconKind>(nameof(Kind));

    static MaterialIcon()
    {
        AffectsRender<MaterialIcon>(KindProperty, TextElement.ForegroundProperty);
    }

    public MaterialIconKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var size = Math.Min(Bounds.Width, Bounds.Height);
        if (size <= 0 || Kind != MaterialIconKind.HelpCircleOutline)
        {
            return;
        }

        var brush = GetValue(TextElement.ForegroundProperty) ?? Brushes.Gray;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var thickness = size / 12;
        var radius = size / 2 - thickness;
        context.DrawEllipse(null, new Pen(brush, thickness), center, radius, radius);

        var mark = new FormattedText("?", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold), size * 0.6, brush);
        context.DrawText(mark, new Point(center.X - mark.Width / 2, center.Y - mark.Height / 2));
    }
}
