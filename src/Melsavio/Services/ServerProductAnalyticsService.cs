/*
 * Sends a small set of product analytics events to the backend's /analytics/record endpoint and
 * remembers which ones the server acknowledged, so repeats are skipped. Cabin audio and world
 * events each pass through their own single-slot semaphore. World events are reserved in a per-day
 * set before posting and released if delivery fails, while cabin audio and sessions are marked
 * only after acknowledgement. Flight and purchase tracking do nothing, and failures are swallowed
 * rather than thrown.
 */
using Melsavio.Models;

namespace Melsavio.Services;

public sealed class ServerProductAnalyticsService : IAnalyticsService
{
    private sealed class ProductAnalyticsRecordResponse
    {
        public bool Recorded { get; set; }
        public string EventName { get; set; } = string.Empty;
    }

    private CabinAudioSettingsSnapshot? _lastCabinSettings;
    private readonly IMelsavioBackendClient _backend;
    private readonly IAuthService _auth;

    public async Task TrackCabinAudioAsync(
        CabinAudioSettingsSnapshot settings,
        string signal = "settings",
        string playbackSource = "",
        CancellationToken ct = default)
    {
        // Uid and session generation are captured before waiting and compared again afterwards, so
        // an event queued under one sign-in is dropped if another began meanwhile.
        var uid = _auth.CurrentUser?.Uid;
        var sessionGeneration = _auth.SessionGeneration;
        if (!IsAvailable || string.IsNullOrWhiteSpace(uid)) return;
        // Set only once the semaphore is acquired, so a cancelled WaitAsync does not release a
        // slot it never took.
        var enteredCabinDelivery = false;
        try
        {
            await _cabinDelivery.WaitAsync(ct);
            enteredCabinDelivery = true;
            if (_auth.SessionGeneration != sessionGeneration ||
                !string.Equals(_auth.CurrentUser?.Uid, uid,
                    StringComparison.Ordinal))
                return;
            // The dedupe memory resets whenever the user, session generation or UTC day changes.
            var cabinContext = $"{uid}:{sessionGeneration}:{DateTime.UtcNow:yyyyMMdd}";
            if (_cabinContext != cabinContext)
            {
                _cabinContext = cabinContext;
                _lastCabinSettings = null;
                _cabinPlayback.Clear();
            }
            var playbackKey = signal + ":" + playbackSource;
            // A settings signal is skipped when settings equal the last acknowledged ones; other
            // signals are skipped only if the same key, such as "play:menu", was already recorded
            // with those settings.
            if (_lastCabinSettings == settings &&
                (signal == "settings" || _cabinPlayback.Contains(playbackKey)))
                return;
            var response = await _backend.PostAsync<ProductAnalyticsRecordResponse>(
                "/analytics/record",
                new
                {
                    uid, eventName = "cabinAudio", signal, playbackSource, settings
                }, ct);
            // State changes only for an acknowledged cabinAudio reply, so a failed post is retried
            // on the next call.
            if (response?.Recorded != true ||
                response.EventName != "cabinAudio")
                return;
            _lastCabinSettings = settings;
            if (signal != "settings")
                _cabinPlayback.Add(playbackKey);
        }
        catch
        {
            // Analytics never interrupt application behaviour.
        }
        finally
        {
            if (enteredCabinDelivery) _cabinDelivery.Release();
        }
    }

    private readonly SemaphoreSlim _cabinDelivery = new(1, 1);
    private string _cabinContext = "";
    private readonly HashSet<string> _cabinPlayback = new(StringComparer.Ordinal);
    private readonly object _sessionGate = new();
    private string _recordedSessionKey = string.Empty;
    private readonly HashSet<string> _worldEventSignals = new(StringComparer.Ordinal);
    private string _worldEventSignalDay = "";
    private readonly SemaphoreSlim _worldEventDelivery = new(1, 1);

    public ServerProductAnalyticsService(IMelsavioBackendClient backend, IAuthService auth)
    {
        _backend = backend;
        _auth = auth;
    }

    public bool IsAvailable => _backend.IsConfigured;

    public async Task TrackWorldEventAsync(
        string signal, string eventId = "", string source = "events",
        CancellationToken ct = default)
    {
        var uid = _auth.CurrentUser?.Uid;
        if (!IsAvailable || string.IsNullOrWhiteSpace(uid)) return;
        var day = DateTime.UtcNow.ToString("yyyyMMdd");
        // The key is added before sending so a concurrent duplicate returns at once; it is removed
        // when the user changed, the server did not record it, or the post threw, allowing a later
        // retry.
        var key = $"{uid}:{eventId}:{signal}:{source}";
        lock (_sessionGate)
        {
            if (_worldEventSignalDay != day)
            {
                _worldEventSignals.Clear();
                _worldEventSignalDay = day;
            }
            if (!_worldEventSignals.Add(key)) return;
        }
        var enteredWorldEventDelivery = false;
        try
        {
            await _worldEventDelivery.WaitAsync(ct);
            enteredWorldEventDelivery = true;
            if (!string.Equals(_auth.CurrentUser?.Uid, uid, StringComparison.Ordinal))
            {
                lock (_sessionGate) _worldEventSignals.Remove(key);
                return;
            }
            var response = await _backend.PostAsync<ProductAnalyticsRecordResponse>(
                "/analytics/record",
                new { uid, eventName = "worldEvent", signal, eventId, source }, ct);
            if (response?.Recorded != true)
                lock (_sessionGate) _worldEventSignals.Remove(key);
        }
        catch
        {
            lock (_sessionGate) _worldEventSignals.Remove(key);
        }
        finally
        {
            if (enteredWorldEventDelivery) _worldEventDelivery.Release();
        }
    }

    public async Task TrackSessionAsync(AuthUser account, User user,
        string currentPage, CancellationToken ct = default)
    {
        if (!CanRecord(account, user)) return;
        // Sessions count once per account per UTC day; the key is stored only after the server
        // confirms.
        var key = $"{account.Uid}:{DateTime.UtcNow:yyyyMMdd}";
        lock (_sessionGate)
        {
            if (string.Equals(_recordedSessionKey, key,
                    StringComparison.Ordinal))
                return;
        }

        if (await TryRecordAsync(account.Uid, "session", ct))
        {
            lock (_sessionGate) _recordedSessionKey = key;
        }
    }

    /// <summary>
    /// Only ftuxCompleted and routeSearchMisses are sent. ftuxCompleted uses the given user's Id;
    /// routeSearchMisses uses the signed-in account and is skipped if a supplied user is someone
    /// else.
    /// </summary>
    public Task TrackEventAsync(string eventName, User? user = null,
        Flight? flight = null, string currentPage = "",
        CancellationToken ct = default)
    {
        if (string.Equals(
                eventName, "ftuxCompleted", StringComparison.Ordinal) &&
            user is not null && !string.IsNullOrWhiteSpace(user.Id))
            return TryRecordAsync(user.Id, "ftuxCompleted", ct);
        if (string.Equals(
                eventName, "routeSearchMisses",
                StringComparison.Ordinal))
        {
            var account = _auth.CurrentUser;
            if (!string.IsNullOrWhiteSpace(account?.Uid) &&
                (user is null || string.Equals(
                    user.Id, account.Uid, StringComparison.Ordinal)))
                return TryRecordAsync(
                    account.Uid, "routeSearchMisses", ct);
        }
        return Task.CompletedTask;
    }

    public Task TrackFlightStartedAsync(Flight flight, User user,
        string currentPage = "FlightMap", CancellationToken ct = default)
        => Task.CompletedTask;

    public Task TrackFlightCompletedAsync(Flight flight, User user,
        string currentPage = "FlightMap", CancellationToken ct = default)
        => Task.CompletedTask;

    public Task TrackPurchaseAsync(decimal amountUsd, string productId,
        User? user = null, string currentPage = "Store",
        CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Requires both objects and an account uid equal to the user Id.
    /// </summary>
    private static bool CanRecord(AuthUser? account, User? user)
        => account is not null && user is not null &&
           !string.IsNullOrWhiteSpace(account.Uid) &&
           string.Equals(account.Uid, user.Id, StringComparison.Ordinal);

    /// <summary>
    /// True only when the server reports Recorded and echoes the same event name; an unconfigured
    /// backend, blank uid, cancellation or any other exception gives false.
    /// </summary>
    private async Task<bool> TryRecordAsync(
        string uid, string eventName, CancellationToken ct)
    {
        if (!_backend.IsConfigured || string.IsNullOrWhiteSpace(uid))
            return false;
        try
        {
            var response = await _backend.PostAsync<ProductAnalyticsRecordResponse>(
                "/analytics/record", new { uid, eventName }, ct);
            return response?.Recorded == true &&
                   string.Equals(response.EventName, eventName, StringComparison.Ordinal);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }
}
