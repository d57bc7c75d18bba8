/*
 * One purchased item and everything it grants: credits, connections, a timed XP boost, archive
 * route packs and gig legs. Its properties are init-only, so a line is fixed once built.
 */
using System.Collections.Generic;

namespace Melsavio.Models;

public class PurchaseLine
{
    public string ProductKey { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public decimal PriceUsd { get; init; }

    public decimal CreditsGranted { get; init; }

    public int ConnectionsGranted { get; init; }

    public int XpBoostDaysGranted { get; init; }

    /// <summary>
    /// Defaults to 1 so that a line without a boost carries an identity multiplier.
    /// </summary>
    public decimal XpBoostMultiplier { get; init; } = 1m;

    public IReadOnlyList<string> ArchiveRoutePacksGranted { get; init; } = [];

    public int ContractGigLegsGranted { get; init; }
}
