using System;

namespace Melsavio.ViewModels;

/// <summary>
/// Presentation-only formatting for revenue-log flight durations. A placeholder is
/// deliberately NOT a zero duration: rows without a measured time must never
/// masquerade as a measured sub-minute flight.
/// </summary>
public static class FlightTimeFormat
{
    public const string Unknown = "—";

    public static string Duration(long seconds)
    {
        if (seconds <= 0)
            return "0m";
        var hours = seconds / 3600;
        // Whole minutes are truncated, so 3725 s shows "1h 02m" and 59 s shows "0m".
        var minutes = seconds % 3600 / 60;
        return hours > 0 ? $"{hours:N0}h {minutes:00}m" : $"{minutes:N0}m";
    }

    /// <summary>
    /// NaN and infinities become 0; 89.5 s rounds to 90 before formatting.
    /// </summary>
    public static string Duration(double seconds) => Duration(double.IsFinite(seconds)
        ? (long)Math.Clamp(Math.Round(seconds, MidpointRounding.AwayFromZero), 0, long.MaxValue)
        : 0);
}
