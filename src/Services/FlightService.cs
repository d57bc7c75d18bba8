/*
 * Recovers from a server-side active-flight receipt that has expired, and rebuilds a local active
 * flight from the career authority when one must be hydrated.
 * ReconcileAndPrepareExpiredActiveFlightAsync re-reads the authority pointer and either defers,
 * forces authoritative recovery, or registers a reset with _pendingFlightResets. That reset later
 * runs PrepareExpiredActiveFlightForFreshStartAsync under the roster mutation gate.
 * HydrateAuthoritativeActiveFlightAsync first tries a full roster projection; if that fails it
 * uses RecoverDirectActiveAfterRosterProjectionFailureAsync, which re-reads the pointer and builds
 * a settlement-pending, recovery-only or recovered Flight. The methods share the _flights and
 * _schedules stores and three short-lived global active-read caches: validated, deferred and
 * no-active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio;

public partial class FlightService : IFlightService
{
    private async Task<Flight?> ReconcileAndPrepareExpiredActiveFlightAsync(
        string userId,
        ExpiredActiveReceipt expired)
    {
        // Reconciliation runs before the authority read, so the local flight and journal state
        // that HasExactSealedCompletion inspects below reflects any award settled here.
        await ReconcilePendingAwardsAsync(userId);

        // The 12-second limit bounds the pointer read; a cancellation surfaces as an exception and
        // takes the catch path below.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        CareerAuthorityActiveFlightReadResult? read;
        try
        {
            // Any failure, including the timeout, is treated as "unknown": the deferred cache is
            // set and null returned, so no reset is staged from a read that never completed.
            read = await _careerAuthority.ReadActiveFlightAsync(userId, cts.Token);
        }
        catch
        {
            CacheDeferredGlobalActiveRead(userId);
            return null;
        }

        // A null result carries no decision either, so it is handled exactly like a thrown read.
        if (read is null)
        {
            CacheDeferredGlobalActiveRead(userId);
            return null;
        }

        // No server pointer at all: the reset is registered only when the attempt is not already
        // sealed, but the no-active cache is recorded in both cases.
        if (!read.Found)
        {
            if (!HasExactSealedCompletion(userId, expired))
            {
                await _pendingFlightResets.Register(
                    expired.RosterFlightId,
                    () => PrepareExpiredActiveFlightForFreshStartAsync(userId, expired));
            }

            // An expired attempt that is already sealed/awarded is intentionally
            // quarantined as non-resumable even though its sealed award may still be
            // inspected or reconciled later.  Do not turn a failed no-active read into
            // a fresh-start policy reset in that case; preserve the sealed record and
            // leave no reusable active pointer behind it.
            _noActiveReadUserId = userId;
            // The no-active answer stays cached for GlobalActiveReadCacheLifetime, and the
            // positive and deferred caches are cleared so they cannot contradict it during that
            // window.
            _nextGlobalActiveReadUtc = DateTime.UtcNow.Add(GlobalActiveReadCacheLifetime);
            ClearPositiveGlobalActiveReadCache();
            ClearDeferredGlobalActiveReadCache();
            return null;
        }

        // Found is true here, so Flight is treated as present. A pointer that is no longer
        // expired, or that names another attempt, makes this expiry receipt stale, so
        // authoritative recovery is forced with no local fallback.
        var active = read.Flight;
        if (!CareerAuthorityService.IsExpiredActiveFlight(active!)
            || !string.Equals(active!.FlightAttemptId, expired.FlightAttemptId, StringComparison.Ordinal))
        {
            return await RecoverAuthoritativeActiveFlightAsync(userId, force: true, localFallback: null);
        }

        if (HasExactSealedCompletion(userId, expired))
        {
            // The caller still receives exact expiry, so nobody can resume the old
            // aircraft.  A pending-settlement or sealed record remains non-resumable.
            CacheDeferredGlobalActiveRead(userId);
            return null;
        }

        // The server still shows this same attempt as expired and nothing sealed it, so the
        // handling matches the not-found branch: register the keyed reset and cache a no-active
        // answer.
        await _pendingFlightResets.Register(
            expired.RosterFlightId,
            () => PrepareExpiredActiveFlightForFreshStartAsync(userId, expired));
        _noActiveReadUserId = userId;
        _nextGlobalActiveReadUtc = DateTime.UtcNow.Add(GlobalActiveReadCacheLifetime);
        ClearPositiveGlobalActiveReadCache();
        ClearDeferredGlobalActiveReadCache();
        return null;
    }

    /// <summary>
    /// Returns true when either of two checks finds a sealed completion. The first is a local row
    /// matching user, roster flight id and attempt id that is completed, awarded and still waiting
    /// on credit or settlement. The second is any sealed journal with an award for the same user
    /// and flight.
    /// </summary>
    private static bool HasExactSealedCompletion(string userId, ExpiredActiveReceipt expired)
    {
        var local = _flights.Values.FirstOrDefault(item =>
            string.Equals(item.UserId, userId, StringComparison.Ordinal)
            && string.Equals(item.Id, expired.RosterFlightId, StringComparison.Ordinal)
            && string.Equals(item.AuthorityFlightAttemptId, expired.FlightAttemptId, StringComparison.Ordinal));
        // Without a matching local row the result is false at once, and the completion journals
        // are never consulted.
        if (local is null)
            return false;
        if (local.IsCompleted
            && local.IsAwarded
            && (local.RewardCreditPending
                || local.CareerSettlementPending
                || CareerAuthorityService.IsPendingSettlement(local)))
        {
            return true;
        }

        // The journal check compares the flight id case-insensitively and does not look at the
        // attempt id, so a sealed award for any attempt of this roster flight counts.
        return _completionJournals.Values.Any(journal =>
            journal.IsSealed
            && journal.Award is not null
            && string.Equals(journal.UserId, userId, StringComparison.Ordinal)
            && string.Equals(journal.FlightId, expired.RosterFlightId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The roster gate is taken through EnterFlightMutationAsync and released in finally, so a
    /// throw from quarantine or a failed save still frees the lock. True means staging ran; false
    /// means a guard declined it.
    /// </summary>
    private async Task<bool> PrepareExpiredActiveFlightForFreshStartAsync(
        string userId,
        ExpiredActiveReceipt expired)
    {
        await EnterFlightMutationAsync(expired.RosterFlightId);
        try
        {
            return await PrepareExpiredActiveFlightUnderRosterGateAsync(userId, expired);
        }
        finally
        {
            _rosterMutationLock.Release();
        }
    }

    /// <summary>
    /// Three guards can return false before anything changes: a sealed completion, a replaced
    /// flight-store row, or a replaced schedule row. Only after them does the telemetry quarantine
    /// run, followed by the local rewrites.
    /// </summary>
    private async Task<bool> PrepareExpiredActiveFlightUnderRosterGateAsync(
        string userId,
        ExpiredActiveReceipt expired)
    {
        if (HasExactSealedCompletion(userId, expired))
        {
            // A concurrent settlement or scheduled sync sealed this same attempt while
            // this stale local pointer was waiting for the roster gate.  Deleting it
            // now would orphan 100% progress and the authoritative award grant.  Let
            // reconciliation prove the one final roster/sync awarding edge instead.
            return false;
        }
        // Same user and attempt id but failing MatchesExpiredLocalAttempt means the row carries a
        // different telemetry generation and is not an unstarted scheduled row.
        if (_flights.TryGetValue(expired.RosterFlightId, out var existingFlight)
            && string.Equals(existingFlight.UserId, userId, StringComparison.Ordinal)
            && string.Equals(
                existingFlight.AuthorityFlightAttemptId,
                expired.FlightAttemptId,
                StringComparison.Ordinal)
            && !MatchesExpiredLocalAttempt(existingFlight, userId, expired))
        {
            // The interactive foreground has already replaced this old attempt before
            // this quarantine ran.  Never demote its different generation/owner to a
            // recovery row under the same exact ID.
            return false;
        }
        // Defense in depth for overlapping wake and foreground drains.  A stale
        // authority response can never replace a newer acceptance under this roster's
        // mutation lock, even if it reached this point.
        if (_schedules.Values
            .Where(schedule =>
                string.Equals(schedule.UserId, userId, StringComparison.Ordinal)
                && string.Equals(schedule.Id, expired.RosterId, StringComparison.Ordinal))
            .SelectMany(schedule => schedule.Flights)
            .Any(item =>
                string.Equals(item.Id, expired.RosterFlightId, StringComparison.Ordinal)
                && string.Equals(
                    item.AuthorityFlightAttemptId,
                    expired.FlightAttemptId,
                    StringComparison.Ordinal)
                && !MatchesExpiredLocalAttempt(item, userId, expired)))
        {
            // This applies the flight-store check to the copies held inside the expired roster's
            // schedules. A mismatched generation there blocks staging in the same way.
            return false;
        }

        // A separate 12-second token is used here. Nothing catches a failure or cancellation of
        // the quarantine call, so it propagates before _flights or _schedules are touched.
        using var cleanupCts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        // Conclude and fence SimConnect before the UI begins a new generation.
        // A server-side tombstone alone still leaves several seconds in which this
        // process could accept and submit telemetry for the old accepted generation.
        // On strict authority failure the live local row is deliberately preserved for repair.
        await _careerAuthority.QuarantineExpiredFlightTelemetryAsync(
            userId,
            expired.FlightAttemptId,
            expired.TelemetryGeneration,
            cleanupCts.Token);

        // Only an unfinished, unawarded row of the exact attempt is retired; completed or awarded
        // rows are left as they are.
        if (_flights.TryGetValue(expired.RosterFlightId, out var expiredFlight)
            && MatchesExpiredLocalAttempt(expiredFlight, userId, expired)
            && !expiredFlight.IsCompleted
            && !expiredFlight.IsAwarded)
        {
            RetireStaleLocalActiveCopy(expiredFlight);
            PersistFlight(expiredFlight);
        }

        // ToList snapshots the matching entries because the loop body writes back into _schedules.
        foreach (var scheduleEntry in _schedules.Where(item =>
                     string.Equals(item.Value.UserId, userId, StringComparison.Ordinal)
                     && string.Equals(item.Value.Id, expired.RosterId, StringComparison.Ordinal)).ToList())
        {
            var schedule = scheduleEntry.Value;
            var index = schedule.Flights.FindIndex(item =>
                string.Equals(item.Id, expired.RosterFlightId, StringComparison.Ordinal)
                && string.Equals(
                    item.AuthorityFlightAttemptId,
                    expired.FlightAttemptId,
                    StringComparison.Ordinal));
            // A schedule with no row for this attempt, or whose row already finished or was
            // awarded, is left unchanged.
            if (index < 0 || schedule.Flights[index].IsCompleted || schedule.Flights[index].IsAwarded)
                continue;
            // Preserve the existing row's actual aircraft, airport and reservation.
            if (_flights.TryGetValue(expired.RosterFlightId, out var localFlight))
                schedule.Flights[index] = localFlight;
            else
                RetireStaleLocalActiveCopy(schedule.Flights[index]);
            // Clearing the active pointer and naming the same roster flight as the next one is
            // what lets the user start that flight again.
            schedule.ActiveFlightId = null;
            schedule.AuthorityNextRosterFlightId = expired.RosterFlightId;
            // Each write is checked for a failed save. A throw here leaves any schedules processed
            // earlier in this loop already written.
            _schedules[scheduleEntry.Key] = schedule;
            if (_schedules.LastSaveFailed)
                throw new IOException("The expired flight could not be staged for a fresh start locally.");
        }

        // True is also returned when no local row or schedule matched; the telemetry quarantine
        // has still succeeded by this point.
        return true;
    }

    /// <summary>
    /// Requires exact user, flight id and attempt id, plus either the receipt's telemetry
    /// generation or a row that never started (unconfirmed, Scheduled, blank generation). For
    /// example, a Scheduled, unconfirmed row with an empty generation matches a receipt for "g2",
    /// but a row holding "g1" does not.
    /// </summary>
    private static bool MatchesExpiredLocalAttempt(Flight flight, string userId, ExpiredActiveReceipt expired) =>
        string.Equals(flight.UserId, userId, StringComparison.Ordinal)
        && string.Equals(flight.Id, expired.RosterFlightId, StringComparison.Ordinal)
        && string.Equals(flight.AuthorityFlightAttemptId, expired.FlightAttemptId, StringComparison.Ordinal)
        && (string.Equals(
                flight.AuthorityTelemetryGeneration,
                expired.TelemetryGeneration,
                StringComparison.Ordinal)
            || (!flight.AuthorityStartConfirmed
                && flight.Status == FlightStatus.Scheduled
                && string.IsNullOrWhiteSpace(flight.AuthorityTelemetryGeneration)));

    /// <summary>
    /// The attempt id is trimmed and a null becomes an empty string; the entry expires after
    /// GlobalActiveReadCacheLifetime.
    /// </summary>
    private void CacheValidatedGlobalActiveRead(string userId, string? attemptId)
    {
        _validatedActiveReadUserId = userId;
        _validatedActiveAttemptId = attemptId?.Trim() ?? string.Empty;
        _nextValidatedActiveReadUtc = DateTime.UtcNow.Add(GlobalActiveReadCacheLifetime);
    }

    /// <summary>
    /// Resetting the expiry to default (DateTime.MinValue) leaves it earlier than any real time.
    /// </summary>
    private void ClearPositiveGlobalActiveReadCache()
    {
        _validatedActiveReadUserId = string.Empty;
        _validatedActiveAttemptId = string.Empty;
        _nextValidatedActiveReadUtc = default;
    }

    /// <summary>
    /// Records that the read for this user could not be decided, with the same lifetime as the
    /// other caches.
    /// </summary>
    private void CacheDeferredGlobalActiveRead(string userId)
    {
        _deferredActiveReadUserId = userId;
        _nextDeferredActiveReadUtc = DateTime.UtcNow.Add(GlobalActiveReadCacheLifetime);
    }

    private void ClearDeferredGlobalActiveReadCache()
    {
        _deferredActiveReadUserId = string.Empty;
        _nextDeferredActiveReadUtc = default;
    }

    /// <summary>
    /// Requires a recoverable pointer. When the roster read succeeds and is found, the roster is
    /// validated, projected, persisted and applied to the user. Any failure in that stage switches
    /// to direct recovery, and a missing or unreadable roster goes straight to
    /// CreateRecoveredActiveFlight.
    /// </summary>
    private async Task<Flight?> HydrateAuthoritativeActiveFlightAsync(
        string userId,
        CareerAuthorityActiveFlight active,
        Flight? existingLocal,
        CancellationToken ct)
    {
        // The pointer itself does not carry the immutable roster snapshot. Hydrate
        // the exact snapshot named by the pointer; if that optional view later
        // fails, a second independently-valid pointer can still bootstrap the
        // committed flight directly without relaxing either decoder.
        if (!active.Recoverable)
            throw new InvalidOperationException("A cancel-only active pointer cannot be hydrated for flight.");

        // A failed roster read, including cancellation through ct, is only logged and leaves
        // rosterRead null, which selects the direct path at the end of the method.
        CareerAuthorityRosterReadResult? rosterRead = null;
        try
        {
            rosterRead = await _careerAuthority.ReadRosterAsync(
                userId,
                active.RosterContextKey,
                ct);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(
                $"[Melsavio] full active roster hydration deferred: {exception.Message}");
        }

        if (rosterRead?.Found == true && rosterRead.Roster is not null)
        {
            try
            {
                var roster = rosterRead.Roster;
                // All five identities must agree after trimming: context key case-insensitively,
                // the rest ordinally. A missing ActiveDispatch also fails, and the throw lands in
                // the catch below rather than reaching the caller.
                if (!string.Equals(
                        roster.ContextKey?.Trim(),
                        active.RosterContextKey.Trim(),
                        StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(
                        roster.RosterId?.Trim(),
                        active.RosterId.Trim(),
                        StringComparison.Ordinal)
                    || !string.Equals(
                        roster.ActiveFlightId?.Trim(),
                        active.RosterFlightId.Trim(),
                        StringComparison.Ordinal)
                    || roster.ActiveDispatch is null
                    || !string.Equals(
                        roster.ActiveDispatch.FlightAttemptId?.Trim(),
                        active.FlightAttemptId.Trim(),
                        StringComparison.Ordinal)
                    || !string.Equals(
                        roster.ActiveDispatch.RosterFlightId?.Trim(),
                        active.RosterFlightId.Trim(),
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Melsavio returned two different active-flight receipts for this account.");
                }

                // Either the roster id or the authority context key is enough to find the locally
                // cached schedule the projection should merge into.
                var existingSchedule = _schedules.Values.FirstOrDefault(schedule =>
                    schedule.UserId == userId
                    && (string.Equals(schedule.Id, roster.RosterId, StringComparison.Ordinal)
                        || string.Equals(
                            schedule.AuthorityContextKey,
                            roster.ContextKey,
                            StringComparison.OrdinalIgnoreCase)));
                var flyingKey = FlyingKeyFromAuthorityContext(active.RosterContextKey);
                // Grouping before ToDictionary keeps the first row per id, because ids differing
                // only in case would otherwise make ToDictionary throw on a duplicate key.
                var existingFlights = _flights.Values
                    .Where(flight => string.Equals(flight.UserId, userId, StringComparison.Ordinal))
                    .GroupBy(flight => flight.Id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
                var projection = RosterCacheProjection.Project(
                    userId,
                    flyingKey,
                    roster,
                    existingSchedule,
                    existingFlights);
                // The pointer's flight must exist in the projection and pass
                // RecoveredFlightMatchesLookup, or the whole projection is abandoned.
                var recovered = projection.Flights.FirstOrDefault(flight =>
                    string.Equals(flight.Id, active.RosterFlightId, StringComparison.Ordinal));
                if (recovered is null || !RecoveredFlightMatchesLookup(recovered, active))
                {
                    throw new InvalidOperationException(
                        "Melsavio returned an active flight that does not match its committed roster.");
                }

                // Every projected flight is written, not only the recovered one. Flights are saved
                // before the schedule, and a save failure throws into the catch below.
                _flights.SetRange(projection.Flights.Select(
                    flight => new KeyValuePair<string, Flight>(flight.Id, flight)));
                if (_flights.LastSaveFailed)
                    throw new IOException("The recovered active flight could not be saved locally.");
                _schedules[projection.Id] = projection;
                if (_schedules.LastSaveFailed)
                    throw new IOException("The recovered server roster could not be saved locally.");

                // Authority state is applied only when the roster read carried it and the user
                // record exists.
                if (rosterRead.Authority is not null)
                {
                    var user = await _userService.GetUserAsync(userId);
                    if (user is not null)
                    {
                        rosterRead.Authority.ApplyTo(user);
                        await _userService.UpdateUserAsync(user);
                    }
                }

                return recovered;
            }
            catch (Exception exception)
            {
                // Any failure in validation, projection, saving or the user update falls back to
                // direct recovery; the exception is not rethrown.
                Console.Error.WriteLine(
                    $"[Melsavio] active roster projection bypassed: {exception.Message}");
                return await RecoverDirectActiveAfterRosterProjectionFailureAsync(
                    userId,
                    active,
                    existingLocal);
            }
        }

        // Reached when the roster was not found or could not be read; the pointer alone is used to
        // build and persist the flight.
        var directRecovered = CreateRecoveredActiveFlight(userId, active, existingLocal);
        PersistRecoveredActiveFlight(userId, active, directRecovered);
        return directRecovered;
    }

    /// <summary>
    /// The receipt validated earlier is kept unless a fresh read replaces it. That fresh receipt
    /// then selects one of four outcomes: a settlement-pending row, an expiry exception, a
    /// recovery-only row, or a recovered active flight.
    /// </summary>
    private async Task<Flight> RecoverDirectActiveAfterRosterProjectionFailureAsync(
        string userId,
        CareerAuthorityActiveFlight initiallyValidated,
        Flight? existingLocal)
    {
        // Never submit the receipt we just read by blind value: re-read the single
        // account receipt and stage that exact current value. If the optional
        // broad roster projection failed after the first read, remain in the
        // server's private recovery lane rather than persisting no record at all.
        var current = initiallyValidated;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var freshRead = await _careerAuthority.ReadActiveFlightAsync(userId, cts.Token);
            if (freshRead is not null)
            {
                // A receipt that fails validation is not adopted: the exception is caught by the
                // general handler below, which keeps the earlier receipt.
                CareerAuthorityService.ValidateActiveFlightReadResult(freshRead);
                if (!freshRead.Found)
                    throw new ActiveFlightClearedDuringHydrationException();

                current = freshRead.Flight!;
            }
        }
        catch (ActiveFlightClearedDuringHydrationException)
        {
            // Rethrown so the cleared-pointer signal is not swallowed by the general catch that
            // follows.
            throw;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(
                "[Melsavio] active-flight race recheck deferred; retaining validated receipt: "
                + exception.Message);
        }

        // The local row is found by attempt id alone, whatever its roster flight id. After
        // persisting and detaching it, the caller still receives the cleared exception rather than
        // a flight.
        if (CareerAuthorityService.IsPendingSettlement(current))
        {
            // Hydration is an observer, not a second writer.  A sealed settlement
            // cannot be reopened from a stale no-active reply and cannot be stranded
            // by failure of the broader roster snapshot.  Leave the immutable server
            // receipt for its settlement/reconciliation owner and recover the sealed
            // local result.
            var localSettlement = _flights.Values.FirstOrDefault(item =>
                string.Equals(item.UserId, userId, StringComparison.Ordinal)
                && string.Equals(
                    item.AuthorityFlightAttemptId,
                    current.FlightAttemptId,
                    StringComparison.Ordinal));
            var settlementPending = CreateSettlementPendingFlight(
                userId,
                current,
                localSettlement);
            PersistFlight(settlementPending);
            DetachCompletedFlightFromSchedule(settlementPending);
            throw new ActiveFlightClearedDuringHydrationException();
        }

        // The exception carries the current receipt, so the caller can stage the expired attempt
        // for a fresh start.
        if (CareerAuthorityService.IsExpiredActiveFlight(current))
        {
            // Do not fall through to direct authority recovery.
            throw new ExpiredActiveFlightDuringHydrationException(current);
        }

        // A non-recoverable pointer yields a recovery-only row; an earlier recovery-only row for
        // the attempt is passed along, and CreateRecoveryOnlyActiveFlight reuses it only if its id
        // matches.
        if (!current.Recoverable)
        {
            var recoveryOnlyLocal = _flights.Values.FirstOrDefault(item =>
                string.Equals(item.UserId, userId, StringComparison.Ordinal)
                && item.AuthorityRecoveryOnly
                && string.Equals(
                    item.AuthorityFlightAttemptId,
                    current.FlightAttemptId,
                    StringComparison.Ordinal));
            var recoveryOnly = CreateRecoveryOnlyActiveFlight(
                userId,
                current,
                recoveryOnlyLocal);
            PersistFlight(recoveryOnly);
            return recoveryOnly;
        }

        // The row stored under the current receipt's flight id is preferred, because a fresh read
        // may name a different flight than the one behind existingLocal.
        _flights.TryGetValue(current.RosterFlightId, out var localFlight);
        var recovered = CreateRecoveredActiveFlight(
            userId,
            current,
            localFlight ?? existingLocal);
        PersistRecoveredActiveFlight(userId, current, recovered);
        return recovered;
    }

    /// <summary>
    /// Accepts only a pending-settlement receipt with a valid attempt id. Descriptive fields of an
    /// existing row are filled only where blank or default, while every authority field is
    /// overwritten. The row is marked completed and awarded, with credit pending and repair
    /// required.
    /// </summary>
    internal static Flight CreateSettlementPendingFlight(
        string userId,
        CareerAuthorityActiveFlight active,
        Flight? existing = null)
    {
        if (!CareerAuthorityService.IsPendingSettlement(active)
            || !CareerAuthorityService.IsSafeEntityId(active.FlightAttemptId))
            throw new InvalidOperationException("The active receipt is not a sealed settlement.");

        var attemptId = active.FlightAttemptId.Trim();
        // A blank roster flight id falls back to "settlement-pending-" plus the first 32 lowercase
        // hex digits of the SHA-256 of the trimmed attempt id, which is stable for the same
        // attempt.
        var fallbackId = string.IsNullOrWhiteSpace(active.RosterFlightId)
            ? "settlement-pending-"
                + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(attemptId)))[..32].ToLowerInvariant()
            : active.RosterFlightId.Trim();
        // Minutes are clamped to 5 through 2880, and a non-finite value becomes 5; for example, 0
        // gives 5 and 3000 gives 2880.
        var duration = double.IsFinite(active.ScheduledDurationMinutes)
            ? Math.Clamp(active.ScheduledDurationMinutes, 5, 2880)
            : 5;
        var started = active.StartedAtUtc?.ToUniversalTime() ?? DateTime.UtcNow;
        var flight = existing ?? new Flight { Id = fallbackId };
        // An existing row with a blank id takes the fallback id; a non-blank id is kept even if it
        // differs.
        flight.Id = string.IsNullOrWhiteSpace(flight.Id) ? fallbackId : flight.Id;
        flight.UserId = userId;
        if (string.IsNullOrWhiteSpace(flight.FlightNumber))
            flight.FlightNumber = active.FlightNumber?.Trim() ?? "Flight pending repair";
        if (string.IsNullOrWhiteSpace(flight.DepartureAirport))
            flight.DepartureAirport = active.DepartureAirport?.Trim().ToUpperInvariant() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(flight.ArrivalAirport))
            flight.ArrivalAirport = active.ArrivalAirport?.Trim().ToUpperInvariant() ?? string.Empty;
        if (flight.ScheduledDeparture == default)
            flight.ScheduledDeparture = started;
        if (flight.ScheduledDuration <= TimeSpan.Zero)
            flight.ScheduledDuration = TimeSpan.FromMinutes(duration);
        // Arrival is rebuilt only when it is not after departure, so a valid stored arrival
        // survives.
        if (flight.ScheduledArrival <= flight.ScheduledDeparture)
            flight.ScheduledArrival = flight.ScheduledDeparture.Add(flight.ScheduledDuration);
        // ??= keeps any actual times already recorded and fills only missing ones.
        flight.ActualDeparture ??= started;
        flight.ActualArrival ??= DateTime.UtcNow;
        flight.AuthorityFlightAttemptId = attemptId;
        flight.AuthoritySettlementRequestId = active.SettlementRequestId.Trim();
        flight.AuthorityTelemetryGeneration = active.TelemetryGeneration.Trim();
        flight.AuthorityUpgradeRequired = active.UpgradeRequired;
        flight.AuthoritySettlementState = "pending_repair";
        // Re-read authority remains no more confident than its own receipt.
        flight.AuthoritySettlementEvidenceAccepted = false;
        // The start confirmation, recovery-only flag and lifecycle ownership are cleared, so the
        // row is not treated as a live or owned attempt.
        flight.AuthoritySettlementRepairRequired = true;
        flight.AuthoritySettlementRetryable = active.Retryable;
        flight.AuthoritySettlementRepairAction = active.RepairAction?.Trim() ?? string.Empty;
        flight.AuthoritySettlementReasonCode = active.SettlementPendingReason?.Trim() ?? string.Empty;
        flight.AuthorityStartConfirmed = false;
        flight.AuthorityRecoveryOnly = false;
        flight.LifecycleOwnerToken = string.Empty;
        flight.LifecycleRevision = 0;
        flight.Status = FlightStatus.Completed;
        flight.IsAwarded = true;
        flight.RewardCreditPending = true;
        return flight;
    }

    /// <summary>
    /// Validates the receipt by wrapping it in a found read result, then rejects recoverable and
    /// expired receipts. The id is "active-recovery-" plus a 32-hex-digit SHA-256 prefix of the
    /// attempt id. An existing row is reused only when it is recovery-only and matches that id,
    /// user and attempt.
    /// </summary>
    internal static Flight CreateRecoveryOnlyActiveFlight(
        string userId,
        CareerAuthorityActiveFlight active,
        Flight? existing = null)
    {
        CareerAuthorityService.ValidateActiveFlightReadResult(new CareerAuthorityActiveFlightReadResult
        {
            Found = true,
            Flight = active
        });
        if (active.Recoverable)
            throw new InvalidOperationException("A complete active receipt cannot use cancel-only recovery.");
        if (CareerAuthorityService.IsExpiredActiveFlight(active))
            throw new InvalidOperationException("An expired active receipt must be staged for a fresh start, not cancel-only recovery.");
        var attemptId = active.FlightAttemptId.Trim();
        var id = "active-recovery-"
            + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(attemptId)))[..32].ToLowerInvariant();
        var flight = existing?.AuthorityRecoveryOnly == true
            && string.Equals(existing.Id, id, StringComparison.Ordinal)
            && string.Equals(existing.UserId, userId, StringComparison.Ordinal)
            && string.Equals(existing.AuthorityFlightAttemptId, attemptId, StringComparison.Ordinal)
            ? existing
            : new Flight { Id = id };
        var started = active.StartedAtUtc?.ToUniversalTime() ?? DateTime.UtcNow;
        // A positive, finite duration is capped at 2880 minutes; any other value gives 0. Unlike
        // the settlement builder there is no 5-minute floor, so arrival can equal departure.
        var duration = double.IsFinite(active.ScheduledDurationMinutes)
            && active.ScheduledDurationMinutes > 0
            ? Math.Min(active.ScheduledDurationMinutes, 2880)
            : 0;

        flight.Id = id;
        flight.UserId = userId;
        // Unlike the settlement builder, every descriptive field is overwritten from the receipt,
        // even on a reused row.
        flight.RosterResetVersion = active.RosterResetVersion;
        flight.FlightNumber = string.IsNullOrWhiteSpace(active.FlightNumber)
            ? "Stale server flight"
            : active.FlightNumber.Trim();
        flight.DepartureAirport = active.DepartureAirport?.Trim().ToUpperInvariant() ?? string.Empty;
        flight.ArrivalAirport = active.ArrivalAirport?.Trim().ToUpperInvariant() ?? string.Empty;
        active.ApplyDispatchSnapshot(flight);
        flight.Distance = Math.Max(0, active.DistanceNm);
        flight.ScheduledDuration = TimeSpan.FromMinutes(duration);
        flight.ScheduledDeparture = started;
        flight.ScheduledArrival = started.AddMinutes(duration);
        flight.ActualDeparture = started;
        flight.ActualArrival = null;
        flight.AirlineId = active.AirlineId?.Trim().ToUpperInvariant();
        flight.AircraftType = active.AircraftType?.Trim() ?? string.Empty;
        flight.AuthorityRosterContextKey = active.RosterContextKey?.Trim() ?? string.Empty;
        flight.AuthorityRosterId = active.RosterId?.Trim() ?? string.Empty;
        flight.AuthorityFlightAttemptId = attemptId;
        // An empty telemetry generation, an unconfirmed start and the recovery-only flag together
        // mark this Active row as one that can be cancelled but not flown.
        flight.AuthorityTelemetryGeneration = string.Empty;
        flight.AuthorityStartConfirmed = false;
        flight.AuthorityRecoveryOnly = true;
        flight.AuthorityActiveReceiptExpired = active.Expired;
        flight.AuthorityUpgradeRequired = false;
        flight.AuthoritySettlementState = active.SettlementState?.Trim() ?? string.Empty;
        flight.AuthoritySettlementRepairRequired = active.RepairRequired;
        flight.AuthoritySettlementRetryable = active.Retryable;
        flight.AuthoritySettlementRepairAction = active.RepairAction?.Trim() ?? string.Empty;
        // The settlement-pending reason wins; the reward-blocked reason is used only when it is
        // blank.
        flight.AuthoritySettlementReasonCode = string.IsNullOrWhiteSpace(active.SettlementPendingReason)
            ? active.RewardBlockedReason?.Trim() ?? string.Empty
            : active.SettlementPendingReason.Trim();
        flight.Status = FlightStatus.Active;
        flight.LifecycleOwnerToken = string.Empty;
        flight.LifecycleRevision = 0;
        return flight;
    }
}
