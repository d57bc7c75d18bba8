/*
 * Loads airline routes from a SQLite routes database into in-memory indexes, and decides which
 * database file to read. The path comes from a pointer file in the Admin directory, then a local
 * admin copy, then the bundled file, in that order of preference; pointer writes go through a temp
 * file that is moved into place. EnsureLoaded reads the chosen file once, under _gate, into fresh
 * dictionaries that replace the cached ones, and Invalidate makes the next query reload. LoadFrom
 * keeps the best-scoring row per airline, origin, destination and archive pack, votes an IATA code
 * per airline, and builds Route objects indexed by ICAO and by IATA; a departures-by-origin index
 * is built lazily on first use.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Melsavio.Models;
using Microsoft.Data.Sqlite;

namespace Melsavio.Services;

public sealed class DbRouteSource
{
    /// <summary>
    /// Lazy with a factory defaults to thread-safe creation, so concurrent first callers share one
    /// instance.
    /// </summary>
    private static readonly Lazy<DbRouteSource> _instance = new(() => new DbRouteSource());
    public static DbRouteSource Instance => _instance.Value;

    /// <summary>
    /// Guards loading, invalidation and the lazy departures index; readers that skip the lock see
    /// whole dictionaries, because each one is built in a local and then swapped in.
    /// </summary>
    private readonly object _gate = new();
    private Dictionary<string, List<Route>> _byIcao = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, List<Route>> _byIata = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _icaoToIata = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _airportTimeZones = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null until GetDeparturesFrom first builds it; reset by both Invalidate and EnsureLoaded so
    /// it never outlives the routes it was derived from.
    /// </summary>
    private Dictionary<string, List<Route>>? _departuresByOrigin;
    private bool _loaded;
    /// <summary>
    /// The pointer file sits in the Admin directory and holds a database path, written relative to
    /// that directory by SetActiveUpdateDb.
    /// </summary>
    public const string ActiveRouteDbPointerFileName = "active-routes-db.txt";

    private DbRouteSource()
    {
    }

    public static string AdminDbDirectory => Path.Combine(AppPaths.Root, "Admin");

    public static string ResolveDbPath()
    {
        return ResolveDbPathForRoot(
            AdminDbDirectory,
            Path.Combine(AppContext.BaseDirectory, "routes.db"),
            RouteCatalogOverridePolicy.AllowRuntimeOverrides,
            RouteCatalogOverridePolicy.AllowLocalAdminOverrides);
    }

    /// <summary>
    /// Order of preference: the pointer target, unless the admin copy was written after the
    /// pointer; then the admin copy if local overrides are allowed and it exists; otherwise the
    /// bundled path. When active updates are off, both admin files are ignored.
    /// </summary>
    internal static string ResolveDbPathForRoot(
        string adminDir,
        string bundledPath,
        bool allowActiveRouteUpdate,
        bool allowLocalAdminOverride = true)
    {
        if (!allowActiveRouteUpdate)
            return bundledPath;

        var adminCopy = Path.Combine(adminDir, "routes.db");
        var active = ResolveActiveUpdateDb(adminDir, adminCopy, allowLocalAdminOverride);
        if (!string.IsNullOrWhiteSpace(active))
            return active;
        if (allowLocalAdminOverride && File.Exists(adminCopy))
            return adminCopy;
        return bundledPath;
    }

    /// <summary>
    /// Throws before writing if the target resolves outside the Admin directory, so the pointer can
    /// only ever name a file under it.
    /// </summary>
    public static void SetActiveUpdateDb(string dbPath)
    {
        var dir = AdminDbDirectory;
        Directory.CreateDirectory(dir);
        var full = Path.GetFullPath(dbPath);
        if (!IsUnderDirectory(full, dir))
            throw new InvalidOperationException("Route update database must be stored under the Melsavio Admin data directory.");
        // Storing the path relative to the Admin directory keeps it valid if that directory's
        // absolute location changes.
        WritePointerAtomically(Path.GetRelativePath(dir, full));
    }

    /// <summary>
    /// ResolvedDbPath is the full path ResolveDbPath gave at capture time;
    /// RestoreActiveUpdateDbPointer checks its own result against it.
    /// </summary>
    internal sealed record ActiveRouteDbPointerSnapshot(string? RawPointer, DateTime? LastWriteUtc, string ResolvedDbPath);

    internal static ActiveRouteDbPointerSnapshot CaptureActiveUpdateDbPointer()
    {
        var pointerPath = Path.Combine(AdminDbDirectory, ActiveRouteDbPointerFileName);
        var exists = File.Exists(pointerPath);
        var raw = exists ? File.ReadAllText(pointerPath) : null;
        var lastWrite = exists ? File.GetLastWriteTimeUtc(pointerPath) : (DateTime?)null;
        return new ActiveRouteDbPointerSnapshot(raw, lastWrite, Path.GetFullPath(ResolveDbPath()));
    }

    internal static void RestoreActiveUpdateDbPointer(ActiveRouteDbPointerSnapshot snapshot)
    {
        var pointerPath = Path.Combine(AdminDbDirectory, ActiveRouteDbPointerFileName);
        // A null RawPointer means no pointer file existed at capture, so restoring means deleting
        // any pointer written since.
        if (snapshot.RawPointer is null)
        {
            if (File.Exists(pointerPath))
                File.Delete(pointerPath);
        }
        else
        {
            WritePointerAtomically(snapshot.RawPointer);
            // The timestamp is restored too, because ResolveActiveUpdateDb compares the admin
            // copy's write time with the pointer's; a fresh timestamp could flip which database
            // wins.
            if (snapshot.LastWriteUtc is { } lastWrite)
                File.SetLastWriteTimeUtc(pointerPath, lastWrite);
        }

        // Restoration is checked by resolving again; if the result differs from the captured path,
        // the pointer files are left as rewritten and the caller gets an IOException.
        var restored = Path.GetFullPath(ResolveDbPath());
        if (!string.IsNullOrWhiteSpace(snapshot.ResolvedDbPath) &&
            !string.Equals(restored, Path.GetFullPath(snapshot.ResolvedDbPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("The previous active route database could not be restored exactly.");
        }
    }

    private static void WritePointerAtomically(string value)
    {
        var dir = AdminDbDirectory;
        Directory.CreateDirectory(dir);
        var pointerPath = Path.Combine(dir, ActiveRouteDbPointerFileName);
        // A random suffix keeps concurrent writers from colliding, and CreateNew fails instead of
        // reusing a stale temp file.
        var tempPath = pointerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(value);
                writer.Flush();
                // Flush(true) asks the OS to push the data to disk before the rename, so the
                // pointer never names a half-written file after a crash.
                stream.Flush(true);
            }
            // The overwriting move replaces the pointer in one step; readers see either the old
            // text or the new text, never a partial one.
            File.Move(tempPath, pointerPath, true);
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
    }

    private static string? ResolveActiveUpdateDb(string adminDir, string adminCopy, bool allowLocalAdminOverride)
    {
        try
        {
            var pointerPath = Path.Combine(adminDir, ActiveRouteDbPointerFileName);
            if (!TryResolveActiveUpdateTarget(adminDir, out var active))
            {
                return null;
            }
            // An admin copy written after the pointer takes precedence: returning null sends
            // ResolveDbPathForRoot on to the admin copy.
            if (allowLocalAdminOverride && File.Exists(adminCopy) &&
                File.GetLastWriteTimeUtc(adminCopy) > File.GetLastWriteTimeUtc(pointerPath))
            {
                return null;
            }

            return active;
        }
        catch
        {
            // Any I/O or path error counts as having no active update, so resolution falls back
            // and does not throw.
            return null;
        }
    }

    /// <summary>
    /// On false, targetPath is the empty string; callers must check the return value.
    /// </summary>
    internal static bool TryResolveActiveUpdateTarget(string adminDir, out string targetPath)
    {
        targetPath = string.Empty;
        try
        {
            var pointerPath = Path.Combine(adminDir, ActiveRouteDbPointerFileName);
            if (!File.Exists(pointerPath))
            {
                return false;
            }

            var raw = File.ReadAllText(pointerPath).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            // Relative text is resolved against adminDir; rooted text is accepted as written but
            // must still pass the containment check, so "..\\other.db" or a path outside adminDir
            // is rejected.
            var candidate = Path.IsPathRooted(raw)
                ? Path.GetFullPath(raw)
                : Path.GetFullPath(Path.Combine(adminDir, raw));
            // A pointer naming a missing file is treated as no pointer at all.
            if (!IsUnderDirectory(candidate, adminDir) || !File.Exists(candidate))
            {
                return false;
            }

            targetPath = candidate;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True only when targetPath is the pointer's target and the current resolution either picks
    /// that file or picks the admin copy because it is newer than the pointer. Unlike
    /// TryResolveActiveUpdateTarget, this does not check containment or that the target file
    /// exists.
    /// </summary>
    internal static bool IsActiveUpdateTargetOrAdminOverride(string targetPath)
    {
        try
        {
            var adminDir = AdminDbDirectory;
            var pointerPath = Path.Combine(adminDir, ActiveRouteDbPointerFileName);
            if (!File.Exists(pointerPath))
            {
                return false;
            }

            var raw = File.ReadAllText(pointerPath).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            var active = Path.IsPathRooted(raw)
                ? Path.GetFullPath(raw)
                : Path.GetFullPath(Path.Combine(adminDir, raw));
            // Comparison ignores case, matching the rest of the path handling in this class.
            if (!string.Equals(active, Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var resolved = Path.GetFullPath(ResolveDbPath());
            if (string.Equals(resolved, active, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var adminCopy = Path.Combine(adminDir, "routes.db");
            return string.Equals(resolved, Path.GetFullPath(adminCopy), StringComparison.OrdinalIgnoreCase)
                   && File.Exists(adminCopy)
                   && File.GetLastWriteTimeUtc(adminCopy) > File.GetLastWriteTimeUtc(pointerPath);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsUnderDirectory(string path, string directory)
    {
        // Trailing separators are trimmed so the separator appended below is never doubled.
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var candidate = Path.GetFullPath(path);
        // Requiring a separator after the root stops a sibling such as "/data/Admin2/x.db" from
        // counting as under "/data/Admin"; the directory itself also counts.
        return candidate.Equals(root, StringComparison.OrdinalIgnoreCase)
               || candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               || candidate.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ICAO keys are tried before IATA keys. The cached list itself is returned, whereas
    /// GetDeparturesFrom returns a copy.
    /// </summary>
    public List<Route> GetRoutesForAirline(string airlineKey)
    {
        EnsureLoaded();
        if (string.IsNullOrWhiteSpace(airlineKey))
            return new List<Route>();
        if (_byIcao.TryGetValue(airlineKey, out var byIcao))
            return byIcao;
        // The IATA index leaves out codes that LoadFrom found shared or ambiguous, so such codes
        // find nothing here.
        return _byIata.TryGetValue(airlineKey, out var byIata) ? byIata : new List<Route>();
    }

    public List<Route> GetDeparturesFrom(string originCode)
    {
        EnsureLoaded();
        if (string.IsNullOrWhiteSpace(originCode))
            return new List<Route>();

        lock (_gate)
        {
            if (_departuresByOrigin == null)
            {
                var departures = new Dictionary<string, List<Route>>(StringComparer.OrdinalIgnoreCase);
                var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The index is derived from _byIcao only, since every route also appears there;
                // _byIata holds a subset of the same objects.
                foreach (var airlineRoutes in _byIcao.Values)
                {
                    foreach (var route in airlineRoutes)
                    {
                        // Route Ids are origin-dest-ICAO, so rows that differ only by archive pack
                        // share an Id, and only the first seen is indexed here.
                        if (!seenIds.Add(route.Id))
                            continue;
                        if (!departures.TryGetValue(route.DepartureAirport, out var list))
                            departures[route.DepartureAirport] = list = new List<Route>();
                        list.Add(route);
                    }
                }
                _departuresByOrigin = departures;
            }
            return _departuresByOrigin.TryGetValue(originCode, out var routes)
                ? new List<Route>(routes)
                : new List<Route>();
        }
    }

    public string ResolveIata(string airlineIcao)
    {
        EnsureLoaded();
        // A null code is looked up as an empty key; any miss yields an empty string rather than
        // null.
        return _icaoToIata.TryGetValue(airlineIcao ?? string.Empty, out var iata) ? iata : string.Empty;
    }

    /// <summary>The time zone routes.db gives an airport (ICAO), or null where it gives none.</summary>
    public TimeZoneInfo? GetAirportTimeZone(string airportIcao)
    {
        EnsureLoaded();
        // A stored zone id that TryFindTimeZone cannot resolve also gives null.
        return _airportTimeZones.TryGetValue(airportIcao ?? string.Empty, out var id)
               && RouteScheduleTime.TryFindTimeZone(id, out var zone) ? zone : null;
    }

    public void Invalidate()
    {
        lock (_gate)
        {
            // Only the flag is cleared; the old dictionaries keep serving any reader that skips
            // EnsureLoaded until the next reload replaces them.
            _loaded = false;
            _departuresByOrigin = null;
        }
    }

    private void EnsureLoaded()
    {
        // Double-checked: the unlocked read skips the lock once loaded, and the second check
        // inside stops two waiting threads from loading twice.
        if (_loaded)
            return;
        lock (_gate)
        {
            if (_loaded)
                return;
            var byIcao = new Dictionary<string, List<Route>>(StringComparer.OrdinalIgnoreCase);
            var byIata = new Dictionary<string, List<Route>>(StringComparer.OrdinalIgnoreCase);
            var icaoToIata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var airportTimeZones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The path is resolved again on each load, so a pointer change takes effect after
                // Invalidate.
                var dbPath = ResolveDbPath();
                if (File.Exists(dbPath))
                {
                    LoadFrom(dbPath, byIcao, byIata, icaoToIata);
                    LoadAirportTimeZones(dbPath, airportTimeZones);
                }
            }
            catch
            {
                // Fail clean: no/unreadable/corrupt/locked DB => no routes.
            }
            // These run even after an exception, so whatever the locals held by then (nothing, or
            // routes without time zones) becomes the cache. _loaded is still set, so there is no
            // retry until Invalidate.
            _byIcao = byIcao;
            _byIata = byIata;
            _icaoToIata = icaoToIata;
            _airportTimeZones = airportTimeZones;
            _departuresByOrigin = null;
            _loaded = true;
        }
    }

    private static void LoadAirportTimeZones(string dbPath, Dictionary<string, string> airportTimeZones)
    {
        using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT icao, timezone FROM airports WHERE timezone IS NOT NULL";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            airportTimeZones[reader.GetString(0).Trim()] = reader.GetString(1);
    }

    private static void LoadFrom(
        string dbPath,
        Dictionary<string, List<Route>> byIcao,
        Dictionary<string, List<Route>> byIata,
        Dictionary<string, string> icaoToIata)
    {
        // Keyed by "airline|origin|dest|archivePack"; the value is the best-scoring row for that
        // key, with its service, mission and pack grouped in the nested tuple read below as Item8.
        var bestByShape = new Dictionary<string, (string Icao, string Origin, string Dest, int BlockMin, string FlightIata, string FlightIcao, int Weekly, (string ServiceType, string MissionType, string ArchivePackId))>(StringComparer.OrdinalIgnoreCase);
        var iataVotes = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        using (var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly"))
        {
            conn.Open();
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var col = conn.CreateCommand())
            {
                // table_info returns one row per column, with the name at index 1; missing
                // optional columns are selected as NULL so older schemas still load.
                col.CommandText = "PRAGMA table_info(routes)";
                using var cr = col.ExecuteReader();
                while (cr.Read())
                    columns.Add(cr.GetString(1));
            }

            var serviceSelect = columns.Contains("service_type") ? "r.service_type" : "NULL";
            var missionSelect = columns.Contains("mission_type") ? "r.mission_type" : "NULL";
            var sourceSelect = columns.Contains("source") ? "r.source" : "NULL";
            var archiveSelect = columns.Contains("archive_pack_id") ? "r.archive_pack_id" : "NULL";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $@"
SELECT r.airline_icao, r.origin, r.dest, r.block_time_min, r.flight_iata, r.flight_icao, r.weekly_freq, o.iata, d.iata, {serviceSelect}, {missionSelect}, {sourceSelect}, {archiveSelect}
FROM routes r
LEFT JOIN airports o ON o.icao = r.origin
LEFT JOIN airports d ON d.icao = r.dest";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var icao = reader.IsDBNull(0) ? "" : CanonicalCareerAirlineIcao(reader.GetString(0));
                var origin = (reader.IsDBNull(1) ? "" : reader.GetString(1).Trim());
                var destination = (reader.IsDBNull(2) ? "" : reader.GetString(2).Trim());
                origin = RouteIngestionPolicy.CanonicalizeAirportIcao(
                    origin, reader.IsDBNull(7) ? null : reader.GetString(7));
                destination = RouteIngestionPolicy.CanonicalizeAirportIcao(
                    destination, reader.IsDBNull(8) ? null : reader.GetString(8));
                // Rows missing an airline or endpoint, and self-routes, are dropped after
                // canonicalisation, so two codes that canonicalise to the same airport also count
                // as a self-route.
                if (icao.Length == 0 || origin.Length == 0 || destination.Length == 0 ||
                    string.Equals(origin, destination, StringComparison.OrdinalIgnoreCase))
                    continue;
                var blockMin = reader.IsDBNull(3) ? 0 : (int)reader.GetInt64(3);
                var flightIata = reader.IsDBNull(4) ? "" : reader.GetString(4).Trim();
                var flightIcao = reader.IsDBNull(5) ? "" : reader.GetString(5).Trim();
                if (icao == "KMM" && flightIcao.StartsWith("AMC", StringComparison.OrdinalIgnoreCase))
                    flightIcao = "KMM" + flightIcao[3..];
                flightIcao = RouteOperatorAliases.Canonicalize(
                    icao,
                    origin,
                    destination,
                    reader.IsDBNull(11) ? string.Empty : reader.GetString(11),
                    flightIcao);
                var weeklyFreq = reader.IsDBNull(6) ? 0 : (int)reader.GetInt64(6);
                // Rows whose flight ICAO names another operator are skipped entirely rather than
                // reassigned.
                if (HasMismatchedStoredOperator(icao, flightIcao))
                    continue;
                var archivePackId = reader.IsDBNull(12) ? null! : reader.GetString(12);
                var key = $"{icao}|{origin}|{destination}|{archivePackId}";
                // Ties keep the row read first, since only a strictly higher score replaces it.
                if (!bestByShape.TryGetValue(key, out var existing) ||
                    Score(flightIata, flightIcao, blockMin) > Score(existing.FlightIata, existing.FlightIcao, existing.BlockMin))
                    bestByShape[key] = (icao, origin, destination, blockMin, flightIata, flightIcao, weeklyFreq,
                        (reader.IsDBNull(9) ? null! : reader.GetString(9), reader.IsDBNull(10) ? null! : reader.GetString(10), archivePackId));
            }
        }

        // Vote IATA from flight_iata (proven per airline in the DB).
        foreach (var r in bestByShape.Values)
        {
            // Each deduplicated row casts one vote for its flight's two-character prefix, so rows
            // that differ only by archive pack vote separately.
            var iata = IataPrefix(r.FlightIata);
            if (iata.Length == 0)
                continue;
            if (!iataVotes.TryGetValue(r.Icao, out var votes))
                iataVotes[r.Icao] = votes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            votes[iata] = votes.GetValueOrDefault(iata) + 1;
        }
        foreach (var (icao, votes) in iataVotes)
            icaoToIata[icao] = votes.OrderByDescending(v => v.Value).First().Key;

        // An IATA code claimed by more than one airline is marked as a conflict; it still goes
        // into callsigns but is kept out of the IATA index.
        var conflictIataCodes = icaoToIata
            .GroupBy(kvp => kvp.Value, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Select(pair => pair.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        conflictIataCodes.UnionWith(icaoToIata.Values.Where(RouteDataLoader.Instance.IsAmbiguousAirlineIata));

        foreach (var r in bestByShape.Values)
        {
            // Routes whose endpoints the airport catalogue does not know are dropped here, after
            // they have already voted on IATA codes.
            if (Melsavio.Models.Airport.GetByIcao(r.Origin) == null || Melsavio.Models.Airport.GetByIcao(r.Dest) == null)
                continue;
            var iata = icaoToIata.GetValueOrDefault(r.Icao, string.Empty);
            var distNm = RouteDataLoader.GreatCircleNm(r.Origin, r.Dest);
            // Concorde archive routes keep the Concorde and its supersonic block times (as FlightService does for their flights).
            var concorde = string.Equals(r.Item8.ArchivePackId, "archive_concorde", StringComparison.OrdinalIgnoreCase);
            // Stored block time is used when positive and plausible for the distance, otherwise an
            // estimate from distance replaces it; Concorde archive rows skip the plausibility
            // check.
            var time = r.BlockMin > 0 && (concorde || !RouteDataLoader.IsImplausibleBlockTime(distNm, r.BlockMin))
                ? TimeSpan.FromMinutes(r.BlockMin)
                : RouteDataLoader.EstimateBlockTime(distNm);
            var opCode = string.IsNullOrWhiteSpace(iata) ? r.Icao : iata;
            var hash = RouteDataLoader.StableHash($"{opCode}|{r.Origin}|{r.Dest}");
            // The serial depends only on operator and city pair, so it is the same across reloads:
            // a hash remainder of 0 gives 100 and 4899 gives 4999.
            var serial = 100 + (int)(hash % 4900);
            // A flight ICAO valid for this airline is preferred; otherwise the flight IATA
            // (possibly empty) is passed on, with the serial available to CallsignService.Build.
            var flightNumber = CallsignService.IsValidForAirline(r.FlightIcao, r.Icao)
                ? r.FlightIcao
                : r.FlightIata;
            var fn = CallsignService.Build(r.Icao, iata, flightNumber, serial);
            var route = new Melsavio.Models.Route
            {
                Id = $"{r.Origin}-{r.Dest}-{r.Icao}",
                FlightNumber = fn,
                OperatorCode = r.Icao,
                ServiceType = r.Item8.ServiceType,
                MissionType = r.Item8.MissionType,
                ArchiveRoutePackId = r.Item8.ArchivePackId,
                AllowSyntheticReturn = string.IsNullOrWhiteSpace(r.Item8.MissionType),
                DepartureAirport = r.Origin,
                ArrivalAirport = r.Dest,
                DepartureCity = Melsavio.Models.AirportDirectory.Instance.Get(r.Origin)?.City ?? string.Empty,
                ArrivalCity = Melsavio.Models.AirportDirectory.Instance.Get(r.Dest)?.City ?? string.Empty,
                FlightDuration = time,
                Distance = distNm,
                AircraftType = concorde ? "Concorde" : AirlineFleets.Pick(r.Icao, iata, distNm, (int)time.TotalMinutes, hash, r.Origin, r.Dest),
                OperatingDays = OperatingDaysFor(r.Weekly)
            };

            if (!byIcao.TryGetValue(r.Icao, out var listA)) byIcao[r.Icao] = listA = new List<Route>();
            listA.Add(route);
            // Routes whose airline has no IATA code, or only a conflicting one, appear only in the
            // ICAO index.
            if (!string.IsNullOrWhiteSpace(iata) && !conflictIataCodes.Contains(iata))
            {
                if (!byIata.TryGetValue(iata, out var listB)) byIata[iata] = listB = new List<Route>();
                listB.Add(route);
            }
        }
    }

    /// <summary>
    /// True only for a flight ICAO longer than three characters, made only of letters and digits,
    /// whose first three are letters that differ from the airline. For airline "ABC", "XYZ123" is
    /// true, while "12345", "XY1234" and "ABC123" are false.
    /// </summary>
    internal static bool HasMismatchedStoredOperator(string airlineIcao, string flightIcao)
    {
        var flight = flightIcao?.Trim().ToUpperInvariant() ?? string.Empty;
        if (flight.Length <= 3 || !flight.All(character => character is >= 'A' and <= 'Z' or >= '0' and <= '9'))
            return false;
        var prefix = flight[..3];
        if (!prefix.All(character => character is >= 'A' and <= 'Z'))
            return false;
        return !string.Equals(prefix, airlineIcao?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims and upper-cases the code, maps the listed codes, and passes every other value through
    /// unchanged; an empty result makes LoadFrom drop the row.
    /// </summary>
    private static string CanonicalCareerAirlineIcao(string value)
        => (value?.Trim().ToUpperInvariant() ?? string.Empty) switch
        {
            "AMC" => "KMM",
            // Malformed company markers are not operable airline identities.
            "ABN" or "AGU" or "AJX" or "EZE" or "NKS" or "STP" or "SYL" => string.Empty,
            var otherValue => otherValue
        };

    /// <summary>
    /// A valid flight ICAO outweighs everything else: ICAO, IATA and block time give 4+2+1=7, while
    /// IATA and block time alone give 3.
    /// </summary>
    private static int Score(string flightIata, string flightIcao, int blockMin) =>
        (CallsignService.IsValid(flightIcao) ? 4 : 0)
      + (string.IsNullOrWhiteSpace(flightIata) ? 0 : 2)
      + (blockMin > 0 ? 1 : 0);

    /// <summary>
    /// Two letters or digits followed by a digit: "AB123" gives "AB", while "AB" (too short) and
    /// "ABC1" (third character not a digit) give empty.
    /// </summary>
    private static string IataPrefix(string flightIata)
    {
        if (flightIata.Length < 3)
            return string.Empty;
        var iata = flightIata[..2].ToUpperInvariant();
        return char.IsDigit(flightIata[2]) && iata.All(char.IsLetterOrDigit)
            ? iata : string.Empty;
    }

    private static List<DayOfWeek> OperatingDaysFor(int weeklyFreq)
    {
        // Zero, negative and seven-or-more all mean daily.
        if (weeklyFreq <= 0 || weeklyFreq >= 7)
            return new List<DayOfWeek>
            {
                DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
                DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
            };
        var days = new List<DayOfWeek>();
        for (var i = 0; i < weeklyFreq; i++)
            days.Add((DayOfWeek)(((i * 7 / weeklyFreq) + 1) % 7));
        return days;
    }
}
