/*
 * Event payloads for flight grading: one carries the current rank config and flight phase for
 * updates, the other the final rank config with total score, XP bonus and money bonus when grading
 * completes. Both are set only in their constructors.
 */
using Melsavio.Models;

namespace Melsavio.Services;

public class FlightPerformanceEventArgs : EventArgs
{
    public RankConfig GradingConfig { get; }
    public FlightPhase CurrentPhase { get; }

    public FlightPerformanceEventArgs(RankConfig gradingConfig, FlightPhase currentPhase)
    {
        GradingConfig = gradingConfig;
        CurrentPhase = currentPhase;
    }
}

public class FlightGradingCompletedEventArgs : EventArgs
{
    public RankConfig FinalGrading { get; }
    public double TotalScore { get; }
    public double XPBonus { get; }
    public double MoneyBonus { get; }

    public FlightGradingCompletedEventArgs(RankConfig finalGrading, double totalScore, double xpBonus, double moneyBonus)
    {
        FinalGrading = finalGrading;
        TotalScore = totalScore;
        XPBonus = xpBonus;
        MoneyBonus = moneyBonus;
    }
}
