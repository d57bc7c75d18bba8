/*
 * Keeps one point list per MarkerId, all guarded by a single lock and capped at
 * MaxPointsPerFlight, with the oldest points dropped first. Update is fed each full live snapshot:
 * it extends trails and removes entries for markers missing from that snapshot.
 * MergeRetainedHistory rebuilds one trail from server history plus newer live points. Snapshot
 * returns an array copy, so callers can read it outside the lock.
 */
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// Trails of the other pilots' live flights: the positions seen in live updates,
/// merged with the retained history the backend returns for a selected flight.
/// </summary>
internal sealed class LiveFlightTrailStore
{
    private const int MaxPointsPerFlight = 2000;
    private readonly object _gate = new();
    private readonly Dictionary<string, List<LiveFlightTrailPoint>> _trails = new(StringComparer.Ordinal);

    /// <summary>Appends each flight's current position and forgets flights that left.</summary>
    public void Update(IReadOnlyList<LiveFlight> flights)
    {
        lock (_gate)
        {
            var present = new HashSet<string>(StringComparer.Ordinal);
            foreach (var flight in flights)
            {
                // Flights without a MarkerId are neither tracked nor counted as present.
                if (string.IsNullOrEmpty(flight.MarkerId)) continue;
                present.Add(flight.MarkerId);
                // A flight with no valid position still counts as present, so its existing trail
                // survives this update.
                if (!IsPosition(flight.Lat, flight.Lon)) continue;
                if (!_trails.TryGetValue(flight.MarkerId, out var trail))
                {
                    trail = new List<LiveFlightTrailPoint>();
                    _trails[flight.MarkerId] = trail;
                }
                var last = trail.Count > 0 ? trail[^1] : null;
                // An unchanged position adds no point, so a stationary aircraft doesn't fill its
                // trail.
                if (last != null && last.Latitude == flight.Lat && last.Longitude == flight.Lon) continue;
                trail.Add(new LiveFlightTrailPoint(flight.Lat, flight.Lon, flight.T));
                // Once a trail reaches 2001 points, its first point is removed, leaving 2000.
                if (trail.Count > MaxPointsPerFlight) trail.RemoveRange(0, trail.Count - MaxPointsPerFlight);
            }
            // ToList copies the keys first, because the dictionary can't be modified while it is
            // being enumerated.
            foreach (var gone in _trails.Keys.Where(id => !present.Contains(id)).ToList())
                _trails.Remove(gone);
        }
    }

    /// <summary>
    /// Replaces the start of a flight's trail with the retained server history; live
    /// points captured after the history stay behind it.
    /// </summary>
    public void MergeRetainedHistory(LiveFlight flight, LiveFlightTrailHistory history)
    {
        // Empty history leaves the current trail untouched.
        if (string.IsNullOrEmpty(flight.MarkerId) || history.Points.Count == 0) return;
        lock (_gate)
        {
            // History points with a zero or negative timestamp take the history's own capture
            // time.
            var merged = history.Points
                .Where(p => IsPosition(p.Latitude, p.Longitude))
                .Select(p => p with { CapturedAtUnixMs = p.CapturedAtUnixMs > 0 ? p.CapturedAtUnixMs : history.CapturedAtUnixMs })
                .ToList();
            if (_trails.TryGetValue(flight.MarkerId, out var live))
                merged.AddRange(live.Where(p => p.CapturedAtUnixMs > history.CapturedAtUnixMs));
            if (merged.Count > MaxPointsPerFlight) merged.RemoveRange(0, merged.Count - MaxPointsPerFlight);
            // The trail is replaced even when no live trail existed, which creates one.
            _trails[flight.MarkerId] = merged;
        }
    }

    public IReadOnlyList<LiveFlightTrailPoint> Snapshot(string markerId)
    {
        lock (_gate)
        {
            return !string.IsNullOrEmpty(markerId) && _trails.TryGetValue(markerId, out var trail)
                ? trail.ToArray()
                : Array.Empty<LiveFlightTrailPoint>();
        }
    }

    public void Clear()
    {
        lock (_gate) _trails.Clear();
    }

    /// <summary>
    /// Rejects NaN, infinity, out-of-range values, and points within 0.0001 degrees of 0,0 on both
    /// axes; Update and MergeRetainedHistory both skip such points.
    /// </summary>
    private static bool IsPosition(double lat, double lon) =>
        double.IsFinite(lat) && double.IsFinite(lon) && lat is >= -90 and <= 90 && lon is >= -180 and <= 180
        && (Math.Abs(lat) > 0.0001 || Math.Abs(lon) > 0.0001);
}
