/*
 * Keeps a flight's local lifecycle in step with the career authority: it rebuilds an
 * authority-reported active flight and its roster, starts, restarts, completes or resets a flight,
 * and cleans up after a ground-rejected fresh start. The _flights and _schedules stores are shared
 * state, and LastSaveFailed is read right after assigning into them. Each flight change is copied
 * into the matching roster's Flights list and ActiveFlightId. Restart and reset are registered
 * with _pendingFlightResets, and their core bodies release _rosterMutationLock in finally.
 * Lifecycle ownership is a token plus a positive revision that callers must present exactly; the
 * revision is bumped when a start assigns an owner and on reset.
 */
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio;

public partial class FlightService : IFlightService
{
    /// <summary>
    /// Builds a local Flight from an authority active-flight record, reusing `existing` only when
    /// it is the same roster flight and attempt. Authority fields overwrite the local ones, but a
    /// scheduled departure, a valid arrival and an actual departure already on the reused flight
    /// are kept.
    /// </summary>
    internal static Flight CreateRecoveredActiveFlight(
        string userId,
        CareerAuthorityActiveFlight active,
        Flight? existing = null)
    {
        // Runs the shared read-result validation on this single record by wrapping it as a found
        // result, so a malformed record fails here before any field is copied.
        CareerAuthorityService.ValidateActiveFlightReadResult(
            new CareerAuthorityActiveFlightReadResult { Found = true, Flight = active });
        // Non-recoverable records may only be cancelled, so they never become a resumable Flight.
        if (!active.Recoverable)
            throw new InvalidOperationException("A cancel-only active pointer cannot be resumed as a flight.");

        // Reuse requires an ordinal Id match and either no local attempt id or the same attempt
        // id; a flight with a different attempt id is replaced by a fresh Flight.
        var flight = existing is not null
            && string.Equals(existing.Id, active.RosterFlightId, StringComparison.Ordinal)
            && (string.IsNullOrWhiteSpace(existing.AuthorityFlightAttemptId)
                || string.Equals(existing.AuthorityFlightAttemptId, active.FlightAttemptId, StringComparison.Ordinal))
            ? existing
            : new Flight();
        var scheduledDuration = TimeSpan.FromMinutes(active.ScheduledDurationMinutes);
        // Falls back to the current time when the authority reports no start; both the scheduled
        // departure fallback and ActualDeparture use this one value.
        var startedUtc = (active.StartedAtUtc ?? DateTime.UtcNow).ToUniversalTime();
        flight.Id = active.RosterFlightId.Trim();
        flight.UserId = userId;
        flight.RosterResetVersion = active.RosterResetVersion;
        // Airport and airline codes are trimmed and upper-cased, so " egll " is stored as "EGLL".
        flight.DepartureAirport = active.DepartureAirport.Trim().ToUpperInvariant();
        flight.ArrivalAirport = active.ArrivalAirport.Trim().ToUpperInvariant();
        active.ApplyDispatchSnapshot(flight);
        flight.Distance = active.DistanceNm;
        flight.ScheduledDuration = scheduledDuration;
        // A departure still at DateTime default counts as unset and takes the start time.
        if (flight.ScheduledDeparture == default)
            flight.ScheduledDeparture = startedUtc;
        // An arrival not after departure is derived from the duration: a departure at 10:00 with
        // ScheduledDurationMinutes 90 gives 11:30.
        if (flight.ScheduledArrival <= flight.ScheduledDeparture)
            flight.ScheduledArrival = flight.ScheduledDeparture.Add(scheduledDuration);
        flight.AirlineId = active.AirlineId.Trim().ToUpperInvariant();
        flight.RewardStarTierOverride = active.AirlineTier;
        flight.FlightNumber = active.FlightNumber?.Trim() ?? string.Empty;
        // The archive aircraft type wins when it is non-blank after trimming; otherwise the plain
        // type is used, or empty when both are null.
        flight.AircraftType = active.ArchiveAircraftType?.Trim() is { Length: > 0 } archiveAircraftType
            ? archiveAircraftType
            : active.AircraftType?.Trim() ?? string.Empty;
        // A blank pack id is stored as null rather than as an empty string.
        flight.ArchiveRoutePackId = string.IsNullOrWhiteSpace(active.ArchivePackId)
            ? null
            : active.ArchivePackId.Trim();
        flight.IsGuestContractFlight = active.UseContractGig;
        flight.IsCustomFlight = active.IsCustomFlight;
        flight.WorldEventId = active.WorldEventId;
        flight.CustomFlightFeeReceiptId = active.CustomFeeReceiptId?.Trim() ?? string.Empty;
        flight.AuthorityRosterContextKey = active.RosterContextKey.Trim();
        flight.AuthorityRosterId = active.RosterId.Trim();
        flight.AuthorityFlightAttemptId = active.FlightAttemptId.Trim();
        flight.AuthorityTelemetryGeneration = active.TelemetryGeneration.Trim();
        flight.AuthorityUpgradeRequired = active.UpgradeRequired;
        flight.AuthoritySettlementState = active.SettlementState?.Trim() ?? string.Empty;
        flight.AuthoritySettlementRepairRequired = active.RepairRequired;
        flight.AuthoritySettlementRetryable = active.Retryable;
        flight.AuthoritySettlementRepairAction = active.RepairAction?.Trim() ?? string.Empty;
        flight.AuthoritySettlementReasonCode = active.SettlementPendingReason?.Trim() ?? string.Empty;
        // A recovered flight is treated as already confirmed by the authority and as fully
        // resumable, not recovery-only.
        flight.AuthorityStartConfirmed = true;
        flight.AuthorityRecoveryOnly = false;
        flight.AuthorityActiveReceiptExpired = active.Expired;
        // Only fills ActualDeparture when it is null, so a reused flight keeps its first recorded
        // departure.
        flight.ActualDeparture ??= startedUtc;
        // A Completed flight with a settlement still pending keeps Completed; any other flight
        // stays InProgress if it already was and otherwise becomes Active.
        if (flight.Status != FlightStatus.Completed || !flight.CareerSettlementPending)
            flight.Status = flight.Status == FlightStatus.InProgress ? FlightStatus.InProgress : FlightStatus.Active;
        return flight;
    }

    /// <summary>
    /// Stores a recovered flight and places it in the user's roster with that RosterId, creating a
    /// confirmed roster with no expiry when none is found locally.
    /// </summary>
    private void PersistRecoveredActiveFlight(string userId, CareerAuthorityActiveFlight active, Flight flight)
    {
        // The roster lookup matches the user and an untrimmed ordinal RosterId, while a newly
        // created roster uses the trimmed id.
        var schedule = _schedules.Values.FirstOrDefault(item =>
            item.UserId == userId
            && string.Equals(item.Id, active.RosterId, StringComparison.Ordinal));
        schedule ??= new Schedule
        {
            Id = active.RosterId.Trim(),
            UserId = userId,
            RosterResetVersion = active.RosterResetVersion,
            AirlineId = active.AirlineId.Trim().ToUpperInvariant(),
            FlyingKey = FlyingKeyFromAuthorityContext(active.RosterContextKey),
            AuthorityContextKey = active.RosterContextKey.Trim(),
            AuthorityConfirmed = true,
            IsGuestContractSchedule = active.UseContractGig,
            GuestContractAirlineId = active.UseContractGig ? active.AirlineId.Trim().ToUpperInvariant() : null,
            CreatedDate = (active.StartedAtUtc ?? DateTime.UtcNow).ToUniversalTime(),
            ValidUntil = DateTime.MaxValue,
            Flights = new List<Flight>()
        };
        // Replaces the roster entry with the same Id, or appends one, so the roster never holds
        // two entries for this flight.
        var existingIndex = schedule.Flights.FindIndex(item =>
            string.Equals(item.Id, flight.Id, StringComparison.Ordinal));
        if (existingIndex >= 0)
            schedule.Flights[existingIndex] = flight;
        else
            schedule.Flights.Add(flight);
        schedule.ActiveFlightId = flight.Id;
        schedule.AuthorityContextKey = active.RosterContextKey.Trim();
        schedule.AuthorityConfirmed = true;

        // The flight is written before the roster. If the flight save fails, the method throws
        // before the roster is stored, though the roster object's in-memory Flights list has
        // already been changed.
        _flights[flight.Id] = flight;
        if (_flights.LastSaveFailed)
            throw new IOException("The recovered active flight could not be saved locally.");
        _schedules[schedule.Id] = schedule;
        if (_schedules.LastSaveFailed)
            throw new IOException("The recovered active-flight roster could not be saved locally.");
    }

    /// <summary>
    /// Strips a leading "flying:" prefix, matched case-insensitively, after trimming: " FLYING:abc
    /// " gives "abc". Other keys are returned trimmed, and null gives an empty string.
    /// </summary>
    private static string FlyingKeyFromAuthorityContext(string? contextKey)
    {
        var context = contextKey?.Trim() ?? string.Empty;
        return context.StartsWith("flying:", StringComparison.OrdinalIgnoreCase)
            ? context["flying:".Length..]
            : context;
    }

    /// <summary>
    /// Returns true only when a stored flight agrees with the authority record on identity, route,
    /// economics and flags, which are the values CreateRecoveredActiveFlight copies. It rejects
    /// recovery-only or unconfirmed flights.
    /// </summary>
    private static bool RecoveredFlightMatchesLookup(Flight flight, CareerAuthorityActiveFlight active)
    {
        // Uses the same archive-first aircraft choice as CreateRecoveredActiveFlight so the two
        // compare like with like.
        var activeAircraftType = active.ArchiveAircraftType?.Trim() is { Length: > 0 } archiveAircraftType
            ? archiveAircraftType
            : active.AircraftType?.Trim() ?? string.Empty;
        // Ids and telemetry generation compare ordinally, while codes compare case-insensitively.
        // Duration may differ by less than 0.01 minutes, so 90.005 against 90 still matches. The
        // tier check reads EmployerTier cast to int.
        if (!string.Equals(flight.AuthorityFlightAttemptId, active.FlightAttemptId, StringComparison.Ordinal)
            || !string.Equals(flight.Id, active.RosterFlightId, StringComparison.Ordinal)
            || !flight.AuthorityStartConfirmed
            || flight.AuthorityRecoveryOnly
            || !string.Equals(flight.AuthorityRosterId, active.RosterId, StringComparison.Ordinal)
            || !string.Equals(flight.AuthorityRosterContextKey, active.RosterContextKey, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(flight.DepartureAirport, active.DepartureAirport, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(flight.ArrivalAirport, active.ArrivalAirport, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(flight.AirlineId, active.AirlineId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(flight.FlightNumber ?? string.Empty, active.FlightNumber ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(flight.AircraftType ?? string.Empty, activeAircraftType, StringComparison.OrdinalIgnoreCase)
            || flight.Distance != active.DistanceNm
            || Math.Abs(flight.ScheduledDuration.TotalMinutes - active.ScheduledDurationMinutes) >= 0.01
            || (int)flight.EmployerTier != active.AirlineTier
            || flight.IsGuestContractFlight != active.UseContractGig
            || flight.IsCustomFlight != active.IsCustomFlight
            || !string.Equals(flight.ArchiveRoutePackId ?? string.Empty, active.ArchivePackId?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(flight.CustomFlightFeeReceiptId ?? string.Empty, active.CustomFeeReceiptId?.Trim() ?? string.Empty, StringComparison.Ordinal)
            || flight.AuthorityUpgradeRequired != active.UpgradeRequired
            || !string.Equals(flight.AuthorityTelemetryGeneration, active.TelemetryGeneration, StringComparison.Ordinal))
            return false;
        return true;
    }

    /// <summary>
    /// Moves a flight to Active and optionally claims lifecycle ownership. A missing flight is
    /// ignored.
    /// </summary>
    public async Task StartFlightAsync(string flightId, string? lifecycleOwnerToken = null)
    {
        var flight = await GetFlightAsync(flightId);
        if (flight != null)
        {
            if (flight.AuthorityRecoveryOnly)
                throw new InvalidOperationException("A cancel-only recovery record cannot be resumed or scored.");
            // Flights already InProgress skip registration and the status change; they only
            // refresh the owner token in the else branch.
            if (flight.Status != FlightStatus.InProgress)
            {
                if (!flight.AuthorityStartConfirmed)
                {
                    // The attempt id is created once and persisted before the authority call, so a
                    // later retry registers the same attempt.
                    if (string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId))
                        flight.AuthorityFlightAttemptId = Guid.NewGuid().ToString("N");
                    PersistFlight(flight);
                    // Stores the authority's answer in AuthorityStartConfirmed; when it is false
                    // the method returns with the flight still not Active.
                    if (!(flight.AuthorityStartConfirmed = await _careerAuthority.RegisterFlightStartAsync(flight)))
                        return;
                }
                flight.Status = FlightStatus.Active;
                if (!string.IsNullOrWhiteSpace(lifecycleOwnerToken))
                {
                    flight.LifecycleOwnerToken = lifecycleOwnerToken.Trim();
                    // The revision increments, wraps from long.MaxValue to 1, and never drops
                    // below 1: 0 gives 1, 5 gives 6, and -3 gives 1.
                    flight.LifecycleRevision = flight.LifecycleRevision == long.MaxValue
                        ? 1
                        : Math.Max(1, flight.LifecycleRevision + 1);
                }

                await UpdateFlightAsync(flight);

                // Copies Active status and ownership into the first roster of this user holding
                // the flight. Exceptions here are swallowed, so the stored flight update stands on
                // its own.
                try
                {
                    if (!string.IsNullOrEmpty(flight.UserId))
                    {
                        var scheduleEntry = _schedules.FirstOrDefault(s =>
                        {
                            if (s.Value.UserId != flight.UserId) return false;
                            return s.Value.Flights.Any(f => f.Id == flight.Id);
                        });

                        if (!string.IsNullOrEmpty(scheduleEntry.Key))
                        {
                            var schedule = scheduleEntry.Value;
                            var flightIndex = schedule.Flights.FindIndex(f => f.Id == flight.Id);
                            if (flightIndex >= 0)
                            {
                                schedule.Flights[flightIndex].Status = FlightStatus.Active;
                                // The flightIndex check repeats the enclosing condition; ownership
                                // is copied only when a token is set.
                                if (flightIndex >= 0 && !string.IsNullOrWhiteSpace(flight.LifecycleOwnerToken))
                                {
                                    schedule.Flights[flightIndex].LifecycleOwnerToken = flight.LifecycleOwnerToken;
                                    schedule.Flights[flightIndex].LifecycleRevision = flight.LifecycleRevision;
                                }
                                schedule.ActiveFlightId = flight.Id;
                            }
                            _schedules[scheduleEntry.Key] = schedule;
                        }
                    }
                }
                catch { }
            }
            else if (!string.IsNullOrWhiteSpace(lifecycleOwnerToken))
            {
                // For an InProgress flight only the owner token changes. The revision is not
                // incremented and is raised to 1 only when it is not positive.
                flight.LifecycleOwnerToken = lifecycleOwnerToken.Trim();
                if (flight.LifecycleRevision <= 0) flight.LifecycleRevision = 1;
                await UpdateFlightAsync(flight);
            }
        }
    }

    /// <summary>
    /// Restart clears the live timer and every mutable mission checkpoint without
    /// erasing airframe/route/economics, saved money, or career progression.
    /// </summary>
    public Task<bool> RestartFlightAsync(
        string flightId,
        string expectedLifecycleOwnerToken,
        long expectedLifecycleRevision)
    {
        // Rejects blank ids or tokens and non-positive revisions before anything is queued.
        if (string.IsNullOrWhiteSpace(flightId)
            || string.IsNullOrWhiteSpace(expectedLifecycleOwnerToken)
            || expectedLifecycleRevision <= 0)
            return Task.FromResult(false);
        // The core body runs through _pendingFlightResets keyed by flight id, and its task's
        // result is returned to the caller.
        return _pendingFlightResets.Register(
            flightId,
            () => RestartFlightCoreAsync(
                flightId,
                expectedLifecycleOwnerToken.Trim(),
                expectedLifecycleRevision));
    }

    /// <summary>
    /// Asks the authority to restart the flight's telemetry and then clears local mission results
    /// while keeping route, economics, ids and status. It returns false when preconditions or
    /// ownership fail, and throws when the reset cannot be confirmed.
    /// </summary>
    private async Task<bool> RestartFlightCoreAsync(
        string flightId,
        string expectedLifecycleOwnerToken,
        long expectedLifecycleRevision)
    {
        // Pairs with the finally block that releases _rosterMutationLock; waitForReset is false
        // because this body is itself the pending reset.
        await EnterFlightMutationAsync(flightId, waitForReset: false);
        try
        {
            var flight = await GetFlightAsync(flightId);
            // Restart needs an active, unawarded, authority-confirmed flight with a user, an
            // attempt id, a well-formed telemetry generation and no pending upgrade. The caller
            // must also present the exact current owner token and revision.
            if (flight is null
                || !flight.IsActive
                || flight.IsAwarded
                || string.IsNullOrWhiteSpace(flight.UserId)
                || !flight.AuthorityStartConfirmed
                || string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId)
                || !CareerAuthorityService.IsTelemetryGeneration(flight.AuthorityTelemetryGeneration)
                || flight.AuthorityUpgradeRequired
                || !IsExactFlightLifecycleOwner(
                    flight,
                    expectedLifecycleOwnerToken,
                    expectedLifecycleRevision))
                return false;

            // The request id is persisted before the call and cleared only after success, so a
            // retry after a failure or timeout sends the same id.
            if (string.IsNullOrWhiteSpace(flight.AuthorityRestartRequestId))
            {
                flight.AuthorityRestartRequestId = Guid.NewGuid().ToString("N");
                PersistFlight(flight);
            }
            // The current generation is captured so recovery can tell whether the authority moved
            // to a new one.
            var previousTelemetryGeneration = flight.AuthorityTelemetryGeneration.Trim();
            Exception? restartFailure = null;
            var restarted = false;
            try
            {
                // Each authority round trip gets its own 12-second cancellation window.
                using var restartCts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                restarted = await _careerAuthority.RestartFlightAsync(
                    flight,
                    flight.AuthorityRestartRequestId,
                    restartCts.Token);
                if (!restarted)
                    restartFailure = new InvalidOperationException(
                        "Melsavio could not reset the secure flight data.");
            }
            catch (Exception ex)
            {
                restartFailure = ex;
            }
            // When the restart call failed or threw, the method reads the authority's active
            // flight. If that flight shows the same attempt under a new valid telemetry
            // generation, the restart counts as done, the new generation is adopted and the old
            // generation's telemetry is discarded.
            if (!restarted)
            {
                try
                {
                    using var recoveryCts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                    var active = await _careerAuthority.ReadActiveFlightAsync(
                        flight.UserId,
                        recoveryCts.Token);
                    if (active is not null)
                    {
                        CareerAuthorityService.ValidateActiveFlightReadResult(active);
                        var current = active.Found ? active.Flight : null;
                        if (current?.Recoverable == true
                            && string.Equals(
                                current.FlightAttemptId,
                                flight.AuthorityFlightAttemptId,
                                StringComparison.Ordinal)
                            && CareerAuthorityService.IsTelemetryGeneration(current.TelemetryGeneration)
                            && !string.Equals(
                                current.TelemetryGeneration,
                                previousTelemetryGeneration,
                                StringComparison.Ordinal))
                        {
                            flight.AuthorityTelemetryGeneration = current.TelemetryGeneration.Trim();
                            await _careerAuthority.DiscardRejectedFlightStartTelemetryAsync(
                                flight.UserId,
                                flight.AuthorityFlightAttemptId,
                                previousTelemetryGeneration,
                                recoveryCts.Token);
                            restarted = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Recovery errors are only logged; restarted stays false and the original
                    // failure is raised below.
                    Console.Error.WriteLine(
                        "[Melsavio] flight-restart receipt recovery deferred: " + ex.Message);
                }
            }
            // Throws with the first failure as the inner exception; the local flight is left
            // untouched apart from the persisted restart request id.
            if (!restarted)
                throw new InvalidOperationException(
                    "Melsavio could not confirm whether the secure flight data was reset. " +
                    "The existing flight will continue safely.",
                    restartFailure);

            // Ownership is checked again after the authority calls. On a mismatch the method
            // returns false without clearing local state, even when the authority side has already
            // been reset.
            if (!IsExactFlightLifecycleOwner(
                flight,
                expectedLifecycleOwnerToken,
                expectedLifecycleRevision))
                return false;
            // Clears timing, settlement, grading, observation and aircraft-match results.
            // Settlement is marked retryable, the reward factor returns to 1.0 and the awarded
            // grade to -1.
            flight.ActualDeparture = null;
            flight.ActualArrival = null;
            flight.AuthorityRestartRequestId = string.Empty;
            flight.AuthoritySettlementRequestId = string.Empty;
            flight.RecordedFlightQuote = string.Empty;
            flight.AuthorityVerificationStatus = string.Empty;
            flight.AuthorityUpgradeRequired = false;
            flight.AuthorityZeroAwardReason = string.Empty;
            flight.AuthoritySettlementState = string.Empty;
            flight.AuthoritySettlementEvidenceAccepted = false;
            flight.AuthoritySettlementRepairRequired = false;
            flight.AuthoritySettlementRetryable = true;
            flight.AuthoritySettlementRepairAction = string.Empty;
            flight.AuthoritySettlementReasonCode = string.Empty;
            flight.AuthoritySettlementFailureStage = string.Empty;
            flight.AuthorityGradeBreakdown = null;
            flight.AuthorityLandingSummary = null;
            flight.AwardedGradePercent = -1;
            flight.FailureTier = FlightFailureTier.Clean;
            flight.WasAssisted = false;
            flight.WasTimeAccelerated = false;
            flight.WasPaused = false;
            flight.WasDiversion = false;
            flight.ObservedActiveFlightSeconds = 0;
            flight.ObservedRouteCoverage = 0;
            flight.RewardFactor = 1.0;
            flight.DetectedAircraftTitle = string.Empty;
            flight.DetectedAircraftProviderFamily = string.Empty;
            flight.AircraftMatchTier = string.Empty;
            flight.AircraftMatchSamples = 0;
            flight.AircraftMatchExactSamples = 0;
            flight.AircraftMatchFamilySamples = 0;
            flight.AircraftMatchXpBonus = 0;
            flight.AircraftMatchMoneyBonus = 0m;
            // The flight is persisted before the roster copy; roster errors are swallowed and do
            // not change the true result.
            PersistFlight(flight);
            try
            {
                var scheduleEntry = _schedules.FirstOrDefault(s =>
                    s.Value.UserId == flight.UserId
                    && s.Value.Flights.Any(f => f.Id == flight.Id));
                if (!string.IsNullOrWhiteSpace(scheduleEntry.Key))
                {
                    var schedule = scheduleEntry.Value;
                    var flightIndex = schedule.Flights.FindIndex(f => f.Id == flight.Id);
                    if (flightIndex >= 0)
                        schedule.Flights[flightIndex] = flight;
                    schedule.ActiveFlightId = flight.Id;
                    _schedules[schedule.Id] = schedule;
                }
            }
            catch { }
            return true;
        }
        finally
        {
            _rosterMutationLock.Release();
        }
    }

    /// <summary>
    /// Records an optional landing bonus and then runs the award. A missing flight is ignored, and
    /// recovery-only records throw.
    /// </summary>
    public async Task CompleteFlightAsync(string flightId, LandingQuality? landingQuality = null)
    {
        var flight = await GetFlightAsync(flightId);
        if (flight != null)
        {
            if (flight.AuthorityRecoveryOnly)
                throw new InvalidOperationException(
                    "A cancel-only recovery record cannot be completed or scored.");
            // Excellent maps to 10, Good to 5, Fair to 2 and anything else to 0. A null quality
            // keeps the existing bonus.
            if (landingQuality.HasValue)
                flight.LandingQualityBonus = landingQuality.Value switch
                {
                    LandingQuality.Excellent => 10,
                    LandingQuality.Good => 5,
                    LandingQuality.Fair => 2,
                    _ => 0
                };
            await UpdateFlightAsync(flight);
            await AwardFlightOutcomeAsync(flightId);
        }
    }

    /// <summary>
    /// Marks the roster copy Completed and clears the roster's active pointer, but only for awarded
    /// flights with no pending reward credit or settlement.
    /// </summary>
    private void DetachCompletedFlightFromSchedule(Flight flight)
    {
        // Flights that are unawarded or still settling stay attached, so the roster keeps pointing
        // at them.
        if (!flight.IsAwarded
            || flight.RewardCreditPending
            || CareerAuthorityService.IsPendingSettlement(flight))
            return;

        try
        {
            if (string.IsNullOrEmpty(flight.UserId))
                return;
            var scheduleEntry = _schedules.FirstOrDefault(s =>
                s.Value.UserId == flight.UserId
                && s.Value.Flights.Any(f => f.Id == flight.Id));
            if (string.IsNullOrEmpty(scheduleEntry.Key))
                return;

            var schedule = scheduleEntry.Value;
            var flightIndex = schedule.Flights.FindIndex(f => f.Id == flight.Id);
            if (flightIndex >= 0)
                schedule.Flights[flightIndex].Status = FlightStatus.Completed;

            if (schedule.ActiveFlightId == flight.Id)
                schedule.ActiveFlightId = null;
            _schedules[scheduleEntry.Key] = schedule;
        }
        catch { }
    }

    /// <summary>
    /// Same guards and queueing as RestartFlightAsync, but the core returns the flight to
    /// Scheduled.
    /// </summary>
    public Task<bool> ResetFlightToScheduledAsync(
        string flightId,
        string expectedLifecycleOwnerToken,
        long expectedLifecycleRevision)
    {
        if (string.IsNullOrWhiteSpace(flightId)
            || string.IsNullOrWhiteSpace(expectedLifecycleOwnerToken)
            || expectedLifecycleRevision <= 0)
            return Task.FromResult(false);
        return _pendingFlightResets.Register(
            flightId,
            () => ResetFlightToScheduledCoreAsync(
                flightId,
                expectedLifecycleOwnerToken.Trim(),
                expectedLifecycleRevision));
    }

    private async Task<bool> ResetFlightToScheduledCoreAsync(
        string flightId,
        string expectedLifecycleOwnerToken,
        long expectedLifecycleRevision)
    {
        // As in restart, the finally block releases the lock this call enters.
        await EnterFlightMutationAsync(flightId, waitForReset: false);
        try
        {
            var flight = await GetFlightAsync(flightId);
            if (flight is null
                || !flight.IsActive
                || !IsExactFlightLifecycleOwner(
                    flight,
                    expectedLifecycleOwnerToken,
                    expectedLifecycleRevision))
                return false;

            // The authority attempt is abandoned first, then ownership is checked again, so local
            // state changes only if the caller still owns the flight.
            await AbandonAuthorityFlightIfNeededAsync(flight);
            if (!IsExactFlightLifecycleOwner(
                flight,
                expectedLifecycleOwnerToken,
                expectedLifecycleRevision))
                return false;
            flight.Status = FlightStatus.Scheduled;
            flight.ActualDeparture = null;
            flight.ActualArrival = null;
            // Clearing the token and bumping the revision means the caller's old token and
            // revision no longer match: revision 3 becomes 4.
            flight.LifecycleOwnerToken = string.Empty;
            flight.LifecycleRevision = flight.LifecycleRevision == long.MaxValue
                ? 1
                : Math.Max(1, flight.LifecycleRevision + 1);
            await UpdateFlightAsync(flight);

            try
            {
                if (!string.IsNullOrEmpty(flight.UserId))
                {
                    var scheduleEntry = _schedules.FirstOrDefault(s =>
                    {
                        if (s.Value.UserId != flight.UserId) return false;
                        return s.Value.Flights.Any(f => f.Id == flight.Id);
                    });

                    if (!string.IsNullOrEmpty(scheduleEntry.Key))
                    {
                        var schedule = scheduleEntry.Value;
                        var flightIndex = schedule.Flights.FindIndex(f => f.Id == flight.Id);
                        if (flightIndex >= 0)
                        {
                            // Only status, timing and ownership are copied into the roster entry,
                            // not the whole flight object.
                            schedule.Flights[flightIndex].Status = FlightStatus.Scheduled;
                            schedule.Flights[flightIndex].ActualDeparture = null;
                            schedule.Flights[flightIndex].ActualArrival = null;
                            schedule.Flights[flightIndex].LifecycleOwnerToken = flight.LifecycleOwnerToken;
                            schedule.Flights[flightIndex].LifecycleRevision = flight.LifecycleRevision;
                        }
                        if (schedule.ActiveFlightId == flight.Id) schedule.ActiveFlightId = null;
                        _schedules[scheduleEntry.Key] = schedule;
                    }
                }
            }
            catch { }
            return true;
        }
        finally
        {
            _rosterMutationLock.Release();
        }
    }

    /// <summary>
    /// Undoes a fresh start the authority rejected on the ground, once the user, flight id, attempt
    /// id and telemetry generation all match the local flight, and then refreshes the authority and
    /// roster state. It returns the current schedule, or null when a pending completion will do the
    /// cleanup instead.
    /// </summary>
    public async Task<Schedule?> HandleFreshStartGroundRejectionAsync(
        string userId,
        string flightId,
        string flightAttemptId,
        string telemetryGeneration,
        bool completionOwnsCleanup = false)
    {
        var uid = userId?.Trim() ?? string.Empty;
        var id = flightId?.Trim() ?? string.Empty;
        var attemptId = flightAttemptId?.Trim() ?? string.Empty;
        var generation = telemetryGeneration?.Trim() ?? string.Empty;
        // Trimmed inputs must all be non-empty and the generation must pass IsTelemetryGeneration;
        // anything else throws before the lock is taken.
        if (uid.Length == 0 || id.Length == 0 || attemptId.Length == 0
            || !CareerAuthorityService.IsTelemetryGeneration(generation))
            throw new ArgumentException("An exact rejected flight identity is required.");

        var deferredToCompletion = false;
        await _rosterMutationLock.WaitAsync();
        try
        {
            // Unless the caller is the completion path itself, a pending completion for this
            // flight takes over cleanup and nothing local changes.
            if (!completionOwnsCleanup && _pendingFlightCompletions.IsPending(id))
            {
                deferredToCompletion = true;
            }
            else if (_flights.TryGetValue(id, out var flight)
                && string.Equals(flight.UserId?.Trim(), uid, StringComparison.Ordinal)
                && string.Equals(
                    flight.AuthorityFlightAttemptId?.Trim(),
                    attemptId,
                    StringComparison.Ordinal)
                && string.Equals(
                    flight.AuthorityTelemetryGeneration?.Trim(),
                    generation,
                    StringComparison.Ordinal))
            {
                // Journals match the user ordinally and the flight id case-insensitively. Each one
                // is removed and then marked complete in _pendingFlightCompletions; a failed save
                // throws midway, leaving the remaining journals in place.
                var uncertainJournals = _completionJournals.Values.Where(item =>
                        string.Equals(item.UserId, uid, StringComparison.Ordinal)
                        && string.Equals(item.FlightId, id, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                foreach (var journal in uncertainJournals)
                {
                    _completionJournals.Remove(journal.Id);
                    if (_completionJournals.LastSaveFailed)
                        throw new IOException("The rejected flight completion receipt could not be cleared.");
                    _pendingFlightCompletions.Complete(journal.FlightId, journal.Id);
                }
                ResetFreshStartGroundRejectedFlight(flight);
                PersistFlight(flight);

                // Every roster of the user holding the flight is updated, not only the first one,
                // and each save is checked.
                var rosterRows = _schedules
                    .Where(item => string.Equals(
                            item.Value.UserId,
                            uid,
                            StringComparison.Ordinal)
                        && item.Value.Flights.Any(candidate =>
                            string.Equals(
                                candidate.Id,
                                id,
                                StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                foreach (var row in rosterRows)
                {
                    var schedule = row.Value;
                    var flightIndex = schedule.Flights.FindIndex(candidate =>
                        string.Equals(
                            candidate.Id,
                            id,
                            StringComparison.OrdinalIgnoreCase));
                    if (flightIndex >= 0)
                        schedule.Flights[flightIndex] = flight;
                    if (string.Equals(
                        schedule.ActiveFlightId,
                        id,
                        StringComparison.OrdinalIgnoreCase))
                        schedule.ActiveFlightId = null;
                    _schedules[row.Key] = schedule;
                    if (_schedules.LastSaveFailed)
                        throw new IOException("The rejected flight could not be reset in the local roster.");
                }

                // The ordinary no-active cache must not serve a pre-reject read after
                // this deliberate receipt deletion. Do not refill it with the same stale read.
                _noActiveReadUserId = uid;
                _nextGlobalActiveReadUtc = DateTime.UtcNow.Add(GlobalActiveReadCacheLifetime);
                // The validated-active cache is emptied and its next read is made due at once.
                _validatedActiveReadUserId = string.Empty;
                _validatedActiveAttemptId = string.Empty;
                _nextValidatedActiveReadUtc = DateTime.MinValue;
            }
        }
        finally
        {
            _rosterMutationLock.Release();
        }
        // The lock is released before the slower authority and user-service calls below.
        if (deferredToCompletion)
            return null;

        var user = await _userService.GetUserAsync(uid);
        if (user is not null && _careerAuthority.IsConfigured)
        {
            // Refresh errors are logged and do not stop the method from returning the local
            // schedule.
            try
            {
                var authority = await _careerAuthority.SynchronizeAsync(user);
                if (authority is not null)
                {
                    authority.ApplyTo(user, 0);
                    await _userService.UpdateUserAsync(user);
                }
                await TrySynchronizeRosterCacheAsync(
                    user,
                    User.CanonicalizeFlyingKey(user.EffectiveFlyingKey),
                    force: true);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(
                    "[Melsavio] rejected fresh-flight authority refresh deferred: " + ex.Message);
            }
        }
        // The schedule is read after any local reset and refresh, so it reflects whatever state
        // was reached.
        return await GetCurrentScheduleAsync(uid);
    }
}
