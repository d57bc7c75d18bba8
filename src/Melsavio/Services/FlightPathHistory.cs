/*
 * Turns recorder telemetry samples into time-ordered map points, then thins long results.
 * FromTelemetry keeps the last sample of each positive sequence number and walks them in ascending
 * order. It skips unusable positions, slewed samples, out-of-range times, non-increasing times and
 * repeated positions. When it skips a sample, sees a resume, or meets a longitude jump or long
 * step, it sets BreakBefore on the next kept point. Compact then returns copies, cutting lists
 * over MaximumPoints down to at most CompactToPoints while keeping both ends and break boundaries,
 * and preferring the newest points.
 */
namespace Melsavio.Services;
using System.Linq;

/// <summary>
/// Normalizes recorder snapshots into a bounded map path. Empty and singular
/// poses are treated as gaps so they do not draw a false center-of-earth line.
/// </summary>
internal static class FlightPathHistory
{
    /// <summary>
    /// Only lists longer than this are compacted; CompactToPoints caps the compacted size, and
    /// RecentPoints is how many of the newest points it tries to keep.
    /// </summary>
    internal const int MaximumPoints = 1200;
    private const int CompactToPoints = 800;
    private const int RecentPoints = 400;

    internal static IReadOnlyList<Models.FlightPathPoint> FromTelemetry(IEnumerable<FlightTelemetrySample> samples)
    {
        var result = new List<Models.FlightPathPoint>();
        // Carries across skipped samples, so the next kept point opens a new segment.
        var breakBefore = false;
        foreach (var group in samples.Where(static sample => sample is not null && sample.Sequence > 0)
                                     .GroupBy(static sample => sample.Sequence)
                                     .OrderBy(static group => group.Key))
        {
            // GroupBy keeps input order within a group, so a repeated sequence number resolves to
            // the sample seen last.
            var sample = group.Last();
            // A resume on any sample of the group counts, not only on the one kept.
            breakBefore |= group.Any(static item => item.RecordingResumed);
            if (!IsUsable(sample.Latitude, sample.Longitude) || sample.Slew ||
                sample.CapturedAtUnixMs <= 0 || sample.CapturedAtUnixMs > 253402300799999)
            {
                breakBefore = true;
                continue;
            }

            var point = new Models.FlightPathPoint
            {
                Latitude = sample.Latitude,
                Longitude = sample.Longitude,
                Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(sample.CapturedAtUnixMs).UtcDateTime,
                BreakBefore = breakBefore
            };

            if (result.Count > 0)
            {
                var previous = result[^1];
                // A time equal to or before the last kept point is skipped, and the next kept
                // point starts a new segment.
                if (point.Timestamp <= previous.Timestamp)
                {
                    breakBefore = true;
                    continue;
                }
                // A longitude jump of more than 180 degrees or a step of more
                // than 300 nm starts a new segment instead of drawing a line.
                point.BreakBefore |= Math.Abs(previous.Longitude - point.Longitude) > 180 ||
                    DistanceNm(previous, point) > 300;
                // An unchanged position adds nothing unless it opens a segment, so a parked
                // aircraft does not pile up points.
                if (!point.BreakBefore && previous.Latitude == point.Latitude &&
                    previous.Longitude == point.Longitude)
                    continue;
            }

            result.Add(point);
            breakBefore = false;
        }
        return Compact(result);
    }

    internal static bool IsUsable(double latitude, double longitude) =>
        double.IsFinite(latitude) && double.IsFinite(longitude) &&
        latitude is >= -90 and <= 90 && longitude is >= -180 and <= 180 &&
        (Math.Abs(latitude) >= 0.001 || Math.Abs(longitude) >= 0.001);

    internal static double DistanceNm(Models.FlightPathPoint from, Models.FlightPathPoint to)
    {
        const double toRadians = Math.PI / 180, earthRadiusNm = 6880.13;
        var a = Math.Pow(Math.Sin(((to.Latitude - from.Latitude) * toRadians) / 2), 2) +
                Math.Cos(from.Latitude * toRadians) * Math.Cos(to.Latitude * toRadians) *
                Math.Pow(Math.Sin(((to.Longitude - from.Longitude) * toRadians) / 2), 2);
        // Rounding can push a slightly above 1, and the clamp keeps Asin from returning NaN.
        return earthRadiusNm * Math.Asin(Math.Sqrt(Math.Clamp(a, 0, 1)));
    }

    // Preserve both ends, every recording interruption, and the newest path
    // when a long flight is rendered or persisted.
    internal static IReadOnlyList<Models.FlightPathPoint> Compact(IReadOnlyList<Models.FlightPathPoint> points)
    {
        if (points.Count <= MaximumPoints) return points.Select(static point => Copy(point)).ToArray();

        // Each add below is ignored once CompactToPoints indexes are held, so earlier passes win:
        // ends, then break boundaries, then newest points, then an even spread.
        var selected = new SortedSet<int> { 0, points.Count - 1 };
        void Add(int index) { if (selected.Count < CompactToPoints && index >= 0) selected.Add(index); }
        for (var index = 1; index < points.Count; index++)
        {
            if (!points[index].BreakBefore) continue;
            // Keeping the point before and after each break preserves where one segment ends and
            // the next begins.
            Add(index - 1); Add(index);
        }
        for (var index = points.Count - 1; index >= Math.Max(0, points.Count - RecentPoints); index--) Add(index);

        var inherited = Enumerable.Range(0, points.Count)
            .Where(index => !selected.Contains(index)).ToArray();
        var remaining = CompactToPoints - selected.Count;
        for (var index = 0; index < remaining; index++)
            Add(inherited[(int)((double)(index * inherited.Length) / remaining)]);

        var result = new List<Models.FlightPathPoint>(selected.Count);
        var previous = -1;
        foreach (var index in selected)
        {
            var crossed = false;
            while (previous < index) crossed |= points[++previous].BreakBefore;
            result.Add(Copy(points[index], crossed));
        }
        return result;
    }

    private static Models.FlightPathPoint Copy(Models.FlightPathPoint point,
        bool crossesBreak = false) => new()
    {
        Latitude = point.Latitude,
        Longitude = point.Longitude,
        Timestamp = point.Timestamp,
        BreakBefore = point.BreakBefore || crossesBreak
    };
}
