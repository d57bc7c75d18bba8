/*
 * Immutable record of a confirmed purchase: user id, its own id and read-only purchase lines.
 */
namespace Melsavio.Models;

public sealed record ConfirmedPurchase(
    string UserId,
    string Id,
    IReadOnlyList<PurchaseLine> Lines);
