using System;
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Data.Converters;

namespace Melsavio.Converters;

/// <summary>
/// Converts a country-flag emoji (as encountered in airport data) to the
/// avares URI of the matching flag SVG. The conversion is cheap (just
/// rune-to-char conversions and a string concat).
/// </summary>
public sealed class FlagEmojiToFlagPathConverter : IValueConverter
{
    public static readonly FlagEmojiToFlagPathConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string flagEmoji || string.IsNullOrWhiteSpace(flagEmoji)) return null;

        // Convert the country flag emoji back to its ISO 3166-1 alpha-2
        // (two-letter, lower-case) code. Regional indicator symbols
        // U+1F1E6 .. U+1F1FF map to the letters 'a' .. 'z'; a country
        // flag is always two regional indicators.
        var sb = new StringBuilder(2);
        // The same mapping appears in AirportCodeToFlagPathConverter. A change to the rune range
        // or path format is needed in both for flags to stay consistent.
        foreach (var rune in flagEmoji.EnumerateRunes())
        {
            if (rune.Value >= 0x1F1E6 && rune.Value <= 0x1F1FF)
            {
                sb.Append((char)('a' + (rune.Value - 0x1F1E6)));
            }
        }

        // Exactly two regional indicators are required. For example, U+1F1EE U+1F1EA gives "ie".
        // Other emoji or plain text give null.
        if (sb.Length != 2) return null;

        return $"avares://Melsavio/Assets/flags/{sb}.svg";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AvaloniaProperty.UnsetValue;
}
