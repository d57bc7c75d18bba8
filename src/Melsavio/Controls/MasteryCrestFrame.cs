/*
 * Draws one of four crest layers, chosen by the Layer string, centered and sized from the shorter
 * side of Bounds. Every property is registered with AffectsRender, so a change to any of them
 * redraws the frame. Hit testing is off by default, so stacked frames don't take pointer input. A
 * TierLevel above zero counts as earned: it selects AccentColor for the ring and enables
 * InnerBloom and InnerSpecular, while Aura also needs IsBeamActive. A Layer value that matches
 * none of the cases draws nothing.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Melsavio.Controls;

// One layer of a mastery crest. Several frames are stacked in the same cell
// (Aura, Core, InnerBloom, InnerSpecular) and together draw the badge: a soft
// tier-colored aura, the crest ring over the airline face color, and a bright
// inner bloom and highlight. TierLevel 0 (unearned) draws a muted crest.
public class MasteryCrestFrame : Control
{
    /// <summary>
    /// Render compares Layer exactly (case-sensitive) against the four layer names.
    /// </summary>
    public static readonly StyledProperty<string> LayerProperty =
        AvaloniaProperty.Register<MasteryCrestFrame, string>(nameof(Layer), "Core");

    public static readonly StyledProperty<int> TierLevelProperty =
        AvaloniaProperty.Register<MasteryCrestFrame, int>(nameof(TierLevel));

    public static readonly StyledProperty<Color> AccentColorProperty =
        AvaloniaProperty.Register<MasteryCrestFrame, Color>(nameof(AccentColor), Color.Parse("#64748B"));

    public static readonly StyledProperty<Color> HotColorProperty =
        AvaloniaProperty.Register<MasteryCrestFrame, Color>(nameof(HotColor), Color.Parse("#94A3B8"));

    public static readonly StyledProperty<Color> LogoAccentColorProperty =
        AvaloniaProperty.Register<MasteryCrestFrame, Color>(nameof(LogoAccentColor), Color.Parse("#94A3B8"));

    public static readonly StyledProperty<Color> LogoFaceColorProperty =
        AvaloniaProperty.Register<MasteryCrestFrame, Color>(nameof(LogoFaceColor), Color.Parse("#1B3A6B"));

    public static readonly StyledProperty<bool> IsBeamActiveProperty =
        AvaloniaProperty.Register<MasteryCrestFrame, bool>(nameof(IsBeamActive));

    static MasteryCrestFrame()
    {
        AffectsRender<MasteryCrestFrame>(LayerProperty, TierLevelProperty, AccentColorProperty, HotColorProperty,
            LogoAccentColorProperty, LogoFaceColorProperty, IsBeamActiveProperty);
        IsHitTestVisibleProperty.OverrideDefaultValue<MasteryCrestFrame>(false);
    }

    public string Layer
    {
        get => GetValue(LayerProperty);
        set => SetValue(LayerProperty, value);
    }

    public int TierLevel
    {
        get => GetValue(TierLevelProperty);
        set => SetValue(TierLevelProperty, value);
    }

    public Color AccentColor
    {
        get => GetValue(AccentColorProperty);
        set => SetValue(AccentColorProperty, value);
    }

    public Color HotColor
    {
        get => GetValue(HotColorProperty);
        set => SetValue(HotColorProperty, value);
    }

    public Color LogoAccentColor
    {
        get => GetValue(LogoAccentColorProperty);
        set => SetValue(LogoAccentColorProperty, value);
    }

    public Color LogoFaceColor
    {
        get => GetValue(LogoFaceColorProperty);
        set => SetValue(LogoFaceColorProperty, value);
    }

    public bool IsBeamActive
    {
        get => GetValue(IsBeamActiveProperty);
        set => SetValue(IsBeamActiveProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var size = Math.Min(Bounds.Width, Bounds.Height);
        if (size <= 0)
            return;

        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        // The ring radius is 36% of the shorter side. For example, a 100x80 frame gives size 80,
        // radius 28.8 and center (50, 40).
        var radius = size * 0.36;
        var earned = TierLevel > 0;
        // An unearned crest draws its ring in a fixed slate gray instead of AccentColor.
        var accent = earned ? AccentColor : Color.Parse("#475569");

        switch (Layer)
        {
            case "Aura":
                if (!earned || !IsBeamActive)
                    return;
                // Aura alpha grows by 16 per tier and stops growing at tier 5: tier 1 gives 56,
                // and tier 5 or above gives 120. The color is solid out to 45% of the radius, then
                // fades to transparent at the edge.
                var aura = new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(WithAlpha(accent, (byte)(40 + 16 * Math.Min(TierLevel, 5))), 0.45),
                        new GradientStop(WithAlpha(accent, 0), 1.0)
                    }
                };
                // The aura fills the full half-size, so it reaches beyond the ring, which stops at
                // 36%.
                context.DrawEllipse(aura, null, center, size / 2, size / 2);
                break;
            case "Core":
                // The ring stroke is 3.5% of size but never thinner than 2, so size 80 gives 2.8.
                // An inner ring at 78% of the radius follows in LogoAccentColor with alpha 160.
                context.DrawEllipse(new SolidColorBrush(LogoFaceColor), new Pen(new SolidColorBrush(accent), Math.Max(2, size * 0.035)),
                    center, radius, radius);
                context.DrawEllipse(null, new Pen(new SolidColorBrush(WithAlpha(LogoAccentColor, 160)), 1.5),
                    center, radius * 0.78, radius * 0.78);
                for (var i = 0; i < TierLevel; i++)
                {
                    // Tier dots are spread evenly over a quarter turn, from π·1.25 to π·1.75, at
                    // 1.18 times the ring radius. Because Y is subtracted, they sit below the
                    // center. For example, TierLevel 2 puts dots at π·1.375 and π·1.625. A
                    // TierLevel of zero or less draws no dots.
                    var angle = Math.PI * (1.25 + 0.5 * (i + 0.5) / Math.Max(1, TierLevel));
                    var dot = new Point(center.X + Math.Cos(angle) * radius * 1.18, center.Y - Math.Sin(angle) * radius * 1.18);
                    context.DrawEllipse(new SolidColorBrush(accent), null, dot, size * 0.02, size * 0.02);
                }
                break;
            case "InnerBloom":
                if (!earned)
                    return;
                var bloom = new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(WithAlpha(HotColor, 90), 0.0),
                        new GradientStop(WithAlpha(HotColor, 0), 1.0)
                    }
                };
                // The bloom covers 70% of the ring radius, with HotColor fading from alpha 90 at
                // the center to 0.
                context.DrawEllipse(bloom, null, center, radius * 0.7, radius * 0.7);
                break;
            case "InnerSpecular":
                if (!earned)
                    return;
                // A flat, faint white ellipse placed up and to the left of center serves as the
                // highlight.
                context.DrawEllipse(new SolidColorBrush(WithAlpha(Colors.White, 46)), null,
                    new Point(center.X - radius * 0.25, center.Y - radius * 0.35), radius * 0.35, radius * 0.18);
                break;
        }
    }

    /// <summary>
    /// Any alpha the input color carries is replaced; only its RGB is kept.
    /// </summary>
    private static Color WithAlpha(Color color, byte alpha) => Color.FromArgb(alpha, color.R, color.G, color.B);
}
