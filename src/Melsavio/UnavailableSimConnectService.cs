/*
 * Stands in for simulator telemetry where SimConnect cannot be used. Every status property reports
 * false or null, the tracking commands do nothing, and each connect attempt fails after raising
 * ConnectionChanged with the stored reason.
 */
using System.ComponentModel;
using Melsavio.Services;

namespace Melsavio;

/// <summary>
/// Non-Windows telemetry boundary. It reports an unavailable simulator instead of linking to Windows SimConnect.
/// </summary>
public sealed class UnavailableSimConnectService : ISimConnectService
{
    private readonly string _reason;

    public UnavailableSimConnectService(string reason)
    {
        // A null or blank reason is replaced with a default message, so connection failures always
        // carry text.
        _reason = string.IsNullOrWhiteSpace(reason)
            ? "SimConnect is unavailable."
            : reason;
    }

    /// <summary>
    /// Apart from ConnectionChanged, these events exist only to satisfy the interface and are never
    /// raised here.
    /// </summary>
    public event EventHandler<FlightDataEventArgs>? FlightDataReceived;
    public event EventHandler<FlightEventArgs>? FlightStarted;
    public event EventHandler<FlightEventArgs>? FlightEnded;
    public event EventHandler<ConnectionEventArgs>? ConnectionChanged;
    public event EventHandler<bool>? PauseChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsConnected => false;
    public bool IsPaused => false;
    public bool IsFlightActive => false;
    public FlightData? CurrentFlightData => null;
    public bool IsRewardEligibleTelemetry => false;
    public bool CanManuallyComplete => false;

    public bool RequestManualCompletion() => false;

    public Task<bool> ConnectAsync()
    {
        // The event is raised synchronously on each call, before the already-completed false task
        // is returned.
        ConnectionChanged?.Invoke(this, new ConnectionEventArgs(false, _reason));
        return Task.FromResult(false);
    }

    public Task DisconnectAsync() => Task.CompletedTask;

    public void StartConnectionMonitor()
    {
    }

    public void StartFlightTracking(string departureAirport, string arrivalAirport)
    {
    }

    public void StopFlightTracking()
    {
    }

    public void PauseFlightTrackingForRestart()
    {
    }

    public void ResumeFlightTrackingAfterSecureMutationFailure()
    {
    }

    public void MarkTakeoffValidated()
    {
    }

    /// <summary>
    /// Completes immediately with null; timeoutMs is ignored.
    /// </summary>
    public Task<FlightData?> QueryPositionAsync(int timeoutMs = 5000) =>
        Task.FromResult<FlightData?>(null);

    public Task<bool> CheckSimulatorStatusAsync() => Task.FromResult(false);
}
