/*
 * Wraps the career backend's JSON endpoints, all reached through _backend.PostAsync. Covered are
 * career sync, notices, roster commit/read/skip, world events, custom flights and the attempt
 * lifecycle of restart, abandon and expiry. Server receipts are checked against what was sent,
 * such as the flight id, the request id and the telemetry generation, and a mismatch throws
 * instead of being accepted. Local telemetry journals are cleared or retired only after the server
 * confirms. Where a tombstone is involved, it is saved to _telemetryQuarantineStore before the
 * journal is removed. Restart and quarantine hold _telemetryWorkGate across that work so other
 * telemetry operations cannot interleave.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services
{
    public sealed partial class CareerAuthorityService : ICareerAuthorityService
    {
        /// <summary>
        /// Builds an independent copy: scalar fields are assigned, and each sample is rebuilt
        /// through CloneTelemetrySample into a new list. Changing the source's sample list or its
        /// samples later does not touch the clone, and a null Samples list becomes an empty one.
        /// </summary>
        private static FlightTelemetryBatchPayload CloneTelemetryBatchPayload(FlightTelemetryBatchPayload source)
            => new()
            {
                Contract = source.Contract,
                FlightId = source.FlightId,
                TelemetryGeneration = source.TelemetryGeneration,
                BatchSequence = source.BatchSequence,
                SimulatorFamily = source.SimulatorFamily,
                SwitchProviderFamily = source.SwitchProviderFamily,
                Samples = (source.Samples ?? [])
                    .Select(CloneTelemetrySample)
                    .ToList()
            };

        /// <summary>
        /// Copies the sample field by field. A property added to FlightTelemetrySample must also be
        /// added here, or clones silently carry its default value.
        /// </summary>
        private static FlightTelemetrySample CloneTelemetrySample(FlightTelemetrySample source)
            => new()
            {
                RecordingResumed = source.RecordingResumed,
                Sequence = source.Sequence,
                CapturedAtUnixMs = source.CapturedAtUnixMs,
                Latitude = source.Latitude,
                Longitude = source.Longitude,
                AltitudeFt = source.AltitudeFt,
                AltitudeAglFt = source.AltitudeAglFt,
                GroundSpeedKts = source.GroundSpeedKts,
                IndicatedAirspeedKts = source.IndicatedAirspeedKts,
                VerticalSpeedFpm = source.VerticalSpeedFpm,
                HeadingDegrees = source.HeadingDegrees,
                PitchDegrees = source.PitchDegrees,
                BankDegrees = source.BankDegrees,
                GForce = source.GForce,
                SimulationRate = source.SimulationRate,
                OnGround = source.OnGround,
                Overspeed = source.Overspeed,
                Stall = source.Stall,
                Paused = source.Paused,
                Slew = source.Slew,
                GearDown = source.GearDown,
                GearExtensionPercent = source.GearExtensionPercent,
                GearRetractable = source.GearRetractable,
                GearFloats = source.GearFloats,
                GearHandleDown = source.GearHandleDown,
                LandingLightsOn = source.LandingLightsOn,
                LandingLightsAvailable = source.LandingLightsAvailable,
                ProcedureAltitudeFt = source.ProcedureAltitudeFt,
                BeaconOn = source.BeaconOn,
                StrobeOn = source.StrobeOn,
                TransponderState = source.TransponderState,
                TransponderAvailable = source.TransponderAvailable,
                FlapsHandleIndex = source.FlapsHandleIndex,
                SpoilersArmed = source.SpoilersArmed,
                SpoilersHandlePosition = source.SpoilersHandlePosition,
                AircraftTitle = source.AircraftTitle,
                Event = source.Event
            };

/// <summary>
/// A missing user or a blank id returns null before any airline lookup or server call.
/// </summary>
public async Task<CareerAuthorityState?> SynchronizeAsync(User? local, CancellationToken ct = default)
{
if (local is null || string.IsNullOrWhiteSpace(local.Id)) return null;
// Only one-star, non-archive airlines are candidates. Sorting by StableKey, ignoring case, makes
// the fallback choice below the same on every run.
var candidateAirlines = (await _airlines.GetAllAirlinesAsync())
    .Where(airline => airline.StarRating == AirlineStarRating.OneStar && !airline.IsHistoricArchive)
    .OrderBy(airline => airline.StableKey, StringComparer.OrdinalIgnoreCase)
    .ToList();
// Prefers the user's current airline and otherwise the first sorted candidate. With no candidates
// at all, both airline keys are sent as null.
var match = candidateAirlines.FirstOrDefault(airline => airline.MatchesId(local.CurrentAirlineId))
    ?? candidateAirlines.FirstOrDefault();
var response = await _backend.PostAsync<AuthorityEnvelope>("career/initialize", new
{
    userId = local.Id,
    schemaVersion = 1,
    airlineSelectionKey = match?.StableKey,
    airlineId = match?.StableKey
}, ct);
// Runs only after the call returns, so a null response leaves the user with no verified archive
// route packs. If PostAsync throws, this line is not reached and the packs stay as they were.
local.ClearVerifiedArchiveRoutePacks();
if (response != null)
{
    local.ReplaceVerifiedArchiveRoutePacks(response.ArchiveEntitlements);
    if (response.Authority != null)
    {
        // Moves the envelope's top-level notices onto the authority state, dropping null entries
        // and entries without an id; a null list becomes empty.
        response.Authority.PendingNotices = (response.PendingNotices ?? [])
            .Where(notice => notice != null && !string.IsNullOrWhiteSpace(notice.Id))
            .ToList();
    }
}
return response?.Authority;
        }

/// <summary>
/// A null response or null Offers yields an empty list, never null.
/// </summary>
public async Task<IReadOnlyList<CareerAuthorityOffer>> CheckRecruitingOffersAsync(string userId, CancellationToken ct = default)
=> (await _backend.PostAsync<RecruitingOffersResponse>("career/recruiting/check", new
{
    userId,
    schemaVersion = 1
}, ct))?.Offers ?? [];

/// <summary>
/// Blank user or notice ids return false without a request; the result is true only when the
/// receipt explicitly says Acknowledged.
/// </summary>
public async Task<bool> AcknowledgeNoticeAsync(string userId, string noticeId, int generation = 0, CancellationToken ct = default)
{
    if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(noticeId))
        return false;
    var payload = new Dictionary<string, object?>
    {
        ["userId"] = userId,
        ["noticeId"] = noticeId.Trim()
    };
    // The generation field is sent only when positive, so the default 0 leaves it out of the
    // payload entirely.
    if (generation > 0) payload["generation"] = generation;
    var receipt = await _backend.PostAsync<NoticeAckResponse>(
        "career/notices/ack",
        payload,
        ct);
    return receipt?.Acknowledged == true;
}

/// <summary>
/// Maps a backend error to a reward-block reason only when every condition holds. It must be a 409
/// Conflict with repairRequired and retryable both true, one of the four listed codes, and a
/// rewardBlockedReason detail exactly equal to that code. Example: code "payment_hold" with
/// rewardBlockedReason "payment_hold" returns "payment_hold"; any other detail value returns null.
/// </summary>
internal static string? FlightStartRewardBlockReason(MelsavioBackendException error)
{
    if (error.StatusCode != System.Net.HttpStatusCode.Conflict ||
        error.DetailBoolean("repairRequired") != true ||
        error.DetailBoolean("retryable") != true)
        return null;
    var reason = error.Code is "authority_state_unavailable" or "payment_hold" or
        "contract_gig_reservation_conflict" or "contract_gig_reservation_unavailable"
        ? error.Code
        : null;
    if (reason is null ||
        !string.Equals(error.DetailString("rewardBlockedReason"), reason, StringComparison.Ordinal))
        return null;
    return reason;
}

private async Task ReleaseBlockedFlightStartAsync(string userId, string flightId, string telemetryGeneration, string reason, CancellationToken ct)
{
    // The abandon request id is derived from the flight id, so repeated releases of the same
    // flight send the same id. Characters other than ASCII letters, digits, '-' and '_' are
    // dropped: "ab/cd-1" becomes "blocked_abcd-1", cut to 120 characters.
    var safeFlightId = new string(flightId
        .Where(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_')
        .ToArray());
    var requestId = "blocked_" + safeFlightId;
    if (requestId.Length > 120)
        requestId = requestId[..120];
    var response = await _backend.PostAsync<FlightAbandonResponse>("career/flights/abandon",
        new
        {
            userId,
            flightAttemptId = flightId,
            requestId
        }, ct).ConfigureAwait(false);
    // The receipt must confirm abandonment and echo both the flight id and the request id.
    // Otherwise the reward-block reason is raised with the journal left in place.
    if (response?.Abandoned != true ||
        !string.Equals(response.FlightId, flightId, StringComparison.Ordinal) ||
        !string.Equals(response.RequestId, requestId, StringComparison.Ordinal))
        throw new FlightStartRewardBlockedException(
            reason,
            "Melsavio protected this flight from an unrewardable start, but the server receipt still needs repair.",
            null);
    // Runs only after a matching receipt, so a failed release keeps the journal for a later
    // attempt.
    await ClearTelemetryJournalAsync(userId, flightId, telemetryGeneration, ct).ConfigureAwait(false);
}

/// <summary>
/// Throws rather than returning null when the schedule lacks its user, context, id or any flights.
/// </summary>
public async Task<CareerAuthorityRosterResult?> CommitRosterAsync(Schedule? schedule, string requestId, CancellationToken ct = default)
{
    if (schedule is null || string.IsNullOrWhiteSpace(schedule.UserId) ||
        string.IsNullOrWhiteSpace(schedule.AuthorityContextKey) || string.IsNullOrWhiteSpace(schedule.Id) ||
        schedule.Flights.Count == 0)
        throw new InvalidOperationException("The roster is missing its server identity.");
var payloads = new List<object>(schedule.Flights.Count);
foreach (var flight in schedule.Flights)
{
    // Looks up each flight's airline in turn; an unknown airline falls back to the flight's own
    // EmployerTier.
    var tier = (await _airlines.GetAirlineByIdAsync(flight.AirlineId ?? string.Empty))?.StarRating ?? flight.EmployerTier;
    // Payload values are floored so the server sees plausible values. Distance is at least 10 and
    // duration at least 5 minutes; tier is clamped to 1–5, so a cast value of 0 becomes 1. These
    // are the same lower bounds that ValidateActiveFlightReadResult later requires. A default
    // DateTime is sent as null; any other time is converted to UTC in round-trip "O" form. Only
    // custom flights get a fee receipt id, which may throw here.
    payloads.Add(new
    {
        id = flight.Id, dep = flight.DepartureAirport, arr = flight.ArrivalAirport,
        fn = flight.FlightNumber, ac = flight.AircraftType,
        dist = Math.Max(10, flight.Distance),
        dur = Math.Max(5, flight.ScheduledDuration.TotalMinutes),
        sdep = flight.ScheduledDeparture == default
            ? null
            : flight.ScheduledDeparture.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        sarr = flight.ScheduledArrival == default
            ? null
            : flight.ScheduledArrival.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        airlineId = flight.AirlineId,
        tier = Math.Clamp((int)tier, 1, 5),
        archiveRoutePackId = string.IsNullOrWhiteSpace(flight.ArchiveRoutePackId)
            ? null : flight.ArchiveRoutePackId.Trim(),
        guest = flight.IsGuestContractFlight,
        customFlight = flight.IsCustomFlight,
        eventId = flight.WorldEventId,
        feeReceiptId = flight.IsCustomFlight
            ? StableCustomFlightFeeReceiptId(flight)
            : null
    });
}

// Always commits with rosterPolicy "auto", carrying the caller's requestId and the schedule's
// reset version.
return await _backend.PostAsync<CareerAuthorityRosterResult>(
    "career/roster/commit",
    new
    {
        userId = schedule.UserId, contextKey = schedule.AuthorityContextKey, scheduleId = schedule.Id,
        rosterResetVersion = schedule.RosterResetVersion,
        requestId, rosterPolicy = "auto", flights = payloads
    }, ct);
}
        /// <summary>
        /// Blank arguments short-circuit to a completed null result with no request.
        /// </summary>
        public Task<CareerAuthorityRosterReadResult?> ReadRosterAsync(string userId, string contextKey, CancellationToken ct = default)
            => string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(contextKey)
                ? Task.FromResult<CareerAuthorityRosterReadResult?>(null)
                : _backend.PostAsync<CareerAuthorityRosterReadResult>("career/roster/read",
                    new { userId, contextKey }, ct);

        /// <summary>
        /// The user id is passed through without local validation.
        /// </summary>
        public Task<WorldEventProgram?> ReadWorldEventProgramAsync(string userId, CancellationToken ct = default)
            => _backend.PostAsync<WorldEventProgram>("career/events/read", new { userId }, ct);

        /// <summary>
        /// Any position other than Next is sent as "end". The schedule is dereferenced directly, so
        /// a null schedule throws.
        /// </summary>
        public Task<EventRosterResult?> InsertWorldEventAsync(
            Schedule schedule, string eventId, EventRosterPosition position,
            string requestId, CancellationToken ct = default)
            => _backend.PostAsync<EventRosterResult>(
                "career/events/insert",
                new
                {
                    userId = schedule.UserId,
                    contextKey = schedule.AuthorityContextKey,
                    scheduleId = schedule.Id,
                    eventId,
                    position = position == EventRosterPosition.Next ? "next" : "end",
                    requestId
                }, ct);

        /// <summary>
        /// Uses the same tier fallback and distance, duration and tier clamps as CommitRosterAsync,
        /// but sends no scheduled times. customFlight is forced to true and the fee receipt id is
        /// always derived, so a flight id with fewer than 8 letters or digits throws before any
        /// request.
        /// </summary>
        public async Task<EventRosterResult?> AppendCustomFlightAsync(
            Schedule schedule, Flight flight, string requestId,
            CancellationToken ct = default)
        {
            var airline = await _airlines.GetAirlineByIdAsync(flight.AirlineId ?? string.Empty);
            var tier = airline?.StarRating ?? flight.EmployerTier;
            return await _backend.PostAsync<EventRosterResult>("career/roster/custom/append",
                new
                {
                    userId = schedule.UserId,
                    contextKey = schedule.AuthorityContextKey,
                    scheduleId = schedule.Id,
                    requestId,
                    flight = new
                    {
                        id = flight.Id,
                        dep = flight.DepartureAirport,
                        arr = flight.ArrivalAirport,
                        fn = flight.FlightNumber,
                        ac = flight.AircraftType,
                        dist = Math.Max(10, flight.Distance),
                        dur = Math.Max(5, flight.ScheduledDuration.TotalMinutes),
                        airlineId = flight.AirlineId,
                        tier = Math.Clamp((int)tier, 1, 5),
                        guest = flight.IsGuestContractFlight,
                        customFlight = true,
                        feeReceiptId = StableCustomFlightFeeReceiptId(flight)
                    }
                }, ct);
        }

/// <summary>
/// A blank user returns null; otherwise the response is validated before it is returned.
/// </summary>
public async Task<CareerAuthorityActiveFlightReadResult?> ReadActiveFlightAsync(string userId, CancellationToken ct = default)
{
    if (string.IsNullOrWhiteSpace(userId)) return null;
    var response = await _backend.PostAsync<CareerAuthorityActiveFlightReadResult>("career/flights/active",
        new { userId }, ct);
// Can throw on an inconsistent receipt and can rewrite the flight's Recoverable and Status in
// place.
ValidateActiveFlightReadResult(response);
    return response;
}

/// <summary>
/// A null result passes. When Found is false, no flight may be attached. When Found is true, the
/// flight needs a safe attempt id and bounded repair strings, and is then sorted into one of three
/// terminal states or a resumable one.
/// </summary>
internal static void ValidateActiveFlightReadResult(CareerAuthorityActiveFlightReadResult? result)
{
    if (result is null) return;
    if (!result.Found)
    {
        if (result.Flight is not null)
            throw new InvalidOperationException("Melsavio returned an active flight while reporting that none exists.");
        return;
    }
    var flight = result.Flight ?? throw new InvalidOperationException("Melsavio did not return the account's active flight receipt.");
    if (!IsSafeEntityId(flight.FlightAttemptId))
        throw new InvalidOperationException("Melsavio returned an active flight without a safe exact attempt identity.");
    if ((flight.SettlementPendingReason?.Length ?? 0) > 80 ||
        (flight.SettlementState?.Length ?? 0) > 40 ||
        (flight.RepairAction?.Length ?? 0) > 40)
        throw new InvalidOperationException("Melsavio returned an invalid active-flight repair state.");
    var settlementPending = IsPendingSettlement(flight);
    var timedOut = IsExpiredActiveFlight(flight);
    var expiredState = string.Equals(flight.Status?.Trim(), "expired",
        StringComparison.OrdinalIgnoreCase);
    // FreshStartRequired must be true exactly when Status is "expired", and an expired status also
    // needs Expired true and Recoverable false.
    if (flight.FreshStartRequired != expiredState || (expiredState && (!flight.Expired || flight.Recoverable)))
        throw new InvalidOperationException("Melsavio returned an inconsistent expired active-flight receipt.");
    // Branch order sets priority: a timed-out flight is judged as expired even if settlement or a
    // reward blocker is also present. For timed-out flights, the pending-settlement check inside
    // the branch rejects that combination.
    if (timedOut)
    {
        if (settlementPending ||
            !string.IsNullOrWhiteSpace(flight.RewardBlockedReason) ||
            !IsTelemetryGeneration(flight.TelemetryGeneration) ||
            !IsSafeEntityId(flight.RosterId) || !IsSafeEntityId(flight.RosterFlightId) ||
            !string.Equals(flight.RepairAction?.Trim(), "start_fresh",
                StringComparison.Ordinal))
            throw new InvalidOperationException("Melsavio returned an incomplete expired-flight identity.");
        // Status is not rewritten in this branch, so the receipt must already say "expired" to
        // pass the terminal check below.
        flight.Recoverable = false;
    }
    else if (settlementPending)
    {
        if (!IsSafeEntityId(flight.SettlementRequestId) || !IsTelemetryGeneration(flight.TelemetryGeneration))
            throw new InvalidOperationException("Melsavio returned an incomplete pending-settlement repair identity.");
        flight.Recoverable = false;
        // Pending settlement is forced non-resumable, and its status is normalized to the value
        // the terminal check expects.
        flight.Status = "settlement_pending";
    }
    else if (!string.IsNullOrWhiteSpace(flight.RewardBlockedReason))
    {
        if ((flight.RewardBlockedReason?.Length ?? 0) > 80)
            throw new InvalidOperationException("Melsavio returned an invalid active-flight reward blocker.");
        flight.Recoverable = false;
        flight.Status = "orphaned";
    }
    // Every non-resumable flight needs the status matching its case. If the server sent
    // Recoverable false with none of the three conditions, the status must be "orphaned".
    if (!flight.Recoverable)
    {
        var terminalStatus = timedOut
            ? "expired"
            : settlementPending ? "settlement_pending" : "orphaned";
        if (!string.Equals(flight.Status?.Trim(), terminalStatus, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Melsavio returned an invalid non-resumable active-flight receipt.");
        return;
    }
    var context = flight.RosterContextKey?.Trim() ?? string.Empty;
    // The context must be "flying:" plus its canonical form; context[7..] strips the
    // seven-character prefix before normalizing. Comparison ignores case.
    if (!context.StartsWith("flying:", StringComparison.OrdinalIgnoreCase) ||
        !User.TryNormalizeAuthorityFlyingIdentity(context[7..], out var canonicalContext) ||
        !string.Equals(context, "flying:" + canonicalContext, StringComparison.OrdinalIgnoreCase) ||
        string.IsNullOrWhiteSpace(flight.RosterContextId) ||
        string.IsNullOrWhiteSpace(flight.RosterId) || string.IsNullOrWhiteSpace(flight.RosterFlightId))
        throw new InvalidOperationException("Melsavio returned an active flight without its exact server roster identity.");
    var hasSecureContract = string.Equals(
        flight.TelemetryContract, TelemetryContract, StringComparison.Ordinal);
    var hasLegacyUpgradeContract = string.Equals(
        flight.TelemetryContract, LegacyTelemetryContract, StringComparison.Ordinal);
    // Since && binds tighter than ||, this accepts exactly two states, and the status must be
    // "started" in both. One is the current contract with no upgrade required; the other is the
    // legacy contract with an upgrade required.
    if (!hasSecureContract && !hasLegacyUpgradeContract ||
        !IsTelemetryGeneration(flight.TelemetryGeneration) ||
        hasSecureContract && flight.UpgradeRequired ||
        hasLegacyUpgradeContract && !flight.UpgradeRequired ||
            !string.Equals(flight.Status?.Trim(), "started", StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException("Melsavio returned an active flight without a valid secure telemetry receipt.");
    // Dispatch details must be in range: tier 1–5, distance 10–12,000 nm, and a finite duration of
    // 5 to 2,880 minutes (two days).
    if (string.IsNullOrWhiteSpace(flight.DepartureAirport) ||
        string.IsNullOrWhiteSpace(flight.ArrivalAirport) ||
        string.IsNullOrWhiteSpace(flight.AirlineId) ||
        flight.AirlineTier is < 1 or > 5 ||
        flight.DistanceNm is < 10 or > 12_000 ||
        !double.IsFinite(flight.ScheduledDurationMinutes) ||
        flight.ScheduledDurationMinutes is < 5 or > (2 * 24 * 60))
        throw new InvalidOperationException("Melsavio returned incomplete active-flight dispatch details.");
}

public async Task<CareerAuthorityRosterResult?> SkipRosterFlightAsync(
    Schedule? schedule,
    Flight? flight,
    string requestId,
    CancellationToken ct = default)
{
    // Throws for a missing schedule, flight or user. The context key and schedule id are sent
    // without local checks.
    if (schedule is null || flight is null || string.IsNullOrWhiteSpace(schedule.UserId))
        throw new InvalidOperationException("The roster flight is missing.");
    return await _backend.PostAsync<CareerAuthorityRosterResult>("career/roster/skip",
        new
        {
            userId = schedule.UserId,
            contextKey = schedule.AuthorityContextKey,
            scheduleId = schedule.Id,
            flightId = flight.Id,
            flightAttemptId = ActiveSkipAttemptId(flight),
            priorRevision = schedule.AuthorityRevision,
            requestId
        }, ct);
}

/// <summary>
/// Sends an attempt id only for an active flight that has one, trimmed; inactive flights or blank
/// ids give null.
/// </summary>
internal static string? ActiveSkipAttemptId(Flight? flight)
{
    if (flight?.IsActive != true)
        return null;
    return string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId)
        ? null
        : flight.AuthorityFlightAttemptId.Trim();
}

/// <summary>
/// Accepts 8 to 120 characters drawn from ASCII letters, digits, '_', ':', '.' and '-'. "abc" fails
/// on length; "flight:1234" passes.
/// </summary>
internal static bool IsSafeEntityId(string? value)
    => value is { Length: >= 8 and <= 120 } &&
        value.All(character => char.IsAsciiLetterOrDigit(character) ||
            character is '_' or ':' or '.' or '-');

/// <summary>
/// Reuses an existing receipt id, trimmed. Otherwise it keeps the flight id's letters and digits,
/// including non-ASCII ones, up to 96, and requires at least 8. Example: "ab-12-cd-34" becomes
/// "ab12cd34" and returns "custom_ab12cd34".
/// </summary>
static string StableCustomFlightFeeReceiptId(Flight flight)
{
    if (!string.IsNullOrWhiteSpace(flight.CustomFlightFeeReceiptId))
        return flight.CustomFlightFeeReceiptId.Trim();
    var id = new string((flight.Id ?? string.Empty).Where(char.IsLetterOrDigit).Take(96).ToArray());
    if (id.Length < 8) throw new InvalidOperationException("The custom-flight fee receipt id is missing.");
    return $"custom_{id}";
}
public async Task<bool> RestartFlightAsync(Flight? flight, string requestId, CancellationToken ct = default)
{
// Missing identity, an invalid generation, a required upgrade or a blank request id return false
// without a request; pending settlement throws instead.
if (flight is null || string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId) ||
    !IsTelemetryGeneration(flight.AuthorityTelemetryGeneration) ||
    flight.AuthorityUpgradeRequired ||
    string.IsNullOrWhiteSpace(flight.UserId) ||
    string.IsNullOrWhiteSpace(requestId)) return false;
if (IsPendingSettlement(flight))
    throw new InvalidOperationException("A flight awaiting settlement repair cannot be restarted or abandoned.");
// The gate is held across the request, the journal clear and the generation update, so no other
// gated telemetry work sees a half-restarted flight. It is released in finally.
await _telemetryWorkGate.WaitAsync(ct).ConfigureAwait(false);
try
{
    // Do not mutate the shared generation until the exact restart request and
    // persisted server receipt have returned. A pre-response connection
    // failure must leave the old receipt and journal intact for retry.
    var response = await _backend.PostAsync<FlightRestartResponse>("career/flights/restart",
        new
        {
            userId = flight.UserId,
            flightAttemptId = flight.AuthorityFlightAttemptId,
            requestId,
            priorGeneration = flight.AuthorityTelemetryGeneration
        }, ct).ConfigureAwait(false);
    // A refused or null restart returns false with the old generation and journal untouched.
    if (response is not { Restarted: true })
        return false;
    // The receipt must echo the attempt and request ids and carry a valid generation and a
    // positive restart time. A non-replayed restart must also return a generation different from
    // the prior one.
    if (!string.Equals(response.FlightId, flight.AuthorityFlightAttemptId, StringComparison.Ordinal) ||
        !string.Equals(response.RequestId, requestId, StringComparison.Ordinal) ||
        !IsTelemetryGeneration(response.TelemetryGeneration) ||
        !response.Replayed && string.Equals(
            response.TelemetryGeneration, flight.AuthorityTelemetryGeneration, StringComparison.Ordinal) ||
        response.RestartedAtMs <= 0)
        throw new InvalidOperationException("Melsavio returned the wrong flight-restart receipt.");

    // Clears the journal under the old generation before that value is overwritten on the next
    // line; reversing the two would lose the key of the journal being retired.
    ClearTelemetryJournalUnderWorkGate(
        flight.UserId,
        flight.AuthorityFlightAttemptId,
        flight.AuthorityTelemetryGeneration,
        "The confirmed restarted-flight telemetry journal could not be cleared durably.");
    flight.AuthorityTelemetryGeneration = response.TelemetryGeneration.Trim();
    return true;
}
finally { _telemetryWorkGate.Release(); }
}

        /// <summary>
        /// Returns false when ids are missing or the server does not confirm; pending settlement
        /// throws. Unlike restart, this method does not take the work gate itself.
        /// </summary>
        public async Task<bool> AbandonFlightAsync(Flight? flight, string requestId, CancellationToken ct = default)
        {
if (flight is null || string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId) ||
    string.IsNullOrWhiteSpace(flight.UserId) ||
    string.IsNullOrWhiteSpace(requestId)) return false;
            if (IsPendingSettlement(flight))
                throw new InvalidOperationException("A flight awaiting settlement repair cannot be abandoned.");
var response = await _backend.PostAsync<FlightAbandonResponse>("career/flights/abandon",
    new
    {
        userId = flight.UserId,
        flightAttemptId = flight.AuthorityFlightAttemptId,
        requestId
    }, ct);
if (response is not { Abandoned: true }) return false;
if (!string.Equals(response.FlightId, flight.AuthorityFlightAttemptId, StringComparison.Ordinal) ||
    !string.Equals(response.RequestId, requestId, StringComparison.Ordinal))
    throw new InvalidOperationException("Melsavio returned the wrong flight-abandonment receipt.");
// A flight without a valid generation has no journal key to clear, so the clear step is skipped
// while the abandonment still counts as success.
if (IsTelemetryGeneration(flight.AuthorityTelemetryGeneration))
    await ClearTelemetryJournalAsync(
        flight.UserId,
        flight.AuthorityFlightAttemptId,
        flight.AuthorityTelemetryGeneration,
        ct);
return true;
        }

/// <summary>
/// Silently does nothing on a blank id or an invalid generation; otherwise the identity is trimmed
/// before the journal is cleared.
/// </summary>
public Task DiscardRejectedFlightStartTelemetryAsync(string userId, string flightAttemptId, string telemetryGeneration, CancellationToken ct = default)
    => string.IsNullOrWhiteSpace(userId)
        || string.IsNullOrWhiteSpace(flightAttemptId)
        || !IsTelemetryGeneration(telemetryGeneration)
        ? Task.CompletedTask
        : ClearTelemetryJournalAsync(
            userId.Trim(),
            flightAttemptId.Trim(),
            telemetryGeneration.Trim(),
            ct);

/// <summary>
/// Null arguments become empty strings, so every invalid identity ends in the same
/// ArgumentException.
/// </summary>
public async Task QuarantineExpiredFlightTelemetryAsync(
    string userId,
    string flightAttemptId,
    string telemetryGeneration,
    CancellationToken ct = default)
{
    var uid = userId?.Trim() ?? string.Empty;
    var attemptId = flightAttemptId?.Trim() ?? string.Empty;
    var generation = telemetryGeneration?.Trim() ?? string.Empty;
    if (uid.Length == 0 || !IsSafeEntityId(attemptId) ||
        !IsTelemetryGeneration(generation))
        throw new ArgumentException("An exact expired flight telemetry identity is required.");

    // Tombstone write, journal removal and pruning run as one gated sequence.
    await _telemetryWorkGate.WaitAsync(ct).ConfigureAwait(false);
    try
    {
        // Only after this non-secret tombstone is durable may the raw
        // telemetry journal be purged.
        var key = PersistExpiredTelemetryTombstoneUnderWorkGate(
            uid, attemptId, generation);
        RemoveTelemetryJournalUnderWorkGate(
            uid,
            attemptId,
            generation,
            removeQuarantine: false,
            "The expired-flight telemetry journal could not be retired durably.");
        // Passes the newly written tombstone's key to the pruning step.
        PruneExpiredTelemetryQuarantineUnderWorkGate(key);
    }
    finally { _telemetryWorkGate.Release(); }
}

/// <summary>
/// Indexer assignment replaces any existing tombstone with the same key. The save outcome is read
/// from LastSaveFailed after the write, and a failure throws before the caller can purge the
/// journal.
/// </summary>
string PersistExpiredTelemetryTombstoneUnderWorkGate(
    string userId,
    string flightAttemptId,
    string telemetryGeneration)
{
    var key = TelemetryKey(userId, flightAttemptId, telemetryGeneration);
    _telemetryQuarantineStore[key] = new FlightTelemetryQuarantine
    {
        Key = key,
        UserId = userId,
        FlightId = flightAttemptId,
        TelemetryGeneration = telemetryGeneration,
        ReasonCode = "active_flight_expired",
        Detail = "Server confirmed this active attempt expired; a fresh attempt is required.",
        QuarantinedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
    };
    if (_telemetryQuarantineStore.LastSaveFailed)
        throw new IOException("The expired-flight telemetry tombstone could not be saved durably.");
    return key;
}

/// <summary>
/// Returns the rejection rather than throwing it, so the caller decides when to raise it. The
/// exception is built first so that its Message becomes the stored Detail, and
/// TryGetFreshStartGroundRejectionUnderWorkGate can later rebuild the same text. This method
/// touches the shared store without taking _telemetryWorkGate itself.
/// </summary>
FlightStartRequiresDepartureGroundException RetireFreshStartGroundRejectedTelemetryUnderWorkGate(
    string userId, string flightAttemptId, string telemetryGeneration, string message, Exception? innerException = null)
{
    var rejection = new FlightStartRequiresDepartureGroundException(
        userId, flightAttemptId, telemetryGeneration, message, innerException);
    var key = TelemetryKey(userId, flightAttemptId, telemetryGeneration);
    _telemetryQuarantineStore[key] = new FlightTelemetryQuarantine
    {
        Key = key,
        UserId = userId,
        FlightId = flightAttemptId,
        TelemetryGeneration = telemetryGeneration,
        ReasonCode = FlightStartRequiresDepartureGroundCode,
        Detail = rejection.Message,
        QuarantinedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
    };
    // When the tombstone cannot be saved, the journal is left in place and the rejection travels
    // as the inner exception.
    if (_telemetryQuarantineStore.LastSaveFailed)
    {
        throw new IOException("The rejected fresh-flight telemetry tombstone could not be saved durably.", rejection);
    }
    RemoveTelemetryJournalUnderWorkGate(
        userId, flightAttemptId, telemetryGeneration, removeQuarantine: false,
        "The rejected fresh-flight telemetry journal could not be retired durably.");
    // Pruning is limited to tombstones with the ground-rejection reason code, and the current key
    // is passed along.
    PruneTelemetryQuarantineUnderWorkGate(
        FlightStartRequiresDepartureGroundCode, key,
        "Rejected fresh-flight telemetry tombstones could not be pruned durably.");
    return rejection;
}

/// <summary>
/// Only tombstones with the ground-rejection reason count; expiry tombstones or other reasons
/// return false with a null rejection. The rebuilt exception carries no inner exception.
/// </summary>
bool TryGetFreshStartGroundRejectionUnderWorkGate(
    string key, out FlightStartRequiresDepartureGroundException? rejection)
{
    rejection = null;
    if (!_telemetryQuarantineStore.TryGetValue(key, out var quarantine) || quarantine is null ||
        !string.Equals(quarantine.ReasonCode, FlightStartRequiresDepartureGroundCode, StringComparison.Ordinal))
        return false;
    rejection = new FlightStartRequiresDepartureGroundException(
        quarantine.UserId, quarantine.FlightId, quarantine.TelemetryGeneration, quarantine.Detail);
    return true;
}

/// <summary>
/// Exceptions from subscribers are caught and written to standard error so a failing handler cannot
/// break the caller. A throwing handler in a multicast event still stops the handlers after it.
/// </summary>
void NotifyFreshFlightStartRejected(FlightStartRequiresDepartureGroundException rejection)
{
    try
    {
        FreshFlightStartRejected?.Invoke(
            this, new FlightStartGroundRejectedEventArgs(
                rejection.UserId, rejection.FlightAttemptId,
                rejection.TelemetryGeneration, rejection.Message));
    }
    catch (Exception exception)
    {
        Console.Error.WriteLine($"[Melsavio] fresh-flight rejection notification failed: {exception.Message}");
    }
}
    }
}
