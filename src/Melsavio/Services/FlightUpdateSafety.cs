namespace Melsavio.Services;

/// <summary>
/// One process-wide authority for normal client updates. Active recording and
/// in-flight operations defer updates; an update being applied blocks new
/// recordings and flight operations.
/// </summary>
internal sealed class FlightUpdateSafety
{
    /// <summary>
    /// Process-wide, so recording, flight actions and updates in any part of the app check the same
    /// state.
    /// </summary>
    internal static FlightUpdateSafety Shared { get; } = new();
    private readonly object _gate = new();
    /// <summary>
    /// Only one owner is held. A later SetRecording(true) replaces it, and only a stop from the
    /// current owner clears it.
    /// </summary>
    private string? _recordingOwner;
    private int _flightOperations;
    private bool _applying;

    internal bool IsFlightProtected { get { lock (_gate) return _recordingOwner is not null || _flightOperations != 0; } }

    internal void SetRecording(string owner, bool recording)
    {
        lock (_gate)
        {
            if (recording)
            {
                // Stopping a recording is always allowed. Only starting one is refused while an
                // update is applied.
                if (_applying) throw new FlightUpdateInProgressException();
                _recordingOwner = owner;
            }
            else if (string.Equals(owner, _recordingOwner, StringComparison.Ordinal))
                _recordingOwner = null;
        }
    }

    internal IDisposable EnterFlightOperation()
    {
        lock (_gate)
        {
            if (_applying) throw new FlightUpdateInProgressException();
            _flightOperations++;
            // Decrements under the same lock that guards the increment and the checks in
            // BeginUpdate.
            return new Lease(() => { lock (_gate) _flightOperations--; });
        }
    }

    internal void RunFlightAction(Action action) { using var _ = EnterFlightOperation(); action(); }

    internal bool TryRunFlightAction(Action action)
    {
        IDisposable operation;
        // Only the in-progress refusal becomes false. Any exception from the action itself still
        // propagates.
        try { operation = EnterFlightOperation(); }
        catch (FlightUpdateInProgressException) { return false; }
        // The lease is released even if the action throws, so a failed action cannot block updates
        // forever.
        using (operation) action();
        return true;
    }

    /// <summary>Non-reserving check whether an update may be applied now.</summary>
    internal void CheckCanUpdate() { lock (_gate) { if (_recordingOwner is not null || _flightOperations != 0) throw new FlightUpdateDeferredException(); } }

    internal IDisposable BeginUpdate()
    {
        lock (_gate)
        {
            if (_recordingOwner is not null || _flightOperations != 0) throw new FlightUpdateDeferredException();
            if (_applying) throw new FlightUpdateInProgressException();
            _applying = true;
            return new Lease(() => { lock (_gate) _applying = false; });
        }
    }

    private sealed class Lease(Action release) : IDisposable
    {
        private Action? _release = release;
        /// <summary>
        /// Exchange makes Dispose idempotent. A second Dispose finds null and cannot decrement the
        /// count or clear the flag twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}

/// <summary>Thrown when an update must wait until the current flight ends.</summary>
internal sealed class FlightUpdateDeferredException : InvalidOperationException
{
    public FlightUpdateDeferredException() : base("This update is ready. Finish or cancel your current flight before applying it.") { }
}

/// <summary>Thrown when a flight action is attempted while an update is being applied.</summary>
internal sealed class FlightUpdateInProgressException : InvalidOperationException
{
    public FlightUpdateInProgressException() : base("An update is being applied. Please wait before starting a flight.") { }
}
