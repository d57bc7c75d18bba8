/*
 * Holds the text and numbers one flight card shows, built from a Flight by FromFlight. FromFlight
 * turns null strings into empty ones and rounds the grade to a whole percent. The JsonIgnore
 * display properties are worked out on each read and left out of serialized output, so only the
 * raw fields are stored.
 */
using System;
using System.Text.Json.Serialization;

namespace Melsavio.Models;

/// <summary>
/// Shared flight-range card shape for schedule, available contracts, and contract offer lists.
/// </summary>
public sealed class FlightCardInfo
{
    public string DepartureAirport { get; set; } = "";
    public string ArrivalAirport { get; set; } = "";
    public string AirlineName { get; set; } = "";
    public string DateDisplay { get; set; } = "";
    public string AircraftType { get; set; } = "";
    public int DistanceNm { get; set; }
    /// <summary>0-100, or -1 unknown.</summary>
    public int GradePercent { get; set; } = -1;

    [JsonIgnore]
    public string RouteDisplay => $"{DepartureAirport} → {ArrivalAirport}";

    /// <summary>
    /// A zero or negative distance shows as a dash instead of "0 nm".
    /// </summary>
    [JsonIgnore]
    public string DistanceDisplay => DistanceNm > 0 ? $"{DistanceNm} nm" : "—";

    /// <summary>
    /// Any grade outside 0-100, including the default -1, reads as N/A; 87 reads as 87%.
    /// </summary>
    [JsonIgnore]
    public string GradeDisplay => GradePercent is >= 0 and <= 100 ? $"{GradePercent}%" : "N/A";

    [JsonIgnore]
    public string AircraftDisplay =>
        !string.IsNullOrWhiteSpace(AircraftType) ? AircraftType : "—";

    [JsonIgnore]
    public string AirlineDisplay =>
        !string.IsNullOrWhiteSpace(AirlineName) ? AirlineName : "—";

    /// <summary>
    /// Math.Round defaults to rounding halves to even, so a grade of 72.5 becomes 72 and 73.5
    /// becomes 74.
    /// </summary>
    public static FlightCardInfo FromFlight(Flight f) => new()
    {
        DepartureAirport = f.DepartureAirport ?? "",
        ArrivalAirport = f.ArrivalAirport ?? "",
        AirlineName = f.AirlineName ?? "",
        DateDisplay = f.CompletedDateDisplay ?? "",
        AircraftType = f.AircraftType ?? "",
        DistanceNm = f.Distance,
        GradePercent = (int)Math.Round(f.DisplayGradePercent),
    };
}
