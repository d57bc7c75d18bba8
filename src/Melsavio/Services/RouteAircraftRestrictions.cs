/*
 * Decides whether an aircraft type may fly a route under per-career rules read from an embedded
 * JSON resource. The rules load lazily on the first IsAllowed call. Inputs are normalized the same
 * way Load requires stored values to already be, so plain equality matches them.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace Melsavio.Services;

public static class RouteAircraftRestrictions
{
    public static bool IsAllowed(string careerId, string origin, string destination, string aircraftIcao)
    {
        var career = Normalize(careerId);
        var departure = Normalize(origin);
        var arrival = Normalize(destination);
        var type = Normalize(aircraftIcao);
        // Every rule for the career that names either endpoint must list the type, and with no
        // such rule All yields true. For example, with rule C1/[EGLL]/[A320], a flight from EGLL
        // to LFPG in a B738 is refused.
        return Rules.Value
            .Where(rule => rule.CareerId == career && (rule.Airports.Contains(departure) || rule.Airports.Contains(arrival)))
            .All(rule => rule.AircraftTypes.Contains(type));
    }

    private sealed record Rule(string CareerId, string[] Airports, string[] AircraftTypes);
    private static string Normalize(string value) => (value ?? string.Empty).Trim().ToUpperInvariant();
    /// <summary>
    /// Lazy caches an exception thrown by Load, so a bad resource makes each later call throw the
    /// same exception.
    /// </summary>
    private static readonly Lazy<Rule[]> Rules = new(Load);
    private static Rule[] Load()
    {
        using var stream = typeof(RouteAircraftRestrictions).Assembly.GetManifestResourceStream("Melsavio.Data.RouteAircraftRestrictions.json")
            ?? throw new System.InvalidOperationException("The reviewed route aircraft policy is missing.");
        using var document = JsonDocument.Parse(stream);
        if (document.RootElement.GetProperty("schemaVersion").GetInt32() != 1)
            throw new System.InvalidOperationException("Unsupported route aircraft policy.");
        return document.RootElement.GetProperty("rules").EnumerateArray().Select(value =>
        {
            var career = value.GetProperty("careerId").GetString();
            var airports = value.GetProperty("airportIcaos").EnumerateArray().Select(a => a.GetString()).ToArray();
            var aircraft = value.GetProperty("aircraftTypes").EnumerateArray().Select(a => a.GetString()).ToArray();
            // Rejects blank or non-normalized values and empty lists, since lowercase or padded
            // entries could never equal normalized input.
            if (string.IsNullOrWhiteSpace(career) || career != Normalize(career) || airports.Length == 0 || aircraft.Length == 0 ||
                airports.Concat(aircraft).Any(a => string.IsNullOrWhiteSpace(a) || a != Normalize(a)))
                throw new System.InvalidOperationException("Invalid route aircraft policy.");
            return new Rule(career, airports, aircraft);
        }).ToArray();
    }
}
