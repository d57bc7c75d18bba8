using Melsavio.Models;

namespace Melsavio.ViewModels;

/// <summary>Owned, not yet activated XP boosts of one duration.</summary>
public sealed class XpBoostInventoryItem
{
    public int Days { get; init; }
    public int Count { get; init; }
    public bool CanActivate { get; init; }

    public string DurationLabel => "2x XP · " + User.XpBoostDurationLabel(Days);

    public string CountDisplay => $"{Count:N0} owned";
}
