/*
 * Matches an assigned aircraft name against the one detected in the simulator and turns the
 * outcome into a bonus tier. Match cleans both names, resolves each to a display name and family
 * through a fixed token table, then checks Unknown, Exact, Family and None in that order.
 * BonusForTier maps a tier, given as an enum or as text, to XP and pay multipliers.
 * TierFromSamples collapses per-sample match counts into one tier. The regex and the table are
 * read-only statics, so no mutable state is shared between calls.
 */
using System.Text.RegularExpressions;

namespace Melsavio.Services;

/// <summary>
/// Rewards an exact or immediate family match between the assigned aircraft
/// and the aircraft detected in the simulator, without penalising a mismatch.
/// </summary>
public static class AircraftMatchService
{
    /// <summary>
    /// Applied only after ToUpperInvariant, so lowercase letters survive while spaces, dashes and
    /// punctuation are removed, e.g. "Boeing 737-800" becomes "BOEING737800".
    /// </summary>
    private static readonly Regex NonAircraftChars = new("[^A-Z0-9]", RegexOptions.Compiled);

    /// <summary>
    /// Each Token is searched for as a substring of the stripped name, and the longest matching
    /// token wins. Display is what ResolveType returns as the type code, so tokens sharing a
    /// Display, such as A20N, A32NX and A320NEO, compare as Exact.
    /// </summary>
    private static readonly IReadOnlyList<(string Token, string Display, string Family)> KnownTypes =
    [
        ("A318", "Airbus A318", "A320 family"),
        ("A319", "Airbus A319", "A320 family"),
        ("A320NEO", "Airbus A320neo", "A320 family"),
        ("A20N", "Airbus A320neo", "A320 family"),
        ("A32NX", "Airbus A320neo", "A320 family"),
        ("A320", "Airbus A320", "A320 family"),
        ("A21N", "Airbus A321neo", "A320 family"),
        ("A321NEO", "Airbus A321neo", "A320 family"),
        ("A321", "Airbus A321", "A320 family"),
        ("A332", "Airbus A330-200", "A330 family"),
        ("A333", "Airbus A330-300", "A330 family"),
        ("A339", "Airbus A330-900", "A330 family"),
        ("A330", "Airbus A330", "A330 family"),
        ("A359", "Airbus A350-900", "A350 family"),
        ("A35K", "Airbus A350-1000", "A350 family"),
        ("A350", "Airbus A350", "A350 family"),
        ("A388", "Airbus A380-800", "A380 family"),
        ("A380", "Airbus A380", "A380 family"),
        ("B712", "Boeing 717-200", "Boeing 717 family"),
        ("717200", "Boeing 717-200", "Boeing 717 family"),
        ("B737800", "Boeing 737-800", "Boeing 737 family"),
        ("737800", "Boeing 737-800", "Boeing 737 family"),
        ("B738", "Boeing 737-800", "Boeing 737 family"),
        ("B737700", "Boeing 737-700", "Boeing 737 family"),
        ("737700", "Boeing 737-700", "Boeing 737 family"),
        ("B737900", "Boeing 737-900", "Boeing 737 family"),
        ("737900", "Boeing 737-900", "Boeing 737 family"),
        ("B739", "Boeing 737-900", "Boeing 737 family"),
        ("MAX8", "Boeing 737 MAX 8", "Boeing 737 family"),
        ("B38M", "Boeing 737 MAX 8", "Boeing 737 family"),
        ("B39M", "Boeing 737 MAX 9", "Boeing 737 family"),
        ("B737", "Boeing 737", "Boeing 737 family"),
        ("737", "Boeing 737", "Boeing 737 family"),
        ("B752", "Boeing 757-200", "Boeing 757 family"),
        ("B753", "Boeing 757-300", "Boeing 757 family"),
        ("757", "Boeing 757", "Boeing 757 family"),
        ("B762", "Boeing 767-200", "Boeing 767 family"),
        ("B763", "Boeing 767-300", "Boeing 767 family"),
        ("B764", "Boeing 767-400", "Boeing 767 family"),
        ("767", "Boeing 767", "Boeing 767 family"),
        ("B772", "Boeing 777-200", "Boeing 777 family"),
        ("B773", "Boeing 777-300", "Boeing 777 family"),
        ("B77W", "Boeing 777-300ER", "Boeing 777 family"),
        ("777", "Boeing 777", "Boeing 777 family"),
        ("B788", "Boeing 787-8", "Boeing 787 family"),
        ("B789", "Boeing 787-9", "Boeing 787 family"),
        ("B78X", "Boeing 787-10", "Boeing 787 family"),
        ("787", "Boeing 787", "Boeing 787 family"),
        ("E170", "Embraer E170", "Embraer E-Jet family"),
        ("E175", "Embraer E175", "Embraer E-Jet family"),
        ("E190", "Embraer E190", "Embraer E-Jet family"),
        ("E195", "Embraer E195", "Embraer E-Jet family"),
        ("ERJ", "Embraer Regional Jet", "Embraer regional family"),
        ("CRJ700", "Bombardier CRJ700", "CRJ family"),
        ("CRJ900", "Bombardier CRJ900", "CRJ family"),
        ("CRJ", "Bombardier CRJ", "CRJ family"),
        ("DH8D", "De Havilland Dash 8 Q400", "Dash 8 family"),
        ("DHC8400", "De Havilland Dash 8 Q400", "Dash 8 family"),
        ("Q400", "De Havilland Dash 8 Q400", "Dash 8 family"),
        ("ATR72", "ATR 72", "ATR family"),
        ("AT76", "ATR 72", "ATR family"),
        ("ATR42", "ATR 42", "ATR family"),
        ("AT45", "ATR 42", "ATR family"),
        ("TU204", "Tupolev Tu-204", "Tupolev Tu-204 family"),
        ("TU214", "Tupolev Tu-214", "Tupolev Tu-204 family"),
        ("IL62", "Ilyushin Il-62", "Ilyushin Il-62 family"),
        ("AN148", "Antonov An-148", "Antonov An-148 family"),
        ("AN24", "Antonov An-24", "Antonov An-24 family")
    ];

    public static AircraftMatchResult Match(string expectedAircraft, string detectedAircraft)
    {
        var expected = CleanDisplay(expectedAircraft);
        var detected = CleanDisplay(detectedAircraft);
        // Types are resolved before the blank check, so blank sides still carry their empty type
        // code and family into the Unknown result.
        var expectedType = ResolveType(expected);
        var detectedType = ResolveType(detected);

        // Either side blank, including a name cleaned from "Unknown Aircraft", yields Unknown,
        // with "assigned aircraft" shown in place of a blank expected name.
        if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(detected))
        {
            return new AircraftMatchResult(
                AircraftMatchTier.Unknown,
                string.IsNullOrWhiteSpace(expected) ? "assigned aircraft" : expected,
                detected,
                expectedType.typeCode,
                detectedType.typeCode,
                expectedType.family,
                detectedType.family);
        }

        // For names missing from the table the type code is the trimmed name itself, so "Cessna
        // 172" against "cessna 172" is also Exact.
        if (!string.IsNullOrWhiteSpace(expectedType.typeCode) &&
            string.Equals(expectedType.typeCode, detectedType.typeCode, StringComparison.OrdinalIgnoreCase))
        {
            return new AircraftMatchResult(
                AircraftMatchTier.Exact,
                expected,
                detected,
                expectedType.typeCode,
                detectedType.typeCode,
                expectedType.family,
                detectedType.family);
        }

        // Unlisted names use their stripped form as family, so "Cessna 172" against "Cessna-172"
        // differ in type code but share "CESSNA172" and land here as Family.
        if (!string.IsNullOrWhiteSpace(expectedType.family) &&
            string.Equals(expectedType.family, detectedType.family, StringComparison.OrdinalIgnoreCase))
        {
            return new AircraftMatchResult(
                AircraftMatchTier.Family,
                expected,
                detected,
                expectedType.typeCode,
                detectedType.typeCode,
                expectedType.family,
                detectedType.family);
        }

        // A mismatch still reports both resolved types; its bonus is zero and nothing is deducted.
        return new AircraftMatchResult(
            AircraftMatchTier.None,
            expected,
            detected,
            expectedType.typeCode,
            detectedType.typeCode,
            expectedType.family,
            detectedType.family);
    }

    /// <summary>
    /// Exact and Family earn the same +0.50 on both values; None and Unknown earn nothing.
    /// </summary>
    public static AircraftMatchBonus BonusForTier(AircraftMatchTier tier) =>
        tier is AircraftMatchTier.Exact or AircraftMatchTier.Family
            ? new AircraftMatchBonus(0.50m, 0.50m)
            : new AircraftMatchBonus(0m, 0m);

    /// <summary>
    /// A null or unrecognised tier name falls back to None, so stored text can never raise an
    /// exception here.
    /// </summary>
    public static AircraftMatchBonus BonusForTier(string? tier) =>
        Enum.TryParse<AircraftMatchTier>(tier, ignoreCase: true, out var parsed)
            ? BonusForTier(parsed)
            : BonusForTier(AircraftMatchTier.None);

    /// <summary>
    /// Uses the same cleaning as Match, so a blank name or "Unknown Aircraft" gets the no-bonus
    /// text.
    /// </summary>
    public static string BonusDisplayForAssignedAircraft(string? expectedAircraft)
    {
        var expected = CleanDisplay(expectedAircraft);
        return string.IsNullOrWhiteSpace(expected)
            ? "No aircraft match bonus for this flight"
            : $"Matching {expected} or its aircraft family adds +50% XP / +50% pay. Fly any aircraft with no penalty.";
    }

    /// <summary>
    /// Exact needs at least 75% exact samples; Family needs 75% when exact and family samples are
    /// added together. With 10 samples, 6 exact and 2 family give 0.6 and 0.8, so Family.
    /// </summary>
    public static AircraftMatchTier TierFromSamples(int exactSamples, int familySamples, int totalSamples)
    {
        // A total of zero or below returns Unknown before the division.
        if (totalSamples <= 0)
            return AircraftMatchTier.Unknown;

        // The cast forces floating-point division; integer division would truncate 6/10 to 0.
        var exactPct = (double)exactSamples / totalSamples;
        var matchPct = (double)(exactSamples + familySamples) / totalSamples;

        if (exactPct >= 0.75)
            return AircraftMatchTier.Exact;
        if (matchPct >= 0.75)
            return AircraftMatchTier.Family;
        return AircraftMatchTier.None;
    }

    private static string CleanDisplay(string? value)
    {
        // A null input becomes an empty string, and "Unknown Aircraft" in any letter case is
        // treated as no aircraft.
        var trimmed = (value ?? string.Empty).Trim();
        return trimmed.Equals("Unknown Aircraft", StringComparison.OrdinalIgnoreCase)
            ? ""
            : trimmed;
    }

    private static (string typeCode, string family) ResolveType(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return ("", "");

        // "b737-800" becomes "B737800", which contains B737800, 737800, B737 and 737; the longest,
        // B737800, resolves to "Boeing 737-800".
        var tokenized = NonAircraftChars.Replace(value.ToUpperInvariant(), "");
        // OrderByDescending is a stable sort, so among tokens of equal length the one listed first
        // in the table wins.
        var match = KnownTypes
            .Where(t => tokenized.Contains(t.Token, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(t => t.Token.Length)
            .FirstOrDefault();

        // When nothing matches, FirstOrDefault yields a default tuple whose Token is null, and the
        // raw value and its stripped form are returned instead.
        return string.IsNullOrWhiteSpace(match.Token)
            ? (value, tokenized)
            : (match.Display, match.Family);
    }
}
