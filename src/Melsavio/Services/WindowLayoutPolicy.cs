namespace Melsavio.Services;

using Avalonia;

/// <summary>
/// Keeps a requested Desktop window, including its native <c>MinWidth</c>
/// and <c>MinHeight</c>, inside its monitor's usable work area instead of
/// letting Avalonia spill past the bottom edge on short or heavily scaled displays.
/// </summary>
public static class WindowLayoutPolicy
{
    public const double PreferredMinimumWidth = 1080.0;
    public const double PreferredMinimumHeight = 480.0;
    public const double CompactNavigationWidth = 1240.0;

    public readonly record struct Placement(Size Size, Size Minimum, PixelPoint Position);

    public static Placement Fit(PixelRect workArea, double scaling, Size requested, PixelPoint? position = null)
    {
        const double margin = 8.0;
        // A non-finite or non-positive scaling falls back to 1.
        var scale = double.IsFinite(scaling) && scaling > 0 ? scaling : 1;
        // The work area is in native pixels, so dividing by scale gives logical units. The floor
        // of 1 keeps sizes positive on degenerate areas.
        var usableWidth = Math.Max(1, workArea.Width / scale - 2 * margin);
        var usableHeight = Math.Max(1, workArea.Height / scale - 2 * margin);
        // The minimum shrinks to the usable area so Math.Clamp never gets min above max. For
        // example, width 1366 at scale 1.25 gives 1076.8 usable, which becomes the minimum.
        var minimum = new Size(
            Math.Min(PreferredMinimumWidth, usableWidth),
            Math.Min(PreferredMinimumHeight, usableHeight));
        // A non-finite requested size falls back to 1500×950.
        var width = Math.Clamp(double.IsFinite(requested.Width) ? requested.Width : 1500, minimum.Width, usableWidth);
        var height = Math.Clamp(double.IsFinite(requested.Height) ? requested.Height : 950, minimum.Height, usableHeight);

        // Avalonia ultimately converts logical size plus x/y position to
        // integer native pixels. At non-integral Windows scales, keep the
        // native client rectangle inside the monitor's integer work area.
        var maximumX = workArea.X + Math.Max(0, workArea.Width - (int)Math.Ceiling(width * scale));
        var maximumY = workArea.Y + Math.Max(0, workArea.Height - (int)Math.Ceiling(height * scale));
        // With no position, the window is centred horizontally and placed at the top.
        var x = position?.X ?? workArea.X + (int)((workArea.Width - width * scale) / 2);
        var y = position?.Y ?? workArea.Y;

        return new Placement(
            new Size(width, height),
            minimum,
            new PixelPoint(Math.Clamp(x, workArea.X, maximumX), Math.Clamp(y, workArea.Y, maximumY)));
    }
}
