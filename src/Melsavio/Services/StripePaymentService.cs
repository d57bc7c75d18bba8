/*
 * PurchaseCartAsync runs a whole checkout. It vets product keys against the restore catalog, asks
 * the server to create a checkout and opens its URL. It then polls the status until the checkout
 * leaves the pending state or its lifetime runs out, and maps the outcome to a PurchaseResult. A
 * paid checkout, and any reconcile or restore that reports something, triggers RefreshCareerAsync
 * to pull the server's career state into the stored user. Abandoned checkouts are cancelled
 * through CancelQuietlyAsync, whose failures are ignored. Backend and browser failures during a
 * purchase come back as failed results, while reconcile, restore and member claims let backend
 * errors propagate.
 */
using System.Diagnostics;
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// Store checkout and membership through Melsavio's payment server (the
/// backend client based at the payment API address). The app never talks to
/// Stripe: the server opens a hosted checkout, and the purchase is granted on
/// the server once it reports the checkout paid. The app then reloads the
/// server's career state; nothing is granted locally while a checkout is pending.
/// Endpoints (relative to the payment base):
/// <c>checkout/create</c> {userId, requestId, productKeys[]} → {checkoutId, url, status};
/// <c>checkout/status</c> {userId, checkoutId} → {checkoutId, status, message};
/// <c>checkout/cancel</c> {userId, checkoutId} → {checkoutId, status};
/// <c>checkout/reconcile</c> {userId} → {paidCheckoutIds[], pendingCheckoutIds[]};
/// <c>purchases/restore</c> {userId} → {restored, productKeys[]};
/// <c>membership/claim</c> {userId} → {memberNumber, memberCohort}.
/// Status is one of pending, paid, expired, cancelled, failed.
/// </summary>
public sealed class StripePaymentService : IPaymentService, IMembershipService
{
    /// <summary>
    /// Status is polled every 3 s, so over the 30 min lifetime below that is at most about 600
    /// status calls per checkout.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Measured from when the browser is opened; once it passes, the client cancels the checkout
    /// and reports a timeout.
    /// </summary>
    private static readonly TimeSpan CheckoutLifetime = TimeSpan.FromMinutes(30);

    private readonly IMelsavioBackendClient _backend;
    private readonly IUserService _users;
    private readonly ICareerAuthorityService _careerAuthority;

    public StripePaymentService(
        IMelsavioBackendClient backend,
        IUserService users,
        ICareerAuthorityService careerAuthority)
    {
        _backend = backend;
        _users = users;
        _careerAuthority = careerAuthority;
    }

    /// <summary>Opens the hosted checkout page; replaceable for tests and headless runs.</summary>
    public Action<string> OpenCheckoutPage { get; set; } = url =>
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });

    public bool IsConfigured => _backend.IsConfigured;

    public string ConfigurationHint =>
        "Checkout is unavailable: this build has no payment server configured.";

    public Task<PurchaseResult> PurchaseCreditPackAsync(string userId, CreditPack pack, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pack);
        // Example: a pack of 1500 credits gives product key "credits_1500" and a description such
        // as "1,500 credits", with grouping that follows the current culture.
        var line = new PurchaseLine
        {
            ProductKey = $"credits_{pack.Credits:0}",
            Description = $"{pack.Credits:N0} credits",
            PriceUsd = pack.PriceUsd,
            CreditsGranted = pack.Credits
        };
        // A credit pack is sent as a one-line cart, so it shares the catalog check and checkout
        // path.
        return PurchaseCartAsync(userId, new[] { line }, ct);
    }

    public async Task<PurchaseResult> PurchaseCartAsync(string userId, IReadOnlyList<PurchaseLine> lines, CancellationToken ct = default)
    {
        if (!IsConfigured) return PurchaseResult.Fail(ConfigurationHint);
        if (string.IsNullOrWhiteSpace(userId)) return PurchaseResult.Fail("Sign in to check out.");
        // A null cart becomes an empty key list. Only product keys are sent; prices and
        // descriptions stay local.
        var productKeys = (lines ?? Array.Empty<PurchaseLine>()).Select(l => l.ProductKey).ToArray();
        // Only storefront products the catalog knows may be sent for payment.
        if (!PurchaseRestoreCatalog.TryCreateLines(productKeys, out _))
            return PurchaseResult.Fail("Your cart holds an item that is no longer sold. Remove it and try again.");

        CheckoutSession? session;
        try
        {
            // Each call sends a new requestId, and the reply must carry both a checkout id and a
            // URL before anything is opened.
            session = await _backend.PostAsync<CheckoutSession>("checkout/create", new
            {
                userId,
                requestId = Guid.NewGuid().ToString("N"),
                productKeys
            }, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This branch applies only when the caller's token asked for cancellation; other
            // cancellations fall to the general catch below.
            return PurchaseResult.Fail("Checkout cancelled. No charge was made.");
        }
        catch (Exception ex)
        {
            return PurchaseResult.Fail("Checkout could not be started: " + ex.Message);
        }
        // No usable checkout came back, so there is nothing to cancel and the result just reports
        // no charge.
        if (session is null || string.IsNullOrWhiteSpace(session.CheckoutId) || string.IsNullOrWhiteSpace(session.Url))
            return PurchaseResult.Fail("The payment server did not open a checkout. No charge was made.");

        try
        {
            OpenCheckoutPage(session.Url);
        }
        catch (Exception ex)
        {
            // The checkout exists on the server but the pilot cannot reach it, so it is cancelled
            // before failing.
            await CancelQuietlyAsync(userId, session.CheckoutId);
            return PurchaseResult.Fail("Your browser could not be opened for checkout: " + ex.Message);
        }

        var deadline = DateTime.UtcNow + CheckoutLifetime;
        var status = session.Status;
        var message = session.Message;
        try
        {
            // An empty, null, pending or open status keeps polling, so a null reply or a null
            // status waits rather than ending the checkout.
            while (IsPending(status))
            {
                if (DateTime.UtcNow >= deadline)
                {
                    await CancelQuietlyAsync(userId, session.CheckoutId);
                    return PurchaseResult.Fail("Checkout timed out. No charge was made.");
                }
                // The delay comes before each status call, so the first poll happens 3 s after the
                // browser opens.
                await Task.Delay(PollInterval, ct);
                var update = await _backend.PostAsync<CheckoutSession>("checkout/status", new
                {
                    userId,
                    checkoutId = session.CheckoutId
                }, ct);
                status = update?.Status;
                message = update?.Message;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The cancel runs under its own timeout because ct has already fired.
            await CancelQuietlyAsync(userId, session.CheckoutId);
            return PurchaseResult.Fail("Checkout cancelled. No charge was made.");
        }
        catch (Exception ex)
        {
            // The checkout may still complete; the next store visit reconciles it.
            return PurchaseResult.Fail("Payment status is unknown: " + ex.Message
                + " If you paid, your purchase is added the next time you open the Store.");
        }

        // Statuses are compared after trimming and lower-casing, so " PAID " counts as paid.
        // "failed" and any unknown status take the default branch, which shows the server's
        // message when it sent one.
        switch (Normalize(status))
        {
            case "paid":
                // A failed career refresh does not undo the payment result; only the wording
                // changes.
                if (!await RefreshCareerAsync(userId))
                    return PurchaseResult.Ok("Payment received. Your purchase appears once Melsavio reconnects.");
                return PurchaseResult.Ok("Payment received. Thank you! Your purchase has been added.");
            case "cancelled":
                return PurchaseResult.Fail("Checkout cancelled. No charge was made.");
            case "expired":
                return PurchaseResult.Fail("Checkout expired. No charge was made.");
            default:
                return PurchaseResult.Fail(string.IsNullOrWhiteSpace(message)
                    ? "Payment failed. No charge was made."
                    : message);
        }
    }

    public async Task<PurchaseResult> ReconcilePendingCheckoutsAsync(string userId, CancellationToken ct = default)
    {
        // Unconfigured or signed-out calls succeed with an empty message, as does a reconcile with
        // nothing paid, so there is no text to show.
        if (!IsConfigured || string.IsNullOrWhiteSpace(userId)) return PurchaseResult.Ok(string.Empty);
        var result = await _backend.PostAsync<ReconcileResponse>("checkout/reconcile", new { userId }, ct);
        // Only the count of paid ids is used; pending ids are not read here.
        var paid = result?.PaidCheckoutIds?.Length ?? 0;
        if (paid == 0) return PurchaseResult.Ok(string.Empty);
        // The refresh result is ignored and the confirmation is returned either way, but ct is
        // passed, so a cancellation can propagate.
        await RefreshCareerAsync(userId, ct);
        return PurchaseResult.Ok(paid == 1
            ? "A completed checkout was confirmed and added to your account."
            : $"{paid} completed checkouts were confirmed and added to your account.");
    }

    public async Task<PurchaseResult> RestorePurchasesAsync(string userId, CancellationToken ct = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(userId)) return PurchaseResult.Ok(string.Empty);
        var result = await _backend.PostAsync<RestoreResponse>("purchases/restore", new { userId }, ct);
        // A null reply or a count of zero or below reports nothing restored and skips the refresh.
        if (result is null || result.Restored <= 0) return PurchaseResult.Ok(string.Empty);
        await RefreshCareerAsync(userId, ct);
        return PurchaseResult.Ok(result.Restored == 1
            ? "1 purchase was restored."
            : $"{result.Restored:N0} purchases were restored.");
    }

    public async Task<MemberIdentity> ClaimMemberNumberAsync(string userId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("A signed-in uid is required.", nameof(userId));
        // Backend errors propagate, and a null reply becomes an exception rather than a missing
        // identity.
        return await _backend.PostAsync<MemberIdentity>("membership/claim", new { userId }, ct)
               ?? throw new InvalidOperationException("Melsavio did not assign a member number.");
    }

    /// <summary>Loads the server's career state (grants included) into the local career.</summary>
    private async Task<bool> RefreshCareerAsync(string userId, CancellationToken ct = default)
    {
        try
        {
            // A missing stored user or a null synchronized authority ends the refresh with false,
            // and nothing is saved.
            var user = await _users.GetUserAsync(userId);
            if (user is null) return false;
            var authority = await _careerAuthority.SynchronizeAsync(user, ct);
            if (authority is null) return false;
            // The server's state is applied to the loaded user and then saved, so the local career
            // reflects grants.
            authority.ApplyTo(user);
            await _users.UpdateUserAsync(user);
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Errors become false unless ct was cancelled, in which case the exception propagates.
            // PurchaseCartAsync passes no token, so its calls always get false.
            return false;
        }
    }

    private async Task CancelQuietlyAsync(string userId, string checkoutId)
    {
        try
        {
            // A separate 10 s token is used instead of the caller's, so the cancel still goes out
            // after the caller's token has fired.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _backend.PostAsync<CheckoutSession>("checkout/cancel", new { userId, checkoutId }, cts.Token);
        }
        catch
        {
            // The server expires unpaid checkouts on its own.
        }
    }

    private static string Normalize(string? status) => (status ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Example: null, "  " and "Open" all count as pending.
    /// </summary>
    private static bool IsPending(string? status) => Normalize(status) is "" or "pending" or "open";

    private sealed class CheckoutSession
    {
        public string CheckoutId { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        /// <summary>
        /// A reply without a status field keeps this default and so reads as pending.
        /// </summary>
        public string Status { get; set; } = "pending";
        public string? Message { get; set; }
    }

    private sealed class ReconcileResponse
    {
        public string[] PaidCheckoutIds { get; set; } = Array.Empty<string>();
        public string[] PendingCheckoutIds { get; set; } = Array.Empty<string>();
    }

    private sealed class RestoreResponse
    {
        public int Restored { get; set; }
        public string[] ProductKeys { get; set; } = Array.Empty<string>();
    }
}
