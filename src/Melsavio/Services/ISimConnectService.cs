using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Melsavio.Services;

/// <summary>
/// Interface für SimConnect-Service zur Kommunikation mit Flugsimulatoren
/// </summary>
public interface ISimConnectService : INotifyPropertyChanged
{
    /// <summary>
    /// Event for flight data updates
    /// </summary>
    event EventHandler<FlightDataEventArgs>? FlightDataReceived;

    /// <summary>
    /// Event for flight started
    /// </summary>
    event EventHandler<FlightEventArgs>? FlightStarted;

    /// <summary>
    /// Event for flight ended
    /// </summary>
    event EventHandler<FlightEventArgs>? FlightEnded;

    /// <summary>
    /// Event for connection status changes
    /// </summary>
    event EventHandler<ConnectionEventArgs>? ConnectionChanged;

    /// <summary>
    /// Event for pause state changes
    /// </summary>
    event EventHandler<bool>? PauseChanged;

    /// <summary>
    /// Default readiness depends only on the connection, not on whether an aircraft is loaded.
    /// </summary>
    public bool IsReadyForFlightStart => IsConnected;

    /// <summary>
    /// A missing sample counts as not in a flight session, so this is false until the first
    /// FlightData arrives.
    /// </summary>
    public bool IsAircraftReady => IsConnected && (CurrentFlightData?.IsInFlightSession ?? false);

    /// <summary>
    /// The default body is empty, so implementations that do not override it ignore the call.
    /// </summary>
    public void RejectFlightCompletionForRetry()
    {
    }

    public void SetFlightRoute(global::Melsavio.Models.Flight flight)
    {
    }

    /// <summary>
    /// Tracking starts first and the takeoff is then marked validated, so the resumed flight begins
    /// with the takeoff already accepted.
    /// </summary>
    public void StartResumedFlightTracking(string departureAirport, string arrivalAirport)
    {
        StartFlightTracking(departureAirport, arrivalAirport);
        MarkTakeoffValidated();
    }

    /// <summary>
    /// Returns false without starting anything when disconnected. Otherwise it reports
    /// IsFlightActive after the start, so it is true only if tracking actually became active.
    /// </summary>
    public bool TryStartFlightTrackingNow(string departureAirport, string arrivalAirport)
    {
        if (!IsConnected)
            return false;

        StartFlightTracking(departureAirport, arrivalAirport);
        return IsFlightActive;
    }

    /// <summary>
    /// The default body is empty, so an implementation without an override does nothing here.
    /// </summary>
    public void ResumeFlightTrackingAfterSecureMutationFailure()
    {
    }

    bool IsConnected { get; }

    bool IsPaused { get; }

    bool IsFlightActive { get; }

    FlightData? CurrentFlightData { get; }

    bool IsRewardEligibleTelemetry { get; }

    bool CanManuallyComplete { get; }

    bool RequestManualCompletion();

    /// <summary>
    /// Attempt to connect to simulator
    /// </summary>
    Task<bool> ConnectAsync();

    /// <summary>
    /// Disconnect from simulator
    /// </summary>
    Task DisconnectAsync();

    /// <summary>
    /// Startet die Überwachung der Simulator-Verbindung
    /// </summary>
    void StartConnectionMonitor();

    /// <summary>
    /// Starts flight tracking between the departure and arrival airports.
    /// </summary>
    void StartFlightTracking(string departureAirport, string arrivalAirport);

    /// <summary>
    /// Stoppt Flugverfolgung
    /// </summary>
    void StopFlightTracking();

    void PauseFlightTrackingForRestart();

    void MarkTakeoffValidated();

    /// <summary>
    /// Queries the current sim position once. Returns null when no
    /// position is available within the timeout.
    /// </summary>
    Task<FlightData?> QueryPositionAsync(int timeoutMs = 5000);

    Task<bool> CheckSimulatorStatusAsync();
}

/// <summary>
/// Data class for flight information
/// </summary>
public class FlightData
{
    /// <summary>
    /// IsAircraftReady reads this flag.
    /// </summary>
    public bool IsInFlightSession { get; set; }
    public long SimulatorSessionEpoch { get; set; }
    public string AircraftTitle { get; set; } = string.Empty;
    public string CurrentAirport { get; set; } = string.Empty;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Altitude { get; set; }
    public double IndicatedAltitude { get; set; }
    /// <summary>
    /// The *Available flags tell whether the matching reading was obtained. Read the value next to
    /// them only when the flag is true.
    /// </summary>
    public bool IndicatedAltitudeAvailable { get; set; }
    public double GroundSpeed { get; set; }
    public double Heading { get; set; }
    public double VerticalSpeed { get; set; }
    /// <summary>
    /// Active COM1 frequency in MHz.
    /// </summary>
    public double? Com1FrequencyMHz { get; set; }
    /// <summary>
    /// Active COM2 frequency in MHz.
    /// </summary>
    public double? Com2FrequencyMHz { get; set; }
    
    /// <summary>
    /// Transponder squawk code
    /// </summary>
    public string? SquawkCode { get; set; }
    
    // Weather and Wind
    public double WindSpeed { get; set; }
    public double WindDirection { get; set; }
    public double AmbientTemperature { get; set; }
    
    // Fuel
    public double FuelTotalQuantity { get; set; }
    public double FuelTotalCapacity { get; set; }
    /// <summary>
    /// Clamped to 0–100. A zero or negative capacity gives 0 instead of dividing by zero. Example:
    /// 30 of 120 gives 25, and 130 of 120 gives 100.
    /// </summary>
    public double FuelPercent => FuelTotalCapacity > 0 
        ? Math.Max(0, Math.Min(100, (FuelTotalQuantity / FuelTotalCapacity) * 100)) 
        : 0;
    
    // Flight Status
    public bool OnGround { get; set; }
    public bool Engine1Running { get; set; }
    public bool Engine2Running { get; set; }
    public double ThrottlePercent { get; set; }
    public double FlapPosition { get; set; }
    /// <summary>
    /// GearDown treats 1.0 and above as fully extended.
    /// </summary>
    public double GearPosition { get; set; }
    
    /// <summary>
    /// Gear extension as percentage (0-100).
    /// </summary>
    public double? GearExtensionPercent { get; set; }
    
    public bool? GearRetractable { get; set; }
    public bool? GearFloats { get; set; }
    public double DistanceToDestination { get; set; }
    public double PitchAngle { get; set; }
    public double BankAngle { get; set; }
    public double GForce { get; set; }
    
    // Flight Control & Safety
    public double AirspeedIndicated { get; set; }
    public bool OverspeedWarning { get; set; }
    public bool StallWarning { get; set; }
    
    // Sim Lighting
    public bool SeatbeltSignOn { get; set; }
    public bool LightNavOn { get; set; }
    public bool LightBeaconOn { get; set; }
    public bool LightTaxiOn { get; set; }
    public bool LightLandingOn { get; set; }
    public bool LightStrobeOn { get; set; }
    /// <summary>
    /// These flags start true, so each sign or light counts as present until a reading marks it
    /// unavailable.
    /// </summary>
    public bool SeatbeltSignAvailable { get; set; } = true;
    public bool LightNavAvailable { get; set; } = true;
    public bool LightBeaconAvailable { get; set; } = true;
    public bool LightTaxiAvailable { get; set; } = true;
    public bool LightLandingAvailable { get; set; } = true;
    public bool LightStrobeAvailable { get; set; } = true;
    
    // Transponder
    public int TransponderState { get; set; }
    public bool TransponderAvailable { get; set; } = true;

    // Cockpit: gear handle, spoiler handle/lever position
    public double FlapsHandleIndex { get; set; }
    public bool GearHandleAvailable { get; set; } = true;
    public bool GearHandlePosition { get; set; }
    public bool SpoilersArmedAvailable { get; set; } = true;
    public bool SpoilersArmed { get; set; }
    public double SpoilersHandlePosition { get; set; }
    public bool PauseState { get; set; }
    public bool SlewActive { get; set; }
    /// <summary>
    /// A new sample reports the "stock" provider and an "unknown" simulator until these are set.
    /// </summary>
    public string SwitchProviderFamily { get; set; } = "stock";
    public string SimulatorFamily { get; set; } = "unknown";
    public bool DoorStateAvailable { get; set; }

    public bool AuthenticSwitchesAvailable { get; set; }

    public bool ProviderMatchedButUnconfirmed { get; set; }

    public bool FwdDoorClosed { get; set; }
    public bool AftDoorClosed { get; set; }

    public int CruiseAltitudePlannedFt { get; set; }

    // Aggregate engines state
    public double AltitudeAgl { get; set; }
    public int NumberOfEngines { get; set; }
    public int EnginesRunning { get; set; }

    /// <summary>
    /// True when every engine the aircraft has is running. Derives from
    /// NumberOfEngines and EnginesRunning.
    /// </summary>
    public bool AllEnginesRunning => NumberOfEngines > 0 && EnginesRunning >= NumberOfEngines;

    /// <summary>
    /// True when at least one engine is running. Derives from EnginesRunning.
    /// </summary>
    public bool AnyEngineRunning => EnginesRunning > 0;

    /// <summary>
    /// True when the gear is fully extended (GearPosition >= 1.0).
    /// </summary>
    public bool GearDown => GearPosition >= 1.0;
    public double MaxEngineN1 { get; set; }

    /// <summary>
    /// Timestamp of the sample
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Simulation rate (1 = real time).
    /// </summary>
    public double SimulationRate { get; set; } = 1;

    public string NextWaypoint { get; set; } = string.Empty;
}

/// <summary>
/// Event arguments for flight data updates
/// </summary>
public class FlightDataEventArgs : EventArgs
{
    /// <summary>
    /// The sample is kept as passed, without copying or a null check.
    /// </summary>
    public FlightData FlightData { get; }

    public FlightDataEventArgs(FlightData flightData)
    {
        FlightData = flightData;
    }
}

/// <summary>
/// Event arguments for flight events (start/end)
/// </summary>
public class FlightEventArgs : EventArgs
{
    public string Airport { get; }
    public DateTime Timestamp { get; }
    public bool WasDiversion { get; }

    /// <summary>
    /// Unless stated otherwise, a flight event is not a diversion.
    /// </summary>
    public FlightEventArgs(string airport, DateTime timestamp, bool wasDiversion = false)
    {
        Airport = airport;
        Timestamp = timestamp;
        WasDiversion = wasDiversion;
    }
}
