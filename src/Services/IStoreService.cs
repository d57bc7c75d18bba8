/*
 * Lists store items and buys one by item ID for a user.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface IStoreService
{
    IReadOnlyList<StoreItem> GetCatalog();
    Task<PurchaseResult> PurchaseAsync(string userId, string itemId);
}
