/*
 * Rebuilds purchase lines from storefront product keys by looking each key up in a fixed,
 * case-insensitive table of factories. Small builder helpers set the key, description, price and
 * grant for each product family, and the table maps each known key to a lambda that calls one of
 * them or builds a bundle inline. TryCreateLines is the single entry point: it either returns one
 * line per input key, in input order, or returns false with an empty list. A single unknown or
 * blank key rejects the whole batch.
 */
using global::Melsavio.Models;
using System;
using System.Collections.Generic;

namespace Melsavio.Services
{
    /// <summary>
    /// Canonical client-side map of storefront product keys to purchase lines.
    /// Every known key rebuilds its exact grant; unknown keys fail closed and clear the result.
    /// </summary>
    public static class PurchaseRestoreCatalog
    {
        /// <summary>
        /// The key is formatted with no decimals, so 15000m gives "credits_15000", matching its
        /// table key; the N0 description uses the current culture's grouping, e.g. "15,000 credits"
        /// under en-US.
        /// </summary>
        private static PurchaseLine Credits(decimal amount, decimal priceUsd) => new()
        {
            ProductKey = $"credits_{amount:0}", Description = $"{amount:N0} credits",
            PriceUsd = priceUsd, CreditsGranted = amount
        };
        /// <summary>
        /// Singular for exactly one: qty 1 gives "1 networking credit", qty 3 gives "3 networking
        /// credits".
        /// </summary>
        private static PurchaseLine Networking(int qty, decimal priceUsd) => new()
        {
            ProductKey = $"networking_{qty}", Description = $"{qty} networking credit{(qty == 1 ? "" : "s")}",
            PriceUsd = priceUsd, ConnectionsGranted = qty
        };
        /// <summary>
        /// The same array instance is assigned to every Volume 1 line rather than a copy.
        /// </summary>
        private static readonly string[] ArchiveVolumeOneGrant =
        {
            "archive_pass_a_tier", "archive_concorde", "archive_pan_am_clipper",
            "archive_twa_jet_age", "archive_us_airways"
        };
        private static PurchaseLine ArchiveVolumeOne(string productKey, decimal priceUsd) => new()
        {
            ProductKey = productKey, Description = "Historical Archive Volume 1",
            PriceUsd = priceUsd, ArchiveRoutePacksGranted = ArchiveVolumeOneGrant
        };
        /// <summary>
        /// Single packs have a fixed price of 2.99 and use the pack id itself as both key and
        /// description.
        /// </summary>
        private static PurchaseLine Archive(string packId) => new()
        {
            ProductKey = packId, Description = packId,
            PriceUsd = 2.99m, ArchiveRoutePacksGranted = new[] { packId }
        };
        /// <summary>
        /// Same pluralization rule as Networking: 1 gives "1 contract leg", 10 gives "10 contract
        /// legs".
        /// </summary>
        private static PurchaseLine Gig(int legs, decimal priceUsd) => new()
        {
            ProductKey = $"contract_gig_{legs}", Description = $"{legs} contract leg{(legs == 1 ? "" : "s")}",
            PriceUsd = priceUsd, ContractGigLegsGranted = legs
        };
        /// <summary>
        /// The multiplier is always 2, and the key embeds the day count, e.g. 7 gives
        /// "xp_boost_7d_2x".
        /// </summary>
        private static PurchaseLine Boost(int days, decimal priceUsd) => new()
        {
            ProductKey = $"xp_boost_{days}d_2x", Description = $"2x XP - {days}d", PriceUsd = priceUsd,
            XpBoostDaysGranted = days, XpBoostMultiplier = 2m
        };

        /// <summary>
        /// Values are factories, so every lookup builds a new PurchaseLine. Matching ignores case,
        /// but the returned ProductKey is always the canonical form written here.
        /// </summary>
        private static readonly Dictionary<string, Func<PurchaseLine>> Catalog =
            new(System.StringComparer.OrdinalIgnoreCase)
            {
                ["bundle_weekend_ops"] = () => new PurchaseLine
                {
                    ProductKey = "bundle_weekend_ops", Description = "Weekend Ops",
                    PriceUsd = 9.99m, ContractGigLegsGranted = 3,
                    XpBoostDaysGranted = 3, XpBoostMultiplier = 2m
                },
                ["bundle_airline_chase"] = () => new PurchaseLine
                {
                    ProductKey = "bundle_airline_chase", Description = "Airline Chase Pack",
                    PriceUsd = 16.99m, ContractGigLegsGranted = 5,
                    XpBoostDaysGranted = 7, XpBoostMultiplier = 2m, ConnectionsGranted = 1
                },
                ["credits_15000"] = () => Credits(15000m, 2.99m),
                ["credits_40000"] = () => Credits(40000m, 5.99m),
                ["credits_80000"] = () => Credits(80000m, 9.99m),
                ["credits_150000"] = () => Credits(150000m, 12.99m),
                ["networking_1"] = () => Networking(1, 5.99m),
                ["networking_3"] = () => Networking(3, 14.99m),
                ["networking_5"] = () => Networking(5, 22.99m),
                // The a-tier bundle and its upgrades grant the whole Volume 1 set;
                // single packs grant only themselves.
                ["archive_bundle_a_tier"] = () => ArchiveVolumeOne("archive_bundle_a_tier", 9.99m),
                ["archive_pass_upgrade_from1"] = () => ArchiveVolumeOne("archive_pass_upgrade_from1", 6.99m),
                ["archive_pass_upgrade_from2"] = () => ArchiveVolumeOne("archive_pass_upgrade_from2", 3.99m),
                ["archive_pass_upgrade_from3"] = () => ArchiveVolumeOne("archive_pass_upgrade_from3", 0.99m),
                ["archive_pass_upgrade_from4"] = () => ArchiveVolumeOne("archive_pass_upgrade_from4", 0.99m),
                ["archive_concorde"] = () => Archive("archive_concorde"),
                ["archive_pan_am_clipper"] = () => Archive("archive_pan_am_clipper"),
                ["archive_twa_jet_age"] = () => Archive("archive_twa_jet_age"),
                ["archive_us_airways"] = () => Archive("archive_us_airways"),
                ["contract_gig_1"] = () => Gig(1, 2.99m),
                ["contract_gig_3"] = () => Gig(3, 5.99m),
                ["contract_gig_5"] = () => Gig(5, 9.99m),
                ["contract_gig_10"] = () => Gig(10, 12.99m),
                ["xp_boost_1d_2x"] = () => Boost(1, 2.99m),
                ["xp_boost_3d_2x"] = () => Boost(3, 5.99m),
                ["xp_boost_7d_2x"] = () => Boost(7, 9.99m),
                ["xp_boost_30d_2x"] = () => Boost(30, 12.99m)
            };

        public static bool TryCreateLines(IReadOnlyList<string> productKeys, out List<PurchaseLine> lines)
        {
            // The out list is assigned before any check, so callers never receive null, even on
            // failure.
            lines = new List<PurchaseLine>();
            // A null or empty key list counts as failure, not as an empty success.
            if (productKeys == null || productKeys.Count == 0) return false;
            foreach (string raw in productKeys)
            {
                Func<PurchaseLine> create;
                // Keys are trimmed before lookup, so " credits_15000 " matches; blank or
                // whitespace-only keys are rejected.
                if (string.IsNullOrWhiteSpace(raw) || !Catalog.TryGetValue(raw.Trim(), out create))
                {
                    // Lines already built for earlier keys are discarded, so a false result always
                    // comes with an empty list.
                    lines.Clear();
                    return false;
                }
                // Duplicate keys are not merged: passing "contract_gig_1" twice yields two
                // separate lines.
                lines.Add(create());
            }
            return true;
        }
    }
}
