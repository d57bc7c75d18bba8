/*
 * Keeps per-flight telemetry journals in memory, saves them to a durable store and uploads their
 * samples to the backend in numbered batches. Callers mark a journal key for saving or uploading
 * through QueueTelemetryWorkLocked, which starts at most one background worker per key. The worker
 * saves a cloned journal and, when asked, runs the upload. The upload freezes a batch into
 * PendingOutboundBatch, saves it before posting, handles three kinds of rejection, and on a valid
 * acknowledgement saves the advanced journal before replacing the in-memory one. The journal map
 * and the dirty, upload-requested and queued sets are read and changed under _telemetryGate, and
 * _telemetryWorkGate is awaited around each save and upload.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Melsavio.Services;

public sealed partial class CareerAuthorityService
{
    /// <summary>
    /// Re-stamps any pending outbound, settlement or repair batch with the journal's flight,
    /// generation and contract, and clamps its batch sequence to at least 1. Family strings are
    /// passed to NormalizeCompatibilityFamily with a default and an allowed list. Samples are
    /// sorted by Sequence and cloned. The settlement block runs after the outbound block, so when
    /// both batches exist the settlement batch's sequence is the one left in NextBatchSequence.
    /// </summary>
    private static void NormalizeFrozenTelemetryPayloads(FlightTelemetryJournal journal)
    {
        if (journal.PendingOutboundBatch is not null)
        {
            journal.PendingOutboundBatch.UserId = journal.UserId;
            journal.PendingOutboundBatch.Contract = TelemetryContract;
            journal.PendingOutboundBatch.FlightId = journal.FlightId;
            journal.PendingOutboundBatch.TelemetryGeneration = journal.TelemetryGeneration;
            // A stored BatchSequence of 0 or below becomes 1, the same floor
            // FreezeTelemetryOutboundBatch uses for new batches.
            journal.PendingOutboundBatch.BatchSequence = Math.Max(1, journal.PendingOutboundBatch.BatchSequence);
            journal.PendingOutboundBatch.SimulatorFamily = NormalizeCompatibilityFamily(
                journal.PendingOutboundBatch.SimulatorFamily, "unknown", ["msfs-2020", "msfs-2024"]);
            journal.PendingOutboundBatch.SwitchProviderFamily = NormalizeCompatibilityFamily(
                journal.PendingOutboundBatch.SwitchProviderFamily,
                "stock",
                [
                    "stock", "pmdg-737", "pmdg-777", "ifly-737max",
                    "fenix-a32x", "flybywire", "inibuilds-a350", "inibuilds-a340"
                ]);
            // A null sample list becomes empty. Sorting here matters because acknowledgement
            // checks compare AcceptedThroughSequence against Samples[^1], which must then be the
            // highest sequence in the batch.
            journal.PendingOutboundBatch.Samples = (journal.PendingOutboundBatch.Samples ?? [])
                .OrderBy(sample => sample.Sequence)
                .Select(CloneTelemetrySample)
                .ToList();
            // Aligns the counter with the frozen batch, so the batch is resent under its own
            // number rather than a later one.
            journal.NextBatchSequence = journal.PendingOutboundBatch.BatchSequence;
            // A frozen batch that still holds samples may already have reached the server, so it
            // is marked for replay.
            journal.UploadMayRequireReplay = journal.PendingOutboundBatch.Samples.Count > 0;
        }

        if (journal.PendingSettlementBatch is not null)
        {
            journal.PendingSettlementBatch.Contract = TelemetryContract;
            journal.PendingSettlementBatch.FlightId = journal.FlightId;
            journal.PendingSettlementBatch.TelemetryGeneration = journal.TelemetryGeneration;
            journal.PendingSettlementBatch.BatchSequence = Math.Max(1, journal.PendingSettlementBatch.BatchSequence);
            journal.PendingSettlementBatch.SimulatorFamily = NormalizeCompatibilityFamily(
                journal.PendingSettlementBatch.SimulatorFamily, "unknown", ["msfs-2020", "msfs-2024"]);
            journal.PendingSettlementBatch.SwitchProviderFamily = NormalizeCompatibilityFamily(
                journal.PendingSettlementBatch.SwitchProviderFamily,
                "stock",
                [
                    "stock", "pmdg-737", "pmdg-777", "ifly-737max",
                    "fenix-a32x", "flybywire", "inibuilds-a350", "inibuilds-a340"
                ]);
            journal.PendingSettlementBatch.Samples = (journal.PendingSettlementBatch.Samples ?? [])
                .OrderBy(sample => sample.Sequence)
                .Select(CloneTelemetrySample)
                .ToList();
            journal.NextBatchSequence = journal.PendingSettlementBatch.BatchSequence;
        }

        if (journal.PendingRepairBatch is not null)
        {
            journal.PendingRepairBatch.Contract = TelemetryContract;
            journal.PendingRepairBatch.FlightId = journal.FlightId;
            journal.PendingRepairBatch.TelemetryGeneration = journal.TelemetryGeneration;
            journal.PendingRepairBatch.BatchSequence = Math.Max(1, journal.PendingRepairBatch.BatchSequence);
            journal.PendingRepairBatch.SimulatorFamily = NormalizeCompatibilityFamily(
                journal.PendingRepairBatch.SimulatorFamily, "unknown", ["msfs-2020", "msfs-2024"]);
            journal.PendingRepairBatch.SwitchProviderFamily = NormalizeCompatibilityFamily(
                journal.PendingRepairBatch.SwitchProviderFamily,
                "stock",
                [
                    "stock", "pmdg-737", "pmdg-777", "ifly-737max",
                    "fenix-a32x", "flybywire", "inibuilds-a350", "inibuilds-a340"
                ]);
            // Only the repair batch leaves NextBatchSequence unchanged.
            journal.PendingRepairBatch.Samples = (journal.PendingRepairBatch.Samples ?? [])
                .OrderBy(sample => sample.Sequence)
                .Select(CloneTelemetrySample)
                .ToList();
        }
    }

    /// <summary>
    /// Records that the key needs a save, and an upload when requested. The sets it touches are
    /// elsewhere used only under _telemetryGate.
    /// </summary>
    private void QueueTelemetryWorkLocked(string key, bool upload)
    {
        _telemetryDirty.Add(key);
        if (upload)
        {
            _telemetryUploadRequested.Add(key);
        }

        // HashSet.Add returns false when a worker is already queued for the key. That worker finds
        // the new flags on its next loop check, or in its finally block, so a second worker is not
        // started.
        if (!_telemetryWorkQueued.Add(key))
        {
            return;
        }

        // Fire-and-forget: the worker catches and logs its own exceptions.
        _ = Task.Run(() => RunTelemetryWorkerAsync(key));
    }

    /// <summary>
    /// Loops until no save or upload is pending for the key, or until its journal is gone. Each
    /// pass first takes the flags, then saves and possibly uploads under _telemetryWorkGate.
    /// </summary>
    private async Task RunTelemetryWorkerAsync(string key)
    {
        try
        {
            while (true)
            {
                bool upload;
                lock (_telemetryGate)
                {
                    if (!_telemetryJournals.ContainsKey(key)) return;
                    // The flags are cleared before the work, not after it. A request that arrives
                    // during the save or upload sets them again and forces one more pass, so it is
                    // not lost.
                    _telemetryDirty.Remove(key);
                    upload = _telemetryUploadRequested.Remove(key);
                }

                await _telemetryWorkGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    FlightTelemetryJournal snapshot;
                    lock (_telemetryGate)
                    {
                        if (!_telemetryJournals.TryGetValue(key, out var current)) return;
                        // Cloned under the lock so the store write works on a stable copy while
                        // capture goes on changing the live journal.
                        snapshot = CloneTelemetryJournal(current);
                    }

                    _telemetryStore[key] = snapshot;
                    // An upload is attempted only after this snapshot was saved without error.
                    if (!_telemetryStore.LastSaveFailed && upload)
                    {
                        await UploadTelemetrySnapshotAsync(key).ConfigureAwait(false);
                    }
                }
                finally
                {
                    _telemetryWorkGate.Release();
                }

                lock (_telemetryGate)
                {
                    // Exits only when nothing new was requested during this pass. Otherwise the
                    // loop saves again.
                    if (!_telemetryDirty.Contains(key) && !_telemetryUploadRequested.Contains(key)) return;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure ends this run. The finally block below still decides whether to start
            // another one.
            Console.Error.WriteLine("[Melsavio] flight telemetry retry deferred: " + ex.Message);
        }
        finally
        {
            var relaunch = false;
            lock (_telemetryGate)
            {
                // The queued flag is dropped and re-added under one lock. A
                // QueueTelemetryWorkLocked call made after the last loop check saw the key still
                // queued and started nothing, so this check is where that pending work gets its
                // worker.
                _telemetryWorkQueued.Remove(key);
                if (_telemetryJournals.ContainsKey(key) &&
                    (_telemetryDirty.Contains(key) || _telemetryUploadRequested.Contains(key)))
                {
                    relaunch = _telemetryWorkQueued.Add(key);
                }
            }

            if (relaunch)
            {
                _ = Task.Run(() => RunTelemetryWorkerAsync(key));
            }
        }
    }

    /// <summary>
    /// Sends at most one accepted batch per call, plus one retry after a position repair. It
    /// returns without sending when the journal is gone, a settlement batch is pending, or there is
    /// nothing to send. It throws on save failures, unexpected rejections and mismatched
    /// acknowledgements.
    /// </summary>
    private async Task UploadTelemetrySnapshotAsync(
        string key, bool notifyFreshStartGroundRejection = true)
    {
        // Allows the position repair at most once per call. A second position rejection falls
        // through and is rethrown.
        var repairedPositionBatch = false;
        while (true)
        {
            FlightTelemetryJournal snapshot;
            FlightTelemetryOutboundPayload batch;
            lock (_telemetryGate)
            {
                if (!_telemetryJournals.TryGetValue(key, out var current)) return;
                if (current.PendingSettlementBatch is not null) return;
                // Freezing changes the live journal by setting PendingOutboundBatch. The clone is
                // taken afterwards so the saved snapshot contains the frozen batch.
                var frozen = FreezeTelemetryOutboundBatch(current);
                if (frozen is null) return;
                batch = frozen;
                snapshot = CloneTelemetryJournal(current);
            }

            // Persist the frozen payload before POST. If the durable save fails, the batch
            // is not transmitted.
            _telemetryStore[key] = snapshot;
            if (_telemetryStore.LastSaveFailed)
            {
                // Saves another copy of the same snapshot before throwing. The in-memory journal
                // keeps its frozen batch, so a later call resends the same batch.
                _telemetryStore[key] = CloneTelemetryJournal(snapshot);
                throw new IOException("The pending telemetry batch could not be saved for safe retry.");
            }

            // Throws before the POST when the serialized batch exceeds
            // TelemetryMaximumSerializedBatchBytes.
            EnsureTelemetryOutboundBatchSize(batch);
            FlightTelemetryBatchResponse response;
            try
            {
                response = await _backend.PostAsync<FlightTelemetryBatchResponse>(
                    "career/flights/telemetry/batch", batch).ConfigureAwait(false);
            }
            catch (MelsavioBackendException ex) when (IsFreshStartGroundRejection(ex))
            {
                // The backend has cleared the attempt and requires a fresh start. The telemetry is
                // retired, listeners are told unless the caller opted out, and the same exception
                // is thrown.
                var exception = RetireFreshStartGroundRejectedTelemetryUnderWorkGate(
                    batch.UserId, batch.FlightId, batch.TelemetryGeneration, ex.Message, ex);
                if (notifyFreshStartGroundRejection)
                {
                    NotifyFreshFlightStartRejected(exception);
                }
                throw exception;
            }
            catch (MelsavioBackendException ex) when (IsExpiredFlightAttemptRejection(ex))
            {
                // An expired attempt is not an error for this caller. A tombstone is saved, the
                // quarantine is pruned and the upload ends quietly.
                var tombstoneKey = PersistExpiredTelemetryTombstoneUnderWorkGate(
                    batch.UserId, batch.FlightId, batch.TelemetryGeneration);
                PruneExpiredTelemetryQuarantineUnderWorkGate(tombstoneKey);
                return;
            }
            catch (MelsavioBackendException ex)
                when (!repairedPositionBatch && IsRepairableTelemetryPositionRejection(ex))
            {
                // The repair runs first on a clone, so the durable store gets the repaired journal
                // before memory changes. The same repair is then applied to the live journal.
                FlightTelemetryJournal? repairedSnapshot = null;
                var removedPositionFixes = 0;
                lock (_telemetryGate)
                {
                    if (!_telemetryJournals.TryGetValue(key, out var current)) return;
                    var repairedJournal = CloneTelemetryJournal(current);
                    removedPositionFixes = RepairRejectedTelemetryPositionBatch(repairedJournal);
                    if (removedPositionFixes > 0)
                    {
                        repairedSnapshot = repairedJournal;
                    }
                }

                if (repairedSnapshot is null)
                {
                    // Rethrows the original backend exception when no position fix could be
                    // removed.
                    throw;
                }

                _telemetryStore[key] = repairedSnapshot;
                if (_telemetryStore.LastSaveFailed)
                {
                    throw new IOException(
                        "The repaired telemetry batch could not be saved for safe retry.");
                }

                lock (_telemetryGate)
                {
                    if (!_telemetryJournals.TryGetValue(key, out var current)) return;
                    // A repair on the live journal that removes nothing means the frozen batch
                    // changed during the POST. The durable and in-memory journals would then
                    // disagree, so this throws.
                    if (RepairRejectedTelemetryPositionBatch(current) <= 0)
                    {
                        throw new InvalidOperationException(
                            "The rejected telemetry batch changed before it could be repaired.");
                    }
                }

                repairedPositionBatch = true;
                Console.Error.WriteLine(
                    $"[Melsavio] removed {removedPositionFixes} impossible position fix(es) from a rejected telemetry batch and retried it.");
                // The repair cleared PendingOutboundBatch, so the next pass freezes a new batch
                // from the remaining samples under the same batch sequence.
                continue;
            }

            // A null response, a rejection, another batch number, a malformed or different
            // generation, or a watermark other than the batch's last sequence all count as
            // failure.
            if (response?.Accepted != true ||
                response.BatchSequence != batch.BatchSequence ||
                !IsTelemetryGeneration(response.TelemetryGeneration) ||
                !string.Equals(response.TelemetryGeneration, batch.TelemetryGeneration, StringComparison.Ordinal) ||
                response.AcceptedThroughSequence != batch.Samples[^1].Sequence)
            {
                throw new InvalidOperationException("Melsavio did not accept the telemetry batch.");
            }

            // Never mutate the in-memory watermark before its journal is durable.
            lock (_telemetryGate)
            {
                if (!_telemetryJournals.TryGetValue(key, out var current)) return;
                // Cloned again because capture may have added samples during the POST.
                snapshot = CloneTelemetryJournal(current);
            }

            // The callback saves the acknowledged journal and then the matching live grade. If
            // either fails, TryPersistTelemetryAcknowledgement writes the rollback copy back and
            // this throws.
            if (!TryPersistTelemetryAcknowledgement(
                    snapshot,
                    response,
                    acknowledgedJournal =>
                    {
                        _telemetryStore[key] = acknowledgedJournal;
                        if (_telemetryStore.LastSaveFailed) return false;
                        return PersistAcceptedLiveGradeIfMatching(
                            acknowledgedJournal.UserId,
                            acknowledgedJournal.FlightId,
                            acknowledgedJournal.TelemetryGeneration,
                            response.AcceptedThroughSequence,
                            acknowledgedJournal.LiveGrade);
                    },
                    out var acknowledged))
            {
                throw new IOException("The telemetry acknowledgement could not be saved durably.");
            }

            lock (_telemetryGate)
            {
                if (!_telemetryJournals.TryGetValue(key, out var current)) return;
                // Rebuilt from the current journal rather than reusing the saved copy, so samples
                // added after the earlier clone stay in memory.
                _telemetryJournals[key] = BuildAcknowledgedTelemetryJournal(current, response);
            }
            break;
        }
    }

    /// <summary>
    /// A 400 response whose message contains TelemetryPositionJumpRejection, compared without
    /// regard to case.
    /// </summary>
    internal static bool IsRepairableTelemetryPositionRejection(MelsavioBackendException ex)
    {
        return ex.StatusCode == HttpStatusCode.BadRequest
            && ex.Message.Contains(
                TelemetryPositionJumpRejection,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A 409 response carrying the flight_attempt_expired code.
    /// </summary>
    internal static bool IsExpiredFlightAttemptRejection(MelsavioBackendException ex)
    {
        return ex.StatusCode == HttpStatusCode.Conflict &&
            ex.HasCode("flight_attempt_expired");
    }

    /// <summary>
    /// Every condition must hold: a 409 with the departure-ground code, attemptCleared and
    /// freshStartRequired true, retryable false, and a trimmed flightStatus equal to abandoned in
    /// any case. A missing detail fails its check.
    /// </summary>
    internal static bool IsFreshStartGroundRejection(MelsavioBackendException ex)
    {
        return ex.StatusCode == HttpStatusCode.Conflict
            && ex.HasCode(FlightStartRequiresDepartureGroundCode)
            && ex.DetailBoolean("attemptCleared") == true
            && ex.DetailBoolean("freshStartRequired") == true
            && ex.DetailBoolean("retryable") == false
            && string.Equals(
                ex.DetailString("flightStatus")?.Trim(), "abandoned", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes the implausible positions from the frozen batch, while preserving every
    /// remaining sample.
    /// </summary>
    internal static int RepairRejectedTelemetryPositionBatch(FlightTelemetryJournal journal)
    {
        ArgumentNullException.ThrowIfNull(journal);
        var batch = journal.PendingOutboundBatch;
        if (batch?.Samples is null || batch.Samples.Count == 0)
        {
            return 0;
        }

        // The last accepted sample serves as the reference position only if its sequence equals
        // the upload watermark. Otherwise the first sample of the batch becomes the reference.
        var accepted = journal.LastAcceptedSample;
        if (accepted is not null && accepted.Sequence != journal.UploadedThroughSequence)
        {
            accepted = null;
        }

        var repairedBatch = new List<FlightTelemetrySample>();
        var removed = new HashSet<long>();
        // Each kept sample becomes the next reference, and a removed fix never does. Example:
        // reference A, then 11 jumps far from A and 12 lies near A; 11 is removed and 12 is kept.
        foreach (var sample in batch.Samples.OrderBy(item => item.Sequence))
        {
            if (accepted is not null && IsImplausibleTelemetryPositionJump(accepted, sample))
            {
                removed.Add(sample.Sequence);
                continue;
            }

            repairedBatch.Add(CloneTelemetrySample(sample));
            accepted = sample;
        }

        // Returns 0 and changes nothing when no fix was removed, when every sample would go, or
        // when more were removed than kept. Example: 3 removed against 2 kept gives 0.
        if (removed.Count == 0 || repairedBatch.Count == 0 || removed.Count > repairedBatch.Count)
        {
            return 0;
        }

        var frozenById = repairedBatch.ToDictionary(sample => sample.Sequence);
        // Removed sequences are also deleted from the journal's own samples. Kept batch samples
        // missing from that list are added back, so the next freeze finds them above the
        // watermark.
        var repairedSamples = (journal.Samples ?? [])
            .Where(sample => !removed.Contains(sample.Sequence))
            .Select(CloneTelemetrySample)
            .ToList();
        foreach (var frozen in frozenById.Values)
        {
            if (repairedSamples.All(sample => sample.Sequence != frozen.Sequence))
            {
                repairedSamples.Add(CloneTelemetrySample(frozen));
            }
        }

        journal.Samples = repairedSamples.OrderBy(sample => sample.Sequence).ToList();
        // Clears the frozen batch but keeps its number, so the retried batch reuses that sequence.
        // No replay is pending because nothing frozen remains.
        journal.NextBatchSequence = Math.Max(1, batch.BatchSequence);
        journal.PendingOutboundBatch = null;
        journal.UploadMayRequireReplay = false;
        return removed.Count;
    }

    /// <summary>
    /// Returns a copy of the batch to send, or null when nothing lies above the watermark. An
    /// existing frozen batch is returned unchanged so a retry resends the same content.
    /// </summary>
    internal static FlightTelemetryOutboundPayload? FreezeTelemetryOutboundBatch(
        FlightTelemetryJournal journal)
    {
        if (!IsTelemetryGeneration(journal.TelemetryGeneration))
        {
            throw new InvalidOperationException("The telemetry generation is invalid in the flight journal.");
        }

        if (journal.PendingOutboundBatch is not null)
        {
            return CloneTelemetryOutboundPayload(journal.PendingOutboundBatch);
        }

        var uploadedThroughSequence = journal.UploadedThroughSequence;
        // Takes the lowest sequences above the watermark, capped at
        // TelemetryNormalBatchMaximumSamples. Example: with watermark 40 and samples 38 to 45, the
        // batch holds 41 to 45 if the cap allows.
        var batch = (journal.Samples ?? [])
            .Where(sample => sample.Sequence > uploadedThroughSequence)
            .OrderBy(sample => sample.Sequence)
            .Take(TelemetryNormalBatchMaximumSamples)
            .Select(CloneTelemetrySample)
            .ToList();
        if (batch.Count == 0) return null;

        journal.PendingOutboundBatch = new FlightTelemetryOutboundPayload
        {
            UserId = journal.UserId,
            FlightId = journal.FlightId,
            TelemetryGeneration = journal.TelemetryGeneration,
            BatchSequence = Math.Max(1, journal.NextBatchSequence),
            SimulatorFamily = journal.SimulatorFamily,
            SwitchProviderFamily = journal.SwitchProviderFamily,
            Samples = batch
        };
        // From here on the batch may have reached the server, so it is marked for replay until
        // acknowledged.
        journal.UploadMayRequireReplay = true;
        // Returns a clone so the caller cannot change the batch stored in the journal.
        return CloneTelemetryOutboundPayload(journal.PendingOutboundBatch);
    }

    /// <summary>
    /// Builds a new journal, leaving the source unchanged. It checks the acknowledgement again and
    /// throws on a mismatch, then advances the watermark and batch number and clears the frozen
    /// batch.
    /// </summary>
    internal static FlightTelemetryJournal BuildAcknowledgedTelemetryJournal(
        FlightTelemetryJournal source,
        FlightTelemetryBatchResponse response)
    {
        var batch = source.PendingOutboundBatch
            ?? throw new InvalidOperationException("The acknowledged telemetry batch was not frozen.");
        if (!response.Accepted ||
            response.BatchSequence != batch.BatchSequence ||
            !IsTelemetryGeneration(response.TelemetryGeneration) ||
            !string.Equals(
                response.TelemetryGeneration,
                batch.TelemetryGeneration,
                StringComparison.Ordinal) ||
            batch.Samples.Count == 0 ||
            response.AcceptedThroughSequence != batch.Samples[^1].Sequence)
        {
            throw new InvalidOperationException("Melsavio returned the wrong telemetry acknowledgement.");
        }

        var result = CloneTelemetryJournal(source);
        // Math.Max keeps the watermark from moving backwards.
        result.UploadedThroughSequence = Math.Max(result.UploadedThroughSequence, response.AcceptedThroughSequence);
        // Stops at int.MaxValue instead of overflowing. Example: batch 7 leads to next batch 8.
        result.NextBatchSequence = batch.BatchSequence == int.MaxValue
            ? int.MaxValue
            : batch.BatchSequence + 1;
        result.LastUploadAcceptedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The server's live grade is kept only when it matches this flight, generation and
        // watermark; otherwise it is cleared.
        result.LiveGrade = response.LiveGrade?.Matches(
            source.FlightId,
            source.TelemetryGeneration,
            response.AcceptedThroughSequence) == true
            ? response.LiveGrade.Clone()
            : null;
        // This last batch sample becomes the reference position that the position repair compares
        // against.
        result.LastAcceptedSample = CloneTelemetrySample(batch.Samples[^1]);
        result.UploadMayRequireReplay = false;
        result.PendingOutboundBatch = null;
        // The batch is appended after the archive, so on a duplicate sequence the batch copy wins.
        // The result is sorted and compacted to TelemetryRepairArchiveMaximumSamples.
        result.RepairArchiveSamples = CompactTelemetryRepairSamples(
            (result.RepairArchiveSamples ?? [])
                .Concat(batch.Samples)
                .GroupBy(sample => sample.Sequence)
                .Select(group => group.Last())
                .OrderBy(sample => sample.Sequence)
                .ToList(),
            TelemetryRepairArchiveMaximumSamples);
        // Example: acknowledged through 45, samples 41 to 47 shrink to 46 and 47.
        result.Samples.RemoveAll(sample => sample.Sequence <= result.UploadedThroughSequence);
        return result;
    }

    /// <summary>
    /// The rollback copy is taken before the acknowledged journal is built. If persist returns
    /// false, the rollback is persisted with its result ignored and returned through acknowledged.
    /// A mismatched acknowledgement throws before persist is called.
    /// </summary>
    internal static bool TryPersistTelemetryAcknowledgement(
        FlightTelemetryJournal source,
        FlightTelemetryBatchResponse response,
        Func<FlightTelemetryJournal, bool> persist,
        out FlightTelemetryJournal acknowledged)
    {
        ArgumentNullException.ThrowIfNull(persist);
        var rollback = CloneTelemetryJournal(source);
        var progressed = BuildAcknowledgedTelemetryJournal(source, response);
        if (!persist(progressed))
        {
            persist(rollback);
            acknowledged = rollback;
            return false;
        }

        acknowledged = progressed;
        return true;
    }

    private static void EnsureTelemetryBatchSize(FlightTelemetryBatchPayload batch)
    {
        // Measures the UTF-8 JSON size with default serializer options and compares it with
        // TelemetryMaximumSerializedBatchBytes.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(batch);
        if (bytes.Length > TelemetryMaximumSerializedBatchBytes)
        {
            throw new InvalidOperationException(
                "The compact flight telemetry batch exceeded its safe body limit.");
        }
    }

    private static void EnsureTelemetryOutboundBatchSize(FlightTelemetryOutboundPayload batch)
    {
        // Same size check for the outbound payload type used by the live upload.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(batch);
        if (bytes.Length > TelemetryMaximumSerializedBatchBytes)
        {
            throw new InvalidOperationException(
                "The compact flight telemetry batch exceeded its safe body limit.");
        }
    }

    /// <summary>
    /// Deep copy: sample lists, the batches, the last accepted sample and the live grade are all
    /// copied. Null sample, archive and g-force lists become empty lists.
    /// </summary>
    private static FlightTelemetryJournal CloneTelemetryJournal(FlightTelemetryJournal source) => new()
    {
        Key = source.Key,
        LiveGrade = source.LiveGrade?.Clone(),
        UserId = source.UserId,
        FlightId = source.FlightId,
        TelemetryGeneration = source.TelemetryGeneration,
        SimulatorFamily = source.SimulatorFamily,
        SwitchProviderFamily = source.SwitchProviderFamily,
        NextSampleSequence = source.NextSampleSequence,
        NextBatchSequence = source.NextBatchSequence,
        UploadedThroughSequence = source.UploadedThroughSequence,
        LastCapturedAtUnixMs = source.LastCapturedAtUnixMs,
        ResumeBoundaryPending = source.ResumeBoundaryPending,
        LastSampleRuntimeMilliseconds = source.LastSampleRuntimeMilliseconds,
        CaptureTimelineAnchorUnixMs = source.CaptureTimelineAnchorUnixMs,
        CaptureTimelineAnchorRuntimeMilliseconds = source.CaptureTimelineAnchorRuntimeMilliseconds,
        LastPersistScheduledAtUnixMs = source.LastPersistScheduledAtUnixMs,
        LastUploadAttemptAtUnixMs = source.LastUploadAttemptAtUnixMs,
        LastUploadAcceptedAtUnixMs = source.LastUploadAcceptedAtUnixMs,
        LastAcceptedSample = source.LastAcceptedSample is null ? null : CloneTelemetrySample(source.LastAcceptedSample),
        UploadMayRequireReplay = source.UploadMayRequireReplay,
        PendingOutboundBatch = source.PendingOutboundBatch is null
            ? null
            : CloneTelemetryOutboundPayload(source.PendingOutboundBatch),
        PendingSettlementBatch = source.PendingSettlementBatch is null
            ? null
            : CloneTelemetryBatchPayload(source.PendingSettlementBatch),
        RepairArchiveSamples = (source.RepairArchiveSamples ?? [])
            .Select(CloneTelemetrySample)
            .ToList(),
        PendingRepairBatch = source.PendingRepairBatch is null
            ? null
            : CloneTelemetryBatchPayload(source.PendingRepairBatch),
        ImplausiblePositionStreak = source.ImplausiblePositionStreak,
        LastRawOnGround = source.LastRawOnGround,
        LandingConfirmationPending = source.LandingConfirmationPending,
        LastAirborneVerticalSpeedFpm = source.LastAirborneVerticalSpeedFpm,
        LastAirborneGForce = source.LastAirborneGForce,
        RecentRawGForces = (source.RecentRawGForces ?? []).ToList(),
        CurrentPhase = source.CurrentPhase,
        EverEnroute = source.EverEnroute,
        TakeoffEventCaptured = source.TakeoffEventCaptured,
        TakeoffEvidenceConfirmed = source.TakeoffEvidenceConfirmed,
        MeaningfulAirborneFrameCount = source.MeaningfulAirborneFrameCount,
        MeaningfulAirborneStartedRuntimeMilliseconds = source.MeaningfulAirborneStartedRuntimeMilliseconds,
        LandingEventCaptured = source.LandingEventCaptured,
        SeriousFlagsSeen = source.SeriousFlagsSeen,
        TaxiOutSpeedEventCaptured = source.TaxiOutSpeedEventCaptured,
        TaxiOutSlowedEventCaptured = source.TaxiOutSlowedEventCaptured,
        TaxiInSpeedEventCaptured = source.TaxiInSpeedEventCaptured,
        TaxiInStartEventCaptured = source.TaxiInStartEventCaptured,
        Samples = (source.Samples ?? []).Select(CloneTelemetrySample).ToList()
    };

    /// <summary>
    /// Copies the payload and clones each sample. A null sample list becomes empty.
    /// </summary>
    private static FlightTelemetryOutboundPayload CloneTelemetryOutboundPayload(
        FlightTelemetryOutboundPayload source) => new()
    {
        UserId = source.UserId,
        Contract = source.Contract,
        FlightId = source.FlightId,
        TelemetryGeneration = source.TelemetryGeneration,
        BatchSequence = source.BatchSequence,
        SimulatorFamily = source.SimulatorFamily,
        SwitchProviderFamily = source.SwitchProviderFamily,
        Samples = (source.Samples ?? []).Select(CloneTelemetrySample).ToList()
    };
}
