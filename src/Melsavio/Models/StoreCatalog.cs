/*
 * Fixed store catalog built once when the static class is first used, holding three cosmetic items
 * that callers read through the shared Items list.
 */
namespace Melsavio.Models;

public static class StoreCatalog
{
    /// <summary>
    /// The list is exposed as IReadOnlyList, so entries can't be added or removed through it, but
    /// every caller shares these same StoreItem instances.
    /// </summary>
    public static readonly IReadOnlyList<StoreItem> Items = new List<StoreItem>
    {
        new StoreItem
        {
            // Cost is decimal and shown through CostDisplay, so 3000 appears as "$3,000" under an
            // English culture.
            Id = "cosmetic_carbon_bg",
            Name = "Carbon Profile Background",
            Description = "A sleek carbon-fibre background for your pilot profile.",
            Cost = 3000,
            Category = StoreCategory.Cosmetic,
            Icon = "🎨"
        },
        new StoreItem
        {
            Id = "cosmetic_gold_frame",
            Name = "Gold Profile Frame",
            Description = "A prestigious gold frame around your pilot portrait.",
            Cost = 5000,
            Category = StoreCategory.Cosmetic,
            Icon = "🖼\uFE0F"
        },
        new StoreItem
        {
            Id = "cosmetic_captain_badge",
            Name = "Captain's Badge",
            Description = "A custom badge style displayed on your profile.",
            Cost = 8000,
            Category = StoreCategory.Cosmetic,
            Icon = "🎖\uFE0F"
        }
    };
}
