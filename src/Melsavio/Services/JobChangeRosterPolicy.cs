using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// A confirmed job change raises the user's roster reset floor; unfinished
/// flights of older rosters are retired (cancelled), finished ones stay in the logbook.
/// </summary>
public static class JobChangeRosterPolicy
{
    public static bool ShouldRetire(Flight flight, User user) =>
        flight is not null
        && user is not null
        && user.RosterResetVersion > 0
        && string.Equals(flight.UserId, user.Id, StringComparison.Ordinal)
        && flight.RosterResetVersion < user.RosterResetVersion
        && flight.Status is not (FlightStatus.Completed or FlightStatus.Cancelled);

    public static void Retire(Flight flight, long rosterResetVersion)
    {
        flight.Status = FlightStatus.Cancelled;
        flight.RosterResetVersion = rosterResetVersion;
    }
}
