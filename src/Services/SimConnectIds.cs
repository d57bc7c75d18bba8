/*
 * Fixed IDs for SimConnect data definitions, client events and requests. CustomSwitchDefinition
 * and CustomSwitchRequest name the same five aircraft entries with different explicit uint values.
 * In DEFINITIONS, FlightData keeps 0 while SessionReadiness takes an explicit value.
 */
namespace Melsavio.Services;

public enum CustomSwitchDefinition : uint
{
    FenixA32x = 0x4A530101u,
    FlyByWire = 0x4A530102u,
    IniA350 = 0x4A530103u,
    IniA340 = 0x4A530104u,
    FlyByWireA380 = 0x4A530105u
}

public enum CustomSwitchRequest : uint
{
    FenixA32x = 0x4A530201u,
    FlyByWire = 0x4A530202u,
    IniA350 = 0x4A530203u,
    IniA340 = 0x4A530204u,
    FlyByWireA380 = 0x4A530205u
}

internal enum DEFINITIONS
{
    FlightData = 0,
    SessionReadiness = 0x4A530001
}

internal enum EVENTS
{
    PauseEx1,
    SimStart,
    SimStop
}

internal enum REQUESTS : uint
{
    FlightDataRequest = 0x61000000u,
    ReadinessCamera = 0x62000000u,
    ReadinessSim = 0x63000000u
}
