using System;

namespace Melsavio.Models;

/// <summary>
/// Compact sample of flight position over time for map rendering.
/// </summary>
public sealed class FlightPathPoint
{
    /// <summary>
    /// These are plain doubles with no NaN default. Unlike FlightCoordinate, nothing here marks a
    /// point as unset.
    /// </summary>
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Breaks the path before this point.
    /// </summary>
    public bool BreakBefore { get; set; }
}
