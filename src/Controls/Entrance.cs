/*
 * Lists the entrance styles a control can use, including None.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Melsavio.Controls;

public enum EntranceKind
{
    None,
    Page,
    Overlay,
    Feature,
    Card,
}
