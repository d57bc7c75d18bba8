using System;
using System.Collections.Generic;
using System.Linq;

namespace Melsavio.Services;

/// <summary>A Just Flight airliner Melsavio recognizes from the simulator's aircraft title.</summary>
public sealed class JustFlightAircraftCompatibility
{
    public JustFlightAircraftCompatibility(string id, string displayName, string variants,
        string takeoffConfiguration, params string[] titleKeywords)
    {
        Id = id;
        DisplayName = displayName;
        Variants = variants;
        TakeoffConfiguration = takeoffConfiguration;
        TitleKeywords = titleKeywords;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string Variants { get; }
    public string TakeoffConfiguration { get; }
    public IReadOnlyList<string> TitleKeywords { get; }

    /// <summary>True when the aircraft title names this aircraft.</summary>
    public bool Matches(string aircraftTitle) =>
        TitleKeywords.Any(keyword => aircraftTitle.Contains(keyword, StringComparison.OrdinalIgnoreCase));
}

/// <summary>The Just Flight aircraft shown in Settings and matched against live telemetry.</summary>
public static class JustFlightCompatibilityCatalog
{
    public static IReadOnlyList<JustFlightAircraftCompatibility> All { get; } = new[]
    {
        new JustFlightAircraftCompatibility(
            "jf-146", "BAe 146 Professional", "146-100, 146-200, 146-300 and QT",
            "Takeoff flaps 18°", "BAe 146", "BAE146", "146-100", "146-200", "146-300", "146 Professional"),
        new JustFlightAircraftCompatibility(
            "jf-rj", "Avro RJ Professional", "RJ70, RJ85 and RJ100",
            "Takeoff flaps 18°", "Avro RJ", "RJ70", "RJ85", "RJ100", "RJ Professional"),
        new JustFlightAircraftCompatibility(
            "jf-f28", "Fokker F28 Professional", "F28-1000, F28-2000, F28-3000 and F28-4000",
            "Takeoff flaps 6° or 18°", "Fokker F28", "F28-", "F28 Professional"),
    };

    /// <summary>The catalog entry for a live aircraft title, or null when it is no Just Flight aircraft.</summary>
    public static JustFlightAircraftCompatibility? Match(string? aircraftTitle)
    {
        if (string.IsNullOrWhiteSpace(aircraftTitle)) return null;
        return All.FirstOrDefault(aircraft => aircraft.Matches(aircraftTitle));
    }
}
