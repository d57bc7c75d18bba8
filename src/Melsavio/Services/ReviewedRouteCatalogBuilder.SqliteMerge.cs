/*
 * Builds a reviewed route catalog as a new SQLite snapshot. The committed consumer baseline is
 * copied with VACUUM INTO, then working metadata and approved routes from a reviewed preview are
 * merged into the copy, and the result is checked so that only approved route keys were added or
 * changed. BuildAsync validates paths and normalizes approvals, then opens one connection on the
 * snapshot and attaches the working database, the preview and later the baseline under fixed
 * schema names. The merge runs in one transaction and leaves the temp table
 * tmp_approved_route_targets on that connection, which the isolation check reads after commit, so
 * the merge must run first. Any failure after the copy deletes the snapshot and its WAL and
 * shared-memory files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;

namespace Melsavio.Services;

/// <summary>
/// The class has no fields, so all state lives in the SQLite connection, its attached schemas and
/// its temp tables for the length of one build.
/// </summary>
public static class ReviewedRouteCatalogBuilder
{
    /// <summary>
    /// Returns the merge result only after the snapshot has passed the isolation check.
    /// generatedAtUtc is stored verbatim in meta and, when the preview lacks evidence columns, in
    /// the route timestamps.
    /// </summary>
    public static async Task<ReviewedRouteCatalogBuildResult> BuildAsync(
        string consumerBaselinePath,
        string workingDatabasePath,
        string previewDatabasePath,
        string snapshotPath,
        IReadOnlyCollection<ReviewedRouteApproval> approvedRoutes,
        ReviewedCatalogMetadataScope metadataScope,
        string generatedAtUtc)
    {
        RequireExistingDatabase(consumerBaselinePath, "Committed consumer baseline");
        RequireExistingDatabase(workingDatabasePath, "Admin working database");
        // The preview is required only when approvals were passed. With none, a blank preview path
        // is accepted and previewFullPath stays empty.
        if (approvedRoutes.Count > 0)
            RequireExistingDatabase(previewDatabasePath, "Reviewed route preview");

        string baselineFullPath = Path.GetFullPath(consumerBaselinePath);
        string workingFullPath = Path.GetFullPath(workingDatabasePath);
        string snapshotFullPath = Path.GetFullPath(snapshotPath);
        string previewFullPath = string.IsNullOrWhiteSpace(previewDatabasePath) ? string.Empty
            : Path.GetFullPath(previewDatabasePath);
        // Paths are compared in full form and ignoring case, so a relative path or a different
        // casing that points at an input is still rejected before anything is written.
        if (string.Equals(snapshotFullPath, baselineFullPath, StringComparison.OrdinalIgnoreCase)
            || string.Equals(snapshotFullPath, workingFullPath, StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrEmpty(previewFullPath)
                && string.Equals(snapshotFullPath, previewFullPath, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("The reviewed catalog snapshot must not overwrite an input database.");
        }
        // The snapshot must be a new file, so an existing one is never overwritten.
        if (File.Exists(snapshotFullPath))
            throw new IOException($"The reviewed catalog snapshot already exists: {snapshotFullPath}");

        // Each code is trimmed, upper-cased and stripped of trailing '*', approvals missing any of
        // the three parts are dropped, and repeats are removed using the approval type's own
        // equality. For example, ' abc*', 'aaa', 'bbb' normalizes to ABC, AAA, BBB.
        List<ReviewedRouteApproval> normalizedApprovals = approvedRoutes
            .Select(route => new ReviewedRouteApproval(
                NormalizeCode(route.AirlineIcao),
                NormalizeCode(route.Origin),
                NormalizeCode(route.Destination)))
            .Where(route => route.AirlineIcao.Length > 0 && route.Origin.Length > 0 && route.Destination.Length > 0)
            .Distinct()
            .ToList();

        // The copy is made before the try block, so a failed copy is not cleaned up by the catch
        // below. Everything the baseline holds survives in the snapshot unless the merge changes
        // it.
        await CreateSnapshotAsync(baselineFullPath, snapshotFullPath);
        try
        {
            using var connection = new SqliteConnection($"Data Source={snapshotFullPath}");
            await connection.OpenAsync();
            // Any foreign key declared in the snapshot schema is enforced for every write made on
            // this connection.
            await ExecuteAsync(connection, "PRAGMA foreign_keys=ON;");
            // The baseline copy must hold every table that the merge, the flights clear and the
            // meta rewrite touch.
            await EnsureRequiredTablesAsync(connection, "main", "airlines", "airports", "routes",
                "aircraft_types", "airline_fleet", "flights", "meta");
            // The evidence columns are added before the merge writes to them. Existing rows get
            // NULL in each new column.
            await EnsureRouteEvidenceColumnsAsync(connection);
            await AttachAsync(connection, workingFullPath, "working_catalog");
            // Tracks whether the preview was attached, so the finally block detaches only what
            // exists.
            bool previewAttached = false;
            try
            {
                // Only the metadata tables are required from the working database.
                await EnsureRequiredTablesAsync(connection, "working_catalog",
                    "airlines", "aircraft_types", "airline_fleet");
                // Uses the normalized count. If every approval was dropped as incomplete, the
                // preview is never attached or read.
                if (normalizedApprovals.Count > 0)
                {
                    await AttachAsync(connection, previewFullPath, "reviewed_preview");
                    previewAttached = true;
                    await EnsureRequiredTablesAsync(connection, "reviewed_preview", "airlines", "airports", "routes");
                }
                // Picks which route insert runs. Evidence is copied from the preview only when all
                // five evidence columns exist there.
                bool previewHasEvidence = previewAttached && await HasRouteEvidenceColumnsAsync(connection, "reviewed_preview");
                ReviewedRouteCatalogBuildResult result = await MergeReviewedContentAsync(connection,
                    normalizedApprovals, metadataScope, generatedAtUtc, previewHasEvidence);
                // Runs after the merge has committed. A failure here still reaches the outer
                // catch, which deletes the snapshot.
                await AssertRouteIsolationAsync(connection, baselineFullPath);
                return result;
            }
            finally
            {
                // Detaching in finally releases the attached files even when the merge or the
                // checks throw.
                if (previewAttached)
                    await DetachAsync(connection, "reviewed_preview");
                await DetachAsync(connection, "working_catalog");
            }
        }
        catch
        {
            // Pooled connections can keep the snapshot file open. Clearing them lets the delete
            // below succeed.
            SqliteConnection.ClearAllPools();
            DeleteSqliteFileSet(snapshotFullPath);
            throw;
        }
    }

    /// <summary>
    /// All writes happen in one transaction that commits only at the end, so an exception rolls
    /// back every merge write when the transaction is disposed. The temp tables created here
    /// outlive the transaction and are read later by AssertRouteIsolationAsync on the same
    /// connection.
    /// </summary>
    private static async Task<ReviewedRouteCatalogBuildResult> MergeReviewedContentAsync(
        SqliteConnection connection,
        IReadOnlyList<ReviewedRouteApproval> approvals,
        ReviewedCatalogMetadataScope metadataScope,
        string generatedAtUtc,
        bool previewHasEvidence)
    {
        using SqliteTransaction transaction = connection.BeginTransaction();
        // NOCASE makes comparisons against these columns case-insensitive. The composite primary
        // keys drop repeated keys, and the INSERT OR IGNORE statements below keep only the first
        // row for each key.
        await ExecuteAsync(connection, transaction, """
CREATE TEMP TABLE tmp_reviewed_requests(
    source_airline_icao TEXT NOT NULL COLLATE NOCASE,
    origin TEXT NOT NULL COLLATE NOCASE,
    destination TEXT NOT NULL COLLATE NOCASE,
    PRIMARY KEY(source_airline_icao, origin, destination)
);
CREATE TEMP TABLE tmp_new_reviewed_airlines(
    airline_icao TEXT NOT NULL PRIMARY KEY COLLATE NOCASE
);
CREATE TEMP TABLE tmp_approved_route_targets(
    source_airline_icao TEXT NOT NULL COLLATE NOCASE,
    target_airline_icao TEXT NOT NULL COLLATE NOCASE,
    origin TEXT NOT NULL COLLATE NOCASE,
    destination TEXT NOT NULL COLLATE NOCASE,
    PRIMARY KEY(source_airline_icao, origin, destination)
);
""");
        // One command is built once and reused, with only its parameter values swapped for each
        // approval.
        using (SqliteCommand insertRequest = connection.CreateCommand())
        {
            insertRequest.Transaction = transaction;
            insertRequest.CommandText = """
INSERT OR IGNORE INTO tmp_reviewed_requests(source_airline_icao, origin, destination)
VALUES($airline, $origin, $destination)
""";
            SqliteParameter airline = insertRequest.CreateParameter();
            airline.ParameterName = "$airline";
            insertRequest.Parameters.Add(airline);
            SqliteParameter origin = insertRequest.CreateParameter();
            origin.ParameterName = "$origin";
            insertRequest.Parameters.Add(origin);
            SqliteParameter destination = insertRequest.CreateParameter();
            destination.ParameterName = "$destination";
            insertRequest.Parameters.Add(destination);
            foreach (ReviewedRouteApproval route in approvals)
            {
                airline.Value = route.AirlineIcao;
                origin.Value = route.Origin;
                destination.Value = route.Destination;
                await insertRequest.ExecuteNonQueryAsync();
            }
        }

        // Collects requested airlines that exist in the working database but not yet in the
        // snapshot, comparing trimmed upper-case ICAO codes. This set drives the narrow metadata
        // scope.
        await ExecuteAsync(connection, transaction, """
INSERT INTO tmp_new_reviewed_airlines(airline_icao)
SELECT DISTINCT upper(trim(w.icao))
FROM working_catalog.airlines w
JOIN tmp_reviewed_requests requested
  ON requested.source_airline_icao = upper(trim(w.icao))
WHERE NOT EXISTS (
    SELECT 1 FROM airlines current_airline
    WHERE upper(trim(current_airline.icao)) = upper(trim(w.icao))
);
""");

        // Row counts taken before the metadata merge feed the added-row figures in the result.
        int beforeAirlines = await CountAsync(connection, transaction, "airlines");
        int beforeTypes = await CountAsync(connection, transaction, "aircraft_types");
        int beforeFleet = await CountAsync(connection, transaction, "airline_fleet");
        // AllWorkingMetadata upserts every working airline, aircraft type and fleet row,
        // overwriting matching snapshot rows. The other scope only adds rows for airlines that are
        // new to the snapshot.
        if (metadataScope == ReviewedCatalogMetadataScope.AllWorkingMetadata)
        {
            // The WHERE true lets SQLite parse the ON CONFLICT clause as an upsert instead of as
            // part of the SELECT.
            await ExecuteAsync(connection, transaction, """
INSERT INTO airlines(icao, iata, name, country_code, star_rating, base_hourly_rate, hub_airports, description)
SELECT icao, iata, name, country_code, star_rating, base_hourly_rate, hub_airports, description
FROM working_catalog.airlines
WHERE true
ON CONFLICT(icao) DO UPDATE SET
    iata=excluded.iata,
    name=excluded.name,
    country_code=excluded.country_code,
    star_rating=excluded.star_rating,
    base_hourly_rate=excluded.base_hourly_rate,
    hub_airports=excluded.hub_airports,
    description=excluded.description;

INSERT INTO aircraft_types(icao_type, display_name, family, category, usable_range_nm)
SELECT icao_type, display_name, family, category, usable_range_nm
FROM working_catalog.aircraft_types
WHERE true
ON CONFLICT(icao_type) DO UPDATE SET
    display_name=excluded.display_name,
    family=excluded.family,
    category=excluded.category,
    usable_range_nm=excluded.usable_range_nm;

INSERT INTO airline_fleet(airline_icao, icao_type, aircraft_count, source, source_url, as_of_utc, confidence)
SELECT airline_icao, icao_type, aircraft_count, source, source_url, as_of_utc, confidence
FROM working_catalog.airline_fleet
WHERE true
ON CONFLICT(airline_icao, icao_type) DO UPDATE SET
    aircraft_count=excluded.aircraft_count,
    source=excluded.source,
    source_url=excluded.source_url,
    as_of_utc=excluded.as_of_utc,
    confidence=excluded.confidence;
""");
        }
        else
        {
            // Copies only the new airlines, the aircraft types their working fleet uses and their
            // fleet rows. Aircraft types already in the snapshot are kept as they are.
            await ExecuteAsync(connection, transaction, """
INSERT INTO airlines(icao, iata, name, country_code, star_rating, base_hourly_rate, hub_airports, description)
SELECT w.icao, w.iata, w.name, w.country_code, w.star_rating, w.base_hourly_rate, w.hub_airports, w.description
FROM working_catalog.airlines w
JOIN tmp_new_reviewed_airlines added ON added.airline_icao = upper(trim(w.icao));

INSERT OR IGNORE INTO aircraft_types(icao_type, display_name, family, category, usable_range_nm)
SELECT DISTINCT t.icao_type, t.display_name, t.family, t.category, t.usable_range_nm
FROM working_catalog.aircraft_types t
JOIN working_catalog.airline_fleet fleet ON fleet.icao_type = t.icao_type
JOIN tmp_new_reviewed_airlines added ON added.airline_icao = upper(trim(fleet.airline_icao));

INSERT INTO airline_fleet(airline_icao, icao_type, aircraft_count, source, source_url, as_of_utc, confidence)
SELECT fleet.airline_icao, fleet.icao_type, fleet.aircraft_count, fleet.source,
       fleet.source_url, fleet.as_of_utc, fleet.confidence
FROM working_catalog.airline_fleet fleet
JOIN tmp_new_reviewed_airlines added ON added.airline_icao = upper(trim(fleet.airline_icao));
""");
        }

        // Targets are resolved after the metadata merge, so an airline just copied from the
        // working database already counts as present in the snapshot.
        IReadOnlyList<ReviewedRouteTarget> targets = approvals.Count == 0
            ? Array.Empty<ReviewedRouteTarget>()
            : await ResolveTargetsAsync(connection, transaction, approvals);

        // Only resolved targets go into the temp table. Unresolved ones are still returned in the
        // result.
        using (SqliteCommand insertRequest = connection.CreateCommand())
        {
            insertRequest.Transaction = transaction;
            insertRequest.CommandText = """
INSERT OR IGNORE INTO tmp_approved_route_targets(
    source_airline_icao, target_airline_icao, origin, destination)
VALUES($source, $target, $origin, $destination)
""";
            SqliteParameter source = insertRequest.CreateParameter();
            source.ParameterName = "$source";
            insertRequest.Parameters.Add(source);
            SqliteParameter target = insertRequest.CreateParameter();
            target.ParameterName = "$target";
            insertRequest.Parameters.Add(target);
            SqliteParameter origin = insertRequest.CreateParameter();
            origin.ParameterName = "$origin";
            insertRequest.Parameters.Add(origin);
            SqliteParameter destination = insertRequest.CreateParameter();
            destination.ParameterName = "$destination";
            insertRequest.Parameters.Add(destination);
            foreach (ReviewedRouteTarget route in targets.Where(route => route.IsResolved))
            {
                source.Value = route.SourceAirlineIcao;
                target.Value = route.TargetAirlineIcao;
                origin.Value = route.Origin;
                destination.Value = route.Destination;
                await insertRequest.ExecuteNonQueryAsync();
            }
        }

        // With no resolved target, the preview is not read for routes or airports.
        if (targets.Any(route => route.IsResolved))
        {
            // Every resolved target must match a preview route by source airline, origin and
            // destination. Up to ten missing keys, formatted like 'XYZ:AAA-BBB', are listed in the
            // error.
            IReadOnlyList<string> missingRoutes = await QueryStringsAsync(connection, transaction, """
SELECT target.source_airline_icao || ':' || target.origin || '-' || target.destination
FROM tmp_approved_route_targets target
WHERE NOT EXISTS (
    SELECT 1 FROM reviewed_preview.routes preview_route
    WHERE upper(trim(preview_route.airline_icao)) = target.source_airline_icao
      AND upper(trim(preview_route.origin)) = target.origin
      AND upper(trim(preview_route.dest)) = target.destination
)
ORDER BY target.source_airline_icao, target.origin, target.destination
LIMIT 10;
""");
            if (missingRoutes.Count > 0)
            {
                throw new InvalidOperationException(
                    $"Approved route keys are absent from the reviewed preview: {string.Join(", ", missingRoutes)}.");
            }

            // Brings in the preview airports used as an origin or destination of an approved
            // route. Airports already in the snapshot are left unchanged.
            await ExecuteAsync(connection, transaction, """
INSERT INTO airports(icao, iata, name, timezone)
SELECT airport.icao, airport.iata, airport.name, airport.timezone
FROM reviewed_preview.airports airport
WHERE EXISTS (
    SELECT 1 FROM tmp_approved_route_targets target
    WHERE target.origin = upper(trim(airport.icao))
       OR target.destination = upper(trim(airport.icao))
)
ON CONFLICT(icao) DO NOTHING;
""");
            // Copies approved preview routes under the target airline. On a key clash, a zero,
            // empty or NULL preview value keeps the snapshot's value: a preview weekly_freq of 0
            // against 7 leaves 7, while 14 replaces it. first_seen_utc keeps the snapshot's value
            // unless that value is NULL or empty, and last_seen_utc and last_checked_utc always
            // take the new row. Without preview evidence columns, all three timestamps become
            // generatedAtUtc and source and confidence become 'approved_preview'.
            await ExecuteAsync(connection, transaction, previewHasEvidence ? """
INSERT INTO routes(
    airline_icao, origin, dest, weekly_freq, block_time_min, dep_scheduled, arr_scheduled,
    flight_iata, flight_icao, first_seen_utc, last_seen_utc, last_checked_utc, source, confidence)
SELECT target.target_airline_icao, upper(trim(preview_route.origin)), upper(trim(preview_route.dest)),
       preview_route.weekly_freq, preview_route.block_time_min,
       preview_route.dep_scheduled, preview_route.arr_scheduled,
       preview_route.flight_iata, preview_route.flight_icao,
       preview_route.first_seen_utc, preview_route.last_seen_utc, preview_route.last_checked_utc,
       preview_route.source, preview_route.confidence
FROM reviewed_preview.routes preview_route
JOIN tmp_approved_route_targets target
  ON target.source_airline_icao = upper(trim(preview_route.airline_icao))
 AND target.origin = upper(trim(preview_route.origin))
 AND target.destination = upper(trim(preview_route.dest))
ON CONFLICT(airline_icao, origin, dest) DO UPDATE SET
    weekly_freq=COALESCE(NULLIF(excluded.weekly_freq, 0), routes.weekly_freq),
    block_time_min=COALESCE(NULLIF(excluded.block_time_min, 0), routes.block_time_min),
    dep_scheduled=COALESCE(NULLIF(excluded.dep_scheduled, ''), routes.dep_scheduled),
    arr_scheduled=COALESCE(NULLIF(excluded.arr_scheduled, ''), routes.arr_scheduled),
    flight_iata=COALESCE(NULLIF(excluded.flight_iata, ''), routes.flight_iata),
    flight_icao=COALESCE(NULLIF(excluded.flight_icao, ''), routes.flight_icao),
    first_seen_utc=COALESCE(NULLIF(routes.first_seen_utc, ''), excluded.first_seen_utc),
    last_seen_utc=excluded.last_seen_utc,
    last_checked_utc=excluded.last_checked_utc,
    source=COALESCE(NULLIF(excluded.source, ''), routes.source),
    confidence=COALESCE(NULLIF(excluded.confidence, ''), routes.confidence);
""" : """
INSERT INTO routes(
    airline_icao, origin, dest, weekly_freq, block_time_min, dep_scheduled, arr_scheduled,
    flight_iata, flight_icao, first_seen_utc, last_seen_utc, last_checked_utc, source, confidence)
SELECT target.target_airline_icao, upper(trim(preview_route.origin)), upper(trim(preview_route.dest)),
       preview_route.weekly_freq, preview_route.block_time_min,
       preview_route.dep_scheduled, preview_route.arr_scheduled,
       preview_route.flight_iata, preview_route.flight_icao,
       $generatedAt, $generatedAt, $generatedAt, 'approved_preview', 'approved_preview'
FROM reviewed_preview.routes preview_route
JOIN tmp_approved_route_targets target
  ON target.source_airline_icao = upper(trim(preview_route.airline_icao))
 AND target.origin = upper(trim(preview_route.origin))
 AND target.destination = upper(trim(preview_route.dest))
ON CONFLICT(airline_icao, origin, dest) DO UPDATE SET
    weekly_freq=COALESCE(NULLIF(excluded.weekly_freq, 0), routes.weekly_freq),
    block_time_min=COALESCE(NULLIF(excluded.block_time_min, 0), routes.block_time_min),
    dep_scheduled=COALESCE(NULLIF(excluded.dep_scheduled, ''), routes.dep_scheduled),
    arr_scheduled=COALESCE(NULLIF(excluded.arr_scheduled, ''), routes.arr_scheduled),
    flight_iata=COALESCE(NULLIF(excluded.flight_iata, ''), routes.flight_iata),
    flight_icao=COALESCE(NULLIF(excluded.flight_icao, ''), routes.flight_icao),
    first_seen_utc=COALESCE(NULLIF(routes.first_seen_utc, ''), excluded.first_seen_utc),
    last_seen_utc=excluded.last_seen_utc,
    last_checked_utc=excluded.last_checked_utc,
    source=COALESCE(NULLIF(excluded.source, ''), routes.source),
    confidence=COALESCE(NULLIF(excluded.confidence, ''), routes.confidence);
""", ("$generatedAt", generatedAtUtc));
        }

        // Flights are cleared from the snapshot, and meta is rewritten to a single row holding
        // schema version 2 and the build time.
        await ExecuteAsync(connection, transaction, "DELETE FROM flights;");
        await ExecuteAsync(connection, transaction, "DELETE FROM meta;");
        await ExecuteAsync(connection, transaction,
            "INSERT INTO meta(schema_version, generated_at) VALUES($schemaVersion, $generatedAt);",
            ("$schemaVersion", "2"), ("$generatedAt", generatedAtUtc));

        // The result figures are clamped at zero and count only net new rows, so upserts that
        // update existing rows add nothing. For example, 40 airlines before and 43 after gives 3.
        int afterAirlines = await CountAsync(connection, transaction, "airlines");
        int afterTypes = await CountAsync(connection, transaction, "aircraft_types");
        int afterFleet = await CountAsync(connection, transaction, "airline_fleet");
        await transaction.CommitAsync();
        return new ReviewedRouteCatalogBuildResult(
            targets,
            Math.Max(0, afterAirlines - beforeAirlines),
            Math.Max(0, afterTypes - beforeTypes),
            Math.Max(0, afterFleet - beforeFleet),
            targets.Count(route => route.IsResolved));
    }

    /// <summary>
    /// Maps each approval's source airline to an airline already in the snapshot. An ICAO code
    /// present in the snapshot maps to itself. Otherwise the preview's IATA code for that ICAO code
    /// is looked up and used only if exactly one snapshot airline carries it. For example, preview
    /// XYZ with IATA 'XY' maps to ABC when ABC is the only snapshot airline with 'XY'; if two
    /// airlines share 'XY', the target is empty.
    /// </summary>
    private static async Task<IReadOnlyList<ReviewedRouteTarget>> ResolveTargetsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<ReviewedRouteApproval> approvals)
    {
        var currentByIcao = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // An IATA code can belong to several snapshot airlines, so each code maps to a list of
        // distinct ICAO codes. Blank IATA codes are skipped.
        var currentByIata = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT upper(trim(icao)), upper(trim(coalesce(iata, ''))) FROM airlines";
            using SqliteDataReader reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                string icao = reader.GetString(0);
                string iata = NormalizeCode(reader.GetString(1));
                currentByIcao[icao] = icao;
                if (iata.Length == 0)
                    continue;
                if (!currentByIata.TryGetValue(iata, out List<string>? mapped))
                    currentByIata[iata] = mapped = new List<string>();
                if (!mapped.Contains(icao, StringComparer.OrdinalIgnoreCase))
                    mapped.Add(icao);
            }
        }

        // Maps preview ICAO codes to IATA codes. A repeated ICAO code keeps the last row read.
        var previewIata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT upper(trim(icao)), upper(trim(coalesce(iata, ''))) FROM reviewed_preview.airlines";
            using SqliteDataReader reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                previewIata[reader.GetString(0)] = NormalizeCode(reader.GetString(1));
        }

        // Distinct merges approvals that end with the same source, target and route, using the
        // target type's own equality.
        return approvals.Select(route =>
        {
            string source = NormalizeCode(route.AirlineIcao);
            string target = currentByIcao.TryGetValue(source, out string? exact)
                ? exact
                : previewIata.TryGetValue(source, out string? iata)
                    && iata.Length > 0
                    && currentByIata.TryGetValue(iata, out List<string>? matches)
                    && matches.Count == 1 ? matches[0] : string.Empty;
            return new ReviewedRouteTarget(source, target, route.Origin, route.Destination);
        }).Distinct().ToList();
    }

    /// <summary>
    /// Attaches the baseline and checks the committed snapshot in three passes, each reporting up
    /// to ten keys. No baseline route key may be missing, no new key may appear unless it is an
    /// approved target, and no baseline row may differ unless its key is an approved target. Keys
    /// are compared exactly, without trimming or case folding.
    /// </summary>
    private static async Task AssertRouteIsolationAsync(SqliteConnection connection, string baselinePath)
    {
        await AttachAsync(connection, baselinePath, "consumer_baseline");
        try
        {
            IReadOnlyList<string> removed = await QueryStringsAsync(connection, """
SELECT baseline.airline_icao || ':' || baseline.origin || '-' || baseline.dest
FROM consumer_baseline.routes baseline
WHERE NOT EXISTS (
    SELECT 1 FROM routes candidate
    WHERE candidate.airline_icao = baseline.airline_icao
      AND candidate.origin = baseline.origin
      AND candidate.dest = baseline.dest
)
ORDER BY baseline.airline_icao, baseline.origin, baseline.dest
LIMIT 10;
""");
            if (removed.Count > 0)
                throw new InvalidOperationException($"Reviewed catalog removed committed route keys: {string.Join(", ", removed)}.");

            IReadOnlyList<string> unapproved = await QueryStringsAsync(connection, """
SELECT candidate.airline_icao || ':' || candidate.origin || '-' || candidate.dest
FROM routes candidate
WHERE NOT EXISTS (
    SELECT 1 FROM consumer_baseline.routes baseline
    WHERE baseline.airline_icao = candidate.airline_icao
      AND baseline.origin = candidate.origin
      AND baseline.dest = candidate.dest
)
AND NOT EXISTS (
    SELECT 1 FROM tmp_approved_route_targets approved
    WHERE approved.target_airline_icao = candidate.airline_icao
      AND approved.origin = candidate.origin
      AND approved.destination = candidate.dest
)
ORDER BY candidate.airline_icao, candidate.origin, candidate.dest
LIMIT 10;
""");
            if (unapproved.Count > 0)
                throw new InvalidOperationException($"Reviewed catalog contains unapproved route additions: {string.Join(", ", unapproved)}.");

            // When the baseline lacks evidence columns, the snapshot received them as NULL.
            // Comparing against NULL then flags an unapproved row only if it gained a value.
            bool baselineHasEvidence = await HasRouteEvidenceColumnsAsync(connection, "consumer_baseline");
            string BaselineColumn(string column) => baselineHasEvidence ? "baseline." + column : "NULL";
            // IS NOT treats NULL as a value, so NULL against NULL counts as equal and NULL against
            // a value counts as a change. The row id is compared as well.
            IReadOnlyList<string> changed = await QueryStringsAsync(connection, $"""
SELECT candidate.airline_icao || ':' || candidate.origin || '-' || candidate.dest
FROM routes candidate
JOIN consumer_baseline.routes baseline
  ON baseline.airline_icao = candidate.airline_icao
 AND baseline.origin = candidate.origin
 AND baseline.dest = candidate.dest
WHERE NOT EXISTS (
    SELECT 1 FROM tmp_approved_route_targets approved
    WHERE approved.target_airline_icao = candidate.airline_icao
      AND approved.origin = candidate.origin
      AND approved.destination = candidate.dest
)
AND (
       candidate.id IS NOT baseline.id
    OR candidate.weekly_freq IS NOT baseline.weekly_freq
    OR candidate.block_time_min IS NOT baseline.block_time_min
    OR candidate.dep_scheduled IS NOT baseline.dep_scheduled
    OR candidate.arr_scheduled IS NOT baseline.arr_scheduled
    OR candidate.flight_iata IS NOT baseline.flight_iata
    OR candidate.flight_icao IS NOT baseline.flight_icao
    OR candidate.first_seen_utc IS NOT {BaselineColumn("first_seen_utc")}
    OR candidate.last_seen_utc IS NOT {BaselineColumn("last_seen_utc")}
    OR candidate.last_checked_utc IS NOT {BaselineColumn("last_checked_utc")}
    OR candidate.source IS NOT {BaselineColumn("source")}
    OR candidate.confidence IS NOT {BaselineColumn("confidence")}
)
ORDER BY candidate.airline_icao, candidate.origin, candidate.dest
LIMIT 10;
""");
            if (changed.Count > 0)
                throw new InvalidOperationException($"Reviewed catalog changed unapproved committed route rows: {string.Join(", ", changed)}.");
        }
        finally
        {
            await DetachAsync(connection, "consumer_baseline");
        }
    }

    /// <summary>
    /// VACUUM INTO writes a compacted copy of the read-only source to a new file. The path is
    /// embedded as a SQL string literal, so single quotes are doubled: a'b becomes 'a''b'.
    /// </summary>
    private static async Task CreateSnapshotAsync(string sourcePath, string snapshotPath)
    {
        using var connection = new SqliteConnection($"Data Source={sourcePath};Mode=ReadOnly");
        await connection.OpenAsync();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = $"VACUUM INTO '{snapshotPath.Replace("'", "''")}'";
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Adds any of the five evidence columns missing from the snapshot's routes table, typed as
    /// TEXT. The column name is the part of each definition before the first space.
    /// </summary>
    private static async Task EnsureRouteEvidenceColumnsAsync(SqliteConnection connection)
    {
        HashSet<string> columns = await GetColumnNamesAsync(connection, "main", "routes");
        foreach (string definition in new[]
        {
            "first_seen_utc TEXT",
            "last_seen_utc TEXT",
            "last_checked_utc TEXT",
            "source TEXT",
            "confidence TEXT"
        })
        {
            string column = definition.Split(' ', 2)[0];
            if (!columns.Contains(column))
                await ExecuteAsync(connection, $"ALTER TABLE routes ADD COLUMN {definition}");
        }
    }

    /// <summary>
    /// True only when all five evidence columns exist. A partial set counts as none.
    /// </summary>
    private static async Task<bool> HasRouteEvidenceColumnsAsync(SqliteConnection connection, string schema)
    {
        HashSet<string> columns = await GetColumnNamesAsync(connection, schema, "routes");
        return columns.Contains("first_seen_utc") && columns.Contains("last_seen_utc")
            && columns.Contains("last_checked_utc") && columns.Contains("source")
            && columns.Contains("confidence");
    }

    private static async Task<HashSet<string>> GetColumnNamesAsync(SqliteConnection connection, string schema, string table)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = $"PRAGMA {schema}.table_info({table})";
        using SqliteDataReader reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            if (!reader.IsDBNull(1))
                result.Add(reader.GetString(1));
        }
        return result;
    }

    /// <summary>
    /// Checks each table in the schema's sqlite_master and throws once listing all missing names in
    /// input order, for example "Database schema 'main' is missing: flights, meta."
    /// </summary>
    private static async Task EnsureRequiredTablesAsync(SqliteConnection connection, string schema, params string[] tables)
    {
        var missing = new List<string>();
        foreach (string table in tables)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = $"SELECT COUNT(*) FROM {schema}.sqlite_master WHERE type='table' AND name=$table";
            command.Parameters.AddWithValue("$table", table);
            if (Convert.ToInt32(await command.ExecuteScalarAsync()) == 0)
                missing.Add(table);
        }
        if (missing.Count > 0)
            throw new InvalidDataException($"Database schema '{schema}' is missing: {string.Join(", ", missing)}.");
    }

    /// <summary>
    /// The file path is bound as a parameter, while the schema name is an identifier and is spliced
    /// into the text.
    /// </summary>
    private static async Task AttachAsync(SqliteConnection connection, string path, string schema)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = $"ATTACH DATABASE $path AS {schema}";
        command.Parameters.AddWithValue("$path", path);
        await command.ExecuteNonQueryAsync();
    }

    private static async Task DetachAsync(SqliteConnection connection, string schema)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = $"DETACH DATABASE {schema}";
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Used for statements outside a transaction. Null values are bound as DBNull.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection connection, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object? value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Microsoft.Data.Sqlite requires any command issued while a transaction is open on the
    /// connection to carry that transaction, so every merge step uses this overload.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection connection, SqliteTransaction transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach ((string name, object? value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The table name is spliced into the text, so callers pass fixed names.
    /// </summary>
    private static async Task<int> CountAsync(SqliteConnection connection, SqliteTransaction transaction, string table)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT COUNT(*) FROM {table}";
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// Reads column 0 of every row as a string. The merge uses it to build the key lists shown in
    /// error messages.
    /// </summary>
    private static async Task<IReadOnlyList<string>> QueryStringsAsync(
        SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        var result = new List<string>();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        using SqliteDataReader reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// The variant without a transaction, used by the isolation check, which runs after the merge
    /// has committed.
    /// </summary>
    private static async Task<IReadOnlyList<string>> QueryStringsAsync(SqliteConnection connection, string sql)
    {
        var result = new List<string>();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        using SqliteDataReader reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// A blank path and a missing file both raise FileNotFoundException carrying the label.
    /// </summary>
    private static void RequireExistingDatabase(string path, string label)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException($"{label} was not found.", path);
    }

    /// <summary>
    /// Trims, upper-cases with the invariant culture, then strips trailing asterisks, so ' ab* '
    /// becomes 'AB'. Null becomes an empty string.
    /// </summary>
    private static string NormalizeCode(string value)
        => (value ?? string.Empty).Trim().ToUpperInvariant().TrimEnd('*');

    /// <summary>
    /// Removes the database file and its WAL and shared-memory side files, skipping any that are
    /// absent.
    /// </summary>
    private static void DeleteSqliteFileSet(string path)
    {
        foreach (string file in new[] { path, path + "-wal", path + "-shm" })
        {
            if (File.Exists(file))
                File.Delete(file);
        }
    }
}
