using System.Text.Json.Serialization;

namespace Melsavio.Models
{
    /// <summary>
    /// Immutable latitude/longitude in degrees. Unset values are NaN and not valid.
    /// </summary>
    public sealed record FlightCoordinate
    {
        public double Latitude { get; init; } = double.NaN;

        public double Longitude { get; init; } = double.NaN;

        /// <summary>
        /// The flag is derived, so it is kept out of JSON. A default-constructed coordinate is
        /// invalid because NaN fails IsFinite.
        /// </summary>
        [JsonIgnore]
        public bool IsValid =>
            double.IsFinite(Latitude) &&
            double.IsFinite(Longitude) &&
            Latitude is >= -90 and <= 90 &&
            Longitude is >= -180 and <= 180;
    }
}
