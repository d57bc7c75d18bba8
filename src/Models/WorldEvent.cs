/*
 * Describes a world event and the dates on which it can be flown: the flight window is derived
 * from the event's End date, availability is checked against the current date in the event's own
 * time zone, and date ranges are rendered as invariant-culture labels. A helper also turns
 * PilotLevel values into display text.
 */
namespace Melsavio.Models;

using System.Globalization;

public static class PilotLevelExtensions
{
  /// <summary>
  /// Chief is shown as "Senior Captain", and any unlisted value falls back to the junior label.
  /// </summary>
  public static string DisplayName(this PilotLevel level) => level switch
  {
    PilotLevel.JuniorFirstOfficer => "Junior First Officer",
    PilotLevel.FirstOfficer => "First Officer",
    PilotLevel.SeniorFirstOfficer => "Senior First Officer",
    PilotLevel.Captain => "Captain",
    PilotLevel.Chief => "Senior Captain",
    _ => "Junior First Officer"
  };
}

public sealed record EventAirport(string Iata, string Icao, string City, string Name);

public sealed record WorldEvent(string Id, string AuthorityId, string CategoryId, string CategoryName, int Season, int Round, string Name, string City, string Country, string CountryCode, string Venue, DateOnly Start, DateOnly End, string TimeZone, EventAirport Airport, EventAirport Origin, string OriginEventName, string OriginContext, string SourceUrl)
{
  public const int RewardMultiplier = 5;
  /// <summary>
  /// Accepts 2 as well as 5, the value of RewardMultiplier.
  /// </summary>
  public static bool IsRewardMultiplier(int value) => value is 2 or 5;

  public bool IsFormula1 => CategoryId == "formula-1";
  public string Description { get; init; } = string.Empty;
  public string ImagePath { get; init; }
  public string CategoryLogoPath { get; init; }

  /// <summary>
  /// The window spans seven days inclusive, ending on End; with End on day 16, flights open on day
  /// 10.
  /// </summary>
  public DateOnly FlightStart => End.AddDays(-6);
  public DateOnly FlightEnd => End;
  public string DateLabel => FormatDateRange(FlightStart, FlightEnd);
  public string RaceDateLabel => FormatDateRange(Start, End);
  public string FlightWindowDetails => $"Fly {DateLabel}, {FlightEnd.Year} (venue local time).";

  public DateOnly VenueDate(DateTimeOffset now)
  {
    // TimeZone must be a system time zone id, or FindSystemTimeZoneById throws.
    var venue = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.FindSystemTimeZoneById(TimeZone));
    return DateOnly.FromDateTime(venue.DateTime);
  }

  public bool IsFlightAvailable(DateTimeOffset now)
  {
    var today = VenueDate(now);
    return today >= FlightStart && today <= FlightEnd;
  }

  public static string FormatDateRange(DateOnly start, DateOnly end)
  {
    // Within one month only the end day repeats ("MMM d–d"); across months both get "MMM d";
    // across years both include the year.
    if (start == end) return start.ToString("MMM d", CultureInfo.InvariantCulture);
    return start.Year == end.Year
      ? start.Month == end.Month
        ? $"{start.ToString("MMM d", CultureInfo.InvariantCulture)}–{end.Day}"
        : $"{start.ToString("MMM d", CultureInfo.InvariantCulture)}–{end.ToString("MMM d", CultureInfo.InvariantCulture)}"
      : $"{start.ToString("MMM d, yyyy", CultureInfo.InvariantCulture)}–{end.ToString("MMM d, yyyy", CultureInfo.InvariantCulture)}";
  }
}
