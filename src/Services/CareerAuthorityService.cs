/*
 * Settles a flight with the backend career authority and reads back or repairs a settlement that
 * is still pending. In-memory telemetry journals are keyed by user, flight attempt and telemetry
 * generation, and every read or change to them happens under _telemetryGate. SettleFlightAsync
 * holds _telemetryWorkGate for its whole run. Under it, the method uploads pending telemetry,
 * freezes the final and repair batches, saves the journal durably, posts the settle request and
 * validates the receipt before clearing the journal, the store entry and any quarantine marker.
 * When no local evidence is usable, the key is quarantined and the server is asked first for a
 * status and then for a repair. The durable stores report failure through LastSaveFailed, which is
 * checked after each write.
 */
using System.Net;
using System.Text.Json;
using Melsavio.Models;
using Melsavio.Services.Profile;

namespace Melsavio.Services
{
    public sealed partial class CareerAuthorityService : ICareerAuthorityService
    {
        /// <summary>
        /// Returns a copy of the journal's live grade when it matches the
        /// uploaded-through sequence of that journal.
        /// </summary>
        public AuthoritativeLiveGrade GetLiveGrade(Flight flight)
        {
            // Any missing piece of the journal key yields null, so a flight without an authority
            // attempt or a valid generation never gets a grade.
            if (string.IsNullOrWhiteSpace(flight.UserId)
                || string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId)
                || !IsTelemetryGeneration(flight.AuthorityTelemetryGeneration))
            {
                return null;
            }

            var key = TelemetryKey(
                flight.UserId,
                flight.AuthorityFlightAttemptId,
                flight.AuthorityTelemetryGeneration);
            // The journal dictionary is shared with the upload and settlement paths, so the lookup
            // and the grade check happen under one lock.
            lock (_telemetryGate)
            {
                // A grade is returned only when it was computed for this journal's flight id,
                // generation and current UploadedThroughSequence. For example, a grade matched at
                // sequence 40 gives null once the journal has uploaded through 42. The caller
                // receives the result of Clone rather than the journal's own instance.
                return _telemetryJournals.TryGetValue(key, out var journal)
                    && (journal.LiveGrade?.Matches(
                        journal.FlightId,
                        journal.TelemetryGeneration,
                        journal.UploadedThroughSequence) ?? false)
                    ? journal.LiveGrade.Clone()
                    : null;
            }
        }

        /// <summary>
        /// In-memory, already-authorized state. Durable local evidence is never
        /// inspected, deserialized, or treated as a server fallback.
        /// </summary>
        public bool HasOnlyGroundTelemetry(Flight flight)
        {
            // The guard is the same as in GetLiveGrade, but it returns false, so an unknown or
            // unkeyed flight never counts as ground-only.
            if (string.IsNullOrWhiteSpace(flight.UserId)
                || string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId)
                || !IsTelemetryGeneration(flight.AuthorityTelemetryGeneration)) return false;
            var key = TelemetryKey(flight.UserId, flight.AuthorityFlightAttemptId, flight.AuthorityTelemetryGeneration);
            lock (_telemetryGate)
            {
                // The lock is held while the static overload walks every sample collection, so
                // none of them can change mid-enumeration.
                return _telemetryJournals.TryGetValue(key, out var journal) && HasOnlyGroundTelemetry(journal);
            }
        }

        internal static bool HasOnlyGroundTelemetry(FlightTelemetryJournal journal)
        {
            // Confirmed takeoff evidence or an en-route flag disqualifies the journal at once,
            // whatever samples are still retained.
            if (journal.TakeoffEvidenceConfirmed || journal.EverEnroute) return false;
            // Fresh-start eligibility needs at least one sample, and every
            // sample in the journal must be on the ground.
            var samples = journal.Samples
                .Concat(journal.RepairArchiveSamples)
                .Concat(journal.PendingOutboundBatch?.Samples ?? [])
                .Concat(journal.PendingSettlementBatch?.Samples ?? [])
                .Concat(journal.PendingRepairBatch?.Samples ?? [])
                .Concat(journal.LastAcceptedSample == null
                    ? Array.Empty<FlightTelemetrySample>()
                    : new[] { journal.LastAcceptedSample });
            // Any() makes an empty journal return false, so a journal with no samples at all is
            // never treated as ground-only.
            return samples.Any() && samples.All(sample => sample.OnGround);
        }

        /// <summary>
        /// Only the two frozen batch slots are cleared. Samples, the outbound batch and the
        /// uploaded sequence are left as they are, so a later SettleFlightAsync call reaches its
        /// freeze step with these slots empty.
        /// </summary>
        internal static void ReopenUnfinishedSettlement(FlightTelemetryJournal journal)
        {
            journal.PendingSettlementBatch = null;
            journal.PendingRepairBatch = null;
        }

        /// <summary>
        /// Records and settles a flight against Melsavio's atomic transaction.
        /// Pending telemetry is uploaded first; a definitely rejected batch is
        /// folded into the final request when the journal allows it.
        /// </summary>
        public async Task<CareerAuthoritySettlementResult> SettleFlightAsync(
            Flight flight, string requestId, int requestedXp, decimal requestedMoney,
            double gradePercent, double activeSeconds, CancellationToken ct = default)
        {
            // Unlike the readers above, a missing identity throws here. The requestId is later
            // required to match the receipt's RequestId.
            if (flight == null
                || string.IsNullOrWhiteSpace(flight.UserId)
                || string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId)
                || !IsTelemetryGeneration(flight.AuthorityTelemetryGeneration)
                || string.IsNullOrWhiteSpace(requestId))
            {
                throw new InvalidOperationException("The authoritative flight settlement identity is missing.");
            }

            // A flight with a recorded quote takes its own path before any clamping or telemetry
            // work, and without acquiring _telemetryWorkGate in this method.
            if (!string.IsNullOrWhiteSpace(flight.RecordedFlightQuote))
            {
                return await SettleRecordedFlightAsync(flight, requestId, ct).ConfigureAwait(false);
            }

            // A non-finite grade becomes 0 and is then clamped to 0–100. For example, 104.7 gives
            // 100 and NaN gives 0.
            var reportedGradePercent = Math.Clamp(double.IsFinite(gradePercent) ? gradePercent : 0d, 0d, 100d);
            // Active seconds are clamped to 1–172800 and rounded away from zero. For example, 0.4
            // gives 1, 90.5 gives 91, and NaN or infinity gives 1.
            var reportedActiveSeconds = double.IsFinite(activeSeconds)
                ? (long)Math.Round(
                    Math.Clamp(activeSeconds, 1d, 172_800d),
                    MidpointRounding.AwayFromZero)
                : 1L;
            // A non-finite reward factor is reported as 0; any other value is clamped to 0–1.
            var reportedRewardFactor = double.IsFinite(flight.RewardFactor)
                ? Math.Clamp(flight.RewardFactor, 0d, 1d)
                : 0d;

            var key = TelemetryKey(
                flight.UserId,
                flight.AuthorityFlightAttemptId,
                flight.AuthorityTelemetryGeneration);

            // The wait sits before the try, so a cancellation while waiting throws without
            // reaching the finally block's Release.
            await _telemetryWorkGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A fresh-start ground rejection already recorded for this key is rethrown before
                // any upload or request is made.
                if (TryGetFreshStartGroundRejectionUnderWorkGate(key, out var freshStartError))
                {
                    throw freshStartError;
                }

                // Upload telemetry still waiting in the journal before the
                // final settlement request is built.
                var hasJournal = false;
                // Only the decision is taken under the lock, because the upload is awaited and
                // cannot run inside a lock block.
                lock (_telemetryGate)
                {
                    // An upload happens only when a replay may be needed or an outbound batch is
                    // still pending.
                    hasJournal = _telemetryJournals.TryGetValue(key, out var activeJournal)
                        && (activeJournal.UploadMayRequireReplay || activeJournal.PendingOutboundBatch != null);
                }

                if (hasJournal)
                {
                    try
                    {
                        // The fresh-start notification flag is passed as false for this call.
                        await UploadTelemetrySnapshotAsync(key, notifyFreshStartGroundRejection: false).ConfigureAwait(false);
                    }
                    catch (MelsavioBackendException exception)
                        when (IsDefiniteTelemetryBatchRejection(exception.StatusCode))
                    {
                        // After a definite rejection, the rejected batch is folded into the
                        // settlement if the journal still exists and the fold accepts it.
                        // Otherwise the original exception is rethrown with its stack.
                        var folded = false;
                        lock (_telemetryGate)
                        {
                            if (_telemetryJournals.TryGetValue(key, out var activeJournal))
                                folded = FoldDefinitelyRejectedTelemetryIntoSettlement(activeJournal);
                        }

                        if (!folded)
                            throw;
                    }
                }

                // An empty reason means no local failure has been recorded yet; the
                // missing-evidence branch below tests this value.
                var localTelemetryFailureReason = string.Empty;
                var localTelemetryFailureDetail = string.Empty;
                FlightTelemetryJournal journal;
                FlightTelemetryBatchPayload finalTelemetry, repairTelemetry;
                // Both batches are frozen and the journal is cloned under one lock, so the request
                // and the saved copy describe the same snapshot.
                lock (_telemetryGate)
                {
                    if (_telemetryJournals.TryGetValue(key, out var activeJournal))
                    {
                        finalTelemetry = null;
                        repairTelemetry = null;
                        Exception finalTelemetryError = null;
                        Exception repairTelemetryError = null;
                        try
                        {
                            // Only exception types that
                            // IsDefiniteLocalSettlementTelemetryCorruption accepts are caught. Any
                            // other failure propagates, and the gate is released in finally.
                            finalTelemetry = FreezeSettlementTelemetryBatch(
                                activeJournal);
                        }
                        catch (Exception ex)
                            when (IsDefiniteLocalSettlementTelemetryCorruption(ex))
                        {
                            // Corrupt local evidence is left untouched; settlement
                            // goes on with whatever healthy telemetry remains.
                            finalTelemetryError = ex;
                        }
                        try
                        {
                            // The final batch goes in as an argument, and it is null here when the
                            // first freeze failed.
                            repairTelemetry = FreezeSettlementRepairTelemetryBatch(
                                activeJournal,
                                finalTelemetry);
                        }
                        catch (Exception ex)
                            when (IsDefiniteLocalSettlementTelemetryCorruption(ex))
                        {
                            repairTelemetry = null;
                            repairTelemetryError = ex;
                        }

                        // A positive UploadedThroughSequence means the server already accepted
                        // some evidence, so settlement can go ahead even with nothing new to send.
                        var alreadyUploadedEvidence = activeJournal.UploadedThroughSequence > 0;
                        // There are three outcomes. Usable evidence leads to the budget check and
                        // a clone. No evidence with a corruption error leaves no journal and
                        // records local_telemetry_corrupt. No evidence and no error still clones
                        // the journal, which the evidence check below then rejects.
                        if (finalTelemetry != null || repairTelemetry != null || alreadyUploadedEvidence)
                        {
                            // The budget check runs before the clone and while the lock is held,
                            // so a throw here leaves nothing saved or sent.
                            EnsureSettlementRequestPayloadBudget(finalTelemetry, repairTelemetry);
                            journal = CloneTelemetryJournal(activeJournal);
                            if (finalTelemetryError != null || repairTelemetryError != null)
                            {
                                // When both freezes failed, only the final-batch error message is
                                // logged.
                                Console.Error.WriteLine(
                                    "[Melsavio] settling with the retained healthy telemetry source; corrupt optional evidence remains preserved in place: "
                                    + (finalTelemetryError?.Message ?? repairTelemetryError?.Message));
                            }
                        }
                        else if (finalTelemetryError != null || repairTelemetryError != null)
                        {
                            // A null journal forces the missing-evidence branch, carrying the
                            // corrupt reason instead of the missing reason.
                            journal = null;
                            localTelemetryFailureReason = "local_telemetry_corrupt";
                            localTelemetryFailureDetail = finalTelemetryError?.Message
                                ?? repairTelemetryError?.Message
                                ?? string.Empty;
                        }
                        else
                        {
                            journal = CloneTelemetryJournal(activeJournal);
                        }
                    }
                    else
                    {
                        // Without a journal there is nothing to freeze, so both batches stay null.
                        finalTelemetry = null;
                        repairTelemetry = null;
                        journal = null;
                    }
                }

                // This branch is entered with no journal, or with a journal whose batches are all
                // empty and whose UploadedThroughSequence is 0. A fresh empty journal reaches it
                // with reason local_telemetry_missing.
                if (journal == null || !HasSettlementTelemetryEvidence(journal))
                {
                    if (string.IsNullOrWhiteSpace(localTelemetryFailureReason))
                    {
                        localTelemetryFailureReason = "local_telemetry_missing";
                        localTelemetryFailureDetail = "The exact final telemetry journal was unavailable.";
                    }

                    // The quarantine marker is written before any server call, so failing to save
                    // it throws IOException and stops settlement.
                    QuarantineSettlementTelemetry(
                        key, flight, localTelemetryFailureReason, localTelemetryFailureDetail);
                    var serverEvidenceRepairAuthorized = false;
                    try
                    {
                        // A terminal receipt from the status endpoint ends settlement here. Null
                        // means the server has no status for this request.
                        var serverStatus = await TryReadVerifiedSettlementStatusAsync(
                            flight, requestId, key, localTelemetryFailureReason, ct).ConfigureAwait(false);
                        if (serverStatus != null)
                        {
                            return serverStatus;
                        }

                        // A terminal repair receipt also ends settlement. A pending repair result
                        // surfaces as a thrown exception.
                        var repairedStatus = await TryEnqueueSettlementRepairAsync(
                            flight, requestId, key, localTelemetryFailureReason, ct).ConfigureAwait(false);
                        if (repairedStatus != null)
                        {
                            return repairedStatus;
                        }
                    }
                    catch (FlightSettlementPendingException pending)
                        when (string.Equals(pending.RepairAction, "retry_server_evidence", StringComparison.Ordinal))
                    {
                        // Melsavio says the server may still hold accepted
                        // telemetry for this flight, so the settlement goes on.
                        serverEvidenceRepairAuthorized = true;
                    }
                    catch (FlightSettlementPendingException repairResume)
                        when (string.Equals(repairResume.RepairAction, "resubmit_repair_telemetry", StringComparison.Ordinal))
                    {
                        // Resubmitting repair telemetry is impossible without local evidence, so
                        // it becomes a non-retryable support_required error that keeps the local
                        // reason.
                        throw new FlightSettlementPendingException(
                            localTelemetryFailureReason,
                            repairResume.FailureStage,
                            repairProtocolException: null,
                            innerException: null,
                            retryable: false,
                            repairAction: "support_required");
                    }

                    // Every outcome except retry_server_evidence ends as non-retryable
                    // support_required. With that authorization, the request below is sent without
                    // the batches that could not be frozen.
                    if (!serverEvidenceRepairAuthorized)
                    {
                        throw new FlightSettlementPendingException(
                            localTelemetryFailureReason,
                            "client_final_telemetry",
                            repairProtocolException: null,
                            innerException: null,
                            retryable: false,
                            repairAction: "support_required");
                    }
                }

                if (journal != null)
                {
                    // The frozen journal is saved durably before the request is posted.
                    _telemetryStore[key] = journal;
                    if (_telemetryStore.LastSaveFailed)
                    {
                        // When the save fails, a fresh clone is written once more and IOException
                        // is thrown, and no settle request is sent.
                        _telemetryStore[key] = CloneTelemetryJournal(journal);
                        throw new IOException("The final flight telemetry could not be saved for retry.");
                    }
                }

                // Requested XP is clamped to 0–25000 and money to 0–60000 before conversion to
                // cents. For example, 12.345 gives 1234.5, which rounds to 1235 cents. The upper
                // bound of 6,000,000 cents matches the receipt check in
                // ValidateTerminalSettlementReceipt.
                var request = new Dictionary<string, object>
                {
                    ["userId"] = flight.UserId,
                    ["flightId"] = flight.AuthorityFlightAttemptId,
                    ["requestId"] = requestId,
                    ["telemetryContract"] = flight.AuthorityUpgradeRequired
                        ? LegacyTelemetryContract
                        : TelemetryContract,
                    ["gradePercent"] = reportedGradePercent,
                    ["failureTier"] = flight.FailureTier.ToString(),
                    ["aircraftMatchBonus"] = flight.HasAircraftMatchBonus,
                    ["wasDiversion"] = flight.WasDiversion,
                    ["activeSeconds"] = reportedActiveSeconds,
                    ["rewardFactor"] = reportedRewardFactor,
                    ["requestedXp"] = Math.Clamp(requestedXp, 0, 25_000),
                    ["requestedMoneyCents"] = (long)Math.Round(
                        Math.Clamp(requestedMoney, 0m, 60_000m) * 100,
                        MidpointRounding.AwayFromZero)
                };
                // The telemetry generation is sent only under the current contract;
                // legacy-contract requests omit it.
                if (!flight.AuthorityUpgradeRequired)
                {
                    request["telemetryGeneration"] = flight.AuthorityTelemetryGeneration;
                }
                // Each batch key is present only when that batch was frozen.
                if (finalTelemetry != null) request["finalTelemetry"] = finalTelemetry;
                if (repairTelemetry != null) request["repairTelemetry"] = repairTelemetry;

                CareerAuthoritySettlementResult result;
                try
                {
                    result = await _backend.PostAsync<CareerAuthoritySettlementResult>(
                        "career/flights/settle", request, ct).ConfigureAwait(false);
                }
                catch (MelsavioBackendException exception)
                    when (IsFreshStartGroundRejection(exception))
                {
                    // The method's return value is the exception that gets thrown here, so the
                    // fresh-start handling finishes before the work gate is released.
                    throw RetireFreshStartGroundRejectedTelemetryUnderWorkGate(
                        flight.UserId,
                        flight.AuthorityFlightAttemptId,
                        flight.AuthorityTelemetryGeneration,
                        exception.Message,
                        exception);
                }
                catch (MelsavioBackendException exception)
                    when (exception.StatusCode == HttpStatusCode.Conflict
                        && exception.HasCode("flight_completion_not_ready")
                        && exception.DetailString("flightId") == flight.AuthorityFlightAttemptId
                        && exception.DetailString("telemetryGeneration") == flight.AuthorityTelemetryGeneration)
                {
                    // The server is not ready to complete this flight yet, so
                    // the unfinished settlement is reopened and saved.
                    lock (_telemetryGate)
                    {
                        // The conflict catch accepts only details naming this exact flight and
                        // generation. The live journal's frozen batches are cleared and a clone is
                        // saved; with no journal, nothing is written.
                        if (_telemetryJournals.TryGetValue(key, out var orphanJournal))
                        {
                            ReopenUnfinishedSettlement(orphanJournal);
                            _telemetryStore[key] = CloneTelemetryJournal(orphanJournal);
                            if (_telemetryStore.LastSaveFailed)
                                throw new IOException(
                                    "The unfinished flight could not be reopened durably.",
                                    exception);
                        }
                    }

                    // This is thrown even after a successful reopen, so the caller learns that
                    // completion must be tried again later.
                    throw new FlightCompletionNotReadyException(exception);
                }
#pragma warning disable CA1031
                catch (MelsavioBackendException exception)
                    when (exception.HasCode(SettlementPendingCode))
                {
#pragma warning restore CA1031
                    // These details come from the server error. The flag is retryable unless the
                    // server sent an explicit false, so a missing flag counts as retryable.
                    var state = exception.DetailString("settlementState");
                    var rejectionReason = exception.DetailString("reasonCode");
                    var rejectionStage = exception.DetailString("failureStage");
                    var repairAction = exception.DetailString("repairAction");
                    var retryable = exception.DetailBoolean("retryable") is not false;
                    // Any settlement state other than pending-repair is a broken contract and is
                    // not reported as pending.
                    if (!string.Equals(state, PendingRepairSettlementState, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            "Melsavio returned an invalid pending-settlement contract.",
                            exception);
                    }
                    throw new FlightSettlementPendingException(
                        rejectionReason,
                        rejectionStage,
                        repairProtocolException: null,
                        innerException: exception,
                        retryable: retryable,
                        repairAction: repairAction);
                }
                // A null result is returned without validation or clearing. A receipt that fails
                // validation throws before clearing, so the journal and store entry stay for a
                // retry.
                if (result != null)
                {
                    ValidateTerminalSettlementReceipt(result, flight.AuthorityFlightAttemptId, requestId);

                    ClearVerifiedSettlementTelemetry(key);
                }

                return result;
            }
            finally
            {
                // Release runs on every exit from the try, including every throw above.
                _telemetryWorkGate.Release();
            }
        }

        /// <summary>
        /// A null flight is never pending. The state comparison is exact and ordinal.
        /// </summary>
        internal static bool IsPendingSettlement(CareerAuthorityActiveFlight flight) =>
            flight != null && string.Equals(
                flight.SettlementState,
                PendingRepairSettlementState,
                StringComparison.Ordinal);

        /// <summary>
        /// All three flags must hold and the status must equal "expired" after trimming, ignoring
        /// case. So " Expired " qualifies, but a Recoverable flight never does.
        /// </summary>
        internal static bool IsExpiredActiveFlight(CareerAuthorityActiveFlight flight) =>
            flight is { Expired: true, FreshStartRequired: true, Recoverable: false } &&
            string.Equals(flight.Status?.Trim(), "expired", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Either the repair-required flag or the pending-repair state is enough.
        /// </summary>
        internal static bool IsPendingSettlement(Flight flight) =>
            flight is not null && (flight.AuthoritySettlementRepairRequired || string.Equals(
                flight.AuthoritySettlementState,
                PendingRepairSettlementState,
                StringComparison.Ordinal));

        /// <summary>Status/repair requests for a pending completion. They
        /// carry only the user, flight and settlement request ids.</summary>
        public Task<CareerAuthoritySettlementResult> ReadFlightSettlementStatusAsync(
            string userId, string flightId, string requestId, CancellationToken ct = default)
        {
            // Flight and request ids must pass IsSafeEntityId, while the user id only has to be
            // non-blank. The body carries just those three values.
            if (string.IsNullOrWhiteSpace(userId) || !IsSafeEntityId(flightId) || !IsSafeEntityId(requestId))
                throw new ArgumentException("An exact flight and settlement request are required.");
            return _backend.PostAsync<CareerAuthoritySettlementResult>(
                "career/flights/settlement-status",
                new { userId, flightId, requestId }, ct);
        }

        public Task<CareerAuthoritySettlementResult> RequestFlightSettlementRepairAsync(
            string userId, string flightId, string requestId, CancellationToken ct = default)
        {
            // The guard and the body are the same as in the status read; only the endpoint
            // differs.
            if (string.IsNullOrWhiteSpace(userId) || !IsSafeEntityId(flightId) || !IsSafeEntityId(requestId))
                throw new ArgumentException("An exact flight and settlement request are required.");
            return _backend.PostAsync<CareerAuthoritySettlementResult>(
                "career/flights/settlement-repair",
                new { userId, flightId, requestId }, ct);
        }

        /// <summary>
        /// A status read that finds nothing returns null so the caller moves on to repair. Any
        /// other failure becomes a retryable pending error at stage settlement_status_read,
        /// carrying the local reason.
        /// </summary>
        private async Task<CareerAuthoritySettlementResult> TryReadVerifiedSettlementStatusAsync(
            Flight flight, string requestId, string telemetryKey, string localReason, CancellationToken ct)
        {
            CareerAuthoritySettlementResult result;
            try
            {
                result = await ReadFlightSettlementStatusAsync(
                    flight.UserId, flight.AuthorityFlightAttemptId, requestId, ct).ConfigureAwait(false);
            }
            catch (MelsavioBackendException exception)
                when (exception.HasCode("flight_settlement_status_not_found"))
            {
                return null;
            }
            catch (Exception ex)
            {
                throw new FlightSettlementPendingException(
                    localReason, "settlement_status_read", null, ex, retryable: true, repairAction: null);
            }

            // A pending state or code, a repair-required flag or a retryable flag throws pending
            // with the server's own reason and stage. Only a terminal result is validated and
            // cleared.
            if (result == null) return null;
            if (string.Equals(result.SettlementState, PendingRepairSettlementState, StringComparison.Ordinal)
                || string.Equals(result.Code, SettlementPendingCode, StringComparison.Ordinal)
                || result.RepairRequired || result.Retryable)
            {
                throw new FlightSettlementPendingException(
                    result.ReasonCode, result.FailureStage,
                    repairProtocolException: null, innerException: null,
                    retryable: result.Retryable,
                    repairAction: result.RepairAction);
            }
            ValidateTerminalSettlementReceipt(result, flight.AuthorityFlightAttemptId, requestId);
            ClearVerifiedSettlementTelemetry(telemetryKey);
            return result;
        }

        /// <summary>
        /// Unlike the status read, a null repair result becomes a retryable pending error. This
        /// method therefore either returns a validated receipt or throws.
        /// </summary>
        private async Task<CareerAuthoritySettlementResult> TryEnqueueSettlementRepairAsync(
            Flight flight, string requestId, string telemetryKey, string localReason, CancellationToken ct)
        {
            CareerAuthoritySettlementResult result;
            try
            {
                result = await RequestFlightSettlementRepairAsync(
                    flight.UserId, flight.AuthorityFlightAttemptId, requestId, ct).ConfigureAwait(false);
            }
            catch (MelsavioBackendException exception)
                when (exception.HasCode(SettlementPendingCode))
            {
                throw PendingSettlementFromBackend(exception, localReason);
            }
            catch (Exception ex)
            {
                throw new FlightSettlementPendingException(
                    localReason, "settlement_repair_enqueue", null, ex, retryable: true, repairAction: null);
            }

            if (result == null)
            {
                throw new FlightSettlementPendingException(
                    localReason, "settlement_repair_enqueue", null, innerException: null,
                    retryable: true, repairAction: null);
            }
            if (string.Equals(result.SettlementState, PendingRepairSettlementState, StringComparison.Ordinal)
                || string.Equals(result.Code, SettlementPendingCode, StringComparison.Ordinal)
                || result.RepairRequired || result.Retryable)
            {
                // With support_required the local reason is kept. Otherwise the server's reason is
                // used, falling back to the local reason when it is null.
                throw new FlightSettlementPendingException(
                    string.Equals(result.RepairAction, "support_required", StringComparison.Ordinal)
                        ? localReason
                        : result.ReasonCode ?? localReason,
                    result.FailureStage,
                    repairProtocolException: null, innerException: null,
                    retryable: result.Retryable,
                    repairAction: result.RepairAction);
            }
            ValidateTerminalSettlementReceipt(result, flight.AuthorityFlightAttemptId, requestId);
            ClearVerifiedSettlementTelemetry(telemetryKey);
            return result;
        }

        /// <summary>
        /// A wrong settlement state throws InvalidOperationException from inside this factory
        /// instead of returning an exception.
        /// </summary>
        private static FlightSettlementPendingException PendingSettlementFromBackend(
            MelsavioBackendException exception, string fallbackReason = null)
        {
            if (!string.Equals(
                    exception.DetailString("settlementState"),
                    PendingRepairSettlementState,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Melsavio returned an invalid pending-settlement contract.", exception);
            }

            // A missing reason code falls back to the caller's reason. Retryable defaults to true
            // unless the detail is explicitly false.
            return new FlightSettlementPendingException(
                exception.DetailString("reasonCode") ?? fallbackReason,
                exception.DetailString("failureStage"),
                repairProtocolException: null,
                innerException: exception,
                retryable: exception.DetailBoolean("retryable") is not false,
                repairAction: exception.DetailString("repairAction"));
        }

        /// <summary>
        /// The in-memory entries are removed first, under the lock, and the durable store after
        /// that. If the store removal fails, the journal is put back from the captured clone and
        /// IOException is thrown.
        /// </summary>
        private void ClearVerifiedSettlementTelemetry(string key)
        {
            // Do not admit replacement sampling between capturing the old
            // journal and deliberately clearing this generation. The durable
            // store/repair marker mutations must themselves succeed.
            FlightTelemetryJournal captured = null;
            lock (_telemetryGate)
            {
                if (_telemetryJournals.TryGetValue(key, out var journal))
                    captured = CloneTelemetryJournal(journal);
                _telemetryJournals.Remove(key);
                _telemetryDirty.Remove(key);
                _telemetryUploadRequested.Remove(key);
            }

            // The store is touched only when it holds the key, so an absent entry never triggers
            // the failure path.
            var hadStore = _telemetryStore.ContainsKey(key);
            if (hadStore) _telemetryStore.Remove(key);
            if (hadStore && _telemetryStore.LastSaveFailed)
            {
                if (captured != null)
                    lock (_telemetryGate)
                        _telemetryJournals[key] = CloneTelemetryJournal(captured);
                throw new IOException(
                    "The confirmed flight telemetry journal could not be cleared durably; settlement will retry.");
            }

            // The quarantine marker is cleared last. If that save fails, the journal is already
            // gone from memory and from the store.
            if (_telemetryQuarantineStore.ContainsKey(key))
            {
                _telemetryQuarantineStore.Remove(key);
                if (_telemetryQuarantineStore.LastSaveFailed)
                    throw new IOException(
                        "The confirmed flight telemetry repair marker could not be cleared durably; settlement will retry.");
            }
        }

        /// <summary>
        /// Any uploaded sequence or any non-empty batch counts as evidence. Unlike
        /// HasOnlyGroundTelemetry, LastAcceptedSample is not consulted, and null collections count
        /// as empty.
        /// </summary>
        internal static bool HasSettlementTelemetryEvidence(FlightTelemetryJournal journal)
        {
            ArgumentNullException.ThrowIfNull(journal);
            if (journal.UploadedThroughSequence > 0 ||
                (journal.Samples?.Count ?? 0) > 0 ||
                (journal.RepairArchiveSamples?.Count ?? 0) > 0 ||
                (journal.PendingOutboundBatch?.Samples?.Count ?? 0) > 0 ||
                (journal.PendingSettlementBatch?.Samples?.Count ?? 0) > 0 ||
                (journal.PendingRepairBatch?.Samples?.Count ?? 0) > 0)
            {
                return true;
            }
            return false;
        }

        private void QuarantineSettlementTelemetry(
            string key, Flight flight, string reasonCode, string detail)
        {
            // An existing marker for the same user, flight and generation is kept, so the first
            // reason and timestamp survive repeated attempts. The comparison uses the flight's
            // untrimmed values, while a new marker stores trimmed ones.
            if (_telemetryQuarantineStore.TryGetValue(key, out var existing)
                && string.Equals(existing.UserId, flight.UserId, StringComparison.Ordinal)
                && string.Equals(existing.FlightId, flight.AuthorityFlightAttemptId, StringComparison.Ordinal)
                && string.Equals(
                    existing.TelemetryGeneration,
                    flight.AuthorityTelemetryGeneration,
                    StringComparison.Ordinal))
            {
                return;
            }

            // The detail is trimmed and cut to its first 240 characters, so a 300-character
            // message keeps 240. A null detail is stored as empty.
            _telemetryQuarantineStore[key] = new FlightTelemetryQuarantine
            {
                Key = key,
                UserId = flight.UserId?.Trim() ?? string.Empty,
                FlightId = flight.AuthorityFlightAttemptId.Trim(),
                TelemetryGeneration = flight.AuthorityTelemetryGeneration.Trim(),
                ReasonCode = reasonCode,
                Detail = (detail ?? string.Empty).Trim().Length <= 240
                    ? (detail ?? string.Empty).Trim()
                    : (detail ?? string.Empty).Trim()[..240],
                QuarantinedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // Failing to save the marker stops the caller before any status or repair call.
            if (_telemetryQuarantineStore.LastSaveFailed)
                throw new IOException(
                    "The flight telemetry repair marker could not be saved. The completion receipt remains pending.");
        }

        internal static void ValidateTerminalSettlementReceipt(
            CareerAuthoritySettlementResult result,
            string expectedFlightId,
            string expectedRequestId)
        {
            // Identity is checked first: flight id and request id must match exactly, and the
            // request id must pass IsSafeEntityId.
            ArgumentNullException.ThrowIfNull(result);
            if (!string.Equals(result.FlightId, expectedFlightId, StringComparison.Ordinal)
                || !string.Equals(result.RequestId, expectedRequestId, StringComparison.Ordinal)
                || !IsSafeEntityId(result.RequestId))
            {
                throw new InvalidOperationException(
                    "Melsavio returned the wrong flight-settlement receipt.");
            }

            // A verified receipt has accepted evidence, the verified status, and no compensation
            // flags.
            var verified =
                string.Equals(
                    result.SettlementState, VerifiedSettlementState, StringComparison.Ordinal)
                && result is
                {
                    EvidenceAccepted: true,
                    VerificationStatus: VerifiedSettlementStatus,
                    Compensated: false,
                    CompensationApplied: false
                };
            // A compensated receipt is a full clean payout with positive XP and money equal to the
            // compensation amounts. It must have no zero-award reason, and its original reason
            // must be technical and equal to the compensation reason.
            var compensated =
                string.Equals(
                    result.SettlementState, CompensatedSettlementState, StringComparison.Ordinal)
                && result is
                {
                    EvidenceAccepted: false,
                    Compensated: true,
                    CompensationApplied: true,
                    VerificationStatus: CompensatedSettlementStatus,
                    CompensationPolicyKey: SupportCompensationPolicy,
                    GradePercent: 100,
                    FailureTier: "Clean",
                    RewardFactor: 1,
                    AwardedXp: > 0,
                    AwardedMoneyCents: > 0
                }
                && result.CompensationAwardedXp == result.AwardedXp
                && result.CompensationAwardedMoneyCents == result.AwardedMoneyCents
                && string.IsNullOrWhiteSpace(result.ZeroAwardReason)
                && IsTechnicalSettlementReason(result.OriginalZeroAwardReason)
                && string.Equals(
                    result.CompensationReason,
                    result.OriginalZeroAwardReason,
                    StringComparison.Ordinal);

            // A receipt matching neither shape, or one that is still flagged for repair or retry,
            // becomes a retryable pending error with reason settlement_not_verified when the
            // server gave none.
            if ((!verified && !compensated) || result.RepairRequired || result.Retryable)
            {
                throw new FlightSettlementPendingException(
                    string.IsNullOrWhiteSpace(result.ReasonCode)
                        ? "settlement_not_verified"
                        : result.ReasonCode,
                    result.FailureStage,
                    repairProtocolException: null,
                    innerException: null,
                    retryable: true,
                    repairAction: null);
            }

            // These range checks apply to both shapes. A null or NaN grade fails, and the money
            // cap of 6,000,000 cents matches the 60,000 clamp on the request.
            if (!double.IsFinite(result.GradePercent ?? double.NaN)
                || result.GradePercent is < 0 or > 100
                || result.ActiveSeconds is < 1 or > 172_800
                || !double.IsFinite(result.RewardFactor)
                || result.RewardFactor is < 0 or > 1
                || !double.IsFinite(result.RouteCoverage)
                || result.RouteCoverage is < 0 or > 1
                || !double.IsFinite(result.ProgressFactor)
                || result.ProgressFactor is < 0 or > 1
                || result.AwardedXp is < 0 or > 25_000
                || result.AwardedMoneyCents is < 0 or > 6_000_000)
            {
                throw new InvalidOperationException(
                    "Melsavio returned an invalid verified flight-settlement receipt.");
            }

            // A verified receipt whose zero-award reason is technical, such as telemetry_sparse,
            // is treated as retryable pending at stage server_verification rather than accepted.
            if (!compensated && IsTechnicalSettlementReason(result.ZeroAwardReason))
            {
                throw new FlightSettlementPendingException(
                    result.ZeroAwardReason,
                    "server_verification",
                    repairProtocolException: null,
                    innerException: null,
                    retryable: true,
                    repairAction: null);
            }
        }

        /// <summary>
        /// The reason is trimmed and matched against a fixed set; a null reason is never technical.
        /// </summary>
        internal static bool IsTechnicalSettlementReason(string reason) =>
            reason?.Trim() is TelemetryUpgradeRequiredReason or "client_evidence_unavailable"
                or "telemetry_aggregate_invalid" or "authority_state_unavailable"
                or "client_settlement_payload_invalid" or "telemetry_distribution_incomplete"
                or "contract_gig_reservation_conflict" or "telemetry_evidence_unavailable"
                or "telemetry_final_apply_failed"
                or "telemetry_generation_invalid" or "telemetry_final_evidence_unavailable"
                or "telemetry_outcome_calculation_failed"
                or "telemetry_incomplete" or "telemetry_sparse"
                or "active_pointer_conflict" or "roster_missing" or "roster_mismatch"
                or "payment_hold";

        /// <summary>
        /// Classification goes by exception type alone, and these types are the ones the freeze
        /// steps in SettleFlightAsync may swallow.
        /// </summary>
        internal static bool IsDefiniteLocalSettlementTelemetryCorruption(Exception error) =>
            error is JsonException or InvalidOperationException or ArgumentException
                or NotSupportedException or OverflowException;
    }
}
