using System;
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Data.Converters;
using Melsavio.Models;

namespace Melsavio.Converters;

/// <summary>
/// Converts an airport ICAO code (e.g. "KAUS") to the avares URI of its
/// country flag SVG (e.g. "avares://Melsavio/Assets/flags/us.svg").
/// Returns null when the code is unknown — the binding falls back
/// gracefully since Image.Source treats null as "no image".
/// </summary>
public sealed class AirportCodeToFlagPathConverter : IValueConverter
{
    public static readonly AirportCodeToFlagPathConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string icao || string.IsNullOrWhiteSpace(icao)) return null;

        // Returns null for unknown codes; the binding falls to no flag.
        var flag = Airport.GetByIcao(icao)?.CountryFlag;
        if (string.IsNullOrWhiteSpace(flag)) return null;

        // Convert the country flag emoji back to its ISO 3166-1 alpha-2
        // (two-letter, lower-case) code. Regional indicator symbols
        // U+1F1E6 .. U+1F1FF map to the letters 'a' .. 'z'; a country
        // flag is always two regional indicators.
        var sb = new StringBuilder(2);
        // Runes outside the regional indicator range, such as variation selectors, are skipped,
        // not rejected.
        foreach (var rune in flag.EnumerateRunes())
        {
            if (rune.Value >= 0x1F1E6 && rune.Value <= 0x1F1FF)
            {
                sb.Append((char)('a' + (rune.Value - 0x1F1E6)));
            }
        }

        // Anything other than exactly two indicators yields no flag. Flags built from tag
        // sequences contain none. For example, U+1F1FA U+1F1F8 gives "us".
        if (sb.Length != 2) return null;

        return $"avares://Melsavio/Assets/flags/{sb}.svg";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // UnsetValue leaves the source property untouched on a write-back.
        return AvaloniaProperty.UnsetValue;
    }
}
