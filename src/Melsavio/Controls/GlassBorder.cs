using Avalonia.Controls;

namespace Melsavio.Controls;

// A translucent card surface. Its backdrop is refreshed before it animates in.
public class GlassBorder : Border
{
    protected override Type StyleKeyOverride => typeof(Border);

    public void PrepareBackdrop() => InvalidateVisual();
}
