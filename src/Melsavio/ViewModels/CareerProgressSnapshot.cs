using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

/// <summary>
/// Immutable progression values (XP, balance and rank) captured for one user at one moment.
/// </summary>
public sealed record CareerProgressSnapshot(string UserId, int Xp, decimal Balance, PilotLevel Level)
{
    /// <summary>
    /// Capture the progression FIELDS. The user record behind this may be a shared cache
    /// entry that the caller mutates further; copying the values keeps the snapshot fixed.
    /// </summary>
    public static CareerProgressSnapshot Capture(User user) =>
        new(user.Id, user.CurrentXP, user.TotalEarnings, user.CurrentLevel);
}
