/*
 * Holds trail points together with the Unix-millisecond time the set was captured.
 */
namespace Melsavio.Models;

public sealed record LiveFlightTrailHistory(
    IReadOnlyList<LiveFlightTrailPoint> Points,
    long CapturedAtUnixMs);
