/*
 * Buys a credit pack or a cart of lines, reconciles pending checkouts and restores purchases. Each
 * call works per user ID and returns a PurchaseResult. IsConfigured and ConfigurationHint report
 * setup.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface IPaymentService
{
    bool IsConfigured { get; }
    string ConfigurationHint { get; }

    Task<PurchaseResult> PurchaseCreditPackAsync(string userId, CreditPack pack, CancellationToken ct = default);
    Task<PurchaseResult> PurchaseCartAsync(string userId, IReadOnlyList<PurchaseLine> lines, CancellationToken ct = default);
    Task<PurchaseResult> ReconcilePendingCheckoutsAsync(string userId, CancellationToken ct = default);
    Task<PurchaseResult> RestorePurchasesAsync(string userId, CancellationToken ct = default);
}
