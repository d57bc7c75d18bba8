/*
 * Builds the final and repair telemetry bodies for a flight settlement, checks their combined
 * size, and forwards career actions to the backend through _backend.PostAsync. Each frozen body is
 * stored on the FlightTelemetryJournal (PendingSettlementBatch, PendingRepairBatch), so a retry
 * returns the same body instead of rebuilding it. FreezeSettlementTelemetryBatch's result is the
 * finalTelemetry that FreezeSettlementRepairTelemetryBatch and
 * EnsureSettlementRequestPayloadBudget take, so the final batch must be frozen first. Journal
 * removal takes the in-memory dictionaries under _telemetryGate before touching the persistent
 * stores, and the async wrapper holds _telemetryWorkGate for the whole removal. The leaderboard
 * loader walks cursor pages and returns only a list whose pages all agree with one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;
namespace Melsavio.Services;
public sealed partial class CareerAuthorityService : ICareerAuthorityService {
    /// <summary>
    /// Returns the stored final batch when the journal already has one, otherwise builds, stores
    /// and returns a new one; it returns null only when no sample lies above
    /// UploadedThroughSequence.
    /// </summary>
    internal static FlightTelemetryBatchPayload FreezeSettlementTelemetryBatch(FlightTelemetryJournal journal) {
        if (!IsTelemetryGeneration(journal.TelemetryGeneration)) throw new InvalidOperationException("The telemetry generation is invalid in the flight journal.");
        if (journal.PendingSettlementBatch != null) {
            var frozen = CloneTelemetryBatchPayload(journal.PendingSettlementBatch);
            // A stored batch is reused only if its contract, flight id and generation still match
            // the journal and it has a positive sequence and at least one sample; any mismatch
            // throws instead of building a different body.
            if (!string.Equals(frozen.Contract, TelemetryContract, StringComparison.Ordinal) ||
                !string.Equals(frozen.FlightId, journal.FlightId, StringComparison.Ordinal) ||
                !string.Equals(frozen.TelemetryGeneration, journal.TelemetryGeneration, StringComparison.Ordinal) ||
                frozen.BatchSequence < 1 || frozen.Samples == null || frozen.Samples.Count == 0) {
                throw new InvalidOperationException("The frozen final telemetry batch no longer matches its exact flight journal.");
            }
            EnsureTelemetryBatchSize(frozen);
            return frozen;
        }
        // Already-uploaded samples are dropped and the rest are sorted; e.g.
        // UploadedThroughSequence 40 with samples 38 to 45 keeps 41 to 45. A null Samples list
        // counts as empty.
        var samples = (journal.Samples ?? new List<FlightTelemetrySample>())
            .Where(sample => sample.Sequence > journal.UploadedThroughSequence)
            .OrderBy(sample => sample.Sequence)
            .Select(CloneTelemetrySample).ToList();
        if (samples.Count == 0) return null;
        // The sample count is capped first; the serialized byte size is checked in the loop below.
        if (samples.Count > TelemetryFinalBatchMaximumSamples) samples = CompactTelemetrySamples(samples, TelemetryFinalBatchMaximumSamples);
        var payload = new FlightTelemetryBatchPayload {
            FlightId = journal.FlightId,
            TelemetryGeneration = journal.TelemetryGeneration,
            BatchSequence = Math.Max(1, journal.NextBatchSequence),
            SimulatorFamily = journal.SimulatorFamily,
            SwitchProviderFamily = journal.SwitchProviderFamily,
            Samples = samples
        };
        // Each round targets up to 80 fewer samples, but never fewer than
        // TelemetryNormalBatchMaximumSamples; e.g. 500 samples with a normal maximum of 200 target
        // 420, then 340, until the bytes fit or the floor is reached. EnsureTelemetryBatchSize
        // then judges whatever remains.
        while (JsonSerializer.SerializeToUtf8Bytes(payload).Length > TelemetryMaximumSerializedBatchBytes && payload.Samples.Count > TelemetryNormalBatchMaximumSamples) {
            var before = payload.Samples.Count;
            payload.Samples = CompactTelemetrySamples(payload.Samples, Math.Max(TelemetryNormalBatchMaximumSamples, before - 80));
            // A round that removes nothing would repeat forever, so it throws instead.
            if (payload.Samples.Count >= before) throw new InvalidOperationException("The event-preserving telemetry journal cannot fit the safe body limit.");
        }
        EnsureTelemetryBatchSize(payload);
        // The body is stored before it is returned, so a send that fails can be retried with the
        // same samples and batch sequence; the journal and the caller each get their own
        // CloneTelemetryBatchPayload result rather than the shared payload object.
        journal.PendingSettlementBatch = CloneTelemetryBatchPayload(payload);
        return CloneTelemetryBatchPayload(payload);
    }

    /// <summary>
    /// Builds the repair body from archived samples that the final batch does not already carry,
    /// and keeps it in PendingRepairBatch the same way; finalTelemetry may be null, which excludes
    /// nothing.
    /// </summary>
    internal static FlightTelemetryBatchPayload FreezeSettlementRepairTelemetryBatch(FlightTelemetryJournal journal, FlightTelemetryBatchPayload finalTelemetry) {
        ArgumentNullException.ThrowIfNull(journal);
        if (!IsTelemetryGeneration(journal.TelemetryGeneration)) throw new InvalidOperationException("The telemetry generation is invalid in the repair journal.");
        if (journal.PendingRepairBatch != null) {
            var frozenRepair = CloneTelemetryBatchPayload(journal.PendingRepairBatch);
            if (!string.Equals(frozenRepair.Contract, TelemetryContract, StringComparison.Ordinal) ||
                !string.Equals(frozenRepair.FlightId, journal.FlightId, StringComparison.Ordinal) ||
                !string.Equals(frozenRepair.TelemetryGeneration, journal.TelemetryGeneration, StringComparison.Ordinal) ||
                frozenRepair.BatchSequence < 1 || frozenRepair.Samples == null || frozenRepair.Samples.Count == 0)
                throw new InvalidOperationException("The frozen telemetry repair body no longer matches its exact flight journal.");
            EnsureTelemetryBatchSize(frozenRepair);
            return frozenRepair;
        }
        // Archive samples whose sequence the final batch already holds are skipped; when the
        // archive lists a sequence twice, the later entry wins.
        var finalSequences = new HashSet<long>((finalTelemetry?.Samples ?? new List<FlightTelemetrySample>()).Select(sample => sample.Sequence));
        var redundant = (journal.RepairArchiveSamples ?? new List<FlightTelemetrySample>())
            .Where(sample => !finalSequences.Contains(sample.Sequence))
            .GroupBy(sample => sample.Sequence)
            .Select(group => CloneTelemetrySample(group.Last()))
            .OrderBy(sample => sample.Sequence).ToList();
        if (redundant.Count == 0) return null;
        // Final and repair together may not exceed TelemetryFinalBatchMaximumSamples sequences;
        // e.g. with a maximum of 1000 and 900 final samples, at most 100 remain, further capped by
        // TelemetryRepairArchiveMaximumSamples. No room means no repair body.
        var finalCapacity = Math.Max(0, TelemetryFinalBatchMaximumSamples - finalSequences.Count);
        var repairCapacity = Math.Min(TelemetryRepairArchiveMaximumSamples, finalCapacity);
        if (repairCapacity == 0) return null;
        var samples = redundant.Count <= repairCapacity ? redundant : CompactTelemetryRepairSamples(redundant, repairCapacity);
        var payload = new FlightTelemetryBatchPayload {
            FlightId = journal.FlightId,
            TelemetryGeneration = journal.TelemetryGeneration,
            BatchSequence = Math.Max(1, journal.NextBatchSequence),
            SimulatorFamily = journal.SimulatorFamily,
            SwitchProviderFamily = journal.SwitchProviderFamily,
            Samples = samples
        };
        // The same shrink-by-80 loop as the final batch, through the repair compaction instead.
        while (JsonSerializer.SerializeToUtf8Bytes(payload).Length > TelemetryMaximumSerializedBatchBytes &&
               payload.Samples.Count > TelemetryNormalBatchMaximumSamples) {
            var before = payload.Samples.Count;
            payload.Samples = CompactTelemetryRepairSamples(payload.Samples, Math.Max(TelemetryNormalBatchMaximumSamples, before - 80));
            if (payload.Samples.Count >= before) throw new InvalidOperationException("The lifecycle telemetry repair archive cannot fit the safe body limit.");
        }
        EnsureTelemetryBatchSize(payload);
        // The body is stored before the combined budget check, so if that check throws, the body
        // stays pending and a later call returns it through the early path without running the
        // check again.
        journal.PendingRepairBatch = CloneTelemetryBatchPayload(payload);
        EnsureSettlementRequestPayloadBudget(finalTelemetry, payload);
        return CloneTelemetryBatchPayload(payload);
    }

    /// <summary>
    /// Enforces two limits on one settlement request: distinct sequences across both bodies (a
    /// sequence in both counts once) may not exceed TelemetryFinalBatchMaximumSamples, and their
    /// serialized bytes plus TelemetrySettlementEnvelopeReserveBytes may not exceed
    /// TelemetrySettlementRequestMaximumBytes. A null body adds nothing to either.
    /// </summary>
    internal static void EnsureSettlementRequestPayloadBudget(FlightTelemetryBatchPayload finalTelemetry, FlightTelemetryBatchPayload repairTelemetry) {
        var sequences = new HashSet<long>();
        foreach (var sample in finalTelemetry?.Samples ?? new List<FlightTelemetrySample>()) sequences.Add(sample.Sequence);
        foreach (var sample in repairTelemetry?.Samples ?? new List<FlightTelemetrySample>()) sequences.Add(sample.Sequence);
        if (sequences.Count > TelemetryFinalBatchMaximumSamples) throw new InvalidOperationException("The combined final and repair telemetry exceeds the server lifecycle bound.");
        var bytes = TelemetrySettlementEnvelopeReserveBytes;
        if (finalTelemetry != null) bytes += JsonSerializer.SerializeToUtf8Bytes(finalTelemetry).Length;
        if (repairTelemetry != null) bytes += JsonSerializer.SerializeToUtf8Bytes(repairTelemetry).Length;
        if (bytes > TelemetrySettlementRequestMaximumBytes)
            throw new InvalidOperationException("The combined settlement evidence exceeds the safe request-body budget.");
    }

    /// <summary>
    /// Only 400, 409 and 429 count as definite rejections; every other status is left to the
    /// caller's other handling.
    /// </summary>
    internal static bool IsDefiniteTelemetryBatchRejection(System.Net.HttpStatusCode statusCode) => statusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.TooManyRequests;

    /// <summary>
    /// Puts the samples of a rejected outbound batch back into the journal so the next settlement
    /// freeze carries them; returns false and changes nothing when there is no outbound batch or it
    /// holds no samples.
    /// </summary>
    internal static bool FoldDefinitelyRejectedTelemetryIntoSettlement(FlightTelemetryJournal journal) {
        ArgumentNullException.ThrowIfNull(journal);
        var outbound = journal.PendingOutboundBatch;
        if (outbound == null || outbound.Samples == null || outbound.Samples.Count == 0) return false;
        // ToDictionary throws if the outbound batch lists the same sequence twice.
        var frozenBySequence = outbound.Samples
            .OrderBy(sample => sample.Sequence)
            .ToDictionary(sample => sample.Sequence, CloneTelemetrySample);
        // The outbound copy wins for any sequence found in both; e.g. UploadedThroughSequence 40,
        // journal 41 to 50 and outbound 41 to 45 give journal 46 to 50 plus outbound 41 to 45,
        // sorted.
        var merged = (journal.Samples ?? new List<FlightTelemetrySample>())
            .Where(sample => sample.Sequence > journal.UploadedThroughSequence && !frozenBySequence.ContainsKey(sample.Sequence))
            .Select(CloneTelemetrySample)
            .Concat(frozenBySequence.Values)
            .OrderBy(sample => sample.Sequence).ToList();
        journal.Samples = merged;
        // The rejected batch's number is handed out again, and the replay flag is cleared because
        // nothing is in flight anymore.
        journal.NextBatchSequence = Math.Max(1, outbound.BatchSequence);
        journal.PendingOutboundBatch = null;
        journal.UploadMayRequireReplay = false;
        return true;
    }

    /// <summary>
    /// The sync removal runs while _telemetryWorkGate is held, and finally releases it even when
    /// removal throws.
    /// </summary>
    private async Task ClearTelemetryJournalAsync(string userId, string flightId, string telemetryGeneration, CancellationToken ct) {
        await _telemetryWorkGate.WaitAsync(ct).ConfigureAwait(false);
        try {
            ClearTelemetryJournalUnderWorkGate(userId, flightId, telemetryGeneration, "The confirmed abandoned-flight telemetry journal could not be cleared durably.");
        } finally {
            _telemetryWorkGate.Release();
        }
    }

    private void ClearTelemetryJournalUnderWorkGate(string userId, string flightId, string telemetryGeneration, string persistenceFailureMessage) =>
        RemoveTelemetryJournalUnderWorkGate(userId, flightId, telemetryGeneration, true, persistenceFailureMessage);

    /// <summary>
    /// Removes memory state first, then the persisted entry. If that save fails, only the journal
    /// itself comes back from the snapshot (the dirty and upload markers do not) and an IOException
    /// is thrown; quarantine is touched only after the main store succeeds.
    /// </summary>
    private void RemoveTelemetryJournalUnderWorkGate(string userId, string flightId, string telemetryGeneration, bool removeQuarantine, string persistenceFailureMessage) {
        var key = TelemetryKey(userId, flightId, telemetryGeneration);
        FlightTelemetryJournal removed = null;
        lock (_telemetryGate) {
            // The snapshot is taken before removal so a failed save can put the journal back.
            if (_telemetryJournals.TryGetValue(key, out var existing)) removed = CloneTelemetryJournal(existing);
            _telemetryJournals.Remove(key);
            _telemetryDirty.Remove(key);
            _telemetryUploadRequested.Remove(key);
        }
        var stored = _telemetryStore.ContainsKey(key);
        if (stored) _telemetryStore.Remove(key);
        // Restoration applies only when the key was persisted; a key that was never stored cannot
        // fail here.
        if (stored && _telemetryStore.LastSaveFailed) {
            if (removed != null) {
                lock (_telemetryGate) {
                    _telemetryJournals[key] = removed;
                }
            }
            throw new System.IO.IOException(persistenceFailureMessage);
        }
        // A failed quarantine save throws without restoring anything, because the journal is
        // already gone from both memory and the store.
        if (removeQuarantine && _telemetryQuarantineStore.ContainsKey(key)) {
            _telemetryQuarantineStore.Remove(key);
            if (_telemetryQuarantineStore.LastSaveFailed) throw new System.IO.IOException(persistenceFailureMessage);
        }
    }

    private void PruneExpiredTelemetryQuarantineUnderWorkGate(string protectedKey) =>
        PruneTelemetryQuarantineUnderWorkGate("active_flight_expired", protectedKey, "Expired-flight telemetry tombstones could not be pruned durably.");

    /// <summary>
    /// Keeps the newest tombstones for one reason code: the protected key if present, plus up to
    /// ExpiredTelemetryQuarantineMaximumEntries minus one of the newest others; equal timestamps
    /// fall back to ordinal key order. E.g. a maximum of 3 and five entries whose oldest is
    /// protected keeps it and the two newest.
    /// </summary>
    private void PruneTelemetryQuarantineUnderWorkGate(string reasonCode, string protectedKey, string persistenceFailureMessage) {
        var keys = _telemetryQuarantineStore
            .Where(item => string.Equals(item.Value?.ReasonCode, reasonCode, StringComparison.Ordinal))
            .OrderByDescending(item => item.Value.QuarantinedAtUnixMs)
            .ThenBy(item => item.Key, StringComparer.Ordinal)
            .Select(item => item.Key).ToList();
        // The protected key is kept even when the maximum is 1 or less, because only the count of
        // other keys is clamped at zero.
        var retainedKeys = keys.Where(key => string.Equals(key, protectedKey, StringComparison.Ordinal)).Take(1)
            .Concat(keys.Where(key => !string.Equals(key, protectedKey, StringComparison.Ordinal)).Take(Math.Max(0, ExpiredTelemetryQuarantineMaximumEntries - 1)))
            .ToHashSet(StringComparer.Ordinal);
        // Each removal is saved on its own; a failed save throws, and the removals before it stay
        // done.
        foreach (var key in keys.Where(key => !retainedKeys.Contains(key))) {
            _telemetryQuarantineStore.Remove(key);
            if (_telemetryQuarantineStore.LastSaveFailed) throw new System.IO.IOException(persistenceFailureMessage);
        }
    }

    /// <summary>
    /// A null user or airline, or a historic archive, returns null with no request. A blank
    /// requestId gets a new 32-character GUID, so callers that retry must pass their own id. The
    /// rating is cast to int and clamped, so 0 becomes 1 and 7 becomes 5.
    /// </summary>
    public async Task<CareerAuthorityApplicationResult?> ApplyToAirlineAsync(User user, Airline airline, bool networking, string? requestId = null, CancellationToken ct = default) {
        if (user is null || airline is null || airline.IsHistoricArchive) return null;
        return await _backend.PostAsync<CareerAuthorityApplicationResult>("career/apply", new { userId = user.Id, requestId = string.IsNullOrWhiteSpace(requestId) ? Guid.NewGuid().ToString("N") : requestId, airlineId = airline.StableKey, starRating = Math.Clamp((int)airline.StarRating, 1, 5), networking }, ct);
    }
    /// <summary>
    /// The operation id comes from the action and the offer id alone, so every retry of the same
    /// decision sends the same id; a null envelope yields null.
    /// </summary>
    public async Task<CareerAuthorityState?> AcceptOfferAsync(string userId, string offerId, CancellationToken ct = default) => (await _backend.PostAsync<AuthorityEnvelope>("career/offers/accept", new { userId, operationId = StableOfferOperationId("accept", offerId), offerId }, ct))?.Authority;
    public async Task<CareerAuthorityState?> DeclineOfferAsync(string userId, string offerId, CancellationToken ct = default) => (await _backend.PostAsync<AuthorityEnvelope>("career/offers/decline", new { userId, operationId = StableOfferOperationId("decline", offerId), offerId }, ct))?.Authority;
    public async Task<CareerAuthorityState?> SetRecruitingOperationPreferenceAsync(string userId, string preference, CancellationToken ct = default) {
        var normalized = (preference ?? string.Empty).Trim().ToLowerInvariant();
        // The preference is trimmed and lower-cased before the check, so " Cargo " passes; null
        // becomes empty and throws.
        if (normalized is not ("all" or "passenger" or "cargo")) throw new ArgumentOutOfRangeException(nameof(preference));
        return (await _backend.PostAsync<AuthorityEnvelope>("career/recruiting-preference", new { userId, preference = normalized }, ct))?.Authority;
    }
    private static string StableOfferOperationId(string action, string offerId) {
        // The server's StableOperationId preserves only letters/digits and
        // caps the complete id at 80 characters. Match that exact transform so
        // we never retry with an id that silently aliases another offer action.
        var safe = new string((offerId ?? string.Empty).Where(char.IsLetterOrDigit).Take(64).ToArray());
        if (safe.Length < 8) throw new InvalidOperationException("Invalid job-offer id.");
        return $"{action}_{safe}";
    }
    /// <summary>
    /// Delta is clamped to between -100000 and 0, so positive values send zero, then scaled to
    /// minor units rounding away from zero; e.g. -12.345 becomes -1234.5 and then -1235.
    /// </summary>
    public async Task<CareerAuthorityState?> MutateBalanceAsync(string userId, decimal delta, string reason, string operationId, CancellationToken ct = default) => (await _backend.PostAsync<AuthorityEnvelope>("career/balance/mutate", new { userId, operationId, amountMinorUnits = (long)Math.Round(Math.Clamp(delta, -100_000m, 0m) * 100m, MidpointRounding.AwayFromZero), reason }, ct))?.Authority;
    public Task<CareerAuthorityCosmeticPurchaseResult?> PurchaseCosmeticAsync(string userId, string cosmeticId, string requestId, IReadOnlyCollection<string>? legacyOwnedCosmeticIds = null, CancellationToken ct = default) {
        // Unlike the lookups below, an invalid identity throws instead of returning null.
        if (string.IsNullOrWhiteSpace(userId) || !IsSafeCosmeticId(cosmeticId) || !IsSafeEntityId(requestId))
            throw new ArgumentException("A valid cosmetic purchase identity is required.");
        return _backend.PostAsync<CareerAuthorityCosmeticPurchaseResult>("career/cosmetics/purchase", new {
            userId = userId.Trim(),
            requestId = requestId.Trim(),
            cosmeticId = cosmeticId.Trim(),
            ownedCosmeticIds = (legacyOwnedCosmeticIds ?? Array.Empty<string>())
                .Where(IsSafeCosmeticId).Select(id => id.Trim()).Distinct(StringComparer.Ordinal)
                .Take(20).ToArray()
        }, ct);
    }
    /// <summary>
    /// Accepts 3 to 80 ASCII letters, digits, hyphens or underscores; null fails. E.g. "hat_01"
    /// passes and "ab" fails.
    /// </summary>
    internal static bool IsSafeCosmeticId(string? value) => value is { Length: >= 3 and <= 80 } && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
    public async Task<CareerAuthorityState?> ActivateXpBoostAsync(string userId, int days, string operationId, CancellationToken ct = default) => (await _backend.PostAsync<AuthorityEnvelope>("career/xp-boost/activate", new { userId, operationId, days }, ct))?.Authority;
    public Task<CareerAuthorityDevResult?> DevMutateAsync(string userId, string action, string operationId, string? airlineId = null, CancellationToken ct = default) {
        // Any blank required value returns null without a request; a blank airlineId is sent as
        // null.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(action) || string.IsNullOrWhiteSpace(operationId))
            return Task.FromResult<CareerAuthorityDevResult?>(null);
        return _backend.PostAsync<CareerAuthorityDevResult>("career/dev/mutate", new { userId, action = action.Trim(), operationId = operationId.Trim(), airlineId = string.IsNullOrWhiteSpace(airlineId) ? null : airlineId.Trim() }, ct);
    }
    public Task<CareerAuthorityLogbookPage?> GetLogbookPageAsync(string userId, int pageSize = 50, string? cursor = null, CancellationToken ct = default) {
        if (string.IsNullOrWhiteSpace(userId)) return Task.FromResult<CareerAuthorityLogbookPage?>(null);
        // Page size is clamped to between 1 and 100 and a blank cursor is sent as null.
        return _backend.PostAsync<CareerAuthorityLogbookPage>("career/logbook/list", new { userId, pageSize = Math.Clamp(pageSize, 1, 100), cursor = string.IsNullOrWhiteSpace(cursor) ? null : cursor.Trim() }, ct);
    }
    /// <summary>
    /// Returns null only if the first page fails; a later failed page, a changed header, a bad row
    /// or an incomplete end throws, so a partial list is never returned.
    /// </summary>
    public async Task<CareerAuthorityLeaderboard?> GetLeaderboardAsync(string userId, int limit = LeaderboardMaximumPilots, CancellationToken ct = default) {
        if (string.IsNullOrWhiteSpace(userId)) return null;
        var maximumEntries = Math.Clamp(limit, 1, LeaderboardMaximumPilots);
        var entries = new List<CareerAuthorityLeaderboardEntry>();
        var usernames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        CareerAuthorityLeaderboard? aggregate = null;
        CareerAuthorityLeaderboardEntry? currentUser = null;
        string? cursor = null;
        while (true) {
            ct.ThrowIfCancellationRequested();
            // The last request asks only for what is left; e.g. a page size of 50 and a limit of
            // 120 ask for 20 after 100 rows.
            var requestedPageSize = Math.Min(LeaderboardPageSize, maximumEntries - entries.Count);
            var page = await _backend.PostAsync<CareerAuthorityLeaderboard>("career/leaderboard/list", new {
                userId,
                pageSize = requestedPageSize,
                cursor
            }, ct);
            if (page is null) {
                if (aggregate is null) return null;
                // Never return a prefix as if it were complete after a later page fails.
                throw new InvalidOperationException("The leaderboard service returned an incomplete response.");
            }
            // The first page fixes the header values; every later page must match all of them
            // exactly.
            if (aggregate is null) {
                aggregate = new CareerAuthorityLeaderboard {
                    SchemaVersion = page.SchemaVersion,
                    RankingMetric = page.RankingMetric,
                    XpIncluded = page.XpIncluded,
                    GradeIncluded = page.GradeIncluded,
                    CompetitiveEligible = page.CompetitiveEligible,
                    CompetitionLabel = page.CompetitionLabel,
                    TotalPilots = page.TotalPilots
                };
            } else if (page.SchemaVersion != aggregate.SchemaVersion ||
                       !string.Equals(page.RankingMetric, aggregate.RankingMetric, StringComparison.Ordinal) ||
                       page.XpIncluded != aggregate.XpIncluded ||
                       page.GradeIncluded != aggregate.GradeIncluded ||
                       page.CompetitiveEligible != aggregate.CompetitiveEligible ||
                       !string.Equals(page.CompetitionLabel, aggregate.CompetitionLabel, StringComparison.Ordinal) ||
                       page.TotalPilots != aggregate.TotalPilots) {
                throw new InvalidOperationException("The leaderboard changed while it was loading. Please try again.");
            }
            foreach (var entry in page.Entries ?? new List<CareerAuthorityLeaderboardEntry>()) {
                // Usernames must be unique across all pages, compared trimmed and
                // case-insensitively.
                if (entry is null || entry.Place <= 0 || entry.ServerTimedSeconds <= 0 || string.IsNullOrWhiteSpace(entry.Username) || !usernames.Add(entry.Username.Trim()))
                    throw new InvalidOperationException("The leaderboard service returned a duplicate or invalid pilot row.");
                // Rows must keep place non-decreasing and time non-increasing; tied times put more
                // qualified flights first, then usernames in ascending case-insensitive order. The
                // check also spans page boundaries; e.g. "bravo" then "alpha" at equal time and
                // count throws.
                if (entries.Count > 0) {
                    var previous = entries[^1];
                    var placeMovedBackward = entry.Place < previous.Place;
                    var timeIsDescending = entry.ServerTimedSeconds > previous.ServerTimedSeconds;
                    var tiedTimeReversesQualificationCount = entry.ServerTimedSeconds == previous.ServerTimedSeconds &&
                                                            entry.QualifiedFlightCount > previous.QualifiedFlightCount;
                    var tiedClockReversesCallsign = entry.ServerTimedSeconds == previous.ServerTimedSeconds &&
                                                    entry.QualifiedFlightCount == previous.QualifiedFlightCount &&
                                                    string.Compare(entry.Username, previous.Username, StringComparison.OrdinalIgnoreCase) < 0;
                    if (placeMovedBackward || timeIsDescending || tiedTimeReversesQualificationCount || tiedClockReversesCallsign)
                        throw new InvalidOperationException("The leaderboard service returned rows out of order.");
                }
                entries.Add(entry);
            }
            // The first page that supplies a current user is kept, but a returned row flagged
            // IsCurrentUser takes precedence at the end.
            currentUser ??= page.CurrentUser;
            // A last page must leave no cursor and the row count must equal TotalPilots;
            // IsComplete alone does not satisfy the check.
            if (!page.HasMore) {
                if (!page.IsComplete && (!string.IsNullOrWhiteSpace(page.NextCursor) || entries.Count != aggregate.TotalPilots))
                    throw new InvalidOperationException("The leaderboard service did not return every qualified pilot.");
                if (!string.IsNullOrWhiteSpace(page.NextCursor) || entries.Count != aggregate.TotalPilots)
                    throw new InvalidOperationException("The leaderboard service did not return every qualified pilot.");
                aggregate.Entries = entries;
                aggregate.CurrentUser = entries.FirstOrDefault(entry => entry.IsCurrentUser) ?? currentUser;
                aggregate.HasMore = false;
                aggregate.NextCursor = null;
                aggregate.IsComplete = true;
                return aggregate;
            }
            var nextCursor = page.NextCursor?.Trim();
            // A page that promises more must be full, not marked complete, and carry a new
            // non-blank cursor, with the limit not yet reached; a repeated cursor would loop
            // forever, and reaching the limit throws instead of truncating.
            if (page.IsComplete || (page.Entries?.Count ?? 0) != requestedPageSize || string.IsNullOrWhiteSpace(nextCursor) ||
                entries.Count >= maximumEntries || !seenCursors.Add(nextCursor))
                throw new InvalidOperationException("The leaderboard exceeded its safe complete-list boundary.");
            cursor = nextCursor;
        }
    }
    public Task<CareerAuthorityLeaderboardProfile?> GetLeaderboardProfileAsync(string userId, string username, CancellationToken ct = default) {
        // Blank ids return null without a request; the username is trimmed before sending.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(username)) return Task.FromResult<CareerAuthorityLeaderboardProfile?>(null);
        return _backend.PostAsync<CareerAuthorityLeaderboardProfile>("career/leaderboard/profile", new { userId, username = username.Trim() }, ct);
    }
}
