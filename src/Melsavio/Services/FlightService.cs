/*
 * Merges server-held flight records into a local flight cache, picks which roster leg is a user's
 * active flight, and tracks an owner token and revision on each flight. _flights and _schedules
 * are static stores reached from static and instance members alike; a write through their
 * indexers, SetRange or Remove is followed by a LastSaveFailed check that turns a failed save into
 * an IOException. Public methods that change a flight first call EnterFlightMutationAsync, which
 * leaves the caller holding _rosterMutationLock, and release it in a finally block.
 * SetActiveFlightAsync may ask the server for the active flight and call
 * ReconcileLocalActiveFlightsWithServer before it marks the requested leg InProgress and claims
 * its lifecycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio;

public partial class FlightService : IFlightService
{
    /// <summary>
    /// Returns how many cache entries were written, which counts inserts and accepted overlays but
    /// not skipped records. The work runs synchronously and the result is wrapped with
    /// Task.FromResult. Example: input [A, a, B], where A has a local copy that accepts the overlay
    /// and B has none, gives distinct [A, B] and a result of 2.
    /// </summary>
    public Task<int> MergeMissingFlightsAsync(IReadOnlyList<Flight>
        flights)
    {
        // A null list counts as empty. Null flights and blank ids are dropped, and ids differing
        // only in case collapse to the first one seen.
        var distinctFlights = (flights ?? Array.Empty<Flight>())
            .Where(flight => flight != null
                && !string.IsNullOrWhiteSpace(flight.Id))
            .GroupBy(flight => flight.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        // The key is the local target's id, which can differ from authority.Id when the match was
        // made by attempt id. Keying case-insensitively means a target hit twice is written once.
        var updates = new Dictionary<string, Flight>(StringComparer.OrdinalIgnoreCase);
        foreach (var authority in distinctFlights)
        {
            // Only the existing cache is searched, so a record inserted earlier in this batch is
            // never a target for a later one.
            var target = FindAuthoritativeLogbookOverlayTarget(
                _flights.Values, authority);
            if (target == null)
            {
                // With no local counterpart, the server record itself is stored as a new entry.
                updates[authority.Id] = authority;
            }
            else if (ApplyAuthoritativeLogbookOutcomeOverlay(target, authority))
            {
                // The overlay has already changed target in place. It is queued for saving only
                // when the overlay was accepted.
                updates[target.Id] = target;
            }
        }

        if (updates.Count == 0)
            return Task.FromResult(0);

        // All updates go out in one SetRange call, so one LastSaveFailed check covers the whole
        // batch.
        _flights.SetRange(updates.Select(item => new KeyValuePair<string, Flight>(item.Key, item.Value)));
        if (_flights.LastSaveFailed)
        {
            throw new System.IO.IOException("The server logbook could not be merged into the local cache.");
        }
        return Task.FromResult(updates.Count);
    }

    /// <summary>
    /// Matches by flight id first (case-insensitive). Only when no id matches does it fall back to
    /// the attempt id, compared case-sensitively. A null authority or an empty cache gives null,
    /// and the first match in enumeration order wins.
    /// </summary>
    internal static Flight FindAuthoritativeLogbookOverlayTarget(
        IEnumerable<Flight> localFlights,
        Flight authority)
    {
        if (authority == null)
        {
            return null;
        }

        var candidates = localFlights ?? Array.Empty<Flight>();
        var byFlightId = candidates.FirstOrDefault(candidate =>
            string.Equals(
                candidate.Id,
                authority.Id,
                StringComparison.OrdinalIgnoreCase));
        if (byFlightId != null)
        {
            return byFlightId;
        }

        // The attempt-id fallback runs only when CareerAuthorityService.IsSafeEntityId accepts the
        // attempt id. Otherwise a flight with no id match gets no target.
        if (!CareerAuthorityService.IsSafeEntityId(
            authority.AuthorityFlightAttemptId))
        {
            return null;
        }

        return candidates.FirstOrDefault(candidate =>
            string.Equals(
                candidate.AuthorityFlightAttemptId,
                authority.AuthorityFlightAttemptId,
                StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns false and leaves local untouched unless the server record is completed, awarded, and
    /// has no reward credit pending. It must also be either compensated or carry the exact
    /// verification status "server-verified-telemetry". When accepted, the server's outcome fields
    /// are copied onto local and its settlement repair state is cleared.
    /// </summary>
    internal static bool ApplyAuthoritativeLogbookOutcomeOverlay(
        Flight local,
        Flight authority)
    {
        if (local == null || authority == null
            || !authority.IsCompleted || !authority.IsAwarded
            || authority.RewardCreditPending)
        {
            return false;
        }

        if (!authority.WasRewardCompensated
            && !string.Equals(
                authority.AuthorityVerificationStatus,
                "server-verified-telemetry",
                StringComparison.Ordinal))
        {
            return false;
        }

        local.Status = FlightStatus.Completed;
        // Local keeps a departure time it already has. Arrival prefers the server value and keeps
        // the local one only when the server has none.
        local.ActualDeparture ??= authority.ActualDeparture;
        local.ActualArrival = authority.ActualArrival ?? local.ActualArrival;
        local.AwardedGradePercent = authority.AwardedGradePercent;
        local.FailureTier = authority.FailureTier;
        local.WasDiversion = authority.WasDiversion;
        local.AwardedXP = authority.AwardedXP;
        local.AwardedSalary = authority.AwardedSalary;
        // These flags mark the reward as credited and settled, so local no longer counts as
        // pending.
        local.IsAwarded = true;
        local.RewardCreditPending = false;
        local.CareerSettlementPending = false;
        local.CareerSettlementApplied = true;
        local.AuthorityStartConfirmed = true;
        local.AuthorityFlightAttemptId = authority.AuthorityFlightAttemptId;
        local.AuthorityVerificationStatus = authority.AuthorityVerificationStatus;
        local.AuthorityUpgradeRequired = authority.AuthorityUpgradeRequired;
        local.AuthorityZeroAwardReason = authority.AuthorityZeroAwardReason;
        // A compensated outcome records "compensated" with evidence not accepted. A verified one
        // records "settled_verified" with evidence accepted.
        local.AuthoritySettlementState = authority.WasRewardCompensated
            ? "compensated" : "settled_verified";
        local.AuthoritySettlementEvidenceAccepted =
            !authority.WasRewardCompensated;
        local.AuthoritySettlementRepairRequired = false;
        local.AuthoritySettlementRetryable = false;
        // The repair, reason and failure-stage fields are set to empty strings rather than null.
        local.AuthoritySettlementRepairAction = string.Empty;
        local.AuthoritySettlementReasonCode = string.Empty;
        local.AuthoritySettlementFailureStage = string.Empty;
        local.WasRewardCompensated = authority.WasRewardCompensated;
        local.CompensationAwardedXP = authority.CompensationAwardedXP;
        local.CompensationAwardedSalary = authority.CompensationAwardedSalary;
        local.CompensationReason = authority.CompensationReason;
        // The null-conditional leaves these null when the server record has none.
        local.AuthorityGradeBreakdown = authority.AuthorityGradeBreakdown?.Clone();
        local.AuthorityLandingSummary = authority.AuthorityLandingSummary?.Clone();
        local.ObservedActiveFlightSeconds = authority.ObservedActiveFlightSeconds;
        local.ObservedRouteCoverage = authority.ObservedRouteCoverage;
        local.RewardFactor = authority.RewardFactor;
        local.AircraftMatchTier = authority.AircraftMatchTier;
        local.AircraftMatchSamples = authority.AircraftMatchSamples;
        local.AircraftMatchExactSamples = authority.AircraftMatchExactSamples;
        local.AircraftMatchFamilySamples = authority.AircraftMatchFamilySamples;
        local.AircraftMatchXpBonus = authority.AircraftMatchXpBonus;
        local.AircraftMatchMoneyBonus = authority.AircraftMatchMoneyBonus;
        local.WorldEventId = authority.WorldEventId;
        local.EventRewardMultiplier = authority.EventRewardMultiplier;
        local.EventXpBonus = authority.EventXpBonus;
        local.EventMoneyBonus = authority.EventMoneyBonus;
        return true;
    }

    /// <summary>
    /// Compares UserId with ==, which is ordinal and case-sensitive, so a null userId matches only
    /// flights whose UserId is null.
    /// </summary>
    public Task<List<Flight>> GetCompletedFlightsAsync(string userId)
    {
        return Task.FromResult(_flights.Values.Where(f => f.UserId == userId && f.IsCompleted).ToList());
    }

    /// <summary>
    /// Gives the flight to an owner and returns the revision that identifies that claim. A blank or
    /// null token is replaced with a fresh 32-character GUID. The same owner claiming again with a
    /// positive revision gets its current revision back unchanged. Any other claim raises the
    /// revision. Examples: 0 becomes 1; 5 with a new owner becomes 6; -3 becomes Math.Max(1, -2) =
    /// 1.
    /// </summary>
    internal static long ClaimFlightLifecycle(
        Flight flight,
        string ownerToken)
    {
        var normalizedOwner = ownerToken?.Trim() ?? string.Empty;
        if (normalizedOwner.Length == 0)
        {
            normalizedOwner = Guid.NewGuid().ToString("N");
        }

        // This check makes repeat claims by the current owner idempotent.
        if (string.Equals(
            flight.LifecycleOwnerToken,
            normalizedOwner,
            StringComparison.Ordinal)
            && flight.LifecycleRevision > 0)
        {
            return flight.LifecycleRevision;
        }

        // At long.MaxValue the revision wraps to 1 instead of overflowing into a negative value.
        flight.LifecycleRevision = flight.LifecycleRevision ==
            long.MaxValue
            ? 1L
            : Math.Max(1L, flight.LifecycleRevision + 1L);
        flight.LifecycleOwnerToken = normalizedOwner;
        return flight.LifecycleRevision;
    }

    /// <summary>
    /// True only for a non-null flight whose revision equals a positive expectedRevision and whose
    /// stored token equals the trimmed expected token. The stored token is not trimmed, and a blank
    /// expected token always fails.
    /// </summary>
    internal static bool IsExactFlightLifecycleOwner(
        Flight flight,
        string expectedOwnerToken,
        long expectedRevision)
    {
        return flight != null &&
               expectedRevision > 0
               && !string.IsNullOrWhiteSpace(expectedOwnerToken)
               && flight.LifecycleRevision == expectedRevision
               && string.Equals(
                   flight.LifecycleOwnerToken,
                   expectedOwnerToken.Trim(),
                   StringComparison.Ordinal);
    }

    private Task AwaitPendingFlightResetAsync(string flightId)
    {
        return _pendingFlightResets.WaitAsync(flightId);
    }

    /// <summary>
    /// Loops until it holds _rosterMutationLock while no completion is pending for flightId. A
    /// completion can become pending between the wait and taking the lock; in that case it releases
    /// the lock and waits again. On return the caller owns the lock and must release it. Passing
    /// waitForReset as false skips the pending-reset wait.
    /// </summary>
    private async Task EnterFlightMutationAsync(
        string flightId,
        bool waitForReset = true)
    {
        while (true)
        {
            if (waitForReset)
            {
                await AwaitPendingFlightResetAsync(flightId);
            }
            await _pendingFlightCompletions.WaitAsync(flightId);
            await _rosterMutationLock.WaitAsync();
            if (!_pendingFlightCompletions.IsPending(flightId))
            {
                return;
            }
            _rosterMutationLock.Release();
        }
    }

    /// <summary>
    /// Makes a confirmed-start leg the user's active flight and claims its lifecycle. It throws
    /// InvalidOperationException when the flight is recovery-only or another flight is active. It
    /// also throws when the owning roster cannot be found or the leg is finished or unconfirmed.
    /// </summary>
    public async Task SetActiveFlightAsync(
        string userId,
        string flightId,
        string lifecycleOwnerToken = null)
    {
        // The using declaration keeps the flight-operation scope open until the method returns,
        // including across awaits.
        using var updateProtection =
            Services.FlightUpdateSafety.Shared.EnterFlightOperation();
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(flightId))
        {
            throw new ArgumentException("A user and roster flight are required.");
        }

        // Pending awards are reconciled before the mutation lock is taken.
        await ReconcilePendingAwardsAsync(userId);
        await EnterFlightMutationAsync(flightId);
        try
        {
        var requested = await GetFlightAsync(flightId);
        // requested may be null here. Null passes this check, and later steps work from the
        // schedule's copy of the leg.
        if (requested?.AuthorityRecoveryOnly ?? false)
        {
            throw new InvalidOperationException(
                "A cancel-only recovery record cannot be started.");
        }
        var existingActive = await GetActiveFlightAsync(userId);
        // Another active flight blocks the start unless it carries the same confirmed receipt as
        // requested, which allows a retry of a start that already went through.
        if (existingActive != null
            && !MatchesConfirmedAuthorityReceipt(
                existingActive,
                requested))
        {
            if (existingActive.AuthorityRecoveryOnly)
            {
                throw new InvalidOperationException(
                    "Clear the stale server flight shown on the Inflight Map before starting another flight.");
            }
            // When the request holds a server-confirmed attempt, the server's view of the active
            // flight is fetched. If that view matches the receipt, local copies are brought in
            // line with it and the start continues.
            if (requested?.AuthorityStartConfirmed == true
                && !string.IsNullOrWhiteSpace(
                    requested.AuthorityFlightAttemptId))
            {
                var recovered = await RecoverActiveFlightAsync(userId);
                if (MatchesConfirmedAuthorityReceipt(recovered, requested))
                {
                    ReconcileLocalActiveFlightsWithServer(
                        userId,
                        recovered);
                    existingActive = recovered;
                }
                else if (recovered != null)
                {
                    throw new InvalidOperationException(
                        $"Finish or abort {recovered.FlightNumber} before starting another flight.");
                }
                else
                {
                    throw new InvalidOperationException(
                        "Melsavio confirmed the start but could not verify the active flight. Reopen the flight and try again.");
                }
            }
            else
            {
                throw new InvalidOperationException(
                    $"Finish or abort {existingActive.FlightNumber} before starting another flight.");
            }
        }

        // The exact roster lookup needs both a roster id and a context key. Without either, the
        // current schedule is used.
        var hasCommittedRosterLocator =
            requested != null &&
            !string.IsNullOrWhiteSpace(requested.AuthorityRosterId) &&
            !string.IsNullOrWhiteSpace(
                requested.AuthorityRosterContextKey);
        var schedule = hasCommittedRosterLocator
            ? FindExactOwningSchedule(userId, requested)
            : null;
        // A committed roster that is missing locally triggers a forced roster-cache sync for the
        // flying key derived from the context key. The flight is then reloaded, and the lookup
        // runs once more.
        if (hasCommittedRosterLocator && schedule == null)
        {
            var exactFlyingKey = FlyingKeyFromAuthorityContext(
                requested.AuthorityRosterContextKey);
            var currentUserForRepair = await _userService.GetUserAsync(userId);
            if (currentUserForRepair != null
                && !string.IsNullOrWhiteSpace(exactFlyingKey))
            {
                await TrySynchronizeRosterCacheAsync(
                    currentUserForRepair,
                    exactFlyingKey,
                    force: true);
            }
            // If the reload returns null, the earlier copy is kept for the second lookup.
            requested = await GetFlightAsync(flightId) ?? requested;
            schedule = FindExactOwningSchedule(userId, requested);
        }
        if (!hasCommittedRosterLocator)
        {
            schedule = await GetCurrentScheduleAsync(userId);
        }
        if (schedule == null)
        {
            throw new InvalidOperationException(
                hasCommittedRosterLocator
                    ? "The accepted flight's exact server roster could not be loaded. Reopen the flight and try again."
                    : "No roster is available for this flight.");
        }

        // Both roster paths require the flight to be a leg of the chosen schedule, matched
        // case-insensitively.
        var index = schedule.Flights.FindIndex(f => string.Equals(f.Id, flightId, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            throw new InvalidOperationException("That flight is not part of the active airline roster.");
        }

        var scheduledFlight = schedule.Flights[index];
        // Status checks run on the cached record when one exists, since the schedule's copy can be
        // stale.
        var canonicalFlight = _flights.TryGetValue(flightId, out var canonical)
            ? canonical : scheduledFlight;
        if (canonicalFlight.Status == FlightStatus.Completed || canonicalFlight.Status == FlightStatus.Cancelled)
        {
            throw new InvalidOperationException("A completed or cancelled flight cannot be made active.");
        }

        if (!canonicalFlight.AuthorityStartConfirmed)
        {
            throw new InvalidOperationException(
                "Melsavio must confirm the secure flight start before this leg can become active.");
        }

        // These captured values are what the catch block restores.
        var priorStatus = canonicalFlight.Status;
        var priorPointer = schedule.ActiveFlightId;
        var priorLifecycleToken = canonicalFlight.LifecycleOwnerToken;
        var priorLifecycleRevision = canonicalFlight.LifecycleRevision;
        // The status becomes InProgress whatever it was before.
        canonicalFlight.Status = canonicalFlight.Status == FlightStatus.InProgress ? FlightStatus.InProgress : FlightStatus.InProgress;
        // A null token gets a generated owner. The same owner with a positive revision keeps its
        // current revision.
        ClaimFlightLifecycle(canonicalFlight, lifecycleOwnerToken);
        schedule.Flights[index] = canonicalFlight;
        schedule.ActiveFlightId = flightId;

        try
        {
            // The flight is saved before the schedule. A schedule save failure therefore still
            // reaches the catch, which restores both.
            await UpdateFlightAsync(canonicalFlight);
            _schedules[schedule.Id] = schedule;
            if (_schedules.LastSaveFailed)
            {
                throw new System.IO.IOException(
                    "The active flight selection could not be saved to local storage.");
            }
        }
        catch
        {
            canonicalFlight.Status = priorStatus;
            canonicalFlight.LifecycleOwnerToken = priorLifecycleToken;
            canonicalFlight.LifecycleRevision = priorLifecycleRevision;
            schedule.Flights[index] = canonicalFlight;
            schedule.ActiveFlightId = priorPointer;
            // Best-effort full rollback so neither the flight record nor the
            // schedule pointer stays half-applied.
            try { await UpdateFlightAsync(canonicalFlight); } catch { }
            try { _schedules[schedule.Id] = schedule; } catch { }
            // The original exception is rethrown after rollback; a failure during rollback is
            // swallowed.
            throw;
        }
        }
        finally
        {
            // This releases the lock taken by EnterFlightMutationAsync on every path, including
            // the early throws above.
            _rosterMutationLock.Release();
        }
    }

    /// <summary>
    /// Returns the user's schedule whose id equals the trimmed roster id and whose context key
    /// matches (case-insensitive), and which contains the flight. When several qualify, confirmed
    /// schedules win, then the newest by CreatedDate. Returns null when any locator part is blank.
    /// </summary>
    private static Schedule FindExactOwningSchedule(
        string userId,
        Flight requested)
    {
        var rosterId = requested.AuthorityRosterId?.Trim() ?? string.Empty;
        var contextKey = requested.AuthorityRosterContextKey?.Trim()
            ?? string.Empty;
        if (string.IsNullOrWhiteSpace(userId)
            || string.IsNullOrWhiteSpace(requested.Id)
            || rosterId.Length == 0
            || contextKey.Length == 0)
        {
            return null;
        }

        return _schedules.Values
            .Where(schedule =>
                string.Equals(
                    schedule.UserId,
                    userId,
                    StringComparison.Ordinal)
                && string.Equals(
                    schedule.Id,
                    rosterId,
                    StringComparison.Ordinal)
                && string.Equals(
                    schedule.AuthorityContextKey,
                    contextKey,
                    StringComparison.OrdinalIgnoreCase)
                && schedule.Flights.Any(flight =>
                    string.Equals(
                        flight.Id,
                        requested.Id,
                        StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(schedule => schedule.AuthorityConfirmed)
            .ThenByDescending(schedule => schedule.CreatedDate)
            .FirstOrDefault();
    }

    /// <summary>
    /// True only when both flights have a confirmed start and expected has a non-blank attempt id.
    /// The trimmed flight ids and attempt ids must also match exactly and case-sensitively. A null
    /// argument gives false.
    /// </summary>
    internal static bool MatchesConfirmedAuthorityReceipt(
        Flight candidate,
        Flight expected)
    {
        if (candidate?.AuthorityStartConfirmed != true
            || expected?.AuthorityStartConfirmed != true)
        {
            return false;
        }

        var attemptId = expected.AuthorityFlightAttemptId?.Trim()
            ?? string.Empty;
        return attemptId.Length > 0
            && string.Equals(
                candidate.Id?.Trim(),
                expected.Id?.Trim(),
                StringComparison.Ordinal)
            && string.Equals(
                candidate.AuthorityFlightAttemptId?.Trim(),
                attemptId,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// A normal server flight matches by confirmed receipt. A recovery-only server flight instead
    /// needs a recovery-only candidate with the same user, id and attempt id, and no start
    /// confirmation is required.
    /// </summary>
    private static bool MatchesLocalServerActive(
        Flight candidate,
        Flight serverActive)
    {
        if (candidate == null || serverActive == null)
        {
            return false;
        }
        if (!serverActive.AuthorityRecoveryOnly)
        {
            return MatchesConfirmedAuthorityReceipt(candidate, serverActive);
        }

        var attemptId = serverActive.AuthorityFlightAttemptId?.Trim()
            ?? string.Empty;
        return candidate.AuthorityRecoveryOnly
            && attemptId.Length > 0
            && string.Equals(
                candidate.UserId?.Trim(),
                serverActive.UserId?.Trim(),
                StringComparison.Ordinal)
            && string.Equals(
                candidate.Id?.Trim(),
                serverActive.Id?.Trim(),
                StringComparison.Ordinal)
            && string.Equals(
                candidate.AuthorityFlightAttemptId?.Trim(),
                attemptId,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Brings the user's local state in line with the server's active flight. Every local active
    /// flight that does not match it is removed if recovery-only, or otherwise reset to Scheduled
    /// and persisted. Schedule legs and pointers are then repaired the same way. A null
    /// serverActive matches nothing, so every active copy is retired.
    /// </summary>
    private static void ReconcileLocalActiveFlightsWithServer(
        string userId,
        Flight serverActive)
    {
        // ToList takes a snapshot because the loop removes from and rewrites _flights while it
        // runs.
        foreach (var localActive in _flights.Values
            .Where(item => string.Equals(
                item.UserId, userId, StringComparison.Ordinal)
                && item.IsActive
                && !MatchesLocalServerActive(item, serverActive))
            .ToList())
        {
            if (localActive.AuthorityRecoveryOnly)
            {
                _flights.Remove(localActive.Id);
                if (_flights.LastSaveFailed)
                {
                    throw new System.IO.IOException(
                        "The stale recovery-only flight could not be removed locally.");
                }
                continue;
            }
            RetireStaleLocalActiveCopy(localActive);
            PersistFlight(localActive);
        }

        foreach (var entry in _schedules
            .Where(item => string.Equals(
                item.Value.UserId, userId, StringComparison.Ordinal))
            .ToList())
        {
            var changed = false;
            var schedule = entry.Value;
            for (var index = 0; index < schedule.Flights.Count; index++)
            {
                var leg = schedule.Flights[index];
                var isPointed = string.Equals(
                    schedule.ActiveFlightId,
                    leg.Id,
                    StringComparison.OrdinalIgnoreCase);
                // Legs that are neither active nor pointed to are skipped, and so is the leg that
                // matches the server.
                if ((!leg.IsActive && !isPointed)
                    || MatchesLocalServerActive(leg, serverActive))
                {
                    continue;
                }
                // An inactive but pointed-to leg only marks the schedule changed; its pointer is
                // cleared below.
                if (leg.IsActive)
                {
                    RetireStaleLocalActiveCopy(leg);
                    schedule.Flights[index] = leg;
                }
                changed = true;
            }
            // When the pointer names a leg missing from the list, FirstOrDefault returns null,
            // nothing matches, and the pointer is cleared.
            if (!string.IsNullOrWhiteSpace(schedule.ActiveFlightId)
                && !MatchesLocalServerActive(
                    schedule.Flights.FirstOrDefault(item =>
                        string.Equals(
                            item.Id,
                            schedule.ActiveFlightId,
                            StringComparison.OrdinalIgnoreCase)),
                    serverActive))
            {
                schedule.ActiveFlightId = null;
                changed = true;
            }
            if (changed)
            {
                _schedules[entry.Key] = schedule;
                // Each changed schedule is saved separately, so a failure can leave earlier
                // schedules already repaired.
                if (_schedules.LastSaveFailed)
                {
                    throw new System.IO.IOException(
                        "The stale active-flight pointer could not be repaired locally.");
                }
            }
        }
    }

    /// <summary>
    /// Retires every local active flight and schedule pointer for the user, with no server flight
    /// exempted. Recovery-only records are deleted and the rest are reset to Scheduled.
    /// </summary>
    private static void RetireAllLocalActiveFlights(string userId)
    {
        foreach (var localActive in _flights.Values
            .Where(item => string.Equals(
                item.UserId, userId, StringComparison.Ordinal)
                && item.IsActive)
            .ToList())
        {
            if (localActive.AuthorityRecoveryOnly)
            {
                _flights.Remove(localActive.Id);
                if (_flights.LastSaveFailed)
                {
                    throw new System.IO.IOException(
                        "The stale recovery-only flight could not be removed locally.");
                }
                continue;
            }
            RetireStaleLocalActiveCopy(localActive);
            PersistFlight(localActive);
        }

        foreach (var entry in _schedules
            .Where(item => string.Equals(
                item.Value.UserId, userId, StringComparison.Ordinal))
            .ToList())
        {
            var schedule = entry.Value;
            // A set pointer alone counts as a change, so the schedule is saved even when none of
            // its legs are active.
            var changed = !string.IsNullOrWhiteSpace(
                schedule.ActiveFlightId);
            for (var index = 0; index < schedule.Flights.Count; index++)
            {
                var leg = schedule.Flights[index];
                if (!leg.IsActive)
                {
                    continue;
                }
                RetireStaleLocalActiveCopy(leg);
                schedule.Flights[index] = leg;
                changed = true;
            }
            // The pointer is cleared in memory every time but saved only when changed is true.
            schedule.ActiveFlightId = null;
            if (changed)
            {
                _schedules[entry.Key] = schedule;
                if (_schedules.LastSaveFailed)
                {
                    throw new System.IO.IOException(
                        "The stale active-flight pointer could not be retired locally.");
                }
            }
        }
    }

    /// <summary>
    /// Resets a leg to Scheduled and clears its times, owner token and attempt state. The revision
    /// is raised with the same wrap rule as a claim, so the previous owner's token and revision no
    /// longer pass IsExactFlightLifecycleOwner. Example: revision 7 with token "x" becomes revision
    /// 8 with an empty token.
    /// </summary>
    private static void RetireStaleLocalActiveCopy(Flight flight)
    {
        flight.Status = FlightStatus.Scheduled;
        flight.ActualDeparture = null;
        flight.ActualArrival = null;
        flight.LifecycleOwnerToken = string.Empty;
        flight.LifecycleRevision = flight.LifecycleRevision == long.MaxValue
            ? 1L
            : Math.Max(1L, flight.LifecycleRevision + 1L);
        ClearAuthorityFlightAttemptState(flight);
    }

    /// <summary>
    /// Returns null for blank arguments, or when the flight is missing, inactive, recovery-only or
    /// owned by another user. Otherwise it claims the lifecycle, saves the flight and returns the
    /// revision. A blank token is rejected here, so this path never gets a generated owner.
    /// </summary>
    public async Task<long?> ClaimFlightLifecycleAsync(
        string userId,
        string flightId,
        string lifecycleOwnerToken)
    {
        if (string.IsNullOrWhiteSpace(userId)
            || string.IsNullOrWhiteSpace(flightId)
            || string.IsNullOrWhiteSpace(lifecycleOwnerToken))
        {
            return null;
        }

        await EnterFlightMutationAsync(flightId);
        try
        {
            var flight = await GetFlightAsync(flightId);
            if (flight == null
                || !flight.IsActive
                || flight.AuthorityRecoveryOnly
                || !string.Equals(
                    flight.UserId?.Trim(),
                    userId.Trim(),
                    StringComparison.Ordinal))
            {
                return null;
            }
            var revision = ClaimFlightLifecycle(
                flight,
                lifecycleOwnerToken);
            await UpdateFlightAsync(flight);

            // When no schedule holds the flight, FirstOrDefault on the dictionary returns a
            // default pair with a null Key, which the check below skips. Ids here are compared
            // with ==, which is case-sensitive.
            var schedule = _schedules.FirstOrDefault(item =>
                item.Value.UserId == userId
                && item.Value.Flights.Any(itemFlight => itemFlight.Id == flightId));
            if (!string.IsNullOrWhiteSpace(schedule.Key))
            {
                var value = schedule.Value;
                var index = value.Flights.FindIndex(item => item.Id == flightId);
                if (index >= 0)
                {
                    // The schedule keeps its own copy of the leg, so the new token and revision
                    // are copied onto it to keep the two in step.
                    value.Flights[index].LifecycleOwnerToken =
                        flight.LifecycleOwnerToken;
                    value.Flights[index].LifecycleRevision =
                        flight.LifecycleRevision;
                }
                _schedules[value.Id] = value;
            }
            return revision;
        }
        finally
        {
            _rosterMutationLock.Release();
        }
    }

    /// <summary>
    /// Applies the same eligibility test as ClaimFlightLifecycleAsync under the mutation lock, but
    /// changes nothing. It returns true only for an active, non-recovery flight owned by the
    /// trimmed userId.
    /// </summary>
    public async Task<bool> PrepareFlightLifecycleClaimAsync(
        string userId,
        string flightId)
    {
        if (string.IsNullOrWhiteSpace(userId)
            || string.IsNullOrWhiteSpace(flightId))
        {
            return false;
        }

        await EnterFlightMutationAsync(flightId);
        try
        {
            var flight = await GetFlightAsync(flightId);
            return flight?.IsActive == true
                && !flight.AuthorityRecoveryOnly
                && string.Equals(
                    flight.UserId?.Trim(),
                    userId.Trim(),
                    StringComparison.Ordinal);
        }
        finally
        {
            _rosterMutationLock.Release();
        }
    }
}
