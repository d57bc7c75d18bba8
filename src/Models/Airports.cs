using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Melsavio.Services;
using Melsavio.Data;

namespace Melsavio.Models;

/// <summary>
/// Represents an airport
/// </summary>
public class Airport
{
    [Required]
    public string IcaoCode { get; set; } = string.Empty;
    
    public string IataCode { get; set; } = string.Empty;

    [Required]
    public string Name { get; set; } = string.Empty;

    [Required]
    public string City { get; set; } = string.Empty;

    [Required]
    public string Country { get; set; } = string.Empty;

    public string CountryFlag { get; set; } = string.Empty;

    // Coordinates for distance calculation
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public int Elevation { get; set; } // in feet

    // Runways
    public List<Runway> Runways { get; set; } = new();

    // Airport type
    public AirportType Type { get; set; } = AirportType.Small;
    /// <summary>
    /// Neither GetMajorAirports nor the directory load sets this, so airports built there report
    /// true.
    /// </summary>
    public bool IsInternational { get; set; } = true;
    
    public string DisplayName => Name + " (" + IataCode + ")";
    public string LocationDisplay => $"{City}, {Country} {CountryFlag}";
    /// <summary>
    /// Four decimal places, e.g. "12.3456°, -7.8900°".
    /// </summary>
    public string CoordinatesDisplay => $"{Latitude:F4}°, {Longitude:F4}°";
    public bool IsHub { get; set; } = false;
    
    /// <summary>
    /// Gets an airport by its ICAO code from the directory
    /// </summary>
    public static Airport? GetByIcao(string icao)
    {
        // Falls back to an IATA lookup through Get, so a three-letter code also resolves. Returns
        // null when neither matches or when the airport is not in the flight directory.
        return AirportDirectory.Instance.Get(icao);
    }
    
    /// <summary>
    /// Gets a list of major airports for quick access in the default flight plan
    /// </summary>
    public static List<Airport> GetMajorAirports()
    {
        // Every code here must exist in the reviewed catalog, or the call throws below. The data
        // is read straight from the catalog rather than from AirportDirectory, so the
        // flight-directory flag does not filter these airports.
        var codes = new[]{"KJFK","KEWR","KLAX","KORD","KATL","KDFW","KDEN","KDTW","KSEA","KPIT","CYYZ","CYVR","EGLL","EDDF","LFPG","EHAM","LSZH","LEMD","LTFM","RJAA","RJTT","RJBB","RKSI","ZKHM","ZKSE","VTBS","VHHH","WSSS","VVDN","PHNL","KSFO","YSSY","YMML","OMDB","OTHH","OMAA","OERK","OEDF","OEJN","SBGR","SCEL","FAOR"};
        var list = new List<Airport>();
        foreach (var code in codes)
        {
            // Every listed airport counts as a hub except ZKHM and ZKSE.
            var a = new Airport{ IcaoCode=code, IsHub=code != "ZKHM" && code != "ZKSE" };
            // A missing code fails the whole call instead of returning a shorter list.
            var ap = ReviewedAirportCatalog.Current.GetByIcao(code) ?? throw new InvalidOperationException($"Curated airport missing from reviewed catalog: {code}");
            a.IcaoCode = ap.Icao;
            a.IataCode = ap.Iata;
            a.Name = ap.Name;
            a.City = ap.City;
            a.Country = ap.Country;
            a.CountryFlag = AirportDirectory.FlagFromCountryCode(ap.CountryCode);
            a.Latitude = ap.Latitude;
            a.Longitude = ap.Longitude;
            a.Elevation = ap.Elevation;
            // A fresh Airport is built on each call. Runways stays empty, and Type and
            // IsInternational keep their defaults.
            list.Add(a);
        }
        return list;
    }
}

/// <summary>
/// Represents a runway at an airport
/// </summary>
public class Runway
{
    public string Name { get; set; } = string.Empty;
    public int Length { get; set; } = 0; // in feet
    public int Width { get; set; } = 150; // in feet
    public string Surface { get; set; } = "Asphalt";
    public bool IsActive { get; set; } = true;
}

/// <summary>One runway for the briefing table.</summary>
public sealed class RunwayInfo
{
    public string Id { get; init; } = "";        // e.g. "13L/31R"
    public int LengthFt { get; init; }
    public int WidthFt { get; init; }
    public int Alignment { get; init; }
    public string SurfaceCode { get; init; } = "";
    public bool IsFavored { get; set; }
    /// <summary>
    /// Compared against End1 and End2 ignoring case. When empty, neither end is highlighted and
    /// IsSimBriefRunway is false.
    /// </summary>
    public string SimBriefEnd { get; set; } = "";

    /// <summary>True when this runway is the SimBrief-departure runway.</summary>
    public bool IsSimBriefRunway => !string.IsNullOrEmpty(SimBriefEnd);

    // Brush for each end — white for non-SimBrief ends, blue for SimBrief.
    public string End1Brush => SimBriefEnd.Length > 0 && string.Equals(End1, SimBriefEnd, StringComparison.OrdinalIgnoreCase) ? "#b6d9fc" : "White";
    public string End2Brush => SimBriefEnd.Length > 0 && string.Equals(End2, SimBriefEnd, StringComparison.OrdinalIgnoreCase) ? "#b6d9fc" : "White";
    // Split "13L/31R" into end1 / separator / end2 so the two field names render
    // in a fixed width and the "/" lands at the same x in every row, making the
    // End 1 and End 2 columns read as aligned across the table.
    public string End1
    {
        get
        {
            var parts = Id.Split('/');
            return parts.Length == 0 ? Id.Trim() : parts[0].Trim();
        }
    }
    public string End2
    {
        get
        {
            var parts = Id.Split('/');
            // For "13L/31R", End1 is "13L" and End2 is "31R". A single-end id such as "18" gives
            // End1 "18", End2 "" and no separator.
            return parts.Length > 1 ? parts[1].Trim() : "";
        }
    }
    public string Separator => End2.Length > 0 ? "/" : "";
    /// <summary>
    /// N0 uses the current culture's group separator, so 14511 shows as "14,511 ft" only where that
    /// separator is a comma. A zero or negative length shows a dash.
    /// </summary>
    public string LengthDisplay => LengthFt > 0 ? $"{LengthFt:N0} ft" : "—";

    /// <summary>Length × width, e.g. "14,511 × 200 ft"; length only when the width is unknown.</summary>
    public string DimensionDisplay => LengthFt > 0 && WidthFt > 0
        ? $"{LengthFt:N0} × {WidthFt} ft"
        : LengthDisplay;
    /// <summary>
    /// Codes match case-sensitively. An unlisted code is shown as is, and an empty code shows
    /// nothing.
    /// </summary>
    public string SurfaceDisplay => SurfaceCode switch
    {
        "C" => "Concrete",
        "A" => "Asphalt",
        "H" => "Paved",
        "G" => "Grass",
        "T" => "Turf",
        "D" => "Dirt",
        "W" => "Water",
        "S" => "Sand",
        "" => "",
        _ => SurfaceCode,
    };

}

/// <summary>METAR-derived briefing — runways with wind-based favored end + ceiling + raw obs.</summary>
public sealed class AirportBriefing
{
    /// <summary>
    /// Settable after construction, unlike the init-only fields.
    /// </summary>
    public string Role { get; set; } = "";
    public string Icao { get; init; } = "";
    public string Name { get; init; } = "";
    public string StatusText { get; init; } = "";
    public string FlightCategory { get; init; } = "";
    public string WindDisplay { get; init; } = "";
    public string VisibilityDisplay { get; init; } = "";
    public string TempDisplay { get; init; } = "";
    public string AltimeterDisplay { get; init; } = "";
    public string CeilingDisplay { get; init; } = "";
    public string WeatherDisplay { get; init; } = "";
    public string ObservedDisplay { get; init; } = "";
    public string RawMetar { get; init; } = "";
    public string RawTaf { get; init; } = "";
    public int? FieldElevationFt { get; init; }
    public bool HasFieldElevation => FieldElevationFt.HasValue;
    /// <summary>
    /// Empty when no elevation is known. For example, 3500 gives "Field elevation 3,500 ft MSL",
    /// with the group separator set by the current culture.
    /// </summary>
    public string FieldElevationDisplay => HasFieldElevation ? $"Field elevation {FieldElevationFt!.Value:N0} ft MSL" : "";
    public IReadOnlyList<RunwayInfo> Runways { get; init; } = Array.Empty<RunwayInfo>();
    public string FavoredRunwayEnd { get; init; } = "";

    public bool HasData { get; init; }
    public bool HasMetar { get; init; }
    public bool HasTaf { get; init; }
    public bool HasRunways => Runways.Count > 0;
    public bool HasFavored => !string.IsNullOrEmpty(FavoredRunwayEnd);
    public string FavoredRunwayDisplay => HasFavored ? $"Wind favors {FavoredRunwayEnd}" : "";
    public bool HasFlightCategory => !string.IsNullOrEmpty(FlightCategory);
    /// <summary>
    /// The same color for every flight category; FlightCategory does not affect it.
    /// </summary>
    public string FlightCategoryBrush => "#b6d9fc";
}
