/*
 * Tests whether a position lies at or near an airport, using the airport directory and a
 * flat-earth distance in nautical miles. IsAtAirport combines IsNear and FindNearest, so a
 * position between two close airports counts only for the one it is nearest to.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melsavio.Models;

namespace Melsavio.Services
{
    public static class AirportProximity
    {
        public static bool IsAtAirport(double lat, double lon, string? icao)
        {
            // Both the named airport and the nearest one must lie within 8 nm. The 0.01 nm slack
            // lets the named airport win a near tie: 3.000 nm against a neighbour at 2.995 nm
            // still returns true.
            if (!IsNear(lat, lon, icao, 8.0)) return false;
            var airport = Airport.GetByIcao(icao);
            var nearest = FindNearest(lat, lon, 8.0);
            if (airport == null || nearest == null) return false;
            return DistanceNm(lat, lon, airport.Latitude, airport.Longitude)
                <= DistanceNm(lat, lon, nearest.Latitude, nearest.Longitude) + 0.01;
        }

        public static bool IsNear(double lat, double lon, string? icao, double maxNm = 8.0)
        {
            if (string.IsNullOrWhiteSpace(icao)) return false;
            var airport = Airport.GetByIcao(icao);
            if (airport == null) return false;
            return DistanceNm(lat, lon, airport.Latitude, airport.Longitude) <= maxNm;
        }

        /// <summary>Returns the single closest airport in the directory
        /// within <paramref name="maxNm"/> nautical miles, or null when
        /// the coordinates are invalid or no airport is in range. Ties
        /// resolve to whichever airport the directory enumerator surfaces
        /// last.</summary>
        public static Airport? FindNearest(double lat, double lon, double maxNm = 8.0)
        {
            // Reject non-finite input (NaN/±Infinity) and out-of-range
            // coordinates, plus a negative cap.
            if (!double.IsFinite(lat) || !double.IsFinite(lon)
                || lat < -90.0 || lat > 90.0 || lon < -180.0 || lon > 180.0
                || maxNm < 0.0)
                return null;

            Airport? best = null;
            // Starting at maxNm means only airports within the cap can be picked, and an equal
            // distance replaces the current best.
            double bestDist = maxNm;
            foreach (var airport in AirportDirectory.Instance.GetAllAirports())
            {
                double d = DistanceNm(lat, lon, airport.Latitude, airport.Longitude);
                if (d > bestDist) continue;
                bestDist = d;
                best = airport;
            }
            return best;
        }

        internal static double DistanceNm(double lat, double lon, double airportLat, double airportLon)
        {
            // The longitude difference is scaled by the cosine of the first point's latitude, and
            // degrees become nautical miles at 60 per degree. For example, 0.1° of latitude
            // difference alone gives 6 nm.
            double meanLatRad = Math.Cos(lat * Math.PI / 180.0);
            double dLat = lat - airportLat;
            double dLon = (lon - airportLon) * meanLatRad;
            return Math.Sqrt(dLat * dLat + dLon * dLon) * 60.0;
        }
    }
}
