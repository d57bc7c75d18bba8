/*
 * Defines the contract for reading per-aircraft cockpit switches over SimConnect, and the snapshot
 * that contract returns. Every AuthenticSwitchState field defaults to null, so a provider sets
 * only the switches it can read. Several members have default bodies. An implementation must
 * supply only Matches, Attach, OnClientData, Available, Read and Detach.
 */
using Microsoft.FlightSimulator.SimConnect;

namespace Melsavio.Services;

public readonly record struct AuthenticSwitchState(
    bool? BeaconOn = null,
    bool? SeatbeltSignOn = null,
    bool? FwdDoorClosed = null,
    bool? AftDoorClosed = null,
    int? FmcCruiseAltFt = null,
    bool? TaxiLightOn = null,
    bool? NavLightOn = null,
    bool? StrobeLightOn = null,
    bool? LandingLightsOn = null,
    bool? SpoilersArmed = null,
    bool? GearDown = null,
    bool? TransponderOn = null);

/// <summary>Reads aircraft-specific cockpit switch state.</summary>
public interface IAircraftSwitchProvider
{
    string FamilyId => GetType().Name;
    bool UseStockForUnavailableFields => false;
    bool Matches(string aircraftTitle);
    bool MayMatchAfterStartup(string aircraftTitle) => false;
    void Attach(SimConnect simConnect);
    void Request(SimConnect simConnect) { }
    void OnClientData(SIMCONNECT_RECV_CLIENT_DATA data);
    void OnSimObjectData(SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data) { }
    bool Available { get; }
    long ValidatedSampleGeneration => 0;
    AuthenticSwitchState? Read();
    void Detach();
}
