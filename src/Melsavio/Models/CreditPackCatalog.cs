/*
 * A fixed catalog of four purchasable credit packs, each pairing a credit amount with a USD price,
 * an icon and optional badge text. The list is built once when the type initialises and is exposed
 * read-only, so callers can enumerate it but not add or remove packs.
 */
using System.Collections.Generic;

namespace Melsavio.Models;

public static class CreditPackCatalog
{
    public static readonly IReadOnlyList<CreditPack> Items = new List<CreditPack>
    {
        new()
        {
            // Each Id is distinct across the four packs, so a lookup by Id finds at most one
            // entry.
            Id      = "credits_starter",
            Name    = "Starter pack",
            Icon    = "💵",
            Credits = 15_000m,
            PriceUsd = 2.99m,
        },
        new()
        {
            Id      = "credits_pro",
            Name    = "Pro pack",
            Icon    = "💰",
            Credits = 40_000m,
            PriceUsd = 5.99m,
        },
        new()
        {
            Id      = "credits_captain",
            Name    = "Captain's pack",
            Icon    = "🏦",
            Credits = 80_000m,
            PriceUsd = 9.99m,
            Badge   = "Most popular",
        },
        new()
        {
            Id      = "credits_command",
            Name    = "Command pack",
            Icon    = "🏦",
            Credits = 150_000m,
            PriceUsd = 16.99m,
            Badge   = "Best value",
        },
    };
}
