/*
 * Describes one flight route with its endpoints, schedule, duration and operator. It treats the
 * route as a charter when the explicit mission type is "charter", or, when none is set, when the
 * division catalog gives that type for the operator code. WithOperation returns a copy with the
 * service type and aircraft set. Because that copy is a shallow member copy, its OperatingDays
 * list is the same list object as the source's.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melsavio.Services;

namespace Melsavio.Models
{
    public class Route
    {
        public string Id { get; set; } = string.Empty;
        public string DepartureAirport { get; set; } = string.Empty;
        public string ArrivalAirport { get; set; } = string.Empty;
        public string DepartureCity { get; set; } = string.Empty;
        public string ArrivalCity { get; set; } = string.Empty;
        public string ServiceType { get; set; }
        public string? MissionType { get; set; }
        /// <summary>
        /// The comparison ignores case, so "Charter" also counts.
        /// </summary>
        public bool IsCharterMission =>
            string.Equals(MissionType ?? Melsavio.Services.AirlineDivisionCatalog.Current.MissionTypeFor(OperatorCode), "charter", StringComparison.OrdinalIgnoreCase);
        public string MissionTypeDisplay => IsCharterMission ? "Charter mission" : "Scheduled flight";
        public TimeSpan FlightDuration { get; set; } = TimeSpan.Zero;
        public int Distance { get; set; } = 0;
        public string AircraftType { get; set; } = string.Empty;

        [JsonIgnore]
        public string AircraftDisplay => !string.IsNullOrWhiteSpace(AircraftType) ? AircraftType : "—";

        public Route WithOperation(string serviceType, string aircraftDisplay)
        {
            var route = (Route)MemberwiseClone();
            route.ServiceType = serviceType;
            route.AircraftType = aircraftDisplay;
            // Stores the catalog's mission type on the copy when none was set, so the copy holds
            // an explicit value instead of looking it up on every read.
            route.MissionType ??= Melsavio.Services.AirlineDivisionCatalog.Current.MissionTypeFor(route.OperatorCode);
            if (route.IsCharterMission)
                route.AllowSyntheticReturn = false; // charters are one-way
            return route;
        }
        public List<DayOfWeek> OperatingDays { get; set; } = new();
        public string FlightNumber { get; set; } = string.Empty;
        public string OperatorCode { get; set; } = string.Empty;

        // Archive pilot routes
        public string? ArchiveRoutePackId { get; set; }

        public bool IsArchiveRoute => !string.IsNullOrWhiteSpace(ArchiveRoutePackId);

        /// <summary>
        /// Under one hour shows minutes only, such as 45m; otherwise it shows whole hours plus
        /// two-digit minutes, so 2.5 hours gives 2h 30m.
        /// </summary>
        public string DurationDisplay =>
            FlightDuration.TotalHours < 1
                ? $"{FlightDuration.Minutes}m"
                : $"{(int)FlightDuration.TotalHours}h {FlightDuration.Minutes:D2}m";

        public bool AllowSyntheticReturn { get; set; } = true;
    }
}
