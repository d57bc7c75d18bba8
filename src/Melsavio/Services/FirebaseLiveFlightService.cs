/*
 * Publishes the signed-in pilot's own position to a Firebase Realtime Database node and polls a
 * backend list endpoint for other pilots' markers. All of this is tied to a lease that names one
 * uid, one auth session generation, a counter and a random session id. StartSession, or
 * ReserveSession followed by CommitReservedSession, installs a lease; StartBroadcast and
 * StartListening launch the background loops; UpdatePosition feeds the shared seed that
 * BroadcastLoop copies on each cycle. Every network step rechecks that its lease is still the
 * active one and drops its result otherwise. Suspend, remove and stop cancel the loops, wait for
 * the last send, then delete the node only if it is still this session's.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// Broadcasts the signed-in user's live position to Firebase Realtime Database every ~60 s
/// and polls the backend's live-flight list every ~60 s so the UI can show other users' aircraft.
/// </summary>
public class FirebaseLiveFlightService : ILiveFlightService
{
    // Kept in one constant so disabling public alpha cross-user presence can later be a
    // product/config decision rather than removing this transport implementation.
    private const bool PublicAlphaCrossUserPresenceEnabled = true;

    private readonly IAuthService _auth;
    private readonly IHttpClientFactory _httpFactory;
    private readonly AuthConfig _config;
    private readonly LivePresenceBackendConfig _backendConfig;
    /// <summary>
    /// Fixed at construction. When false, StartListening and GetFlightTrailAsync refuse,
    /// StartBroadcast stores the seed without launching loops, and teardown sends no DELETE.
    /// </summary>
    private readonly bool _crossUserPresenceEnabled;
    /// <summary>
    /// Clock used only for snapshot staleness; BroadcastLoop stamps T from DateTimeOffset.UtcNow
    /// directly.
    /// </summary>
    private readonly Func<long> _utcNowUnixMilliseconds;
    /// <summary>
    /// Seconds between PUTs in BroadcastLoop; ListenSeconds is the poll period in ListenLoop.
    /// </summary>
    private const int BroadcastSeconds = 60;
    private const int ListenSeconds = 60;
    /// <summary>
    /// Cap on entries per snapshot: the envelope check rejects larger arrays, and the parser
    /// returns an empty list as soon as it reaches element 501.
    /// </summary>
    private const int MaxVisibleFlights = 500;
    // Must remain >= 4 × the longest cadence and <= the backend's live freshness window.
    private const long StaleMs = 300_000;
    /// <summary>
    /// Maximum decoded characters accepted from a list response and by both snapshot parsers; the
    /// trail request passes its own 30,000 limit instead.
    /// </summary>
    private const int MaxSnapshotJsonCharacters = 1_000_000;
    /// <summary>
    /// Single child under liveFlights/{uid}, so every session of one uid writes the same node; the
    /// session id check in DeleteNodeAsync keeps one session from removing another's write.
    /// </summary>
    private const string PresenceSlot = "current";
    /// <summary>
    /// Serializes the public lease actions end to end, including the callback run by
    /// TryRunLeaseAction; wherever both locks are held, this one is taken before _lock.
    /// </summary>
    private readonly object _actionGate = new();
    /// <summary>
    /// Guards the mutable fields below; held only for short reads and writes, with events and
    /// network calls made after it is released.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Incremented for each new lease, so two leases with equal uid and auth generation still
    /// differ.
    /// </summary>
    private long _leaseGeneration;
    /// <summary>
    /// Incremented for each reservation, giving every reservation handed out its own number.
    /// </summary>
    private long _reservationGeneration;
    /// <summary>
    /// The reservation awaiting commit, or default; cleared by a commit, a cancel, a failed commit
    /// of it, or a successful direct StartSession.
    /// </summary>
    private LiveFlightSessionReservation _pendingReservation;
    /// <summary>
    /// Authority for every lease check; set to default by StopSessionAsync, which makes every
    /// outstanding lease stale.
    /// </summary>
    private LiveFlightLease _activeLease;
    /// <summary>
    /// ID token captured when the lease was created; replaced only by RefreshLeaseTokenAsync, and
    /// only when auth still reports that same token for the lease's generation.
    /// </summary>
    private string _activeToken = string.Empty;
    /// <summary>
    /// Identifies which lease the pending teardown belongs to, so a later suspend or remove for the
    /// same lease returns the running task instead of starting a second one.
    /// </summary>
    private LiveFlightLease _presenceTeardownLease;
    // Only one vacate teardown may be outstanding for the current session.
    private Task _presenceTeardownTask = Task.CompletedTask;
    /// <summary>
    /// Mutable broadcast seed; null until StartBroadcast, and reset by suspend, remove, stop and
    /// new sessions, which makes UpdatePosition a no-op.
    /// </summary>
    private LiveFlight? _me;
    /// <summary>
    /// Not disposed when teardown detaches it, because BroadcastLoop may still be observing its
    /// token; QuiesceBroadcastAndDeleteAsync disposes it after the loop ends.
    /// </summary>
    private CancellationTokenSource? _broadcastCts;
    private Task? _broadcastTask;
    /// <summary>
    /// Completed by the first valid position, so BroadcastLoop never PUTs before it has
    /// coordinates.
    /// </summary>
    private TaskCompletionSource<bool>? _firstPositionReady;
    /// <summary>
    /// Non-null while a ListenLoop runs for the active lease.
    /// </summary>
    private CancellationTokenSource? _listenCts;
    /// <summary>
    /// Last raised values, kept so the same message is not raised twice in a row.
    /// </summary>
    private string? _lastBroadcastIssue;
    private string? _lastSnapshotIssue;
    /// <summary>
    /// Clock reading of the last good snapshot, with 0 meaning unset; HandleSnapshotFailure treats
    /// 0 as now, so a failure streak starts its 300,000 ms window at its first failure.
    /// </summary>
    private long _lastSuccessfulSnapshotAtUnixMs;
    /// <summary>
    /// True after one empty list was published for the current stale streak; later failures do not
    /// republish it until a poll succeeds.
    /// </summary>
    private bool _staleSnapshotCleared;

    /// <summary>
    /// Production entry point: loads both configs and uses the compile-time presence switch and the
    /// system clock.
    /// </summary>
    public FirebaseLiveFlightService(IAuthService auth, IHttpClientFactory httpFactory)
        : this(auth,
               httpFactory,
               AuthConfig.Load(),
               LivePresenceBackendConfig.Load(),
               PublicAlphaCrossUserPresenceEnabled)
    {
    }

    internal FirebaseLiveFlightService(IAuthService auth,
        IHttpClientFactory httpFactory,
        AuthConfig config)
        : this(auth,
               httpFactory,
               config,
               // Unit tests use the explicit constructor; never consult an ambient
               // developer environment. Tests that exercise backend calls override this.
               new LivePresenceBackendConfig { LivePresenceApiUrl = "https://backend.invalid/" },
               PublicAlphaCrossUserPresenceEnabled)
    {
    }

    internal FirebaseLiveFlightService(IAuthService auth,
        IHttpClientFactory httpFactory,
        AuthConfig config,
        LivePresenceBackendConfig backendConfig)
        : this(auth, httpFactory, config, backendConfig,
               PublicAlphaCrossUserPresenceEnabled)
    {
    }

    /// <summary>
    /// Lets tests inject the clock that drives snapshot staleness in HandleSnapshotFailure and
    /// PublishSuccessfulSnapshot.
    /// </summary>
    internal FirebaseLiveFlightService(IAuthService auth,
        IHttpClientFactory httpFactory,
        AuthConfig config,
        LivePresenceBackendConfig backendConfig,
        Func<long> utcNowUnixMilliseconds)
        : this(auth, httpFactory, config, backendConfig,
               PublicAlphaCrossUserPresenceEnabled, utcNowUnixMilliseconds)
    {
    }

    /// <summary>
    /// Every other constructor ends here. Null dependencies throw ArgumentNullException, and a null
    /// clock falls back to DateTimeOffset.UtcNow in milliseconds.
    /// </summary>
    private FirebaseLiveFlightService(IAuthService auth,
        IHttpClientFactory httpFactory,
        AuthConfig config,
        LivePresenceBackendConfig backendConfig,
        bool crossUserPresenceEnabled,
        Func<long>? utcNowUnixMilliseconds = null)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _backendConfig = backendConfig
            ?? throw new ArgumentNullException(nameof(backendConfig));
        _crossUserPresenceEnabled = crossUserPresenceEnabled;
        _utcNowUnixMilliseconds = utcNowUnixMilliseconds
            ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// True only when presence is enabled, an RTDB URL and a backend base URI are configured, and
    /// auth reports a signed-in user; it checks no lease.
    /// </summary>
    public bool IsAvailable =>
           _crossUserPresenceEnabled
        && !string.IsNullOrWhiteSpace(_config.RtdbUrl)
        && _backendConfig.BaseUri is not null
        && _auth.IsSignedIn;

    /// <summary>
    /// Raised outside _lock together with the lease that produced the list, so subscribers can
    /// ignore stale leases; an empty list is raised once when traffic turns stale.
    /// </summary>
    public event Action<LiveFlightLease, IReadOnlyList<LiveFlight>>? OthersUpdated;

    /// <summary>
    /// Null clears the issue; each new session raises null for its lease.
    /// </summary>
    public event Action<LiveFlightLease, string?>? BroadcastIssueChanged;

    /// <summary>
    /// Raised with the stale message when traffic is cleared, and with null when a later successful
    /// poll removes it.
    /// </summary>
    public event Action<LiveFlightLease, string?>? SnapshotIssueChanged;

    /// <summary>
    /// Checks the uid and auth generation, runs the optional owner callback, then installs a new
    /// lease. Any failure returns default without changing state.
    /// </summary>
    public LiveFlightLease StartSession(string expectedUid,
        long expectedAuthSessionGeneration,
        Func<bool>? tryReserveOwner = null)
    {
        lock (_actionGate)
        {
            // Trims the uid so surrounding whitespace cannot yield a different node path; null
            // becomes empty and is rejected.
            var uid = expectedUid?.Trim() ?? string.Empty;
            if (uid.Length == 0
                || expectedAuthSessionGeneration <= 0
                || !TryCaptureExpectedAuthBinding(
                    uid, expectedAuthSessionGeneration, out _))
            {
                return default;
            }

            // The owner callback runs only after the auth check passed, and inside _actionGate, so
            // no other lease action interleaves with it.
            if (tryReserveOwner is not null && !tryReserveOwner())
            {
                return default;
            }

            var lease = StartSessionUnderActionGate(uid,
                expectedAuthSessionGeneration);
            // Starting a lease directly supersedes any pending two-phase reservation.
            if (lease.IsValid)
            {
                _pendingReservation = default;
            }
            return lease;
        }
    }

    /// <summary>
    /// First phase of a two-step start: checks auth, runs the owner callback, checks auth again,
    /// and records a numbered reservation without touching the active lease. Returns default if any
    /// step fails.
    /// </summary>
    public LiveFlightSessionReservation ReserveSession(string expectedUid,
        long expectedAuthSessionGeneration,
        Func<bool> tryReserveOwner)
    {
        if (tryReserveOwner is null)
        {
            return default;
        }

        lock (_actionGate)
        {
            var uid = expectedUid?.Trim() ?? string.Empty;
            if (uid.Length == 0
                || expectedAuthSessionGeneration <= 0
                || !TryCaptureExpectedAuthBinding(
                    uid, expectedAuthSessionGeneration, out _)
                || !tryReserveOwner()
                // Do not trust a reservation across the supplier re-entry it
                // performs to touch RetryStore and reduce replay state.
                || !TryCaptureExpectedAuthBinding(
                    uid, expectedAuthSessionGeneration, out _))
            {
                return default;
            }

            // Pre-increment gives 1 to the first reservation; each later reservation gets a higher
            // number.
            var reservation = new LiveFlightSessionReservation(
                uid, expectedAuthSessionGeneration, ++_reservationGeneration);
            _pendingReservation = reservation;
            return reservation;
        }
    }

    public LiveFlightLease CommitReservedSession(
        LiveFlightSessionReservation reservation,
        Func<bool> proveReservedOwner)
    {
        if (!reservation.IsValid || proveReservedOwner is null)
        {
            return default;
        }

        lock (_actionGate)
        {
            // All three must hold, in order: still the pending reservation, auth binding
            // unchanged, and the owner proof succeeding. The proof callback is skipped when an
            // earlier check fails.
            if (!IsExactReservation(reservation)
                || !TryCaptureExpectedAuthBinding(
                    reservation.Uid, reservation.AuthSessionGeneration, out _)
                || !proveReservedOwner())
            {
                // A failed commit of the pending reservation consumes it, so a retry needs a new
                // ReserveSession; a reservation that is no longer pending leaves the newer one in
                // place.
                if (IsExactReservation(reservation))
                {
                    _pendingReservation = default;
                }
                return default;
            }

            // StartSessionUnderActionGate checks auth again and may still return default; the
            // reservation is cleared either way.
            var lease = StartSessionUnderActionGate(
                reservation.Uid, reservation.AuthSessionGeneration);
            if (IsExactReservation(reservation))
            {
                _pendingReservation = default;
            }
            return lease;
        }
    }

    /// <summary>
    /// Drops the reservation only while it is still the pending one, so an older reservation cannot
    /// cancel a newer one.
    /// </summary>
    public void CancelReservedSession(LiveFlightSessionReservation reservation)
    {
        if (!reservation.IsValid)
        {
            return;
        }

        lock (_actionGate)
        {
            if (IsExactReservation(reservation))
            {
                _pendingReservation = default;
            }
        }
    }

    /// <summary>
    /// Compares against the single pending slot; IsValid is required, so default never matches.
    /// </summary>
    private bool IsExactReservation(LiveFlightSessionReservation reservation)
        => reservation.IsValid && reservation == _pendingReservation;

    /// <summary>One locked commit: no selected/active context mismatch window.</summary>
    private LiveFlightLease StartSessionUnderActionGate(string expectedUid,
        long expectedAuthSessionGeneration)
    {
        // Repeats the callers' checks because CommitReservedSession reaches here with stored
        // reservation data rather than fresh input.
        var uid = expectedUid?.Trim() ?? string.Empty;
        if (uid.Length == 0
            || expectedAuthSessionGeneration <= 0
            || !TryCaptureExpectedAuthBinding(
                uid, expectedAuthSessionGeneration, out _))
        {
            return default;
        }

        // Old state is copied out under _lock and torn down after release, so cancellation
        // callbacks and task scheduling never run inside the lock.
        CancellationTokenSource? oldBroadcast;
        Task? oldBroadcastTask;
        CancellationTokenSource? oldListen;
        LiveFlightLease oldLease;
        string oldToken;
        Task? oldTeardownTask;
        LiveFlightLease lease;
        lock (_lock)
        {
            // Auth is read again inside _lock, and the token captured here becomes the lease's
            // credential for writes and polls.
            if (!TryCaptureExpectedAuthBinding(
                uid, expectedAuthSessionGeneration, out var token))
            {
                return default;
            }

            oldBroadcast = _broadcastCts;
            oldBroadcastTask = _broadcastTask;
            oldListen = _listenCts;
            oldLease = _activeLease;
            oldToken = _activeToken;
            // Overlapping aircraft sessions for one UID share RTDB/backend presence; do not let a
            // late tail/cleanup task issue an old request while the replacement runs.
            oldTeardownTask = _presenceTeardownLease == oldLease
                && !_presenceTeardownTask.IsCompleted
                ? _presenceTeardownTask
                : null;
            // The 32-character hex session id is written to RTDB as sid and later compared by
            // DeleteNodeAsync, so only this session's write can be deleted.
            lease = new LiveFlightLease(
                uid,
                expectedAuthSessionGeneration,
                ++_leaseGeneration,
                Guid.NewGuid().ToString("N"));
            _activeLease = lease;
            _activeToken = token;
            _me = null;
            _broadcastCts = null;
            _broadcastTask = null;
            _firstPositionReady = null;
            _listenCts = null;
            _lastBroadcastIssue = null;
            _lastSnapshotIssue = null;
            // Starts the stale window at lease creation, so failed polls in the first 300,000 ms
            // do not clear markers.
            _lastSuccessfulSnapshotAtUnixMs = _utcNowUnixMilliseconds();
            _staleSnapshotCleared = false;
        }

        // The old broadcast source is only cancelled here; the teardown task disposes it after the
        // old BroadcastLoop exits.
        Cancel(oldBroadcast);
        CancelAndDispose(oldListen);
        if (oldLease.IsValid)
        {
            // Fire-and-forget: waits for any earlier teardown of the old lease and for the old
            // loop, then deletes the old node only if it still carries the old session id.
            _ = QuiesceBroadcastAndDeleteAsync(
                oldLease, oldToken, oldBroadcast, oldBroadcastTask, oldTeardownTask);
        }
        else
        {
            // With no old lease there is no teardown task to own this source, so it is disposed
            // here.
            Dispose(oldBroadcast);
        }

        // Clears any broadcast issue shown for the previous lease; it is raised unconditionally,
        // bypassing the dedupe in SetBroadcastIssue.
        RaiseBroadcastIssue(lease, null);
        return lease;
    }

    /// <summary>
    /// Runs under _actionGate, so it cannot interleave with suspend, remove or a new session.
    /// </summary>
    public bool StartBroadcast(LiveFlightLease lease, LiveFlight initial)
    {
        lock (_actionGate)
        {
            return StartBroadcastUnderActionGate(lease, initial);
        }
    }

    /// <summary>
    /// Starts only the polling loop. While a non-cancelled listen source exists it returns true
    /// without starting a second loop.
    /// </summary>
    public bool StartListening(LiveFlightLease lease)
    {
        CancellationTokenSource? listenCts;
        lock (_actionGate)
        {
            lock (_lock)
            {
                if (!_crossUserPresenceEnabled
                    || _backendConfig.BaseUri is null
                    || !IsExactLeaseOwnerLocked(lease, requireCurrentAuth: true))
                {
                    return false;
                }
                if (_listenCts is { IsCancellationRequested: false })
                {
                    return true;
                }

                listenCts = new CancellationTokenSource();
                _listenCts = listenCts;
            }

            // Launched after _lock is released but still inside _actionGate, so StopSessionAsync,
            // which also takes _actionGate, sees and cancels this source.
            _ = ListenLoop(lease, listenCts.Token);
            return true;
        }
    }

    /// <summary>
    /// Validates the seed, then either refreshes the running broadcast in place or starts a new
    /// loop, and starts listening if no listen source exists.
    /// </summary>
    private bool StartBroadcastUnderActionGate(LiveFlightLease lease, LiveFlight initial)
    {
        // With presence enabled, both the RTDB URL and the backend URI are needed. A seed uid must
        // be empty or equal the lease uid, and the username must pass canonical validation for
        // this uid, which yields the name actually sent.
        if (initial == null
            || _crossUserPresenceEnabled
                && (string.IsNullOrWhiteSpace(_config.RtdbUrl)
                    || _backendConfig.BaseUri is null)
            || (!string.IsNullOrEmpty(initial.Uid)
                && !string.Equals(
                    initial.Uid, lease.Uid, StringComparison.Ordinal))
            || !IsValidBroadcastSeed(initial)
            || !UsernamePolicy.TryValidateCanonical(
                initial.Username, lease.Uid,
                out var me, out _))
        {
            return false;
        }

        CancellationTokenSource? oldBroadcast = null;
        CancellationTokenSource? broadcastCts = null;
        TaskCompletionSource<bool>? firstPositionReady = null;
        CancellationTokenSource? listenCts = null;
        var preserveExistingBroadcast = false;
        lock (_lock)
        {
            if (!IsExactLeaseOwnerLocked(lease, requireCurrentAuth: true))
            {
                return false;
            }
            // Re-selection during Vacate waits for deletion to finish; start fresh afterward.
            if (_presenceTeardownLease == lease
                && !_presenceTeardownTask.IsCompleted)
            {
                return false;
            }

            // A live loop is reused rather than restarted, so re-entering keeps its cadence and
            // does not wait again for a first position that already arrived.
            var existingBroadcast = _broadcastCts;
            if (existingBroadcast is { IsCancellationRequested: false }
                && _broadcastTask is { IsCompleted: false })
            {
                var refreshedSeed = CopyLiveFlight(
                    initial, lease.Uid, lease.SessionId, me);
                // Aircraft/FPL re-entry may be restored before a valid position. Keep sending
                // the last valid position until the supplier can provide a newer one.
                if (IsMissingBroadcastPosition(refreshedSeed.Lat, refreshedSeed.Lon)
                    && _me is { } existingSeed
                    && HasBroadcastPosition(existingSeed.Lat, existingSeed.Lon))
                {
                    refreshedSeed.Lat = existingSeed.Lat;
                    refreshedSeed.Lon = existingSeed.Lon;
                    refreshedSeed.Hdg = existingSeed.Hdg;
                }

                _me = refreshedSeed;
                preserveExistingBroadcast = true;
                // Reuses the existing signal; if it was already completed, the loop is past its
                // wait and keeps running.
                firstPositionReady = _firstPositionReady ??= NewPositionSignal();
            }
            else
            {
                // A source that exists but was cancelled, or whose task has finished, is replaced
                // here and disposed after the lock is released.
                oldBroadcast = _broadcastCts;
                broadcastCts = new CancellationTokenSource();
                _broadcastCts = broadcastCts;
                _me = CopyLiveFlight(initial, lease.Uid, lease.SessionId, me);
                firstPositionReady = NewPositionSignal();
                _firstPositionReady = firstPositionReady;
            }
            // Listening starts together with broadcasting only if no listen source exists.
            if (_crossUserPresenceEnabled && _listenCts is null)
            {
                listenCts = new CancellationTokenSource();
                _listenCts = listenCts;
            }
        }

        CancelAndDispose(oldBroadcast);

        // A seed carrying only NaN coordinates leaves the signal open; the first valid
        // UpdatePosition completes it and releases BroadcastLoop.
        if (HasBroadcastPosition(initial.Lat, initial.Lon))
        {
            firstPositionReady!.TrySetResult(true);
        }
        // Goes through the dedupe, so nothing is raised when no issue was recorded for this lease.
        SetBroadcastIssue(lease, null);
        // With presence disabled, the seed is kept for username and position updates, but no
        // network loop runs.
        if (!_crossUserPresenceEnabled)
        {
            return true;
        }
        if (listenCts is not null)
        {
            _ = ListenLoop(lease, listenCts.Token);
        }
        if (!preserveExistingBroadcast)
        {
            // BroadcastLoop is started outside _lock. The task is recorded only if no later call
            // replaced the source or the lease meanwhile; otherwise it ends through its cancelled
            // token.
            var broadcastTask = BroadcastLoop(lease, firstPositionReady!.Task, broadcastCts!.Token);
            lock (_lock)
            {
                if (ReferenceEquals(_broadcastCts, broadcastCts)
                    && IsExactLeaseOwnerLocked(lease, requireCurrentAuth: false))
                {
                    _broadcastTask = broadcastTask;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Requires the exact active lease and an unchanged auth binding.
    /// </summary>
    public bool IsLeaseCurrent(LiveFlightLease lease) =>
        IsExactLeaseOwner(lease, requireCurrentAuth: true);

    /// <summary>
    /// Runs the caller's action while holding _actionGate, so no other lease action can start
    /// between the lease check and the action. Returns false without running it for a null action
    /// or a stale lease.
    /// </summary>
    public bool TryRunLeaseAction(LiveFlightLease lease, Action action)
    {
        if (action is null)
        {
            return false;
        }

        lock (_actionGate)
        {
            lock (_lock)
            {
                if (!IsExactLeaseOwnerLocked(lease, requireCurrentAuth: true))
                {
                    return false;
                }
            }

            // Runs outside _lock but inside _actionGate; exceptions from the action propagate to
            // the caller.
            action();
            return true;
        }
    }

    public void UpdatePosition(LiveFlightLease lease,
        double lat, double lon, double hdg)
    {
        // Rejects NaN, infinities and out-of-range coordinates instead of clamping them; heading
        // only needs to be finite.
        if (!double.IsFinite(lat) || lat is < -90.0 or > 90.0 ||
            !double.IsFinite(lon) || lon is < -180.0 or > 180.0 ||
            !double.IsFinite(hdg))
        {
            return;
        }
        // Wraps any finite heading into [0, 360): -30 gives ((-30 % 360) + 360) % 360 = 330, and
        // 725 gives (5 + 360) % 360 = 5.
        var normalizedHeading = ((hdg % 360.0) + 360.0) % 360.0;
        TaskCompletionSource<bool>? firstPositionReady = null;
        lock (_actionGate)
        lock (_lock)
        {
            // Ignored until StartBroadcast has created a seed for this lease.
            if (!IsExactLeaseOwnerLocked(lease, requireCurrentAuth: true) || _me is null)
            {
                return;
            }
            _me.Lat = lat;
            _me.Lon = lon;
            _me.Hdg = normalizedHeading;
            firstPositionReady = _firstPositionReady;
        }

        // Completed outside the lock; the signal runs continuations asynchronously, so
        // BroadcastLoop does not resume on this thread.
        firstPositionReady?.TrySetResult(true);
    }

    /// <summary>
    /// Changes the username on the active seed, and only when the active lease's uid matches; the
    /// next broadcast cycle sends it.
    /// </summary>
    public bool UpdateActiveUsername(string expectedUid,
        string canonicalUsername)
    {
        var uid = expectedUid?.Trim() ?? string.Empty;
        // Validation runs before any lock is taken and returns the canonical form that is stored.
        if (!UsernamePolicy.TryValidateCanonical(canonicalUsername, uid, out var canonical, out _))
        {
            return false;
        }

        lock (_actionGate)
        lock (_lock)
        {
            if (_me is null
                || !_activeLease.IsValid
                || !string.Equals(_activeLease.Uid, uid, StringComparison.Ordinal)
                || !IsExactLeaseOwnerLocked(_activeLease, requireCurrentAuth: true))
            {
                return false;
            }
            _me.Username = canonical;
            return true;
        }
    }

    /// <summary>
    /// Fetches one marker's trail from the backend for the active lease. Returns null when presence
    /// is disabled, the marker id is malformed, the lease is stale, or any HTTP or parse step
    /// fails; only cancellation of the caller's token propagates.
    /// </summary>
    public async Task<LiveFlightTrailHistory?> GetFlightTrailAsync(
        LiveFlightLease lease,
        string markerId,
        CancellationToken ct = default)
    {
        // Marker ids must be exactly 32 lowercase hex characters, the same shape the snapshot
        // parser accepts.
        if (!_crossUserPresenceEnabled
            || markerId is not { Length: 32 }
            || markerId.Any(character => character is not
                ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        {
            return null;
        }

        string token;
        lock (_lock)
        {
            if (!IsExactLeaseOwnerLocked(lease, requireCurrentAuth: true))
            {
                return null;
            }
            token = _activeToken;
        }

        var backendUri = _backendConfig.BaseUri;
        if (string.IsNullOrWhiteSpace(token) || backendUri is null)
        {
            return null;
        }

        try
        {
            var http = _httpFactory.CreateClient();
            // POST with the marker id in a JSON body rather than in the URL.
            using var request = new HttpRequestMessage(
                HttpMethod.Post, new Uri(backendUri, "live-flights/trail"))
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(new { markerId }),
                    System.Text.Encoding.UTF8,
                    "application/json"),
            };
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.AcceptEncoding.Add(
                new System.Net.Http.Headers.StringWithQualityHeaderValue("gzip"));
            if (!string.IsNullOrWhiteSpace(_backendConfig.PublicApiKey))
            {
                request.Headers.TryAddWithoutValidation(
                    "X-Melsavio-Client-Key", _backendConfig.PublicApiKey);
            }

            // ResponseHeadersRead lets the status and the lease be checked before the body is
            // streamed.
            using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct);
            // Checked again after the round trip, so a result for a lease replaced while waiting
            // is dropped.
            if (!IsExactLeaseOwner(lease, requireCurrentAuth: true) || !response.IsSuccessStatusCode)
            {
                return null;
            }
            // Reads at most 30,000 decoded characters; a larger or unreadable body gives null,
            // which ParseFlightTrailResponse rejects.
            var json = await ReadSnapshotJsonAsync(response, ct, 30_000);
            if (!IsExactLeaseOwner(lease, requireCurrentAuth: true))
            {
                return null;
            }
            return ParseFlightTrailResponse(json);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancellation propagates; any other OperationCanceledException,
            // such as an HttpClient timeout, falls to the catch below and yields null.
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts only an object with exactly these five keys, contract version 1, non-negative
    /// timestamps, and a trail string that decodes to count points. A positive count with
    /// capturedAtMs 0 is rejected, and updatedAtMs is checked but not returned.
    /// </summary>
    internal static LiveFlightTrailHistory? ParseFlightTrailResponse(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > 30_000)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !HasExactProperties(
                    root, "v", "count", "trail", "updatedAtMs", "capturedAtMs")
                || !root.TryGetProperty("v", out var version)
                || !version.TryGetInt32(out var contractVersion)
                || contractVersion != 1
                || !root.TryGetProperty("count", out var count)
                || !count.TryGetInt32(out var pointCount)
                || !root.TryGetProperty("trail", out var trail)
                || trail.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("updatedAtMs", out var updatedAt)
                || !updatedAt.TryGetInt64(out var updatedAtMs)
                || updatedAtMs < 0
                || !root.TryGetProperty("capturedAtMs", out var capturedAt)
                || !capturedAt.TryGetInt64(out var capturedAtMs)
                || capturedAtMs < 0
                || (pointCount > 0 && capturedAtMs == 0)
                || !LiveFlightPolyline.TryDecode(
                    trail.GetString(), pointCount, out var points))
            {
                return null;
            }

            return new LiveFlightTrailHistory(points, capturedAtMs);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stops publishing for the lease but keeps the lease, listening and snapshot state; returns
    /// the teardown task, or the one already running for this lease.
    /// </summary>
    public Task SuspendBroadcastAsync(LiveFlightLease lease)
    {
        lock (_actionGate)
        {
        CancellationTokenSource? broadcast;
        Task? broadcastTask;
        string token;
        Task teardown;
        lock (_lock)
        {
            // Does not require current auth, so teardown still works after sign-out has changed
            // the auth generation.
            if (!IsExactLeaseOwnerLocked(lease, requireCurrentAuth: false))
            {
                return Task.CompletedTask;
            }
            if (_presenceTeardownLease == lease
                && !_presenceTeardownTask.IsCompleted)
            {
                // A second suspend or remove while a teardown is running shares that task instead
                // of issuing another DELETE.
                return _presenceTeardownTask;
            }
            broadcast = _broadcastCts;
            broadcastTask = _broadcastTask;
            token = _activeToken;
            _me = null;
            _broadcastCts = null;
            _broadcastTask = null;
            _firstPositionReady = null;
            _lastBroadcastIssue = null;
        }

        Cancel(broadcast);
        // Created outside _lock and recorded afterward; _actionGate keeps any other suspend or
        // remove from observing the gap.
        teardown = QuiesceBroadcastAndDeleteAsync(
            lease, token, broadcast, broadcastTask);
        lock (_lock)
        {
            _presenceTeardownLease = lease;
            _presenceTeardownTask = teardown;
        }
        return teardown;
        }
    }

    /// <summary>
    /// Like SuspendBroadcastAsync, but also stops listening and resets the snapshot staleness
    /// state, while leaving the lease active.
    /// </summary>
    public Task RemovePresenceAsync(LiveFlightLease lease)
    {
        lock (_actionGate)
        {
        CancellationTokenSource? broadcast;
        Task? broadcastTask;
        CancellationTokenSource? listen;
        string token;
        Task teardown;
        lock (_lock)
        {
            if (!IsExactLeaseOwnerLocked(lease, requireCurrentAuth: false))
            {
                return Task.CompletedTask;
            }
            if (_presenceTeardownLease == lease
                && !_presenceTeardownTask.IsCompleted)
            {
                return _presenceTeardownTask;
            }
            broadcast = _broadcastCts;
            broadcastTask = _broadcastTask;
            listen = _listenCts;
            token = _activeToken;

            // Keep the lease/session authoritative: disabling the user's live map
            // must stop publishing and clear their own marker, but must not advance
            // auth generation or discard unrelated in-flight manual reports.
            _me = null;
            _broadcastCts = null;
            _broadcastTask = null;
            _firstPositionReady = null;
            _listenCts = null;
            _lastBroadcastIssue = null;
            _lastSnapshotIssue = null;
            // 0 means unset, so a later failure streak starts its window at its own first failure.
            _lastSuccessfulSnapshotAtUnixMs = 0;
            _staleSnapshotCleared = false;
        }

        Cancel(broadcast);
        CancelAndDispose(listen);
        teardown = QuiesceBroadcastAndDeleteAsync(
            lease, token, broadcast, broadcastTask);
        lock (_lock)
        {
            _presenceTeardownLease = lease;
            _presenceTeardownTask = teardown;
        }
        return teardown;
        }
    }

    /// <summary>
    /// Retires the lease so every later check for it fails, then cancels both loops. The returned
    /// task waits for the last send and any pending teardown, then deletes this session's node.
    /// </summary>
    public Task StopSessionAsync(LiveFlightLease lease)
    {
        CancellationTokenSource? broadcast;
        Task? broadcastTask;
        CancellationTokenSource? listen;
        string token;
        Task? teardown;
        lock (_actionGate)
        {
            lock (_lock)
            {
                if (!IsExactLeaseOwnerLocked(lease, requireCurrentAuth: false))
                {
                    return Task.CompletedTask;
                }

                broadcast = _broadcastCts;
                broadcastTask = _broadcastTask;
                listen = _listenCts;
                token = _activeToken;
                // An unfinished teardown for this lease is chained, so its DELETE completes before
                // this one starts.
                teardown = _presenceTeardownLease == lease
                    && !_presenceTeardownTask.IsCompleted
                    ? _presenceTeardownTask
                    : null;

                // Retire every authority before returning. The patient best-effort DELETE
                // may finish in the background without sharing/resurrecting state.
                _activeLease = default;
                _activeToken = string.Empty;
                _me = null;
                _broadcastCts = null;
                _broadcastTask = null;
                _firstPositionReady = null;
                _listenCts = null;
                _lastBroadcastIssue = null;
                _lastSnapshotIssue = null;
                _lastSuccessfulSnapshotAtUnixMs = 0;
                _staleSnapshotCleared = false;
            }

            Cancel(broadcast);
            CancelAndDispose(listen);
        }

        // Runs after _actionGate is released, so a new session may start while this delete is
        // pending; the sid check in DeleteNodeAsync keeps this delete off the new session's write.
        return QuiesceBroadcastAndDeleteAsync(
            lease, token, broadcast, broadcastTask, teardown);
    }

    /// <summary>
    /// Lets the best-effort broadcaster's current send (up to HttpClient timeout) finish
    /// before a PUT-null, so a final blocked loop iteration cannot re-publish the pilot.
    /// </summary>
    private async Task QuiesceBroadcastAndDeleteAsync(
        LiveFlightLease lease,
        string token,
        CancellationTokenSource? broadcast,
        Task? broadcastTask,
        Task? priorTeardown = null)
    {
        // Waits first for the earlier teardown, then for the broadcast loop, so deletes for one
        // lease run in order and no PUT from this lease lands after the DELETE below.
        try
        {
            if (priorTeardown is not null)
            {
                // Errors from the prior teardown do not stop this one.
                try { await priorTeardown.ConfigureAwait(false); }
                catch { /* prior delete best-effort */ }
            }

            if (broadcastTask is not null)
            {
                try { await broadcastTask.ConfigureAwait(false); }
                catch { /* cancellation or delegate failure — still clean up */ }
            }
        }
        finally
        {
            // Disposed in finally, so the source is released even if awaiting throws.
            Dispose(broadcast);
        }

        // A mode-only presence lease has no RTDB subject and must not send a stray DELETE.
        if (_crossUserPresenceEnabled)
        {
            // Uses CancellationToken.None, so the delete is not cut short by the lease ending,
            // only by HttpClient's own timeout.
            await DeleteNodeAsync(lease, token, CancellationToken.None)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits for the first valid position, then every cycle copies the seed under _lock, stamps T,
    /// and PUTs it when it has a valid position. Exits when the lease goes stale or the token is
    /// cancelled; any other exception also ends the loop silently.
    /// </summary>
    private async Task BroadcastLoop(
        LiveFlightLease lease,
        Task firstPositionReady,
        CancellationToken ct)
    {
        try
        {
            // WaitAsync lets cancellation end the wait even if no position ever arrives.
            await firstPositionReady.WaitAsync(ct);

            while (true)
            {
                LiveFlight? me;
                string token;
                lock (_lock)
                {
                    if (!IsExactLeaseOwnerLocked(lease, requireCurrentAuth: true))
                    {
                        return;
                    }
                    // A copy is sent so UpdatePosition can change _me while the PUT is in flight.
                    me = _me is null
                        ? null
                        : CopyLiveFlight(_me, lease.Uid, lease.SessionId, _me.Username);
                    token = _activeToken;
                    if (me != null)
                    {
                        // This local timestamp is kept on the seed; the RTDB write itself carries
                        // a server-timestamp placeholder instead.
                        me.T = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        _me.T = me.T;
                    }
                }
                // A seed still without coordinates skips the PUT but keeps the cadence.
                if (me != null && HasBroadcastPosition(me.Lat, me.Lon))
                    await PutNodeAsync(lease, me, token, ct);

                // The delay starts after the PUT returns, so the period is 60 s plus the request
                // time.
                await Task.Delay(TimeSpan.FromSeconds(BroadcastSeconds), ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch { /* swallow errors */ }
    }

    /// <summary>
    /// Writes the seed to liveFlights/{uid}/current with a PUT and reports each outcome through
    /// SetBroadcastIssue; a 401 schedules a token refresh so the next cycle can retry.
    /// </summary>
    private async Task PutNodeAsync(
        LiveFlightLease lease,
        LiveFlight me,
        string token,
        CancellationToken ct)
    {
        try
        {
            if (!IsExactLeaseOwner(lease, requireCurrentAuth: true))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(token))
            {
                SetBroadcastIssue(lease,
                    "Live-map authentication is unavailable.");
                return;
            }

            var http = _httpFactory.CreateClient();
            var authArg = Uri.EscapeDataString(token);
            // The escaped token goes in the auth query parameter; print=silent asks RTDB for an
            // empty success response.
            var url = $"{_config.RtdbUrl.TrimEnd('/')}/liveFlights/{Uri.EscapeDataString(lease.Uid)}/{PresenceSlot}.json" +
                      $"?auth={authArg}&print=silent";

            // Serialized through the write payload, so only its listed fields are sent and t
            // becomes a server timestamp.
            var payload = JsonSerializer.Serialize(new LiveFlightWritePayload(me));
            using var req = new HttpRequestMessage(HttpMethod.Put, url)
            {
                Content = new StringContent(
                    payload,
                    System.Text.Encoding.UTF8,
                    "application/json")
            };

            // Uses the loop's token, so cancelling the broadcast source aborts an in-flight PUT.
            using var resp = await http.SendAsync(req, ct);
            if (!IsExactLeaseOwner(lease, requireCurrentAuth: true))
            {
                return;
            }
            if (resp.IsSuccessStatusCode)
            {
                SetBroadcastIssue(lease, null);
                return;
            }

            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                SetBroadcastIssue(lease,
                    "Live-map authentication expired; retrying.");
                // Fire-and-forget; if the refreshed token is accepted, the next cycle uses it.
                _ = RefreshLeaseTokenAsync(lease);
                return;
            }

            SetBroadcastIssue(lease,
                $"Live-map broadcast was rejected (HTTP {(int)resp.StatusCode}).");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Teardown cancelled this attempt; a replacement lease owns auth and state.
        }
        catch (HttpRequestException)
        {
            // Live map is auxiliary; the recorder/replay path must keep working.
            SetBroadcastIssue(lease,
                "Live-map broadcast is temporarily unavailable.");
        }
        catch
        {
            SetBroadcastIssue(lease, "Live-map broadcast failed.");
        }
    }

    /// <summary>
    /// Reads the node with an ETag and deletes it with If-Match only when the stored sid equals
    /// this lease's session id, so a newer session's write is never removed. A 412 means the node
    /// changed between read and delete, and it is left alone.
    /// </summary>
    private async Task DeleteNodeAsync(
        LiveFlightLease lease,
        string token,
        CancellationToken ct)
    {
        try
        {
            // A default lease, a missing token or a missing RTDB URL skips cleanup quietly.
            if (!lease.IsValid
                || string.IsNullOrWhiteSpace(token)
                || string.IsNullOrWhiteSpace(_config.RtdbUrl))
            {
                return;
            }

            var http = _httpFactory.CreateClient();
            var url = $"{_config.RtdbUrl.TrimEnd('/')}/liveFlights/{Uri.EscapeDataString(lease.Uid)}/{PresenceSlot}.json" +
                      $"?auth={Uri.EscapeDataString(token)}";
            using var readReq = new HttpRequestMessage(HttpMethod.Get, url);
            // With this header set to true, Firebase returns the node's ETag in the response.
            readReq.Headers.TryAddWithoutValidation("X-Firebase-ETag", "true");
            using var readResp = await http.SendAsync(readReq, ct);
            if (readResp.StatusCode == HttpStatusCode.Unauthorized)
            {
                SetBroadcastIssue(lease, "Live-map cleanup authentication expired.");
                return;
            }
            if (!readResp.IsSuccessStatusCode)
            {
                return;
            }

            var json = await readResp.Content.ReadAsStringAsync(ct);
            LiveFlight? current;
            try
            {
                // A node that was already removed reads as JSON null, giving null here, which
                // fails the sid check below.
                current = JsonSerializer.Deserialize<LiveFlight>(json);
            }
            catch
            {
                return;
            }
            // Continues only when the node belongs to this session and the response carried an
            // ETag.
            if (!string.Equals(current?.Sid, lease.SessionId, StringComparison.Ordinal)
                || !readResp.Headers.TryGetValues("ETag", out var values))
            {
                return;
            }
            var etag = values.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(etag))
            {
                return;
            }

            using var deleteReq = new HttpRequestMessage(HttpMethod.Delete, url);
            deleteReq.Headers.TryAddWithoutValidation("If-Match", etag);
            using var resp = await http.SendAsync(deleteReq, ct);
            if (resp.IsSuccessStatusCode)
            {
                return;
            }
            if (resp.StatusCode == HttpStatusCode.PreconditionFailed)
            {
                return;
            }
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                SetBroadcastIssue(lease, "Live-map cleanup authentication expired.");
                return;
            }
            SetBroadcastIssue(lease,
                $"Live-map cleanup was rejected (HTTP {(int)resp.StatusCode}).");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Teardown cancelled cleanup; a replacement lease owns presence state.
        }
        catch (HttpRequestException)
        {
            SetBroadcastIssue(lease, "Live-map cleanup is temporarily unavailable.");
        }
        catch
        {
            SetBroadcastIssue(lease, "Live-map cleanup failed.");
        }
    }

    /// <summary>
    /// Polls once at start and then on each 60 s tick; cancellation from WaitForNextTickAsync is
    /// swallowed by the filtered catch below.
    /// </summary>
    private async Task ListenLoop(
        LiveFlightLease lease,
        CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(ListenSeconds));

            // Poll the aggregate endpoint once immediately then on a steady interval.
            await PollOthersAsync(lease, ct);

            while (await timer.WaitForNextTickAsync(ct))
                await PollOthersAsync(lease, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch { /* swallow errors */ }
    }

    /// <summary>
    /// Runs one poll: reads the token under _lock, POSTs to live-flights/list, then passes the
    /// parsed list to PublishSuccessfulSnapshot or reports the failure to HandleSnapshotFailure.
    /// Every non-cancellation exception counts as a failure.
    /// </summary>
    private async Task PollOthersAsync(
        LiveFlightLease lease,
        CancellationToken ct)
    {
        try
        {
            string token;
            lock (_lock)
            {
                if (!IsExactLeaseOwnerLocked(lease, requireCurrentAuth: true))
                {
                    return;
                }
                token = _activeToken;
            }

            var backendUri = _backendConfig.BaseUri;
            if (string.IsNullOrWhiteSpace(token) || backendUri is null)
            {
                HandleSnapshotFailure(lease);
                return;
            }

            var http = _httpFactory.CreateClient();
            // The body is a fixed JSON object; entries come back with or without the mc key, and
            // the parser accepts both shapes.
            using var req = new HttpRequestMessage(
                HttpMethod.Post,
                new Uri(backendUri, "live-flights/list"))
            {
                Content = new StringContent(
                    "{\"memberBadges\":1}",
                    System.Text.Encoding.UTF8,
                    "application/json")
            };
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.AcceptEncoding.Add(
                new System.Net.Http.Headers.StringWithQualityHeaderValue("gzip"));
            if (!string.IsNullOrWhiteSpace(_backendConfig.PublicApiKey))
            {
                req.Headers.TryAddWithoutValidation(
                    "X-Melsavio-Client-Key", _backendConfig.PublicApiKey);
            }

            using var resp = await http.SendAsync(req, ct);
            // A lease replaced during the request drops the response without counting a failure
            // against the new lease.
            if (!IsExactLeaseOwner(lease, requireCurrentAuth: true))
            {
                return;
            }
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The refresh is started without waiting for it; this poll still counts as a
                // failure.
                _ = RefreshLeaseTokenAsync(lease);
                HandleSnapshotFailure(lease);
                return;
            }
            if (!resp.IsSuccessStatusCode)
            {
                HandleSnapshotFailure(lease);
                return;
            }

            // Null means too large or unreadable; caller cancellation rethrows instead of arriving
            // here.
            var json = await ReadSnapshotJsonAsync(resp, ct);
            if (json is null)
            {
                HandleSnapshotFailure(lease);
                return;
            }
            // Checked separately because ParseLiveFlightSnapshot returns an empty list for a bad
            // envelope, which would otherwise publish as a successful snapshot with no traffic.
            if (!HasValidLiveFlightSnapshotEnvelope(json))
            {
                HandleSnapshotFailure(lease);
                return;
            }
            // Invalid entries are skipped, so a valid envelope may publish fewer markers than it
            // carried, or none at all.
            var parsed = ParseLiveFlightSnapshot(json);
            PublishSuccessfulSnapshot(lease, parsed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch
        {
            HandleSnapshotFailure(lease);
        }
    }

    // Tests drive the production per-attempt path without waiting 60 s per poll.
    internal Task PollOthersOnceAsync(LiveFlightLease lease,
        CancellationToken ct = default) =>
        PollOthersAsync(lease, ct);

    /// <summary>
    /// Records the success time, re-arms the stale clear, and raises the list, plus a null issue if
    /// one was showing. Handlers are read under _lock and invoked after it, and their exceptions
    /// are swallowed.
    /// </summary>
    private void PublishSuccessfulSnapshot(LiveFlightLease lease, IReadOnlyList<LiveFlight> list)
    {
        Action<LiveFlightLease, IReadOnlyList<LiveFlight>>? handler;
        Action<LiveFlightLease, string?>? issueHandler = null;
        lock (_lock)
        {
            if (!IsExactLeaseOwnerLocked(lease, requireCurrentAuth: true))
            {
                return;
            }
            _lastSuccessfulSnapshotAtUnixMs = _utcNowUnixMilliseconds();
            _staleSnapshotCleared = false;
            if (_lastSnapshotIssue is not null)
            {
                _lastSnapshotIssue = null;
                issueHandler = SnapshotIssueChanged;
            }
            handler = OthersUpdated;
        }
        // Both handlers run outside _lock, so a subscriber that calls back into this service does
        // not find _lock held.
        try { handler?.Invoke(lease, list); }
        catch { }
        try { issueHandler?.Invoke(lease, null); }
        catch { }
    }

    /// <summary>
    /// Counts a failed poll against the stale window; within 300,000 ms of the last success nothing
    /// happens. Past it, an empty list is raised once per streak, and the issue message is raised
    /// only when it differs from the last one.
    /// </summary>
    private void HandleSnapshotFailure(LiveFlightLease lease)
    {
        Action<LiveFlightLease, IReadOnlyList<LiveFlight>>? handler = null;
        Action<LiveFlightLease, string?>? issueHandler = null;
        lock (_lock)
        {
            if (!IsExactLeaseOwnerLocked(lease, requireCurrentAuth: true))
            {
                return;
            }

            var now = _utcNowUnixMilliseconds();
            if (_lastSuccessfulSnapshotAtUnixMs <= 0)
            {
                _lastSuccessfulSnapshotAtUnixMs = now;
            }
            // Example: with the last success at 1,000,000 ms, a failure at 1,300,000 is still
            // inside the window, while one at 1,300,001 clears markers.
            if (now - _lastSuccessfulSnapshotAtUnixMs <= StaleMs)
            {
                return;
            }
            // One empty clear rearms only after a fresh overlay succeeds.
            if (!_staleSnapshotCleared)
            {
                _staleSnapshotCleared = true;
                handler = OthersUpdated;
            }
            const string issue =
                "Live-map traffic is temporarily unavailable; old pilot markers were cleared.";
            // Raised only when it differs from the recorded message, so repeated failures stay
            // silent.
            if (!string.Equals(_lastSnapshotIssue, issue,
                StringComparison.Ordinal))
            {
                _lastSnapshotIssue = issue;
                issueHandler = SnapshotIssueChanged;
            }
        }
        // An empty array is raised as the cleared list.
        try { handler?.Invoke(lease, Array.Empty<LiveFlight>()); }
        catch { }
        try
        {
            issueHandler?.Invoke(lease,
                "Live-map traffic is temporarily unavailable; old pilot markers were cleared.");
        }
        catch { }
    }

    /// <summary>
    /// Asks auth for a fresh session and adopts its token only if the uid matches the lease, the
    /// lease is still active, and auth's current token for the lease's generation is the same
    /// string.
    /// </summary>
    private async Task RefreshLeaseTokenAsync(
        LiveFlightLease lease)
    {
        try
        {
            if (!IsExactLeaseOwner(lease, requireCurrentAuth: true))
            {
                return;
            }
            // Awaited outside both locks; the lease may change meanwhile, which the locked check
            // below catches.
            var user = await _auth.EnsureFreshSessionAsync();
            var token = user?.IdToken ?? string.Empty;
            if (string.Equals(user?.Uid?.Trim(), lease.Uid, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(token))
            {
                lock (_actionGate)
                lock (_lock)
                {
                    // requireCurrentAuth is false because the binding check right after reads auth
                    // again and also compares the token.
                    if (IsExactLeaseOwnerLocked(lease, requireCurrentAuth: false)
                        && TryCaptureExpectedAuthBinding(
                            lease.Uid, lease.AuthSessionGeneration, out var expectedToken)
                        && string.Equals(expectedToken, token, StringComparison.Ordinal))
                    {
                        _activeToken = token;
                    }
                }
            }
        }
        catch
        {
            // The pending request already failed; the next broadcast/poll will retry.
        }
    }

    /// <summary>
    /// Records and raises a broadcast issue only when it differs from the last one for the active
    /// lease; stale leases are ignored.
    /// </summary>
    private void SetBroadcastIssue(LiveFlightLease lease, string? issue)
    {
        Action<LiveFlightLease, string?>? handler;
        lock (_lock)
        {
            if (!IsExactLeaseOwnerLocked(lease, requireCurrentAuth: false)
                || string.Equals(_lastBroadcastIssue, issue, StringComparison.Ordinal))
            {
                return;
            }
            _lastBroadcastIssue = issue;
            handler = BroadcastIssueChanged;
        }

        RaiseBroadcastIssue(lease, issue, handler);
    }

    /// <summary>
    /// Non-empty issues are also written to standard error; an exception from a subscriber never
    /// reaches the caller.
    /// </summary>
    private void RaiseBroadcastIssue(
        LiveFlightLease lease,
        string? issue,
        Action<LiveFlightLease, string?>? changed = null)
    {
        // When no handler was captured, the event is read at raise time.
        changed ??= BroadcastIssueChanged;
        if (!string.IsNullOrWhiteSpace(issue))
        {
            Console.Error.WriteLine("[Melsavio] " + issue);
        }
        try { changed?.Invoke(lease, issue); }
        catch { /* presentation feedback only */ }
    }

    private bool IsExactLeaseOwner(
        LiveFlightLease lease,
        bool requireCurrentAuth)
    {
        lock (_lock)
        {
            return IsExactLeaseOwnerLocked(lease, requireCurrentAuth);
        }
    }

    /// <summary>
    /// The caller must hold _lock. The lease must match the active lease field for field; with
    /// requireCurrentAuth, auth must also report the lease's uid and generation with a non-empty
    /// token.
    /// </summary>
    private bool IsExactLeaseOwnerLocked(
        LiveFlightLease lease,
        bool requireCurrentAuth)
    {
        if (!IsExactLeaseOwner(lease, _activeLease))
        {
            return false;
        }
        if (!requireCurrentAuth)
        {
            return true;
        }

        // The generation is read before and after CurrentUser; a difference means auth changed
        // during the read, and the check fails.
        var sessionBefore = _auth.SessionGeneration;
        var user = _auth.CurrentUser;
        var sessionAfter = _auth.SessionGeneration;
        return sessionBefore == sessionAfter
            && IsExpectedAuthBinding(
                lease.Uid, lease.AuthSessionGeneration, user, sessionAfter);
    }

    /// <summary>
    /// Compares every field, including the random session id; an invalid lease on either side
    /// fails.
    /// </summary>
    internal static bool IsExactLeaseOwner(LiveFlightLease lease, LiveFlightLease current) =>
        lease.IsValid
        && current.IsValid
        && lease.AuthSessionGeneration == current.AuthSessionGeneration
        && lease.Generation == current.Generation
        && string.Equals(lease.SessionId, current.SessionId, StringComparison.Ordinal)
        && string.Equals(lease.Uid, current.Uid, StringComparison.Ordinal);

    /// <summary>
    /// A pure check: a positive and matching generation, trimmed uid equality, a non-empty expected
    /// uid, and a non-empty token.
    /// </summary>
    internal static bool IsExpectedAuthBinding(string expectedUid,
        long expectedSessionGeneration,
        AuthUser? current,
        long currentSessionGeneration) =>
        current is not null
        && !string.IsNullOrWhiteSpace(expectedUid)
        && expectedSessionGeneration > 0
        && currentSessionGeneration == expectedSessionGeneration
        && string.Equals(current.Uid?.Trim(), expectedUid.Trim(), StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(current.IdToken);

    /// <summary>
    /// Uses the same two-read generation check as IsExactLeaseOwnerLocked and also returns the
    /// current ID token, or empty when there is no user.
    /// </summary>
    private bool TryCaptureExpectedAuthBinding(string expectedUid,
        long expectedSessionGeneration,
        out string token)
    {
        var sessionBefore = _auth.SessionGeneration;
        var user = _auth.CurrentUser;
        var sessionAfter = _auth.SessionGeneration;
        token = user?.IdToken ?? string.Empty;
        return sessionBefore == sessionAfter
            && IsExpectedAuthBinding(
                expectedUid, expectedSessionGeneration, user, sessionAfter);
    }

    /// <summary>
    /// Streams the body, decompressing when Content-Encoding lists gzip, in 16 KiB character
    /// chunks; returns null once the total would pass the limit or on any read error. Example: at
    /// 990,000 characters, a further 16,384 would reach 1,006,384, which exceeds 1,000,000, so it
    /// stops.
    /// </summary>
    private static async Task<string?> ReadSnapshotJsonAsync(
        HttpResponseMessage response, CancellationToken ct,
        int maximumCharacters = MaxSnapshotJsonCharacters)
    {
        // Normal in-flight teardown drops the response. Never convert that, or an
        // enumeration/decoder fault raised while responding to cancellation, into an
        // ordinary snapshot poll failure that paints an alarming stale-clear banner.
        try
        {
            await using var raw = await response.Content.ReadAsStreamAsync(ct);
            // The limit applies to decoded characters after decompression, not to bytes on the
            // wire.
            var gzip = response.Content.Headers.ContentEncoding.Any(value =>
                string.Equals(value, "gzip", StringComparison.OrdinalIgnoreCase));
            await using var gzipStream = gzip
                ? new GZipStream(raw, CompressionMode.Decompress, leaveOpen: true)
                : null;
            using var reader = new StreamReader(
                gzipStream ?? raw,
                System.Text.Encoding.UTF8,
                detectEncodingFromByteOrderMarks: false,
                16 * 1024,
                leaveOpen: true);
            var builder = new System.Text.StringBuilder();
            var buffer = new char[16 * 1024];
            while (true)
            {
                var read = await reader.ReadAsync(buffer.AsMemory(), ct);
                if (read == 0)
                {
                    break;
                }
                if (builder.Length + read > maximumCharacters)
                {
                    return null;
                }
                builder.Append(buffer, 0, read);
            }
            return builder.ToString();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks only the envelope: exactly the keys v, at, ttl and f, version 1, a positive at, ttl
    /// equal to StaleMs, and at most 500 elements in f.
    /// </summary>
    internal static bool HasValidLiveFlightSnapshotEnvelope(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxSnapshotJsonCharacters)
            return false;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // ttl must equal 300,000 exactly, tying client and backend to one freshness window.
            return root.ValueKind == JsonValueKind.Object
                && HasExactProperties(root, "v", "at", "ttl", "f")
                && root.TryGetProperty("v", out var version)
                && version.TryGetInt32(out var contractVersion)
                && contractVersion == 1
                && root.TryGetProperty("at", out var generatedAt)
                && generatedAt.TryGetInt64(out var observedAtUnixMs)
                && observedAtUnixMs > 0
                && root.TryGetProperty("ttl", out var ttl)
                && ttl.TryGetInt64(out var freshnessMs)
                && freshnessMs == StaleMs
                && root.TryGetProperty("f", out var flights)
                && flights.ValueKind == JsonValueKind.Array
                && flights.GetArrayLength() <= MaxVisibleFlights;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Repeats the envelope checks, then keeps each element that has one of the two exact key sets,
    /// deserializes, and passes every field check. Returns an empty list for a bad envelope, more
    /// than 500 elements, or any unexpected exception.
    /// </summary>
    internal static IReadOnlyList<LiveFlight> ParseLiveFlightSnapshot(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxSnapshotJsonCharacters)
            return Array.Empty<LiveFlight>();

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Here a non-integer v throws from GetInt32, and the outer catch returns an empty
            // list.
            if (root.ValueKind != JsonValueKind.Object
                || !HasExactProperties(root, "v", "at", "ttl", "f")
                || !root.TryGetProperty("v", out var version)
                || version.GetInt32() != 1
                || !root.TryGetProperty("at", out var generatedAt)
                || !generatedAt.TryGetInt64(out var observedAtUnixMs)
                || observedAtUnixMs <= 0
                || !root.TryGetProperty("ttl", out var ttl)
                || !ttl.TryGetInt64(out var freshnessMs)
                || freshnessMs != StaleMs
                || !root.TryGetProperty("f", out var flights)
                || flights.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<LiveFlight>();
            }

            var result = new List<LiveFlight>();
            // Tracks marker ids, so a repeated id keeps only its first entry.
            var markerIds = new HashSet<string>(StringComparer.Ordinal);
            var index = 0;
            foreach (var element in flights.EnumerateArray())
            {
                // Element 501 empties the whole result rather than truncating it.
                if (++index > MaxVisibleFlights)
                {
                    return Array.Empty<LiveFlight>();
                }
                // The two allowed key sets differ only by mc; when mc is absent, MemberCohort
                // stays empty, which the cohort check accepts.
                if (element.ValueKind != JsonValueKind.Object
                    || (!HasExactProperties(element,
                            "i", "u", "c", "x", "y", "h", "d", "a", "p", "r", "n",
                            "dc", "ac", "t")
                        && !HasExactProperties(element,
                            "i", "u", "c", "x", "y", "h", "d", "a", "p", "r", "n",
                            "mc", "dc", "ac", "t")))
                {
                    continue;
                }
                LiveFlightSnapshotEntry? item;
                try
                {
                    item = element.Deserialize<LiveFlightSnapshotEntry>();
                }
                catch
                {
                    // One malformed marker must not decode as a valid marker at 0,0 or
                    // hide the rest of a backend-filtered snapshot.
                    continue;
                }
                // Any failed check drops just this entry. For the timestamp window, with at =
                // 1,000,000, t must lie between 700,000 and 1,060,000 inclusive.
                if (item == null
                    || item.MarkerId is not { Length: 32 }
                    || item.MarkerId.Any(character => character is not
                        ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
                    || !markerIds.Add(item.MarkerId)
                    || !UsernamePolicy.TryValidateAuthoritativeDisplay(
                        item.Username, out var username, out _)
                    || item.Callsign is not { Length: <= 24 }
                    || !double.IsFinite(item.Latitude)
                    || item.Latitude is < -90 or > 90
                    || !double.IsFinite(item.Longitude)
                    || item.Longitude is < -180 or > 180
                    || !double.IsFinite(item.Heading)
                    || item.Heading is < 0 or >= 360
                    || !IsAirportCode(item.Departure)
                    || !IsAirportCode(item.Arrival)
                    || item.Aircraft is not { Length: <= 80 }
                    || item.Rank is not { Length: <= 32 }
                    || item.MemberNumber is < 0 or > 10_000_000
                    || item.MemberCohort is not ("" or "alpha" or "beta")
                    || !IsCountryCode(item.DepartureCountry)
                    || !IsCountryCode(item.ArrivalCountry)
                    // Backend clock skew beyond one freshness window is malformed, not
                    // a live marker the receiver should paint.
                    || item.Timestamp < observedAtUnixMs - StaleMs
                    || item.Timestamp > observedAtUnixMs + 60_000)
                    continue;

                // Country codes are recomputed from local airport data; the dc and ac values in
                // the entry are only validated.
                result.Add(new LiveFlight
                {
                    MarkerId = item.MarkerId,
                    Username = username,
                    Callsign = item.Callsign,
                    Lat = item.Latitude,
                    Lon = item.Longitude,
                    Hdg = item.Heading,
                    Dep = item.Departure,
                    Arr = item.Arrival,
                    Aircraft = item.Aircraft,
                    Rank = item.Rank,
                    MemberNumber = item.MemberNumber,
                    MemberCohort = item.MemberCohort,
                    DepCc = CountryCodeForAirport(item.Departure),
                    ArrCc = CountryCodeForAirport(item.Arrival),
                    T = item.Timestamp
                });
            }
            return result;
        }
        catch
        {
            return Array.Empty<LiveFlight>();
        }
    }

    /// <summary>
    /// Compares sorted key names, so order does not matter, but missing, extra or duplicated keys
    /// all fail.
    /// </summary>
    private static bool HasExactProperties(JsonElement element, params string[] expected) =>
        element.EnumerateObject().Select(property => property.Name)
            .OrderBy(name => name, StringComparer.Ordinal)
            .SequenceEqual(expected.OrderBy(name => name, StringComparer.Ordinal));

    /// <summary>
    /// Up to four uppercase ASCII letters or digits; an empty string passes.
    /// </summary>
    private static bool IsAirportCode(string? value) =>
        value is { Length: <= 4 } && value.All(character =>
            character is >= 'A' and <= 'Z' or >= '0' and <= '9');

    /// <summary>
    /// Empty, or exactly two lowercase ASCII letters.
    /// </summary>
    private static bool IsCountryCode(string? value) =>
        value is { Length: 0 or 2 } && value.All(character => character is >= 'a' and <= 'z');

    /// <summary>
    /// Deserialization target for one snapshot element; the short keys map to readable names, and x
    /// and y carry latitude and longitude.
    /// </summary>
    private sealed class LiveFlightSnapshotEntry
    {
        [JsonPropertyName("i")]
        public string MarkerId { get; set; } = string.Empty;
        [JsonPropertyName("u")]
        public string Username { get; set; } = string.Empty;
        [JsonPropertyName("c")]
        public string Callsign { get; set; } = string.Empty;
        [JsonPropertyName("x")]
        public double Latitude { get; set; }
        [JsonPropertyName("y")]
        public double Longitude { get; set; }
        [JsonPropertyName("h")]
        public double Heading { get; set; }
        [JsonPropertyName("d")]
        public string Departure { get; set; } = string.Empty;
        [JsonPropertyName("a")]
        public string Arrival { get; set; } = string.Empty;
        [JsonPropertyName("p")]
        public string Aircraft { get; set; } = string.Empty;
        [JsonPropertyName("r")]
        public string Rank { get; set; } = string.Empty;
        [JsonPropertyName("n")]
        public int MemberNumber { get; set; }
        [JsonPropertyName("mc")]
        public string MemberCohort { get; set; } = string.Empty;
        [JsonPropertyName("dc")]
        public string DepartureCountry { get; set; } = string.Empty;
        [JsonPropertyName("ac")]
        public string ArrivalCountry { get; set; } = string.Empty;
        [JsonPropertyName("t")]
        public long Timestamp { get; set; }
    }

    /// <summary>
    /// Asynchronous continuations keep BroadcastLoop from resuming on the thread that completes the
    /// signal.
    /// </summary>
    private static TaskCompletionSource<bool> NewPositionSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Some providers can expose a principal aircraft/destination before their first live
    /// latitude/longitude sample. Treat that exact absent-position case as a valid seed
    /// until telemetry arrives.
    /// </summary>
    private static bool IsMissingBroadcastPosition(double lat, double lon) =>
        double.IsNaN(lat) && double.IsNaN(lon);

    /// <summary>
    /// Both coordinates must be finite and in range; ±90 and ±180 themselves count as valid.
    /// </summary>
    private static bool HasBroadcastPosition(double lat, double lon) =>
        double.IsFinite(lat) && lat is >= -90 and <= 90
        && double.IsFinite(lon) && lon is >= -180 and <= 180;

    // Public broadcast validates normalized seed fields.
    private static bool IsValidBroadcastSeed(LiveFlight value) =>
        value.Callsign is { Length: <= 24 }
        && IsAirportCode(value.Dep) && IsAirportCode(value.Arr)
        && value.Aircraft is { Length: <= 80 }
        && value.Rank is { Length: <= 32 }
        && value.MemberNumber is >= 0 and <= 10_000_000
        && (IsMissingBroadcastPosition(value.Lat, value.Lon)
            || HasBroadcastPosition(value.Lat, value.Lon))
        && double.IsFinite(value.Hdg);

    /// <summary>
    /// Resolves an airport's ICAO code to the lowercase two-letter country code encoded
    /// in its flag emoji. Returns empty when the airport is unknown or the flag cannot
    /// be parsed.
    /// </summary>
    internal static string CountryCodeForAirport(string? airportCode)
    {
        try
        {
            var airport = Models.Airport.GetByIcao(airportCode ?? string.Empty);
            var flag = airport?.CountryFlag;
            if (string.IsNullOrEmpty(flag)) return string.Empty;

            // A flag is a pair of regional indicator symbols; in UTF-16 each one is the high
            // surrogate D83C followed by a low surrogate from DDE6 (A) to DDFF (Z). Example: low
            // surrogate DDEB gives 'a' + 5 = 'f'.
            Span<char> le = stackalloc char[2];
            var index = 0;
            for (var i = 0; i + 1 < flag.Length && index < le.Length; i++)
            {
                if (flag[i] != '\uD83C') continue;
                var low = flag[i + 1];
                if (low < '\uDDE6' || low > '\uDDFF') continue;
                le[index++] = (char)('a' + (low - '\uDDE6'));
                // Skips the low surrogate just consumed.
                i++;
            }
            // Anything other than exactly two letters, including an unknown airport or a lookup
            // exception, yields empty.
            return index == 2 ? new string(le) : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds a new object with uid, session id and username taken from the arguments rather than
    /// the source, recomputed country codes, and a heading wrapped into [0, 360).
    /// </summary>
    private static LiveFlight CopyLiveFlight(
        LiveFlight source, string uid, string sessionId, string username) =>
        new()
        {
            Uid = uid,
            Sid = sessionId,
            Username = username,
            Callsign = source.Callsign,
            Dep = source.Dep,
            Arr = source.Arr,
            Aircraft = source.Aircraft,
            Rank = source.Rank,
            MemberNumber = source.MemberNumber,
            MemberCohort = source.MemberCohort,
            DepCc = CountryCodeForAirport(source.Dep),
            ArrCc = CountryCodeForAirport(source.Arr),
            Lat = source.Lat,
            Lon = source.Lon,
            Hdg = ((source.Hdg % 360.0) + 360.0) % 360.0,
            T = source.T
        };

    /// <summary>
    /// Shape of the RTDB write. t is the Firebase server-value placeholder, so the stored time
    /// comes from the server, and the uid is not a field because it is already in the path.
    /// </summary>
    private sealed class LiveFlightWritePayload
    {
        [JsonPropertyName("sid")]
        public string Sid { get; }
        [JsonPropertyName("username")]
        public string Username { get; }
        [JsonPropertyName("cs")]
        public string Callsign { get; }
        [JsonPropertyName("lat")]
        public double Lat { get; }
        [JsonPropertyName("lon")]
        public double Lon { get; }
        [JsonPropertyName("hdg")]
        public double Heading { get; }
        [JsonPropertyName("dep")]
        public string Departure { get; }
        [JsonPropertyName("arr")]
        public string Arrival { get; }
        [JsonPropertyName("ac")]
        public string Aircraft { get; }
        [JsonPropertyName("rank")]
        public string Rank { get; }
        [JsonPropertyName("mn")]
        public int MemberNumber { get; }
        [JsonPropertyName("depc")]
        public string DepartureCountry { get; }
        [JsonPropertyName("arrc")]
        public string ArrivalCountry { get; }
        [JsonPropertyName("t")]
        public Dictionary<string, string> Timestamp { get; } =
            new() { [".sv"] = "timestamp" };

        public LiveFlightWritePayload(LiveFlight source)
        {
            Sid = source.Sid;
            Username = source.Username;
            Callsign = source.Callsign;
            Lat = source.Lat;
            Lon = source.Lon;
            Heading = source.Hdg;
            Departure = source.Dep;
            Arrival = source.Arr;
            Aircraft = source.Aircraft;
            Rank = source.Rank;
            MemberNumber = source.MemberNumber;
            DepartureCountry = source.DepCc;
            ArrivalCountry = source.ArrCc;
        }
    }

    /// <summary>
    /// Cancels and then disposes, swallowing exceptions from either step.
    /// </summary>
    private static void CancelAndDispose(CancellationTokenSource? source)
    {
        if (source is null)
        {
            return;
        }

        try { source.Cancel(); }
        catch { /* no usable authority remains */ }
        try { source.Dispose(); }
        catch { }
    }

    /// <summary>Cancel without disposing; another loop may still wait on its token.</summary>
    private static void Cancel(CancellationTokenSource? source)
    {
        if (source is null)
        {
            return;
        }

        try { source.Cancel(); }
        catch { /* no usable authority remains */ }
    }

    /// <summary>
    /// Used only where no loop can still be reading the token.
    /// </summary>
    private static void Dispose(CancellationTokenSource? source)
    {
        if (source is null)
        {
            return;
        }

        try { source.Dispose(); }
        catch { }
    }
}
