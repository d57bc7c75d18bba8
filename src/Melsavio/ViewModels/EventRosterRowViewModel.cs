/*
 * Builds the display rows of a roster queue. There are three kinds: a real flight, a preview of an
 * event flight, or a gap that counts the flights left out. Each factory fills the same positional
 * record, leaving unused labels empty, and the computed flags steer how a row is shown. FromFlight
 * looks up city names in AirportDirectory when the flight has none, and it picks one badge by
 * priority.
 */
using System.Globalization;
using Melsavio.Models;

namespace Melsavio.ViewModels;

/// <summary>
/// One row in a roster queue: a flight, a preview of an event flight, or a
/// gap that stands in for the flights the queue did not have room to list.
/// </summary>
public sealed record EventRosterRowViewModel(
    string FlightId,
    string NumberLabel,
    string RouteLabel,
    string CityLabel,
    string DurationLabel,
    string Badge,
    bool IsPreview = false,
    bool IsHighlighted = false,
    bool IsGap = false,
    bool IsLead = false)
{
    public string DepartureCode { get; init; } = "";

    public string ArrivalCode { get; init; } = "";

    public string DepartureAirport { get; init; } = "";

    public string ArrivalAirport { get; init; } = "";

    /// <summary>
    /// Gap rows are the only non-flight rows, so every flight and preview row counts as a flight.
    /// </summary>
    public bool IsFlight => !IsGap;

    public bool IsQueued => IsFlight && !IsLead;

    public bool HasBadge => Badge.Length > 0;

    /// <summary>
    /// The preview flag is checked first, so a row flagged both ways gets the "Preview" note.
    /// </summary>
    public bool IsEmphasized => IsPreview || IsHighlighted;

    public string QueueNote => IsPreview ? "Preview" : IsHighlighted ? "Event flight" : "";

    public bool HasQueueNote => QueueNote.Length > 0;

    public static EventRosterRowViewModel FromFlight(
        Flight flight, int index, bool highlighted, bool showNext)
    {
        // Either lookup may return null; the city fallback below copes with that through ?.City.
        var departure = AirportDirectory.Instance.Get(flight.DepartureAirport);
        var arrival = AirportDirectory.Instance.Get(flight.ArrivalAirport);
        var departureCode = flight.DepartureAirport;
        var arrivalCode = flight.ArrivalAirport;
        var departureCity = string.IsNullOrWhiteSpace(flight.DepartureCity)
            ? departure?.City
            : flight.DepartureCity;
        var arrivalCity = string.IsNullOrWhiteSpace(flight.ArrivalCity)
            ? arrival?.City
            : flight.ArrivalCity;
        // With either city missing, the city label falls back to the flight number.
        var route = string.IsNullOrWhiteSpace(departureCity) || string.IsNullOrWhiteSpace(arrivalCity)
            ? flight.FlightNumber
            : $"{departureCity} → {arrivalCity}";
        // An active or in-flight flight leads at any position; otherwise only the first row leads,
        // and only when showNext is set.
        var isLead = flight.Status is FlightStatus.Active or FlightStatus.InProgress
            || (index == 0 && showNext);
        string badge;
        // Badges go by priority: in flight, active, next, event flight. A highlighted in-flight
        // flight therefore shows "In flight".
        if (flight.Status == FlightStatus.InProgress) badge = "In flight";
        else if (flight.Status == FlightStatus.Active) badge = "Active flight";
        else if (index == 0 && showNext) badge = "Next flight";
        else if (highlighted) badge = "Event flight";
        else badge = "";

        // Positionally, the route label holds the airport codes and the city label holds the city
        // route. The number label is 1-based and zero-padded, so index 0 gives "01" and index 99
        // gives "100".
        return new(
            flight.Id,
            (index + 1).ToString("00", CultureInfo.InvariantCulture),
            departureCode + " → " + arrivalCode,
            route,
            FormatDuration(flight.ScheduledDuration),
            badge,
            IsHighlighted: highlighted,
            IsLead: isLead)
        {
            DepartureCode = departureCode,
            ArrivalCode = arrivalCode,
            DepartureAirport = flight.DepartureAirport,
            ArrivalAirport = flight.ArrivalAirport,
        };
    }

    public static EventRosterRowViewModel Preview(WorldEventItemViewModel item, bool isLead) =>
        new(
            "",
            "+",
            item.RouteLabel,
            item.Event.Origin.City + " → " + item.Event.Airport.City,
            item.DurationLabel,
            "Next flight · Preview",
            IsPreview: true,
            IsLead: isLead)
        {
            DepartureCode = item.Event.Origin.Icao,
            ArrivalCode = item.Event.Airport.Icao,
            DepartureAirport = item.Event.Origin.Icao,
            ArrivalAirport = item.Event.Airport.Icao,
        };

    public static EventRosterRowViewModel Gap(int count) => new(
        "",
        "",
        "",
        $"{count} more {(count == 1 ? "flight" : "flights")}",
        "",
        "",
        IsGap: true);

    /// <summary>
    /// Hours are shown uncapped, with minutes padded. For example, 95 minutes gives "1h 35m", 26
    /// hours gives "26h 00m", and 45 minutes gives "45m".
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
    {
        // Zero or negative durations show a dash.
        if (duration <= TimeSpan.Zero) return "—";
        return duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours}h {duration.Minutes:00}m"
            : $"{(int)duration.TotalMinutes}m";
    }
}
