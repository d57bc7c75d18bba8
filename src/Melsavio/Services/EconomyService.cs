using System;
using System.Linq;
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// Pure balancing formula implementation derived from balance.md.
/// No I/O, no FSUIPC, no SimConnect — fully testable in isolation.
/// </summary>
public static class Economy
{
    public const double BaselinePerformanceScore = 75.0;
    public const double PauseGraceSeconds = 5.0 * 60;
    public const double DiversionGradePenalty = 25.0;
    public const double DiversionRewardFactorCap = 0.5;
    public const double NeutralReputation = 50.0;
    public const double NetworkingHireMultiplier = 1.2;
    public const double HomeCountryHireMultiplier = 1.2;

    public static double NormalizePerformanceScore(double score)
    {
        // NaN and infinities must become 0 here, because Clamp passes NaN straight through.
        if (!double.IsFinite(score))
            return 0;
        return Clamp(score, 0.0, 100.0);
    }

    public static decimal PerformanceMultiplier(double score)
    {
        return (decimal)PerformanceMultiplierValue(score);
    }

    private static double PerformanceMultiplierValue(double score)
    {
        // The bands join end to end, so the curve is continuous. Score 75 gives 1.0, score 79
        // gives 1.0 + 0.15 * 4/8 = 1.075, and anything above 97 gives a flat 1.5.
        double s = NormalizePerformanceScore(score);
        if (s <= 45) return InterpolateMultiplier(s, 0, 45, 0.25, 0.5);
        if (s <= 58) return InterpolateMultiplier(s, 45, 58, 0.5, 0.7);
        if (s <= 67) return InterpolateMultiplier(s, 58, 67, 0.7, 0.85);
        if (s <= BaselinePerformanceScore) return InterpolateMultiplier(s, 67, BaselinePerformanceScore, 0.85, 1.0);
        if (s <= 83) return InterpolateMultiplier(s, BaselinePerformanceScore, 83, 1.0, 1.15);
        if (s <= 90) return InterpolateMultiplier(s, 83, 90, 1.15, 1.3);
        if (s <= 97) return InterpolateMultiplier(s, 90, 97, 1.3, 1.5);
        return 1.5;
    }

    public static double ApplyDiversionGradePenalty(double score)
    {
        return Math.Max(0.0, NormalizePerformanceScore(score) - DiversionGradePenalty);
    }

    /// <summary>
    /// Classifies the mechanical quality of a completed flight based on the
    /// graded metrics. A critical fault (stall /
    /// overspeed) or a hard landing (rate &gt; 1000 fpm or G &gt; 2.0) drops the
    /// flight to <see cref="FlightFailureTier.Degraded"/>. A diversion
    /// short-circuits to <see cref="FlightFailureTier.Partial"/>.
    /// </summary>
    public static FlightFailureTier DetectFailureTier(RankConfig? grading, bool wasDiversion = false)
    {
        // Diversion is checked before the null test, so a diverted flight is Partial even without
        // grading.
        if (wasDiversion)
            return FlightFailureTier.Partial;
        if (grading is null)
            return FlightFailureTier.Clean;

        var allMetrics = grading.Phases.SelectMany(p => p.Metrics).ToList();

        // Matching is case-sensitive on both the status and the metric name.
        bool hasCriticalFault = allMetrics.Any(m =>
            m.Status == "Failed" &&
            (m.Name.Contains("Stall") || m.Name.Contains("Overspeed")));

        // A hard landing counts on its measured value alone, whatever its status.
        bool hasHardLanding = allMetrics.Any(m =>
            m.Name.Contains("Landing rate") && m.ActualValue > 1000) ||
            allMetrics.Any(m => m.Name.Contains("Landing G") && m.ActualValue > 2.0);

        return hasCriticalFault || hasHardLanding
            ? FlightFailureTier.Degraded
            : FlightFailureTier.Clean;
    }

    /// <summary>
    /// The bands do not meet. 499 nm gives 200 but 500 nm gives 250, and 1499 nm gives 500 but 1500
    /// nm gives 600. Negative distances give 100, and 9000 nm or more gives 2000. For example, 1000
    /// nm gives 250 + 250 * 500/1000 = 375.
    /// </summary>
    public static int BaseXp(int distanceNm)
    {
        // Piecewise linear between anchors in balance.md:
        // 0-500 → 100 to 200
        if (distanceNm < 500) return Lerp(distanceNm, 0, 500, 100, 200);
        // 500-1500 → 250 to 500
        if (distanceNm < 1500) return Lerp(distanceNm, 500, 1500, 250, 500);
        // 1500-4000 → 600 to 1200
        if (distanceNm < 4000) return Lerp(distanceNm, 1500, 4000, 600, 1200);
        // 4000-9000 → 1200 to 2000
        return Lerp(distanceNm, 4000, 9000, 1200, 2000);
    }

    /// <summary>
    /// This shares the 1500 nm boundary with the BaseXp band edge and the long-haul salary switch.
    /// </summary>
    public static bool IsLongHaul(int distanceNm) => distanceNm >= 1500;

    public static decimal TierBonus(AirlineStarRating tier) => tier switch
    {
        AirlineStarRating.OneStar => 1.00m,
        AirlineStarRating.TwoStar => 1.05m,
        AirlineStarRating.ThreeStar => 1.10m,
        AirlineStarRating.FourStar => 1.20m,
        AirlineStarRating.FiveStar => 1.30m,
        _ => 1.00m
    };

    public static int XpForFlight(int distanceNm, double performanceScore, AirlineStarRating tier)
    {
        double raw = BaseXp(distanceNm) * PerformanceMultiplierValue(performanceScore) * (double)TierBonus(tier);
        // With 1000 nm, score 75 and ThreeStar, the raw value is 375 * 1.0 * 1.10 = 412.5, which
        // rounds away from zero to 413.
        return (int)Math.Round(raw, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// XP for a completed flight with all legacy multipliers applied.
    /// - <paramref name="rewardFactor"/>: SkyOps UID match gating factor (0–1).
    /// - <paramref name="boostMultiplier"/>: XP multiplier from a consumed pilot boost (1× or 2×).
    /// - <paramref name="aircraftMatchBonus"/>: true when the logged aircraft matches the SkyOps assignment.
    /// </summary>
    public static int FinalXpForFlight(
        int distanceNm,
        double performanceScore,
        AirlineStarRating tier,
        double rewardFactor,
        decimal boostMultiplier,
        bool aircraftMatchBonus)
    {
        double factor = Clamp(rewardFactor, 0.0, 1.0);
        // Only 1x or 2x exist. A multiplier of 2 or more counts as 2, and anything below, such as
        // 1.5, counts as 1.
        double boost = boostMultiplier >= 2m ? 2.0 : 1.0;
        double aircraft = aircraftMatchBonus ? 1.5 : 1.0;
        double raw = BaseXp(distanceNm)
            * PerformanceMultiplierValue(performanceScore)
            * (double)TierBonus(tier)
            * factor
            * boost
            * aircraft;
        // This rounds once at the end, so the result can differ by one from rounding XpForFlight
        // first and then scaling it.
        return (int)Math.Round(raw, 0, MidpointRounding.AwayFromZero);
    }

    public static decimal SalaryForFlight(AirlineStarRating tier, int distanceNm, double performanceScore, PilotLevel rank)
    {
        (decimal baseReward, decimal longHaulReward) = tier switch
        {
            AirlineStarRating.OneStar => (500m, 1400m),
            AirlineStarRating.TwoStar => (800m, 2400m),
            AirlineStarRating.ThreeStar => (1500m, 4000m),
            AirlineStarRating.FourStar => (2750m, 6500m),
            AirlineStarRating.FiveStar => (4500m, 11500m),
            _ => (500m, 1400m)
        };
        // The salary steps up at 1500 nm. For ThreeStar the step goes from 1500 to 4000.
        decimal selected = IsLongHaul(distanceNm) ? longHaulReward : baseReward;
        double sal = (double)selected
            * PerformanceMultiplierValue(performanceScore)
            * (double)RankSalaryMultiplier(rank);
        // The salary is rounded to whole currency. With ThreeStar, 2000 nm, score 75 and Captain,
        // the pay is 4000 * 1.0 * 0.80 = 3200.
        return (decimal)Math.Round(sal, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Salary for a completed flight using the SkyOps assignment's monetary gating.
    /// Matched `reward_factor` scales pay linearly. An aircraft match adds a flat 50 %.
    /// </summary>
    public static decimal FinalSalaryForFlight(
        AirlineStarRating tier,
        int distanceNm,
        double performanceScore,
        PilotLevel rank,
        double rewardFactor,
        bool aircraftMatchBonus)
    {
        double factor = Clamp(rewardFactor, 0.0, 1.0);
        double aircraft = aircraftMatchBonus ? 1.5 : 1.0;
        // This works from the already rounded whole salary. For example, 3200 * 0.5 * 1.5 =
        // 2400.00.
        var result = (decimal)Math.Round(
            (double)SalaryForFlight(tier, distanceNm, performanceScore, rank) * factor * aircraft,
            2,
            MidpointRounding.AwayFromZero);
        return result;
    }

    public static decimal RankSalaryMultiplier(PilotLevel rank) => rank switch
    {
        PilotLevel.JuniorFirstOfficer => 0.40m,
        PilotLevel.FirstOfficer => 0.50m,
        PilotLevel.SeniorFirstOfficer => 0.62m,
        PilotLevel.Captain => 0.80m,
        PilotLevel.Chief => 1.00m,
        _ => 0.40m
    };

    public static string PerFlightSalaryDisplay(AirlineStarRating tier, PilotLevel rank)
    {
        // At 500 nm the short-haul rate applies and at 2000 nm the long-haul rate applies, both at
        // the baseline multiplier of 1.0. ThreeStar Captain shows "$1,200–3,200/flight", with
        // separators following the current culture.
        decimal low = SalaryForFlight(tier, 500, BaselinePerformanceScore, rank);
        decimal high = SalaryForFlight(tier, 2000, BaselinePerformanceScore, rank);
        return $"${low:N0}–{high:N0}/flight";
    }

    public static double TrueTimeFactor(double trueMinutes, double expectedMinutes)
    {
        // A non-positive expectation imposes no reduction. Full credit starts at 60% of the
        // expected time, and below that the factor is linear with a floor of 0.25. With 100
        // expected minutes, 30 minutes gives 0.5 and 10 minutes gives 0.25.
        if (expectedMinutes <= 0)
            return 1.0;
        if (trueMinutes <= 0)
            return 0.25;
        double threshold = 0.6 * expectedMinutes;
        if (trueMinutes >= threshold)
            return 1.0;
        return Math.Max(0.25, trueMinutes / threshold);
    }

    public static double ProportionalTimeFactor(double realMinutes, double expectedAirborneMinutes)
    {
        if (expectedAirborneMinutes <= 0)
            return 1.0;
        return Math.Clamp(realMinutes / expectedAirborneMinutes, 0.0, 1.0);
    }

    public static double UpdateReputation(double currentRep, double performanceScore, double alpha = 0.25)
    {
        // The score pulls reputation a quarter of the way toward it. Rep 50 and score 90 give 60.
        return Clamp(currentRep + alpha * (NormalizePerformanceScore(performanceScore) - currentRep), 0.0, 100.0);
    }

    /// <summary>
    /// Updates reputation for a completed flight, with rank-scaled penalty.
    /// Junior FOs (lowest rank) take the smallest penalty on bad flights;
    /// Chiefs (highest rank) take the largest.
    /// Good flights (delta &gt; 0) are unaffected by rank.
    /// </summary>
    public static double UpdateReputationForFlight(
        double currentRep, double performanceScore, PilotLevel rank)
    {
        // Compute delta the same way UpdateReputation does.
        double delta = 0.25 * (NormalizePerformanceScore(performanceScore) - currentRep);

        // Apply rank scaling only to penalties (negative delta).
        if (delta < 0)
            delta *= RankPenaltyScale(rank);

        return Clamp(currentRep + delta, 0.0, 100.0);
    }

    /// <summary>
    /// Returns the rank-based multiplier applied to penalty deltas.
    /// Junior FO = 0.7 (30 % less penalty); each rank above adds 0.2, up to Chief = 1.5.
    /// </summary>
    public static double RankPenaltyScale(PilotLevel rank) => rank switch
    {
        PilotLevel.JuniorFirstOfficer => 0.7,  // weakest penalty — lowest rank
        PilotLevel.FirstOfficer => 0.9,
        PilotLevel.SeniorFirstOfficer => 1.1,
        PilotLevel.Captain => 1.3,
        PilotLevel.Chief => 1.5,  // strongest penalty — highest rank
        _ => 0.7
    };

    public static double DecayReputation(double currentRep, double daysInactive)
    {
        // Linear decay: rep moves toward 50 at -2 rep/week
        double delta = NeutralReputation - currentRep;
        // Reputation moves toward 50 and never past it. Rep 70 after 14 days becomes 66, and rep
        // already at 50 stays put because the sign is 0.
        double move = Math.Sign(delta) * Math.Min(Math.Abs(delta), 2.0 * (daysInactive / 7.0));
        return Clamp(currentRep + move, 0.0, 100.0);
    }

    /// <summary>
    /// The factor is 0.5 at or below the tier minimum and caps at 1.25 once reputation is 30 above
    /// it. On FiveStar (minimum 82), rep 92 gives 0.75.
    /// </summary>
    public static double RepFactor(double reputation, AirlineStarRating tier)
        => Clamp(0.5 + (reputation - MinReputation(tier)) / 40.0, 0.5, 1.25);

    private static double HireProbability(User user, Airline airline, bool includeRankPenalty)
    {
        double prob = (includeRankPenalty
            ? airline.GetAcceptanceProbability(user.CurrentLevel)
            : airline.GetAcceptanceProbabilityWithoutRankPenalty(user.CurrentLevel)) * RepFactor(user.Reputation, airline.StarRating);
        // The country comparison trims and ignores case. A null airline country never matches.
        if (!string.IsNullOrWhiteSpace(user.HomeCountryCode)
            && string.Equals(user.HomeCountryCode.Trim(), airline.CountryCode?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            prob *= HomeCountryHireMultiplier;
        }

        // This cap applies after the home-country bonus but before the final clamp, so the bonus
        // cannot lift it.
        if (airline.StarRating == AirlineStarRating.FiveStar && user.CurrentLevel == PilotLevel.Chief)
        {
            // Keep 5-star chief hiring intentionally difficult even with bonuses.
            prob = Math.Min(prob, 0.50);
        }

        return Clamp(prob, 0.0, 1.0);
    }

    public static double HireProbability(User user, Airline airline)
        => HireProbability(user, airline, includeRankPenalty: true);

    /// <summary>
    /// Networking boosts regular hiring chance by 20% while preserving airline tier/rank/rep curve.
    /// Also gives a small extra bump for users from the same country as the airline.
    /// </summary>
    public static double NetworkingHireProbability(User user, Airline airline)
    {
        // The inner result is already clamped and country-boosted, so the 1.2x multiplier stacks
        // on top of it, then the result is clamped again.
        double p = Clamp(HireProbability(user, airline, includeRankPenalty: false)
                         * NetworkingHireMultiplier,
            0.0, 1.0);

        // 5-star chief remains intentionally harder, but networking slightly improves odds.
        if (airline.StarRating == AirlineStarRating.FiveStar)
        {
            // Without the rank penalty, these caps are what limit 5-star odds by rank. A Chief
            // lifted from 0.5 to 0.6 is cut back to 0.5.
            p = user.CurrentLevel switch
            {
                PilotLevel.JuniorFirstOfficer => Math.Min(p, 0.10),
                PilotLevel.FirstOfficer => Math.Min(p, 0.12),
                PilotLevel.SeniorFirstOfficer => Math.Min(p, 0.15),
                PilotLevel.Captain => Math.Min(p, 0.18),
                PilotLevel.Chief => Math.Min(p, 0.50),
                _ => Math.Min(p, 0.10)
            };
        }

        return p;
    }

    /// <summary>
    /// OneStar and unknown tiers have no minimum.
    /// </summary>
    public static double MinReputation(AirlineStarRating tier) => tier switch
    {
        AirlineStarRating.TwoStar => 40,
        AirlineStarRating.ThreeStar => 55,
        AirlineStarRating.FourStar => 70,
        AirlineStarRating.FiveStar => 82,
        _ => 0
    };

    /// <summary>
    /// Values outside the range return the endpoint. Callers always pass x0 &lt; x1, so the
    /// division never hits zero.
    /// </summary>
    private static int Lerp(int x, int x0, int x1, int y0, int y1)
    {
        if (x <= x0) return y0;
        if (x >= x1) return y1;
        double raw = y0 + (double)(y1 - y0) * (x - x0) / (x1 - x0);
        return (int)Math.Round(raw, 0, MidpointRounding.AwayFromZero);
    }

    private static double InterpolateMultiplier(double score, double x0, double x1, double y0, double y1)
    {
        if (score <= x0) return y0;
        if (score >= x1) return y1;
        double t = (score - x0) / (x1 - x0);
        return y0 + (y1 - y0) * t;
    }

    /// <summary>
    /// NaN is not clamped: Math.Min and Math.Max both return NaN, so callers must filter non-finite
    /// input first.
    /// </summary>
    private static double Clamp(double v, double lo, double hi) => Math.Max(lo, Math.Min(hi, v));
}
