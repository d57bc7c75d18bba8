using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

/// <summary>The "your odds are very low" confirmation shown before an application is sent.</summary>
public sealed record AirlineApplicationWarning(string Message, string ConfirmLabel, string CancelLabel, double Probability);

public static class AirlineApplicationWarnings
{
    /// <summary>Acceptance odds below this ask the pilot to confirm first.</summary>
    public const double LowOddsThreshold = 0.10;

    /// <summary>
    /// A warning when the pilot's acceptance odds at <paramref name="airline"/> are very low, else null.
    /// <paramref name="newlyCommittedNetworking"/> is true when a networking credit would be spent now.
    /// </summary>
    public static AirlineApplicationWarning? Create(
        User user,
        Airline? airline,
        bool useNetworking,
        bool newlyCommittedNetworking)
    {
        if (user is null || airline is null)
            return null;

        var probability = useNetworking
            ? Economy.NetworkingHireProbability(user, airline)
            : Economy.HireProbability(user, airline);
        if (probability >= LowOddsThreshold)
            return null;

        var odds = AcceptanceOddsDisplay.Format(probability);
        var message = useNetworking
            ? $"Even with job networking, your odds of an offer from {airline.Name} are {odds}."
              + (newlyCommittedNetworking
                  ? " Applying spends 1 networking credit whatever the answer."
                  : " Your pending networking request is retried without spending another credit.")
            : $"Your odds of an offer from {airline.Name} are {odds}. If the airline turns you down, you must wait {User.ReapplyCooldownDays} days before reapplying.";

        return new AirlineApplicationWarning(
            message,
            useNetworking ? "Use networking anyway" : "Apply anyway",
            "Cancel",
            probability);
    }
}
