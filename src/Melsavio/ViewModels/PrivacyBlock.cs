using Avalonia;
using Avalonia.Media;

namespace Melsavio.ViewModels;

/// <summary>
/// One block of text, either a paragraph (Bullet is empty) or a bulleted
/// list item.
/// </summary>
public class PrivacyBlock
{
    /// <summary>
    /// Margin defaults to zero Thickness, so unset blocks have no spacing around them.
    /// </summary>
    public Thickness Margin { get; init; }
    public string Text { get; init; } = "";
    public string Bullet { get; init; } = "";
    public double FontSize { get; init; } = 14;
    public FontWeight FontWeight { get; init; } = FontWeight.Normal;
    public IBrush Foreground { get; init; } = Brushes.Gray;
}
