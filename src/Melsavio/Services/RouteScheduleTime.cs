/*
 * Turns scheduled departure and arrival wall-clock strings into elapsed minutes.
 * TryCalculateElapsedMinutes parses both times, resolves each zone through TryFindTimeZone,
 * converts both to UTC and accepts only results within the block-minute bounds.
 * TryCalculateNaiveWallClockMinutes subtracts the parsed wall-clock values with no zone or range
 * check. Any parse, lookup or conversion failure returns false with minutes left at 0.
 */
using System.Globalization;

namespace Melsavio.Services;

public static class RouteScheduleTime
{
  public const string NormalizedCatalogSchemaVersion = "2";
  public const int MinimumRouteBlockMinutes = 10;
  public const int MaximumRouteBlockMinutes = 2000;

  public static bool TryCalculateElapsedMinutes(
    string? departureScheduled, string? departureTimeZone,
    string? arrivalScheduled, string? arrivalTimeZone, out int minutes)
  {
    minutes = 0;
    // Times in a daylight-saving gap are rejected here, because ConvertTimeToUtc would throw for
    // them.
    if (!TryParseWallClock(departureScheduled, out var departure)
      || !TryParseWallClock(arrivalScheduled, out var arrival)
      || !TryFindTimeZone(departureTimeZone, out var origin)
      || !TryFindTimeZone(arrivalTimeZone, out var destination)
      || origin.IsInvalidTime(departure) || destination.IsInvalidTime(arrival)) return false;
    try
    {
      var start = TimeZoneInfo.ConvertTimeToUtc(departure, origin);
      var end = TimeZoneInfo.ConvertTimeToUtc(arrival, destination);
      var duration = end - start;
      // Example: 10:00 in a UTC+1 zone to 12:30 in a UTC-4 zone is 09:00Z to 16:30Z, so 450
      // minutes. A half minute rounds away from zero, so 90.5 becomes 91.
      minutes = (int)Math.Round(duration.TotalMinutes, MidpointRounding.AwayFromZero);
      return minutes is >= MinimumRouteBlockMinutes and <= MaximumRouteBlockMinutes;
    }
    catch (ArgumentException) { minutes = 0; return false; }
  }

  public static bool TryCalculateNaiveWallClockMinutes(
    string? departureScheduled, string? arrivalScheduled, out int minutes)
  {
    minutes = 0;
    if (!TryParseWallClock(departureScheduled, out var departure)
      || !TryParseWallClock(arrivalScheduled, out var arrival)) return false;
    // The result can be negative or outside the block bounds, since no range is enforced here.
    minutes = (int)Math.Round((arrival - departure).TotalMinutes, MidpointRounding.AwayFromZero);
    return true;
  }

  private static bool TryParseWallClock(string? value, out DateTime local)
  {
    local = default;
    if (string.IsNullOrWhiteSpace(value) || !DateTimeOffset.TryParse(
      value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed)) return false;
    // Taking DateTime drops the parsed offset and keeps the wall clock with Unspecified kind,
    // which the zone-based conversion requires.
    local = parsed.DateTime;
    return true;
  }

  internal static bool TryFindTimeZone(string? id, out TimeZoneInfo zone)
  {
    zone = TimeZoneInfo.Utc;
    if (string.IsNullOrWhiteSpace(id)) return false;
    if (TryFindTimeZoneCore(id.Trim(), out zone)) return true;
    // Falls back to converting between IANA and Windows ids, so either form resolves on hosts that
    // know only one of them.
    return (TimeZoneInfo.TryConvertIanaIdToWindowsId(id.Trim(), out var windowsId)
      && TryFindTimeZoneCore(windowsId, out zone))
      || (TimeZoneInfo.TryConvertWindowsIdToIanaId(id.Trim(), out var ianaId)
      && TryFindTimeZoneCore(ianaId, out zone));
  }

  private static bool TryFindTimeZoneCore(string id, out TimeZoneInfo zone)
  {
    try
    {
      zone = TimeZoneInfo.FindSystemTimeZoneById(id);
      return true;
    }
    catch (TimeZoneNotFoundException) { zone = TimeZoneInfo.Utc; return false; }
    catch (InvalidTimeZoneException) { zone = TimeZoneInfo.Utc; return false; }
  }
}
