/*
 * Lists the named shimmer modes a control can select from.
 */
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Melsavio.Controls;

public enum ShimmerMode
{
    Pixels,
    Fume,
    Slipstream,
    Afterburner,
}
