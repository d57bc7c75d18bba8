/*
 * Validates, builds and splits flight callsigns made of a three-letter airline designator followed
 * by a flight suffix, at most seven uppercase letters or digits in total. Every path trims and
 * uppercases its input; Build also strips characters that are not letters or digits, while the
 * validation paths keep them, so such input fails the pattern. Build takes the suffix from a
 * source identifier that starts with the ICAO or IATA code or is all digits. Otherwise it uses a
 * padded fallback number under the same designator, and it uses "JET" when no valid ICAO code is
 * given.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Melsavio.Services;

public static partial class CallsignService
{
    /// <summary>
    /// Kept equal to the upper bound in the pattern below.
    /// </summary>
    public const int MaxLength = 7;
    internal const string FallbackDesignator = "JET";

    [GeneratedRegex("^[A-Z0-9]{1,7}$", RegexOptions.CultureInvariant)]
    private static partial Regex ValidIdentifierPattern();

    public static bool IsValid(string? value)
    {
        var normalized = NormalizeForValidation(value);
        // Needs no designator, so a single character such as "A" passes.
        return normalized.Length > 0 && ValidIdentifierPattern().IsMatch(normalized);
    }

    public static bool IsValidForAirline(string? value, string? airlineIcao)
    {
        var normalized = NormalizeForValidation(value);
        var designator = NormalizeDesignator(airlineIcao);
        // "baw123" with "BAW" is valid; "BAW" alone is not, because at least one suffix character
        // must follow the designator.
        return designator.Length == 3
            && normalized.Length > designator.Length
            && ValidIdentifierPattern().IsMatch(normalized)
            && normalized.StartsWith(designator, StringComparison.Ordinal);
    }

    public static string Build(
        string? airlineIcao,
        string? airlineIata,
        string? sourceIdentifier,
        int fallbackNumber)
    {
        // Example: ("BAW", "BA", "BA0123", 5) gives designator BAW, matches the IATA prefix, takes
        // suffix "0123" and returns "BAW0123"; with source "BA01234" the result would be eight
        // characters, so it falls back to "BAW005".
        var designator = NormalizeDesignator(airlineIcao);
        if (designator.Length == 0)
            designator = FallbackDesignator;

        var source = NormalizeIdentifier(sourceIdentifier);
        var iataDesignator = NormalizeIataDesignator(airlineIata);
        var suffix = string.Empty;

        // The ICAO prefix is tried before the IATA prefix, and a source equal to the bare code
        // yields no suffix.
        if (source.Length > designator.Length && source.StartsWith(designator, StringComparison.Ordinal))
        {
            suffix = source[designator.Length..];
        }
        else if (iataDesignator.Length > 0 && source.Length > iataDesignator.Length
            && source.StartsWith(iataDesignator, StringComparison.Ordinal))
        {
            suffix = source[iataDesignator.Length..];
        }
        else if (source.Length > 0 && source.All(char.IsDigit))
        {
            suffix = source;
        }

        var callsign = designator + suffix;
        // An empty suffix or a result longer than seven characters falls through to the fallback.
        if (suffix.Length > 0 && ValidIdentifierPattern().IsMatch(callsign))
            return callsign;

        return designator + FormatFallbackSuffix(fallbackNumber);
    }

    public static bool TrySplit(string? identifier, out string airlineCode, out string flightSuffix)
    {
        var normalized = NormalizeForValidation(identifier);
        // "BAW1" splits into "BAW" and "1"; "1234" and "BAW" return false with both outputs empty.
        if (normalized.Length <= 3 || !ValidIdentifierPattern().IsMatch(normalized))
        {
            airlineCode = string.Empty;
            flightSuffix = string.Empty;
            return false;
        }

        var designator = normalized[..3];
        if (!IsValidDesignator(designator))
        {
            airlineCode = string.Empty;
            flightSuffix = string.Empty;
            return false;
        }

        airlineCode = designator;
        flightSuffix = normalized[3..];
        return flightSuffix.Length > 0;
    }

    private static string NormalizeIdentifier(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    private static string NormalizeForValidation(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
    }

    private static string NormalizeDesignator(string? value)
    {
        var normalized = NormalizeIdentifier(value);
        return IsValidDesignator(normalized) ? normalized : string.Empty;
    }

    private static string NormalizeIataDesignator(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // A trailing asterisk is trimmed before other characters are removed; only two- or
        // three-character results are kept.
        var normalized = new string(value.Trim().TrimEnd('*').ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        return normalized.Length is 2 or 3 ? normalized : string.Empty;
    }

    private static string FormatFallbackSuffix(int fallbackNumber)
    {
        // int.MinValue is special-cased because Math.Abs throws OverflowException for it; clamping
        // then gives 5 → "005", 0 → "001", -42 → "042" and 12345 → "9999", so the callsign never
        // exceeds seven characters.
        var number = fallbackNumber == int.MinValue
            ? int.MaxValue
            : Math.Abs(fallbackNumber);
        number = Math.Clamp(number, 1, 9999);
        return number.ToString("000");
    }

    private static bool IsValidDesignator(string value)
    {
        // Only ASCII A–Z qualifies, so digits or accented letters reject the designator.
        return value.Length == 3 && value.All(character => character is >= 'A' and <= 'Z');
    }
}
