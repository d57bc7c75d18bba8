/*
 * Builds the player-facing aircraft label, a maker name joined to a canonical airframe name, and
 * picks the most-flown aircraft from flight history. SelectFavorite turns each flight into a
 * cleaned title and provider family, labels it through Format, and counts flights per label.
 * Format resolves the maker from the provider family or the title's prefix, strips that prefix,
 * and asks AircraftMatchService for a canonical name before joining the two with a middle dot.
 * Clean and NormalizeProviderFamily prepare the inputs for both paths.
 */
namespace Melsavio.Services;

public static class AircraftIdentityDisplay
{
    public static Favorite SelectFavorite(System.Collections.Generic.IEnumerable<Melsavio.Models.Flight> flights)
    {
        // Flights are grouped by formatted label, ignoring case, so titles that resolve to the
        // same label count together. The largest group wins, and a tie goes to the label that
        // sorts first by ordinal comparison. For example, two "PMDG · 737-800" flights and two
        // "Fenix · A320" flights tie at two, and Fenix wins because 'F' precedes 'P'. The
        // favourite keeps the title and family of the first flight in the winning group.
        var identity = System.Linq.Enumerable.FirstOrDefault(
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.OrderByDescending(
                        System.Linq.Enumerable.GroupBy(
                            System.Linq.Enumerable.Where(
                                System.Linq.Enumerable.Select(
                                    flights ?? System.Array.Empty<Melsavio.Models.Flight>(),
                                    static flight =>
                                    {
                                        // A runtime-detected title takes precedence, and only then
                                        // is its provider family kept. A flight that falls back to
                                        // its scheduled AircraftType carries an empty family, so
                                        // Format must infer the maker from the text.
                                        var hasRuntime = !string.IsNullOrWhiteSpace(flight.DetectedAircraftTitle);
                                        var title = Clean(hasRuntime
                                            ? flight.DetectedAircraftTitle
                                            : flight.AircraftType);
                                        var providerFamily = hasRuntime
                                            ? NormalizeProviderFamily(flight.DetectedAircraftProviderFamily)
                                            : string.Empty;
                                        return new
                                        {
                                            Title = title,
                                            ProviderFamily = providerFamily,
                                            Label = Format(title, providerFamily)
                                        };
                                    }),
                                static identity => !string.IsNullOrWhiteSpace(identity.Title)),
                            static identity => identity.Label,
                            System.StringComparer.OrdinalIgnoreCase),
                        static group => System.Linq.Enumerable.Count(group)),
                    static group => group.Key,
                    System.StringComparer.Ordinal),
                static group => System.Linq.Enumerable.First(group)));
        // Null input, an empty sequence, or one where every title cleans to blank gives a
        // favourite of two empty strings, never null.
        return identity is null
            ? new Favorite(string.Empty, string.Empty)
            : new Favorite(identity.Title, identity.ProviderFamily);
    }

    // Switch provider over the provider-neutral CDB canonical
    // the simulator reported. Provider remains presentation detail over
    // the canonical airframe.
    public static string Format(
        string detectedAircraftTitle,
        string switchProviderFamily,
        string? fallbackAircraft = null)
    {
        var detected = Clean(detectedAircraftTitle);
        var fallback = Clean(fallbackAircraft);
        if (string.IsNullOrWhiteSpace(detected)) return fallback;

        // The provider family wins over the title. Only an empty or unknown family falls back to
        // prefix inference, so a pmdg-737 family still shows PMDG when the title lacks that word.
        var maker = MakerForProvider(switchProviderFamily);
        if (string.IsNullOrWhiteSpace(maker)) maker = InferMaker(detected);
        // For example, "PMDG 737-800" with no family infers PMDG, strips it to "737-800", and
        // shows "PMDG · 737-800" unless the matcher returns a canonical name.
        var variant = StripMakerPrefix(detected, maker);

        var canonical = AircraftMatchService.Match(
            string.Empty,
            variant).DetectedCanonical;

        var displayed = string.IsNullOrWhiteSpace(canonical)
            ? variant
            : canonical.Trim();
        if (string.IsNullOrWhiteSpace(displayed)) displayed = fallback;
        // This is reached when the title was only the maker name and neither canonical nor
        // fallback supplied text, so the bare maker is shown.
        if (string.IsNullOrWhiteSpace(displayed)) return maker;
        return string.IsNullOrWhiteSpace(maker) ? displayed : maker + " · " + displayed;
    }

    /// <summary>
    /// Holds the cleaned title and normalized provider family of the chosen flight, both empty when
    /// nothing qualified.
    /// </summary>
    public readonly record struct Favorite(string Title, string ProviderFamily);

    public static string NormalizeProviderFamily(string? value) =>
        (value ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Keys are normalized lower-case families. Any other value returns empty, which sends Format
    /// to title inference.
    /// </summary>
    private static string MakerForProvider(string providerFamily) =>
        NormalizeProviderFamily(providerFamily) switch
        {
            "pmdg-737" or "pmdg-777" => "PMDG",
            "ifly-737max" => "iFly",
            "fenix-a32x" => "Fenix",
            "flybywire" => "FlyByWire",
            "inibuilds-a350" or "inibuilds-a340" => "iniBuilds",
            _ => string.Empty
        };

    private static string InferMaker(string detected) =>
        StartsWithMaker(detected, "PMDG") ? "PMDG" :
        StartsWithMaker(detected, "iFly") ? "iFly" :
        StartsWithMaker(detected, "Fenix") ? "Fenix" :
        StartsWithMaker(detected, "FlyByWire") ? "FlyByWire" :
        StartsWithMaker(detected, "iniBuilds") ? "iniBuilds" :
        string.Empty;

    private static string StripMakerPrefix(string value, string maker)
    {
        if (string.IsNullOrWhiteSpace(maker)) return value;
        return StartsWithMaker(value, maker)
            ? value[maker.Length..].TrimStart(
                ' ', '-', '–', '—', '·', ':')
            : value;
    }

    /// <summary>
    /// The match needs a word boundary: "PMDG" and "PMDG-737" match, but "PMDGX" does not, because
    /// the character after the maker must not be a letter or digit.
    /// </summary>
    private static bool StartsWithMaker(string value, string maker)
    {
        if (!value.StartsWith(maker, System.StringComparison.OrdinalIgnoreCase))
            return false;
        return value.Length == maker.Length
            || !char.IsLetterOrDigit(value[maker.Length]);
    }

    private static string Clean(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        // The placeholder "Unknown Aircraft", in any casing, becomes empty, so SelectFavorite
        // drops it and Format treats it as no detection.
        return trimmed.Equals("Unknown Aircraft", System.StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : trimmed;
    }
}
