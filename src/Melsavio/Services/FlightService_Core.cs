/*
 * Links local flight records to the remote career authority's flight attempts. It cancels flights,
 * releases stale recovery-only server flights, recovers from rejected flight starts and sorts
 * backend conflict errors into the cases callers handle. The shared state is the static _flights
 * and _schedules stores and the active-read caches (_noActiveReadUserId, _nextGlobalActiveReadUtc
 * and the positive and deferred caches), guarded by the roster mutation lock and
 * _activeFlightReadLock. Request identities are saved before network calls, and authority reads
 * run under the read lock. Telemetry is discarded before a receipt is cleared, and every store
 * write is followed by a LastSaveFailed check, because the stores report failed writes that way
 * rather than by throwing.
 */
using Melsavio.Models;
using Melsavio.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio;

public partial class FlightService : IFlightService
{
    /// <summary>
    /// Returns a ground-rejected flight to a fresh Scheduled baseline by zeroing outcome, award,
    /// compensation, detection and aircraft-match fields, then dropping its authority attempt
    /// identity. It only changes the object in memory and never persists it, so the caller must
    /// save the flight afterwards.
    /// </summary>
    private static void ResetFreshStartGroundRejectedFlight(Flight flight)
    {
        flight.Status = FlightStatus.Scheduled;
        flight.ActualDeparture = null;
        flight.ActualArrival = null;
        flight.LifecycleOwnerToken = string.Empty;
        // The revision still moves forward, so the reset counts as a new lifecycle step: 5 becomes
        // 6, 0 or any negative value becomes 1, and long.MaxValue wraps to 1 instead of
        // overflowing.
        flight.LifecycleRevision = flight.LifecycleRevision == long.MaxValue
            ? 1
            : Math.Max(1, flight.LifecycleRevision + 1);
        flight.AwardedXP = 0;
        flight.AwardedSalary = 0m;
        flight.AwardedGradePercent = -1;
        flight.IsAwarded = false;
        flight.RewardCreditPending = false;
        flight.CareerSettlementPending = false;
        flight.CareerSettlementApplied = false;
        flight.AuthorityVerificationStatus = string.Empty;
        flight.AuthorityZeroAwardReason = string.Empty;
        flight.AuthorityGradeBreakdown = null;
        flight.AuthorityLandingSummary = null;
        flight.WasRewardCompensated = false;
        flight.CompensationAwardedXP = 0;
        flight.CompensationAwardedSalary = 0m;
        flight.CompensationReason = string.Empty;
        flight.FailureTier = FlightFailureTier.Clean;
        flight.WasAssisted = false;
        flight.WasTimeAccelerated = false;
        flight.WasPaused = false;
        flight.WasDiversion = false;
        flight.ObservedActiveFlightSeconds = 0;
        flight.ObservedRouteCoverage = 0;
        flight.RewardFactor = 1;
        flight.DetectedAircraftTitle = string.Empty;
        flight.DetectedAircraftProviderFamily = string.Empty;
        flight.AircraftMatchTier = string.Empty;
        flight.AircraftMatchSamples = 0;
        flight.AircraftMatchExactSamples = 0;
        flight.AircraftMatchFamilySamples = 0;
        flight.AircraftMatchXpBonus = 0;
        flight.AircraftMatchMoneyBonus = 0m;
        // This also clears request IDs and settlement flags, so a later abandonment or start
        // begins with no leftover authority identity.
        ClearAuthorityFlightAttemptState(flight);
    }

    /// <summary>
    /// Releases the flight's authority attempt, or only clears the local receipt when the caller
    /// says the authority already dropped it. It then saves the flight as Cancelled and mirrors
    /// that into the owning schedule. An unknown flight ID does nothing.
    /// </summary>
    public async Task CancelFlightAsync(string flightId, bool authorityAlreadyAbandoned = false)
    {
        var flight = await GetFlightAsync(flightId);
        if (flight != null)
        {
            if (authorityAlreadyAbandoned)
            {
                // The authority attempt is already gone; only the local
                // receipt needs to be cleared.
                ClearAuthorityFlightAttemptState(flight);
            }
            else
            {
                // If this throws (pending settlement or a failed release), the flight is never
                // marked Cancelled and nothing is saved.
                await AbandonAuthorityFlightIfNeededAsync(flight);
            }
            flight.Status = FlightStatus.Cancelled;
            // The attempt fields cleared just above are persisted by this same save.
            await UpdateFlightAsync(flight);

            // Also clear from schedule's in-memory state
            try
            {
                if (!string.IsNullOrEmpty(flight.UserId))
                {
                    // _schedules yields key/value pairs, and with no match FirstOrDefault returns
                    // a default pair whose Key is null, which the next check filters out.
                    var schedEntry = _schedules.FirstOrDefault(s => s.Value.UserId == flight.UserId && s.Value.Flights.Any(f => f.Id == flight.Id));
                    if (!string.IsNullOrEmpty(schedEntry.Key))
                    {
                        var sched = schedEntry.Value;
                        var idx = sched.Flights.FindIndex(f => f.Id == flight.Id);
                        // The schedule holds its own flight entries, so the status is set there
                        // too; the active pointer is dropped only when it names this flight.
                        if (idx >= 0) sched.Flights[idx].Status = FlightStatus.Cancelled;
                        if (sched.ActiveFlightId == flight.Id) sched.ActiveFlightId = null;
                        // The changed schedule is written back under its original key, as the
                        // other paths in this class do.
                        _schedules[schedEntry.Key] = sched;
                    }
                }
            }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Releases the backend receipt for a recovery-only active flight of the
    /// given account. The roster mutation lock is held for the entire call so
    /// the released pointer cannot be restored before the local record is
    /// cleared. If the authority still reports an active flight after the
    /// release, an active-flight conflict is thrown instead.
    /// </summary>
    public async Task<bool> ReleaseRecoveryOnlyActiveFlightAsync(string userId, string localFlightId)
    {
        // Blank arguments return false before any lock is taken, so the finally block never
        // releases a lock that was not acquired.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(localFlightId)) return false;
        // The finally block at the end of this method releases _rosterMutationLock, so this entry
        // call must be what acquires it.
        await EnterFlightMutationAsync(localFlightId, true);
        try
        {
            // Any mismatch returns false without touching the authority. That covers a missing
            // record, a record that is not recovery-only or not active, an owner that differs
            // after trimming, and an attempt ID that fails IsSafeEntityId.
            if (!_flights.TryGetValue(localFlightId, out var localFlight)
                || !localFlight.AuthorityRecoveryOnly
                || !localFlight.IsActive
                || !string.Equals(localFlight.UserId?.Trim(), userId.Trim(), StringComparison.Ordinal)
                || !CareerAuthorityService.IsSafeEntityId(localFlight.AuthorityFlightAttemptId))
                return false;
            if (string.IsNullOrWhiteSpace(localFlight.AuthorityAbandonmentRequestId))
            {
                // The "N" format gives 32 hex digits without hyphens. The ID is saved before the
                // release, so a retry after an interrupted call sends the same abandonment
                // request.
                localFlight.AuthorityAbandonmentRequestId = Guid.NewGuid().ToString("N");
                PersistFlight(localFlight);
            }

            // The release call itself is bounded. The following read
            // receives a fresh deadline of its own.
            using (var releaseCts = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
            {
                // On a false result nothing local has changed yet, so the caller can retry and the
                // persisted abandonment ID is reused.
                if (!await _careerAuthority.AbandonFlightAsync(
                        localFlight,
                        localFlight.AuthorityAbandonmentRequestId,
                        releaseCts.Token))
                    throw new InvalidOperationException(
                        "Melsavio could not release the stale server flight.");

                // Locks are taken in this order: roster mutation lock first, then the
                // active-flight read lock. The read lock is released before the local cleanup
                // below runs.
                await _activeFlightReadLock.WaitAsync();
                try
                {
                    // Read once more after the release. If the authority still
                    // reports an active flight, surface it as a conflict instead
                    // of clearing the local receipt.
                    using (var verificationCts = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                    {
                        var check = await _careerAuthority.ReadActiveFlightAsync(userId,
                            verificationCts.Token);
                        // A null result means the read did not complete, which differs from a
                        // completed read that found nothing; the caller is asked to retry.
                        if (check is null)
                            throw new InvalidOperationException(
                                "Melsavio released the stale attempt but could not yet verify the account. Try again.");
                        // The authority still holds an active flight, possibly a different
                        // attempt. Its local copy is rebuilt and a conflict is thrown, and in this
                        // path the released local receipt is not removed.
                        if (check.Found)
                        {
                            var active = check.Flight;
                            Flight current;
                            // A non-recoverable server flight becomes a recovery-only record,
                            // reusing any existing record for the same attempt. A recoverable one
                            // is hydrated from its roster flight ID.
                            if (!active.Recoverable)
                            {
                                var existingRecovery = _flights.Values.FirstOrDefault(item =>
                                    string.Equals(item.UserId, userId, StringComparison.Ordinal)
                                    && item.AuthorityRecoveryOnly
                                    && string.Equals(item.AuthorityFlightAttemptId, active.FlightAttemptId,
                                        StringComparison.Ordinal));
                                current = CreateRecoveryOnlyActiveFlight(userId, active, existingRecovery);
                                PersistFlight(current);
                            }
                            else
                            {
                                _flights.TryGetValue(active.RosterFlightId, out var existingCurrent);
                                current = await HydrateAuthoritativeActiveFlightAsync(
                                    userId, active, existingCurrent, verificationCts.Token);
                            }
                            // Dropping the cached "this user has no active flight" entry and its
                            // expiry keeps a later read from trusting a negative result that is
                            // now wrong.
                            _noActiveReadUserId = string.Empty;
                            _nextGlobalActiveReadUtc = default;
                            ClearDeferredGlobalActiveReadCache();
                            ReconcileLocalActiveFlightsWithServer(userId, current);
                            CacheValidatedGlobalActiveRead(userId, current.AuthorityFlightAttemptId);
                            // Throwing inside the inner try still runs both finally blocks, so the
                            // read lock and then the roster lock are released.
                            throw CreateActiveFlightConflict(current);
                        }
                    }
                }
                finally { _activeFlightReadLock.Release(); }

                // Capture every schedule of this account that refers to the
                // just-released roster, roster context or attempt.
                var schedulesToRecommit = _schedules
                    .Where(entry =>
                        string.Equals(entry.Value.UserId, userId, StringComparison.Ordinal)
                        && (!string.IsNullOrWhiteSpace(localFlight.AuthorityRosterId)
                                && string.Equals(entry.Value.Id, localFlight.AuthorityRosterId,
                                    StringComparison.Ordinal)
                            || !string.IsNullOrWhiteSpace(localFlight.AuthorityRosterContextKey)
                                && string.Equals(entry.Value.AuthorityContextKey,
                                    localFlight.AuthorityRosterContextKey,
                                    StringComparison.OrdinalIgnoreCase)
                            || entry.Value.Flights.Any(item => string.Equals(
                                item.AuthorityFlightAttemptId, localFlight.AuthorityFlightAttemptId,
                                StringComparison.Ordinal))))
                    .Select(entry => entry.Key)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // A single 12-second deadline covers every discard in the loop together, not each
                // call separately.
                using var cleanupCts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                // Discard the rejected-start telemetry of every local receipt of
                // this account that still holds the released attempt before the
                // pointer itself disappears.
                foreach (var pending in _flights.Values
                    .Where(item => string.Equals(item.UserId, userId, StringComparison.Ordinal)
                        && CanClearRejectedFlightStartReceipt(item,
                            localFlight.AuthorityFlightAttemptId))
                    .ToList())
                {
                    // The released attempt ID from localFlight is sent.
                    // CanClearRejectedFlightStartReceipt has already shown that each pending
                    // record holds the same ID after trimming.
                    await _careerAuthority.DiscardRejectedFlightStartTelemetryAsync(
                        userId,
                        localFlight.AuthorityFlightAttemptId!,
                        pending.AuthorityTelemetryGeneration,
                        cleanupCts.Token);
                    // The boolean result is ignored. If the stored record no longer matches,
                    // nothing is cleared and the loop moves on.
                    ClearExactRejectedFlightStartReceipt(
                        pending, localFlight.AuthorityFlightAttemptId);
                }
                // Removal happens only after every discard succeeded. A discard that throws leaves
                // the local record in place, so the whole release can be repeated.
                _flights.Remove(localFlight.Id);
                // A failed write is reported through LastSaveFailed rather than an exception, so
                // it is turned into an IOException here.
                if (_flights.LastSaveFailed)
                    throw new IOException(
                        "The released stale server flight could not be removed locally.");
                foreach (var entry in _schedules
                             .Where(item => string.Equals(item.Value.UserId, userId, StringComparison.Ordinal))
                             .ToList())
                {
                    var schedule = entry.Value;
                    // Only recovery-only entries with this flight ID are removed, compared
                    // case-insensitively. Ordinary scheduled flights sharing the ID stay in place.
                    var changed = schedule.Flights.RemoveAll(item =>
                        item.AuthorityRecoveryOnly
                        && string.Equals(item.Id, localFlight.Id,
                            StringComparison.OrdinalIgnoreCase)) > 0;
                    if (string.Equals(schedule.ActiveFlightId, localFlight.Id,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        schedule.ActiveFlightId = null;
                        changed = true;
                    }
                    if (schedulesToRecommit.Contains(entry.Key))
                    {
                        // Schedules tied to the released roster, context key or attempt lose their
                        // confirmation and drop to revision 0, so they count as uncommitted to the
                        // authority again.
                        schedule.AuthorityConfirmed = false;
                        schedule.AuthorityRevision = 0;
                        changed = true;
                    }
                    // Schedules left unchanged are not written back, which avoids needless saves
                    // and LastSaveFailed checks.
                    if (!changed) continue;
                    _schedules[entry.Key] = schedule;
                    if (_schedules.LastSaveFailed)
                        throw new IOException(
                            "The released stale active-flight pointer could not be cleared locally.");
                }
                // After a successful release all active-read caches are reset, so the next
                // active-flight read asks the authority instead of reusing a cached answer.
                _noActiveReadUserId = string.Empty;
                _nextGlobalActiveReadUtc = default;
                ClearPositiveGlobalActiveReadCache();
                ClearDeferredGlobalActiveReadCache();
                return true;
            }
        }
        finally { _rosterMutationLock.Release(); }
    }

    /// <summary>
    /// Releases the authority attempt a local cancel depends on. It refuses flights awaiting
    /// settlement and returns at once when no attempt ID is held.
    /// </summary>
    private async Task AbandonAuthorityFlightIfNeededAsync(Flight flight)
    {
        if (CareerAuthorityService.IsPendingSettlement(flight))
            throw new InvalidOperationException(
                "A flight awaiting settlement repair cannot be cancelled or abandoned.");
        if (string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId))
            return;

        // Persist the abandonment identity before the network call, so a
        // retry after an interrupted call reuses the same logical request.
        if (string.IsNullOrWhiteSpace(flight.AuthorityAbandonmentRequestId))
        {
            flight.AuthorityAbandonmentRequestId = Guid.NewGuid().ToString("N");
            await UpdateFlightAsync(flight);
        }

        // The release gets its own 12-second deadline; on timeout the exception propagates and the
        // flight stays uncancelled.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        if (!await _careerAuthority.AbandonFlightAsync(
                flight, flight.AuthorityAbandonmentRequestId, cts.Token))
            throw new InvalidOperationException(
                "Melsavio could not release the active flight receipt.");

        // The attempt state is cleared only after the authority confirmed the release, and only in
        // memory; CancelFlightAsync saves it.
        ClearAuthorityFlightAttemptState(flight);
    }

    /// <summary>
    /// Tries to settle a start the authority rejected by reading the account's active flight. Every
    /// unresolved case returns default. A true first value means the stale local receipt was
    /// cleared. The second value carries the current active flight and the third an expired
    /// receipt.
    /// </summary>
    private async Task<RejectedFlightStartRecovery> ResolveRejectedFlightStartAsync(
        Flight flight, string rejectedAttemptId)
    {
        // Without a matching unconfirmed receipt, a user, or a configured authority, there is
        // nothing to check and default is returned.
        if (!CanClearRejectedFlightStartReceipt(flight, rejectedAttemptId)
            || string.IsNullOrWhiteSpace(flight.UserId)
            || !_careerAuthority.IsConfigured)
            return default;

        // The read lock stays held across the network read and the local writes that follow, so no
        // other active-flight read interleaves with them.
        await _activeFlightReadLock.WaitAsync();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var check = await _careerAuthority.ReadActiveFlightAsync(flight.UserId,
                cts.Token);
            // A read that did not complete changes nothing.
            if (check is null) return default;
            if (check.Found)
            {
                var active = check.Flight;
                _noActiveReadUserId = string.Empty;
                _nextGlobalActiveReadUtc = default;
                ClearDeferredGlobalActiveReadCache();

                // The authority still shows the attempt, but as expired. The receipt is marked
                // expired only when attempt, roster row and telemetry generation all match
                // exactly.
                if (CareerAuthorityService.IsExpiredActiveFlight(active))
                {
                    // Settle only the exact still-unconfirmed attempt as expired.
                    if (!MatchesExpiredRejectedFlightStart(flight, rejectedAttemptId, active))
                        return default;

                    MarkExactLocalReceiptExpired(flight.UserId, active);
                    ClearPositiveGlobalActiveReadCache();
                    CacheDeferredGlobalActiveRead(flight.UserId);
                    return new RejectedFlightStartRecovery(
                        false,
                        null,
                        ExpiredReceipt(active));
                }

                // An attempt awaiting settlement is stored locally and detached from its schedule.
                // Default is still returned because the rejected receipt was not cleared.
                if (CareerAuthorityService.IsPendingSettlement(active))
                {
                    var recordedPending = _flights.Values.FirstOrDefault(item =>
                        string.Equals(item.UserId, flight.UserId, StringComparison.Ordinal)
                        && string.Equals(item.AuthorityFlightAttemptId, active.FlightAttemptId,
                            StringComparison.Ordinal));
                    var pending = CreateSettlementPendingFlight(
                        flight.UserId!, active, recordedPending);
                    PersistFlight(pending);
                    DetachCompletedFlightFromSchedule(pending);
                    return default;
                }

                // A non-recoverable active flight is kept as a recovery-only record and reported
                // back as the current active flight.
                if (!active.Recoverable)
                {
                    var existingRecovery = _flights.Values.FirstOrDefault(item =>
                        string.Equals(item.UserId, flight.UserId, StringComparison.Ordinal)
                        && item.AuthorityRecoveryOnly
                        && string.Equals(item.AuthorityFlightAttemptId, active.FlightAttemptId,
                            StringComparison.Ordinal));
                    var recovery = CreateRecoveryOnlyActiveFlight(
                        flight.UserId!, active, existingRecovery);
                    PersistFlight(recovery);
                    ReconcileLocalActiveFlightsWithServer(flight.UserId!, recovery);
                    CacheValidatedGlobalActiveRead(flight.UserId!, recovery.AuthorityFlightAttemptId);
                    return new RejectedFlightStartRecovery(false, recovery, null);
                }

                _flights.TryGetValue(active.RosterFlightId, out var existingCurrent);
                var current = await HydrateAuthoritativeActiveFlightAsync(
                    flight.UserId!, active, existingCurrent, cts.Token);
                // If the hydrated active flight is the rejected attempt itself, the receipt is not
                // stale and nothing is recovered.
                if (string.Equals(current.AuthorityFlightAttemptId, rejectedAttemptId,
                    StringComparison.Ordinal))
                    return default;
                ReconcileLocalActiveFlightsWithServer(flight.UserId!, current);
                CacheValidatedGlobalActiveRead(flight.UserId!, current.AuthorityFlightAttemptId);
                return new RejectedFlightStartRecovery(false, current, null);
            }

            // No active flight exists, so this user is cached as having none until now plus
            // GlobalActiveReadCacheLifetime.
            _noActiveReadUserId = flight.UserId!;
            _nextGlobalActiveReadUtc = DateTime.UtcNow.Add(GlobalActiveReadCacheLifetime);
            ClearPositiveGlobalActiveReadCache();
            ClearDeferredGlobalActiveReadCache();

            // Repeat the grounded-exact identity check after the awaited read;
            // the local flight may have changed while it was pending.
            if (!CanClearRejectedFlightStartReceipt(flight, rejectedAttemptId))
                return default;

            // Discard the telemetry envelope before deleting its only
            // locally reachable receipt.
            await _careerAuthority.DiscardRejectedFlightStartTelemetryAsync(
                flight.UserId!, rejectedAttemptId!, flight.AuthorityTelemetryGeneration,
                cts.Token);

            // A true first value is returned only when the stored receipt was actually cleared;
            // otherwise the result is default.
            return ClearExactRejectedFlightStartReceipt(flight, rejectedAttemptId!)
                ? new RejectedFlightStartRecovery(true, null, null)
                : default;
        }
        catch (Exception ex)
        {
            // Any failure is logged and turned into default, including a failed discard, which
            // leaves the receipt untouched, or an IOException from the schedule write. This lets
            // the start flow retry the recovery later.
            Console.Error.WriteLine(
                $"[Melsavio] stale flight-start receipt recovery deferred: {ex.Message}");
            return default;
        }
        finally
        {
            _activeFlightReadLock.Release();
        }
    }

    /// <summary>
    /// True when the flight is still scheduled, its start is unconfirmed and
    /// it holds exactly the rejected attempt.
    /// </summary>
    internal static bool CanClearRejectedFlightStartReceipt(
        Flight? flight, string? rejectedAttemptId) =>
        flight is not null
        && flight.Status == FlightStatus.Scheduled
        && !flight.AuthorityStartConfirmed
        && !string.IsNullOrWhiteSpace(rejectedAttemptId)
        && string.Equals(flight.AuthorityFlightAttemptId?.Trim(),
            rejectedAttemptId!.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Exact authority precondition for settling an expired grounded receipt
    /// as current-active. The authority row must still be this attempt and
    /// roster row, and when telemetry was observed its generation must match.
    /// </summary>
    internal static bool MatchesExpiredRejectedFlightStart(
        Flight? flight, string? rejectedAttemptId, CareerAuthorityActiveFlight? active)
    {
        // This builds on CanClearRejectedFlightStartReceipt: the authority row must also be
        // present and expired.
        if (!CanClearRejectedFlightStartReceipt(flight, rejectedAttemptId)
            || flight is null
            || active is null
            || !CareerAuthorityService.IsExpiredActiveFlight(active))
            return false;
        // Authority values are compared as given and local ones after trimming. A local Id " F1 "
        // matches RosterFlightId "F1", but an authority value "F1 " matches nothing.
        if (!string.Equals(active.FlightAttemptId, rejectedAttemptId!.Trim(),
                StringComparison.Ordinal)
            || !string.Equals(active.RosterFlightId, flight.Id?.Trim(),
                StringComparison.Ordinal)
            || !string.Equals(active.RosterId, flight.AuthorityRosterId?.Trim(),
                StringComparison.Ordinal))
            return false;
        // A blank local generation means no telemetry was observed, so any authority generation is
        // accepted; otherwise the two must be equal.
        return string.IsNullOrWhiteSpace(flight.AuthorityTelemetryGeneration)
            || string.Equals(active.TelemetryGeneration,
                flight.AuthorityTelemetryGeneration.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// True for a scheduled, unconfirmed, not-expired flight that holds no
    /// attempt identity and no telemetry generation.
    /// </summary>
    internal static bool CanClearPreparedExpiredFlightStart(
        Flight? flight, string? rejectedAttemptId) =>
        flight is not null
        && !string.IsNullOrWhiteSpace(rejectedAttemptId)
        && flight.Status == FlightStatus.Scheduled
        && !flight.AuthorityStartConfirmed
        && !flight.AuthorityActiveReceiptExpired
        && string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId)
        && string.IsNullOrWhiteSpace(flight.AuthorityTelemetryGeneration);

    /// <summary>
    /// Clears the stored record with the flight's ID, which may be a different object from the
    /// argument, and writes it back into every schedule of the same user holding a clearable copy.
    /// It returns false when the stored record no longer qualifies.
    /// </summary>
    private static bool ClearExactRejectedFlightStartReceipt(
        Flight flight, string rejectedAttemptId)
    {
        if (!_flights.TryGetValue(flight.Id, out var localReceipt)
            || !CanClearRejectedFlightStartReceipt(localReceipt, rejectedAttemptId))
            return false;

        // The stored record with this exact ID is the one cleared and
        // written back into the matching schedules.
        var scheduleAttachments = _schedules
            .Where(entry => string.Equals(entry.Value.UserId, flight.UserId, StringComparison.Ordinal))
            .Select(entry => new
            {
                entry.Key,
                Schedule = entry.Value,
                Index = entry.Value.Flights.FindIndex(item =>
                    string.Equals(item.Id, flight.Id, StringComparison.Ordinal)
                    && CanClearRejectedFlightStartReceipt(item, rejectedAttemptId)),
            })
            .Where(entry => entry.Index >= 0)
            .ToList();

        // The schedule indices were collected with ToList before this clear. Afterwards the
        // attempt ID is empty, so the match predicate would no longer find those entries.
        ClearAuthorityFlightAttemptState(localReceipt);
        PersistFlight(localReceipt);
        // The caller's copy is cleared too when it is a separate object, so it does not still show
        // the old attempt.
        if (!ReferenceEquals(flight, localReceipt))
            ClearAuthorityFlightAttemptState(flight);

        foreach (var attachment in scheduleAttachments)
        {
            // The schedule slot is replaced with the stored record, so the schedule and the store
            // share one instance from here on.
            attachment.Schedule.Flights[attachment.Index] = localReceipt;
            _schedules[attachment.Key] = attachment.Schedule;
            if (_schedules.LastSaveFailed)
                throw new IOException("The stale flight-start receipt could not be cleared locally.");
        }
        return true;
    }

    /// <summary>
    /// Builds a 409 error with code active_flight_conflict and a flat activeFlightId detail. That
    /// is the shape ActiveFlightAttemptIdFromError reads first, so IsActiveFlightConflict accepts
    /// it whenever the attempt ID is non-blank.
    /// </summary>
    private static MelsavioBackendException CreateActiveFlightConflict(Flight activeFlight) =>
        new(HttpStatusCode.Conflict,
            "Another flight is already active.",
            "active_flight_conflict",
            JsonSerializer.SerializeToElement(new { activeFlightId = activeFlight.AuthorityFlightAttemptId }));

    /// <summary>
    /// A null or whitespace message yields a generic retry text. Other messages pass through
    /// unchanged unless they describe an active-flight conflict.
    /// </summary>
    internal static string DescribeFlightStartRejection(MelsavioBackendException? ex)
    {
        var message = (ex?.Message ?? string.Empty).Trim();
        if (message.Length == 0)
            return "Melsavio could not start this flight. Try again in a moment.";
        // The hint is appended for a recognised conflict or for any message containing "already
        // active" in any case. For example, "Another flight is already active." gains the cancel
        // instruction after it.
        if (!IsActiveFlightConflict(ex)
            && !message.Contains("already active", StringComparison.OrdinalIgnoreCase))
            return message;

        // Keep the server's specific detail first, then the action hint.
        return message + " Open that flight and use Cancel flight, then start this one.";
    }

    /// <summary>
    /// True for an active-flight conflict that carries an attempt identity,
    /// or for a cancel-only conflict.
    /// </summary>
    internal static bool IsActiveFlightConflict(Exception? error)
    {
        // Both codes require status 409. active_flight_conflict counts only when an attempt ID can
        // be read from it, while active_flight_cancel_only needs none.
        var backend = FindBackendException(error);
        return backend is { StatusCode: HttpStatusCode.Conflict }
            && ((backend.HasCode("active_flight_conflict")
                    && !string.IsNullOrWhiteSpace(ActiveFlightAttemptIdFromError(backend)))
                || backend.HasCode("active_flight_cancel_only"));
    }

    /// <summary>The active flight can only be cancelled.</summary>
    internal static bool IsActiveFlightCancelOnly(Exception? error)
    {
        var backend = FindBackendException(error);
        return backend is { StatusCode: HttpStatusCode.Conflict }
            && backend.HasCode("active_flight_cancel_only");
    }

    /// <summary>Another request won the backend's active-flight lock; the
    /// active flight must be recovered before retrying.</summary>
    internal static bool IsActiveFlightRecoveryRetry(Exception? error)
    {
        var backend = FindBackendException(error);
        return backend is { StatusCode: HttpStatusCode.Conflict }
            && backend.HasCode("active_flight_recovery_retry");
    }

    /// <summary>
    /// True for the start rejections where the local value that disagreed
    /// must be re-resolved rather than sent again unchanged.
    /// </summary>
    internal static bool IsFlightStartLocalMismatch(Exception? error)
    {
        // Both codes mean a sent value disagreed with the authority's record; a generic 409
        // without them does not qualify.
        var backend = FindBackendException(error);
        return backend is { StatusCode: HttpStatusCode.Conflict }
            && (backend.HasCode("flight_dispatch_mismatch")
                || backend.HasCode("roster_locator_mismatch"));
    }

    internal static bool IsRosterLocatorMismatch(Exception? error)
    {
        var backend = FindBackendException(error);
        return backend is { StatusCode: HttpStatusCode.Conflict }
            && backend.HasCode("roster_locator_mismatch");
    }

    /// <summary>A stale roster version can be recovered only by first reading
    /// the current roster instead of retrying the same outdated envelope.</summary>
    internal static bool IsRosterStateChanged(Exception? error)
    {
        var backend = FindBackendException(error);
        return backend is { StatusCode: HttpStatusCode.Conflict }
            && backend.HasCode("roster_state_changed");
    }

    /// <summary>
    /// The authority rejected the flight attempt as expired; only a fresh
    /// attempt can recover.
    /// </summary>
    internal static bool IsExpiredFlightStartReceiptRejection(Exception? error)
    {
        var backend = FindBackendException(error);
        return backend is { StatusCode: HttpStatusCode.Conflict }
            && backend.HasCode("flight_attempt_expired");
    }

    /// <summary>
    /// The authority reports the dispatch as no longer resumable or active,
    /// so the same start must not be submitted again.
    /// </summary>
    internal static bool IsTerminalFlightStartReceiptRejection(Exception? error)
    {
        var backend = FindBackendException(error);
        return backend is { StatusCode: HttpStatusCode.Conflict }
            && (backend.HasCode("flight_dispatch_not_resumable")
                || backend.HasCode("flight_dispatch_not_active"));
    }

    /// <summary>Active-flight identity accompanying a start conflict, whether
    /// the backend emitted it as a flat or nested response envelope.</summary>
    internal static string? ActiveFlightConflictAttemptId(Exception? error)
    {
        var backend = FindBackendException(error);
        // Returns null unless the exception chain holds a conflict that IsActiveFlightConflict
        // accepts. A cancel-only conflict may therefore still yield null.
        return backend is null || !IsActiveFlightConflict(backend)
            ? null
            : ActiveFlightAttemptIdFromError(backend);
    }

    private static string? ActiveFlightAttemptIdFromError(MelsavioBackendException backend)
    {
        // The flat activeFlightId detail wins. Otherwise the nested activeFlight.flightAttemptId
        // string is used, and a nested value that is not a string gives null.
        var flat = backend.DetailString("activeFlightId")?.Trim();
        if (!string.IsNullOrWhiteSpace(flat)) return flat;
        if (backend.ResponseDetails.ValueKind == JsonValueKind.Object
            && backend.ResponseDetails.TryGetProperty("activeFlight", out var nested)
            && nested.ValueKind == JsonValueKind.Object
            && nested.TryGetProperty("flightAttemptId", out var id)
            && id.ValueKind == JsonValueKind.String)
            return id.GetString()?.Trim();
        return null;
    }

    private static MelsavioBackendException? FindBackendException(Exception? error)
    {
        // Walks the InnerException chain and returns the first backend exception. A wrapper whose
        // inner exception is a backend 409 is therefore still classified.
        while (error is not null)
        {
            if (error is MelsavioBackendException backend) return backend;
            error = error.InnerException;
        }
        return null;
    }

    /// <summary>
    /// Drops every attempt identity, request ID and settlement flag but leaves status and rewards
    /// alone. Retryable is reset to true, and nothing is persisted here.
    /// </summary>
    private static void ClearAuthorityFlightAttemptState(Flight flight)
    {
        flight.AuthorityStartConfirmed = false;
        flight.AuthorityFlightAttemptId = string.Empty;
        flight.AuthorityRecoveryOnly = false;
        flight.AuthorityActiveReceiptExpired = false;
        flight.AuthorityTelemetryGeneration = string.Empty;
        flight.AuthorityRestartRequestId = string.Empty;
        flight.AuthoritySettlementRequestId = string.Empty;
        // With the abandonment ID blank, the next release generates a fresh request ID instead of
        // reusing the old one.
        flight.AuthorityAbandonmentRequestId = string.Empty;
        flight.AuthorityUpgradeRequired = false;
        flight.AuthoritySettlementState = string.Empty;
        flight.AuthoritySettlementEvidenceAccepted = false;
        flight.AuthoritySettlementRepairRequired = false;
        flight.AuthoritySettlementRetryable = true;
        flight.AuthoritySettlementRepairAction = string.Empty;
        flight.AuthoritySettlementReasonCode = string.Empty;
        flight.AuthoritySettlementFailureStage = string.Empty;
    }

    public event Action<Guid, string>? PendingAwardsReconciling;
    public event Action<Guid, IReadOnlyList<Flight>>? PendingAwardsReconciled;
}
