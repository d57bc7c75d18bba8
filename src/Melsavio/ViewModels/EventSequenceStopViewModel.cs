/*
 * Describes one stop in a sequence of events. A stop either wraps an event item or, when no item
 * is given, falls back to a city, caption and airport code passed in directly. When an item is
 * present, its values take priority.
 */
using Melsavio.Models;

namespace Melsavio.ViewModels;

public sealed class EventSequenceStopViewModel
{
    private readonly string? _city;
    private readonly string? _caption;
    private readonly string? _airportIcao;

    public EventSequenceStopViewModel(WorldEventItemViewModel? item, bool isCurrent,
        string? city = null, string? caption = null, bool hasConnector = true,
        string? airportIcao = null)
    {
        Item = item;
        IsCurrent = isCurrent;
        _city = city;
        _caption = caption;
        HasConnector = hasConnector;
        _airportIcao = airportIcao;
    }

    public WorldEventItemViewModel? Item { get; }

    public bool IsCurrent { get; }

    /// <summary>
    /// Only stops with an event, other than the current one, can be navigated to.
    /// </summary>
    public bool CanNavigate => Item is not null && !IsCurrent;

    public bool HasConnector { get; }

    /// <summary>
    /// Fallback order is the item's city, then the city passed in, then an empty string.
    /// </summary>
    public string City => Item?.Event.City ?? _city ?? "";

    /// <summary>
    /// Without an item, the flag comes from the given airport code. An unknown or missing code
    /// gives an empty string.
    /// </summary>
    public string CountryFlag => Item is null
        ? Airport.GetByIcao(_airportIcao ?? "")?.CountryFlag ?? ""
        : AirportDirectory.FlagFromCountryCode(Item.Event.CountryCode);

    public string Caption => Item?.DateLabel ?? _caption ?? "";

    /// <summary>
    /// Item stops use the event name rather than the city.
    /// </summary>
    public string AccessibleName => Item is null
        ? City + ", " + Caption
        : Item.Event.Name + ", " + Caption;
}
