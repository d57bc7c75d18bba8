using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;
using Avalonia.Threading;
using Melsavio.ViewModels;

namespace Melsavio.Services
{
    // Structure to hold flight data from SimConnect
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct SimConnectStruct
    {
        /// <summary>
        /// Field order, types and Pack = 1 must match the order and types the data definition is
        /// registered with. Adding, removing or reordering a field shifts every later value. The
        /// title is a fixed 256-byte ANSI buffer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Title; // Aircraft Title

        public double Latitude;      // Degrees
        public double Longitude;     // Degrees
        public double Altitude;      // Feet
        public double Airspeed;      // Knots
        public double Heading;       // Magnetic Degrees
        public double VerticalSpeed; // Feet per minute
        public double GroundSpeed;   // Knots
        public double TrueAirspeed;  // TAS
        public double MachSpeed;     // Mach
        public double AmbientTemperature;
        public double AmbientPressure;
        public double TotalWeight;
        public double FuelTotalQuantity;
        public double FuelFlowRate;
        public double BankAngle;    // Degrees
        public double PitchAngle;   // Degrees
        public double WindSpeed;    // Knots
        public double WindDirection;// Degrees
        
        /// <summary>
        /// Int fields take 4 bytes and Pack = 1 adds no padding, so the next double starts right
        /// after this field.
        /// </summary>
        public int OnGroundFlag;
        public double GForce;       // G
        public int OverspeedWarning;
        public int StallWarning;
        
        // Lights
        public int LightNavOn;
        public int LightBeaconOn;
        public int LightTaxiOn;
        public int LightStrobeOn;

        public int TransponderState;       // Avionic squawk; 0 = off
        public int TransponderAvailable;   // Aircraft has a transponder system
        /// <summary>
        /// This holds an index but is read as a double; 0 means flaps up.
        /// </summary>
        public double FlapsHandleIndex;    // FLAPS HANDLE INDEX (0 = up)
        public int GearHandlePosition;     // GEAR HANDLE POSITION bool (1 = extended)
        public int SpoilersArmed;          // SPOILERS ARMED bool
        public double SpoilersHandlePosition; // SPOILERS HANDLE POSITION percent
        public int SlewActive;             // SLEW ACTIVE — slew mode flag
        public double SimulationRate;      // SIMULATION RATE multiplier
        public double AltitudeAgl;         // PLANE ALT ABOVE GROUND

        // Engines
        public double Engine1N1;
        public double Engine2N1;
        public double Engine3N1;
        public double Engine4N1;
        public int NumberOfEngines;
        public int Eng1Combustion;
        public int Eng2Combustion;
        public int Eng3Combustion;
        public int Eng4Combustion;

        // Fuel (Additional)
        public double FuelTotalCapacity; // Capacity in gallons
        
        // Safety (Seatbelt Sign)
        public int SeatbeltSign;

        public double IndicatedAltitude;

        // Gear State
        public double GearExtensionPercent;
        public int GearRetractable;
        public int GearFloats;

        // Radio Frequencies and Transponder
        public double Com1FrequencyMHz;
        public double Com2FrequencyMHz;
        public int TransponderCodeBco16;

        // Camera State
        public int CameraState;
    }

    // Structure to hold data for the session readiness check (post-load)
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct SimulatorSessionReadinessFrame
    {
        /// <summary>
        /// This is a single 4-byte int. Its layout is separate from SimConnectStruct and needs its
        /// own matching definition.
        /// </summary>
        public int CameraState;
    }

}
