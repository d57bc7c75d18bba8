using Avalonia;
using Avalonia.Controls;

namespace Melsavio.Controls;

// The card of a modal dialog. It never grows past the space the window gives it,
// so a tall dialog stays on screen and its content scrolls instead.
public class DialogViewport : Border
{
    protected override Type StyleKeyOverride => typeof(Border);

    protected override Size MeasureOverride(Size availableSize)
    {
        var size = base.MeasureOverride(availableSize);
        return new Size(Math.Min(size.Width, availableSize.Width), Math.Min(size.Height, availableSize.Height));
    }
}
