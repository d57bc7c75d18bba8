/*
 * Identifies a live flight session by uid and two generation counters, all required to be set.
 */
namespace Melsavio.Services;

public readonly record struct LiveFlightSessionReservation(
    string Uid,
    long AuthSessionGeneration,
    long Generation)
{
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(Uid)
        && AuthSessionGeneration > 0
        && Generation > 0;
}
