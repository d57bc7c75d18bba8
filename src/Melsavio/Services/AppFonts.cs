/*
 * Builds Avalonia font-manager options with embedded Manrope as the default, falling back to
 * embedded Pretendard and then Noto Sans CJK KR for characters it lacks.
 */
using Avalonia.Media;

namespace Melsavio.Services;

/// <summary>
/// Latin first, Hangul fallback, applied per character run.
/// </summary>
public static class AppFonts
{
    public const string LatinFamily = "avares://Melsavio/fonts/#Manrope";
    public const string KoreanFamily = "avares://Melsavio/fonts/Pretendard/#Pretendard";

    /// <summary>
    /// List order sets which fallback is tried first.
    /// </summary>
    public static FontManagerOptions CreateOptions() => new()
    {
        DefaultFamilyName = LatinFamily,
        FontFallbacks =
        [
            new FontFallback { FontFamily = new FontFamily(KoreanFamily) },
            new FontFallback { FontFamily = new FontFamily(
                "avares://Melsavio/fonts/#Noto Sans CJK KR") }
        ]
    };
}
