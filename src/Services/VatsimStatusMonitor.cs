/*
 * Keeps at most one background poll loop per monitor. The loop restarts when the watched CID
 * changes and is cancelled when watching stops or the monitor is disposed. It asks
 * IVatsimStatusService every PollInterval, and SetOnline raises Changed only when the online flag
 * actually flips, outside the lock. _gate guards the token source, the CID and the online and
 * disposed flags.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio.Services;

/// <summary>
/// Polls <see cref="IVatsimStatusService"/> for one pilot while a flight is connected and
/// raises <see cref="Changed"/> when the pilot goes online or offline.
/// </summary>
public sealed class VatsimStatusMonitor : IDisposable
{
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    private readonly IVatsimStatusService _service;
    private readonly object _gate = new();
    private CancellationTokenSource? _polling;
    private string _cid = string.Empty;
    private bool _isOnline;
    private bool _disposed;

    public VatsimStatusMonitor(IVatsimStatusService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public event EventHandler? Changed;

    public bool IsOnline
    {
        get { lock (_gate) return _isOnline; }
    }

    /// <summary>Watches <paramref name="cid"/> while <paramref name="active"/>; otherwise stops and reports offline.</summary>
    public void Update(string? cid, bool active)
    {
        var normalized = cid?.Trim() ?? string.Empty;
        // Watching needs both active and a CID that parses, so an invalid CID is handled like
        // inactive.
        var watch = active && VatsimStatusService.TryParseCid(normalized, out _);
        lock (_gate)
        {
            if (_disposed) return;
            // A repeated call with the same CID while polling keeps the running loop instead of
            // restarting it.
            if (watch && _polling != null && normalized == _cid) return;
            _polling?.Cancel();
            _polling?.Dispose();
            _polling = null;
            _cid = normalized;
            if (watch)
            {
                _polling = new CancellationTokenSource();
                // Not awaited: PollAsync catches failures from the service and ends through its
                // token.
                _ = PollAsync(normalized, _polling.Token);
            }
        }
        // Called after the lock is released so that Changed handlers run without _gate held.
        if (!watch) SetOnline(false);
    }

    private async Task PollAsync(string cid, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var online = await _service.IsPilotOnlineAsync(cid, ct);
                // A reply that arrives after cancellation is dropped, so a stopped watch cannot
                // flip the state back online.
                if (!ct.IsCancellationRequested) SetOnline(online);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                // keep the last known state through a failed poll
            }
            try { await Task.Delay(PollInterval, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void SetOnline(bool online)
    {
        lock (_gate)
        {
            if (_isOnline == online) return;
            _isOnline = online;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops polling but leaves IsOnline unchanged and raises no Changed.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _polling?.Cancel();
            _polling?.Dispose();
            _polling = null;
        }
    }
}
