/*
 * Answers POST requests under two prefixes by looking the path up in a handler table and replying
 * with the handler's result. The JSON body is read first, and everything after that runs inside a
 * lock on store.Gate, so authentication, the uid check and each handler's work on the Store
 * dictionaries happen one request at a time. A caller passes only with the configured client-key
 * header, a Bearer token that store.Tokens verifies to a known account, and a verified e-mail on
 * both the account and the token. Refusals are thrown as StubError.Backend with a status and a
 * code, and the Profiles handlers that write check their input before they change any stored data.
 */
using System.Text.Json.Nodes;

namespace Melsavio.BackendStandIn;

/// <summary>The signed-in caller of a backend request, from its verified Bearer ID token.</summary>
public sealed record Caller(string Uid, string Email);

/// <summary>
/// Melsavio's own backend under /payments/ (the base of MelsavioBackendClient) and the
/// live-presence API under /livePresence/. Every request needs the client key and a valid,
/// e-mail-verified Bearer ID token; a body naming another account's uid is refused.
/// </summary>
public static class BackendEndpoints
{
    private delegate object Handler(Store store, Caller caller, JsonObject body);

    private static readonly Dictionary<string, Handler> Routes = new(StringComparer.Ordinal)
    {
        ["profile/username/read"] = Profiles.ReadUsername,
        ["profile/username/claim"] = (s, c, b) => Profiles.SubmitUsername(s, c, b, change: false),
        ["profile/username/change"] = (s, c, b) => Profiles.SubmitUsername(s, c, b, change: true),
        ["profile/country/read"] = Profiles.ReadCountry,
        ["profile/country/set"] = Profiles.SetCountry,
        ["career/backup"] = Profiles.Backup,
        ["analytics/record"] = Profiles.RecordAnalytics,
        ["career/initialize"] = CareerEndpoints.Initialize,
        ["career/apply"] = CareerEndpoints.Apply,
        ["career/offers/accept"] = (s, c, b) => CareerEndpoints.AnswerOffer(s, c, b, accept: true),
        ["career/offers/decline"] = (s, c, b) => CareerEndpoints.AnswerOffer(s, c, b, accept: false),
        ["career/recruiting-preference"] = CareerEndpoints.RecruitingPreference,
        ["career/recruiting/check"] = CareerEndpoints.RecruitingCheck,
        ["career/notices/ack"] = CareerEndpoints.AcknowledgeNotice,
        ["career/balance/mutate"] = CareerEndpoints.MutateBalance,
        ["career/xp-boost/activate"] = CareerEndpoints.ActivateXpBoost,
        ["career/cosmetics/purchase"] = CareerEndpoints.PurchaseCosmetic,
        ["career/dev/mutate"] = (s, c, b) => throw StubError.Backend(403, "dev_tools_disabled", "Developer career tools are disabled on this server."),
        ["career/logbook/list"] = CareerEndpoints.Logbook,
        ["career/leaderboard/list"] = CareerEndpoints.Leaderboard,
        ["career/leaderboard/profile"] = CareerEndpoints.LeaderboardProfile,
        ["career/roster/commit"] = Flights.CommitRoster,
        ["career/roster/read"] = Flights.ReadRoster,
        ["career/roster/skip"] = Flights.SkipRosterFlight,
        ["career/roster/custom/append"] = Flights.AppendCustomFlight,
        ["career/events/read"] = Flights.ReadEvents,
        ["career/events/insert"] = Flights.InsertEvent,
        ["career/flights/start"] = Flights.Start,
        ["career/flights/telemetry/batch"] = Flights.TelemetryBatch,
        ["career/flights/settle"] = Flights.Settle,
        ["career/flights/settlement-status"] = Flights.SettlementStatus,
        ["career/flights/settlement-repair"] = Flights.SettlementStatus,
        ["career/flights/active"] = Flights.Active,
        ["career/flights/restart"] = Flights.Restart,
        ["career/flights/abandon"] = Flights.Abandon,
        ["career/flights/recovery-preview"] = Flights.RecoveryPreview,
        ["career/catalog/update"] = Commerce.CatalogUpdate,
        ["checkout/create"] = Commerce.CreateCheckout,
        ["checkout/status"] = Commerce.CheckoutStatus,
        ["checkout/cancel"] = Commerce.CancelCheckout,
        ["checkout/reconcile"] = Commerce.Reconcile,
        ["purchases/restore"] = Commerce.Restore,
        ["membership/claim"] = Commerce.ClaimMembership,
    };

    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/payments/{**path}", async (HttpContext context, string path) =>
        {
            var body = await Json.ReadObjectAsync(context.Request);
            lock (store.Gate)
            {
                var caller = Authenticate(context, store);
                RequireOwnUid(caller, body);
                store.RequestBaseUrl = $"{context.Request.Scheme}://{context.Request.Host}";
                if (path == "career/catalog/package")
                    return Commerce.CatalogPackage(store, body);
                if (!Routes.TryGetValue(path.Trim('/'), out var handler))
                    throw StubError.Backend(404, "not_found", $"No endpoint {path}.");
                return Json.Reply(handler(store, caller, body));
            }
        });

        app.MapPost("/livePresence/{**path}", async (HttpContext context, string path) =>
        {
            var body = await Json.ReadObjectAsync(context.Request);
            lock (store.Gate)
            {
                var caller = Authenticate(context, store);
                return path.Trim('/') switch
                {
                    "live-flights/list" => Json.Reply(LivePresence.List(store, caller, body)),
                    "live-flights/trail" => Json.Reply(LivePresence.Trail(store, body)),
                    _ => throw StubError.Backend(404, "not_found", $"No endpoint {path}.")
                };
            }
        });
    }

    public static Caller Authenticate(HttpContext context, Store store)
    {
        if (!string.Equals(context.Request.Headers["X-Melsavio-Client-Key"], store.Options.ClientKey, StringComparison.Ordinal))
            throw StubError.Backend(403, "client_key_invalid", "This Melsavio build is not allowed to use the server.");
        var header = context.Request.Headers.Authorization.ToString();
        var claims = header.StartsWith("Bearer ", StringComparison.Ordinal)
            ? store.Tokens.Verify(header["Bearer ".Length..].Trim())
            : null;
        var uid = claims?.Str("user_id");
        if (claims is null || uid is null || !store.Accounts.TryGetValue(uid, out var account))
            throw StubError.Backend(401, "unauthenticated", "Sign in again to continue.");
        if (!account.EmailVerified || claims["email_verified"]?.GetValue<bool>() != true)
            throw StubError.Backend(403, "email_not_verified", "Verify your e-mail address first.");
        return new Caller(uid, account.Email);
    }

    private static void RequireOwnUid(Caller caller, JsonObject body)
    {
        foreach (var name in new[] { "uid", "userId" })
        {
            var value = body.Str(name);
            if (value is not null && !string.Equals(value.Trim(), caller.Uid, StringComparison.Ordinal))
                throw StubError.Backend(403, "permission_denied", "The request names another account.");
        }
    }
}

/// <summary>Username, home country, cloud backup and analytics.</summary>
public static class Profiles
{
    private const int MinLength = 3, MaxLength = 20;

    public static object ReadUsername(Store store, Caller caller, JsonObject body) =>
        UsernameReply(store.Usernames.GetValueOrDefault(caller.Uid));

    public static object SubmitUsername(Store store, Caller caller, JsonObject body, bool change)
    {
        var requested = body.Str("username") ?? "";
        if (requested.Length is < MinLength or > MaxLength
            || !requested.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
            throw StubError.Backend(400, "username_invalid", $"Usernames are {MinLength}–{MaxLength} letters, numbers or underscores.");
        var current = store.Usernames.GetValueOrDefault(caller.Uid);
        if (!change && current is not null && !string.Equals(current, requested, StringComparison.Ordinal))
            throw StubError.Backend(409, "username_already_claimed", "This account already has a username.", new { username = current });
        if (change && current is null)
            throw StubError.Backend(409, "username_not_claimed", "Claim a username first.");
        var owner = store.Usernames.FirstOrDefault(entry =>
            string.Equals(entry.Value, requested, StringComparison.OrdinalIgnoreCase)).Key;
        if (owner is not null && owner != caller.Uid)
            throw StubError.Backend(409, "username_taken", "That username is taken.");
        store.Usernames[caller.Uid] = requested;
        store.Log("username {0}: {1} -> {2}", change ? "changed" : "claimed", caller.Uid, requested);
        return UsernameReply(requested);
    }

    private static object UsernameReply(string? username) => username is null
        ? new { claimed = false, username = (string?)null, normalizedUsername = "" }
        : new { claimed = true, username = (string?)username, normalizedUsername = username.ToLowerInvariant() };

    public static object ReadCountry(Store store, Caller caller, JsonObject body) =>
        CountryReply(store.Countries.GetValueOrDefault(caller.Uid) ?? new CountryProfile());

    public static object SetCountry(Store store, Caller caller, JsonObject body)
    {
        var code = (body.Str("homeCountryCode") ?? "").Trim().ToLowerInvariant();
        if (code.Length != 2 || !code.All(c => c is >= 'a' and <= 'z'))
            throw StubError.Backend(400, "country_invalid", "Select a valid country.");
        var profile = store.Countries.GetValueOrDefault(caller.Uid) ?? new CountryProfile();
        if (profile.HomeCountryCode != code)
        {
            profile.HomeCountryCode = code;
            profile.CountryChangedAtUtc = DateTime.UtcNow;
        }
        store.Countries[caller.Uid] = profile;
        return CountryReply(profile);
    }

    private static object CountryReply(CountryProfile profile) => new
    {
        homeCountryCode = profile.HomeCountryCode,
        canChange = true,
        countryChangedAtUtc = profile.CountryChangedAtUtc,
        countryChangeAvailableAtUtc = profile.CountryChangedAtUtc
    };

    /// <summary>Writes the career backup into Firestore careers/{uid}, where the app reads it back.</summary>
    public static object Backup(Store store, Caller caller, JsonObject body)
    {
        var payload = body.Str("payload");
        if (string.IsNullOrWhiteSpace(payload))
            throw StubError.Backend(400, "backup_invalid", "The backup has no career payload.");
        var path = "careers/" + caller.Uid;
        var document = store.Documents.GetValueOrDefault(path) ?? new FirestoreDocument();
        document.Fields["payload"] = new JsonObject { ["stringValue"] = payload };
        document.Fields["schemaVersion"] = new JsonObject { ["integerValue"] = (body.Long("schemaVersion") ?? 2).ToString() };
        document.Fields["updatedAtUtc"] = new JsonObject { ["stringValue"] = body.Str("updatedAtUtc") ?? DateTime.UtcNow.ToString("O") };
        if (body.Str("flightsPayload") is { } flights)
            document.Fields["flightsPayload"] = new JsonObject { ["stringValue"] = flights };
        document.UpdateTime = DateTime.UtcNow;
        store.Documents[path] = document;
        return new { saved = true, updatedAtUtc = document.UpdateTime };
    }

    public static object RecordAnalytics(Store store, Caller caller, JsonObject body)
    {
        var eventName = body.Str("eventName");
        if (string.IsNullOrWhiteSpace(eventName) || eventName.Length > 64)
            throw StubError.Backend(400, "event_invalid", "The analytics event has no name.");
        store.AnalyticsEvents[eventName] = store.AnalyticsEvents.GetValueOrDefault(eventName) + 1;
        return new { recorded = true, eventName };
    }
}
