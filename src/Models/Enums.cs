namespace Melsavio.Models;

public enum PilotRank
{
    /// <summary>
    /// Value 4 is unused, so casting an arbitrary int can give an unnamed rank.
    /// </summary>
    JuniorFirstOfficer = 1,
    FirstOfficer = 2,
    SeniorFirstOfficer = 3,
    Captain = 5,
    Chief = 6
}

public enum PilotLevel
{
    /// <summary>
    /// Each level is the same-named PilotRank plus one (Captain 5 becomes 6), so casting between
    /// the two enums shifts the role.
    /// </summary>
    JuniorFirstOfficer = 2,
    FirstOfficer = 3,
    SeniorFirstOfficer = 4,
    Captain = 6,
    Chief = 7
}

public enum AirlineStarRating
{
    /// <summary>
    /// Starts at 1, so default(AirlineStarRating) is not a named rating.
    /// </summary>
    OneStar = 1,
    TwoStar = 2,
    ThreeStar = 3,
    FourStar = 4,
    FiveStar = 5
}

public enum AirlineAlliance
{
    None,
    StarAlliance,
    Oneworld,
    SkyTeam
}

public enum FlightStatus
{
    Scheduled,
    Active,
    InProgress,
    Completed,
    Cancelled,
    Ready,
    Boarding,
    OnTime,
    Delayed
}

/// <summary>
/// Phase of the flight the pilot's report is filed against.
/// </summary>
public enum FlightPhase
{
    General,
    TaxiOut,
    Ascent,
    Cruise,
    Descent,
    LandingTaxi
}

/// <summary>
/// How badly the flight suffered because of what the pilot logged.
/// </summary>
public enum FlightFailureTier
{
    Clean,
    Degraded,
    Partial,
    HullLoss,
    /// <summary>
    /// Crash is an alias of HullLoss; ToString may print either name.
    /// </summary>
    Crash = HullLoss
}

public enum AirportType
{
    International,
    Domestic,
    Regional,
    Private,
    Small
}

public enum MilestoneDestination
{
    Career,
    Rank,
    Mastery,
    Passport,
    Roster,
    EventRoster,
    Leaderboard,
    Purchase,
    Onboarding
}
