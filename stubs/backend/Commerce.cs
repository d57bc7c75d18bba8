using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Melsavio.BackendStandIn;

public sealed class Checkout
{
    public string Id { get; init; } = "";
    public string Uid { get; init; } = "";
    public string[] ProductKeys { get; init; } = [];
    public string Status { get; set; } = "pending";
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    /// <summary>The app has been told the checkout is paid (status poll or reconcile).</summary>
    public bool Delivered { get; set; }
}

/// <summary>Payments (checkouts stay pending until a test marks them paid), membership, route catalog.</summary>
public static class Commerce
{
    private static readonly TimeSpan CheckoutLifetime = TimeSpan.FromMinutes(30);

    private static readonly string[] ArchiveVolumeOne =
        ["archive_pass_a_tier", "archive_concorde", "archive_pan_am_clipper", "archive_twa_jet_age", "archive_us_airways"];

    /// <summary>The storefront: the same product keys as the app's PurchaseRestoreCatalog, and what each grants.</summary>
    private static readonly Dictionary<string, Action<Career>> Products = new(StringComparer.OrdinalIgnoreCase)
    {
        ["bundle_weekend_ops"] = c => { c.ContractGigLegBalance += 3; c.XpBoostThreeDayCount++; },
        ["bundle_airline_chase"] = c => { c.ContractGigLegBalance += 5; c.XpBoostSevenDayCount++; c.EmploymentConnections++; },
        ["credits_15000"] = c => c.MoneyCents += 15_000_00,
        ["credits_40000"] = c => c.MoneyCents += 40_000_00,
        ["credits_80000"] = c => c.MoneyCents += 80_000_00,
        ["credits_150000"] = c => c.MoneyCents += 150_000_00,
        ["networking_1"] = c => c.EmploymentConnections += 1,
        ["networking_3"] = c => c.EmploymentConnections += 3,
        ["networking_5"] = c => c.EmploymentConnections += 5,
        ["archive_bundle_a_tier"] = c => Grant(c, ArchiveVolumeOne),
        ["archive_pass_upgrade_from1"] = c => Grant(c, ArchiveVolumeOne),
        ["archive_pass_upgrade_from2"] = c => Grant(c, ArchiveVolumeOne),
        ["archive_pass_upgrade_from3"] = c => Grant(c, ArchiveVolumeOne),
        ["archive_pass_upgrade_from4"] = c => Grant(c, ArchiveVolumeOne),
        ["archive_concorde"] = c => Grant(c, "archive_concorde"),
        ["archive_pan_am_clipper"] = c => Grant(c, "archive_pan_am_clipper"),
        ["archive_twa_jet_age"] = c => Grant(c, "archive_twa_jet_age"),
        ["archive_us_airways"] = c => Grant(c, "archive_us_airways"),
        ["contract_gig_1"] = c => c.ContractGigLegBalance += 1,
        ["contract_gig_3"] = c => c.ContractGigLegBalance += 3,
        ["contract_gig_5"] = c => { c.ContractGigLegBalance += 5; c.ContractGigFiveLegCount++; },
        ["contract_gig_10"] = c => { c.ContractGigLegBalance += 10; c.ContractGigTenLegCount++; },
        ["xp_boost_1d_2x"] = c => c.XpBoostOneDayCount++,
        ["xp_boost_3d_2x"] = c => c.XpBoostThreeDayCount++,
        ["xp_boost_7d_2x"] = c => c.XpBoostSevenDayCount++,
        ["xp_boost_30d_2x"] = c => c.XpBoostThirtyDayCount++,
    };

    private static void Grant(Career career, params string[] packs)
    {
        foreach (var pack in packs)
            if (!career.ArchiveEntitlements.Contains(pack)) career.ArchiveEntitlements.Add(pack);
    }

    private static Checkout Find(Store store, Caller caller, string? checkoutId)
    {
        var checkout = store.Checkouts.GetValueOrDefault(checkoutId ?? "");
        if (checkout is null || checkout.Uid != caller.Uid)
            throw StubError.Backend(404, "checkout_not_found", "This checkout does not exist.");
        if (checkout.Status == "pending" && DateTime.UtcNow - checkout.CreatedUtc > CheckoutLifetime)
            checkout.Status = "expired";
        return checkout;
    }

    private static object Reply(Checkout checkout, string baseUrl = "") => new
    {
        checkoutId = checkout.Id,
        url = baseUrl.Length == 0 ? "" : $"{baseUrl}/_stub/checkout/{checkout.Id}",
        status = checkout.Status,
        message = checkout.Status switch
        {
            "paid" => "Payment received.",
            "cancelled" => "Checkout cancelled.",
            "expired" => "Checkout expired.",
            _ => (string?)null
        }
    };

    public static object CreateCheckout(Store store, Caller caller, JsonObject body)
    {
        var keys = (body["productKeys"] as JsonArray ?? []).Select(n => n?.GetValue<string>()?.Trim()).ToArray();
        if (keys.Length == 0 || keys.Any(k => k is null || !Products.ContainsKey(k)))
            throw StubError.Backend(400, "product_unknown", "Your cart holds an item that is not sold.");
        CareerEndpoints.Existing(store, caller);
        var checkout = new Checkout { Id = "cs_" + Ids.Hex32(), Uid = caller.Uid, ProductKeys = keys! };
        store.Checkouts[checkout.Id] = checkout;
        store.Log("checkout {0} created for {1}: {2} (pending until POST /_stub/checkout/mark-paid)",
            checkout.Id, caller.Uid, string.Join(", ", checkout.ProductKeys));
        return Reply(checkout, store.RequestBaseUrl);
    }

    public static object CheckoutStatus(Store store, Caller caller, JsonObject body)
    {
        var checkout = Find(store, caller, body.Str("checkoutId"));
        if (checkout.Status == "paid") checkout.Delivered = true;
        return Reply(checkout);
    }

    public static object CancelCheckout(Store store, Caller caller, JsonObject body)
    {
        var checkout = Find(store, caller, body.Str("checkoutId"));
        if (checkout.Status == "pending") checkout.Status = "cancelled";
        return Reply(checkout);
    }

    public static object Reconcile(Store store, Caller caller, JsonObject body)
    {
        var mine = store.Checkouts.Values.Where(c => c.Uid == caller.Uid).ToList();
        foreach (var c in mine) Find(store, caller, c.Id);
        var paid = mine.Where(c => c.Status == "paid" && !c.Delivered).ToList();
        paid.ForEach(c => c.Delivered = true);
        return new
        {
            paidCheckoutIds = paid.Select(c => c.Id).ToArray(),
            pendingCheckoutIds = mine.Where(c => c.Status == "pending").Select(c => c.Id).ToArray()
        };
    }

    /// <summary>Re-grants what a purchase owns for good (archive packs) if the career lacks it.</summary>
    public static object Restore(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        var owned = store.Checkouts.Values
            .Where(c => c.Uid == caller.Uid && c.Status == "paid")
            .SelectMany(c => c.ProductKeys)
            .Where(k => k.StartsWith("archive_", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var restored = 0;
        foreach (var key in owned)
        {
            var before = career.ArchiveEntitlements.Count;
            Products[key](career);
            if (career.ArchiveEntitlements.Count > before) restored++;
        }
        if (restored > 0) career.Touch();
        return new { restored, productKeys = owned };
    }

    public static object ClaimMembership(Store store, Caller caller, JsonObject body)
    {
        if (!store.Members.TryGetValue(caller.Uid, out var member))
            store.Members[caller.Uid] = member = (store.Members.Count + 1, "alpha");
        return new { memberNumber = member.Number, memberCohort = member.Cohort };
    }

    /// <summary>A test's own call: the checkout is paid and its products are granted once.</summary>
    public static object MarkPaid(Store store, string? checkoutId)
    {
        var checkout = store.Checkouts.GetValueOrDefault(checkoutId ?? "")
            ?? throw StubError.Backend(404, "checkout_not_found", "This checkout does not exist.");
        if (checkout.Status is not ("pending" or "paid"))
            throw StubError.Backend(409, "checkout_closed", $"The checkout is {checkout.Status}.");
        if (checkout.Status == "pending")
        {
            var career = store.CareerOf(checkout.Uid);
            foreach (var key in checkout.ProductKeys) Products[key](career);
            career.Touch();
            checkout.Status = "paid";
            store.Log("checkout {0} paid: {1}", checkout.Id, string.Join(", ", checkout.ProductKeys));
        }
        return new { checkoutId = checkout.Id, status = checkout.Status };
    }

    /// <summary>Offers the configured routes.db (if any) as the newest route catalog.</summary>
    public static object CatalogUpdate(Store store, Caller caller, JsonObject body)
    {
        if (CatalogFile(store) is not { } file) return new { available = false, version = "" };
        var bytes = File.ReadAllBytes(file.FullName);
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return new
        {
            available = true,
            title = "New routes available",
            summary = $"Route catalog {sha[..12]}",
            publishedAtUtc = file.LastWriteTimeUtc.ToString("O"),
            routesDbSha256 = sha,
            routesDbBytes = bytes.LongLength,
            compressedBytes = Gzip(bytes).LongLength,
            addedRoutes = 0,
            changedRoutes = 0,
            removedRoutes = 0,
            minimumClientVersion = "",
            version = sha[..12]
        };
    }

    public static IResult CatalogPackage(Store store, JsonObject body)
    {
        if (CatalogFile(store) is not { } file)
            throw StubError.Backend(404, "catalog_not_found", "No route catalog is published.");
        var bytes = File.ReadAllBytes(file.FullName);
        var version = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()[..12];
        if (!string.Equals(body.Str("version"), version, StringComparison.OrdinalIgnoreCase))
            throw StubError.Backend(404, "catalog_version_not_found", "That route catalog version is not published.");
        return Results.Bytes(Gzip(bytes), "application/octet-stream");
    }

    private static FileInfo? CatalogFile(Store store) =>
        store.Options.CatalogDb is { } path && File.Exists(path) ? new FileInfo(path) : null;

    private static byte[] Gzip(byte[] bytes)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            gzip.Write(bytes);
        return output.ToArray();
    }
}
