/*
 * Carries one live flight's identity, route, position and heading as JSON, each property mapped to
 * a short wire name such as cs, dep or hdg. Uid, MarkerId and MemberCohort are marked JsonIgnore,
 * so they are never written or read and keep only values set locally.
 */
using System.Text.Json.Serialization;

namespace Melsavio.Models
{
    public class LiveFlight
    {
        // Not transmitted.
        [JsonIgnore]
        public string Uid { get; set; } = "";

        // Not transmitted.
        [JsonIgnore]
        public string MarkerId { get; set; } = "";

        [JsonPropertyName("sid")]
        public string Sid { get; set; } = "";

        [JsonPropertyName("username")]
        public string Username { get; set; } = "";

        [JsonPropertyName("cs")]
        public string Callsign { get; set; } = "";

        [JsonPropertyName("dep")]
        public string Dep { get; set; } = "";

        [JsonPropertyName("arr")]
        public string Arr { get; set; } = "";

        [JsonPropertyName("ac")]
        public string Aircraft { get; set; } = "";

        [JsonPropertyName("rank")]
        public string Rank { get; set; } = "";

        // Host-local render segment. Never sent on the wire.
        [JsonIgnore]
        public string MemberCohort { get; set; } = string.Empty;

        [JsonPropertyName("depc")]
        public string DepCc { get; set; } = "";

        [JsonPropertyName("arrc")]
        public string ArrCc { get; set; } = "";

        /// <summary>
        /// Lat, Lon and Hdg default to 0, so a flight whose position was never set serializes at
        /// 0,0 with heading 0.
        /// </summary>
        [JsonPropertyName("lat")]
        public double Lat { get; set; }

        [JsonPropertyName("lon")]
        public double Lon { get; set; }

        [JsonPropertyName("hdg")]
        public double Hdg { get; set; }

        /// <summary>
        /// When "mn" is absent from incoming JSON, MemberNumber keeps its default of 0.
        /// </summary>
        [JsonPropertyName("mn")]
        public int MemberNumber { get; set; }

        [JsonPropertyName("t")]
        public long T { get; set; }
    }
}
