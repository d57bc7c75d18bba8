/*
 * Builds one lazily loaded country-and-airport catalog from two embedded JSON manifests and
 * exposes it read-only. LoadEmbedded works in a fixed order: it reads the schema and fingerprint,
 * then the compact country rows, then the illustration manifest keyed by those countries, then the
 * compact airport rows, each of which must reference a known country. It then checks the declared
 * totals and per-country aggregates against what was actually loaded. Any mismatch throws
 * InvalidDataException, so a catalog exists only if every check passes. Countries come out sorted
 * by name, each country's airports by city and then name, and the flat airport list by ICAO code.
 */
namespace Melsavio.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Melsavio.Data;

/// <summary>Request-neutral, embedded, true country catalog for collection progress.</summary>
public sealed class CountryPassportCatalog
{
    /// <summary>
    /// Both resource names must match resources embedded in this assembly; a missing resource
    /// surfaces as InvalidDataException on first access to Current.
    /// </summary>
    private const string ManifestResourceName = "Melsavio.Data.CountryPassportCatalog.json";
    private const string IllustrationManifestResourceName =
        "Melsavio.Data.CountryPassportIllustrations.json";
    /// <summary>
    /// Both manifests must declare exactly this version, and any other value fails loading.
    /// </summary>
    private const int SupportedSchemaVersion = 1;
    /// <summary>
    /// With default Lazy settings, LoadEmbedded runs at most once across threads, and if it throws,
    /// that exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<CountryPassportCatalog> CurrentValue = new(LoadEmbedded);
    /// <summary>
    /// Case-insensitive index built during loading; it holds the same airport objects as Airports.
    /// </summary>
    private readonly IReadOnlyDictionary<string, CountryPassportAirport> _airportsByIcao;

    private CountryPassportCatalog(
        int schemaVersion,
        string sourceFingerprint,
        IReadOnlyList<CountryPassportCountry> countries,
        IReadOnlyList<CountryPassportAirport> airports,
        IReadOnlyDictionary<string, CountryPassportAirport> airportsByIcao)
    {
        SchemaVersion = schemaVersion;
        SourceFingerprint = sourceFingerprint;
        Countries = countries;
        Airports = airports;
        _airportsByIcao = airportsByIcao;
    }

    /// <summary>Immutable embedded catalog; not generated from a mutable feed.</summary>
    public static CountryPassportCatalog Current => CurrentValue.Value;

    /// <summary>
    /// Returns the shared instance, so repeated calls never reparse the manifests.
    /// </summary>
    public static CountryPassportCatalog Load() => Current;
    public int SchemaVersion { get; }
    public string SourceFingerprint { get; }
    public IReadOnlyList<CountryPassportCountry> Countries { get; }
    public IReadOnlyList<CountryPassportAirport> Airports { get; }

    /// <summary>Resolves a supplied ICAO/ident key without mutating the catalog.</summary>
    public CountryPassportAirport? FindAirport(string icao)
    {
        // Null, empty or whitespace keys return null before any canonicalization.
        if (string.IsNullOrWhiteSpace(icao)) return null;
        // The lookup uses whatever key CanonicalIcao returns, and the dictionary then matches that
        // key case-insensitively.
        var canonical = ReviewedAirportCatalog.Current.CanonicalIcao(icao);
        return _airportsByIcao.TryGetValue(canonical, out var airport) ? airport : null;
    }

    private static CountryPassportCatalog LoadEmbedded()
    {
        var assembly = typeof(CountryPassportCatalog).GetTypeInfo().Assembly;
        using var stream = assembly.GetManifestResourceStream(ManifestResourceName)
            ?? throw new InvalidDataException(
                $"Embedded country-passport manifest '{ManifestResourceName}' is missing.");
        // Every value is copied out as a string, int or bool before the document is disposed, so
        // nothing returned holds a JsonElement.
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The country-passport manifest root is invalid.");

        var schema = RequiredInt(root, "schemaVersion");
        if (schema != SupportedSchemaVersion)
            throw new InvalidDataException(
                $"Unsupported country-passport schema {schema}; expected {SupportedSchemaVersion}.");
        var fingerprint = RequiredString(root, "sourceFingerprint");

        // Codes are trimmed and upper-cased before insertion, so " fr" and "FR" collide and are
        // reported as duplicates.
        var countryDefinitions = new Dictionary<string, CountryDefinition>(StringComparer.OrdinalIgnoreCase);
        var countriesElement = RequiredProperty(root, "countries", JsonValueKind.Object);
        foreach (var property in countriesElement.EnumerateObject())
        {
            var code = property.Name.Trim().ToUpperInvariant();
            ValidateCode(code, 2, 2, "country");
            var row = property.Value;
            // Country row layout is [name, airportCount, routeAirportCount, stampSeed], with
            // exactly four elements.
            if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() != 4)
                throw new InvalidDataException($"Country {code} has an invalid compact row.");
            var definition = new CountryDefinition(
                RequiredArrayString(row, 0, $"country {code} name"),
                RequiredArrayInt(row, 1, $"country {code} airport count"),
                RequiredArrayInt(row, 2, $"country {code} route-airport count"),
                RequiredArrayInt(row, 3, $"country {code} stamp seed"));
            // Example: ["X", 3, 4, 0] fails because 4 route airports exceed 3 airports; a count of
            // zero also fails, so every country must own at least one airport.
            if (definition.AirportCount <= 0 || definition.RouteAirportCount < 0 ||
                definition.RouteAirportCount > definition.AirportCount || definition.StampSeed < 0)
                throw new InvalidDataException($"Country {code} has invalid aggregate counts.");
            if (!countryDefinitions.TryAdd(code, definition))
                throw new InvalidDataException($"Duplicate country code {code}.");
        }
        // Loaded here because its codes must exactly equal the country keys; that guarantee is
        // what makes illustrationSubjects[entry.Key] below unable to miss.
        var illustrationSubjects = LoadIllustrationSubjects(
            assembly,
            countryDefinitions.Keys);

        var airportsElement = RequiredProperty(root, "airports", JsonValueKind.Object);
        var loadedAirports = new List<CountryPassportAirport>();
        var airportsByIcao = new Dictionary<string, CountryPassportAirport>(StringComparer.OrdinalIgnoreCase);
        var airportsByCountry = new Dictionary<string, List<CountryPassportAirport>>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in airportsElement.EnumerateObject())
        {
            var icao = property.Name.Trim().ToUpperInvariant();
            // Airport keys must be 3 to 8 uppercase letters or digits after trimming and
            // upper-casing.
            ValidateCode(icao, 3, 8, "airport");
            var row = property.Value;
            // Airport row layout is [countryCode, iata, name, city, routeFlag]; iata and city may
            // be non-strings or blank and then become empty.
            if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() != 5)
                throw new InvalidDataException($"Airport {icao} has an invalid compact row.");
            var countryCode = RequiredArrayString(row, 0, $"airport {icao} country").ToUpperInvariant();
            if (!countryDefinitions.TryGetValue(countryCode, out var country))
                throw new InvalidDataException($"Airport {icao} references unknown country {countryCode}.");
            var iata = OptionalArrayString(row, 1).ToUpperInvariant();
            // An empty IATA code is allowed, but a non-empty one must pass the same 3-to-8
            // character check.
            if (iata.Length > 0) ValidateCode(iata, 3, 8, "IATA airport");
            var airport = new CountryPassportAirport(
                icao,
                iata,
                RequiredArrayString(row, 2, $"airport {icao} name"),
                OptionalArrayString(row, 3),
                countryCode,
                country.Name,
                RequiredArrayBooleanFlag(row, 4, $"airport {icao} route flag"));
            // Duplicates are detected after normalization, so "egll" and "EGLL " both become EGLL
            // and fail.
            if (!airportsByIcao.TryAdd(icao, airport))
                throw new InvalidDataException($"Duplicate airport code {icao}.");
            loadedAirports.Add(airport);
            // A bucket is created only when a country's first airport arrives; countries with no
            // airports get no entry here.
            if (!airportsByCountry.TryGetValue(countryCode, out var countryAirports))
                airportsByCountry[countryCode] = countryAirports = [];
            countryAirports.Add(airport);
        }

        // Totals are read after the row loops, so malformed rows are reported before any count
        // mismatch.
        var airportCount = RequiredInt(root, "airportCount");
        var routeCount = RequiredInt(root, "routeEndpointCount");
        var countryCount = RequiredInt(root, "countryCount");
        if (loadedAirports.Count != airportCount)
            throw new InvalidDataException(
                $"Country-passport airport count is {loadedAirports.Count}; manifest declares {airportCount}.");
        // Route endpoints are the airports whose flag was 1.
        if (loadedAirports.Count(airport => airport.IsRouteEndpoint) != routeCount)
            throw new InvalidDataException("Country-passport route-endpoint count does not match its manifest.");
        if (countryDefinitions.Count != countryCount)
            throw new InvalidDataException("Country-passport country count does not match its manifest.");

        var countries = new List<CountryPassportCountry>(countryDefinitions.Count);
        foreach (var entry in countryDefinitions)
        {
            // A country without airports gets an empty list, and since AirportCount must be
            // positive, the check below then throws.
            var airports = airportsByCountry.GetValueOrDefault(entry.Key) ?? [];
            // Sorted in place before being wrapped read-only, so each country's airports are
            // ordered by city, then name, then ICAO.
            airports.Sort(CompareAirports);
            var routeAirports = airports.Count(airport => airport.IsRouteEndpoint);
            // Example: a country declaring 5 airports and 2 route airports, but referenced by only
            // 4 airport rows, fails because 4 != 5.
            if (airports.Count != entry.Value.AirportCount ||
                routeAirports != entry.Value.RouteAirportCount)
                throw new InvalidDataException(
                    $"Country {entry.Key} airport aggregates do not match the manifest.");
            countries.Add(new CountryPassportCountry(
                entry.Key,
                entry.Value.Name,
                illustrationSubjects[entry.Key],
                airports.AsReadOnly(),
                entry.Value.RouteAirportCount,
                entry.Value.StampSeed));
        }
        // Names compare case-insensitively; equal names fall back to an ordinal code comparison,
        // so the order is deterministic.
        countries.Sort((left, right) =>
        {
            var byName = StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
            return byName == 0 ? StringComparer.Ordinal.Compare(left.Code, right.Code) : byName;
        });
        // Sorting the flat list does not affect airportsByIcao, which indexes the same objects.
        loadedAirports.Sort((left, right) => StringComparer.Ordinal.Compare(left.IcaoCode, right.IcaoCode));
        return new CountryPassportCatalog(
            schema,
            fingerprint,
            countries.AsReadOnly(),
            loadedAirports.AsReadOnly(),
            airportsByIcao);
    }

    private static IReadOnlyDictionary<string, string> LoadIllustrationSubjects(
        Assembly assembly,
        IEnumerable<string> expectedCountryCodes)
    {
        using var stream = assembly.GetManifestResourceStream(IllustrationManifestResourceName)
            ?? throw new InvalidDataException(
                $"Embedded country-passport illustration manifest '{IllustrationManifestResourceName}' is missing.");
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        // The illustration manifest must carry the same schema version as the main manifest.
        if (root.ValueKind != JsonValueKind.Object ||
            RequiredInt(root, "schemaVersion") != SupportedSchemaVersion)
            throw new InvalidDataException("The country-passport illustration manifest schema is invalid.");
        var rows = RequiredProperty(root, "subjects", JsonValueKind.Object);
        var subjects = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows.EnumerateObject())
        {
            var code = row.Name.Trim().ToUpperInvariant();
            ValidateCode(code, 2, 2, "illustration country");
            // Each subject must be a non-blank string and is stored trimmed.
            if (row.Value.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(row.Value.GetString()))
                throw new InvalidDataException($"Illustration subject for {code} is missing.");
            if (!subjects.TryAdd(code, row.Value.GetString()!.Trim()))
                throw new InvalidDataException($"Duplicate illustration subject for {code}.");
        }
        // Set comparison in both directions: countries {FR, DE} with subjects {FR, IT} give
        // missing [DE] and extra [IT], and loading fails.
        var expected = new HashSet<string>(expectedCountryCodes, StringComparer.OrdinalIgnoreCase);
        var missing = expected.Where(code => !subjects.ContainsKey(code)).ToArray();
        var extra = subjects.Keys.Where(code => !expected.Contains(code)).ToArray();
        if (missing.Length != 0 || extra.Length != 0)
            throw new InvalidDataException(
                "Country-passport illustration subjects do not exactly match the country catalog.");
        return subjects;
    }

    /// <summary>
    /// Orders by city, then name, both case-insensitive, with ordinal ICAO as the final tie-break;
    /// an empty city sorts before any non-empty one.
    /// </summary>
    private static int CompareAirports(CountryPassportAirport left, CountryPassportAirport right)
    {
        var city = StringComparer.OrdinalIgnoreCase.Compare(left.City, right.City);
        if (city != 0) return city;
        var name = StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
        return name == 0 ? StringComparer.Ordinal.Compare(left.IcaoCode, right.IcaoCode) : name;
    }

    private static JsonElement RequiredProperty(JsonElement parent, string name, JsonValueKind kind)
    {
        // Each helper throws InvalidDataException instead of returning a default, so a bad field
        // stops the whole load.
        if (!parent.TryGetProperty(name, out var value) || value.ValueKind != kind)
            throw new InvalidDataException($"Country-passport manifest property '{name}' is missing or invalid.");
        return value;
    }

    private static string RequiredString(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidDataException($"Country-passport manifest string '{name}' is missing.");
        return value.GetString()!.Trim();
    }

    private static int RequiredInt(JsonElement parent, string name)
    {
        // TryGetInt32 rejects fractional or out-of-range numbers such as 2.5 or 3000000000.
        if (!parent.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number))
            throw new InvalidDataException($"Country-passport manifest integer '{name}' is missing.");
        return number;
    }

    private static string RequiredArrayString(JsonElement row, int index, string label)
    {
        // Indexing cannot go out of range, because callers verify the row length before reading
        // any element.
        var value = row[index];
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidDataException($"Country-passport {label} is missing.");
        return value.GetString()!.Trim();
    }

    private static string OptionalArrayString(JsonElement row, int index)
    {
        var value = row[index];
        // Nulls, numbers and other non-string values become an empty string.
        return value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() ?? "" : "";
    }

    private static int RequiredArrayInt(JsonElement row, int index, string label)
    {
        var value = row[index];
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number))
            throw new InvalidDataException($"Country-passport {label} is invalid.");
        return number;
    }

    private static bool RequiredArrayBooleanFlag(JsonElement row, int index, string label)
    {
        var value = row[index];
        // Only the JSON numbers 0 and 1 are accepted; JSON true and false are rejected because the
        // kind must be Number.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number) ||
            number is not 0 and not 1)
            throw new InvalidDataException($"Country-passport {label} is invalid.");
        return number == 1;
    }

    private static void ValidateCode(string code, int minimumLength, int maximumLength, string label)
    {
        // Only ASCII A–Z and 0–9 are allowed; callers upper-case first, so "k12" passes as K12,
        // while "K-12" fails.
        if (code.Length < minimumLength || code.Length > maximumLength || code.Any(character =>
                character is not ((>= 'A' and <= 'Z') or (>= '0' and <= '9'))))
            throw new InvalidDataException($"Invalid {label} code '{code}'.");
    }

    /// <summary>
    /// Holds a parsed country row only until the CountryPassportCountry objects are built.
    /// </summary>
    private sealed record CountryDefinition(string Name, int AirportCount,
        int RouteAirportCount, int StampSeed);
}
