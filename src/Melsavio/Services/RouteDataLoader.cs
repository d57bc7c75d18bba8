/*
 * Builds an in-memory route set for each airline from three sources: a routes JSON file keyed by
 * origin airport, an optional airline code map file, and the reviewed airport catalog, which
 * supplies the coordinates. One shared instance loads everything lazily on the first lookup, all
 * under a single lock, and Invalidate clears every collection so the next lookup reloads from
 * disk. Loading runs in a fixed order: it records airline IATA/ICAO pairs from the map file,
 * indexes catalog airports, resolves origins and destinations to canonical four-character ICAO
 * codes, then emits one Route per carrier. Each Route gets a distance, block time, callsign number
 * and aircraft that are derived deterministically. Lookups hand back copies of the cached lists,
 * and the departures-by-origin index is built on demand from the per-airline lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Melsavio.Models;
using Melsavio.Data;

namespace Melsavio.Services
{
    /// <summary>
    /// Loads airline_routes.json + airlines_map.json + (for airport coords)
    /// the reviewed airport catalog, and serves a per-airline route set. Routes itself has
    /// no coords, so we resolve them by IATA -> ICAO -> lat/lon locally.
    /// </summary>
    public sealed class RouteDataLoader
    {
        /// <summary>
        /// Lazy in its default mode runs the private constructor once, even under concurrent first
        /// access; nothing is read from disk until a lookup calls EnsureLoadedUnderLock.
        /// </summary>
        private static readonly Lazy<RouteDataLoader> _instance = new(() => new RouteDataLoader());
        public static RouteDataLoader Instance => _instance.Value;

        /// <summary>Longest block time allowed by the checked career-server route rules.</summary>
        public const int MaximumCareerRouteBlockMinutes = 2000;

        /// <summary>
        /// Used only by IsImplausibleBlockTime, together with the speed below, to set a floor on
        /// block time: 35 minutes plus the distance flown at 1400 kt.
        /// </summary>
        private const double MinimumCareerRouteGroundMinutes = 35.0;
        private const double ServerCareerRouteMaximumSpeedKnots = 1400.0;

        /// <summary>
        /// Every public instance lookup takes this lock before touching any collection below, and
        /// EnsureLoadedUnderLock relies on the caller already holding it.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Set true after a full load, and also when the routes file is missing; only Invalidate
        /// clears it.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Both airport indexes hold only catalog airports flagged InFlightDirectory, and each
        /// entry is the same AirportIndex object as its ICAO counterpart; comparison ignores case.
        /// </summary>
        private readonly Dictionary<string, AirportIndex> _airportByIata = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AirportIndex> _airportByIcao = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Routes keyed by airline ICAO (3-letter)</summary>
        private readonly Dictionary<string, List<Route>> _routesByAirlineIcao = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Routes keyed by airline IATA (2-letter)</summary>
        private readonly Dictionary<string, List<Route>> _routesByAirlineIata = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>IATA ↔ ICAO mappings from airlines_map.json and the airline_routes.json "routes[].carriers[]" listings</summary>
        private readonly Dictionary<string, string> _airlineIataToIcao = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps the first IATA code seen for each ICAO code; later rows never overwrite it.
        /// </summary>
        private readonly Dictionary<string, string> _airlineIcaoToIata = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// IATA codes seen paired with more than one ICAO code; they are removed from the
        /// IATA-to-ICAO map and stay here until Invalidate.
        /// </summary>
        private readonly HashSet<string> _ambiguousAirlineIata = new(StringComparer.OrdinalIgnoreCase);

        // Lazily built index: origin airport ICAO -> routes (served by the flight board).
        // Invalidated whenever the route data is reloaded.
        private Dictionary<string, List<Route>>? _departuresByOrigin;

        /// <summary>
        /// Private so the only instance is the one exposed through Instance.
        /// </summary>
        private RouteDataLoader() { }

        /// <summary>Get every reviewed route for an airline (by ICAO or IATA; ambiguous IATA codes yield none).</summary>
        public List<Route> GetRoutesForAirline(string airlineKey)
        {
            // The ICAO map is tried first, so a key present in both maps is answered from the ICAO
            // list.
            lock (_gate)
            {
                EnsureLoadedUnderLock();
                if (_routesByAirlineIcao.TryGetValue(airlineKey, out var byIcao))
                    return new List<Route>(byIcao);
                // The IATA route map can still hold routes under a code that only became ambiguous
                // later in loading; this check hides them, so an ambiguous IATA code never returns
                // routes.
                if (_ambiguousAirlineIata.Contains(airlineKey))
                    return new List<Route>();
                if (_routesByAirlineIata.TryGetValue(airlineKey, out var byIata))
                    return new List<Route>(byIata);
                return new List<Route>();
            }
        }

        /// <summary>
        /// Drop the loaded route data so the next lookup re-reads it from disk.
        /// </summary>
        public void Invalidate()
        {
            // Clears every map and the ambiguity set in place under the lock; the next public call
            // repopulates them through EnsureLoadedUnderLock.
            lock (_gate)
            {
                _airportByIata.Clear();
                _airportByIcao.Clear();
                _routesByAirlineIcao.Clear();
                _routesByAirlineIata.Clear();
                _airlineIataToIcao.Clear();
                _airlineIcaoToIata.Clear();
                _ambiguousAirlineIata.Clear();
                _departuresByOrigin = null;
                _loaded = false;
            }
        }

        /// <summary>
        /// Every reviewed route departing from a given airport, across all
        /// airlines. Served by the Flights page departure board. Index is built
        /// lazily on first call (branched by origin ICAO). Deduped across the
        /// IATA and ICAO route mappings.
        /// </summary>
        public List<Route> GetDeparturesFrom(string originCode)
        {
            lock (_gate)
            {
                EnsureLoadedUnderLock();
                if (string.IsNullOrWhiteSpace(originCode))
                    return new List<Route>();

                // Trimmed and uppercased first; a code found among the catalog IATA codes is
                // swapped for that airport's ICAO, and anything else goes through the ingestion
                // policy's canonicalisation, so both forms meet the ICAO keys of the index.
                var key = originCode.Trim().ToUpperInvariant();
                if (_airportByIata.TryGetValue(key, out var byIata))
                {
                    key = byIata.Icao;
                }
                else
                {
                    key = RouteIngestionPolicy.CanonicalizeAirportIcao(key, null);
                }

                // Built once per load and dropped by Invalidate; it is keyed by
                // Route.DepartureAirport, which holds the canonical origin ICAO.
                if (_departuresByOrigin == null)
                {
                    var index = new Dictionary<string, List<Route>>(StringComparer.OrdinalIgnoreCase);
                    var seen = new HashSet<string>();
                    void Collect(IEnumerable<List<Route>> lists)
                    {
                        foreach (var list in lists)
                        {
                            foreach (var r in list)
                            {
                                // A carrier with both codes has the same Route object in its ICAO
                                // list and its IATA list, so deduping on Id lists it once;
                                // different carriers differ in Id and are all kept.
                                if (!seen.Add(r.Id)) continue;
                                if (!index.TryGetValue(r.DepartureAirport, out var bucket))
                                {
                                    bucket = new List<Route>();
                                    index[r.DepartureAirport] = bucket;
                                }
                                bucket.Add(r);
                            }
                        }
                    }
                    // The ICAO lists are walked first, so a route present in both maps is bucketed
                    // on its first sighting.
                    Collect(_routesByAirlineIcao.Values);
                    Collect(_routesByAirlineIata.Values);
                    _departuresByOrigin = index;
                }

                return _departuresByOrigin.TryGetValue(key, out var results)
                    ? new List<Route>(results)
                    : new List<Route>();
            }
        }

        /// <summary>Resolve an airline code (ICAO or IATA) to its ICAO code, or empty if unknown</summary>
        public string ResolveAirlineIcao(string code)
        {
            lock (_gate)
            {
                EnsureLoadedUnderLock();
                // Normalisation trims, drops trailing asterisks and uppercases, so " ab* " becomes
                // "AB".
                var normalized = NormalizeAirlineCode(code);
                if (normalized.Length == 0)
                    return string.Empty;
                // Any three ASCII letters are returned unchanged as an ICAO code, without checking
                // that the airline is known.
                if (normalized.Length == 3 && IsAsciiLetter(normalized[0]) && IsAsciiLetter(normalized[1]) && IsAsciiLetter(normalized[2]))
                    return normalized;
                // Ambiguous IATA codes are absent from this map, so they resolve to empty.
                return _airlineIataToIcao.TryGetValue(normalized, out var icao) ? icao : string.Empty;
            }
        }

        public string ResolveAirlineIata(string code)
        {
            lock (_gate)
            {
                EnsureLoadedUnderLock();
                var normalized = NormalizeAirlineCode(code);
                if (normalized.Length == 0)
                    return string.Empty;
                // Any two-character result is returned as IATA unchanged, whether or not it is
                // letters or a known airline.
                if (normalized.Length == 2)
                    return normalized;
                return _airlineIcaoToIata.TryGetValue(normalized, out var iata) ? iata : string.Empty;
            }
        }

        internal bool IsAmbiguousAirlineIata(string code)
        {
            lock (_gate)
            {
                EnsureLoadedUnderLock();
                var normalized = NormalizeAirlineCode(code);
                // Empty input is never ambiguous; otherwise the normalised code is tested against
                // the set built during loading.
                return normalized.Length > 0 && _ambiguousAirlineIata.Contains(normalized);
            }
        }

        public (double Latitude, double Longitude)? TryGetAirportCoordinates(string code)
        {
            lock (_gate)
            {
                EnsureLoadedUnderLock();
                if (string.IsNullOrWhiteSpace(code))
                    return null;
                // Reads the catalog directly rather than the local airport indexes, but applies
                // the same InFlightDirectory filter, so an airport hidden from those indexes also
                // yields null here.
                var airport = ReviewedAirportCatalog.Current.Get(code);
                return airport is { InFlightDirectory: true } ? (airport.Latitude, airport.Longitude) : null;
            }
        }

        /// <summary>
        /// Caller must hold _gate. When the routes file is missing, the instance is marked loaded
        /// with empty maps and does not look again until Invalidate; exceptions from opening or
        /// parsing the routes file are not caught, so _loaded stays false.
        /// </summary>
        private void EnsureLoadedUnderLock()
        {
            if (_loaded) return;

            var routesPath = AirportDirectory.ResolveDataFile("airline_routes.json");
            if (!File.Exists(routesPath))
            {
                _loaded = true;
                return;
            }

            using var fs = File.OpenRead(routesPath);
            using var doc = JsonDocument.Parse(fs, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });

            // Read the airline IATA<->ICAO mapping file first, so carrier rows
            // that only give one of the codes can be completed.
            string mapPath = AirportDirectory.ResolveDataFile("airlines_map.json");
            // The map file is optional, and any failure while reading it is swallowed; only
            // entries with both codes as non-blank strings are recorded.
            if (File.Exists(mapPath))
            {
                try
                {
                    using var fsMap = File.OpenRead(mapPath);
                    using var docMap = JsonDocument.Parse(fsMap, new JsonDocumentOptions
                    {
                        AllowTrailingCommas = true,
                        CommentHandling = JsonCommentHandling.Skip,
                    });
                    var rootMap = docMap.RootElement;
                    if (rootMap.TryGetProperty("airlines", out var amap) && amap.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var a in amap.EnumerateArray())
                        {
                            string icao = a.TryGetProperty("icao", out var aicao) && aicao.ValueKind == JsonValueKind.String
                                ? (aicao.GetString() ?? string.Empty) : string.Empty;
                            string iata = a.TryGetProperty("iata", out var aiata) && aiata.ValueKind == JsonValueKind.String
                                ? (aiata.GetString() ?? string.Empty) : string.Empty;
                            if (!string.IsNullOrWhiteSpace(icao) && !string.IsNullOrWhiteSpace(iata))
                                RecordAirlineMapping(icao, iata);
                        }
                    }
                }
                catch
                {
                    // Bad map file -> fall back to whatever routes data has
                }
            }

            // Reviewed airport snapshot directory.
            foreach (var airport in ReviewedAirportCatalog.Current.Airports)
            {
                // Airports outside the flight directory are never indexed, so routes touching them
                // are dropped later; a repeated code keeps the last airport seen.
                if (!airport.InFlightDirectory) continue;
                var idx = new AirportIndex
                {
                    Iata = airport.Iata,
                    Icao = airport.Icao,
                    Latitude = airport.Latitude,
                    Longitude = airport.Longitude,
                };
                _airportByIcao[airport.Icao] = idx;
                if (!string.IsNullOrWhiteSpace(airport.Iata)) _airportByIata[airport.Iata] = idx;
            }

            // First pass: maps each top-level property name of the routes file to its catalog
            // airport, and the second pass skips every origin missing from this map.
            var originAirports = new Dictionary<string, AirportIndex>(StringComparer.OrdinalIgnoreCase);

            var root = doc.RootElement;
            foreach (var prop in root.EnumerateObject())
            {
                var entry = prop.Value;
                var icao = entry.TryGetProperty("icao", out var xi) && xi.ValueKind == JsonValueKind.String
                    ? (xi.GetString() ?? string.Empty) : string.Empty;
                // Without a string "iata" field, the property name itself is passed to
                // canonicalisation as the IATA hint.
                var iataInit = entry.TryGetProperty("iata", out var xa) && xa.ValueKind == JsonValueKind.String
                    ? (xa.GetString() ?? string.Empty) : prop.Name;
                // Origins with no ICAO string are skipped entirely, along with all their routes.
                if (string.IsNullOrWhiteSpace(icao)) continue;
                var airportIcao = RouteIngestionPolicy.CanonicalizeAirportIcao(icao, iataInit);
                if (!_airportByIcao.TryGetValue(airportIcao, out var idx)) continue;
                originAirports[prop.Name] = idx;
            }

            foreach (var prop in root.EnumerateObject())
            {
                var originCode = prop.Name;
                if (!originAirports.TryGetValue(originCode, out var originAirport)) continue;

                var entry = prop.Value;
                if (!entry.TryGetProperty("routes", out var arr) || arr.ValueKind != JsonValueKind.Array) continue;

                foreach (var r in arr.EnumerateArray())
                {
                    var destCode = r.TryGetProperty("icao", out var xi) && xi.ValueKind == JsonValueKind.String
                        ? (xi.GetString() ?? string.Empty) : string.Empty;
                    var destIata = r.TryGetProperty("iata", out var xa) && xa.ValueKind == JsonValueKind.String
                        ? (xa.GetString() ?? string.Empty) : string.Empty;
                    // The destination is resolved by its canonicalised ICAO first and by the raw
                    // IATA code only when that fails; unresolved destinations are skipped.
                    destCode = RouteIngestionPolicy.CanonicalizeAirportIcao(destCode, destIata);

                    AirportIndex? destAirport = null;
                    if (!string.IsNullOrWhiteSpace(destCode) && _airportByIcao.TryGetValue(destCode, out var destByIcao))
                        destAirport = destByIcao;
                    else if (!string.IsNullOrWhiteSpace(destIata) && _airportByIata.TryGetValue(destIata, out var destByIata))
                        destAirport = destByIata;
                    if (destAirport == null)
                        continue;

                    var originCanonical = (originAirport.Icao ?? string.Empty).Trim().ToUpperInvariant();
                    var destinationCanonical = (destAirport.Icao ?? string.Empty).Trim().ToUpperInvariant();
                    // Both ends must be exactly four letters or digits, and a route back to its
                    // own origin is discarded.
                    if (!IsCanonicalAirportIcao(originCanonical) ||
                        !IsCanonicalAirportIcao(destinationCanonical) ||
                        string.Equals(originCanonical, destinationCanonical, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Distance and minutes are optional and default to 0, which triggers the
                    // fallbacks below; fractional minutes are truncated.
                    var distKm = r.TryGetProperty("km", out var kmEl) && kmEl.ValueKind == JsonValueKind.Number
                        ? kmEl.GetDouble() : 0;
                    var min = r.TryGetProperty("min", out var mEl) && mEl.ValueKind == JsonValueKind.Number
                        ? (int)mEl.GetDouble() : 0;

                    // Each route may be served by multiple airlines - one Route per carrier
                    if (!r.TryGetProperty("carriers", out var carriers) || carriers.ValueKind != JsonValueKind.Array) continue;
                    foreach (var c in carriers.EnumerateArray())
                    {
                        var airlineIcao = c.TryGetProperty("icao", out var ci) && ci.ValueKind == JsonValueKind.String
                            ? (ci.GetString() ?? string.Empty) : string.Empty;
                        var airlineIata = c.TryGetProperty("iata", out var cx) && cx.ValueKind == JsonValueKind.String
                            ? (cx.GetString() ?? string.Empty) : string.Empty;
                        // Carriers with neither code are skipped.
                        if (string.IsNullOrWhiteSpace(airlineIcao) && string.IsNullOrWhiteSpace(airlineIata)) continue;
                        // An IATA-only carrier gets its ICAO from the map; ambiguous codes are not
                        // in it, so they stay IATA-only.
                        if (string.IsNullOrWhiteSpace(airlineIcao) && !string.IsNullOrWhiteSpace(airlineIata) &&
                            _airlineIataToIcao.TryGetValue(airlineIata, out var mappedIcao))
                            airlineIcao = mappedIcao;
                        // A carrier is dropped only when it is still IATA-only and that IATA code
                        // is already ambiguous. Ambiguity grows as rows are read, so routes filed
                        // earlier under a code that later turns ambiguous remain in the IATA map.
                        if (!string.IsNullOrWhiteSpace(airlineIcao) || string.IsNullOrWhiteSpace(airlineIata) ||
                            !_ambiguousAirlineIata.Contains(airlineIata))
                        {
                            if (string.IsNullOrWhiteSpace(airlineIata) && !string.IsNullOrWhiteSpace(airlineIcao) &&
                                _airlineIcaoToIata.TryGetValue(airlineIcao, out var mappedIata))
                                airlineIata = mappedIata;

                            // Record the IATA<->ICAO mapping from this row
                            if (!string.IsNullOrWhiteSpace(airlineIcao) && !string.IsNullOrWhiteSpace(airlineIata))
                            {
                                // Row pairs go through the same conflict handling as the map file,
                                // so one row can turn an IATA code ambiguous.
                                RecordAirlineMapping(airlineIcao, airlineIata);
                            }

                            if (!string.IsNullOrWhiteSpace(airlineIcao) && !_routesByAirlineIcao.ContainsKey(airlineIcao))
                                _routesByAirlineIcao[airlineIcao] = new List<Route>();
                            if (!string.IsNullOrWhiteSpace(airlineIata) && !_routesByAirlineIata.ContainsKey(airlineIata))
                                _routesByAirlineIata[airlineIata] = new List<Route>();

                            // Prefers the file's kilometres, so 1000 km becomes 1000 / 1.852 ≈
                            // 539.96 and rounds to 540 nm; without it, the great-circle distance
                            // between catalog coordinates is used.
                            var distNm = distKm > 0 ? (int)Math.Round(distKm / 1.852) : (int)Math.Round(HaversineNm(
                                originAirport.Latitude, originAirport.Longitude,
                                destAirport.Latitude, destAirport.Longitude));
                            // File minutes are used only when positive and plausible for the
                            // distance; otherwise the speed model estimates the block time.
                            var duration = min > 0 && !IsImplausibleBlockTime(distNm, min)
                                ? TimeSpan.FromMinutes(min)
                                : EstimateBlockTime(distNm);

                            // StableHash does not depend on per-process string hashing, so the
                            // same carrier and city pair yield the same seed, callsign number and
                            // aircraft choice on every load.
                            int seed = StableHash($"{(string.IsNullOrWhiteSpace(airlineIcao) ? airlineIata : airlineIcao)}|{originCanonical}|{destinationCanonical}");
                            // The callsign suffix is a deterministic 100-4999 number derived
                            // from the airline and the city pair.
                            var callsign = CallsignService.Build(airlineIcao, airlineIata, null, 100 + seed % 4900);

                            // The Id joins origin, destination and the carrier's ICAO, falling
                            // back to IATA; DeduplicateRoutes and the departures index both rely
                            // on it.
                            var route = new Route
                            {
                                Id = $"{originCanonical}-{destinationCanonical}-{(string.IsNullOrWhiteSpace(airlineIcao) ? airlineIata : airlineIcao)}",
                                FlightNumber = callsign,
                                OperatorCode = string.IsNullOrWhiteSpace(airlineIcao) ? airlineIata : airlineIcao,
                                DepartureAirport = originCanonical,
                                ArrivalAirport = destinationCanonical,
                                DepartureCity = AirportDirectory.Instance.Get(originCanonical)?.City ?? string.Empty,
                                ArrivalCity = AirportDirectory.Instance.Get(destinationCanonical)?.City ?? string.Empty,
                                FlightDuration = duration,
                                Distance = distNm,
                                AircraftType = AirlineFleets.Pick(airlineIcao, airlineIata, distNm, (int)duration.TotalMinutes, seed, originCanonical, destinationCanonical),
                                OperatingDays = new List<DayOfWeek>
                                {
                                    DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
                                    DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
                                },
                            };

                            // The same Route instance goes into both maps, so a change made
                            // through one list shows in the other.
                            if (!string.IsNullOrWhiteSpace(airlineIcao)) _routesByAirlineIcao[airlineIcao].Add(route);
                            if (!string.IsNullOrWhiteSpace(airlineIata)) _routesByAirlineIata[airlineIata].Add(route);
                        }
                    }
                }
            }

            // Within each airline's list, only the first route per Id is kept, covering rows that
            // repeat a city pair and carrier.
            DeduplicateRoutes(_routesByAirlineIcao);
            DeduplicateRoutes(_routesByAirlineIata);
            _loaded = true;
        }

        private static void DeduplicateRoutes(Dictionary<string, List<Route>> routesByAirline)
        {
            // Keys are copied first so the loop does not enumerate the dictionary it is writing
            // to; the comparer ignores case, matching the case-insensitive dictionaries.
            foreach (var key in routesByAirline.Keys.ToArray())
            {
                routesByAirline[key] = routesByAirline[key]
                    .GroupBy(route => route.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();
            }
        }

        private static double SafeParseDouble(string s)
        {
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0.0;
        }

        private static bool IsAsciiLetter(char value)
        {
            // Accepts only ASCII A–Z and a–z, unlike char.IsLetter, which also accepts non-Latin
            // letters.
            return value is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
        }

        private static string NormalizeAirlineCode(string? value)
        {
            return (value ?? string.Empty)
                .Trim()
                .TrimEnd('*')
                .ToUpperInvariant();
        }

        /// <summary>
        /// char.IsLetterOrDigit is Unicode-aware, so the length check of four is the main
        /// structural rule here.
        /// </summary>
        private static bool IsCanonicalAirportIcao(string value)
        {
            return value.Length == 4 && value.All(char.IsLetterOrDigit);
        }

        /// <summary>
        /// The IATA side drops trailing asterisks but the ICAO side does not. The first ICAO seen
        /// for an IATA code is kept; a different ICAO for that code, for example AB with XAA and
        /// then AB with XBB, removes AB from the map and marks it ambiguous for the rest of the
        /// load. The ICAO-to-IATA direction keeps its first value regardless.
        /// </summary>
        private void RecordAirlineMapping(string airlineIcao, string airlineIata)
        {
            var icao = airlineIcao.Trim().ToUpperInvariant();
            var iata = airlineIata.Trim().TrimEnd('*').ToUpperInvariant();
            if (icao.Length == 0 || iata.Length == 0)
                return;

            if (!_ambiguousAirlineIata.Contains(iata))
            {
                if (_airlineIataToIcao.TryGetValue(iata, out var existingIcao) &&
                    !string.Equals(existingIcao, icao, StringComparison.OrdinalIgnoreCase))
                {
                    _airlineIataToIcao.Remove(iata);
                    _ambiguousAirlineIata.Add(iata);
                }
                else
                {
                    _airlineIataToIcao[iata] = icao;
                }
            }
            if (!_airlineIcaoToIata.ContainsKey(icao))
                _airlineIcaoToIata[icao] = iata;
        }

        // -----------------------------------------------------------------
        // Distance / duration / aircraft helpers
        // -----------------------------------------------------------------

        /// <summary>Great-circle distance in nautical miles between two airport coords</summary>
        public static int GreatCircleNm(string codeA, string codeB)
        {
            var a = Airport.GetByIcao(codeA);
            var b = Airport.GetByIcao(codeB);
            // Returns 0 when either code is unknown or either airport sits at coordinates (0, 0).
            if (a == null || b == null) return 0;
            if ((a.Latitude == 0 && a.Longitude == 0) || (b.Latitude == 0 && b.Longitude == 0)) return 0;
            return (int)Math.Round(HaversineNm(a.Latitude, a.Longitude, b.Latitude, b.Longitude));
        }

        /// <summary>Estimate flight block time from distance using a cruise-speed proxy</summary>
        public static TimeSpan EstimateBlockTime(int distanceNm)
        {
            // 35 min ground time plus the distance flown at 460 kt,
            // clamped to 40..2000 minutes.
            const double groundMin = 35.0;
            const double kt = 460.0;
            // Distances under 10 nm count as 10. For 1000 nm, 35 + 1000 / 460 × 60 ≈ 165.4, which
            // rounds to 165 minutes; 0 nm gives about 36.3, which is clamped up to 40.
            double h = groundMin + (Math.Max(10, distanceNm) / kt) * 60.0;
            return TimeSpan.FromMinutes(Math.Max(40, Math.Min(MaximumCareerRouteBlockMinutes, Math.Round(h))));
        }

        public static bool IsImplausibleBlockTime(int distanceNm, double minutes)
        {
            // Anything above 2000 minutes is rejected; a non-positive distance or time is not
            // flagged here, since the loader never calls this with non-positive minutes.
            if (minutes > MaximumCareerRouteBlockMinutes) return true;
            if (distanceNm <= 0 || minutes <= 0) return false;
            // For 1000 nm, this floor is max(40, 35 + 42.9) ≈ 77.9 minutes, and the estimate is
            // 165.
            double minimum = Math.Max(40, MinimumCareerRouteGroundMinutes + distanceNm / ServerCareerRouteMaximumSpeedKnots * 60.0);
            double estimated = EstimateBlockTime(distanceNm).TotalMinutes;
            // For 1000 nm the five bounds are 690, 92.3, 77.9, 330 and 115.5 minutes, so only
            // about 116 to 330 minutes passes. The tightest limits usually come from the two
            // multiples of the estimate.
            return minutes > distanceNm / 100.0 * 60.0 + 90.0 ||
                minutes < distanceNm / 650.0 * 60.0 ||
                minutes < minimum ||
                minutes > estimated * 2.0 ||
                minutes < estimated * 0.7;
        }

        /// <summary>FNV-1a 32-bit hash, masked to a non-negative int. Stable & well-distributed.</summary>
        public static int StableHash(string s)
        {
            unchecked
            {
                // These are the standard 32-bit FNV offset basis and prime, and unchecked lets the
                // multiply wrap. Each UTF-16 char is XORed in as a whole, not split into bytes.
                uint hash = 2166136261;
                foreach (var c in s)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                // Clearing the top bit gives 0 to int.MaxValue, so callers can take a modulo
                // without getting a negative result.
                return (int)(hash & 0x7FFFFFFF);
            }
        }

        /// <summary>Pick a representative airframe by distance band. Variety keys on the seed.</summary>
        public static string PickAircraftForDistance(int distanceNm, int seed)
        {
            // Distance bands use nm; zero or negative distances fall into the first band.
            string[] choices = distanceNm switch
            {
                < 350 => new[] { "ATR 72-600", "DHC-8-400", "Embraer E175" },
                < 1200 => new[] { "Airbus A320", "Boeing 737-800", "Embraer E190", "Airbus A220-300" },
                < 3000 => new[] { "Boeing 737 MAX 8", "Airbus A321neo", "Boeing 757-200" },
                < 4500 => new[] { "Boeing 787-9", "Airbus A330-300", "Boeing 767-300ER" },
                _ => new[] { "Boeing 777-300ER", "Airbus A350-900", "Boeing 787-10" },
            };
            // seed must be non-negative, as StableHash guarantees, otherwise the index would be
            // negative.
            return choices[seed % choices.Length];
        }

        // Great-circle distance in nautical miles
        private static double HaversineNm(double lat1, double lon1, double lat2, double lon2)
        {
            // Mean Earth radius in nautical miles; this is the haversine formula, with Atan2
            // keeping the result stable for very close and nearly antipodal points.
            const double earthRadiusNm = 3440.065;
            double dLat = (lat2 - lat1) * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                     + Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0)
                     * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return earthRadiusNm * c;
        }

        /// <summary>
        /// A slim copy of a catalog airport's codes and coordinates, shared between the IATA and
        /// ICAO indexes.
        /// </summary>
        private sealed class AirportIndex
        {
            public string Iata { get; set; } = string.Empty;
            public string Icao { get; set; } = string.Empty;
            public double Latitude { get; set; }
            public double Longitude { get; set; }
        }
    }
}
