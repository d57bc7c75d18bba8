/*
 * Declares the IDs for one flight-data definition and one request, and the struct each flight-data
 * sample is marshalled into. Sequential layout with Pack = 1 puts 18 doubles straight after a
 * 256-byte ANSI title, 400 bytes with no padding, so the field order and types fix each value's
 * offset.
 */
using System.Runtime.InteropServices;

namespace AvaloniaSimConnect.SimConnect
{
    enum DEFINITIONS
    {

        FlightData,

    }

    enum REQUESTS
    {

        FlightDataRequest,

    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct SimConnectStruct
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Title;
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Airspeed;
        public double Heading;
        public double VerticalSpeed;
        public double GroundSpeed;
        public double TrueAirspeed;
        public double MachSpeed;
        public double AmbientTemperature;
        public double AmbientPressure;
        public double TotalWeight;
        public double FuelTotalQuantity;
        public double FuelFlowRate;
        public double BankAngle;
        public double PitchAngle;
        public double WindSpeed;
        public double WindDirection;
    }
}
