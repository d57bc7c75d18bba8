/*
 * Declares SimDataPacket, a plain mutable holder for one sample of aircraft position, speeds,
 * atmosphere, weight, fuel, attitude and wind values, plus the aircraft title.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.FlightSimulator.SimConnect;
using Melsavio.Data;
using Melsavio.Models;

namespace Melsavio.Services
{
    public class SimDataPacket
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Airspeed { get; set; }
        public double Heading { get; set; }
        public double VerticalSpeed { get; set; }
        public double GroundSpeed { get; set; }
        public double TrueAirspeed { get; set; }
        public double MachSpeed { get; set; }
        public double AmbientTemperature { get; set; }
        public double AmbientPressure { get; set; }
        public double TotalWeight { get; set; }
        public double FuelTotalQuantity { get; set; }
        public double FuelFlowRate { get; set; }
        public double BankAngle { get; set; }
        public double PitchAngle { get; set; }
        public double WindSpeed { get; set; }
        public double WindDirection { get; set; }
        /// <summary>
        /// The title defaults to "No Aircraft", so a packet that is never filled in still has a
        /// non-null title. The numeric properties default to 0.
        /// </summary>
        public string Title { get; set; } = "No Aircraft";
    }
}
