/*
 * Runs a flight leg's completion-receipt lifecycle and looks up a user's active leg. A lifecycle
 * claim stamps an owner token and revision on an active flight. A completion receipt is then
 * registered as a journal under a new id, sealed with a checked award snapshot, and consumed.
 * Consuming awards the outcome, confirms settlement and clears the journal and its
 * pending-completion marker, while cancel drops an unsealed journal. Claim, register, seal and
 * cancel serialize on _rosterMutationLock with a two-second wait and return null, default or
 * false, or just return, when it times out. Active-flight lookup tries schedule pointers and then
 * any active flight of the user; with a configured career authority it defers to a server read
 * under its own lock and short-lived per-user caches.
 */
using Melsavio.Models;
using Melsavio.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio;

public partial class FlightService : IFlightService
{
    /// <summary>
    /// Claims the lifecycle of an active, non-recovery-only flight for the given owner token and
    /// returns the value ClaimFlightLifecycle reports. Returns null on blank input, a pending reset
    /// or completion, a lock timeout, a user mismatch, or a failed save.
    /// </summary>
    public long? TryCommitPreparedFlightLifecycleClaim(
        string userId,
        string flightId,
        string lifecycleOwnerToken)
    {
        string uid = userId?.Trim() ?? string.Empty;
        string id = flightId?.Trim() ?? string.Empty;
        string lifecycleOwner = lifecycleOwnerToken?.Trim() ?? string.Empty;
        // Wait is the last operand, so the lock is only tried after every cheap check passes. When
        // it times out the method returns before the try, so the finally never releases a lock it
        // does not hold.
        if (uid.Length == 0
            || id.Length == 0
            || lifecycleOwner.Length == 0
            || _pendingFlightResets.IsPending(id)
            || _pendingFlightCompletions.IsPending(id)
            || !_rosterMutationLock.Wait(TimeSpan.FromSeconds(2)))
        {
            return null;
        }
        try
        {
            // The pending checks repeat under the lock because a reset or completion may have
            // registered after the first check. The stored user id is trimmed and compared
            // ordinally.
            if (_pendingFlightResets.IsPending(id)
                || _pendingFlightCompletions.IsPending(id)
                || !_flights.TryGetValue(id, out Flight? flight)
                || flight == null
                || !flight.IsActive
                || flight.AuthorityRecoveryOnly
                || !string.Equals(flight.UserId?.Trim(), uid, StringComparison.Ordinal))
            {
                return null;
            }

            // The prior owner and revision are kept so the catch can put them back on the flight
            // if any later save step throws.
            string previousLifecycleOwner = flight.LifecycleOwnerToken;
            long previousLifecycleRevision = flight.LifecycleRevision;
            long claimed = ClaimFlightLifecycle(flight, lifecycleOwner);
            try
            {
                PersistFlight(flight);
                // Finds the user's schedule that lists this flight; when none does, FirstOrDefault
                // yields a default pair whose Key is null, and the schedule step is skipped.
                var owner = _schedules.FirstOrDefault(item =>
                    item.Value.UserId == uid
                    && item.Value.Flights.Any(itemFlight => itemFlight.Id == id));
                if (!string.IsNullOrWhiteSpace(owner.Key))
                {
                    Schedule schedule = owner.Value;
                    int index = schedule.Flights.FindIndex(item => item.Id == id);
                    if (index >= 0)
                    {
                        // The matching entry in the schedule's Flights list gets the same owner
                        // token and revision, so the schedule record carries the claim too.
                        schedule.Flights[index].LifecycleOwnerToken = flight.LifecycleOwnerToken;
                        schedule.Flights[index].LifecycleRevision = flight.LifecycleRevision;
                    }
                    // Writing the schedule back through the indexer stores it. LastSaveFailed is
                    // then read, and a failed save is turned into an exception that the catch
                    // handles.
                    _schedules[schedule.Id] = schedule;
                    if (_schedules.LastSaveFailed)
                        throw new IOException("The prepared flight lifecycle could not be saved.");
                }
                return claimed;
            }
            catch
            {
                // Rollback restores the flight's owner and revision and tries one save; a failure
                // of that save is swallowed, so the caller still gets null.
                flight.LifecycleOwnerToken = previousLifecycleOwner;
                flight.LifecycleRevision = previousLifecycleRevision;
                try { PersistFlight(flight); } catch { }
                return null;
            }
        }
        finally
        {
            _rosterMutationLock.Release();
        }
    }

    /// <summary>
    /// Opens a completion journal for a flight whose lifecycle is held exactly by the given owner
    /// and revision, and returns its receipt. A repeat call with the same flight, user, owner and
    /// revision returns the existing receipt; any mismatch or failure returns default.
    /// </summary>
    public FlightCompletionReceipt TryRegisterFlightCompletionReceipt(
        string userId,
        string flightId,
        string lifecycleOwnerToken,
        long lifecycleRevision)
    {
        string uid = userId?.Trim() ?? string.Empty;
        string id = flightId?.Trim() ?? string.Empty;
        string lifecycleOwner = lifecycleOwnerToken?.Trim() ?? string.Empty;
        if (uid.Length == 0
            || id.Length == 0
            || lifecycleOwner.Length == 0
            || lifecycleRevision <= 0)
            return default;
        if (!_rosterMutationLock.Wait(TimeSpan.FromSeconds(2)))
            return default;
        try
        {
            // Journals are looked up by flight id, compared case-insensitively. A journal held by
            // another owner or revision makes this call return default until that journal is
            // cleared.
            FlightCompletionJournal? existing = _completionJournals.Values
                .FirstOrDefault(item => string.Equals(item.FlightId, id, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                FlightCompletionReceipt receipt = existing.ToReceipt();
                if (!receipt.IsValid
                    || !string.Equals(existing.UserId, uid, StringComparison.Ordinal)
                    || !string.Equals(existing.LifecycleOwnerToken, lifecycleOwner, StringComparison.Ordinal)
                    || existing.LifecycleRevision != lifecycleRevision)
                    return default;
                // The pending-completion marker is registered again for the existing journal and
                // the result is ignored, so a retry gets the same receipt either way.
                _pendingFlightCompletions.Register(id, existing.Id);
                return receipt;
            }

            if (!_flights.TryGetValue(id, out Flight? flight)
                || flight == null
                || !flight.IsActive
                || !string.Equals(flight.UserId?.Trim(), uid, StringComparison.Ordinal)
                || !IsExactFlightLifecycleOwner(flight, lifecycleOwner, lifecycleRevision))
                return default;

            // Id is a new GUID in "N" format, 32 hex digits with no hyphens; CreatedAtUnixMs
            // counts milliseconds since the Unix epoch in UTC.
            var journal = new FlightCompletionJournal
            {
                Id = Guid.NewGuid().ToString("N"),
                FlightId = id,
                UserId = uid,
                LifecycleOwnerToken = lifecycleOwner,
                LifecycleRevision = lifecycleRevision,
                CreatedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            _completionJournals[journal.Id] = journal;
            // The journal must be both stored and linked as the flight's pending completion; if
            // either step fails, it is removed again before returning default.
            if (_completionJournals.LastSaveFailed || !_pendingFlightCompletions.Register(id, journal.Id))
            {
                _completionJournals.Remove(journal.Id);
                return default;
            }

            return journal.ToReceipt();
        }
        finally
        {
            _rosterMutationLock.Release();
        }
    }

    /// <summary>
    /// Seals a registered receipt with an award snapshot and copies the snapshot onto the flight.
    /// Returns true once the sealed journal reads back matching, and false on bad input, lock
    /// timeout, mismatch or failed save.
    /// </summary>
    public bool TrySealFlightCompletionReceipt(
        FlightCompletionReceipt receipt,
        FlightCompletionAwardSnapshot snapshot)
    {
        // Bounds are checked before locking: FinalXp in 0..MaxPerFlightXp, FinalMoney in
        // 0..MaxPerFlightSalary, GradePercent finite in 0..100, and the other three doubles
        // finite. For example, a GradePercent of 100.5 or NaN returns false.
        if (!receipt.IsValid
            || snapshot == null
            || snapshot.FinalXp < 0
            || snapshot.FinalXp > MaxPerFlightXp
            || snapshot.FinalMoney < 0m
            || snapshot.FinalMoney > MaxPerFlightSalary
            || !double.IsFinite(snapshot.GradePercent)
            || snapshot.GradePercent < 0
            || snapshot.GradePercent > 100
            || !double.IsFinite(snapshot.ObservedActiveFlightSeconds)
            || !double.IsFinite(snapshot.ObservedRouteCoverage)
            || !double.IsFinite(snapshot.RewardFactor))
            return false;
        if (!_rosterMutationLock.Wait(TimeSpan.FromSeconds(2)))
            return false;
        try
        {
            if (!_completionJournals.TryGetValue(receipt.ReceiptId, out FlightCompletionJournal? journal)
                || journal == null
                || !JournalMatchesReceipt(journal, receipt))
                return false;
            // A journal already sealed keeps its first award. The new snapshot is ignored and the
            // answer only says whether the stored award is still in range, so sealing twice gives
            // the same result.
            if (journal.IsSealed && journal.Award != null)
            {
                return IsValidCompletionAwardSnapshot(journal.Award);
            }
            // The flight must still be active and held by the receipt's exact owner and revision,
            // so a receipt from an older lifecycle cannot seal.
            if (!_flights.TryGetValue(receipt.FlightId, out Flight? flight)
                || flight == null
                || !flight.IsActive
                || !string.Equals(flight.UserId?.Trim(), receipt.UserId, StringComparison.Ordinal)
                || !IsExactFlightLifecycleOwner(
                    flight,
                    receipt.LifecycleOwnerToken,
                    receipt.LifecycleRevision))
                return false;

            if (!TryPersistSealedCompletionJournal(
                    _completionJournals,
                    journal,
                    receipt,
                    snapshot,
                    out FlightCompletionJournal sealedJournal))
                return false;
            try
            {
                // Copying onto the flight is secondary. Errors here are swallowed and true is
                // still returned, because the sealed journal already holds the award.
                ApplyCompletionAwardSnapshot(flight, sealedJournal.Award!);
                PersistFlight(flight);
            }
            catch
            {
                // The sealed receipt is the durable source of truth.
            }
            return true;
        }
        finally
        {
            _rosterMutationLock.Release();
        }
    }

    /// <summary>
    /// Answers without taking the lock. While the journal exists, it decides. Once the journal is
    /// gone, as after a consumed receipt, the flight itself must be completed, awarded and still
    /// carry the receipt's user, owner and revision.
    /// </summary>
    public bool IsFlightCompletionReceiptSealed(FlightCompletionReceipt receipt)
    {
        if (!receipt.IsValid)
            return false;
        if (_completionJournals.TryGetValue(receipt.ReceiptId, out FlightCompletionJournal? journal)
            && journal != null)
        {
            return JournalMatchesReceipt(journal, receipt)
                && journal.IsSealed
                && journal.Award != null
                && IsValidCompletionAwardSnapshot(journal.Award);
        }
        return _flights.TryGetValue(receipt.FlightId, out Flight? flight)
            && flight != null
            && flight.IsCompleted
            && flight.IsAwarded
            && string.Equals(flight.UserId?.Trim(), receipt.UserId, StringComparison.Ordinal)
            && IsExactFlightLifecycleOwner(
                flight,
                receipt.LifecycleOwnerToken,
                receipt.LifecycleRevision);
    }

    /// <summary>
    /// Drops a journal that matches the receipt and is not sealed; sealed journals are never
    /// removed here. Returns silently on an invalid receipt or a lock timeout.
    /// </summary>
    public void CancelUnsealedFlightCompletionReceipt(FlightCompletionReceipt receipt)
    {
        if (!receipt.IsValid || !_rosterMutationLock.Wait(TimeSpan.FromSeconds(2)))
            return;
        try
        {
            if (!_completionJournals.TryGetValue(receipt.ReceiptId, out FlightCompletionJournal? journal)
                || journal == null
                || !JournalMatchesReceipt(journal, receipt)
                || journal.IsSealed)
                return;
            _completionJournals.Remove(journal.Id);
            // The pending-completion marker is cleared only after the removal was saved, so a
            // failed save leaves the flight marked as pending completion.
            if (!_completionJournals.LastSaveFailed)
                _pendingFlightCompletions.Complete(journal.FlightId, journal.Id);
        }
        finally
        {
            _rosterMutationLock.Release();
        }
    }

    /// <summary>
    /// Pays out a sealed receipt. It applies the stored award to the flight, awards XP and money
    /// through AwardFlightOutcomeAsync, then requires the flight to read back as fully settled
    /// before clearing the journal and marker. Runs without _rosterMutationLock and reports every
    /// failure as an exception.
    /// </summary>
    public async Task<(int BonusXP, decimal BrandBonusMoney)> ConsumeFlightCompletionReceiptAsync(
        FlightCompletionReceipt receipt)
    {
        if (!receipt.IsValid
            || !_completionJournals.TryGetValue(receipt.ReceiptId, out FlightCompletionJournal? journal)
            || journal == null
            || !JournalMatchesReceipt(journal, receipt)
            || !journal.IsSealed
            || journal.Award == null
            || !IsValidCompletionAwardSnapshot(journal.Award))
            throw new InvalidOperationException("The exact flight completion receipt is unavailable.");

        Flight? flight = await GetFlightAsync(receipt.FlightId);
        // Once the flight is completed, only the user is checked and the lifecycle owner test is
        // skipped.
        if (flight == null
            || !string.Equals(flight.UserId?.Trim(), receipt.UserId, StringComparison.Ordinal)
            || (!flight.IsCompleted
                && !IsExactFlightLifecycleOwner(
                    flight,
                    receipt.LifecycleOwnerToken,
                    receipt.LifecycleRevision)))
            throw new InvalidOperationException("The flight completion receipt no longer owns this leg.");

        // The award details are saved on the flight through UpdateFlightAsync before the award
        // call is made.
        ApplyCompletionAwardSnapshot(flight, journal.Award);
        await UpdateFlightAsync(flight);
        (int xp, decimal money) awarded;
        try
        {
            awarded = await AwardFlightOutcomeAsync(
                receipt.FlightId,
                journal.Award.FinalXp,
                journal.Award.FinalMoney,
                journal.Award.GradePercent);
        }
        catch (FlightStartRequiresDepartureGroundException starter)
        {
            // On a departure-ground rejection the handler runs and the exception is rethrown. The
            // journal and marker stay in place, so the sealed receipt remains available for a
            // later consume.
            await HandleFreshStartGroundRejectionAsync(
                starter.UserId,
                receipt.FlightId,
                starter.FlightAttemptId,
                starter.TelemetryGeneration,
                true);
            throw;
        }
        catch (FlightCompletionNotReadyException)
        {
            // When the flight is not ready, the sealed journal is discarded and the marker
            // cleared, so TryRegisterFlightCompletionReceipt can open a new journal later. If the
            // removal cannot be saved, an IOException replaces the original exception and the
            // marker stays.
            _completionJournals.Remove(journal.Id);
            if (_completionJournals.LastSaveFailed)
                throw new IOException("The unfinished completion receipt could not be released durably.");
            _pendingFlightCompletions.Complete(journal.FlightId, journal.Id);
            throw;
        }

        // Settlement is proven by re-reading the flight. It must be completed and awarded, with no
        // reward credit pending and no repair required, accepted evidence, and the exact states
        // "settled_verified" and "server-verified-telemetry". Otherwise the journal is kept.
        Flight? settled = await GetFlightAsync(receipt.FlightId);
        if (settled?.IsCompleted != true
            || !settled.IsAwarded
            || settled.RewardCreditPending
            || !string.Equals(settled.AuthoritySettlementState, "settled_verified", StringComparison.Ordinal)
            || !settled.AuthoritySettlementEvidenceAccepted
            || settled.AuthoritySettlementRepairRequired
            || !string.Equals(
                settled.AuthorityVerificationStatus,
                "server-verified-telemetry",
                StringComparison.Ordinal))
            throw new InvalidOperationException("The flight completion receipt was not durably settled.");

        // Clearing happens only after settlement is confirmed. If the removal cannot be saved, an
        // IOException is thrown even though AwardFlightOutcomeAsync already returned, and the
        // marker stays.
        _completionJournals.Remove(journal.Id);
        if (_completionJournals.LastSaveFailed)
            throw new IOException("The completed flight receipt could not be cleared durably.");
        _pendingFlightCompletions.Complete(journal.FlightId, journal.Id);
        return awarded;
    }

    /// <summary>
    /// Receipt and journal must agree on id, flight, user, owner token and revision. Only the
    /// flight id ignores case, matching the case-insensitive journal lookup in
    /// TryRegisterFlightCompletionReceipt.
    /// </summary>
    private static bool JournalMatchesReceipt(
        FlightCompletionJournal journal,
        FlightCompletionReceipt receipt)
    {
        return string.Equals(journal.Id, receipt.ReceiptId, StringComparison.Ordinal)
            && string.Equals(journal.FlightId, receipt.FlightId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(journal.UserId, receipt.UserId, StringComparison.Ordinal)
            && string.Equals(journal.LifecycleOwnerToken, receipt.LifecycleOwnerToken, StringComparison.Ordinal)
            && journal.LifecycleRevision == receipt.LifecycleRevision;
    }

    /// <summary>
    /// Builds a new snapshot object with the same field values, so the sealed journal does not
    /// share the caller's instance.
    /// </summary>
    private static FlightCompletionAwardSnapshot CloneCompletionAwardSnapshot(
        FlightCompletionAwardSnapshot source)
    {
        return new FlightCompletionAwardSnapshot
        {
            RecordedFlightQuote = source.RecordedFlightQuote,
            FinalXp = source.FinalXp,
            FinalMoney = source.FinalMoney,
            GradePercent = source.GradePercent,
            FailureTier = source.FailureTier,
            WasAssisted = source.WasAssisted,
            WasTimeAccelerated = source.WasTimeAccelerated,
            WasPaused = source.WasPaused,
            WasDiversion = source.WasDiversion,
            ObservedActiveFlightSeconds = source.ObservedActiveFlightSeconds,
            ObservedRouteCoverage = source.ObservedRouteCoverage,
            RewardFactor = source.RewardFactor,
            AircraftMatchTier = source.AircraftMatchTier,
            AircraftMatchSamples = source.AircraftMatchSamples,
            AircraftMatchExactSamples = source.AircraftMatchExactSamples,
            AircraftMatchFamilySamples = source.AircraftMatchFamilySamples,
            AircraftMatchXpBonus = source.AircraftMatchXpBonus,
            AircraftMatchMoneyBonus = source.AircraftMatchMoneyBonus
        };
    }

    /// <summary>
    /// Writes a sealed copy of the journal, keeping its id, owner, revision and creation time, into
    /// the given store. Reports success only when the save did not fail and the record read back
    /// matches the receipt, is sealed and has an award equal field by field to the one written. The
    /// input journal object is left unchanged.
    /// </summary>
    internal static bool TryPersistSealedCompletionJournal(
        PersistedDictionary<FlightCompletionJournal> store,
        FlightCompletionJournal journal,
        FlightCompletionReceipt receipt,
        FlightCompletionAwardSnapshot snapshot,
        out FlightCompletionJournal sealedJournal)
    {
        // sealedJournal starts as this copy and is returned as-is when a check fails. On success,
        // the last clause below swaps in the record read back from the store; that clause is
        // always true there because durableJournal was already checked for null.
        sealedJournal = new FlightCompletionJournal
        {
            Id = journal.Id,
            FlightId = journal.FlightId,
            UserId = journal.UserId,
            LifecycleOwnerToken = journal.LifecycleOwnerToken,
            LifecycleRevision = journal.LifecycleRevision,
            CreatedAtUnixMs = journal.CreatedAtUnixMs,
            IsSealed = true,
            Award = CloneCompletionAwardSnapshot(snapshot)
        };
        store[sealedJournal.Id] = sealedJournal;
        // Re-read the stored record rather than trusting the caller's
        // in-memory object.
        return !store.LastSaveFailed
            && store.TryGetValue(sealedJournal.Id, out FlightCompletionJournal? durableJournal)
            && durableJournal != null
            && JournalMatchesReceipt(durableJournal, receipt)
            && durableJournal.IsSealed
            && durableJournal.Award != null
            && CompletionAwardSnapshotsEqual(durableJournal.Award, sealedJournal.Award!)
            && (sealedJournal = durableJournal) != null;
    }

    /// <summary>
    /// Applies the same bounds that TrySealFlightCompletionReceipt checks on input to a stored
    /// award. The relational patterns also reject NaN, since every comparison with NaN is false.
    /// </summary>
    private static bool IsValidCompletionAwardSnapshot(FlightCompletionAwardSnapshot snapshot)
    {
        int xp = snapshot.FinalXp;
        decimal money = snapshot.FinalMoney;
        return xp is >= 0 and <= MaxPerFlightXp
            && money is >= 0m and <= MaxPerFlightSalary
            && double.IsFinite(snapshot.GradePercent)
            && snapshot.GradePercent is >= 0 and <= 100
            && double.IsFinite(snapshot.ObservedActiveFlightSeconds)
            && double.IsFinite(snapshot.ObservedRouteCoverage)
            && double.IsFinite(snapshot.RewardFactor);
    }

    /// <summary>
    /// Doubles are compared with Equals rather than ==, so two NaN values count as equal. Decimals
    /// compare by value, so 1.0m equals 1.00m.
    /// </summary>
    private static bool CompletionAwardSnapshotsEqual(
        FlightCompletionAwardSnapshot left,
        FlightCompletionAwardSnapshot right)
    {
        return left.RecordedFlightQuote == right.RecordedFlightQuote
            && left.FinalXp == right.FinalXp
            && left.FinalMoney == right.FinalMoney
            && left.GradePercent.Equals(right.GradePercent)
            && left.FailureTier == right.FailureTier
            && left.WasAssisted == right.WasAssisted
            && left.WasTimeAccelerated == right.WasTimeAccelerated
            && left.WasPaused == right.WasPaused
            && left.WasDiversion == right.WasDiversion
            && left.ObservedActiveFlightSeconds.Equals(right.ObservedActiveFlightSeconds)
            && left.ObservedRouteCoverage.Equals(right.ObservedRouteCoverage)
            && left.RewardFactor.Equals(right.RewardFactor)
            && string.Equals(left.AircraftMatchTier, right.AircraftMatchTier, StringComparison.Ordinal)
            && left.AircraftMatchSamples == right.AircraftMatchSamples
            && left.AircraftMatchExactSamples == right.AircraftMatchExactSamples
            && left.AircraftMatchFamilySamples == right.AircraftMatchFamilySamples
            && left.AircraftMatchXpBonus == right.AircraftMatchXpBonus
            && left.AircraftMatchMoneyBonus == right.AircraftMatchMoneyBonus;
    }

    /// <summary>
    /// Copies the descriptive award fields onto the flight. Null strings become empty, seconds,
    /// sample counts and bonuses are floored at 0, and route coverage and reward factor are clamped
    /// to 0..1. For example, a RewardFactor of 1.4 becomes 1. FinalXp, FinalMoney and GradePercent
    /// are not copied here.
    /// </summary>
    private static void ApplyCompletionAwardSnapshot(
        Flight flight,
        FlightCompletionAwardSnapshot snapshot)
    {
        flight.RecordedFlightQuote = snapshot.RecordedFlightQuote ?? string.Empty;
        flight.FailureTier = snapshot.FailureTier;
        flight.WasAssisted = snapshot.WasAssisted;
        flight.WasTimeAccelerated = snapshot.WasTimeAccelerated;
        flight.WasPaused = snapshot.WasPaused;
        flight.WasDiversion = snapshot.WasDiversion;
        flight.ObservedActiveFlightSeconds = Math.Max(0, snapshot.ObservedActiveFlightSeconds);
        flight.ObservedRouteCoverage = Math.Clamp(snapshot.ObservedRouteCoverage, 0, 1);
        flight.RewardFactor = Math.Clamp(snapshot.RewardFactor, 0, 1);
        flight.AircraftMatchTier = snapshot.AircraftMatchTier ?? string.Empty;
        flight.AircraftMatchSamples = Math.Max(0, snapshot.AircraftMatchSamples);
        flight.AircraftMatchExactSamples = Math.Max(0, snapshot.AircraftMatchExactSamples);
        flight.AircraftMatchFamilySamples = Math.Max(0, snapshot.AircraftMatchFamilySamples);
        flight.AircraftMatchXpBonus = Math.Max(0, snapshot.AircraftMatchXpBonus);
        flight.AircraftMatchMoneyBonus = Math.Max(0m, snapshot.AircraftMatchMoneyBonus);
    }
    
    /// <summary>
    /// Finds the user's active flight locally and refreshes its airline snapshot unless it is
    /// recovery-only. When a career authority is configured, that local result is passed to the
    /// authority read as the fallback.
    /// </summary>
    public async Task<Flight?> GetActiveFlightAsync(string userId)
    {
        // Prefer the current schedule's active flight, then fall back to the
        // other schedules the same user owns, so a running leg stays
        // retrievable after its schedule has been replaced.
        Schedule? preferred = await GetCurrentScheduleAsync(userId);
        var candidateSchedules = new List<Schedule>();
        if (preferred != null)
            candidateSchedules.Add(preferred);
        candidateSchedules.AddRange(_schedules.Values
            .Where(s => s.UserId == userId && (preferred == null || s.Id != preferred.Id)));

        Flight? localActive = null;
        foreach (var schedule in candidateSchedules)
        {
            if (!string.IsNullOrWhiteSpace(schedule.ActiveFlightId))
            {
                string activeId = schedule.ActiveFlightId;
                Flight? fromList = schedule.Flights.FirstOrDefault(
                    f => string.Equals(f.Id, activeId, StringComparison.OrdinalIgnoreCase));
                // The _flights entry wins over the schedule's own list entry; the list entry is
                // used only when _flights has no entry for that id.
                Flight? active = _flights.TryGetValue(activeId, out Flight? global) ? global : fromList;

                if (active == null
                    || active.Status == FlightStatus.Completed
                    || active.Status == FlightStatus.Cancelled)
                {
                    // Stale reference: strip the dangling ActiveFlightId so it
                    // isn't re-checked, and keep searching.
                    schedule.ActiveFlightId = null;
                    _schedules[schedule.Id] = schedule;
                    continue;
                }

                // A flight that is neither finished nor active keeps its pointer, and the loop
                // moves on to the next schedule.
                if (active.IsActive)
                {
                    if (!active.AuthorityRecoveryOnly)
                    {
                        User? authorityUser =
                            await _userService.GetUserAsync(userId);
                        await EnsureAirlineSnapshotAsync(active, authorityUser, null);
                    }
                    localActive = active;
                    break;
                }
            }
        }

        // When several flights are active, the one with the latest actual departure is taken,
        // using the scheduled departure when no actual departure was recorded.
        if (localActive == null)
        {
            // Global fallback: search all flights of the same user, not only
            // flights referenced by schedules.
            localActive = _flights.Values
                .Where(f => string.Equals(
                    f.UserId,
                    userId,
                    StringComparison.Ordinal) && f.IsActive)
                .OrderByDescending(f => f.ActualDeparture ?? f.ScheduledDeparture)
                .FirstOrDefault();
            if (localActive != null && !localActive.AuthorityRecoveryOnly)
            {
                User? authorityUser =
                    await _userService.GetUserAsync(userId);
                await EnsureAirlineSnapshotAsync(localActive, authorityUser, null);
            }
        }

        if (!_careerAuthority.IsConfigured)
        {
            // Without a configured authority the local active flight is the answer.
            return localActive;
        }

        return await RecoverAuthoritativeActiveFlightAsync(
            userId,
            force: false,
            localFallback: localActive);
    }

    /// <summary>
    /// Forces a fresh authority read that skips all three read caches and has no local flight to
    /// fall back on. Deferred reads therefore return null, and an invalid response is rethrown.
    /// </summary>
    public Task<Flight?> RecoverActiveFlightAsync(string userId)
        => RecoverAuthoritativeActiveFlightAsync(userId, force: true, null);

    /// <summary>
    /// Maps the authority's answer onto local state: not found retires local active legs, expired
    /// and pending-settlement answers run their own follow-ups, and a live attempt is reused,
    /// rebuilt or hydrated. Ambiguous failures keep localFallback and set a deferred cache, so
    /// non-forced calls skip the server until it expires.
    /// </summary>
    private async Task<Flight?> RecoverAuthoritativeActiveFlightAsync(
        string userId,
        bool force,
        Flight? localFallback)
    {
        if (!_careerAuthority.IsConfigured
            || string.IsNullOrWhiteSpace(userId))
            return null;
        // The authority's active-flight lookup is used instead of trusting a
        // cached local active-leg pointer. Forced refreshes bypass the read
        // caches.
        await _activeFlightReadLock.WaitAsync();
        // Tracks whether this call still holds the read lock. The expired paths release it before
        // awaiting their follow-up, and the finally must not release it a second time.
        bool activeReadLockHeld = true;
        try
        {
            DateTime now = DateTime.UtcNow;
            string lookupFlightId = localFallback?.AuthorityFlightAttemptId?.Trim()
                ?? string.Empty;
            if (!force)
            {
                // Three per-user caches short-circuit a non-forced read, each only until its
                // stored UTC time. A validated entry for this exact attempt id returns the local
                // flight. A recent "no active flight" answer returns null, but only when there is
                // no local flight. A deferred entry returns whatever local flight there is.
                if (localFallback != null
                    && lookupFlightId.Length > 0
                    && string.Equals(
                        _validatedActiveReadUserId,
                        userId,
                        StringComparison.Ordinal)
                    && string.Equals(
                        _validatedActiveAttemptId,
                        lookupFlightId,
                        StringComparison.Ordinal)
                    && _nextValidatedActiveReadUtc > now)
                    return localFallback;
                if (localFallback == null
                    && string.Equals(
                        _noActiveReadUserId,
                        userId,
                        StringComparison.Ordinal)
                    && _nextGlobalActiveReadUtc > now)
                    return null;
                if (string.Equals(
                        _deferredActiveReadUserId,
                        userId,
                        StringComparison.Ordinal)
                    && _nextDeferredActiveReadUtc > now)
                    return localFallback;
            }

            // A cancellation raised from this 12-second token is caught below as
            // OperationCanceledException and defers the next read.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            CareerAuthorityActiveFlightReadResult? result =
                await _careerAuthority.ReadActiveFlightAsync(userId, cts.Token);
            // A null result counts as no answer, not as proof that the user has no active flight.
            if (result == null)
            {
                CacheDeferredGlobalActiveRead(userId);
                return localFallback;
            }
            if (!result.Found)
            {
                // Caches the empty answer for GlobalActiveReadCacheLifetime and drops the positive
                // and deferred entries so they cannot contradict it.
                _noActiveReadUserId = userId;
                _nextGlobalActiveReadUtc = DateTime.UtcNow.Add(
                    GlobalActiveReadCacheLifetime);
                ClearPositiveGlobalActiveReadCache();
                ClearDeferredGlobalActiveReadCache();
                // A successful empty answer is authoritative: retire every
                // local active leg of this user.
                RetireAllLocalActiveFlights(userId);
                return null;
            }

            // A found flight clears the negative and deferred caches; the validated cache is set
            // only once recovery below succeeds.
            _noActiveReadUserId = string.Empty;
            _nextGlobalActiveReadUtc = default;
            ClearDeferredGlobalActiveReadCache();
            CareerAuthorityActiveFlight active = result.Flight!;
            if (CareerAuthorityService.IsExpiredActiveFlight(active))
            {
                // Mark only the local row named by the server as expired and
                // carry that exact receipt identity into the follow-up.
                MarkExactLocalReceiptExpired(userId, active);
                // Released before the follow-up await, with the flag cleared so the finally skips
                // its own release.
                _activeFlightReadLock.Release();
                activeReadLockHeld = false;
                return await ReconcileAndPrepareExpiredActiveFlightAsync(
                    userId,
                    ExpiredReceipt(active));
            }
            if (CareerAuthorityService.IsPendingSettlement(active))
            {
                // Pending settlement: retire every old local leg of this user
                // and keep the settlement-pending record instead.
                Flight? existingPending = _flights.Values.FirstOrDefault(item =>
                    string.Equals(item.UserId, userId, StringComparison.Ordinal)
                    && string.Equals(
                        item.AuthorityFlightAttemptId,
                        active.FlightAttemptId,
                        StringComparison.Ordinal));
                // Reuses the user's existing row for the same attempt id when there is one. The
                // retire pass runs before the pending row is persisted and detached from its
                // schedule, and the caller gets null with a deferred cache set.
                Flight pending = CreateSettlementPendingFlight(
                    userId,
                    active,
                    existingPending);
                RetireAllLocalActiveFlights(userId);
                PersistFlight(pending);
                DetachCompletedFlightFromSchedule(pending);
                CacheDeferredGlobalActiveRead(userId);
                return null;
            }

            Flight recovered;
            // A non-recoverable attempt is kept as a recovery-only row, reusing an existing
            // recovery-only row for that attempt. GetActiveFlightAsync skips the snapshot refresh
            // for such rows, and TryCommitPreparedFlightLifecycleClaim returns null for them.
            if (!active.Recoverable)
            {
                Flight? existingRejectedStart = _flights.Values.FirstOrDefault(item =>
                    string.Equals(item.UserId, userId, StringComparison.Ordinal)
                    && item.AuthorityRecoveryOnly
                    && string.Equals(
                        item.AuthorityFlightAttemptId,
                        active.FlightAttemptId,
                        StringComparison.Ordinal));
                Flight rejectedStart = CreateRecoveryOnlyActiveFlight(
                    userId,
                    active,
                    existingRejectedStart);
                PersistFlight(rejectedStart);
                recovered = rejectedStart;
            }
            else if ((localFallback?.AuthorityStartConfirmed ?? false)
                && RecoveredFlightMatchesLookup(localFallback!, active))
            {
                // The local flight is reused only when its start was confirmed and
                // RecoveredFlightMatchesLookup accepts it against the server record. It then takes
                // the server's expired flag and loses recovery-only status.
                localFallback!.AuthorityActiveReceiptExpired =
                    active.Expired;
                localFallback.AuthorityRecoveryOnly = false;
                PersistFlight(localFallback);
                recovered = localFallback;
            }
            else
            {
                // Otherwise the flight is hydrated from the server record, passing the local entry
                // named by RosterFlightId, or null when there is none.
                _flights.TryGetValue(active.RosterFlightId, out Flight? roster);
                recovered = await HydrateAuthoritativeActiveFlightAsync(
                    userId,
                    active,
                    roster,
                    cts.Token);
            }
            // Each recovered flight is used to reconcile the user's other local active legs, and
            // its attempt id is cached as validated. The next non-forced call with the same local
            // attempt can then skip the server.
            ReconcileLocalActiveFlightsWithServer(userId, recovered);
            CacheValidatedGlobalActiveRead(
                userId,
                recovered.AuthorityFlightAttemptId);
            return recovered;
        }
        catch (ExpiredActiveFlightDuringHydrationException expired)
        {
            // Expiry found during hydration takes the same path as an expired server answer. The
            // lock is still held at this point, so it is released before the follow-up.
            MarkExactLocalReceiptExpired(userId, expired.Active);
            _activeFlightReadLock.Release();
            activeReadLockHeld = false;
            return await ReconcileAndPrepareExpiredActiveFlightAsync(
                userId,
                ExpiredReceipt(expired.Active));
        }
        catch (ActiveFlightClearedDuringHydrationException)
        {
            // A flight cleared during hydration is handled exactly like a not-found answer:
            // negative cache set, other caches cleared, local active legs retired.
            _noActiveReadUserId = userId;
            _nextGlobalActiveReadUtc = DateTime.UtcNow.Add(
                GlobalActiveReadCacheLifetime);
            ClearPositiveGlobalActiveReadCache();
            ClearDeferredGlobalActiveReadCache();
            RetireAllLocalActiveFlights(userId);
            return null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is an ambiguous result, not proof that the active
            // leg disappeared. Keep the local flight and defer the next read.
            CacheDeferredGlobalActiveRead(userId);
            return localFallback;
        }
        catch (MelsavioBackendException backend)
            when (backend.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // A 404 is not proof that every roster is empty. Keep the local
            // flight and defer the next read.
            CacheDeferredGlobalActiveRead(userId);
            return localFallback;
        }
        catch (InvalidOperationException ex)
            when (ex is not MelsavioBackendException && localFallback == null)
        {
            // Only invalid responses with no local flight are rethrown. With a local flight, or
            // for backend errors other than 404, control reaches the general catch, which defers
            // and returns the local flight.
            Console.Error.WriteLine(
                "[Melsavio] invalid global active-flight response: "
                + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(
                $"[Melsavio] global active-flight recovery deferred: {ex.Message}");
            // Defer the next read instead of retrying at once.
            CacheDeferredGlobalActiveRead(userId);
            return localFallback;
        }
        finally
        {
            if (activeReadLockHeld)
                _activeFlightReadLock.Release();
        }
    }

    /// <summary>
    /// Builds the expired-receipt identity from the server record, trimming each part.
    /// </summary>
    private static ExpiredActiveReceipt ExpiredReceipt(
        CareerAuthorityActiveFlight active)
    {
        return new ExpiredActiveReceipt(
            active.FlightAttemptId.Trim(),
            active.RosterId.Trim(),
            active.RosterFlightId.Trim(),
            active.TelemetryGeneration.Trim());
    }

    /// <summary>
    /// Builds the same identity from a local flight, where the flight's own Id serves as the roster
    /// flight id.
    /// </summary>
    private static ExpiredActiveReceipt ExpiredReceipt(Flight flight)
    {
        return new ExpiredActiveReceipt(
            flight.AuthorityFlightAttemptId.Trim(),
            flight.AuthorityRosterId.Trim(),
            flight.Id.Trim(),
            flight.AuthorityTelemetryGeneration.Trim());
    }

    /// <summary>
    /// Sets the expired flag on every local flight of the user whose attempt id and telemetry
    /// generation both match the server record, compared ordinally. The flag is set in memory only;
    /// PersistFlight is not called here. Because this static method reads _flights, that collection
    /// is static state shared by every FlightService instance.
    /// </summary>
    private static void MarkExactLocalReceiptExpired(
        string userId,
        CareerAuthorityActiveFlight active)
    {
        foreach (Flight local in _flights.Values.Where(item =>
            string.Equals(item.UserId, userId, StringComparison.Ordinal)
            && string.Equals(
                item.AuthorityFlightAttemptId,
                active.FlightAttemptId,
                StringComparison.Ordinal)
            && string.Equals(
                item.AuthorityTelemetryGeneration,
                active.TelemetryGeneration,
                StringComparison.Ordinal)))
        {
            local.AuthorityActiveReceiptExpired = true;
        }
    }

}
