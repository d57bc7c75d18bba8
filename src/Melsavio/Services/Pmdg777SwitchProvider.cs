/*
 * Reads the 777 add-on's cockpit switch states from its SimConnect client-data area and exposes
 * them as AuthenticSwitchState. Attach maps the area, builds a byte-layout definition and requests
 * a packet every visual frame. Each client-data message must then be passed to OnClientData, which
 * checks that the values are in range and copies them into volatile fields. Read returns a
 * snapshot only after one valid packet has arrived. Detach clears everything, so a later Attach
 * starts unavailable.
 */
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace Melsavio.Services;

/// <summary>Event switches confirmed by the PMDG 777 client-data SDK.</summary>
public sealed class Pmdg777SwitchProvider : IAircraftSwitchProvider
{
    private const string AreaName = "PMDG_777X_Data";

    private enum ClientDataId : uint { PmdgArea = 0x4A533737 }
    private enum Define : uint { PmdgData = 0x4A533738 }
    private enum Request : uint { PmdgData = 0x4A533739 }

    /// <summary>
    /// Field order and Pack = 1 must match the order and sizes of the AddToClientDataDefinition
    /// calls in Attach: twenty-one one-byte values, then a two-byte cruise altitude, 23 bytes in
    /// all. Changing one side without the other misreads every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Pmdg777DataStruct
    {
        public byte SIGNS_SeatBeltsSelector;
        public byte LandingLeft, LandingRight, LandingNose;
        public byte Beacon, Nav, Taxi, Strobe, GearLever;
        public byte SpeedbrakeLever, XpdrMode;
        public byte Door0, Door1, Door2, Door3, Door4;
        public byte Door5, Door6, Door7, Door8, Door9;
        public ushort FmcCruiseAlt;
    }

    public string FamilyId => "pmdg-777";

    private volatile bool _available;
    private volatile bool _beaconOn, _seatOn, _fwdClosed, _aftClosed;
    private volatile bool _taxiLightOn, _navLightOn, _strobeOn, _landingLightsOn;
    private volatile bool _spoilersArmed, _gearDown, _xpdrOn;
    private volatile int _fmcCruiseAlt;
    /// <summary>
    /// Counts validated packets since the last Detach; Interlocked makes its 64-bit reads and
    /// increments atomic.
    /// </summary>
    private long _validatedSampleGeneration;

    /// <summary>True once a PMDG 777 build is active.</summary>
    public bool Available => _available;

    public long ValidatedSampleGeneration =>
        System.Threading.Interlocked.Read(ref _validatedSampleGeneration);

    public bool Matches(string t) => PmdgIntegrationService.IsKnownPmdg777Title(t);

    public void Attach(SimConnect sc)
    {
        void Add(uint offset)
        {
            sc.AddToClientDataDefinition(
                Define.PmdgData, offset, 1, 0.0f, SimConnect.SIMCONNECT_UNUSED);
        }
        try
        {
            sc.MapClientDataNameToID(AreaName, ClientDataId.PmdgArea);
            // Clearing first lets Attach run again on the same definition id without stacking
            // duplicate offsets; a failure to clear is ignored.
            try { sc.ClearClientDataDefinition(Define.PmdgData); } catch { }
            Add(99);   // SIGNS seat-belt selector
            Add(109);  // landing lights left
            Add(110);  // landing lights right
            Add(111);  // landing lights nose
            Add(112);  // beacon
            Add(113);  // nav
            Add(118);  // taxi
            Add(119);  // strobe
            Add(212);  // gear lever
            Add(420);  // speedbrake lever
            Add(449);  // transponder mode
            for (uint offset = 467; offset <= 476; offset++)
            {
                Add(offset);
            } // fwd/aft cabin doors
            // The cruise altitude is the only two-byte field and comes last, matching the ushort
            // at the end of the struct.
            sc.AddToClientDataDefinition(
                Define.PmdgData, 558, 2, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            sc.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, Pmdg777DataStruct>(
                Define.PmdgData);
            sc.RequestClientData(
                ClientDataId.PmdgArea, Request.PmdgData, Define.PmdgData,
                SIMCONNECT_CLIENT_DATA_PERIOD.VISUAL_FRAME,
                SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
        }
        catch (Exception e)
        {
            // On failure _available stays false, so Read keeps returning null.
            Console.WriteLine($"   [PMDG 777] client-data attach failed (physics fallback): {e.Message}");
            CabinAudioDiagnostics.Write(
                "provider", "PMDG 777 attach failed: " + e.Message);
        }
    }

    public void OnClientData(SIMCONNECT_RECV_CLIENT_DATA data)
    {
        // Ignores messages for other requests and empty payloads; a payload that fails to cast to
        // the struct is also dropped.
        if (data.dwRequestID != (uint)Request.PmdgData || data.dwData is not { Length: > 0 })
            return;
        Pmdg777DataStruct d;
        try { d = (Pmdg777DataStruct)data.dwData[0]; }
        catch { return; }

        var doors = new[] { d.Door0, d.Door1, d.Door2, d.Door3, d.Door4,
                            d.Door5, d.Door6, d.Door7, d.Door8, d.Door9 };
        // One out-of-range field discards the whole packet and keeps the previous state, e.g. a
        // door value of 5 or a speedbrake of 101 leaves every field untouched.
        bool enumsValid =
            d.SIGNS_SeatBeltsSelector <= 2 &&
            d.LandingLeft <= 1 && d.LandingRight <= 1 && d.LandingNose <= 1 &&
            d.Beacon <= 1 && d.Nav <= 1 && d.Taxi <= 1 && d.Strobe <= 1 &&
            d.GearLever <= 1 && d.SpeedbrakeLever <= 100 && d.XpdrMode <= 4 &&
            Array.TrueForAll(doors, door => door <= 4);
        if (!enumsValid)
            return;

        // Door values 1 and 2 count as closed, while 0, 3 and 4 count as open; a cabin side is
        // closed only when all five of its doors are.
        bool Closed(byte s) => s == 1 || s == 2;

        if (!_loggedFirstPacket)
        {
            _loggedFirstPacket = true;
            Console.WriteLine(
                $"   [PMDG 777] first packet: belts={d.SIGNS_SeatBeltsSelector} " +
                $"beacon={d.Beacon} doors={string.Join('/', doors)} fmcCrz={d.FmcCruiseAlt} " +
                $"taxi={d.Taxi} nav={d.Nav} strobe={d.Strobe} " +
                $"landing={d.LandingLeft}/{d.LandingRight}/{d.LandingNose} " +
                $"speedbrake={d.SpeedbrakeLever} gear={d.GearLever} xpdr={d.XpdrMode}");
            CabinAudioDiagnostics.Write("provider", "PMDG 777 broadcast confirmed; authentic switches available");
        }
        _beaconOn = d.Beacon != 0;
        _seatOn = d.SIGNS_SeatBeltsSelector >= 2;
        _fwdClosed = Closed(d.Door0) && Closed(d.Door1) && Closed(d.Door2) &&
                     Closed(d.Door3) && Closed(d.Door4);
        _aftClosed = Closed(d.Door5) && Closed(d.Door6) && Closed(d.Door7) &&
                     Closed(d.Door8) && Closed(d.Door9);
        _taxiLightOn = d.Taxi != 0;
        _navLightOn = d.Nav != 0;
        _strobeOn = d.Strobe != 0;
        _landingLightsOn =
            d.LandingLeft != 0 || d.LandingRight != 0 || d.LandingNose != 0;
        // Only a lever value of exactly 25 counts as armed; 0 or 100 do not.
        _spoilersArmed = d.SpeedbrakeLever == 25;
        _gearDown = d.GearLever == 1;
        _xpdrOn = d.XpdrMode >= 2;
        // Values outside 2000 to 65000 are stored as 0, which Read turns into null; e.g. 35000 is
        // kept, while 1500 becomes null.
        _fmcCruiseAlt =
            (d.FmcCruiseAlt >= 2000 && d.FmcCruiseAlt <= 65000) ? d.FmcCruiseAlt : 0;
        // Set after all switch fields and before the generation bump, so a reader that sees the
        // new generation also finds the provider available.
        _available = true;
        System.Threading.Interlocked.Increment(ref _validatedSampleGeneration);
    }

    private bool _loggedFirstPacket;

    public AuthenticSwitchState? Read()
    {
        if (!_available)
            return null;
        return new AuthenticSwitchState(
            _beaconOn, _seatOn, _fwdClosed, _aftClosed,
            _fmcCruiseAlt > 0 ? _fmcCruiseAlt : null,
            _taxiLightOn, _navLightOn, _strobeOn, _landingLightsOn,
            _spoilersArmed, _gearDown, _xpdrOn);
    }

    public void Detach()
    {
        _available = false;
        _beaconOn = _seatOn = _fwdClosed = _aftClosed = false;
        _taxiLightOn = _navLightOn = _strobeOn = _landingLightsOn =
            _spoilersArmed = _gearDown = _xpdrOn = false;
        _fmcCruiseAlt = 0;
        // Resetting the count to 0 and clearing _loggedFirstPacket makes the next Attach count
        // samples from scratch and log its first packet again.
        System.Threading.Interlocked.Exchange(ref _validatedSampleGeneration, 0);
        _loggedFirstPacket = false;
    }
}
