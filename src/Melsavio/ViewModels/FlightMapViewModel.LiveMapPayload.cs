/*
 * Holds one flight's data for the live map, nested privately inside FlightMapViewModel, and links
 * each property to a short lowercase JSON key through System.Text.Json attributes; its defaults
 * keep strings and the trail non-null whenever a key is missing on reading.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Melsavio.Models;

namespace Melsavio.ViewModels
{
    public partial class FlightMapViewModel
    {
        private sealed class LiveMapFlightPayload
        {
            /// <summary>
            /// Position and heading are plain doubles, so a missing key reads as 0 rather than
            /// failing; the JSON keys must match the ones the map side uses, or the values arrive
            /// empty.
            /// </summary>
            [JsonPropertyName("lat")]
            public double Latitude { get; set; }

            [JsonPropertyName("lon")]
            public double Longitude { get; set; }

            [JsonPropertyName("hdg")]
            public double Heading { get; set; }

            [JsonPropertyName("mn")]
            public int MemberNumber { get; set; }

            /// <summary>
            /// The endpoint coordinates are nullable, so an absent endpoint stays null and is never
            /// confused with a real position at 0, 0.
            /// </summary>
            [JsonPropertyName("dlat")]
            public double? DepartureLatitude { get; set; }

            [JsonPropertyName("dlon")]
            public double? DepartureLongitude { get; set; }

            [JsonPropertyName("alat")]
            public double? ArrivalLatitude { get; set; }

            [JsonPropertyName("alon")]
            public double? ArrivalLongitude { get; set; }

            [JsonPropertyName("isself")]
            public bool IsSelf { get; set; }

            /// <summary>
            /// The string properties start as empty strings, so a flight read without one of these
            /// keys still yields usable text instead of null.
            /// </summary>
            [JsonPropertyName("id")]
            public string Id { get; set; } = string.Empty;

            [JsonPropertyName("username")]
            public string Username { get; set; } = string.Empty;

            [JsonPropertyName("cs")]
            public string Callsign { get; set; } = string.Empty;

            [JsonPropertyName("dep")]
            public string Departure { get; set; } = string.Empty;

            [JsonPropertyName("arr")]
            public string Arrival { get; set; } = string.Empty;

            [JsonPropertyName("depname")]
            public string DepartureName { get; set; } = string.Empty;

            [JsonPropertyName("arrname")]
            public string ArrivalName { get; set; } = string.Empty;

            [JsonPropertyName("ac")]
            public string Aircraft { get; set; } = string.Empty;

            [JsonPropertyName("rank")]
            public string Rank { get; set; } = string.Empty;

            [JsonPropertyName("mc")]
            public string MemberCohort { get; set; } = string.Empty;

            [JsonPropertyName("depc")]
            public string DepartureCountry { get; set; } = string.Empty;

            [JsonPropertyName("arrc")]
            public string ArrivalCountry { get; set; } = string.Empty;

            [JsonPropertyName("airline")]
            public string Airline { get; set; } = string.Empty;

            [JsonPropertyName("airlinecc")]
            public string AirlineCountry { get; set; } = string.Empty;

            /// <summary>
            /// Defaults to the shared empty array, so a flight sent without a trail gives zero
            /// points when iterated.
            /// </summary>
            [JsonPropertyName("trail")]
            public IReadOnlyList<LiveFlightTrailPoint> Trail { get; set; } = Array.Empty<LiveFlightTrailPoint>();
        }
    }
}
