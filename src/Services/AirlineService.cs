/*
 * Loads the airline catalog once per process from a read-only SQLite table into a static cache,
 * and falls back to the built-in list when the database is absent, empty or unreadable. Each
 * public query takes that cached list, expands divisions and appends historic archive airlines. It
 * then fills in ICAO codes and fleet data, and attaches routes in the `WithRoutes` variants. A
 * file watcher on the version file drops the airline, route and fleet caches when that file is
 * written, and then raises `CatalogChanged`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Melsavio.Models;

namespace Melsavio
{
    /// <summary>
    /// Service class for managing airline data and operations
    /// </summary>
    public class AirlineService : Melsavio.Services.IAirlineService
    {
        /// <summary>
        /// Static and lazy, so one routes service is shared by every instance and is only created
        /// on first use.
        /// </summary>
        private static readonly Lazy<Melsavio.Services.AirlineRoutesService> _airlineRoutesService =
            new(() => new Melsavio.Services.AirlineRoutesService());
        /// <summary>
        /// Shared by all instances and guarded by `_cacheLock`. Null means the next read goes back
        /// to the database.
        /// </summary>
        private static List<Airline>? _cachedAirlines;
        private static readonly object _cacheLock = new();
        private static readonly string _signalPath =
            Path.Combine(Melsavio.Services.AppPaths.Root, "airlines.version");
        private readonly FileSystemWatcher? _signalWatcher;
        /// <summary>
        /// Last-write ticks of the version file seen by the watcher, used to ignore repeated events
        /// for the same write.
        /// </summary>
        private long _lastSignalTicks;

        /// <summary>
        /// Raised (from whatever thread invalidated the cache) after the catalog caches were dropped.
        /// Subscribers marshal to their own UI thread.
        /// </summary>
        public event EventHandler? CatalogChanged;

        /// <summary>
        /// The directory is created first so the watcher can attach even before the version file
        /// exists. If any step throws, `_signalWatcher` stays null and the catalog still loads, but
        /// it is never dropped automatically.
        /// </summary>
        public AirlineService()
        {
            try
            {
                string dir = Path.GetDirectoryName(_signalPath)!;
                Directory.CreateDirectory(dir);
                _signalWatcher = new FileSystemWatcher(dir, "airlines.version")
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
                    EnableRaisingEvents = true
                };
                _signalWatcher.Changed += OnSignalChanged;
                _signalWatcher.Created += OnSignalChanged;
            }
            catch { /* no watcher → no cross-process refresh */ }
        }

        private void OnSignalChanged(object? sender, FileSystemEventArgs e)
        {
            try
            {
                // A single write can raise several Changed events that all carry the same
                // timestamp; only the first one invalidates. If reading the timestamp fails, the
                // catch falls through and the caches are still invalidated.
                long ticks = File.GetLastWriteTimeUtc(_signalPath).Ticks;
                if (ticks == _lastSignalTicks) return;   // duplicate notification for the same write
                _lastSignalTicks = ticks;
            }
            catch { }
            InvalidateCache();
        }

        /// <summary>
        /// Drop EVERY catalog cache — airlines + routes + remote fleets — so the next read
        /// sees freshly published data, then raise <see cref="CatalogChanged"/>.
        /// </summary>
        public void InvalidateCache()
        {
            // Each external invalidation has its own try block, so a failure in routes or fleets
            // does not stop the remaining steps or the event.
            lock (_cacheLock) _cachedAirlines = null;
            try { Melsavio.Services.DbRouteSource.Instance.Invalidate(); } catch { }   // routes → fresh
            try { Melsavio.Services.AirlineFleets.Invalidate(); } catch { }            // remote rosters → re-probe
            try { CatalogChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }

           private static List<Airline> LoadAirlinesFromDatabase()
        {
            // The whole load runs inside the lock, so concurrent first reads wait while only one
            // of them queries the database.
            lock (_cacheLock)
            {
                if (_cachedAirlines != null)
                    return _cachedAirlines;

                var airlines = new List<Airline>();

                try
                {
                    var dbPath = Melsavio.Services.DbRouteSource.ResolveDbPath();
                    // With no database file, the built-in list is cached and stays cached until
                    // `InvalidateCache` runs.
                    if (!File.Exists(dbPath))
                    {
                        _cachedAirlines = Airline.GetAllAirlines();
                        return _cachedAirlines;
                    }

                    using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
                    conn.Open();

                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"SELECT icao, iata, name, country_code, star_rating, base_hourly_rate, hub_airports, description FROM airlines ORDER BY name";

                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var icao = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                        var iata = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                        var name = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                        var countryCode = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                        // Stars are clamped to the range 1 to 5: a stored 7 becomes 5, 0 becomes 1
                        // and NULL becomes 1. The switch below therefore only ever sees 1 to 5.
                        var starRatingInt = reader.IsDBNull(4) ? 1 : Math.Min(5, Math.Max(1, reader.GetInt32(4)));
                        // A NULL rate becomes 25.0; the value is converted to decimal when the
                        // airline is built.
                        var baseHourlyRate = reader.IsDBNull(5) ? 25.0 : reader.GetDouble(5);
                        var hubAirportsStr = reader.IsDBNull(6) ? string.Empty : reader.GetString(6);
                        var description = reader.IsDBNull(7) ? string.Empty : reader.GetString(7);

                        // The list is split on commas, trimmed and stripped of empty entries. For
                        // example, " LHR, ,JFK" yields ["LHR", "JFK"].
                        var hubs = string.IsNullOrWhiteSpace(hubAirportsStr)
                            ? new List<string>()
                            : hubAirportsStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

                        var starRating = starRatingInt switch
                        {
                            1 => AirlineStarRating.OneStar,
                            2 => AirlineStarRating.TwoStar,
                            3 => AirlineStarRating.ThreeStar,
                            4 => AirlineStarRating.FourStar,
                            5 => AirlineStarRating.FiveStar,
                            _ => AirlineStarRating.OneStar
                        };

                        var countryFlag = GetCountryFlag(countryCode);

                        // `Id` is the IATA code. An empty ICAO here may be filled in later by
                        // `EnrichAirlineCodes`.
                        airlines.Add(new Airline
                        {
                            Id = iata,
                            IcaoCode = icao,
                            Name = name,
                            CountryCode = countryCode,
                            CountryFlag = countryFlag,
                            StarRating = starRating,
                            BaseHourlyRate = (decimal)baseHourlyRate,
                            HubAirports = hubs,
                            Description = description
                        });
                    }

                    // An empty table is treated like a missing database and yields the built-in
                    // list.
                    if (airlines.Count == 0)
                    {
                        _cachedAirlines = Airline.GetAllAirlines();
                        return _cachedAirlines;
                    }

                    _cachedAirlines = airlines;
                    return _cachedAirlines;
                }
                catch
                {
                    // Any failure, such as opening, querying or an unexpected column type, caches
                    // the built-in list until the next invalidation.
                    _cachedAirlines = Airline.GetAllAirlines();
                    return _cachedAirlines;
                }
            }
        }

        /// <summary>
        /// Only two-character codes produce a result. For "gb", the code is uppercased and each
        /// letter shifted by the fixed constant into one code point, giving two code points; any
        /// other length gives an empty string.
        /// </summary>
        private static string GetCountryFlag(string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode) || countryCode.Length != 2)
                return string.Empty;

            return string.Concat(countryCode.ToUpperInvariant().Select(c =>
                char.ConvertFromUtf32(c + 127397)));
        }

        // ====================================
        // IAirlineService Implementation
        // (These methods are required by the service interface)
        // ====================================

        public Task<List<Airline>> GetAllAirlinesAsync()
        {
            // `EnrichAirlineCodes` mutates the `Airline` objects in the returned list in place.
            var airlines = WithHistoricArchiveAirlines(LoadAirlinesFromDatabase());
            foreach (var airline in airlines)
                EnrichAirlineCodes(airline);
            return Task.FromResult(airlines);
        }

        public Task<Airline?> GetAirlineByIdAsync(string id)
        {
            var airline = ResolveAirlineIdentity(
                WithHistoricArchiveAirlines(LoadAirlinesFromDatabase()), id);
            if (airline != null)
                EnrichAirlineCodes(airline);
            return Task.FromResult(airline);
        }

        /// <summary>
        /// An exact stable-key match, ignoring case, wins first. Otherwise an airline is returned
        /// only if it is the sole `MatchesId` hit; `Take(2)` is enough to detect ambiguity, and two
        /// hits return null.
        /// </summary>
        internal static Airline? ResolveAirlineIdentity(
            IReadOnlyList<Airline> airlines,
            string? id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;

            var key = id.Trim();
            var exact = airlines.FirstOrDefault(a =>
                string.Equals(a.StableKey, key, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
                return exact;

            var matches = airlines.Where(a => a.MatchesId(key)).Take(2).ToList();
            return matches.Count == 1 ? matches[0] : null;
        }

        public Task<List<Airline>> GetAirlinesByStarRatingAsync(AirlineStarRating starRating)
        {
            // Archive airlines are excluded before the star-rating filter is applied.
            var airlines = WithHistoricArchiveAirlines(LoadAirlinesFromDatabase())
                .Where(a => !a.IsHistoricArchive && a.StarRating == starRating).ToList();
            foreach (var airline in airlines)
                EnrichAirlineCodes(airline);
            return Task.FromResult(airlines);
        }

        /// <summary>
        /// Nothing is stored; the given airline is returned unchanged, and the update below always
        /// reports true.
        /// </summary>
        public Task<Airline> CreateAirlineAsync(Airline airline) => Task.FromResult(airline);

        public Task<bool> UpdateAirlineAsync(Airline airline) => Task.FromResult(true);

        public Task<List<Airline>> GetAirlinesForPilotLevelAsync(PilotLevel pilotLevel) =>
            Task.FromResult(WithHistoricArchiveAirlines(LoadAirlinesFromDatabase())
                .Where(a => !a.IsHistoricArchive).ToList());

        public Task<List<Airline>> GetAllAirlinesWithRoutesAsync()
        {
            var airlines = WithHistoricArchiveAirlines(LoadAirlinesFromDatabase());
            // Codes and fleets are filled in for each airline before routes are populated for any
            // of them.
            foreach (var airline in airlines) EnrichAirlineCodes(airline);
            foreach (var airline in airlines)
                _airlineRoutesService.Value.PopulateAirlineRoutes(airline);
            return Task.FromResult(airlines);
        }

        public Task<Airline?> GetAirlineWithRoutesAsync(string id)
        {
            var airline = ResolveAirlineIdentity(
                WithHistoricArchiveAirlines(LoadAirlinesFromDatabase()), id);
            if (airline != null) EnrichAirlineCodes(airline);
            if (airline != null)
                _airlineRoutesService.Value.PopulateAirlineRoutes(airline);
            return Task.FromResult(airline);
        }

        public Task<List<Airline>> GetAirlinesByStarRatingWithRoutesAsync(AirlineStarRating starRating)
        {
            var airlines = WithHistoricArchiveAirlines(LoadAirlinesFromDatabase())
                .Where(a => !a.IsHistoricArchive && a.StarRating == starRating).ToList();
            foreach (var airline in airlines) EnrichAirlineCodes(airline);
            foreach (var airline in airlines)
                _airlineRoutesService.Value.PopulateAirlineRoutes(airline);
            return Task.FromResult(airlines);
        }

        public async Task<List<Route>> GetAirlineRoutesAsync(string airlineId)
        {
            var airline = await GetAirlineWithRoutesAsync(airlineId);
            // An unknown or ambiguous id yields an empty list rather than null.
            return airline?.Routes ?? new List<Route>();
        }

        public async Task<double> CalculateAcceptanceProbabilityAsync(string airlineId, PilotLevel pilotLevel)
        {
            var airline = await GetAirlineByIdAsync(airlineId);
            // An unresolved airline yields a probability of 0.
            return airline?.GetAcceptanceProbability(pilotLevel) ?? 0;
        }

        public async Task<bool> ProcessJobApplicationAsync(string userId, string airlineId)
        {
            var airline = await GetAirlineByIdAsync(airlineId);
            if (airline == null)
                return false;

            // Simple application logic - higher star ratings are less likely to accept
            var random = new Random();
            // `NextDouble` returns a value in [0, 1), so OneStar (1.0) always accepts, and
            // ThreeStar accepts when the draw is at most 0.6, about 60% of the time.
            var baseChance = airline.StarRating switch
            {
                AirlineStarRating.OneStar => 1.0,
                AirlineStarRating.TwoStar => 0.8,
                AirlineStarRating.ThreeStar => 0.6,
                AirlineStarRating.FourStar => 0.4,
                AirlineStarRating.FiveStar => 0.2,
                _ => 0.5
            };

            return random.NextDouble() <= baseChance;
        }

        public Task InitializeAirlineDataAsync() => Task.CompletedTask;

        /// <summary>
        /// Ids from the expanded list seed the set, so an archive airline whose id matches one
        /// already there, ignoring case, is skipped. `seen.Add` also drops repeated ids among the
        /// archive entries themselves.
        /// </summary>
        private static List<Airline> WithHistoricArchiveAirlines(
            IEnumerable<Airline> source)
        {
            // Expand divisions first, then append archive airlines whose id is not already present.
            var all = Melsavio.Services.AirlineDivisionCatalog.Current.Expand(source);
            var seen = new HashSet<string>(all.Select(a => a.Id),
                StringComparer.OrdinalIgnoreCase);
            foreach (var archive in Airline.GetHistoricArchiveAirlines())
            {
                if (seen.Add(archive.Id)) all.Add(archive);
            }
            return all;
        }

        /// <summary>
        /// Fills in a missing ICAO code from the route data and attaches the airline's fleet
        /// composition and total aircraft count.
        /// </summary>
        private static void EnrichAirlineCodes(Airline airline)
        {
            // The whole method is best-effort: if the fleet lookup throws, a newly filled ICAO
            // code remains while the fleet fields keep their previous values.
            try
            {
                if (airline == null) return;
                // Only a blank ICAO code is looked up from route data; an existing code is never
                // overwritten.
                if (string.IsNullOrWhiteSpace(airline.IcaoCode))
                {
                    var icao = Melsavio.Services.RouteDataLoader.Instance
                        .ResolveAirlineIcao(airline.Id);
                    if (!string.IsNullOrWhiteSpace(icao))
                        airline.IcaoCode = icao;
                }
                // The fleet is looked up by both stable key and id. Negative counts are treated as
                // 0, so counts of 3, -1 and 2 total 5.
                airline.FleetComposition = Melsavio.Services.AirlineFleets.GetFleet(
                    airline.StableKey, airline.Id).ToList();
                airline.TotalAircraftCount = airline.FleetComposition.Sum(aircraft =>
                    Math.Max(0, aircraft.Count));
            }
            catch { /* enrichment is best-effort; the raw row stays usable */ }
        }
    }
}
