using Melsavio.Models;

namespace Melsavio.Services;

public static class Scouting
{
    private const double AutomaticOfferChance = 0.40;
    public static readonly TimeSpan OfferLifetime = TimeSpan.FromDays(3);

    /// <summary>At most this many unexpired offers may exist at once.</summary>
    public static int MaxOffers => MaxConcurrentOffers;

    private const int MaxConcurrentOffers = 3;

    /// <summary>
    /// Per-periodic-fire probability a particular airline scouts the user now.
    /// 0 once <see cref="MaxConcurrentOffers"/> offers are live. The automatic
    /// chance is increased by up to 30% at 100 reputation.
    /// </summary>
    public static double OfferChance(Models.User u, int liveOfferCount)
    {
        // Three or more live offers stop scouting entirely.
        if (liveOfferCount >= MaxConcurrentOffers) return 0d;
        var baseChance = AutomaticOfferChance;
        // The multiplier is 0.40 plus 0.9 per 100 reputation, clamped to 0.40 through 1.3.
        // Example: reputation 0 gives 0.16, 50 gives 0.4 × 0.85 = 0.34, and 100 or more gives
        // 0.52.
        var reputationMultiplier = Math.Clamp(
            AutomaticOfferChance + u.Reputation / 100d * 0.9,
            AutomaticOfferChance,
            1.3);
        return Math.Clamp(baseChance * reputationMultiplier, 0.04, 0.85);
    }

    /// <summary>
    /// True when the pilot is eligible for a step up and offers are not full.
    /// </summary>
    public static bool ScoutsWatching(Models.User u, int currentEmployerTier) =>
        u.Reputation >= 70 &&
        u.MaxEligibleStarTier() > currentEmployerTier &&
        u.Offers.Count < MaxConcurrentOffers;

    /// <summary>
    /// Builds a candidate offer for an airline scouting the user.
    /// </summary>
    public static Models.JobOffer BuildOffer(Models.Airline a, Models.User u, string sourceNote, DateTime nowUtc, Random rng)
    {
        // Any fractional star rating is truncated.
        var tier = (int)a.StarRating;

        return new Models.JobOffer
        {
            AirlineId = a.StableKey,
            AirlineName = a.Name,
            CountryFlag = a.CountryFlag,
            StarTier = tier,
            SeatRank = u.CurrentLevel.DisplayName(),
            Aircraft = "",
            HubAirport = a.HubAirports.FirstOrDefault() ?? "",
            PayDisplay = Economy.PerFlightSalaryDisplay(a.StarRating, u.CurrentLevel),
            CreatedUtc = nowUtc,
            ExpiresUtc = nowUtc + OfferLifetime,
            SourceNote = sourceNote
        };
    }
}
