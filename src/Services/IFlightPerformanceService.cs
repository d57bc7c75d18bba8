/*
 * Contract for grading a flight against a pilot rank: callers start, restart, stop or abandon
 * grading with an optional flight id, feed each FlightData sample to ProcessFlightData, and follow
 * progress through the two events and read-only flags. The members with default bodies do nothing,
 * finish at once, or report no error and nothing pending, so implementers that save no grading
 * state can leave them out.
 */
using Melsavio.Models;

namespace Melsavio.Services;

public interface IFlightPerformanceService
{
    event EventHandler<FlightPerformanceEventArgs>? PerformanceUpdated;
    event EventHandler<FlightGradingCompletedEventArgs>? FlightGradingCompleted;
    void StartGrading(PilotRank rank, string? flightId = null);
    void RestartGrading(PilotRank rank, string? flightId = null);
    void StopGrading();
    void AbandonGrading(string? flightId = null);
    void ProcessFlightData(FlightData flightData);
    RankConfig GetCurrentGrading();
    bool IsGradingActive { get; }
    bool HasDetectedTakeoff { get; }
    double ObservedTrackNm { get; }
    double ObservedRouteTrackNm { get; }
    bool LastFlightWasAssisted { get; }
    bool LastFlightUsedTimeAcceleration { get; }
    bool LastFlightHadPause { get; }
    double ActiveFlightMinutes { get; }
    void LoadDemoGrading(PilotRank rank);
    void ConfirmGradingSettlement(string flightId) { }
    Task CheckpointAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    Task FlushPendingSavesAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    string? GradingPersistenceError => null;
    bool HasPendingGradingPersistence => false;
}
