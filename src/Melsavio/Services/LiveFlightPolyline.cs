/*
 * Decodes a polyline into trail points and accepts it only when it yields exactly expectedCount
 * coordinates, all within latitude and longitude range. On any failure, points stays empty and
 * false is returned. TryDecode reads values in latitude/longitude pairs through TryReadValue and
 * adds each one as a delta to the running totals.
 */
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// Decodes the live-flight trail sent by the backend: an encoded polyline
/// (Google polyline algorithm, 5 decimal places, latitude before longitude).
/// </summary>
internal static class LiveFlightPolyline
{
    private const double Scale = 1e5;

    public static bool TryDecode(string? encoded, int expectedCount, out IReadOnlyList<LiveFlightTrailPoint> points)
    {
        points = Array.Empty<LiveFlightTrailPoint>();
        if (expectedCount < 0) return false;
        // A null or empty string with expectedCount 0 succeeds with no points.
        encoded ??= string.Empty;
        var decoded = new List<LiveFlightTrailPoint>(expectedCount);
        var index = 0;
        long lat = 0, lon = 0;
        while (index < encoded.Length)
        {
            if (!TryReadValue(encoded, ref index, out var dLat) || !TryReadValue(encoded, ref index, out var dLon))
                return false;
            lat += dLat;
            lon += dLon;
            var latitude = lat / Scale;
            var longitude = lon / Scale;
            // Checking the count inside the loop stops decoding as soon as one point too many
            // appears.
            if (latitude is < -90 or > 90 || longitude is < -180 or > 180 || decoded.Count >= expectedCount)
                return false;
            decoded.Add(new LiveFlightTrailPoint(latitude, longitude));
        }
        if (decoded.Count != expectedCount) return false;
        points = decoded;
        return true;
    }

    private static bool TryReadValue(string encoded, ref int index, out long value)
    {
        value = 0;
        long result = 0;
        var shift = 0;
        while (true)
        {
            // A shift above 30 would mean more than seven 5-bit chunks, so an over-long value
            // fails here instead of overflowing.
            if (index >= encoded.Length || shift > 30) return false;
            var b = encoded[index++] - 63;
            if (b is < 0 or > 63) return false;
            result |= (long)(b & 0x1f) << shift;
            shift += 5;
            if (b < 0x20) break;
        }
        // The low bit carries the sign: result 1 becomes -1, 2 becomes 1, and 3 becomes -2.
        value = (result & 1) != 0 ? ~(result >> 1) : result >> 1;
        return true;
    }
}
