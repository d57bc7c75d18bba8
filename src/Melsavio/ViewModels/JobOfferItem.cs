/*
 * Wraps a JobOffer for display, passing most fields straight through from the wrapped model and
 * adding a hub label.
 */
using Melsavio.Models;

namespace Melsavio.ViewModels;

public class JobOfferItem
{
    private readonly JobOffer _o;

    public JobOfferItem(JobOffer o)
    {
        _o = o;
        // Evaluated once against the UTC time at construction, so the expiry text stays fixed for
        // this item's lifetime.
        ExpiryDisplay = o.ExpiryDisplay(DateTime.UtcNow);
    }

    public string Id          => _o.Id;
    public string AirlineName => _o.AirlineName;
    public string CountryFlag => _o.CountryFlag;
    public string StarDisplay => _o.StarDisplay;
    public string SeatRank    => _o.SeatRank;
    public string PayDisplay  => _o.PayDisplay;
    public string ExpiryDisplay { get; }
    public string SourceNote  => _o.SourceNote;
    public string LogoCode    => _o.AirlineId;
    public string SeatSummary => SeatRank;
    /// <summary>
    /// Empty when the offer has no hub airport.
    /// </summary>
    public string HubSummary  => string.IsNullOrWhiteSpace(_o.HubAirport) ? "" : $"Hub {_o.HubAirport}";
}
