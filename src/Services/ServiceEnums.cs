/*
 * Enums shared by the services. Every member takes its default sequential value from 0, except one
 * alias. Next = Front gives EventRosterPosition two names for 0, so Next and Front compare equal.
 */
namespace Melsavio.Services;

public enum AircraftMatchTier
{
    Unknown,
    None,
    Family,
    Exact
}

public enum AirlineOperationType
{
    Passenger,
    Cargo,
    Mixed
}

public enum CloudCareerFetchStatus
{
    Found,
    NotFound,
    Unavailable
}

public enum EventRosterPosition
{
    Front,
    Back,
    Next = Front
}

public enum FlightRecoveryWindow
{
    Shortly,
    Later,
    MuchLater
}

public enum FlightStage
{
    FlightNotStarted,
    PreFlight,
    TaxiOut,
    TakeOff,
    InitialClimb,
    Climb,
    CruiseTransition,
    InitialApproach,
    Approach,
    Landing,
    TaxiIn,
    PostFlight
}

internal enum PersistedFileState
{
    Missing,
    Empty,
    NonEmpty,
    Inaccessible
}

public enum ReviewedCatalogMetadataScope
{
    AllWorkingMetadata,
    ApprovedAirlinesOnly
}
