/*
 * Polls the backend while the user is signed in for a route-catalog manifest, decides whether it
 * is newer than the local database and any applied, dismissed or pending manifest, and raises
 * UpdateAvailable for one worth offering. Applying downloads a gzip package, checks its SHA-256
 * and SQLite contents, writes it into the admin directory, saves a rollback journal, then switches
 * the active database pointer, airline map and persisted state. A failed activation is rolled back
 * from that journal. Apply, dismiss and manifest reconciliation are serialized by _activationGate,
 * while _gate guards the pending manifest and the poll token source. Construction rolls back any
 * journal left by an interrupted activation, and a rollback that cannot finish keeps IsAvailable
 * false.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Melsavio.Services;

public sealed class RouteUpdateService : IRouteUpdateService
{
    /// <summary>
    /// The delay starts after each check finishes, so checks are 30 minutes apart plus the time
    /// each check takes.
    /// </summary>
    const int PollIntervalMinutes = 30;
    /// <summary>
    /// Used only by the retirement helper to locate and back up the state file under the given
    /// root.
    /// </summary>
    const string StateFileName = "route-update-state.json";

    readonly IAuthService _auth;
    readonly IMelsavioBackendClient _backend;
    readonly IAirlineService _airlineService;
    /// <summary>
    /// Guards _streamCts and _pendingUpdate; it is held only for short synchronous sections, never
    /// across an await.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Shared instance: CheckCanUpdate gates the start of an apply, and the BeginUpdate scope
    /// covers the file replacement and activation steps.
    /// </summary>
    readonly FlightUpdateSafety _flightSafety = FlightUpdateSafety.Shared;
    /// <summary>
    /// Single permit that serializes apply, dismiss and manifest reconciliation so persisted state
    /// and the active database never change under each other.
    /// </summary>
    readonly SemaphoreSlim _activationGate = new(1, 1);
    CancellationTokenSource? _streamCts;
    /// <summary>
    /// Loaded at field initialization, before the constructor body runs, so interrupted-activation
    /// recovery can overwrite it from the journal.
    /// </summary>
    RouteUpdateState _state = RouteUpdateState.Load();
    /// <summary>
    /// Set when the recovery journal is unreadable or quarantined, or a rollback leaves failures;
    /// nothing in this class clears it, so IsAvailable stays false for this instance.
    /// </summary>
    bool _routeActivationRecoveryBlocked;
    /// <summary>
    /// Newest manifest offered to the user that has not been applied or dismissed yet.
    /// </summary>
    RouteCatalogUpdate? _pendingUpdate;

    public RouteUpdateService(IAuthService auth, IMelsavioBackendClient backend, IAirlineService airlineService)
        : this(auth, backend, airlineService, firebaseRouteUpdatesEnabled: true)
    {
    }

    /// <summary>
    /// The handler is attached before recovery runs, and recovery needs _airlineService already
    /// assigned because rollback refreshes the local catalog.
    /// </summary>
    internal RouteUpdateService(
        IAuthService auth,
        IMelsavioBackendClient backend,
        IAirlineService airlineService,
        bool firebaseRouteUpdatesEnabled)
    {
        _auth = auth;
        _backend = backend;
        _airlineService = airlineService;
        _firebaseRouteUpdatesEnabled = firebaseRouteUpdatesEnabled;
        // Sign-in starts polling and sign-out stops it; the constructor itself never calls Start.
        _auth.AuthChanged += OnAuthChanged;
        // Runs before any poll can start, so a half-finished activation is undone before new
        // manifests are considered.
        RecoverInterruptedRouteActivation();
    }

    /// <summary>
    /// Raised outside both locks; RaiseUpdateAvailable isolates each handler so one failing
    /// subscriber does not stop the others.
    /// </summary>
    public event Action<RouteCatalogUpdate>? UpdateAvailable;

    public RouteCatalogUpdate? PendingUpdate
    {
        get { lock (_gate) return _pendingUpdate; }
        private set { lock (_gate) _pendingUpdate = value; }
    }

    // Route updates are one signed-in backend poll.
    internal const bool PublicAlphaFirebaseRouteUpdatesEnabled = true;
    readonly bool _firebaseRouteUpdatesEnabled;

    /// <summary>
    /// Re-evaluated on every read; Start, CheckNowAsync, the poll loop, apply and reconciliation
    /// each check it again instead of caching it.
    /// </summary>
    public bool IsAvailable =>
        _firebaseRouteUpdatesEnabled &&
        !_routeActivationRecoveryBlocked &&
        _backend.IsConfigured &&
        _auth.IsSignedIn;

    /// <summary>
    /// Idempotent while a token source exists: a second call returns without starting another loop.
    /// The loop task is discarded, so it must not let exceptions escape.
    /// </summary>
    public void Start()
    {
        if (!IsAvailable) return;
        CancellationToken token;
        lock (_gate)
        {
            // A loop is already running or was started and not yet stopped.
            if (_streamCts is not null) return;
            _streamCts = new CancellationTokenSource();
            token = _streamCts.Token;
        }
        _ = Task.Run(() => PollLatestUpdateLoopAsync(token));
    }

    /// <summary>
    /// The token source is swapped out under the lock and cancelled outside it, which cancels the
    /// in-flight request and the poll delay.
    /// </summary>
    public void Stop()
    {
        CancellationTokenSource? previous;
        lock (_gate)
        {
            previous = _streamCts;
            _streamCts = null;
        }
        previous?.Cancel();
        // Cleared so a signed-out session shows no offer; after the next Start the poll rebuilds
        // the offer from persisted state.
        PendingUpdate = null;
    }

    /// <summary>
    /// Posts the client version to the update endpoint and turns the response into a
    /// RouteCatalogUpdate, filling blanks with defaults: a blank title becomes "New routes
    /// available" and missing text fields become empty strings.
    /// </summary>
    public async Task CheckNowAsync(CancellationToken ct = default)
    {
        if (!IsAvailable) return;
        CatalogUpdateManifestResponse? latest;
        try
        {
            latest = await _backend.PostAsync<CatalogUpdateManifestResponse>(
                "career/catalog/update",
                BuildCatalogUpdateRequest(),
                ct);
        }
        catch (OperationCanceledException)
        {
            throw; // let the loop exit cleanly
        }
        catch
        {
            // Any other request failure is treated as no update, so a backend outage looks the
            // same as an empty response.
            return;
        }
        // A manifest without a version cannot be compared or downloaded, so it is dropped.
        if (latest is null || !latest.Available || string.IsNullOrWhiteSpace(latest.Version)) return;
        await HandleLatestManifestAsync(new RouteCatalogUpdate
        {
            Version = latest.Version,
            Title = string.IsNullOrWhiteSpace(latest.Title) ? "New routes available" : latest.Title!,
            Summary = latest.Summary ?? string.Empty,
            PublishedAtUtc = latest.PublishedAtUtc ?? string.Empty,
            RoutesDbSha256 = latest.RoutesDbSha256 ?? string.Empty,
            RoutesDbBytes = latest.RoutesDbBytes,
            CompressedBytes = latest.CompressedBytes,
            AddedRoutes = latest.AddedRoutes,
            ChangedRoutes = latest.ChangedRoutes,
            RemovedRoutes = latest.RemovedRoutes,
        }, ct);
    }

    /// <summary>
    /// CheckCanUpdate runs synchronously on the caller's thread, so its exception reaches the
    /// caller before any task starts; the rest runs on the thread pool.
    /// </summary>
    public Task ApplyPendingUpdateAsync(RouteCatalogUpdate expectedUpdate, CancellationToken ct = default)
    {
        _flightSafety.CheckCanUpdate();
        return Task.Run(() => ApplyPendingUpdateCoreAsync(expectedUpdate, ct), ct);
    }

    async Task ApplyPendingUpdateCoreAsync(RouteCatalogUpdate expectedUpdate, CancellationToken ct)
    {
        // The try starts after the wait, so cancellation while waiting throws without releasing a
        // permit that was never taken.
        await _activationGate.WaitAsync(ct);
        try
        {
        ArgumentNullException.ThrowIfNull(expectedUpdate);
        // expectedUpdate is the manifest the user reviewed; if reconciliation has since replaced
        // the pending manifest, the identity check below aborts instead of installing something
        // unreviewed.
        var update = PendingUpdate ?? throw new InvalidOperationException("No route update is pending.");
        if (!ManifestIdentityMatches(update, expectedUpdate))
            throw new InvalidOperationException("A newer route update is available. Review it before applying.");
        if (!IsAvailable) throw new InvalidOperationException("Route updates are not available.");
        if (string.IsNullOrWhiteSpace(update.Version)) throw new InvalidOperationException("Route update version is missing.");

        var package = await DownloadPackageAsync(update, ct);
        // A package with a blank version skips this check; otherwise it must name the manifest's
        // version, ignoring case.
        if (!string.IsNullOrWhiteSpace(package.Version) &&
            !string.Equals(package.Version, update.Version, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The route package version does not match its manifest.");

        // Backend package is transported as gzip of routes.db. The client
        // validates the SHA we expect before moving anything into place.
        byte[] dbBytes;
        // The whole database is decompressed in memory, so peak memory is roughly the compressed
        // plus the decompressed size.
        using (var input = new MemoryStream(package.CompressedDatabase))
        using (var gzip = new GZipStream(input, CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            await gzip.CopyToAsync(output, ct);
            dbBytes = output.ToArray();
        }
        // The hash covers the decompressed bytes. An empty RoutesDbSha256 never equals a
        // 64-character hash, so such a manifest always fails here.
        var actualHash = Sha256Hex(dbBytes);
        if (!string.Equals(actualHash, update.RoutesDbSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Downloaded route update failed integrity check.");

        // Disposed at method exit, so the scope covers writing, journaling, activation and any
        // rollback.
        using var operation = _flightSafety.BeginUpdate();
        var appData = GetMelsavioAppDataDirectory();
        var adminDir = DbRouteSource.AdminDbDirectory;
        Directory.CreateDirectory(adminDir);
        // The name carries the sanitized version and the hash, e.g. version "v 2" gives
        // routes_v_2_<hash>.db, so several downloaded databases can sit side by side and only the
        // pointer switch decides which one is active.
        var targetDbPath = Path.Combine(adminDir, "route-updates", BuildTargetDbFileName(update.Version!, actualHash));
        var backupDir = adminDir;
        var mapPath = Path.Combine(appData, "airlines_map.json");

        // Pooled connections are cleared before the backup copy and the write so readers do not
        // keep the old files open.
        await ReleaseSqliteHandlesAsync(ct);
        // Removes temp files left by an earlier interrupted atomic write.
        CleanupStaleDownloadFiles(adminDir);
        // Best effort: a backup for the same version overwrites the previous one, and a failure
        // does not stop the apply.
        BackupExistingRoutesDb(DbRouteSource.ResolveDbPath(), backupDir, update.Version!);
        // Skipped when the target already holds identical bytes, e.g. when the same package is
        // applied again.
        await WriteFileAtomicallyAsync(targetDbPath, dbBytes, ct);
        // Validation runs before the journal exists, so a bad database throws with nothing yet
        // activated and no rollback needed.
        ValidateRoutesDb(targetDbPath);

        // Captures the current pointer, map path and every persisted state field, and is saved
        // before any change, so a crash from here on is undone at the next construction.
        var journal = RouteActivationJournal.Capture(
            DbRouteSource.CaptureActiveUpdateDbPointer(),
            mapPath,
            _state.AppliedVersion,
            _state.AppliedPublishedAtUtc,
            _state.DismissedVersion,
            _state.DismissedPublishedAtUtc,
            _state.AppliedDbPath,
            _state.AppliedDbSha256,
            _state.AppliedClientVersion);
        journal.Save();

        RouteCatalogUpdate? updated = null;
        try
        {
            // The map is optional; when present it is validated before it replaces the existing
            // file.
            if (!string.IsNullOrWhiteSpace(package.AirlinesMapJson))
            {
                ValidateAirlinesMap(package.AirlinesMapJson!);
                await WriteTextAtomicallyAsync(mapPath, package.AirlinesMapJson!, ct);
            }

            // The pointer switch activates the new database; state is then rewritten to match it,
            // clearing any dismissal because the user acted on an update.
            DbRouteSource.SetActiveUpdateDb(targetDbPath);
            _state.AppliedVersion = update.Version!;
            _state.AppliedPublishedAtUtc = update.PublishedAtUtc;
            _state.DismissedVersion = string.Empty;
            _state.DismissedPublishedAtUtc = string.Empty;
            _state.AppliedDbPath = Path.GetFullPath(targetDbPath);
            _state.AppliedDbSha256 = actualHash;
            // Recording the client version lets AppliedTargetMatches distrust this state after the
            // client is replaced.
            _state.AppliedClientVersion = AppVersionInfo.Current;
            _state.Save();

            lock (_gate)
            {
                // Clears the pending manifest unless a newer one arrived meanwhile; in that case
                // updated keeps it and it is announced again after activation.
                _pendingUpdate = PendingAfterResolvingManifest(_pendingUpdate, update);
                updated = _pendingUpdate;
            }
            RefreshLocalCatalog();
            // Deleted last, so a failure in any earlier step still leaves the journal for
            // rollback.
            journal.Delete();
        }
        catch (Exception activationFailure)
        {
            lock (_gate)
                _pendingUpdate = NewestManifest(_pendingUpdate, update);
            var rollbackFailures = RollBackRouteActivation(journal);
            if (rollbackFailures.Count > 0)
            {
                // An incomplete rollback leaves files and state inconsistent, so updates stay
                // disabled; the activation failure goes first in the aggregate, followed by each
                // rollback failure.
                _routeActivationRecoveryBlocked = true;
                rollbackFailures.Insert(0, activationFailure);
                throw new AggregateException("Route update activation failed and rollback was incomplete.", rollbackFailures);
            }
            throw new InvalidOperationException(
                "Route update activation failed; the previous catalog was restored.",
                activationFailure);
        }

        // Announced outside the try, after success, so handlers see the newer manifest that is
        // still pending.
        if (updated is not null)
            RaiseUpdateAvailable(updated);
        }
        finally
        {
            _activationGate.Release();
        }
    }

    /// <summary>
    /// Uses Wait(0) so it throws at once instead of blocking while any apply or reconciliation
    /// holds the gate.
    /// </summary>
    public void DismissPendingUpdate(RouteCatalogUpdate expectedUpdate)
    {
        if (!_activationGate.Wait(0))
            throw new InvalidOperationException("A route update is currently being applied.");
        try
        {
        ArgumentNullException.ThrowIfNull(expectedUpdate);
        var update = PendingUpdate;
        // Nothing pending means nothing to dismiss.
        if (update is null) return;
        if (!ManifestIdentityMatches(update, expectedUpdate))
            throw new InvalidOperationException("A newer route update is available. Review it before dismissing.");
        // The dismissal is persisted so later polls skip this manifest and anything not newer than
        // it.
        _state.DismissedVersion = update.Version;
        _state.DismissedPublishedAtUtc = update.PublishedAtUtc;
        _state.Save();
        lock (_gate)
            _pendingUpdate = PendingAfterResolvingManifest(_pendingUpdate, update);
        }
        finally
        {
            _activationGate.Release();
        }
    }

    /// <summary>
    /// Each pass checks and then waits. Breaking because IsAvailable is false leaves _streamCts
    /// set, so Start does nothing until Stop clears it.
    /// </summary>
    async Task PollLatestUpdateLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!IsAvailable) break;
                await CheckNowAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch { /* transient HTTP issue - retry next tick */ }

            try
            {
                await Task.Delay(TimeSpan.FromMinutes(PollIntervalMinutes), ct);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    async Task HandleLatestManifestAsync(RouteCatalogUpdate latest, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(latest.Version)) return;

        // Serialize state/database reconciliation with apply. Async waiting
        // keeps the shared UI dispatcher free while an activation is in flight.
        RouteCatalogUpdate? updatedPending = null;
        // Waiting asynchronously keeps the poll from holding a thread while an apply is running.
        await _activationGate.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            // Checked again after acquiring the gate because an apply that just finished may have
            // blocked updates.
            if (!IsAvailable) return;

            // Reconciliation hashes files and opens SQLite, so it runs on the thread pool; with
            // ConfigureAwait(false) the release and the event may run on a pool thread, so
            // handlers must marshal to the UI themselves.
            updatedPending = await Task.Run(() => HandleLatestUnderActivationGate(latest), ct)
                .ConfigureAwait(false);
        }
        finally
        {
            _activationGate.Release();
        }

        // Raised after the gate is released, so a handler that calls DismissPendingUpdate does not
        // hit its Wait(0) failure.
        if (updatedPending is not null)
            RaiseUpdateAvailable(updatedPending);
    }

    /// <summary>
    /// Filters in order: local database age, applied manifest, dismissed manifest, pending
    /// manifest, matching local hash. Returns the manifest only when it became the new pending
    /// offer.
    /// </summary>
    RouteCatalogUpdate? HandleLatestUnderActivationGate(RouteCatalogUpdate latest)
    {
        // A manifest not newer than the local database's meta.generated_at is never offered.
        if (!IsManifestNewerThanLocalCatalog(latest, TryReadLocalCatalogGeneratedAtUtc()))
            return null;

        var appliedManifest = StateManifest(_state.AppliedVersion, _state.AppliedPublishedAtUtc);
        // Same version as the applied one: offer nothing if the recorded target still proves it;
        // otherwise forget the applied record and evaluate the manifest as new.
        if (string.Equals(_state.AppliedVersion, latest.Version, StringComparison.OrdinalIgnoreCase))
        {
            if (AppliedTargetMatches(latest))
                return null;

            // Discard only this applied-version state when the state
            // pointer/hash does not prove this exact target. Keep an
            // unrelated dismissed version.
            _state.AppliedVersion = string.Empty;
            _state.AppliedPublishedAtUtc = string.Empty;
            _state.AppliedDbPath = string.Empty;
            _state.AppliedClientVersion = string.Empty;
            _state.AppliedDbSha256 = string.Empty;
            try
            {
                // A save failure is only logged; the in-memory state stays cleared for this run.
                _state.Save();
            }
            catch (Exception saveError)
            {
                Console.Error.WriteLine($"[Melsavio] could not persist route-target reconciliation: {saveError.Message}");
            }
            appliedManifest = null;
        }
        else if (CompareManifestRecency(latest, appliedManifest) <= 0)
        {
            return null;
        }

        var dismissedManifest = StateManifest(_state.DismissedVersion, _state.DismissedPublishedAtUtc);
        // A dismissed version is skipped by name even when its timestamps differ, and so is
        // anything not newer than the dismissed manifest.
        if (string.Equals(_state.DismissedVersion, latest.Version, StringComparison.OrdinalIgnoreCase) ||
            CompareManifestRecency(latest, dismissedManifest) <= 0)
            return null;

        lock (_gate)
        {
            // Checked before hashing the local database so an already pending offer costs no file
            // read.
            if (CompareManifestRecency(latest, _pendingUpdate) <= 0)
                return null;
        }

        var localCatalogPath = TryResolveLocalRoutesDbPath();
        // The local database already has the manifest's hash, so it is recorded as applied and
        // nothing is offered.
        if (TryMarkMatchingLocalCatalogApplied(latest, localCatalogPath, _state))
        {
            _state.Save();
            lock (_gate)
                _pendingUpdate = PendingAfterResolvingManifest(_pendingUpdate, latest);
            return null;
        }

        lock (_gate)
        {
            // Comparing inside the same lock that assigns means the assignment never replaces a
            // newer pending manifest.
            if (CompareManifestRecency(latest, _pendingUpdate) <= 0)
                return null;
            _pendingUpdate = latest;
        }
        return latest;
    }

    /// <summary>
    /// The delegate is read once, then each subscriber is called separately; a failing one is
    /// logged by exception type only and the rest still run.
    /// </summary>
    void RaiseUpdateAvailable(RouteCatalogUpdate update)
    {
        var subs = UpdateAvailable;
        if (subs is null) return;
        foreach (var sub in subs.GetInvocationList().Cast<Action<RouteCatalogUpdate>>())
        {
            try { sub(update); }
            catch (Exception ex) { Console.Error.WriteLine($"[Melsavio] route-update observer failed: {ex.GetType().Name}"); }
        }
    }

    /// <summary>
    /// Builds a version-only manifest, so PublishedAtUtc is null in the comparison.
    /// </summary>
    internal static RouteCatalogUpdate? PendingAfterResolvingVersion(
        RouteCatalogUpdate? current,
        string? resolvedVersion) =>
        PendingAfterResolvingManifest(
            current,
            new RouteCatalogUpdate { Version = resolvedVersion });

    /// <summary>
    /// E.g. if pending is the manifest just applied, comparison is 0 and it is cleared; if a newer
    /// one is pending, comparison is positive and it is kept.
    /// </summary>
    internal static RouteCatalogUpdate? PendingAfterResolvingManifest(
        RouteCatalogUpdate? current,
        RouteCatalogUpdate resolved)
    {
        // Clear only a pending manifest that is not newer than the one
        // reconciliation consumed; keep a newer pending update.
        return CompareManifestRecency(current, resolved) <= 0 ? null : current;
    }

    /// <summary>
    /// Ties keep current, so an equally recent candidate does not replace it.
    /// </summary>
    internal static RouteCatalogUpdate? NewestManifest(
        RouteCatalogUpdate? current,
        RouteCatalogUpdate candidate) =>
        CompareManifestRecency(candidate, current) <= 0 ? current : candidate;

    /// <summary>
    /// Two manifests match only when all four fields are equal after trimming, ignoring case; null
    /// fields match each other, but a null manifest never matches.
    /// </summary>
    internal static bool ManifestIdentityMatches(
        RouteCatalogUpdate? left,
        RouteCatalogUpdate? right) =>
        left is not null &&
        right is not null &&
        string.Equals(left.Version?.Trim(), right.Version?.Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.PublishedAtUtc?.Trim(), right.PublishedAtUtc?.Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.PackagePath?.Trim(), right.PackagePath?.Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.RoutesDbSha256?.Trim(), right.RoutesDbSha256?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Orders manifests: null first, then the 14-digit version timestamp or else the publish time,
    /// then the publish time alone, then the version text. E.g. "abc" against "ABC" with no times
    /// ties ignoring case, then Ordinal ranks 'a' (97) above 'A' (65), so the result is positive.
    /// </summary>
    internal static int CompareManifestRecency(RouteCatalogUpdate? left, RouteCatalogUpdate? right)
    {
        // The same reference, including both null, is equal.
        if (ReferenceEquals(left, right)) return 0;
        if (left is null) return -1;
        if (right is null) return 1;

        var leftVersionTime = ParseAdminVersionUtc(left.Version);
        var rightVersionTime = ParseAdminVersionUtc(right.Version);
        var leftTime = leftVersionTime ?? ParsePublishedUtc(left.PublishedAtUtc);
        var rightTime = rightVersionTime ?? ParsePublishedUtc(right.PublishedAtUtc);
        var comparison = CompareNullableTimestamp(leftTime, rightTime);
        if (comparison != 0) return comparison;

        comparison = CompareNullableTimestamp(
            ParsePublishedUtc(left.PublishedAtUtc),
            ParsePublishedUtc(right.PublishedAtUtc));
        if (comparison != 0) return comparison;

        // A same-time comparison is ambiguous; fall back to the version text.
        comparison = StringComparer.OrdinalIgnoreCase.Compare(left.Version?.Trim(), right.Version?.Trim());
        return comparison != 0
            ? comparison
            : StringComparer.Ordinal.Compare(left.Version?.Trim(), right.Version?.Trim());
    }

    /// <summary>
    /// A missing timestamp sorts before any present one; two missing ones are equal.
    /// </summary>
    static int CompareNullableTimestamp(DateTimeOffset? left, DateTimeOffset? right)
    {
        if (!left.HasValue) return right.HasValue ? -1 : 0;
        if (!right.HasValue) return 1;
        return left.Value.CompareTo(right.Value);
    }

    /// <summary>
    /// Only exactly yyyyMMddHHmmss parses, read as UTC; any other version text yields null and
    /// falls back to the publish time.
    /// </summary>
    static DateTimeOffset? ParseAdminVersionUtc(string? value)
    {
        if (!DateTimeOffset.TryParseExact(
                value?.Trim(),
                "yyyyMMddHHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var parsed))
            return null;
        return parsed;
    }

    /// <summary>
    /// A value without an offset is read as UTC; unparseable text yields null.
    /// </summary>
    static DateTimeOffset? ParsePublishedUtc(string? value) =>
        DateTimeOffset.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// A blank version gives null, which sorts oldest, so any manifest compares as newer than a
    /// missing record.
    /// </summary>
    static RouteCatalogUpdate? StateManifest(string version, string publishedAtUtc) =>
        string.IsNullOrWhiteSpace(version)
            ? null
            : new RouteCatalogUpdate { Version = version, PublishedAtUtc = publishedAtUtc };

    /// <summary>
    /// Runs on every auth change; Start and Stop are both idempotent, so repeated events are
    /// harmless.
    /// </summary>
    void OnAuthChanged()
    {
        if (_auth.IsSignedIn) Start();
        else Stop();
    }

    async Task<DownloadedRoutePackage> DownloadPackageAsync(RouteCatalogUpdate update, CancellationToken ct)
    {
        // Requests the package by trimmed version and client version; the response body is the raw
        // gzip bytes.
        var packageBytes = await _backend.PostForBytesAsync(
            "career/catalog/package",
            BuildCatalogPackageRequest(update.Version!),
            ct);
        if (packageBytes.Length == 0)
            throw new InvalidOperationException("Route update package was empty.");
        // The package takes its version from the manifest, and its last argument is an empty
        // string.
        return new DownloadedRoutePackage(update.Version!, packageBytes, string.Empty);
    }

    internal static IReadOnlyDictionary<string, string> BuildCatalogUpdateRequest() =>
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["clientVersion"] = AppVersionInfo.Current,
        };

    internal static IReadOnlyDictionary<string, string> BuildCatalogPackageRequest(string version) =>
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["version"] = version?.Trim() ?? string.Empty,
            ["clientVersion"] = AppVersionInfo.Current,
        };

    /// <summary>
    /// A missing source database means there is nothing to back up.
    /// </summary>
    static void BackupExistingRoutesDb(string sourceDbPath, string backupDir, string version)
    {
        try
        {
            if (!File.Exists(sourceDbPath)) return;
            Directory.CreateDirectory(backupDir);
            var backup = Path.Combine(backupDir, $"routes_before_update_{SanitizeFileName(version)}.db");
            // Skips the copy when the active database already is the backup file, which File.Copy
            // could not overwrite with itself.
            if (string.Equals(Path.GetFullPath(sourceDbPath), Path.GetFullPath(backup), StringComparison.OrdinalIgnoreCase))
                return;
            File.Copy(sourceDbPath, backup, overwrite: true);
        }
        catch
        {
            // Backup is best-effort only.
        }
    }

    /// <summary>
    /// Writes to a uniquely named temp file in the target's directory, then moves it over the
    /// target, so readers see either the old or the complete new file. Identical content is left
    /// untouched.
    /// </summary>
    static async Task WriteFileAtomicallyAsync(string destination, byte[] bytes, CancellationToken ct)
    {
        var existingHash = TryHashFile(destination);
        var newHash = Sha256Hex(bytes);
        if (string.Equals(existingHash, newHash, StringComparison.OrdinalIgnoreCase))
            return;

        var directory = Path.GetDirectoryName(destination) ?? Environment.CurrentDirectory;
        Directory.CreateDirectory(directory);
        // The .download suffix matches the pattern CleanupStaleDownloadFiles deletes, so temp
        // files orphaned by a crash are removed on the next apply.
        var tmp = Path.Combine(directory, $"{Path.GetFileName(destination)}.{Guid.NewGuid():N}.download");
        try
        {
            await using (var stream = new FileStream(
                tmp,
                new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    Options = FileOptions.WriteThrough | FileOptions.Asynchronous,
                    BufferSize = 80 * 1024,
                }))
            {
                await stream.WriteAsync(bytes.AsMemory(), ct);
                await stream.FlushAsync(ct);
                // Flush(true) also flushes operating-system buffers to disk before the move.
                stream.Flush(true);
            }
            // Same-directory move with overwrite replaces the target in one step.
            File.Move(tmp, destination, overwrite: true);
        }
        catch
        {
            // Removes the partial temp file and rethrows the original error.
            TryDelete(tmp);
            throw;
        }
    }

    /// <summary>
    /// Encoding.UTF8.GetBytes emits no byte-order mark.
    /// </summary>
    static Task WriteTextAtomicallyAsync(string destination, string text, CancellationToken ct) =>
        WriteFileAtomicallyAsync(destination, System.Text.Encoding.UTF8.GetBytes(text), ct);

    /// <summary>
    /// Checks only the shape: an object root with an "airlines" array; the entries themselves are
    /// not inspected.
    /// </summary>
    static void ValidateAirlinesMap(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("airlines", out var airlines) ||
                airlines.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("The route update airline map has an invalid schema.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The route update airline map is malformed.", ex);
        }
    }

    /// <summary>
    /// ClearAllPools closes pooled idle connections; the 75 ms delay honours cancellation, so a
    /// cancelled apply stops here.
    /// </summary>
    static async Task ReleaseSqliteHandlesAsync(CancellationToken ct)
    {
        try
        {
            SqliteConnection.ClearAllPools();
        }
        catch
        {
            // Clearing pools is best-effort. Short delay gives readers a chance
            // to close page handles after their SQLite pool is invalidated.
        }
        try { await Task.Delay(75, ct); }
        catch (OperationCanceledException) { throw; }
    }

    /// <summary>
    /// Opens read-only and runs, in order: integrity check, foreign-key check, minimum table sizes,
    /// an empty flights table, and per-route limits. Any other exception, such as an open failure
    /// or missing table, is wrapped as InvalidDataException.
    /// </summary>
    internal static void ValidateRoutesDb(string path)
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
            connection.Open();
            using var cmd = connection.CreateCommand();
            // Reuses cmd by overwriting its text; the table names passed in are fixed literals.
            long Count(string table) { cmd.CommandText = $"SELECT COUNT(*) FROM {table}"; return Convert.ToInt64(cmd.ExecuteScalar()); }
            cmd.CommandText = "PRAGMA integrity_check";
            var integrity = Convert.ToString(cmd.ExecuteScalar());
            if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SQLite integrity check failed: " + integrity);
            using (var foreignKeyCheck = connection.CreateCommand())
            {
                foreignKeyCheck.CommandText = "PRAGMA foreign_key_check";
                using var reader = foreignKeyCheck.ExecuteReader();
                // foreign_key_check returns one row per violation, so any row fails validation.
                if (reader.Read())
                    throw new InvalidDataException("The route update database contains foreign-key violations.");
            }
            var airlines = Count("airlines");
            var routes = Count("routes");
            var aircraft = Count("aircraft_types");
            var fleets = Count("airline_fleet");
            var flights = Count("flights");
            // Minimum sizes: e.g. 299 airlines or 19,999 routes rejects the package.
            if (airlines < 300) throw new InvalidDataException($"The route update database contains only {airlines} airlines.");
            if (routes < 20000) throw new InvalidDataException($"The route update database contains only {routes} routes.");
            if (aircraft < 100) throw new InvalidDataException($"The route update database contains only {aircraft} aircraft types.");
            if (fleets < 1000) throw new InvalidDataException($"The route update database contains only {fleets} airline fleet rows.");
            // The package must carry catalog data only; any flights row is rejected.
            if (flights != 0) throw new InvalidDataException("The route update database contains operational flight rows.");
            // Counts routes over the block-time limit or whose origin equals destination. Nulls
            // coalesce to 0 and '', so a row with both origin and destination null counts as
            // invalid.
            cmd.CommandText = """
SELECT COUNT(*)
FROM routes
WHERE cast(coalesce(block_time_min, 0) AS integer) > $maximum
   OR upper(trim(coalesce(origin, ''))) = upper(trim(coalesce(dest, '')))
""";
            // Parameters are cleared because cmd was reused by Count.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("$maximum", 2_000);
            var invalidRoutes = Convert.ToInt64(cmd.ExecuteScalar());
            if (invalidRoutes != 0)
                throw new InvalidDataException($"The route update database contains {invalidRoutes} route rows outside the consumer contract.");
        }
        catch (Exception ex) when (ex is not InvalidDataException)
        {
            throw new InvalidDataException("The route update database could not be opened or validated.", ex);
        }
    }

    /// <summary>
    /// Runs once from the constructor: honour an existing quarantine, load the journal, and roll
    /// back if one exists.
    /// </summary>
    void RecoverInterruptedRouteActivation()
    {
        if (RouteActivationJournal.HasRecoveryBlock)
        {
            _routeActivationRecoveryBlocked = true;
            Console.Error.WriteLine(
                "[Melsavio] live route updates remain disabled because a quarantined activation journal needs repair.");
            return;
        }

        RouteActivationJournal? journal;
        try
        {
            // A journal that cannot be read leaves the recovery state unknown.
            journal = RouteActivationJournal.Load();
        }
        catch (Exception loadFailure)
        {
            // Unknown recovery state: quarantine it and require a later repair/restart.
            _routeActivationRecoveryBlocked = true;
            RouteActivationJournal.QuarantineCorrupt();
            Console.Error.WriteLine(
                $"[Melsavio] route update recovery journal is unreadable; live route updates are disabled until restart/repair: {loadFailure.Message}");
            return;
        }
        // No journal means the last activation finished or never started.
        if (journal is null) return;
        var rollbackFailures = RollBackRouteActivation(journal);
        if (rollbackFailures.Count == 0)
        {
            Console.WriteLine("[Melsavio] rolled back an interrupted route catalog activation.");
            return;
        }

        // Partial rollback: updates stay off for this instance, and the journal is not deleted, so
        // the next construction tries again.
        _routeActivationRecoveryBlocked = true;
        Console.Error.WriteLine($"[Melsavio] route catalog rollback is still pending: {string.Join("; ", rollbackFailures.Select(e => e.Message))}");
    }

    /// <summary>
    /// Runs every step even after one fails, collecting failures: map, persisted state, database
    /// pointer, cache refresh. The journal is deleted only when all succeed, so a retry still has
    /// it.
    /// </summary>
    List<Exception> RollBackRouteActivation(RouteActivationJournal journal)
    {
        var failures = new List<Exception>();
        try { journal.RestoreMap(); }
        catch (Exception ex) { failures.Add(ex); }

        try
        {
            _state.AppliedVersion = journal.PreviousAppliedVersion;
            _state.AppliedPublishedAtUtc = journal.PreviousAppliedPublishedAtUtc;
            _state.DismissedVersion = journal.PreviousDismissedVersion;
            _state.DismissedPublishedAtUtc = journal.PreviousDismissedPublishedAtUtc;
            _state.AppliedDbPath = journal.PreviousAppliedDbPath;
            _state.AppliedDbSha256 = journal.PreviousAppliedDbSha256;
            _state.AppliedClientVersion = journal.PreviousAppliedClientVersion;
            _state.Save();
        }
        catch (Exception ex) { failures.Add(ex); }

        try
        {
            // The previous pointer may restore install-time files only when local admin overrides
            // are allowed or the journal was written by this same client version.
            var releaseCanRestoreOriginalInstallFiles =
                RouteCatalogOverridePolicy.AllowLocalAdminOverrides ||
                string.Equals(
                    journal.PreviousAppliedClientVersion,
                    AppVersionInfo.Current,
                    StringComparison.Ordinal);
            DbRouteSource.RestoreActiveUpdateDbPointer(journal.PreviousPointerSnapshot(releaseCanRestoreOriginalInstallFiles));
        }
        catch (Exception ex) { failures.Add(ex); }

        try { RefreshLocalCatalog(); }
        catch (Exception ex) { failures.Add(ex); }

        if (failures.Count == 0)
        {
            try { journal.Delete(); }
            catch (Exception ex) { failures.Add(ex); }
        }
        return failures;
    }

    /// <summary>
    /// Deletes the legacy temp file and every .download file under route-updates, ignoring errors.
    /// </summary>
    static void CleanupStaleDownloadFiles(string adminDir)
    {
        TryDelete(Path.Combine(adminDir, "routes.db.download"));
        var routeUpdates = Path.Combine(adminDir, "route-updates");
        if (!Directory.Exists(routeUpdates)) return;
        foreach (var file in Directory.EnumerateFiles(routeUpdates, "*.download"))
            TryDelete(file);
    }

    /// <summary>
    /// Blank becomes "unknown"; invalid file-name characters and spaces become '_', e.g. "v 1/2"
    /// gives "v_1_2".
    /// </summary>
    static string SanitizeFileName(string value)
    {
        var sanitized = string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
            sanitized = sanitized.Replace(invalid, '_');
        return sanitized.Replace(' ', '_');
    }

    /// <summary>
    /// The hash must be non-empty hex and is lowercased, so the same content always maps to the
    /// same file name.
    /// </summary>
    internal static string BuildTargetDbFileName(string version, string actualHash)
    {
        var normalizedHash = actualHash?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalizedHash.Length == 0 || normalizedHash.Any(c => !Uri.IsHexDigit(c)))
            throw new ArgumentException("A hexadecimal route database hash is required.", nameof(actualHash));
        return $"routes_{SanitizeFileName(version)}_{normalizedHash}.db";
    }

    /// <summary>
    /// Returns null for a blank path, a missing file or any read failure; the whole file is read
    /// into memory to hash it.
    /// </summary>
    static string? TryHashFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return File.Exists(path) ? Sha256Hex(File.ReadAllBytes(path)) : null; }
        catch { return null; }
    }

    /// <summary>
    /// A blank manifest hash never matches, and neither does a missing file, because null differs
    /// from any string.
    /// </summary>
    internal static bool DatabaseMatchesManifestHash(string? databasePath, string? manifestDbSha256)
    {
        if (string.IsNullOrWhiteSpace(manifestDbSha256)) return false;
        return string.Equals(
            TryHashFile(databasePath),
            manifestDbSha256.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    // If the current local database already has the manifest's exact SHA,
    // there is nothing to fetch or install: the manifest is recorded as applied.
    internal static bool TryMarkMatchingLocalCatalogApplied(
        RouteCatalogUpdate manifest,
        string? currentDatabasePath,
        RouteUpdateState state)
    {
        // manifest.RoutesDbSha256 is non-blank past the hash check below, so the later Trim cannot
        // see null.
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(state);

        if (!DatabaseMatchesManifestHash(currentDatabasePath, manifest.RoutesDbSha256))
            return false;

        state.AppliedVersion = manifest.Version;
        state.AppliedPublishedAtUtc = manifest.PublishedAtUtc;
        state.DismissedVersion = string.Empty;
        state.DismissedPublishedAtUtc = string.Empty;

        // Path and client provenance survive only when state was written by this client and
        // already names this database.
        bool samePathAndReleaseClient = false;
        try
        {
            samePathAndReleaseClient =
                string.Equals(state.AppliedClientVersion, AppVersionInfo.Current, StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(state.AppliedDbPath) &&
                string.Equals(
                    Path.GetFullPath(currentDatabasePath!),
                    Path.GetFullPath(state.AppliedDbPath),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { }

        // Keep the recorded path/client provenance only when it still names
        // this database for the running client.
        if (!samePathAndReleaseClient)
        {
            state.AppliedDbPath = string.Empty;
            state.AppliedClientVersion = string.Empty;
        }

        // Stored trimmed and lowercased to match Sha256Hex output.
        state.AppliedDbSha256 = manifest.RoutesDbSha256.Trim().ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// When updates are disabled, backs up and removes the active-database pointer, airline map and
    /// route override under root, then clears applied and dismissed state. Returns a status string:
    /// UpdatesEnabled, IgnoredUnsafePointer, IgnoredUnboundPointer, NoAppliedUpdate, Retired or
    /// Failed.
    /// </summary>
    internal static DisabledRouteUpdateRetirementResult RetireDisabledPublicCatalogOverrides(
        string root,
        bool routeUpdatesEnabled = true)
    {
        if (routeUpdatesEnabled)
            return new DisabledRouteUpdateRetirementResult(
                "UpdatesEnabled", string.Empty, string.Empty, Array.Empty<string>());

        var failures = new List<string>();
        var backupDirectory = string.Empty;
        var pointerTarget = string.Empty;
        try
        {
            var normalizedRoot = Path.GetFullPath(root);
            var adminDirectory = Path.Combine(normalizedRoot, "Admin");
            var pointerPath = Path.Combine(adminDirectory, "active-routes-db.txt");
            var mapPath = Path.Combine(normalizedRoot, "airlines_map.json");
            var routeOverridePath = Path.Combine(normalizedRoot, "airline_routes.json");
            var statePath = Path.Combine(normalizedRoot, StateFileName);

            var state = RouteUpdateState.Load(normalizedRoot);
            var pointerExistedBeforeResolution = File.Exists(pointerPath);
            var pointerResolved = DbRouteSource.TryResolveActiveUpdateTarget(adminDirectory, out var resolvedPointerTarget);
            // A pointer file that exists but does not resolve is left in place untouched.
            if (pointerExistedBeforeResolution && !pointerResolved)
                return new DisabledRouteUpdateRetirementResult(
                    "IgnoredUnsafePointer", string.Empty, string.Empty, Array.Empty<string>());

            string? stateTarget = null;
            if (!string.IsNullOrWhiteSpace(state.AppliedDbPath))
            {
                var candidateTarget = Path.GetFullPath(state.AppliedDbPath);
                // A trailing separator is appended so a path under "route-updates2" does not pass
                // the prefix test for "route-updates".
                var routeUpdatesRoot = Path.GetFullPath(Path.Combine(adminDirectory, "route-updates"))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                if (candidateTarget.StartsWith(routeUpdatesRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(candidateTarget))
                    stateTarget = candidateTarget;
            }
            // A resolvable pointer that disagrees with the state's recorded target is not retired.
            if (pointerResolved && stateTarget is not null &&
                !string.Equals(resolvedPointerTarget, stateTarget, StringComparison.OrdinalIgnoreCase))
                return new DisabledRouteUpdateRetirementResult(
                    "IgnoredUnboundPointer", string.Empty, string.Empty, Array.Empty<string>());

            var hasPublicOverride = File.Exists(mapPath) || File.Exists(routeOverridePath);
            pointerTarget = pointerResolved
                ? resolvedPointerTarget
                : stateTarget ?? string.Empty;
            if (string.IsNullOrWhiteSpace(pointerTarget) && !hasPublicOverride)
                return new DisabledRouteUpdateRetirementResult(
                    "NoAppliedUpdate", string.Empty, string.Empty, Array.Empty<string>());

            // Backup folder name: applied version, else pointer file name, else
            // "unbound-overrides".
            var backupName = !string.IsNullOrWhiteSpace(state.AppliedVersion)
                ? state.AppliedVersion!
                : !string.IsNullOrWhiteSpace(pointerTarget)
                    ? Path.GetFileNameWithoutExtension(pointerTarget)
                    : "unbound-overrides";
            backupDirectory = Path.Combine(
                normalizedRoot,
                "retired-route-updates",
                SanitizeFileName(backupName));
            Directory.CreateDirectory(backupDirectory);

            // Every backup is taken before anything is deleted, so a backup conflict aborts with
            // all files still present.
            BackupBeforeRetirement(statePath, Path.Combine(backupDirectory, StateFileName));
            BackupBeforeRetirement(pointerPath, Path.Combine(backupDirectory, "active-routes-db.txt"));
            BackupBeforeRetirement(mapPath, Path.Combine(backupDirectory, "airlines_map.json"));
            BackupBeforeRetirement(routeOverridePath, Path.Combine(backupDirectory, "airline_routes.json"));

            if (File.Exists(pointerPath)) File.Delete(pointerPath);
            if (File.Exists(mapPath)) File.Delete(mapPath);
            if (File.Exists(routeOverridePath)) File.Delete(routeOverridePath);
            // State is cleared only when an applied database was found; with only override files,
            // state is kept.
            if (File.Exists(statePath) && !string.IsNullOrWhiteSpace(pointerTarget))
            {
                state.AppliedVersion = string.Empty;
                state.AppliedPublishedAtUtc = string.Empty;
                state.AppliedDbPath = string.Empty;
                state.AppliedClientVersion = string.Empty;
                state.AppliedDbSha256 = string.Empty;
                state.DismissedVersion = string.Empty;
                state.DismissedPublishedAtUtc = string.Empty;
                state.Save(normalizedRoot);
            }

            return new DisabledRouteUpdateRetirementResult(
                "Retired",
                backupDirectory,
                pointerTarget,
                Array.Empty<string>());
        }
        catch (Exception ex)
        {
            // Only the message is reported; backupDirectory and pointerTarget show how far it got.
            failures.Add(ex.Message);
            return new DisabledRouteUpdateRetirementResult(
                "Failed",
                backupDirectory,
                pointerTarget,
                failures);
        }
    }

    /// <summary>
    /// Idempotent on repeat runs: an identical backup is accepted, while a differing one throws
    /// rather than overwriting an earlier backup.
    /// </summary>
    static void BackupBeforeRetirement(string sourcePath, string backupPath)
    {
        if (!File.Exists(sourcePath)) return;
        var sourceBytes = File.ReadAllBytes(sourcePath);
        if (File.Exists(backupPath))
        {
            var existing = File.ReadAllBytes(backupPath);
            if (!existing.SequenceEqual(sourceBytes))
                throw new IOException(
                    $"Route update retirement backup already differs: {backupPath}");
            return;
        }

        RouteUpdateAtomicFile.WriteAllBytes(backupPath, sourceBytes);
    }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Each step ignores its own failure, so every cache is still invalidated when one step fails.
    /// </summary>
    void RefreshLocalCatalog()
    {
        TouchPublishSignal();
        try { DbRouteSource.Instance.Invalidate(); } catch { }
        try { RouteDataLoader.Instance.Invalidate(); } catch { }
        try { AirlineFleets.Invalidate(); } catch { }
        try
        {
            // Only the concrete AirlineService exposes a cache to invalidate.
            if (_airlineService is AirlineService local)
                local.InvalidateCache();
        }
        catch { }
    }

    static void TouchPublishSignal()
    {
        try
        {
            var appData = GetMelsavioAppDataDirectory();
            Directory.CreateDirectory(appData);
            // The file receives the current UTC tick count, so its content changes on every call.
            File.WriteAllText(Path.Combine(appData, "airlines.version"), DateTime.UtcNow.Ticks.ToString());
        }
        catch { }
    }

    static string? TryHashLocalRoutesDb()
    {
        return TryHashFile(TryResolveLocalRoutesDbPath());
    }

    /// <summary>
    /// Any resolution failure yields null, which later hash checks treat as no match.
    /// </summary>
    static string? TryResolveLocalRoutesDbPath()
    {
        try { return DbRouteSource.ResolveDbPath(); }
        catch { return null; }
    }

    /// <summary>
    /// Null local time counts as newer. A 14-digit version time must be strictly later than the
    /// local time; equal times give false. Otherwise the publish time is compared the same way.
    /// </summary>
    internal static bool IsManifestNewerThanLocalCatalog(
        RouteCatalogUpdate latest,
        DateTimeOffset? localGeneratedAtUtc)
    {
        if (localGeneratedAtUtc is null) return true;
        var versionUtc = ParseAdminVersionUtc(latest.Version);
        if (versionUtc is not null)
            return versionUtc.Value > localGeneratedAtUtc.Value.ToUniversalTime();
        if (!DateTimeOffset.TryParse(
                latest.PublishedAtUtc,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var publishedUtc))
            return true; // Unknown clock shape -> let the later hash comparison decide.

        return publishedUtc > localGeneratedAtUtc.Value.ToUniversalTime();
    }

    /// <summary>
    /// Reads generated_at from the last meta row; a missing file, table or unparseable value yields
    /// null, so the manifest is treated as newer.
    /// </summary>
    static DateTimeOffset? TryReadLocalCatalogGeneratedAtUtc()
    {
        try
        {
            var path = DbRouteSource.ResolveDbPath();
            if (!File.Exists(path)) return null;

            using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT generated_at FROM meta ORDER BY rowid DESC LIMIT 1";
            var value = Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            return DateTimeOffset.TryParse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var generatedAt)
                ? generatedAt
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Decides whether the applied-version record still proves that exact database is in use.
    /// </summary>
    bool AppliedTargetMatches(RouteCatalogUpdate update)
    {
        if (string.IsNullOrWhiteSpace(_state.AppliedDbPath))
        {
            // State without a recorded filesystem target falls back to
            // comparing the local database content.
            return
                !string.IsNullOrWhiteSpace(update.RoutesDbSha256) &&
                string.Equals(TryHashLocalRoutesDb(), update.RoutesDbSha256, StringComparison.OrdinalIgnoreCase);
        }

        // Updater-recorded state is authoritative only for the running client
        // version. A client replacement can invalidate both the path and the
        // database contents.
        if (!string.Equals(_state.AppliedClientVersion, AppVersionInfo.Current, StringComparison.Ordinal))
            return false;

        // Verify the target bytes before trusting the recorded path. This
        // prevents a stale hint from hiding a manually installed/corrupted
        // database whose public version happened to match.
        if (string.IsNullOrWhiteSpace(update.RoutesDbSha256))
            return true;

        // Requires the recorded file's hash to match, the path to be the active target or an admin
        // override, and any recorded hash to agree.
        var target = _state.AppliedDbPath!;
        return string.Equals(TryHashFile(target), update.RoutesDbSha256, StringComparison.OrdinalIgnoreCase) &&
            DbRouteSource.IsActiveUpdateTargetOrAdminOverride(target) &&
            (string.IsNullOrWhiteSpace(_state.AppliedDbSha256) ||
                string.Equals(_state.AppliedDbSha256, update.RoutesDbSha256, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Always 64 lowercase hex characters, the form stored in state and used in file names.
    /// </summary>
    static string Sha256Hex(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();

    static string GetMelsavioAppDataDirectory() => AppPaths.Root;
}
