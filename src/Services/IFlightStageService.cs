using System;

namespace Melsavio.Services;

public interface IFlightStageService
{
    FlightStage CurrentStage { get; }

    event EventHandler<StageChangedEventArgs>? StageChanged;
    event Action<int>? AnnouncementTriggered;

    void SetRoute(string departureIcao, string arrivalIcao, string? serviceType = null);
    void Restart();
    void RestoreValidatedTakeoff();
    string NameFor(FlightStage stage);

    // The stage service already receives every sample from the simulator directly.
    void ApplyDirectTelemetry(FlightData data) { }
}
