using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// The server-confirmed mastery leg counts of a pilot at one moment, compared
/// before and after a settlement to find newly reached mastery tiers.
/// </summary>
public sealed class MilestoneMasterySnapshot
{
    private MilestoneMasterySnapshot(bool isAuthoritative, Dictionary<string, int> airlines, Dictionary<string, int> archives)
    {
        IsAuthoritative = isAuthoritative;
        Airlines = airlines;
        Archives = archives;
    }

    public bool IsAuthoritative { get; }

    /// <summary>Completed legs by airline key.</summary>
    public IReadOnlyDictionary<string, int> Airlines { get; }

    /// <summary>Completed legs by historic archive pack id.</summary>
    public IReadOnlyDictionary<string, int> Archives { get; }

    public static MilestoneMasterySnapshot Capture(User? user)
    {
        if (user is null || !user.HasAuthoritativeMastery)
        {
            return new MilestoneMasterySnapshot(false,
                new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase));
        }

        return new MilestoneMasterySnapshot(true,
            new Dictionary<string, int>(user.AuthoritativeAirlineMasteryLegCounts, StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, int>(user.AuthoritativeArchiveMasteryLegCounts, StringComparer.OrdinalIgnoreCase));
    }
}
