/*
 * Wires the store by hand the way the app does: a real auth service account on the backend, user,
 * airline, mail, backend client, career authority and payment services, then a StoreViewModel
 * opened on the synced user. No browser opens at checkout. OpenCheckoutPage records the URL, and
 * its last path segment is the checkout id the backend's test endpoint marks paid. Tests then poll
 * the view model, or re-read the user, until the payment service's own status polling finishes.
 * After that they assert what was or wasn't granted.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melsavio.Tests;

// The store joined as MainViewModel joins it: StoreViewModel over UserService,
// StripePaymentService → MelsavioBackendClient → the stand-in's payment endpoints, and
// CareerAuthorityService, for a signed-in pilot whose career lives on the stand-in.
[Collection("backend")]
public class StoreTests(BackendStandIn backend)
{
    /// <summary>
    /// Everything a test may reach after opening the store. Opened holds the checkout URLs and is
    /// locked both where it is filled and where the last URL is read.
    /// </summary>
    private sealed record Shop(StoreViewModel Store, StripePaymentService Payments, IUserService Users, string Uid, List<string> Opened,
        AirlineService Airlines, EmailService Mail, CareerAuthorityService Authority);

    /// <summary>
    /// Each call creates a new account with a unique address, so no two tests share a pilot or its
    /// balances.
    /// </summary>
    private async Task<Shop> OpenStoreAsync()
    {
        var http = BackendStandIn.HttpFactory();
        var email = $"store-{Guid.NewGuid():N}@example.com";
        // The app's FirebaseAuthService, pointed at the stand-in through its config constructor.
        var auth = (IAuthService)Activator.CreateInstance(typeof(FirebaseAuthService),
            BindingFlags.Instance | BindingFlags.NonPublic, null,
            [http, backend.AuthConfig, Path.Combine(Path.GetTempPath(), $"melsavio-store-{Guid.NewGuid():N}.json"), null, false, null], null)!;
        // Sign-up, then email verification on the backend, then sign-in; the signed-in account
        // supplies the uid the app's user record is keyed on.
        await auth.SignUpWithEmailPasswordAsync(email, "Passw0rd!23");
        backend.VerifyEmail(email);
        var account = await auth.SignInWithEmailPasswordAsync(email, "Passw0rd!23");

        var airlines = new AirlineService();
        var mail = new EmailService(airlines);
        var users = new UserService(airlines, mail, new ServiceCollection().BuildServiceProvider());
        var client = new MelsavioBackendClient(http, auth);
        var authority = new CareerAuthorityService(client, airlines);
        var opened = new List<string>();
        // Replacing OpenCheckoutPage captures each checkout URL instead of opening it, and the
        // tests read the checkout id from it.
        var payments = new StripePaymentService(client, users, authority) { OpenCheckoutPage = url => { lock (opened) opened.Add(url); } };

        // The local user is created under the account's uid, then the server's career state is
        // applied to it and saved, so the store starts from the server's balances.
        var user = await users.CreateUserAsync(new User { Id = account!.Uid });
        (await authority.SynchronizeAsync(user))!.ApplyTo(user);
        await users.UpdateUserAsync(user);

        var store = new StoreViewModel(new StoreService(users, authority), users, payments, authority);
        store.SetCurrentUser(user);
        store.Open();
        return new Shop(store, payments, users, user.Id, opened, airlines, mail, authority);
    }

    /// <summary>
    /// Polls every 100 ms and fails as an assertion once the deadline (30 seconds by default)
    /// passes. Unlike TestPilot.WaitUntil it pumps no dispatcher, since these tests have no window.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Takes the newest URL and returns its last '/' segment, so a URL ending in /abc gives abc. It
    /// throws if no URL has been recorded yet.
    /// </summary>
    private static string CheckoutId(Shop shop) { lock (shop.Opened) return shop.Opened[^1].Split('/')[^1]; }

    /// <summary>
    /// The backend's test-only endpoint that marks a checkout paid in place of a real payment.
    /// </summary>
    private Task<HttpResponseMessage> MarkPaid(string checkoutId) =>
        backend.Http.PostAsJsonAsync("_stub/checkout/mark-paid", new { checkoutId });

    /// <summary>
    /// Adds the pills, checks out, waits for a new URL, marks it paid, then waits until the store
    /// stops checking out, by which point the grant has been applied.
    /// </summary>
    private async Task BuyAsync(Shop shop, params StorePill[] pills)
    {
        foreach (var pill in pills) shop.Store.AddToCartCommand.Execute(pill);
        // Counting before checkout lets BuyAsync run more than once on one shop without mistaking
        // an earlier URL for the new one.
        var before = shop.Opened.Count;
        shop.Store.CheckoutCommand.Execute(null);
        await Until(() => shop.Opened.Count > before);
        (await MarkPaid(CheckoutId(shop))).EnsureSuccessStatusCode();
        await Until(() => !shop.Store.IsCheckingOut);
    }

    [Fact]
    public async Task Checkout_stays_pending_and_grants_nothing_until_the_test_marks_it_paid()
    {
        var shop = await OpenStoreAsync();
        // Picks the 15000-credit pack, whose purchase later adds exactly 15000 to TotalEarnings.
        var pack = shop.Store.CreditPills.Single(p => p.Credits == 15000);
        shop.Store.AddToCartCommand.Execute(pack);
        shop.Store.CheckoutCommand.Execute(null);
        await Until(() => shop.Opened.Count == 1);

        await Task.Delay(TimeSpan.FromSeconds(4)); // at least one status poll answers "pending"
        Assert.True(shop.Store.IsCheckingOut);
        Assert.Equal("Waiting for Stripe", shop.Store.CheckoutButtonText);
        // Re-reads the user from the service, proving nothing was granted while payment is
        // pending.
        Assert.Equal(0m, (await shop.Users.GetUserAsync(shop.Uid))!.TotalEarnings);

        (await MarkPaid(CheckoutId(shop))).EnsureSuccessStatusCode();
        await Until(() => !shop.Store.IsCheckingOut);
        // Credits land in TotalEarnings one for one: 15000 bought, 15000m read back.
        Assert.Equal(15000m, (await shop.Users.GetUserAsync(shop.Uid))!.TotalEarnings);
        Assert.True(shop.Store.CartIsEmpty);
        Assert.StartsWith("Payment received", shop.Store.StatusMessage);
        // The receipt shows the credits with a thousands separator: 15000 becomes "15,000
        // credits".
        Assert.Equal("15,000 credits", Assert.Single(shop.Store.PurchaseReceiptLines).Description);
    }

    [Fact]
    public async Task Cancelling_checkout_clears_pending_and_closes_the_server_checkout()
    {
        var shop = await OpenStoreAsync();
        shop.Store.AddToCartCommand.Execute(shop.Store.ContractGigPills[0]);
        shop.Store.CheckoutCommand.Execute(null);
        await Until(() => shop.Opened.Count == 1);

        // Cancel is issued while the store is still waiting on the checkout.
        shop.Store.CancelCheckoutCommand.Execute(null);
        await Until(() => !shop.Store.IsCheckingOut);
        Assert.StartsWith("Checkout cancelled", shop.Store.StatusMessage);
        // The cart keeps its item after cancelling, unlike a paid checkout, which empties it.
        Assert.True(shop.Store.CartHasItems);
        // The checkout is cancelled on the server too: it can no longer be paid.
        Assert.Equal(HttpStatusCode.Conflict, (await MarkPaid(CheckoutId(shop))).StatusCode);
        // The contract gig leg in the cart was never granted.
        Assert.Equal(0, (await shop.Users.GetUserAsync(shop.Uid))!.ContractGigLegBalance);
    }

    [Fact]
    public async Task Cart_totals_follow_add_and_remove_and_the_archive_volume_replaces_its_packs()
    {
        var store = (await OpenStoreAsync()).Store;
        // The 150000-credit pack plus the 7-day boost total $22.98. Removing Cart[0], the first
        // added, leaves $9.99, so the credit pack was $12.99.
        store.AddToCartCommand.Execute(store.CreditPills.Single(p => p.Credits == 150000));
        store.AddToCartCommand.Execute(store.XpBoostPills.Single(p => p.XpBoostDays == 7));
        Assert.Equal("$22.98", store.CartTotalDisplay);
        store.RemoveFromCartCommand.Execute(store.Cart[0]);
        Assert.Equal("$9.99", store.CartTotalDisplay);

        store.AddToCartCommand.Execute(store.ArchivePills[0]);
        store.AddToCartCommand.Execute(store.ArchivePills[0]); // a durable pack goes in once
        store.AddToCartCommand.Execute(store.ArchivePassPill);  // the volume replaces the single pack
        // The boost stays first, and the volume takes the single pack's place instead of being
        // appended after it.
        Assert.Equal(new[] { "xp_boost_7d_2x", "archive_bundle_a_tier" }, store.Cart.Select(c => c.Pill.ProductKey));
        store.AddToCartCommand.Execute(store.ArchivePills[1]);  // already covered by the volume
        // The $9.99 boost plus the volume make $19.98, so ArchivePills[1] added nothing and the
        // volume costs $9.99.
        Assert.Equal("$19.98", store.CartTotalDisplay);
    }

    [Fact]
    public async Task Every_store_price_is_the_restore_catalog_price_of_its_product_key()
    {
        var store = (await OpenStoreAsync()).Store;
        // Every pill list the store shows, joined into one sequence.
        var pills = store.FeaturedPills.Concat(store.ArchivePills).Concat(store.CreditPills)
            .Concat(store.JobNetworkingPills).Concat(store.ContractGigPills).Concat(store.XpBoostPills);
        foreach (var pill in pills)
        {
            // Each product key alone must yield exactly one restore line carrying the same USD
            // price the store shows.
            Assert.True(PurchaseRestoreCatalog.TryCreateLines([pill.ProductKey], out var lines), pill.ProductKey);
            Assert.Equal(pill.Usd, lines.Single().PriceUsd);
        }
        // A list pairing credits_15000 with credits_starter must fail as a whole and return no
        // lines, not a partial list.
        Assert.False(PurchaseRestoreCatalog.TryCreateLines(["credits_15000", "credits_starter"], out var none));
        Assert.Empty(none);
    }

    [Fact]
    public async Task A_bought_xp_boost_can_be_activated_once()
    {
        var shop = await OpenStoreAsync();
        // Buys the one-day boost; BuyAsync returns once the paid boost is granted.
        await BuyAsync(shop, shop.Store.XpBoostPills.Single(p => p.XpBoostDays == 1));
        var item = shop.Store.XpBoostInventory.Single(i => i.Days == 1);
        // One unused one-day boost in inventory, which can be activated.
        Assert.True(item.Count == 1 && item.CanActivate);

        shop.Store.ActivateXpBoostCommand.Execute(item);
        // The command runs on (off the UI thread here) until it has rebuilt XpBoostInventory; it is disabled until then.
        await Until(() => shop.Store.ActivateXpBoostCommand.CanExecute(item));
        Assert.NotEqual("No active XP boost", shop.Store.ActiveXpBoostDisplay);
        var user = (await shop.Users.GetUserAsync(shop.Uid))!;
        Assert.True(user.HasActiveXpBoost);
        // Activation spends the stored boost, leaving none of the one-day kind.
        Assert.Equal(0, user.GetXpBoostCount(1));
        // While a boost is active, no inventory entry can be activated, including other durations.
        Assert.DoesNotContain(shop.Store.XpBoostInventory, i => i.CanActivate);
    }

    [Fact]
    public async Task Restore_purchases_grants_paid_archive_packs_and_nothing_unpaid()
    {
        var shop = await OpenStoreAsync();
        shop.Store.AddToCartCommand.Execute(shop.Store.ArchivePills[0]);
        shop.Store.CheckoutCommand.Execute(null);
        await Until(() => shop.Opened.Count == 1);

        // A restore while the checkout is still unpaid succeeds with an empty message and grants
        // nothing.
        var unpaid = await shop.Payments.RestorePurchasesAsync(shop.Uid);
        Assert.True(unpaid.Success);
        Assert.Equal(string.Empty, unpaid.Message);
        Assert.False((await shop.Users.GetUserAsync(shop.Uid))!.OwnsArchiveRoutePack("archive_concorde"));

        (await MarkPaid(CheckoutId(shop))).EnsureSuccessStatusCode();
        // Payment completes through the store's own polling; the archive pack counts as owned once
        // checkout ends.
        await Until(() => !shop.Store.IsCheckingOut);
        Assert.True((await shop.Users.GetUserAsync(shop.Uid))!.OwnsArchiveRoutePack("archive_concorde"));
    }

    [Fact]
    public async Task A_bought_networking_credit_is_spent_once_on_an_application_that_brings_an_offer()
    {
        var shop = await OpenStoreAsync();
        // Buys the single-connection pack, which should leave the user with one connection.
        await BuyAsync(shop, shop.Store.JobNetworkingPills.Single(p => p.ConnectionQty == 1));
        var user = (await shop.Users.GetUserAsync(shop.Uid))!;
        Assert.Equal(1, user.EmploymentConnections);
        // The networking pill also carries an odds table, expected to have five rows.
        Assert.Equal(5, shop.Store.JobNetworkingPills[0].NetworkingOdds!.Rows.Count);

        // The career page's "Use networking" (CareerViewModel → CareerService, as App registers it).
        var careers = new CareerService(shop.Users, shop.Airlines, shop.Mail, shop.Authority);
        var airline = (await shop.Airlines.GetAirlineByIdAsync("EOK"))!;
        // The retry spends the bought connection and brings an offer from the same airline, EOK.
        var used = await careers.NetworkingRetryAsync(user, airline);
        Assert.True(used.Performed);
        Assert.Equal("EOK", used.NewOffer!.AirlineId);
        Assert.Equal(0, used.RemainingCredits);
        // With no connections left, a retry at another airline, PTA, is not performed.
        Assert.False((await careers.NetworkingRetryAsync(user, (await shop.Airlines.GetAirlineByIdAsync("PTA"))!)).Performed);
    }

    [Fact]
    public async Task A_bought_contract_gig_flies_its_leg_and_then_waits_for_the_completion_overlay()
    {
        var shop = await OpenStoreAsync();
        await BuyAsync(shop, shop.Store.ContractGigPills.Single(p => p.ContractGigLegs == 1));
        var user = (await shop.Users.GetUserAsync(shop.Uid))!;
        Assert.Equal("1 contract leg available", shop.Store.ContractGigInventoryDisplay);

        // See all roles → Contract gig (SeeAllRolesViewModel), then a career sync keeps the leg on the contract.
        var airline = (await shop.Airlines.GetAirlineByIdAsync("PTA"))!;
        // Activating the gig moves the one leg from the free balance onto PTA's contract.
        Assert.True(user.TryActivateContractGig(airline, 1, out _));
        // The server sync after activation must keep the leg on the contract, leaving the free leg
        // total at zero.
        var server = (await shop.Authority.SynchronizeAsync(user))!;
        server.ApplyTo(user);
        Assert.True(user.IsActiveContractGigFor(airline.StableKey));
        Assert.Equal(0, user.TotalContractGigLegs);

        // The leg's settlement: the server spends the leg, the projection keeps it for the
        // completing flight, and consuming it leaves the completion the main window shows.
        server.ContractGigLegBalance--;
        // completingContractLegs: 1 keeps one leg for the completing flight despite the lowered
        // balance.
        server.ApplyTo(user, completingContractLegs: 1);
        // Consuming that last leg ends the contract and leaves a one-leg completion pending for
        // the overlay.
        Assert.True(user.ConsumeContractGigLeg(airline.StableKey));
        Assert.False(user.HasActiveContractGig);
        Assert.True(user.HasPendingContractGigCompletion);
        Assert.Equal(1, user.PendingContractGigCompletionLegs);
    }
}
