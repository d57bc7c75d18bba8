using Melsavio.Models;

namespace Melsavio.Services;

public class StoreService : IStoreService
{
    private readonly IUserService _userService;
    private readonly ICareerAuthorityService _careerAuthority;

    public StoreService(IUserService userService, ICareerAuthorityService careerAuthority)
    {
        _userService = userService;
        _careerAuthority = careerAuthority;
    }

    /// <summary>The salary-purchasable cosmetic catalog shown in the Jetboard's cosmetics shop.</summary>
    public IReadOnlyList<StoreItem> GetCatalog() => StoreCatalog.Items;

    /// <summary>
    /// Attempts a purchase for the pilot. Verifies the item, that the pilot does not own it already
    /// and can afford it, then asks the career authority to confirm the purchase, applies the
    /// returned balance and owned cosmetics to the pilot, and saves the user record.
    /// </summary>
    public async Task<PurchaseResult> PurchaseAsync(string userId, string itemId)
    {
        // Item ids match ordinally.
        StoreItem? item = StoreCatalog.Items.FirstOrDefault(i => i.Id == itemId);
        if (item is null) return PurchaseResult.Fail("Item not found.");

        User? user = await _userService.GetUserAsync(userId);
        if (user is null) return PurchaseResult.Fail("No pilot loaded.");

        if (item.Category == StoreCategory.Cosmetic && user.OwnedCosmetics.Contains(item.Id))
            return PurchaseResult.Fail($"You already own {item.Name}.");

        if (user.TotalEarnings < item.Cost)
            return PurchaseResult.Fail($"Not enough salary. {item.Name} costs ${item.Cost:N0}.");

        if (item.Category != StoreCategory.Cosmetic)
            return PurchaseResult.Fail("This item is not available.");

        // The same id is sent for every attempt at this item, so a repeated purchase carries the
        // same request id.
        string requestId = "cosmetic_purchase_v2_" + item.Id;
        CareerAuthorityCosmeticPurchaseResult authority;
        // The authority call is bounded at 15 seconds.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
        {
            authority = await _careerAuthority.PurchaseCosmeticAsync(userId, item.Id, requestId, user.OwnedCosmetics, cts.Token)
                        ?? throw new InvalidOperationException("Melsavio did not confirm the cosmetic purchase.");
        }
        // A receipt that does not echo this request and item, has a version below 1, or omits the
        // item from the owned list is treated as an error, not a failed purchase.
        if (!authority.Purchased
            || !string.Equals(authority.RequestId, requestId, StringComparison.Ordinal)
            || !string.Equals(authority.CosmeticId, item.Id, StringComparison.Ordinal)
            || authority.CosmeticAuthorityVersion < 1
            || !(authority.OwnedCosmeticIds ?? new()).Contains(item.Id, StringComparer.Ordinal))
            throw new InvalidOperationException("Melsavio returned the wrong cosmetic purchase receipt.");
        // The server-applied balance replaces the local one before the message below reads
        // TotalEarnings.
        authority.Authority?.ApplyTo(user, completingContractLegs: 0);
        // The server list replaces local ownership wholesale, filtered to safe ids and
        // de-duplicated.
        user.OwnedCosmetics = (authority.OwnedCosmeticIds ?? new())
            .Where(CareerAuthorityService.IsSafeCosmeticId).Distinct(StringComparer.Ordinal).ToList();

        try { await _userService.UpdateUserAsync(user); }
        catch { /* the server receipt stands even if saving locally fails */ }
        return PurchaseResult.Ok($"Purchased {item.Name}. Balance: ${user.TotalEarnings:N0}");
    }
}
