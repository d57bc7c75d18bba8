using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace Melsavio.Services
{
    /// <summary>
    /// The fully authentic switch provider, for genuine PMDG 737 NGX (and, same-protocol,
    /// 777). PMDG has no SimConnect LVAR bridge and sim state rides LVARs, so this reads PMDG's own SDK
    /// client-data block (publicly documented by PMDG, "PMDG_NG3_SDK.h") and SimConnect serializes only
    /// the bytes WE ask for — the SDK-sanctioned way to get the data without reimplementing PMDG's simulation.
    ///
    /// SAFETY (the crash lesson): no WASM, no hooking, no .gau, no L:var code. Everything is wrapped:
    /// unknown sim version / missing struct / no aircraft ⇒ Available stays false and the Physics provider
    /// covers. Client-data ids are ADDED, distinct from the shared Enum.Define=0 / Enum.Request=0
    /// (CrashFix.cs warning).
    /// </summary>
    public sealed class PmdgSwitchProvider : IAircraftSwitchProvider
    {
        public string FamilyId => "pmdg-737"; // reasoning names the airframe; family is PMDG-shared
        public bool Available => _available;

        // The requested PMDG_NG3_SDK.h bytes, packed in request order.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct PmdgDataStruct
        {
            /// <summary>
            /// Field order must match the order of the Add calls in Attach. Pack = 1 keeps the
            /// struct at 15 bytes plus one ushort (17 in all), with no padding, so each field lands
            /// on the byte SimConnect delivers for it.
            /// </summary>
            public byte COMM_NoSmokingSelector;
            public byte COMM_FastenBeltsSelector;
            public byte DOOR_annunFWD_ENTRY;           // 0 = closed
            public byte DOOR_annunAFT_ENTRY;
            public byte LTS_LandingLtRetractableL;
            public byte LTS_LandingLtRetractableR;
            public byte LTS_LandingLtFixedL;
            public byte LTS_LandingLtFixedR;
            public byte LTS_TaxiSw;
            public byte LTS_PositionSw;
            public byte LTS_AntiCollisionSw;           // beacon
            public byte MAIN_annunSPEEDBRAKE_ARMED;
            public byte MAIN_GearLever;                // 2 = DOWN
            public byte PED_annunParkingBrake;
            public byte XPDR_ModeSel;
            public ushort FMC_CruiseAlt;               // real cruise altitude (FMC managed data)
        }

        /// <summary>
        /// Nonzero ids, kept apart from the shared Enum.Define=0 / Enum.Request=0 so this
        /// definition and request never collide with the app's main data definition.
        /// </summary>
        private enum Define : uint { PmdgData = 0x504D4442 }

        private const string AreaName = "PMDG_NG3_Data";
        private enum ClientDataId : uint { PmdgArea = 0x504D4441 } // ADDED id — never Enum.Define/Request 0
        private enum Request : uint { PmdgData = 0x504D4443 }

        private volatile bool _available;
        private volatile bool _beaconOn, _seatOn, _fwdClosed, _aftClosed;
        private volatile bool _taxiLightOn, _navLightOn, _strobeOn, _landingLightsOn;
        private volatile bool _spoilersArmed, _gearDown, _xpdrOn;
        private volatile int _fmcCruiseAlt;
        private long _validatedSampleGeneration;
        private bool _loggedFirstPacket;

        public long ValidatedSampleGeneration => Interlocked.Read(ref _validatedSampleGeneration);

        public bool Matches(string title) => PmdgIntegrationService.IsKnownPmdg737Title(title);

        public void Attach(SimConnect sc)
        {
            // Each call appends one byte to the definition. The append order, not the SDK offset,
            // decides where the byte lands in PmdgDataStruct.
            void Add(uint off) => sc.AddToClientDataDefinition(
                Define.PmdgData, off, sizeof(byte), 0f, SimConnect.SIMCONNECT_UNUSED);
            try
            {
                // The name must be mapped to the id before any definition or request uses that id.
                sc.MapClientDataNameToID(AreaName, ClientDataId.PmdgArea);
                // Reconnects can reuse this client ID while MSFS retains the named CDA.
                try { sc.ClearClientDataDefinition(Define.PmdgData); } catch { }

                // SDK offsets, in struct order
                Add(218); Add(219);                                   // COMM no smoking, fasten belts
                Add(344);                                             // DOOR_annunFWD_ENTRY
                Add(354);                                             // DOOR_annunAFT_ENTRY
                Add(372); Add(373); Add(374); Add(375);               // landing L/R retractable+fixed
                Add(378);                                             // LTS_TaxiSw
                Add(384);                                             // LTS_PositionSw
                Add(385);                                             // LTS_AntiCollisionSw = beacon
                Add(477);                                             // MAIN_annunSPEEDBRAKE_ARMED
                Add(506);                                             // MAIN_GearLever
                Add(574);                                             // PED_annunParkingBrake
                Add(612);                                             // XPDR_ModeSel
                // This two-byte field has to stay the last Add, because the ushort is the last
                // field of the struct.
                sc.AddToClientDataDefinition(
                    Define.PmdgData, 626, sizeof(ushort), 0f, SimConnect.SIMCONNECT_UNUSED); // FMC_CruiseAlt

                // Without this registration, dwData[0] does not arrive as a PmdgDataStruct and
                // OnClientData drops every packet.
                sc.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, PmdgDataStruct>(Define.PmdgData);
                // One packet per visual frame. The DEFAULT flag sends on every period, not only
                // when the data changes.
                sc.RequestClientData(
                    ClientDataId.PmdgArea, Request.PmdgData, Define.PmdgData,
                    SIMCONNECT_CLIENT_DATA_PERIOD.VISUAL_FRAME, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT,
                    0, 0, 0);
            }
            catch (Exception ex)
            {
                // Any failure leaves _available false, so Read() returns null and the physics
                // provider stays in charge.
                Console.WriteLine("   [PMDG] client-data attach failed (physics fallback): " + ex.Message);
                CabinAudioDiagnostics.Write("provider", "PMDG 737 attach failed: " + ex.Message);
            }
        }

        public void OnClientData(SIMCONNECT_RECV_CLIENT_DATA data)
        {
            // This handler can see client data for other requests, so only this provider's request
            // id is accepted.
            if (data.dwRequestID != (uint)Request.PmdgData) return;

            // Validate everything before reading.
            if (data.dwData is not { Length: > 0 } || data.dwData[0] is not PmdgDataStruct d)
                return;

            // Validate the broadcast: a stale/mismatched client-data area delivers junk.
            bool sane = d.COMM_FastenBeltsSelector <= 2
                     && d.DOOR_annunFWD_ENTRY <= 1 && d.DOOR_annunAFT_ENTRY <= 1
                     && d.LTS_AntiCollisionSw <= 1 && d.LTS_LandingLtRetractableL <= 2
                     && d.LTS_LandingLtRetractableR <= 2 && d.LTS_LandingLtFixedL <= 1
                     && d.LTS_LandingLtFixedR <= 1 && d.LTS_TaxiSw <= 1 && d.LTS_PositionSw <= 2
                     && d.MAIN_annunSPEEDBRAKE_ARMED <= 1 && d.MAIN_GearLever <= 2
                     && d.XPDR_ModeSel <= 4;
            // The no-smoking selector, parking brake and cruise altitude are not range-checked
            // here. The cruise altitude is clamped further down instead.
            if (!sane) return; // not a PMDG — keep the physics provider

            // First VALIDATED broadcast only — proves the data path is live.
            if (!_loggedFirstPacket)
            {
                // The flag is re-armed by Detach, so this logs once per attach.
                _loggedFirstPacket = true;
                Console.WriteLine(
                    $"   [PMDG] first packet bytes: nosmoke={d.COMM_NoSmokingSelector} " +
                    $"fasten={d.COMM_FastenBeltsSelector} fwdDoor={d.DOOR_annunFWD_ENTRY} aftDoor={d.DOOR_annunAFT_ENTRY} " +
                    $"antiColl={d.LTS_AntiCollisionSw} pbrk={d.PED_annunParkingBrake} fmcCrz={d.FMC_CruiseAlt} " +
                    $"taxi={d.LTS_TaxiSw} pos={d.LTS_PositionSw} ldgRet={d.LTS_LandingLtRetractableL}/{d.LTS_LandingLtRetractableR} " +
                    $"ldgFix={d.LTS_LandingLtFixedL}/{d.LTS_LandingLtFixedR} sbArm={d.MAIN_annunSPEEDBRAKE_ARMED} " +
                    $"gear={d.MAIN_GearLever} xpdr={d.XPDR_ModeSel}");
                CabinAudioDiagnostics.Write("provider", "PMDG 737 broadcast confirmed; authentic switches available");
            }

            _beaconOn = d.LTS_AntiCollisionSw != 0;
            // With the earlier check capping the value at 2, only the top selector position (2)
            // counts as seat belts on.
            _seatOn = d.COMM_FastenBeltsSelector >= 2;
            _fwdClosed = d.DOOR_annunFWD_ENTRY == 0;   // door BIT TRUE requires closed
            _aftClosed = d.DOOR_annunAFT_ENTRY == 0;

            _taxiLightOn = d.LTS_TaxiSw != 0;
            // Position switch values are 0..2. Nav is on for 0 and 2 and off only for 1. Strobe is
            // on only for 2.
            _navLightOn = d.LTS_PositionSw != 1;
            _strobeOn = d.LTS_PositionSw == 2;
            // A fixed light counts when it is nonzero. A retractable light counts only at value 2,
            // not at 1.
            _landingLightsOn = d.LTS_LandingLtFixedL != 0 || d.LTS_LandingLtFixedR != 0
                          || d.LTS_LandingLtRetractableL == 2 || d.LTS_LandingLtRetractableR == 2;
            _spoilersArmed = d.MAIN_annunSPEEDBRAKE_ARMED != 0;
            _gearDown = d.MAIN_GearLever == 2;
            _xpdrOn = IsTransponderOperational(d.XPDR_ModeSel);
            // Out-of-range cruise altitude ⇒ 0 ⇒ null in Read().
            _fmcCruiseAlt = d.FMC_CruiseAlt is >= 2000 and <= 65000 ? d.FMC_CruiseAlt : 0;
            // This is set only after the sanity check passes, so Available never turns true on
            // junk data.
            _available = true; // first validated packet
            // Counts validated packets since the last Detach. It is incremented after the fields
            // are written.
            Interlocked.Increment(ref _validatedSampleGeneration);
        }

        /// <summary>Modes 2–4 count as operating; 0 and 1 do not.</summary>
        internal static bool IsTransponderOperational(byte mode)
            => mode is >= 2 and <= 4;

        /// <summary>
        /// Returns null until the first validated packet arrives, and again after Detach.
        /// </summary>
        public AuthenticSwitchState? Read() => !_available ? null : new AuthenticSwitchState(
            _beaconOn, _seatOn, _fwdClosed, _aftClosed, _fmcCruiseAlt > 0 ? _fmcCruiseAlt : null,
            _taxiLightOn, _navLightOn, _strobeOn, _landingLightsOn, _spoilersArmed, _gearDown, _xpdrOn);

        public void Detach()
        {
            _available = false; _beaconOn = _seatOn = _fwdClosed = _aftClosed = false;
            _taxiLightOn = _navLightOn = _strobeOn = _landingLightsOn = false;
            _spoilersArmed = _gearDown = _xpdrOn = false; _fmcCruiseAlt = 0;
            // The generation restarts at 0, so a count from before the detach is never carried
            // into the next attach.
            Interlocked.Exchange(ref _validatedSampleGeneration, 0);
            _loggedFirstPacket = false; // re-arm the one-shot diagnostic for the next attempt
        }
    }
}
