/*
 * Trail position serialized only as lat and lon; the capture timestamp is excluded from JSON and
 * defaults to zero.
 */
using System.Text.Json.Serialization;

namespace Melsavio.Models;

public sealed record LiveFlightTrailPoint(
    [property: JsonPropertyName("lat")] double Latitude,
    [property: JsonPropertyName("lon")] double Longitude,
    [property: JsonIgnore] long CapturedAtUnixMs = 0);
