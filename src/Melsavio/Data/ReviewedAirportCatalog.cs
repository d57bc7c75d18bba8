/*
 * Loads a JSON airport catalog embedded in the assembly once, checks every airport record and
 * alias table while parsing, and then answers code lookups from four read-only dictionaries.
 * Current builds the single shared instance lazily through LoadEmbedded and Parse. Any failed
 * check throws InvalidDataException rather than returning a partial catalog. Lookups normalize
 * input to trimmed upper case and resolve ICAO codes through legacy aliases. IATA codes resolve
 * through an alias table that Parse requires to contain every airport's own IATA code.
 */
using System.Collections.Frozen;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Melsavio.Data;

public sealed record ReviewedAirport(
    string Icao, string Iata, string Name, string City,
    string CountryCode, string Country, double Latitude, double Longitude,
    int Elevation, string SourceIdent, string Type, bool InFlightDirectory);

/// <summary>
/// Immutable, provider-neutral geographic/name authority for the reviewed
/// release airport set.  Parsing is fail-fast: a bad embedded file prevents
/// startup rather than hiding in-place name/location corruption.
/// </summary>
public sealed class ReviewedAirportCatalog
{
    public const string ResourceName =
        "Melsavio.Data.AirportCatalog.json";
    public static ReviewedAirportCatalog Current => InstanceValue.Value;
    /// <summary>
    /// Lazy with a factory and default thread-safety runs LoadEmbedded once; if it throws, the
    /// exception is cached and rethrown on every later read of Current.
    /// </summary>
    private static readonly Lazy<ReviewedAirportCatalog> InstanceValue =
        new(LoadEmbedded);

    private readonly Dictionary<string, ReviewedAirport> _airports;
    private readonly Dictionary<string, string> _icaoAliases;
    private readonly Dictionary<string, string> _iataAliases;
    private readonly Dictionary<string, string> _sourceCorrections;

    public IReadOnlyCollection<ReviewedAirport> Airports => _airports.Values;

    private ReviewedAirportCatalog(
        Dictionary<string, ReviewedAirport> airports,
        Dictionary<string, string> icaoAliases,
        Dictionary<string, string> iataAliases,
        Dictionary<string, string> sourceCorrections)
    {
        _airports = airports;
        _icaoAliases = icaoAliases;
        _iataAliases = iataAliases;
        _sourceCorrections = sourceCorrections;
    }

    /// <summary>
    /// Null becomes empty, and for example " klax" becomes "KLAX"; every lookup passes its input
    /// through this before touching a dictionary.
    /// </summary>
    private static string Code(string? value) =>
        (value ?? "").Trim().ToUpperInvariant();

    public string CanonicalIcao(string? value)
    {
        var code = Code(value);
        // Unknown codes come back normalized rather than rejected, so the result does not
        // necessarily name a catalog airport.
        return _icaoAliases.GetValueOrDefault(code, code);
    }

    public string CanonicalSourceIcao(string? icao, string? iata)
    {
        var code = Code(icao);
        // The key joins both normalized codes with a pipe, so ("kjfk", "jfk") looks up "KJFK|JFK".
        // A pair with no correction falls back to ordinary ICAO alias resolution, and a null IATA
        // leaves the key ending in a bare pipe.
        return _sourceCorrections.GetValueOrDefault(
            code + "|" + Code(iata), CanonicalIcao(code));
    }

    public ReviewedAirport? GetByIcao(string? code)
        => _airports.GetValueOrDefault(CanonicalIcao(code));

    /// <summary>
    /// The indexer cannot miss here because Parse accepts an IATA alias only when its target is a
    /// key in the airport dictionary.
    /// </summary>
    public ReviewedAirport? GetByIata(string? code) =>
        _iataAliases.TryGetValue(Code(code), out var icao) ? _airports[icao] : null;

    /// <summary>ICAO first, then exact IATA. Never guesses on multiple candidates.</summary>
    public ReviewedAirport? Get(string? code) => GetByIcao(code) ?? GetByIata(code);

    private static ReviewedAirportCatalog LoadEmbedded()
    {
        using var stream = typeof(ReviewedAirportCatalog).Assembly
            .GetManifestResourceStream(ResourceName)
            ?? throw new InvalidDataException("Missing reviewed airport catalog: " + ResourceName);
        return Parse(stream);
    }

    public static ReviewedAirportCatalog Parse(Stream stream)
    {
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        // Only schema version 1 is accepted; a missing property also throws, from GetProperty.
        if (root.GetProperty("schemaVersion").GetInt32() != 1)
            throw new InvalidDataException("Unsupported reviewed airport catalog schema.");

        var airports = new Dictionary<string, ReviewedAirport>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in root.GetProperty("airports").EnumerateObject())
        {
            var i = entry.Name;
            var value = entry.Value;
            var name = value.GetProperty("name").GetString() ?? "";
            var country = value.GetProperty("countryCode").GetString() ?? "";
            var latitude = value.GetProperty("latitude").GetDouble();
            var longitude = value.GetProperty("longitude").GetDouble();
            // The entry is rejected when its key is not 3 to 8 upper-case letters or digits, or
            // its country code is not two upper-case letters or is "ZZ". Names that are blank,
            // padded, or contain control characters, a backslash, U+FFFD or a match of the pattern
            // below also fail. So do coordinates that are non-finite, out of range, or exactly
            // 0,0.
            if (!Regex.IsMatch(i, "^[A-Z0-9]{3,8}$") ||
                !Regex.IsMatch(country, "^[A-Z]{2}$") ||
                country == "ZZ" ||
                string.IsNullOrWhiteSpace(name) || name != name.Trim() ||
                name.Any(char.IsControl) || name.Contains('\\') || name.Contains('\uFFFD') ||
                Regex.IsMatch(name, "[ÃÂ][\u0080-¿Œ-ƒˆ˜–-…‰‹›€™]|â€|ðŸ", RegexOptions.CultureInvariant) ||
                !double.IsFinite(latitude) || !double.IsFinite(longitude) ||
                latitude is < -90 or > 90 || longitude is < -180 or > 180 ||
                latitude == 0 && longitude == 0)
            {
                throw new InvalidDataException("Invalid reviewed airport metadata: " + i);
            }

            var airport = new ReviewedAirport(
                i, value.GetProperty("iata").GetString() ?? "", name,
                value.GetProperty("city").GetString() ?? "", country,
                value.GetProperty("country").GetString() ?? "", latitude, longitude,
                value.GetProperty("elevation").GetInt32(),
                value.GetProperty("sourceIdent").GetString() ?? "",
                value.GetProperty("type").GetString() ?? "",
                value.GetProperty("inFlightDirectory").GetBoolean());
            // Keys that repeat in the JSON object are both enumerated, so the second one fails
            // here instead of silently replacing the first.
            if (!airports.TryAdd(i, airport))
                throw new InvalidDataException("Duplicate airport ICAO: " + i);
        }
        if (airports.Count == 0)
            throw new InvalidDataException("Empty reviewed airport catalog.");

        // Builds one alias table. Each key must match its pattern and already be in Code form,
        // each target must be a catalog airport, and keys may not repeat. ICAO alias keys may not
        // also be real airport codes, so an alias never shadows an airport. Correction keys take
        // the form ICAO|IATA, such as "ABCD|XYZ" or "ABCD|" with an empty IATA part.
        static Dictionary<string, string> Map(
            JsonElement root, string propertyName, bool isIcao,
            Dictionary<string, ReviewedAirport> airports)
        {
            var output = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in root.GetProperty(propertyName).EnumerateObject())
            {
                var target = p.Value.GetString() ?? "";
                var codePattern = propertyName == "sourceIdentityCorrections"
                    ? "^[A-Z0-9]{3,8}\\|[A-Z0-9]{0,8}$"
                    : "^[A-Z0-9]{3,8}$";
                if (!Regex.IsMatch(p.Name, codePattern) || p.Name != Code(p.Name) ||
                    !airports.ContainsKey(target) ||
                    isIcao && airports.ContainsKey(p.Name) ||
                    !output.TryAdd(p.Name, target))
                {
                    throw new InvalidDataException(
                        "Invalid or conflicting " + propertyName + " entry: " + p.Name);
                }
            }
            return output;
        }
        var icaoAliases = Map(root, "legacyIcaoAliases", true, airports);
        var iataAliases = Map(root, "iataAliases", false, airports);
        var sourceCorrections = Map(root, "sourceIdentityCorrections", false, airports);

        // Each airport with an IATA code must appear in iataAliases pointing back to itself, which
        // lets GetByIata use that table as its only IATA index. It also rejects two airports
        // claiming the same IATA code, since the alias can point to only one of them.
        foreach (var airport in airports.Values)
        {
            if (!string.IsNullOrEmpty(airport.Iata) &&
                (!iataAliases.TryGetValue(airport.Iata, out var icao) || icao != airport.Icao))
            {
                throw new InvalidDataException("Conflicting airport IATA: " + airport.Iata);
            }
        }
        return new ReviewedAirportCatalog(airports, icaoAliases, iataAliases, sourceCorrections);
    }
}
