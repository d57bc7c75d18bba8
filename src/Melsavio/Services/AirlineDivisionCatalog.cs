/*
 * Loads a JSON manifest of airline career divisions once per process, normalises and checks each
 * division's identity, fleet and routes, and answers lookups by career ID. Parse fills three
 * case-insensitive maps, and Load wraps it so that a missing or rejected file yields an empty
 * catalog rather than an exception. With an empty catalog, the lookup methods fall back to the
 * normalised input itself. Expand adds division airlines derived from their parent operators, and
 * GetRoutes turns a division's routes into Route objects filtered by distance, known airports and
 * fleet capability. Employer aliases chain, so different careers can resolve to one employer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Melsavio.Models;

namespace Melsavio.Services;

public sealed class AirlineDivisionCatalog
{
    public sealed class Division
    {
        public string CareerId { get; set; } = "";
        public string Id { get; set; } = "";
        public string OperatorIcao { get; set; } = "";
        public string EmployerId { get; set; } = "";
        public string Name { get; set; } = "";

        /// <summary>
        /// Parse trims and lowercases this value, and it must then be "cargo" or "passenger";
        /// Expand and GetRoutes branch on it.
        /// </summary>
        public string OperationType { get; set; } = "cargo";

        /// <summary>
        /// When set, Expand adds the division only if the parent's StarRating cast to int equals
        /// this value.
        /// </summary>
        public int? StarRating { get; set; }
        public List<string> AircraftTypes { get; set; } = new();
        /// <summary>
        /// Parse rebuilds this dictionary with a case-insensitive comparer, so lookups ignore case
        /// whatever the JSON keys used.
        /// </summary>
        public Dictionary<string, string> AircraftDisplayNames { get; set; } = new();
        public List<DivisionRoute> Routes { get; set; } = new();
    }

    public sealed class DivisionRoute
    {
        public string Origin { get; set; } = "";
        public string Destination { get; set; } = "";
        public double BlockMinutes { get; set; }
        public List<string> FlightNumbers { get; set; } = new();
        public List<string> AircraftTypes { get; set; } = new();
        /// <summary>
        /// IsExcludedBaseRoute reports a flagged origin-destination pair for every division of the
        /// same operator.
        /// </summary>
        public bool ExcludeFromBase { get; set; }
        public string MissionType { get; set; } = "scheduled";
    }

    private sealed class Manifest
    {
        public int SchemaVersion { get; set; }
        public Dictionary<string, string> EmployerAliases { get; set; } = new();
        public Dictionary<string, string> BaseMissionTypes { get; set; } = new();
        public List<Division> Divisions { get; set; } = new();
    }

    /// <summary>
    /// Load runs on the first read of Current and its result is reused afterwards, including an
    /// empty catalog after a failed load.
    /// </summary>
    private static readonly Lazy<AirlineDivisionCatalog> Packaged = new(Load);
    public static AirlineDivisionCatalog Current => Packaged.Value;

    private readonly Dictionary<string, Division> _divisions =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps one normalised employer ID to another; EmployerFor follows these links as a chain.
    /// </summary>
    private readonly Dictionary<string, string> _employers =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Operator ICAO to "scheduled" or "charter"; Parse rejects any other value, and the comparison
    /// is case-sensitive.
    /// </summary>
    private readonly Dictionary<string, string> _baseMissionTypes =
        new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<Division> Divisions => _divisions.Values;

    public static AirlineDivisionCatalog Parse(string json)
    {
        var manifest = JsonSerializer.Deserialize<Manifest>(
            json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A JSON literal null gives a null manifest, so the int? comparison fails and is rejected
        // like any schema version other than 1.
        if (manifest?.SchemaVersion != 1)
            throw new InvalidDataException("Unsupported airline division manifest.");

        var catalog = new AirlineDivisionCatalog();
        // Keys and values are normalised, so two aliases differing only in case or spacing
        // collapse and the later one wins.
        foreach (var alias in manifest.EmployerAliases)
            catalog._employers[Key(alias.Key)] = Key(alias.Value);
        foreach (var mission in manifest.BaseMissionTypes)
        {
            if (mission.Value is not ("scheduled" or "charter")) throw new InvalidDataException("Invalid base mission type.");
            catalog._baseMissionTypes[Key(mission.Key)] = mission.Value;
        }

        foreach (var division in manifest.Divisions)
        {
            // The career ID falls back to Id; for example, an Id of " abc-cargo " with no CareerId
            // becomes "ABC-CARGO".
            division.CareerId = Key(string.IsNullOrWhiteSpace(division.CareerId) ? division.Id : division.CareerId);
            division.OperatorIcao = Key(division.OperatorIcao);
            division.EmployerId = Key(string.IsNullOrWhiteSpace(division.EmployerId) ? division.OperatorIcao : division.EmployerId);
            division.OperationType = division.OperationType.Trim().ToLowerInvariant();
            // The operator must be exactly three ASCII letters, and the career ID 5 to 40 letters,
            // digits or hyphens. Any failure throws, so one bad division rejects the whole
            // manifest.
            if (division.OperatorIcao.Length != 3 || !division.OperatorIcao.All(char.IsAsciiLetter) ||
                // The implicit career is its operator; codeshare divisions have
                // longer stable IDs that may coexist with that career.
                (division.OperatorIcao.Length == 3 && division.CareerId == division.OperatorIcao) ||
                division.CareerId.Length is < 5 or > 40 || !division.CareerId.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') ||
                division.OperationType is not ("cargo" or "passenger") || string.IsNullOrWhiteSpace(division.Name))
                throw new InvalidDataException("Invalid career division identity.");
            // Route availability must never fall back silently to the whole
            // operator. Codeshares therefore declare their own fleets, including
            // seat-variant aircraft that the generic profile lookup cannot infer.
            division.AircraftTypes = division.AircraftTypes.Select(Key).Distinct().ToList();
            division.AircraftDisplayNames = new Dictionary<string, string>(
                division.AircraftDisplayNames,
                StringComparer.OrdinalIgnoreCase);
            foreach (var route in division.Routes)
            {
                route.Origin = Key(route.Origin);
                route.Destination = Key(route.Destination);
                // Route aircraft types are not deduplicated, but each must appear in the
                // division's own fleet, and an empty list is rejected.
                route.AircraftTypes = route.AircraftTypes.Select(Key).ToList();
                // Airports must be four characters and distinct, and block time between 5 and 2880
                // minutes, that is up to 48 hours.
                if (route.Origin.Length != 4 || route.Destination.Length != 4 ||
                    route.Origin == route.Destination || route.BlockMinutes is < 5 or > 2880 ||
                    route.AircraftTypes.Count == 0 ||
                    route.AircraftTypes.Any(type => !division.AircraftTypes.Contains(type)))
                    throw new InvalidDataException("Invalid reviewed division route.");
            }
            // Duplicates are detected after normalisation, so "abc-cargo" and "ABC-CARGO" collide.
            if (!catalog._divisions.TryAdd(division.CareerId, division))
                throw new InvalidDataException("Duplicate career division identity.");
        }
        return catalog;
    }

    private static AirlineDivisionCatalog Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "airline_divisions.json");
        // A missing manifest is not reported; only read or parse failures are logged to standard
        // error.
        if (!File.Exists(path)) return new AirlineDivisionCatalog();
        try { return Parse(File.ReadAllText(path)); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[AirlineDivisions] Manifest unavailable: {ex.Message}");
            return new AirlineDivisionCatalog();
        }
    }

    /// <summary>
    /// Null gives an empty string, so lookups with null never throw and simply miss.
    /// </summary>
    private static string Key(string? value) => value?.Trim().ToUpperInvariant() ?? "";

    public Division? Find(string? careerId) => _divisions.GetValueOrDefault(Key(careerId));

    /// True when an operator is a parent of career divisions rather than a
    /// standalone passenger/freighter airline.
    public bool HasDivisions(string? operatorIcao)
        => Divisions.Any(d => d.OperatorIcao == Key(operatorIcao));

    /// <summary>
    /// An unknown career is treated as its own operator: "abc" becomes "ABC".
    /// </summary>
    public string OperatorFor(string? careerId) => Find(careerId)?.OperatorIcao ?? Key(careerId);
    /// <summary>
    /// The mission type is set per operator, so every division of one operator shares it,
    /// defaulting to "scheduled".
    /// </summary>
    public string MissionTypeFor(string? careerId) => _baseMissionTypes.GetValueOrDefault(OperatorFor(careerId)) ?? "scheduled";
    public string EmployerFor(string? careerId)
    {
        var id = Find(careerId)?.EmployerId ?? Key(careerId);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (seen.Add(id) && _employers.TryGetValue(id, out var next)) id = next;
        return id;
    }
    /// <summary>
    /// Blank inputs never match, even when both are blank.
    /// </summary>
    public bool SameEmployer(string? first, string? second) =>
        !string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second) &&
        string.Equals(EmployerFor(first), EmployerFor(second), StringComparison.OrdinalIgnoreCase);

    public List<Airline> Expand(IEnumerable<Airline> airlines)
    {
        var list = airlines.ToList();
        foreach (var division in Divisions)
        {
            // Divisions whose career ID is already the StableKey of an airline in the list are not
            // added again.
            if (list.Any(a => a.StableKey == division.CareerId)) continue;
            var parent = list.FirstOrDefault(a => !a.IsDivision && a.IcaoCode == division.OperatorIcao);
            // Divisions without a non-division parent with a matching ICAO code in the list, or
            // whose star rating differs, are skipped.
            if (parent is null || division.StarRating is int rating && rating != (int)parent.StarRating) continue;
            // The new airline copies the parent's rates, branding and a fresh copy of its hub
            // list, but starts with no destination airports.
            list.Add(new Airline
            {
                CareerId = division.CareerId, Id = division.CareerId,
                IcaoCode = parent.IcaoCode, Name = division.Name, CountryCode = parent.CountryCode,
                StarRating = parent.StarRating, CountryFlag = parent.CountryFlag, CountryNameOverride = parent.CountryNameOverride,
                BaseHourlyRate = parent.BaseHourlyRate, AcceptanceProbabilityMultiplier = parent.AcceptanceProbabilityMultiplier,
                LogoUrl = parent.LogoUrl,
                Description = division.OperationType == "cargo" ? "Cargo operations" : "Passenger operations",
                HubAirports = parent.HubAirports.ToList(), DestinationAirports = new()
            });
        }
        return list;
    }

    /// <summary>
    /// Matching is directional: flagging origin→destination does not exclude the reverse flight.
    /// </summary>
    public bool IsExcludedBaseRoute(string? operatorIcao, string? origin, string? destination)
        => Divisions.Where(d => d.OperatorIcao == Key(operatorIcao))
            .SelectMany(d => d.Routes)
            .Any(r => r.ExcludeFromBase && r.Origin == Key(origin) && r.Destination == Key(destination));

    public List<Route> GetRoutes(Division division)
    {
        var results = new List<Route>();
        foreach (var r in division.Routes)
        {
            // Routes with no positive great-circle distance or with an airport missing from the
            // airport data are dropped silently.
            var nm = RouteDataLoader.GreatCircleNm(r.Origin, r.Destination);
            if (nm <= 0 || Airport.GetByIcao(r.Origin) is null || Airport.GetByIcao(r.Destination) is null) continue;
            foreach (var type in r.AircraftTypes)
            {
                // Each listed aircraft type becomes its own Route, but only if the division's
                // fleet can fly that distance.
                if (!AirlineFleets.CanOperate(division.CareerId, null, nm, type)) continue;
                var model = AirlineFleets.DisplayNameFor(division.CareerId, null, type);
                // The ID combines career, airports and type, so it is unique per route and type.
                // The fallback flight number is 100 plus a stable hash modulo 8900, giving 100 to
                // 8999. The uint cast keeps negative hashes in range. The hash leaves out the
                // type, so every type on one route gets the same fallback number.
                results.Add(new Route
                {
                    Id = $"{division.CareerId}_{r.Origin}_{r.Destination}_{type}",
                    DepartureAirport = r.Origin, ArrivalAirport = r.Destination,
                    DepartureCity = AirportDirectory.Instance.Get(r.Origin)?.City ?? r.Origin,
                    ArrivalCity = AirportDirectory.Instance.Get(r.Destination)?.City ?? r.Destination,
                    Distance = nm, FlightDuration = TimeSpan.FromMinutes(r.BlockMinutes),
                    AircraftType = model, OperatorCode = division.OperatorIcao,
                    ServiceType = division.OperationType, MissionType = r.MissionType,
                    AllowSyntheticReturn = false,
                    FlightNumber = CallsignService.Build(division.OperatorIcao, null,
                        r.FlightNumbers.FirstOrDefault(), 100 + (int)((uint)RouteDataLoader.StableHash(
                        $"{division.CareerId}:{r.Origin}:{r.Destination}") % 8900u))
                });
            }
        }
        return results;
    }
}
