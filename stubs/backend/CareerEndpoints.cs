/*
 * Handles career requests as static methods that each take the store, the caller and a JSON body.
 * Most of them fetch the career through Existing, which rejects an unknown uid with a 404 and
 * first drops expired offers and boosts. Initialize instead creates the career through the store.
 * Methods that change state end with Touch, and several of them record an operation or request id
 * so that a repeated id returns the current envelope instead of applying the change twice. The
 * leaderboard methods rank careers that have a username and timed seconds, then page through the
 * ranking with a numeric cursor.
 */
using System.Text.Json.Nodes;

namespace Melsavio.BackendStandIn;

/// <summary>Career authority: the server-owned career state and what changes it.</summary>
public static class CareerEndpoints
{
    private static readonly TimeSpan OfferLifetime = TimeSpan.FromDays(7);
    // The app's User.ReapplyCooldownDays, counted from the rejection time stored per airline.
    private static readonly TimeSpan RejectionCooldown = TimeSpan.FromDays(7);

    public static Career Existing(Store store, Caller caller)
    {
        var career = store.Careers.GetValueOrDefault(caller.Uid)
            ?? throw StubError.Backend(404, "career_not_found", "This account has no career yet.");
        career.DropExpired(DateTime.UtcNow);
        return career;
    }

    /// <summary>
    /// Creates the career on first call, employed by the starter airline the app selected.
    /// Until the first leg is flown the starter choice may still change.
    /// </summary>
    public static object Initialize(Store store, Caller caller, JsonObject body)
    {
        var starter = body.Str("airlineSelectionKey")?.Trim();
        var isNew = !store.Careers.ContainsKey(caller.Uid);
        var career = store.CareerOf(caller.Uid);
        career.DropExpired(DateTime.UtcNow);
        var starterUnlocked = career.CompletedFlightCount == 0 && career.CurrentAirlineTier is null or 1
            && career.Offers.Count == 0;
        if (!string.IsNullOrWhiteSpace(starter) && starterUnlocked
            && !string.Equals(career.CurrentAirlineId, starter, StringComparison.OrdinalIgnoreCase))
        {
            career.CurrentAirlineId = starter;
            career.CurrentAirlineTier = 1;
            career.EmploymentStartUtc = DateTime.UtcNow;
            career.LegsAtCurrentAirline = 0;
            if (!isNew) career.RosterResetVersion++;
            career.Touch();
        }
        if (isNew) store.Log("career created: {0} at {1}", caller.Uid, career.CurrentAirlineId ?? "(no airline)");
        return career.Envelope();
    }

    /// <summary>Hired when the airline's tier is within the pilot's level, or through a networking credit (also during a cooldown).</summary>
    public static object Apply(Store store, Caller caller, JsonObject body)
    {
        var career = Existing(store, caller);
        var airlineId = body.Str("airlineId")?.Trim();
        if (string.IsNullOrWhiteSpace(airlineId))
            throw StubError.Backend(400, "airline_invalid", "Choose an airline to apply to.");
        var tier = (int)Math.Clamp(body.Long("starRating") ?? 1, 1, 5);
        var now = DateTime.UtcNow;
        if (string.Equals(career.CurrentAirlineId, airlineId, StringComparison.OrdinalIgnoreCase))
            throw StubError.Backend(409, "already_employed", "You already fly for this airline.");
        var networking = body.Bool("networking");
        if (!networking && career.RejectionCooldownsByAirlineUtc.TryGetValue(airlineId, out var rejectedAt)
            && rejectedAt + RejectionCooldown > now)
            throw StubError.Backend(409, "application_cooldown", "This airline is not taking your application yet.",
                new { cooldownUntilUtc = rejectedAt + RejectionCooldown });
        if (networking && career.EmploymentConnections <= 0)
            throw StubError.Backend(409, "networking_unavailable", "You have no networking credits.");

        career.LastApplicationUtc = now;
        var accepted = networking || tier <= career.MaximumHiringTier;
        Offer? offer = null;
        if (accepted)
        {
            if (networking) career.EmploymentConnections--;
            career.Offers.RemoveAll(o => string.Equals(o.AirlineId, airlineId, StringComparison.OrdinalIgnoreCase));
            offer = new Offer
            {
                Id = "offer_" + Ids.Hex32(),
                AirlineId = airlineId,
                AirlineTier = tier,
                SourceNote = networking ? "networking" : "application",
                CreatedUtc = now,
                ExpiresUtc = now + OfferLifetime
            };
            career.Offers.Add(offer);
        }
        else
        {
            career.LastRejectionUtc = now;
            career.RejectionCooldownsByAirlineUtc[airlineId] = now;
        }
        career.Touch();
        return new
        {
            accepted,
            offerId = offer?.Id ?? "",
            expiresUtc = offer?.ExpiresUtc,
            offer = offer is null ? null : new
            {
                id = offer.Id,
                airlineId = offer.AirlineId,
                airlineName = offer.AirlineId,
                starTier = offer.AirlineTier,
                createdUtc = offer.CreatedUtc,
                expiresUtc = offer.ExpiresUtc,
                sourceNote = offer.SourceNote
            },
            authority = career
        };
    }

    public static object AnswerOffer(Store store, Caller caller, JsonObject body, bool accept)
    {
        var career = Existing(store, caller);
        var operationId = body.Str("operationId") ?? "";
        var offerId = body.Str("offerId") ?? "";
        var offer = career.Offers.FirstOrDefault(o => o.Id == offerId);
        if (offer is null)
        {
            if (career.Operations.Contains(operationId)) return career.Envelope();
            throw StubError.Backend(404, "offer_not_found", "This job offer is no longer available.");
        }
        career.Offers.Remove(offer);
        if (accept)
        {
            career.CurrentAirlineId = offer.AirlineId;
            career.CurrentAirlineTier = offer.AirlineTier;
            career.EmploymentStartUtc = DateTime.UtcNow;
            career.LegsAtCurrentAirline = 0;
            career.RosterResetVersion++;
            career.Rosters.Clear();
        }
        career.Operations.Add(operationId);
        career.Touch();
        return career.Envelope();
    }

    public static object RecruitingPreference(Store store, Caller caller, JsonObject body)
    {
        var career = Existing(store, caller);
        var preference = body.Str("preference");
        if (preference is not ("all" or "passenger" or "cargo"))
            throw StubError.Backend(400, "preference_invalid", "Unknown recruiting preference.");
        career.RecruitingOperationPreference = preference;
        career.Touch();
        return career.Envelope();
    }

    public static object RecruitingCheck(Store store, Caller caller, JsonObject body) =>
        new { offers = Existing(store, caller).Offers };

    public static object AcknowledgeNotice(Store store, Caller caller, JsonObject body)
    {
        var career = Existing(store, caller);
        var id = body.Str("noticeId");
        var removed = career.PendingNotices.RemoveAll(n => n.Id == id) > 0;
        if (removed) career.Touch();
        return new { acknowledged = removed };
    }

    /// <summary>Spending only: amountMinorUnits is zero or negative, never below the wallet.</summary>
    public static object MutateBalance(Store store, Caller caller, JsonObject body)
    {
        var career = Existing(store, caller);
        var operationId = body.Str("operationId") ?? "";
        if (!Ids.IsSafe(operationId)) throw StubError.Backend(400, "operation_invalid", "The operation id is invalid.");
        if (career.Operations.Contains(operationId)) return career.Envelope();
        var amount = body.Long("amountMinorUnits") ?? 0;
        if (amount > 0) throw StubError.Backend(400, "credit_not_allowed", "The client cannot add money.");
        if (career.MoneyCents + amount < 0)
            throw StubError.Backend(409, "insufficient_funds", "You don't have enough credits.",
                new { balanceCents = career.MoneyCents });
        career.MoneyCents += amount;
        career.Operations.Add(operationId);
        career.Touch();
        return career.Envelope();
    }

    public static object ActivateXpBoost(Store store, Caller caller, JsonObject body)
    {
        var career = Existing(store, caller);
        var operationId = body.Str("operationId") ?? "";
        if (career.Operations.Contains(operationId)) return career.Envelope();
        var days = (int)(body.Long("days") ?? 0);
        var now = DateTime.UtcNow;
        if (career.ActiveXpBoost?.ExpiresUtc > now)
            throw StubError.Backend(409, "xp_boost_active", "An XP boost is already active.");
        var count = BoostCount(career, days)
            ?? throw StubError.Backend(400, "xp_boost_invalid", "XP boosts last 1, 3, 7 or 30 days.");
        if (count <= 0) throw StubError.Backend(409, "xp_boost_unavailable", "You have no XP boost of that length.");
        SetBoostCount(career, days, count - 1);
        career.ActiveXpBoost = new XpBoost { Multiplier = 2, StartedUtc = now, ExpiresUtc = now.AddDays(days) };
        career.Operations.Add(operationId);
        career.Touch();
        return career.Envelope();
    }

    public static int? BoostCount(Career career, int days) => days switch
    {
        1 => career.XpBoostOneDayCount,
        3 => career.XpBoostThreeDayCount,
        7 => career.XpBoostSevenDayCount,
        30 => career.XpBoostThirtyDayCount,
        _ => null
    };

    public static void SetBoostCount(Career career, int days, int value)
    {
        switch (days)
        {
            case 1: career.XpBoostOneDayCount = value; break;
            case 3: career.XpBoostThreeDayCount = value; break;
            case 7: career.XpBoostSevenDayCount = value; break;
            case 30: career.XpBoostThirtyDayCount = value; break;
        }
    }

    /// <summary>Cosmetics are owned once; the id list the app kept locally is honoured.</summary>
    public static object PurchaseCosmetic(Store store, Caller caller, JsonObject body)
    {
        var career = Existing(store, caller);
        var cosmeticId = body.Str("cosmeticId") ?? "";
        var requestId = body.Str("requestId") ?? "";
        var replayed = career.Operations.Contains(requestId);
        foreach (var legacy in (body["ownedCosmeticIds"] as JsonArray ?? []).Select(n => n?.GetValue<string>()).OfType<string>())
            if (!career.OwnedCosmeticIds.Contains(legacy)) career.OwnedCosmeticIds.Add(legacy);
        if (!career.OwnedCosmeticIds.Contains(cosmeticId)) career.OwnedCosmeticIds.Add(cosmeticId);
        career.Operations.Add(requestId);
        career.Touch();
        return new
        {
            purchased = true,
            replayed,
            requestId,
            cosmeticId,
            cosmeticAuthorityVersion = career.CosmeticAuthorityVersion,
            ownedCosmeticIds = career.OwnedCosmeticIds,
            authority = career
        };
    }

    public static object Logbook(Store store, Caller caller, JsonObject body)
    {
        var career = Existing(store, caller);
        var size = (int)Math.Clamp(body.Long("pageSize") ?? 50, 1, 100);
        var start = int.TryParse(body.Str("cursor"), out var c) ? Math.Max(0, c) : 0;
        var newestFirst = Enumerable.Reverse(career.Logbook).ToList();
        var page = newestFirst.Skip(start).Take(size).ToList();
        return new
        {
            entries = page,
            nextCursor = start + page.Count < newestFirst.Count ? (start + page.Count).ToString() : null
        };
    }

    private sealed record Pilot(string Uid, string Username, Career Career);

    /// <summary>Pilots with a username and timed flights, most server-timed seconds first.</summary>
    private static List<Pilot> Ranked(Store store) => store.Careers.Values
        .Where(career => career.TotalFlightSeconds > 0 && store.Usernames.ContainsKey(career.Uid))
        .Select(career => new Pilot(career.Uid, store.Usernames[career.Uid], career))
        .OrderByDescending(p => p.Career.TotalFlightSeconds)
        .ThenByDescending(p => p.Career.CompletedFlightCount)
        .ThenBy(p => p.Username, StringComparer.OrdinalIgnoreCase)
        .ToList();

    private static object Row(Store store, Pilot pilot, int place, Caller caller)
    {
        var member = store.Members.GetValueOrDefault(pilot.Uid);
        return new
        {
            place,
            username = pilot.Username,
            level = pilot.Career.Level,
            currentAirlineId = pilot.Career.CurrentAirlineId ?? "",
            memberCohort = member.Cohort ?? "",
            memberNumber = member.Number,
            serverTimedSeconds = pilot.Career.TotalFlightSeconds,
            completedFlightCount = pilot.Career.CompletedFlightCount,
            qualifiedFlightCount = pilot.Career.CompletedFlightCount,
            isCurrentUser = pilot.Uid == caller.Uid
        };
    }

    public static object Leaderboard(Store store, Caller caller, JsonObject body)
    {
        var ranked = Ranked(store);
        var size = (int)Math.Clamp(body.Long("pageSize") ?? 50, 1, 100);
        var start = int.TryParse(body.Str("cursor"), out var c) ? Math.Max(0, c) : 0;
        var rows = ranked.Skip(start).Take(size).Select((pilot, i) => Row(store, pilot, start + i + 1, caller)).ToList();
        var hasMore = start + rows.Count < ranked.Count;
        var own = ranked.FindIndex(p => p.Uid == caller.Uid);
        return new
        {
            schemaVersion = 2,
            rankingMetric = "server_timed_qualified_seconds",
            xpIncluded = false,
            gradeIncluded = false,
            competitiveEligible = false,
            competitionLabel = "alpha_activity_no_prizes",
            totalPilots = ranked.Count,
            entries = rows,
            currentUser = own >= 0 ? Row(store, ranked[own], own + 1, caller) : null,
            hasMore,
            nextCursor = hasMore ? (start + rows.Count).ToString() : null,
            isComplete = !hasMore
        };
    }

    public static object LeaderboardProfile(Store store, Caller caller, JsonObject body)
    {
        var username = body.Str("username")?.Trim() ?? "";
        var uid = store.Usernames.FirstOrDefault(e => string.Equals(e.Value, username, StringComparison.OrdinalIgnoreCase)).Key;
        if (uid is null || !store.Careers.TryGetValue(uid, out var career))
            throw StubError.Backend(404, "pilot_not_found", "No pilot has that username.");
        var ranked = Ranked(store);
        var place = ranked.FindIndex(p => p.Uid == uid) + 1;
        var member = store.Members.GetValueOrDefault(uid);
        var routes = career.Logbook.Select(entry => new
        {
            departureAirport = entry.Str("departureAirport") ?? "",
            arrivalAirport = entry.Str("arrivalAirport") ?? "",
            airlineId = entry.Str("airlineId") ?? "",
            gradePercent = entry.Double("gradePercent"),
            settledAtUtc = entry.Str("settledAtUtc")
        }).ToList();
        return new
        {
            schemaVersion = 2,
            username = store.Usernames[uid],
            level = career.Level,
            currentAirlineId = career.CurrentAirlineId ?? "",
            memberCohort = member.Cohort ?? "",
            memberNumber = member.Number,
            place,
            serverTimedSeconds = career.TotalFlightSeconds,
            qualifiedFlightCount = career.CompletedFlightCount,
            isCurrentUser = uid == caller.Uid,
            favoriteAircraft = career.AircraftUse.OrderByDescending(a => a.Value).Select(a => a.Key).FirstOrDefault() ?? "",
            favoriteAircraftProviderFamily = "",
            totalEarningsCents = career.MoneyCents,
            completedFlights = career.CompletedFlightCount,
            averageGradePercent = career.AverageGradePercent,
            totalFlightSeconds = career.TotalFlightSeconds,
            totalXp = career.Xp,
            currentStreak = career.CurrentStreak,
            longestFlightSeconds = career.LongestFlightSeconds,
            routes,
            masteryAirlineLegs = career.MasteryAirlineLegCounts.Select(m => new { airlineId = m.Key, completedLegs = m.Value }),
            flightHistoryCount = career.Logbook.Count,
            historyTruncated = false
        };
    }
}
