/*
 * Wraps a WorldEvent for display, deriving labels, asset paths and photo credit from it.
 * Availability state is computed from a given time and kept in private-set properties.
 * RefreshAvailability recomputes that state and raises change notifications only when something
 * differs. The saved flag changes through SetSaved, which also refreshes its dependent labels.
 */
using System.Globalization;

using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

public sealed class WorldEventItemViewModel : ViewModelBase
{
    private bool _isSaved;

    public string StatusLabel { get; private set; } = "";

    public WorldEventItemViewModel(WorldEvent item, DateTimeOffset now, bool saved)
    {
        Event = item;
        _isSaved = saved;
        // Sets the initial availability state; any property-change events raised here come before
        // any listener can attach.
        RefreshAvailability(now);
        DistanceNm = RouteDataLoader.GreatCircleNm(item.Origin.Icao, item.Airport.Icao);
    }

    public bool RefreshAvailability(DateTimeOffset now)
    {
        // A snapshot taken before recomputing, so a single tuple comparison can detect any change.
        var before = (HasEnded, CanSchedule, IsThisWeekend, StatusLabel);
        var today = Event.VenueDate(now);
        // Counted in whole days at the venue's date. For example, flights starting on the 12th,
        // with today the 10th at the venue, gives 2.
        var daysUntilOpen = Event.FlightStart.DayNumber - today.DayNumber;
        // The event counts as ended only after the last flight day has passed, not on that day.
        HasEnded = Event.FlightEnd < today;
        CanSchedule = Event.IsFlightAvailable(now);
        IsThisWeekend = Event.Start <= today && !HasEnded;
        // Ended wins over available, so an ended event never reads "Available now". A one-day gap
        // reads "Opens tomorrow"; a three-day gap reads "Opens in 3 days".
        StatusLabel = HasEnded ? "Event ended"
            : CanSchedule ? "Available now"
            : daysUntilOpen == 1 ? "Opens tomorrow"
            : $"Opens in {daysUntilOpen} days";
        // Returns false and raises nothing when no value changed.
        if (before == (HasEnded, CanSchedule, IsThisWeekend, StatusLabel)) return false;
        // RewardBadge and AvailabilityLabel are computed from HasEnded and CanSchedule, so they
        // must be notified as well.
        foreach (var name in new[]
        {
            nameof(HasEnded),
            nameof(CanSchedule),
            nameof(IsThisWeekend),
            nameof(StatusLabel),
            nameof(RewardBadge),
            nameof(AvailabilityLabel),
        }) OnPropertyChanged(name);
        return true;
    }

    public WorldEvent Event { get; }

    public bool HasDescription => !string.IsNullOrWhiteSpace(Event.Description);

    /// <summary>
    /// Great-circle distance between the origin and the event airport, fixed when the item is
    /// built.
    /// </summary>
    public int DistanceNm { get; }

    public string RouteLabel => Event.Origin.Icao + " → " + Event.Airport.Icao;

    public string RouteFacts => $"{DistanceNm:N0} nm  ·  {DurationLabel}";

    public string DistanceLabel => $"{DistanceNm:N0} nm";

    public string DurationLabel
    {
        get
        {
            // Recomputed on every read. Hours are not wrapped at 24; for example, 25.5 hours gives
            // "25h 30m".
            var d = RouteDataLoader.EstimateBlockTime(DistanceNm);
            return $"{(int)d.TotalHours}h {d.Minutes:00}m";
        }
    }

    public bool HasEnded { get; private set; }

    public bool CanSchedule { get; private set; }

    public bool IsThisWeekend { get; private set; }

    public string RoundLabel => $"Round {Event.Round:00}";

    public string RewardBadge => HasEnded
        ? "Event closed"
        : "5× salary + XP";

    public string AvailabilityLabel => HasEnded
        ? "Event ended"
        : CanSchedule
            ? "Available now"
            : "Flights open " + Event.FlightStart.ToString("MMM d", CultureInfo.InvariantCulture);

    public string OriginAirportTip => Event.Origin.Name + " · " + Event.Origin.Icao;

    public string ArrivalAirportTip => Event.Airport.Name + " · " + Event.Airport.Icao;

    public string RewardDetails =>
        "First qualifying completion. " + Event.FlightWindowDetails;

    public string DateDetails =>
        Event.FlightWindowDetails + " Race weekend: " + Event.RaceDateLabel + ".";

    public string LocationLabel => Event.City + ", " + Event.Country;

    public string EventDateAndVenue => Event.DateLabel + " · " + Event.Venue;

    public string DateLabel => Event.DateLabel;

    public string MonthLabel => Event.FlightStart.ToString("MMM", CultureInfo.InvariantCulture).ToUpperInvariant();

    public string DayLabel => Event.FlightStart.Day.ToString("00", CultureInfo.InvariantCulture);

    public string FlagPath => "avares://Melsavio/Assets/flags/" + Event.CountryCode + ".svg";

    public string PhotoPath => Event.ImagePath
        ?? "avares://Melsavio/Assets/events/" + (Event.Id == "united-states" ? "austin" : Event.Id) + ".jpg";

    public string? CategoryLogoPath => Event.CategoryLogoPath
        ?? (Event.IsFormula1 ? "avares://Melsavio/Assets/events/formula-1.svg" : null);

    public bool HasCategoryLogo => !string.IsNullOrWhiteSpace(CategoryLogoPath);

    /// <summary>
    /// Null when no credit record exists for this event Id.
    /// </summary>
    public EventPhoto? Photo => EventPhotos.All.GetValueOrDefault(Event.Id);

    public bool HasPhotoCredit => Photo is not null;

    public string PhotoCredit => Photo is null ? "" : $"Photo: {Photo.Author} · {Photo.License}";

    public bool IsSaved => _isSaved;

    public string SaveLabel => IsSaved ? "Saved" : "Save event";

    public string BookmarkTip => IsSaved ? "Unsave " + Event.Name : "Save " + Event.Name;

    public void SetSaved(bool value)
    {
        // Dependent labels are notified only when SetProperty reports a change.
        if (!SetProperty(ref _isSaved, value, nameof(IsSaved))) return;
        OnPropertyChanged(nameof(SaveLabel));
        OnPropertyChanged(nameof(BookmarkTip));
    }
}
