using System.Text.Json.Serialization;
using Melsavio.Models;
namespace Melsavio.Services;

/// <summary>
/// One telemetry sample. Properties without an ignore condition are always written, even when false
/// or zero.
/// </summary>
public sealed class FlightTelemetrySample
{
    // Marks a sample captured after recording was resumed; omitted from the payload when false.
    [JsonPropertyName("recordingResumed"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RecordingResumed { get; set; }
    /// <summary>
    /// Sequence is a long, the same type as AcceptedThroughSequence in the batch response.
    /// </summary>
    [JsonPropertyName("sequence")] public long Sequence { get; set; }
    [JsonPropertyName("capturedAtUnixMs")] public long CapturedAtUnixMs { get; set; }
    [JsonPropertyName("latitude")] public double Latitude { get; set; }
    [JsonPropertyName("longitude")] public double Longitude { get; set; }
    [JsonPropertyName("altitudeFt")] public double AltitudeFt { get; set; }
    [JsonPropertyName("altitudeAglFt")] public double AltitudeAglFt { get; set; }
    [JsonPropertyName("groundSpeedKts")] public double GroundSpeedKts { get; set; }
    [JsonPropertyName("indicatedAirspeedKts")] public double IndicatedAirspeedKts { get; set; }
    [JsonPropertyName("verticalSpeedFpm")] public double VerticalSpeedFpm { get; set; }
    [JsonPropertyName("headingDegrees")] public double HeadingDegrees { get; set; }
    [JsonPropertyName("pitchDegrees")] public double PitchDegrees { get; set; }
    [JsonPropertyName("bankDegrees")] public double BankDegrees { get; set; }
    [JsonPropertyName("gForce")] public double GForce { get; set; }
    [JsonPropertyName("onGround")] public bool OnGround { get; set; }
    [JsonPropertyName("overspeed")] public bool Overspeed { get; set; }
    [JsonPropertyName("stall")] public bool Stall { get; set; }
    [JsonPropertyName("paused")] public bool Paused { get; set; }
    [JsonPropertyName("slew")] public bool Slew { get; set; }
    [JsonPropertyName("gearDown")] public bool GearDown { get; set; }
    // Gear details are optional; null means the source did not report them and they are left out of the payload.
    [JsonPropertyName("gearExtensionPercent"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? GearExtensionPercent { get; set; }
    [JsonPropertyName("gearRetractable"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? GearRetractable { get; set; }
    [JsonPropertyName("gearFloats"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? GearFloats { get; set; }
    [JsonPropertyName("gearHandleDown"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? GearHandleDown { get; set; }
    [JsonPropertyName("landingLightsOn")] public bool LandingLightsOn { get; set; }
    // Unknown (null) is not "Off": only an affirmed value reaches the server.
    [JsonPropertyName("landingLightsAvailable"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? LandingLightsAvailable { get; set; }
    // Null means the procedure altitude is unknown and is left out of the payload.
    [JsonPropertyName("procedureAltitudeFt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ProcedureAltitudeFt { get; set; }
    [JsonPropertyName("beaconOn")] public bool BeaconOn { get; set; }
    [JsonPropertyName("strobeOn")] public bool StrobeOn { get; set; }
    // Normalized transponder state. TransponderAvailable is omitted when null, so an unreported state is never read as a reported one.
    [JsonPropertyName("transponderState")] public int TransponderState { get; set; }
    [JsonPropertyName("transponderAvailable"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? TransponderAvailable { get; set; }
    [JsonPropertyName("flapsHandleIndex")] public double FlapsHandleIndex { get; set; }
    [JsonPropertyName("spoilersArmed")] public bool SpoilersArmed { get; set; }
    [JsonPropertyName("spoilersHandlePosition")] public double SpoilersHandlePosition { get; set; }
    /// <summary>
    /// Defaults to 1 rather than 0 when the source never sets it.
    /// </summary>
    [JsonPropertyName("simulationRate")] public double SimulationRate { get; set; } = 1;
    [JsonPropertyName("aircraftTitle")] public string AircraftTitle { get; set; } = string.Empty;
    /// <summary>
    /// "none" marks a plain position sample; IsBoundaryEvent depends on this exact value.
    /// </summary>
    [JsonPropertyName("event")] public string Event { get; set; } = "none";
    // A sample that marks a flight event (takeoff, touchdown, ...) rather than a plain position.
    [JsonIgnore] public bool IsBoundaryEvent => !string.IsNullOrWhiteSpace(Event) && Event != "none";
}

/// <summary>
/// Same wire fields as the outbound payload except userId.
/// </summary>
public sealed class FlightTelemetryBatchPayload
{
    [JsonPropertyName("batchSequence")] public int BatchSequence { get; set; }
    /// <summary>
    /// This contract name is the one the roster projection accepts without an upgrade flag.
    /// </summary>
    [JsonPropertyName("contract")] public string Contract { get; set; } = "authoritative-telemetry-v2";
    [JsonPropertyName("flightId")] public string FlightId { get; set; } = string.Empty;
    [JsonPropertyName("telemetryGeneration")] public string TelemetryGeneration { get; set; } = string.Empty;
    /// <summary>
    /// These defaults are sent as-is when the source does not set them.
    /// </summary>
    [JsonPropertyName("simulatorFamily")] public string SimulatorFamily { get; set; } = "unknown";
    // Which addon's own SimVar set is driving switch-state readings this batch.
    [JsonPropertyName("switchProviderFamily")] public string SwitchProviderFamily { get; set; } = "stock";
    [JsonPropertyName("samples")] public List<FlightTelemetrySample> Samples { get; set; } = new();
}

/// <summary>
/// Wire payload. The user id associates the telemetry with the logged-in user.
/// </summary>
public sealed class FlightTelemetryOutboundPayload
{
    [JsonPropertyName("batchSequence")] public int BatchSequence { get; set; }
    [JsonPropertyName("userId")] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("contract")] public string Contract { get; set; } = "authoritative-telemetry-v2";
    [JsonPropertyName("flightId")] public string FlightId { get; set; } = string.Empty;
    [JsonPropertyName("telemetryGeneration")] public string TelemetryGeneration { get; set; } = string.Empty;
    [JsonPropertyName("simulatorFamily")] public string SimulatorFamily { get; set; } = "unknown";
    [JsonPropertyName("switchProviderFamily")] public string SwitchProviderFamily { get; set; } = "stock";
    [JsonPropertyName("samples")] public List<FlightTelemetrySample> Samples { get; set; } = new();
}

/// <summary>
/// There are no JsonPropertyName attributes, so binding depends on the serializer's naming options.
/// </summary>
public sealed class FlightTelemetryBatchResponse
{
    public AuthoritativeLiveGrade LiveGrade { get; set; }
    public bool Accepted { get; set; }
    public bool Replayed { get; set; }
    public string TelemetryGeneration { get; set; } = string.Empty;
    public int BatchSequence { get; set; }
    public long AcceptedThroughSequence { get; set; }
}
