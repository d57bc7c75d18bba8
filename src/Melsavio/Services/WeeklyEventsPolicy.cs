/*
 * Decides when a user gets the weekly event preview and which events it lists, keeping all state
 * on the User. CanAnnounce gates SelectEvents, and RecordPresented stores the current week key and
 * the shown ids so neither repeats; SetPreference stamps changes that Merge uses to pick the newer
 * choice.
 */
namespace Melsavio.Services;

using System.Globalization;
using Melsavio.Models;

public static class WeeklyEventsPolicy
{
    /// <summary>
    /// Builds a fixed-width ISO week-year and week key from the UTC instant, so ordinal string
    /// comparison orders keys by week.
    /// </summary>
    public static string WeekKey(DateTimeOffset now)
    {
        var date = now.UtcDateTime;
        return $"{ISOWeek.GetYear(date):0000}-W{ISOWeek.GetWeekOfYear(date):00}";
    }

    /// <summary>
    /// A null last-shown week compares below any key, so a user never shown the preview qualifies
    /// once both flags are true.
    /// </summary>
    public static bool CanAnnounce(User user, DateTimeOffset now) =>
        user.WeeklyEventPreviewsEnabled && user.HasSeenFtux &&
        string.CompareOrdinal(user.WeeklyEventsLastShownWeek, WeekKey(now)) < 0;

    public static IReadOnlyList<WorldEvent> SelectEvents(
        User user,
        DateTimeOffset now,
        IEnumerable<WorldEvent> catalog,
        IEnumerable<string> bookedOrCompleted)
    {
        if (!CanAnnounce(user, now)) return [];
        // Already announced ids plus booked or completed ones are excluded; a null announced list
        // counts as empty.
        var known = new HashSet<string>(user.AnnouncedWorldEventIds ?? [], StringComparer.Ordinal);
        known.UnionWith(bookedOrCompleted);
        // Duplicates by authority id keep the first catalog entry, and results sort by earliest
        // flight end, then name.
        return [.. catalog
            .Where(e => e.IsFlightAvailable(now) && !known.Contains(e.AuthorityId))
            .DistinctBy(e => e.AuthorityId)
            .OrderBy(e => e.FlightEnd).ThenBy(e => e.Name)];
    }

    public static void RecordPresented(User user, DateTimeOffset now, IEnumerable<WorldEvent> events)
    {
        user.WeeklyEventsLastShownWeek = WeekKey(now);
        // Distinct keeps each id at its first position, so TakeLast(256) drops the earliest-listed
        // ids once the list passes 256.
        user.AnnouncedWorldEventIds = [.. (user.AnnouncedWorldEventIds ?? [])
            .Concat(events.Select(e => e.AuthorityId))
            .Distinct(StringComparer.Ordinal)
            .TakeLast(256)];
    }

    public static void SetPreference(User user, bool enabled, DateTimeOffset now)
    {
        if (user.WeeklyEventPreviewsEnabled == enabled) return;
        user.WeeklyEventPreviewsEnabled = enabled;
        // The timestamp moves only on a real change, so Merge can tell which copy chose last.
        user.WeeklyEventPreferenceChangedAt = now;
    }

    public static void Merge(User target, User other)
    {
        // Guest carry-over is deliberately scoped to one account. Never let a
        // future caller combine another account's low week number, seen-set or
        // preference into the signed-in durable record.
        if (!string.Equals(target.Id, other.Id, StringComparison.Ordinal)) return;
        if (string.CompareOrdinal(other.WeeklyEventsLastShownWeek, target.WeeklyEventsLastShownWeek) > 0)
            target.WeeklyEventsLastShownWeek = other.WeeklyEventsLastShownWeek;
        target.AnnouncedWorldEventIds = [.. (target.AnnouncedWorldEventIds ?? [])
            .Concat(other.AnnouncedWorldEventIds ?? [])
            .Distinct(StringComparer.Ordinal)
            .TakeLast(256)];
        // A null timestamp on other never wins, since the lifted comparison is then false.
        if (other.WeeklyEventPreferenceChangedAt > (target.WeeklyEventPreferenceChangedAt ?? DateTimeOffset.MinValue))
        {
            target.WeeklyEventPreviewsEnabled = other.WeeklyEventPreviewsEnabled;
            target.WeeklyEventPreferenceChangedAt = other.WeeklyEventPreferenceChangedAt;
        }
    }
}
