/*
 * Defines the career authority's flight lifecycle: the backend client contract, the exceptions and
 * event data for refused starts, and the CareerAuthorityService methods that start, recover,
 * resume and settle a flight. Flight start posts to the server and checks the returned receipt
 * before it writes the telemetry generation onto the flight. Recovery first drains the local
 * telemetry journal and then asks the server for a preview, which resume uses to rebuild the
 * journal. Methods that touch telemetry keyed by user, attempt and generation take
 * _telemetryWorkGate (async, one at a time) and then _telemetryGate (lock) around the in-memory
 * journals, and release the async gate in finally.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// Backend transport used by the service; responses are deserialized into TResponse, and a null
/// result is treated by callers as an unconfirmed answer.
/// </summary>
public interface IMelsavioBackendClient
{
    bool IsConfigured { get; }

    Task<TResponse?> PostAsync<TResponse>(string relativePath, object body, CancellationToken ct = default);

    /// <summary>
    /// Default interface implementation, so clients that only support JSON posts need not implement
    /// it; calling it on such a client always throws NotSupportedException.
    /// </summary>
    Task<byte[]> PostForBytesAsync(string relativePath, object body, CancellationToken ct = default)
        => throw new NotSupportedException("This backend client does not support binary downloads.");
}

/// <summary>
/// The server refused to guarantee rewards for a flight start, so the flight was not started.
/// </summary>
public sealed class FlightStartRewardBlockedException : InvalidOperationException
{
    /// <summary>
    /// When no message is given, the text comes from Describe using the reason code; ReasonCode is
    /// stored trimmed, and null becomes an empty string.
    /// </summary>
    public FlightStartRewardBlockedException(string reasonCode, string? message = null, Exception? innerException = null)
        : base(message ?? Describe(reasonCode), innerException)
    {
        ReasonCode = reasonCode?.Trim() ?? string.Empty;
    }

    /// <summary>Stable server-owned reason code used by the UI to choose its message.</summary>
    public string ReasonCode { get; }

    /// <summary>
    /// Matches on the trimmed code, so surrounding whitespace still selects a specific message;
    /// null or any unknown code falls through to the generic message.
    /// </summary>
    private static string Describe(string? reasonCode) => reasonCode?.Trim() switch
    {
        "payment_hold" => "Resolve the account payment hold before starting a career flight.",
        "authority_state_unavailable" => "Melsavio is repairing your career record. No flight was started and no reward was put at risk.",
        "contract_gig_reservation_conflict" => "Melsavio is repairing the contract-flight reservation. No flight was started.",
        _ => "Melsavio could not guarantee rewards for this flight, so it was not started.",
    };
}

/// <summary>
/// Carries the identity of a start that was rejected for not being a fresh ground start; every
/// identifier is trimmed and null becomes empty so handlers can compare them directly.
/// </summary>
public sealed class FlightStartGroundRejectedEventArgs : EventArgs
{
    public FlightStartGroundRejectedEventArgs(string? userId, string? flightAttemptId, string? telemetryGeneration, string message)
    {
        UserId = userId?.Trim() ?? string.Empty;
        FlightAttemptId = flightAttemptId?.Trim() ?? string.Empty;
        TelemetryGeneration = telemetryGeneration?.Trim() ?? string.Empty;
        // Whitespace-only or empty messages are replaced with the same default text that
        // FlightStartRequiresDepartureGroundException uses.
        Message = string.IsNullOrWhiteSpace(message)
            ? "This flight must be started again on the ground at its departure airport."
            : message.Trim();
    }

    public string UserId { get; }
    public string FlightAttemptId { get; }
    public string TelemetryGeneration { get; }
    public string Message { get; }
}

/// <summary>Thrown when the server proves the current simulator position is not a fresh ground start.</summary>
public sealed class FlightStartRequiresDepartureGroundException : InvalidOperationException
{
    internal const string DefaultMessage = "This flight must be started again on the ground at its departure airport.";

    /// <summary>
    /// The message falls back to DefaultMessage when blank, and identifiers are normalized in the
    /// same way as in FlightStartGroundRejectedEventArgs.
    /// </summary>
    public FlightStartRequiresDepartureGroundException(
        string? userId,
        string? flightAttemptId,
        string? telemetryGeneration,
        string? message = null,
        Exception? innerException = null)
        : base(string.IsNullOrWhiteSpace(message) ? DefaultMessage : message.Trim(), innerException)
    {
        UserId = userId?.Trim() ?? string.Empty;
        FlightAttemptId = flightAttemptId?.Trim() ?? string.Empty;
        TelemetryGeneration = telemetryGeneration?.Trim() ?? string.Empty;
    }

    public string UserId { get; }
    public string FlightAttemptId { get; }
    public string TelemetryGeneration { get; }
}

/// <summary>Thrown while the flight is not yet ready to be settled.</summary>
public sealed class FlightCompletionNotReadyException : IOException
{
    /// <summary>
    /// Derives from IOException, so callers that already treat IOException as retryable handle a
    /// not-yet-ready settlement the same way.
    /// </summary>
    public FlightCompletionNotReadyException(Exception? inner = null)
        : base("This flight is still unfinished. Continue flying or retry the same leg.", inner)
    {
    }
}

public sealed partial class CareerAuthorityService : ICareerAuthorityService
{
    /// <summary>
    /// Returns an empty path unless the server confirmed the start and the flight carries a user,
    /// an attempt id and a valid telemetry generation, so an unconfirmed flight never shows stale
    /// journal data.
    /// </summary>
    public IReadOnlyList<FlightPathPoint> GetSavedFlightPath(Flight flight)
    {
        if (!flight.AuthorityStartConfirmed
            || string.IsNullOrWhiteSpace(flight.UserId)
            || string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId)
            || !IsTelemetryGeneration(flight.AuthorityTelemetryGeneration))
        {
            return Array.Empty<FlightPathPoint>();
        }

        var key = TelemetryKey(flight.UserId, flight.AuthorityFlightAttemptId, flight.AuthorityTelemetryGeneration);
        lock (_telemetryGate)
        {
            // The journal found by key must also agree field by field with the flight; any
            // mismatch yields an empty path rather than another attempt's samples.
            if (!_telemetryJournals.TryGetValue(key, out var journal)
                || journal.Key != key
                || !string.Equals(journal.UserId, flight.UserId, StringComparison.Ordinal)
                || !string.Equals(journal.FlightId, flight.AuthorityFlightAttemptId, StringComparison.Ordinal)
                || journal.TelemetryGeneration != flight.AuthorityTelemetryGeneration)
            {
                return Array.Empty<FlightPathPoint>();
            }

            // Joins every place a sample can sit: archived repair samples, the three pending
            // batches, the last server-accepted sample and the unsent samples, in that order, all
            // read under the lock.
            return FlightPathHistory.FromTelemetry(
                journal.RepairArchiveSamples
                    .Concat(journal.PendingOutboundBatch?.Samples ?? new List<FlightTelemetrySample>())
                    .Concat(journal.PendingSettlementBatch?.Samples ?? new List<FlightTelemetrySample>())
                    .Concat(journal.PendingRepairBatch?.Samples ?? new List<FlightTelemetrySample>())
                    .Concat(journal.LastAcceptedSample is null ? Array.Empty<FlightTelemetrySample>() : new[] { journal.LastAcceptedSample })
                    .Concat(journal.Samples));
        }
    }

    /// <summary>
    /// Waits for the telemetry work gate before anything else, so no other upload, resume or
    /// settlement for the service runs while the preview is built.
    /// </summary>
    public async Task<FlightRecoveryPreview> ReadFlightRecoveryAsync(Flight flight, CancellationToken ct = default)
    {
        var key = TelemetryKey(flight.UserId, flight.AuthorityFlightAttemptId, flight.AuthorityTelemetryGeneration);
        await _telemetryWorkGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A previous partial upload/settlement attempt may already have accepted recorded
            // evidence. Drain the ordinary outbound journal first, so the read only proposes
            // a resume point that the server can actually settle.
            for (var batch = 0; batch < 32; batch++)
            {
                ct.ThrowIfCancellationRequested();
                lock (_telemetryGate)
                {
                    if (!_telemetryJournals.TryGetValue(key, out var pending))
                        break;
                    if (pending.PendingSettlementBatch != null || pending.PendingRepairBatch != null)
                        throw new IOException("Your previous result is still being synced. Your flight is saved.");
                    if (pending.PendingOutboundBatch is null && pending.Samples.Count == 0)
                        break;
                }
                // Upload runs outside the lock; the flag tells the upload to raise the
                // ground-rejection notification if the server refuses a fresh start.
                await UploadTelemetrySnapshotAsync(key, notifyFreshStartGroundRejection: true).ConfigureAwait(false);
            }

            // After the loop, anything still outbound means 32 passes were not enough, and the
            // read fails instead of proposing a resume point that omits local evidence.
            lock (_telemetryGate)
            {
                if (_telemetryJournals.TryGetValue(key, out var remaining)
                    && (remaining.PendingOutboundBatch != null || remaining.Samples.Count > 0))
                    throw new IOException("Your saved flight is still uploading. Try again shortly.");
            }

            // Capture the monotonic local elapsed time adjacent to this authoritative read.
            // The server still owns the budget calculation; its response timestamp and this
            // local process delta provide a bounded roughness signal for aircraft resume.
            var runtimeBeforePreview = Environment.TickCount64;
            var preview = await _backend.PostAsync<FlightRecoveryPreview>(
                "career/flights/recovery-preview",
                new
                {
                    userId = flight.UserId,
                    flightAttemptId = flight.AuthorityFlightAttemptId,
                    telemetryGeneration = flight.AuthorityTelemetryGeneration,
                    requestId = Guid.NewGuid().ToString("N"),
                },
                ct).ConfigureAwait(false);
            // Basic shape check: the preview must belong to this flight and Progress must be a
            // finite fraction; for example 0.8 passes while 1.2 or NaN throws.
            if (preview is null || !preview.Matches(flight) || !double.IsFinite(preview.Progress) || preview.Progress is < 0 or > 1)
                throw new IOException("Melsavio could not verify your saved flight. No progress was changed.");
            // Further checks: a server clock and resume budget are required; recorded data needs a
            // last sample whose time is positive and not after server now; accepting the recorded
            // flight needs progress of at least 0.75, a grade from 0 to 100, XP from 0 to 25000,
            // money from 0 to 6,000,000 cents and a quote id of the required length. Progress 0.7
            // with CanAcceptRecorded set therefore throws.
            if (preview.ServerNowMs <= 0 || !preview.HasResumeBudget
                || (preview.HasRecordedData && (preview.LastSample is null || preview.LastRecordedAtMs is null or <= 0 || preview.LastRecordedAtMs > preview.ServerNowMs))
                || (preview.CanAcceptRecorded && (preview.Progress < 0.75
                    || preview.GradePercent is not double score || score < 0 || score > 100
                    || preview.AwardedXp is not int awardedXp || awardedXp is < 0 or > 25000
                    || preview.AwardedMoneyCents is not long awardedMoney || awardedMoney is < 0 or > 6_000_000
                    || preview.QuoteId is not { Length: ExpiredTelemetryQuarantineMaximumEntries })))
            {
                throw new IOException("Melsavio could not verify your saved flight. No progress was changed.");
            }
            // Stores the tick count taken just before the request, not after it, so the recorded
            // local time precedes the server's response time.
            preview.ReadRuntimeMilliseconds = runtimeBeforePreview;
            return preview;
        }
        finally
        {
            _telemetryWorkGate.Release();
        }
    }

    /// <summary>
    /// Both preview checks run once before waiting on the gate, to fail fast, and again inside the
    /// lock in case the simulator position changed while waiting.
    /// </summary>
    public async Task PrepareFlightResumeAsync(Flight flight, FlightRecoveryPreview preview, FlightData livePosition, CancellationToken ct = default)
    {
        if (!preview.Matches(flight)) throw new InvalidOperationException("The saved flight changed.");
        if (!preview.MatchesSimulator(livePosition)) throw new InvalidOperationException("Restore your saved MSFS flight to resume.");
        var key = TelemetryKey(flight.UserId, flight.AuthorityFlightAttemptId, flight.AuthorityTelemetryGeneration);
        await _telemetryWorkGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
        lock (_telemetryGate)
        {
            if (!preview.MatchesSimulator(livePosition)) throw new InvalidOperationException("Restore your saved MSFS flight to resume.");
            // Quarantined evidence for this key blocks resume until it has synced.
            if (_telemetryQuarantineStore.ContainsKey(key)) throw new IOException("Your flight evidence needs to finish syncing before resuming.");
            // Works on a clone of the existing journal, so a throw below leaves the live journal
            // untouched; without a journal a fresh one is built from the preview's identity.
            var journal = !_telemetryJournals.TryGetValue(key, out var original)
                ? new FlightTelemetryJournal { Key = key, UserId = flight.UserId, FlightId = preview.FlightId, TelemetryGeneration = preview.TelemetryGeneration }
                : CloneTelemetryJournal(original);
            if (journal.PendingOutboundBatch != null || journal.PendingSettlementBatch != null || journal.PendingRepairBatch != null || journal.Samples.Count > 0)
                throw new IOException("Your flight is still syncing. Refresh before resuming.");
            // Refuses to move the upload cursor backwards: if local state has already uploaded
            // past the server's last sequence, resuming would discard evidence.
            if (journal.UploadedThroughSequence > preview.LastSequence)
                throw new IOException("Your saved flight is newer than the server copy. No evidence was discarded.");
            // Aligns the counters with the server: with LastSequence 40 and LastBatchSequence 6,
            // the next sample is 41 and the next batch is 7.
            journal.UploadedThroughSequence = preview.LastSequence;
            journal.NextSampleSequence = preview.LastSequence + 1;
            journal.NextBatchSequence = preview.LastBatchSequence + 1;
            journal.LastAcceptedSample = preview.LastSample is null ? null : CloneTelemetrySample(preview.LastSample);
            journal.LastCapturedAtUnixMs = preview.LastSample?.CapturedAtUnixMs ?? 0L;
            // The takeoff flags are only ever raised here, never cleared, so takeoff evidence
            // confirmed earlier survives a preview that reports no takeoff.
            journal.TakeoffEvidenceConfirmed |= preview.TakeoffRecorded;
            journal.TakeoffEventCaptured |= preview.TakeoffRecorded;
            journal.EverEnroute |= preview.TakeoffRecorded;
            journal.CurrentPhase = preview.TakeoffRecorded ? "enroute" : "ground";
            // Landing detection restarts from an unknown ground state; until a new on-ground
            // reading arrives, LastRawOnGround stays null.
            journal.LastRawOnGround = null;
            journal.LandingConfirmationPending = false;
            // The new timeline anchor is the estimated client time of the server's clock, but
            // never earlier than one millisecond after the last captured sample, so new capture
            // times keep increasing.
            journal.CaptureTimelineAnchorUnixMs = Math.Max(
                journal.LastCapturedAtUnixMs + 1,
                preview.EstimatedServerNowMs - preview.ClientClockOffsetMs);
            journal.CaptureTimelineAnchorRuntimeMilliseconds = Environment.TickCount64;
            journal.LastSampleRuntimeMilliseconds = 0;
            // Marks a boundary when the server already holds data; while it is pending,
            // JournalHasRecordedArrivalLanding reports no landing.
            journal.ResumeBoundaryPending = preview.HasRecordedData;
            // Persists first and checks LastSaveFailed before publishing to the in-memory map, so
            // memory and storage cannot disagree on the resume point after a failed save.
            _telemetryStore[key] = journal;
            if (_telemetryStore.LastSaveFailed)
                throw new IOException("Your resume point could not be saved.");
            _telemetryJournals[key] = journal;
        }
        }
        finally
        {
            _telemetryWorkGate.Release();
        }
    }

    // Internal server-confirmed settlement branch: stable request identity and manual
    // ground confirmation are recovery-only and intentionally not in the public interface.
    private async Task<CareerAuthoritySettlementResult> SettleRecordedFlightAsync(
        Flight flight,
        string requestId,
        CancellationToken ct)
    {
        // Holds the work gate for the whole request so telemetry cannot be uploaded or resumed
        // between the settlement post and the clearing of local evidence.
        await _telemetryWorkGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            CareerAuthoritySettlementResult? result;
            try
            {
                // Sends the request id given by the caller, and the flight's recorded quote,
                // together with fixed recovery flags.
                result = await _backend.PostAsync<CareerAuthoritySettlementResult>(
                    "career/flights/settle",
                    new
                    {
                        userId = flight.UserId,
                        flightAttemptId = flight.AuthorityFlightAttemptId,
                        requestId,
                        contract = TelemetryContract,
                        telemetryGeneration = flight.AuthorityTelemetryGeneration,
                        quoteId = flight.RecordedFlightQuote,
                        repairConfirmed = 0,
                        grade = "Clean",
                        groundConfirmed = 1,
                        recordedFlightAccepted = 1,
                    },
                    ct).ConfigureAwait(false);
            }
            catch (MelsavioBackendException ex) when (
                ex.StatusCode == HttpStatusCode.Conflict
                && (ex.HasCode("flight_recovery_quote_changed") || ex.HasCode("flight_recovery_changed")))
            {
                throw new FlightCompletionNotReadyException(ex);
            }
            if (result is null)
            {
                throw new IOException("Your recorded-flight reward has not been confirmed yet.");
            }
            // The receipt must match this attempt and request id before local telemetry is
            // cleared; clearing only follows a validated result.
            ValidateTerminalSettlementReceipt(result, flight.AuthorityFlightAttemptId, requestId);
            ClearVerifiedSettlementTelemetry(TelemetryKey(
                flight.UserId,
                flight.AuthorityFlightAttemptId,
                flight.AuthorityTelemetryGeneration));
            return result;
        }
        finally
        {
            _telemetryWorkGate.Release();
        }
    }

    /// <summary>
    /// Cheap flag checks come first and return false for finished, unconfirmed, recovery-only,
    /// upgrade-pending or expired flights, before any journal is read.
    /// </summary>
    public bool HasRecordedArrivalLanding(Flight flight)
    {
        if (!flight.IsActive
            || flight.IsAwarded
            || !flight.AuthorityStartConfirmed
            || flight.AuthorityRecoveryOnly
            || flight.AuthorityUpgradeRequired
            || flight.AuthorityActiveReceiptExpired
            || string.IsNullOrWhiteSpace(flight.UserId)
            || string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId)
            || !IsTelemetryGeneration(flight.AuthorityTelemetryGeneration))
        {
            return false;
        }
        var key = TelemetryKey(flight.UserId, flight.AuthorityFlightAttemptId, flight.AuthorityTelemetryGeneration);
        // Evidence in quarantine does not count as a recorded landing until it has synced.
        if (_telemetryQuarantineStore.ContainsKey(key)) return false;
        lock (_telemetryGate)
        {
            return _telemetryJournals.TryGetValue(key, out var journal)
                && JournalHasTakeoffResumeEvidence(journal, key, flight.UserId, flight.AuthorityFlightAttemptId, flight.AuthorityTelemetryGeneration)
                && JournalHasRecordedArrivalLanding(journal, flight);
        }
    }

    /// <summary>
    /// Decides from the journal alone whether the aircraft is settled on the ground at the arrival
    /// airport after a confirmed takeoff and a captured, confirmed landing.
    /// </summary>
    internal static bool JournalHasRecordedArrivalLanding(FlightTelemetryJournal journal, Flight flight)
    {
        // Any open doubt stops the check: a pending landing confirmation, a last raw reading of
        // airborne, an unresolved resume boundary or any implausible-position streak.
        if (!journal.TakeoffEvidenceConfirmed || !journal.LandingEventCaptured || journal.LandingConfirmationPending
            || journal.LastRawOnGround is false || journal.ResumeBoundaryPending || journal.ImplausiblePositionStreak > 0)
        {
            return false;
        }

        // Coordinates saved on the flight take priority; the airport table is only consulted when
        // none are saved, and an unknown airport means no landing can be proven.
        if (!flight.TryGetSavedAirportCoordinates(
                flight.ArrivalAirport,
                out var latitude,
                out var longitude))
        {
            var airport = Airport.GetByIcao(flight.ArrivalAirport);
            if (airport is null) return false;
            latitude = airport.Latitude;
            longitude = airport.Longitude;
        }

        // Gathers samples from every source and walks them newest first by Sequence; DistinctBy
        // keeps the first copy of a duplicate sequence, which after the stable sort is the copy
        // from the earliest source listed.
        var ordered = journal.Samples
            .Concat(journal.RepairArchiveSamples)
            .Concat(journal.PendingOutboundBatch?.Samples ?? new List<FlightTelemetrySample>())
            .Concat(journal.PendingSettlementBatch?.Samples ?? new List<FlightTelemetrySample>())
            .Concat(journal.PendingRepairBatch?.Samples ?? new List<FlightTelemetrySample>())
            .Concat(journal.LastAcceptedSample is null ? Array.Empty<FlightTelemetrySample>() : new[] { journal.LastAcceptedSample })
            .OrderByDescending(sample => sample.Sequence)
            .DistinctBy(sample => sample.Sequence);
        // Starts above every real timestamp so the first (newest) sample always passes the
        // ordering check.
        var newerTimestamp = long.MaxValue;
        var contiguousGround = 0;
        foreach (var sample in ordered)
        {
            // Every sample reached must be valid: positive sequence and time, strictly older than
            // the previous one, on the ground, not slewed or resumed, with in-range coordinates
            // that are not a placeholder and within 8 of the arrival airport by
            // TelemetryDistanceNm. One bad sample before success means false.
            if (sample.Sequence <= 0 || sample.CapturedAtUnixMs <= 0
                || sample.CapturedAtUnixMs >= newerTimestamp
                || !sample.OnGround
                || sample.Slew || sample.RecordingResumed
                || !double.IsFinite(sample.Latitude) || sample.Latitude is < -90 or > 90
                || !double.IsFinite(sample.Longitude) || sample.Longitude is < -180 or > 180
                || IsSimulatorPlaceholderPosition(sample.Latitude, sample.Longitude)
                || TelemetryDistanceNm(sample.Latitude, sample.Longitude, latitude, longitude) > 8)
            {
                return false;
            }
            newerTimestamp = sample.CapturedAtUnixMs;
            // Paused samples must pass the checks but do not count. For example, samples 12
            // (paused), 11 and 10 on the ground near the airport return true at 10, while a
            // failing sample 11 returns false right away.
            if (!sample.Paused && ++contiguousGround >= 2)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Private response shapes that PostAsync deserializes the server's replies into.
    /// </summary>
    private sealed class RecruitingOffersResponse
    {
        public List<CareerAuthorityOffer> Offers { get; set; } = new();
    }
    private sealed class AuthorityEnvelope
    {
        public CareerAuthorityState? Authority { get; set; }
        public string[] ArchiveEntitlements { get; set; } = Array.Empty<string>();
        public CareerAuthorityNotice[] PendingNotices { get; set; } = Array.Empty<CareerAuthorityNotice>();
    }
    private sealed class NoticeAckResponse
    {
        public bool Acknowledged { get; set; }
    }
    private sealed class FlightStartResponse
    {
        public bool Started { get; set; }
        public FlightStartReceipt? Flight { get; set; }
    }
    /// <summary>
    /// Start receipt; the service copies it onto the flight through ApplyDispatchSnapshot once the
    /// receipt has been checked.
    /// </summary>
    private sealed class FlightStartReceipt : CareerAuthorityFlightSnapshot
    {
        public string FlightId { get; set; } = string.Empty;
        public string TelemetryContract { get; set; } = string.Empty;
        public string TelemetryGeneration { get; set; } = string.Empty;
        public bool UpgradeRequired { get; set; }
        public bool RepairRequired { get; set; }
        public DateTime? StartedAtUtc { get; set; }
        public string RewardBlockedReason { get; set; } = string.Empty;
    }
    private sealed class FlightRestartResponse
    {
        public bool Replayed { get; set; }
        public bool Restarted { get; set; }
        public long RestartedAtMs { get; set; }
        public string FlightId { get; set; } = string.Empty;
        public string RequestId { get; set; } = string.Empty;
        public string TelemetryGeneration { get; set; } = string.Empty;
    }
    private sealed class FlightAbandonResponse
    {
        public bool Abandoned { get; set; }
        public string FlightId { get; set; } = string.Empty;
        public string RequestId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Public entry point; it passes straight through to the authoritative start.
    /// </summary>
    public Task<bool> RegisterFlightStartAsync(Flight flight, CancellationToken ct = default)
        => StartAuthoritativeFlightAsync(flight, ct);

    private async Task<bool> StartAuthoritativeFlightAsync(Flight flight, CancellationToken ct)
    {
        // Missing identifiers return false without calling the server, so the caller treats the
        // flight as not started.
        if (flight is null
            || string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId)
            || string.IsNullOrWhiteSpace(flight.UserId)
            || string.IsNullOrWhiteSpace(flight.AuthorityRosterContextKey)
            || string.IsNullOrWhiteSpace(flight.AuthorityRosterId)
            || string.IsNullOrWhiteSpace(flight.Id))
            return false;
        FlightStartResponse? response;
        try
        {
            response = await _backend.PostAsync<FlightStartResponse>(
                "career/flights/start",
                new
                {
                    userId = flight.UserId,
                    flightAttemptId = flight.AuthorityFlightAttemptId,
                    contract = TelemetryContract,
                    rosterContextKey = flight.AuthorityRosterContextKey,
                    rosterId = flight.AuthorityRosterId,
                    dispatchFlightNumber = flight.Id,
                },
                ct).ConfigureAwait(false);
        }
        catch (MelsavioBackendException ex) when (FlightStartRewardBlockReason(ex) is { } blockReason)
        {
            throw new FlightStartRewardBlockedException(blockReason, innerException: ex);
        }
        // A reply that did not start, or that has no receipt, is a plain false and not an
        // exception.
        if (response?.Started != true || response.Flight is null) return false;
        var authorityVersion = response.Flight.TelemetryContract ?? string.Empty;
        // The receipt must echo this attempt and a valid generation. Its contract must be either
        // the current one with no upgrade flag or the legacy one with the upgrade flag: current
        // plus upgrade, legacy without upgrade, or an unknown contract all throw.
        var acceptsV2 = string.Equals(authorityVersion, TelemetryContract, StringComparison.Ordinal);
        if (!string.Equals(response.Flight.FlightId, flight.AuthorityFlightAttemptId, StringComparison.Ordinal)
            || (!acceptsV2 && !string.Equals(authorityVersion, LegacyTelemetryContract, StringComparison.Ordinal))
            || (acceptsV2 && response.Flight.UpgradeRequired)
            || (!acceptsV2 && !response.Flight.UpgradeRequired)
            || !IsTelemetryGeneration(response.Flight.TelemetryGeneration))
            throw new InvalidOperationException("Melsavio returned the wrong flight-start receipt.");

        // Never propagate an over-long reward-blocker value from the server to the UI.
        if ((response.Flight.RewardBlockedReason?.Length ?? 0) > 80)
        {
            throw new InvalidOperationException("Melsavio returned an invalid flight-start reward blocker.");
        }
        // A started flight that needs repair or carries a blocker is released on the server first
        // and then reported as blocked, so no started attempt is left behind.
        if (response.Flight.RepairRequired || !string.IsNullOrWhiteSpace(response.Flight.RewardBlockedReason))
        {
            await ReleaseBlockedFlightStartAsync(
                    flight.UserId,
                    response.Flight.FlightId,
                    response.Flight.TelemetryGeneration,
                    response.Flight.RewardBlockedReason,
                    ct)
                .ConfigureAwait(false);
            // The code is passed as given; the exception's constructor trims it and chooses the
            // message.
            throw new FlightStartRewardBlockedException(
                response.Flight.RewardBlockedReason);
        }

        // The flight is changed only after every check has passed; the stored generation is
        // trimmed, and the upgrade flag records whether the legacy contract is in use.
        response.Flight.ApplyDispatchSnapshot(flight);
        flight.AuthorityTelemetryGeneration = response.Flight.TelemetryGeneration.Trim();
        flight.AuthorityUpgradeRequired = response.Flight.UpgradeRequired;
        return true;
    }
}
