/*
 * Describes one store product through init-only properties. Kind selects both the default subtitle
 * and the product key, and the override properties replace those when set. The count and
 * multiplier properties fill in the generated text.
 */
using System;
using Melsavio.Models;

namespace Melsavio.ViewModels;

/// <summary>One product tile in the store (credit pack, bundle, networking, contract gig, XP boost, archive pack).</summary>
public sealed class StorePill
{
    public string Primary { get; init; } = string.Empty;
    public string Price { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public decimal Usd { get; init; }
    public bool IsWide { get; init; }
    public bool Enabled { get; init; } = true;

    public decimal Credits { get; init; }
    public int ConnectionQty { get; init; }
    public int ContractGigLegs { get; init; }
    public int XpBoostDays { get; init; }
    public decimal XpMultiplier { get; init; } = 1m;
    public string[]? ArchiveRoutePacks { get; init; }

    /// <summary>Shared networking-odds preview shown in the product info popup.</summary>
    public StoreNetworkingOddsContext? NetworkingOdds { get; init; }

    public string? SubtitleOverride { get; init; }
    public string? BadgeOverride { get; init; }
    public string? ProductKeyOverride { get; init; }

    public string Title => Primary;

    /// <summary>
    /// A non-empty override wins. Otherwise Kind picks the text: "credit" and "credits" are treated
    /// alike, and unknown kinds give an empty string. For example, one gig leg reads "1 flight on
    /// any airline" and three read "3 flights on any airline".
    /// </summary>
    public string Subtitle => !string.IsNullOrEmpty(SubtitleOverride) ? SubtitleOverride : Kind switch
    {
        "credit" or "credits" => "Wallet top-up",
        "connection" => "Retry an application with stronger offer odds",
        "contract_gig" => $"{ContractGigLegs} flight{(ContractGigLegs == 1 ? "" : "s")} on any airline",
        "xp_boost" => $"{XpMultiplier:0.#}x XP for {User.XpBoostDurationLabel(XpBoostDays)}",
        _ => string.Empty
    };

    public string Badge => BadgeOverride ?? string.Empty;
    public bool HasBadge => !string.IsNullOrEmpty(Badge);
    public bool HasNetworkingOdds => NetworkingOdds is not null;

    /// <summary>Storefront product key; matches <see cref="Melsavio.Services.PurchaseRestoreCatalog"/>.</summary>
    public string ProductKey
    {
        get
        {
            // A whitespace-only override is ignored here, unlike in Subtitle, which checks only
            // for empty.
            if (!string.IsNullOrWhiteSpace(ProductKeyOverride)) return ProductKeyOverride;
            // Credits of 500 give "credits_500", and a 7-day boost at 2x gives "xp_boost_7d_2x". A
            // bundle with any connections becomes the airline-chase key, otherwise the weekend-ops
            // key. An archive product uses its first pack id, or "archive" when it has none.
            return Kind switch
            {
                "bundle" => ConnectionQty > 0 ? "bundle_airline_chase" : "bundle_weekend_ops",
                "credit" or "credits" => $"credits_{Credits:0}",
                "connection" => $"networking_{ConnectionQty}",
                "contract_gig" => $"contract_gig_{ContractGigLegs}",
                "xp_boost" => $"xp_boost_{XpBoostDays}d_{XpMultiplier:0}x",
                "archive" => ArchiveRoutePacks is { Length: > 0 } packs ? packs[0] : "archive",
                _ => Kind
            };
        }
    }
}
