/*
 * Carries out job-offer and networking actions for a user. ICareerAuthorityService decides each
 * one, its returned state is applied to the local User, and IUserService saves the result. Offer
 * lookups by id are case-insensitive, and expired offers are dropped locally without asking the
 * authority. For networking, a pending request id is saved on the user across calls. Only after
 * the authority answers is a granted offer completed with airline details and stored, followed by
 * an e-mail whose failure is ignored.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// Job offers and networking. Every career change is decided by the career authority
/// (career/offers/accept, career/offers/decline, career/apply with networking); the
/// returned state is projected onto the local user and saved.
/// </summary>
public sealed class CareerService : ICareerService
{
    private readonly IUserService _userService;
    private readonly IAirlineService _airlineService;
    private readonly IEmailService _emailService;
    private readonly ICareerAuthorityService _careerAuthority;

    public CareerService(
        IUserService userService,
        IAirlineService airlineService,
        IEmailService emailService,
        ICareerAuthorityService careerAuthority)
    {
        _userService = userService;
        _airlineService = airlineService;
        _emailService = emailService;
        _careerAuthority = careerAuthority;
    }

    /// <summary>
    /// Rewards are settled by the career authority with the flight receipt; here only the
    /// offers that lapsed meanwhile are dropped.
    /// </summary>
    public async Task OnFlightCompletedAsync(User user, Flight flight)
    {
        if (user == null) return;
        var before = user.Offers.Count;
        PruneExpiredOffers(user);
        // The user is saved only when pruning removed at least one offer.
        if (user.Offers.Count != before)
            await _userService.UpdateUserAsync(user);
    }

    public async Task<bool> AcceptOfferAsync(User user, string offerId)
    {
        if (user == null || string.IsNullOrWhiteSpace(offerId)) return false;
        var offer = user.Offers.FirstOrDefault(o => string.Equals(o.Id, offerId, StringComparison.OrdinalIgnoreCase));
        // Unknown or expired offers are refused locally without contacting the authority.
        if (offer == null || offer.IsExpired(DateTime.UtcNow)) return false;

        var authority = await _careerAuthority.AcceptOfferAsync(user.Id, offer.Id);
        // A null reply means the authority did not confirm; the user is left unchanged and
        // unsaved.
        if (authority == null) return false;
        authority.ApplyTo(user);

        var airline = await _airlineService.GetAirlineByIdAsync(offer.AirlineId);
        // Hiring is read from the authority state just applied: the user's current airline id must
        // match the offer's airline. That uses the airline's MatchesId when it loads, else a
        // case-insensitive id comparison.
        var hired = airline != null
            ? airline.MatchesId(user.CurrentAirlineId ?? string.Empty)
            : string.Equals(user.CurrentAirlineId, offer.AirlineId, StringComparison.OrdinalIgnoreCase);
        if (hired && airline != null)
            user.CurrentAirline = airline;
        // The applied state is saved whether or not the user was hired.
        await _userService.UpdateUserAsync(user);
        return hired;
    }

    public async Task<NetworkingRetryResult> NetworkingRetryAsync(User user, Airline airline)
    {
        // RemainingCredits starts at the current connection count so that early returns still
        // report it, and a null user gives 0.
        var result = new NetworkingRetryResult { RemainingCredits = user?.EmploymentConnections ?? 0 };
        if (user == null || airline == null || airline.IsHistoricArchive) return result;

        // A retry that lost its receipt replays with the same request id, so the credit is
        // spent once.
        var pendingForAirline = !string.IsNullOrWhiteSpace(user.PendingNetworkingRequestId)
                                && airline.MatchesId(user.PendingNetworkingAirlineId);
        // A pending request for this airline is replayed even with zero credits, but a new request
        // needs at least one connection.
        if (!pendingForAirline && user.EmploymentConnections <= 0) return result;
        if (!pendingForAirline)
        {
            // The new id is saved before the authority call, so an interrupted call leaves it
            // stored for the next retry.
            user.PendingNetworkingRequestId = Guid.NewGuid().ToString("N");
            user.PendingNetworkingAirlineId = airline.StableKey;
            await _userService.UpdateUserAsync(user);
        }

        var application = await _careerAuthority.ApplyToAirlineAsync(
            user, airline, networking: true, requestId: user.PendingNetworkingRequestId);
        // Without an authority reply the pending id stays on the user, so the next retry for this
        // airline reuses it.
        if (application?.Authority == null) return result;

        application.Authority.ApplyTo(user);
        // The pending ids are cleared only after the authority state has been applied.
        user.PendingNetworkingRequestId = string.Empty;
        user.PendingNetworkingAirlineId = string.Empty;

        JobOffer? newOffer = null;
        if (application.Accepted && application.Offer != null)
        {
            newOffer = application.Offer;
            // The authority's offer is filled in with the airline's key, name, flag and star tier,
            // and with the user's seat rank and per-flight pay. A missing hub falls back to the
            // airline's first hub or empty.
            newOffer.AirlineId = airline.StableKey;
            newOffer.AirlineName = airline.Name;
            newOffer.CountryFlag = airline.CountryFlag;
            newOffer.StarTier = (int)airline.StarRating;
            newOffer.SeatRank = user.CurrentLevel.DisplayName();
            if (string.IsNullOrWhiteSpace(newOffer.HubAirport))
                newOffer.HubAirport = airline.HubAirports.FirstOrDefault() ?? string.Empty;
            newOffer.PayDisplay = Economy.PerFlightSalaryDisplay(airline.StarRating, user.CurrentLevel);
            newOffer.SourceNote = "Your networking contact passed your application on.";
            // Any earlier offer from this airline is replaced, so the user keeps at most one offer
            // from it.
            user.Offers.RemoveAll(o => airline.MatchesId(o.AirlineId));
            user.Offers.Add(newOffer);
        }
        // Saved before any e-mail is sent, so a sending failure cannot undo the stored outcome.
        await _userService.UpdateUserAsync(user);

        try
        {
            if (newOffer != null)
                await _emailService.SendJobOfferEmailAsync(user.Id, newOffer);
            else
                await _emailService.SendJobApplicationResultAsync(
                    user.Id, airline.Name, false, user.CurrentLevel.DisplayName(), airline.StableKey);
        }
        catch
        {
            // the outcome stands without its e-mail
        }

        // Performed becomes true whenever the authority answered, with or without an offer.
        result.Performed = true;
        result.NewOffer = newOffer;
        result.RemainingCredits = user.EmploymentConnections;
        return result;
    }

    public async Task DeclineOfferAsync(User user, string offerId)
    {
        if (user == null || string.IsNullOrWhiteSpace(offerId)) return;
        // Unlike accepting, declining throws when the authority does not confirm, and the local
        // offer is kept.
        var authority = await _careerAuthority.DeclineOfferAsync(user.Id, offerId)
            ?? throw new InvalidOperationException("Melsavio did not confirm declining the offer.");
        authority.ApplyTo(user);
        // After the authority state is applied, the offer is also removed locally by id,
        // case-insensitively.
        user.Offers.RemoveAll(o => string.Equals(o.Id, offerId, StringComparison.OrdinalIgnoreCase));
        await _userService.UpdateUserAsync(user);
    }

    public void PruneExpiredOffers(User user)
    {
        if (user == null) return;
        var now = DateTime.UtcNow;
        // Null entries are dropped together with offers that have expired at the current UTC time.
        user.Offers.RemoveAll(offer => offer == null || offer.IsExpired(now));
    }
}
