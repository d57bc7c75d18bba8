using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Melsavio.BackendStandIn;

/// <summary>Rosters, world events and the flight lifecycle: start, telemetry, settle.</summary>
public static class Flights
{
    public const string Contract = "authoritative-telemetry-v2";
    private const string EventsContract = "world-events-v1";

    private static Roster RosterOf(Career career, string? contextKey, string? rosterId = null)
    {
        if (string.IsNullOrWhiteSpace(contextKey) || !career.Rosters.TryGetValue(contextKey.Trim(), out var roster))
            throw StubError.Backend(409, "roster_missing", "The server has no roster for this airline.");
        if (rosterId is not null && roster.RosterId != rosterId)
            throw StubError.Backend(409, "roster_mismatch", "This roster was replaced. Reload your schedule.");
        return roster;
    }

    public static object CommitRoster(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        var contextKey = body.Str("contextKey")?.Trim();
        var flights = body["flights"] as JsonArray;
        if (string.IsNullOrWhiteSpace(contextKey) || flights is null || flights.Count == 0)
            throw StubError.Backend(400, "roster_invalid", "The roster has no flights.");
        if ((body.Long("rosterResetVersion") ?? 0) < career.RosterResetVersion)
            throw StubError.Backend(409, "roster_reset_stale", "Your career changed airline. Build a new roster.",
                new { rosterResetVersion = career.RosterResetVersion });
        if (career.Active is { } active && active.RosterContextKey == contextKey)
            throw StubError.Backend(409, "active_flight_conflict", "Finish or cancel the flight in progress first.",
                new { activeFlightId = active.FlightAttemptId, activeFlight = new { flightAttemptId = active.FlightAttemptId } });
        var previous = career.Rosters.GetValueOrDefault(contextKey);
        var roster = new Roster
        {
            ContextKey = contextKey,
            ContextId = "ctx_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(caller.Uid + "|" + contextKey)))[..24].ToLowerInvariant(),
            RosterId = body.Str("scheduleId") ?? "roster_" + Ids.Hex32(),
            ScheduleId = body.Str("scheduleId") ?? "",
            Revision = (previous?.Revision ?? 0) + 1,
            RosterResetVersion = career.RosterResetVersion
        };
        foreach (var flight in flights.OfType<JsonObject>())
            roster.Flights.Add(RosterFlight.From(flight, career.CurrentAirlineId ?? ""));
        career.Rosters[contextKey] = roster;
        var feeCents = roster.Flights.Count(f => f.Custom) * 0L;
        career.Touch();
        return new { committed = true, skipped = false, roster = roster.Receipt(feeCents), authority = career };
    }

    public static object ReadRoster(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        var contextKey = body.Str("contextKey")?.Trim() ?? "";
        return career.Rosters.TryGetValue(contextKey, out var roster)
            ? new { found = true, roster = roster.Snapshot(career.Active), authority = career }
            : new { found = false, roster = (object?)null, authority = career };
    }

    public static object SkipRosterFlight(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        var roster = RosterOf(career, body.Str("contextKey"));
        var flight = roster.Flights.FirstOrDefault(f => f.Id == body.Str("flightId"))
            ?? throw StubError.Backend(404, "roster_flight_missing", "That flight is not on your roster.");
        if (career.Active is { } active && active.RosterFlightId == flight.Id)
        {
            if (body.Str("flightAttemptId") != active.FlightAttemptId)
                throw StubError.Backend(409, "active_flight_conflict", "This flight is in progress.",
                    new { activeFlightId = active.FlightAttemptId });
            career.Active = null;
        }
        var skipped = flight.Status != "skipped";
        if (skipped)
        {
            flight.Status = "skipped";
            roster.Revision++;
            roster.UpdatedAtUtc = DateTime.UtcNow;
            career.Touch();
        }
        return new { committed = true, skipped, roster = roster.Receipt(), authority = career };
    }

    public static object AppendCustomFlight(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        var roster = RosterOf(career, body.Str("contextKey"));
        var flight = RosterFlight.From(body["flight"] as JsonObject
            ?? throw StubError.Backend(400, "flight_invalid", "The custom flight is missing."), career.CurrentAirlineId ?? "");
        flight.Custom = true;
        var already = roster.Flights.Any(f => f.Id == flight.Id);
        if (!already)
        {
            roster.Flights.Add(flight);
            roster.Revision++;
            career.Touch();
        }
        return new { flightId = flight.Id, alreadyAdded = already };
    }

    private static string[] EnabledEventIds(Store store) => EventsOf(store)
        .Select(e => e.Str("authorityId") ?? e.Str("AuthorityId"))
        .OfType<string>()
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    /// <summary>The world events of the events file (each with its origin and event airport).</summary>
    private static List<JsonObject> EventsOf(Store store)
    {
        var file = store.Options.WorldEventsFile;
        if (file is null || !File.Exists(file)) return [];
        try
        {
            return (JsonNode.Parse(File.ReadAllText(file)) as JsonArray ?? []).OfType<JsonObject>().ToList();
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    public static object ReadEvents(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        return new
        {
            enabled = true,
            contract = EventsContract,
            eventIds = EnabledEventIds(store),
            completedEventIds = career.CompletedEventIds
        };
    }

    /// <summary>Adds the event's flight to the roster, next or at the end.</summary>
    public static object InsertEvent(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        var roster = RosterOf(career, body.Str("contextKey"));
        var eventId = body.Str("eventId") ?? "";
        if (!EnabledEventIds(store).Contains(eventId, StringComparer.Ordinal))
            throw StubError.Backend(404, "event_not_found", "This event is not offered.");
        var existing = roster.Flights.FirstOrDefault(f => f.EventId == eventId && f.Status == "scheduled");
        if (existing is not null) return new { flightId = existing.Id, alreadyAdded = true };
        var catalogEvent = EventsOf(store).FirstOrDefault(e => (e.Str("authorityId") ?? e.Str("AuthorityId")) == eventId);
        var flight = new RosterFlight
        {
            Id = "event_" + Ids.Hex32()[..16],
            EventId = eventId,
            Dep = ((catalogEvent?["origin"] as JsonObject)?.Str("icao") ?? "").ToUpperInvariant(),
            Arr = ((catalogEvent?["airport"] as JsonObject)?.Str("icao") ?? "").ToUpperInvariant(),
            AirlineId = career.CurrentAirlineId ?? "",
            Tier = career.CurrentAirlineTier ?? 1,
            DistanceNm = 10,
            DurationMinutes = 5
        };
        var next = roster.Flights.FindIndex(f => f.Status == "scheduled");
        if (body.Str("position") == "next" && next >= 0) roster.Flights.Insert(next, flight);
        else roster.Flights.Add(flight);
        roster.Revision++;
        career.Touch();
        return new { flightId = flight.Id, alreadyAdded = false };
    }

    public static object Start(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        var attemptId = body.Str("flightAttemptId") ?? "";
        if (!Ids.IsSafe(attemptId)) throw StubError.Backend(400, "flight_attempt_invalid", "The flight attempt id is invalid.");
        if (body.Str("contract") is not Contract)
            throw StubError.Backend(426, "telemetry_upgrade_required", "Update Melsavio to fly career legs.");
        if (career.PaymentHold)
            throw StubError.Backend(409, "payment_hold", "Career rewards are paused.", new { repairRequired = true, retryable = true });
        if (career.Active is { } active)
        {
            if (active.FlightAttemptId != attemptId)
                throw StubError.Backend(409, "active_flight_conflict", "Another flight is in progress.",
                    new { activeFlightId = active.FlightAttemptId, activeFlight = new { flightAttemptId = active.FlightAttemptId } });
            return StartReply(active, replayed: true);
        }
        var roster = RosterOf(career, body.Str("rosterContextKey"), body.Str("rosterId"));
        var flight = roster.Flights.FirstOrDefault(f => f.Id == body.Str("dispatchFlightNumber") && f.Status == "scheduled")
            ?? throw StubError.Backend(404, "roster_flight_missing", "That flight is not scheduled on your roster.");
        career.Active = new ActiveFlight
        {
            FlightAttemptId = attemptId,
            RosterContextKey = roster.ContextKey,
            RosterContextId = roster.ContextId,
            RosterId = roster.RosterId,
            RosterFlightId = flight.Id,
            Contract = Contract,
            Generation = Ids.Hex32(),
            Level = career.Level,
            Flight = flight
        };
        flight.Status = "started";
        store.Log("flight started: {0} {1}-{2} ({3})", caller.Uid, flight.Dep, flight.Arr, attemptId);
        return StartReply(career.Active, replayed: false);
    }

    private static object StartReply(ActiveFlight active, bool replayed) => new
    {
        started = true,
        replayed,
        flight = new
        {
            flightId = active.FlightAttemptId,
            telemetryContract = active.Contract,
            telemetryGeneration = active.Generation,
            upgradeRequired = false,
            repairRequired = false,
            startedAtUtc = active.StartedAtUtc,
            rewardBlockedReason = "",
            routeGreatCircleNm = (double)active.Flight.DistanceNm,
            pilotLevelAtUse = active.Level
        }
    };

    private static ActiveFlight ActiveOf(Career career, string? flightId, string? generation = null)
    {
        if (career.Active is not { } active || active.FlightAttemptId != flightId)
            throw StubError.Backend(410, "flight_attempt_expired", "This flight is no longer active on the server.",
                new { flightId, attemptCleared = true, freshStartRequired = true });
        if (generation is not null && generation != active.Generation)
            throw StubError.Backend(409, "telemetry_generation_invalid", "This flight was restarted elsewhere.",
                new { flightId, telemetryGeneration = active.Generation });
        return active;
    }

    public static object TelemetryBatch(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        var active = ActiveOf(career, body.Str("flightId"), body.Str("telemetryGeneration"));
        var batchSequence = (int)(body.Long("batchSequence") ?? -1);
        var samples = (body["samples"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (samples.Count == 0) throw StubError.Backend(400, "telemetry_batch_empty", "The telemetry batch has no samples.");
        var lastSequence = samples[^1].Long("sequence") ?? 0;
        var replayed = batchSequence <= active.LastBatchSequence && lastSequence <= active.LastSequence;
        if (!replayed)
        {
            if (batchSequence != active.LastBatchSequence + 1)
                throw StubError.Backend(409, "telemetry_sequence_gap", "A telemetry batch is missing.",
                    new { acceptedThroughSequence = active.LastSequence, batchSequence = active.LastBatchSequence });
            foreach (var sample in samples.Where(s => (s.Long("sequence") ?? 0) > active.LastSequence))
            {
                active.SampleCount++;
                if (sample.Str("event") is "takeoff") active.TakeoffRecorded = true;
                if (sample.Str("event") is "landing" or "touchdown") active.LandingRecorded = true;
                if (sample["onGround"]?.GetValue<bool>() == false) active.TakeoffRecorded = true;
            }
            active.LastBatchSequence = batchSequence;
            active.LastSequence = Math.Max(active.LastSequence, lastSequence);
            active.LastSample = (JsonObject)samples[^1].DeepClone();
            active.LastSampleAtMs = samples[^1].Long("capturedAtUnixMs") ?? Ids.NowMs();
        }
        return new
        {
            accepted = true,
            replayed,
            telemetryGeneration = active.Generation,
            batchSequence,
            acceptedThroughSequence = lastSequence
        };
    }

    /// <summary>Settles the flight from the settle request, within the server's limits, and pays it.</summary>
    public static object Settle(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        var flightId = body.Str("flightId") ?? "";
        var requestId = body.Str("requestId") ?? "";
        if (!Ids.IsSafe(requestId)) throw StubError.Backend(400, "request_invalid", "The settlement request id is invalid.");
        if (career.Settlements.TryGetValue(flightId, out var settled))
        {
            var replay = (JsonObject)settled.DeepClone();
            replay["replayed"] = true;
            replay["requestId"] = requestId;
            replay["authority"] = System.Text.Json.JsonSerializer.SerializeToNode(career, Json.Options);
            return replay;
        }
        var active = ActiveOf(career, flightId, body.Str("telemetryGeneration"));
        var grade = Math.Clamp(body.Double("gradePercent") ?? 0, 0, 100);
        var activeSeconds = Math.Clamp(body.Long("activeSeconds") ?? 1, 1, 172_800);
        var rewardFactor = Math.Clamp(body.Double("rewardFactor") ?? 0, 0, 1);
        var xp = (int)Math.Clamp(body.Long("requestedXp") ?? 0, 0, 25_000);
        var money = Math.Clamp(body.Long("requestedMoneyCents") ?? 0, 0, 6_000_000);
        var failureTier = body.Str("failureTier") ?? "Clean";
        var flight = active.Flight;

        var levelBefore = career.Level;
        career.Xp += xp;
        career.Level = Math.Max(career.Level, Career.LevelForXp(career.Xp));
        career.MoneyCents += money;
        career.CompletedFlightCount++;
        career.GradeSum += grade;
        career.TotalFlightSeconds += activeSeconds;
        career.LongestFlightSeconds = Math.Max(career.LongestFlightSeconds, activeSeconds);
        career.CurrentStreak = grade >= 70 ? career.CurrentStreak + 1 : 0;
        career.LegsAtCurrentAirline++;
        career.MasteryAirlineLegCounts[flight.AirlineId] = career.MasteryAirlineLegCounts.GetValueOrDefault(flight.AirlineId) + 1;
        if (flight.ArchivePackId is { Length: > 0 } pack)
            career.MasteryArchiveLegCounts[pack] = career.MasteryArchiveLegCounts.GetValueOrDefault(pack) + 1;
        if (flight.Aircraft.Length > 0) career.AircraftUse[flight.Aircraft] = career.AircraftUse.GetValueOrDefault(flight.Aircraft) + 1;
        if (flight.EventId is { Length: > 0 } eventId && !career.CompletedEventIds.Contains(eventId))
            career.CompletedEventIds.Add(eventId);
        if (flight.Guest && career.ContractGigLegBalance > 0) career.ContractGigLegBalance--;
        flight.Status = "settled";
        career.Active = null;
        career.Touch();

        var now = DateTime.UtcNow;
        var result = new JsonObject
        {
            ["code"] = "settled",
            ["flightId"] = flightId,
            ["requestId"] = requestId,
            ["worldEventId"] = flight.EventId,
            ["eventRewardMultiplier"] = 1,
            ["replayed"] = false,
            ["awardedXp"] = xp,
            ["awardedMoneyCents"] = money,
            ["gradePercent"] = grade,
            ["failureTier"] = failureTier,
            ["aircraftMatchBonus"] = false,
            ["aircraftMatchTier"] = "Unknown",
            ["wasDiversion"] = body.Bool("wasDiversion"),
            ["competitiveEligible"] = true,
            ["upgradeRequired"] = false,
            ["compensated"] = false,
            ["compensationApplied"] = false,
            ["verificationStatus"] = "server-verified-telemetry",
            ["zeroAwardReason"] = xp == 0 && money == 0 ? "no_reward_requested" : "",
            ["settlementState"] = "settled_verified",
            ["retryable"] = false,
            ["repairRequired"] = false,
            ["evidenceAccepted"] = true,
            ["activeSeconds"] = activeSeconds,
            ["rewardFactor"] = rewardFactor,
            ["routeCoverage"] = rewardFactor,
            ["progressFactor"] = rewardFactor,
            ["progressQualified"] = rewardFactor > 0
        };
        career.Settlements[flightId] = (JsonObject)result.DeepClone();
        career.Logbook.Add(new JsonObject
        {
            ["flightId"] = flightId,
            ["logbookEntryId"] = "log_" + flightId,
            ["airlineId"] = flight.AirlineId,
            ["worldEventId"] = flight.EventId,
            ["archivePackId"] = flight.ArchivePackId,
            ["flightNumber"] = flight.FlightNumber,
            ["aircraftType"] = flight.Aircraft,
            ["departureAirport"] = flight.Dep,
            ["arrivalAirport"] = flight.Arr,
            ["distanceNm"] = flight.DistanceNm,
            ["scheduledDurationMinutes"] = flight.DurationMinutes,
            ["gradePercent"] = grade,
            ["failureTier"] = failureTier,
            ["verificationStatus"] = "server-verified-telemetry",
            ["competitiveEligible"] = true,
            ["activeSeconds"] = activeSeconds,
            ["rewardFactor"] = rewardFactor,
            ["routeCoverage"] = rewardFactor,
            ["awardedXp"] = xp,
            ["awardedMoneyCents"] = money,
            ["startedAtUtc"] = active.StartedAtUtc,
            ["settledAtUtc"] = now,
            ["isCustomFlight"] = flight.Custom,
            ["useContractGig"] = flight.Guest
        });
        store.Log("flight settled: {0} {1}-{2} grade {3:0.#}% +{4} XP +{5} cents (level {6} -> {7})",
            caller.Uid, flight.Dep, flight.Arr, grade, xp, money, levelBefore, career.Level);
        result["authority"] = System.Text.Json.JsonSerializer.SerializeToNode(career, Json.Options);
        return result;
    }

    public static object SettlementStatus(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        var flightId = body.Str("flightId") ?? "";
        if (!career.Settlements.ContainsKey(flightId))
            throw StubError.Backend(404, "settlement_not_found", "This flight has not been settled.",
                new { flightId, settlementState = "not_settled", retryable = false });
        return Settle(store, caller, body);
    }

    public static object Active(Store store, Caller caller, JsonObject body)
    {
        var career = store.Careers.GetValueOrDefault(caller.Uid);
        return career?.Active is { } active
            ? new { found = true, flight = active.Receipt() }
            : new { found = false, flight = (object?)null };
    }

    public static object Restart(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        var active = ActiveOf(career, body.Str("flightAttemptId"));
        var requestId = body.Str("requestId") ?? "";
        var prior = body.Str("priorGeneration");
        var replayed = prior != active.Generation;
        if (!replayed)
        {
            active.Generation = Ids.Hex32();
            active.StartedAtUtc = DateTime.UtcNow;
            active.LastBatchSequence = 0;
            active.LastSequence = 0;
            active.SampleCount = 0;
            active.LastSample = null;
            active.TakeoffRecorded = active.LandingRecorded = false;
        }
        return new
        {
            replayed,
            restarted = true,
            restartedAtMs = new DateTimeOffset(active.StartedAtUtc).ToUnixTimeMilliseconds(),
            flightId = active.FlightAttemptId,
            requestId,
            telemetryGeneration = active.Generation
        };
    }

    public static object Abandon(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        var flightId = body.Str("flightAttemptId") ?? "";
        if (career.Active is { } active && active.FlightAttemptId == flightId)
        {
            active.Flight.Status = "scheduled";
            career.Active = null;
            career.Touch();
        }
        else if (career.Settlements.ContainsKey(flightId))
        {
            throw StubError.Backend(409, "flight_already_settled", "This flight was already settled.");
        }
        return new { abandoned = true, flightId, requestId = body.Str("requestId") ?? "" };
    }

    /// <summary>What the server recorded of a saved flight, for the resume choice.</summary>
    public static object RecoveryPreview(Store store, Caller caller, JsonObject body)
    {
        var career = CareerEndpoints.Existing(store, caller);
        var active = ActiveOf(career, body.Str("flightAttemptId"), body.Str("telemetryGeneration"));
        var now = Ids.NowMs();
        var planned = Math.Clamp(active.Flight.DurationMinutes * 60, 300, 120_000);
        var hasData = active.LastSample is not null;
        var lastAt = hasData ? Math.Min(active.LastSampleAtMs, now) : (long?)null;
        var recordedSeconds = hasData ? Math.Max(0, (lastAt!.Value - new DateTimeOffset(active.StartedAtUtc).ToUnixTimeMilliseconds()) / 1000.0) : 0;
        return new
        {
            contract = "saved-flight-choice-v2",
            flightId = active.FlightAttemptId,
            telemetryGeneration = active.Generation,
            hasRecordedData = hasData,
            plannedSeconds = planned,
            interruptionSeconds = hasData ? Math.Clamp((now - lastAt!.Value) / 1000.0, 0, 172_800) : 0,
            lastRecordedAtMs = lastAt,
            serverNowMs = now,
            lastSequence = active.LastSequence,
            lastBatchSequence = active.LastBatchSequence,
            clientClockOffsetMs = 0,
            takeoffRecorded = active.TakeoffRecorded,
            lastSample = active.LastSample,
            progress = Math.Clamp(recordedSeconds / planned, 0, 1),
            canAcceptRecorded = false,
            activeSeconds = recordedSeconds,
            landingRecorded = active.LandingRecorded,
            quoteId = (string?)null
        };
    }
}
