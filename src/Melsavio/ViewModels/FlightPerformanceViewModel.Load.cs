using System.Collections.ObjectModel;
using System.Globalization;
using Melsavio.Models;

namespace Melsavio.ViewModels;

public partial class FlightPerformanceViewModel
{
    /// <summary>
    /// Scorecard of one finished flight (or of the demo grading when <paramref name="flight"/> is null).
    /// The score and criteria come from the server grade stored on the flight; the local
    /// grading config only adds the observed measurements.
    /// </summary>
    public FlightPerformanceViewModel(
        RankConfig gradingConfig,
        double xpBonus,
        double moneyBonus,
        Flight? flight,
        bool rewardConfirmed,
        FlightRewardProgressViewModel? rewardProgress = null)
    {
        RewardProgress = rewardProgress;
        PilotRank = gradingConfig.Rank;
        XpBonus = xpBonus;
        MoneyBonus = moneyBonus;
        RewardConfirmed = rewardConfirmed;
        // A null flight is the demo grading and counts as graded, so it never shows a notice.
        HasGrade = flight?.HasGrade ?? true;
        // Ungraded flights fall back to the config total rather than the awarded percent.
        TotalScore = flight?.HasGrade == true ? flight.AwardedGradePercent : gradingConfig.TotalScore;

        var breakdown = flight?.AuthorityGradeBreakdown;
        GradingGroups = new ObservableCollection<ServerGradingGroup>(
            ServerGradingReport.Create(breakdown ?? new AuthoritativeGradeBreakdown(), breakdown?.Criteria ?? [], gradingConfig));

        if (flight != null && !flight.HasGrade)
        {
            // Once the reward is confirmed, a missing grade is final. Before that, the grade may
            // still arrive.
            GradingNotice = rewardConfirmed
                ? "This flight was recorded without a score."
                : "The final grading will appear after the server confirms this flight.";
        }

        if (flight?.AuthorityLandingSummary is { } landing)
        {
            // Missing fields are skipped, so a summary with no data becomes an empty string. The
            // invariant culture keeps the decimal point fixed, for example 1.234 G shows as "1.23
            // G".
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(landing.Quality)) parts.Add(landing.Quality + " landing");
            if (landing.TouchdownVerticalSpeedFpm is { } fpm) parts.Add(fpm.ToString("0", CultureInfo.InvariantCulture) + " fpm");
            if (landing.TouchdownGForce is { } g) parts.Add(g.ToString("0.00", CultureInfo.InvariantCulture) + " G");
            if (landing.WasDiversion) parts.Add("diverted");
            LandingSummary = string.Join(" · ", parts);
        }

        LoadAircraftMatchSummary(flight);

        IsFormula1Flight = flight?.IsFormula1Event ?? false;
        HasEventRewardSummary = rewardConfirmed && flight?.HasEventRewardBonus == true;
        if (HasEventRewardSummary)
        {
            // The flight is non-null here because HasEventRewardSummary requires
            // HasEventRewardBonus to be true.
            EventName = flight!.EventName;
            EventRewardSummary = $"{flight.EventRewardMultiplier}× event reward · +{flight.EventXpBonus:N0} XP · +${flight.EventMoneyBonus:N2}";
        }
    }
}
