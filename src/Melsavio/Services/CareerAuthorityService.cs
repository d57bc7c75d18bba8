/*
 * Turns simulator frames into a per-flight telemetry journal that the class keeps in memory and
 * restores from a persisted store when it is built. Each journal is keyed by trimmed user, flight
 * attempt and telemetry generation, and a key present in the quarantine store is never read or
 * extended. RecordFlightTelemetry is the per-frame entry point: it filters out implausible
 * positions, advances takeoff and landing evidence, picks at most one event per sample and appends
 * samples with monotonic timestamps. It then queues persistence or upload work. All reads and
 * writes of the in-memory journals happen under _telemetryGate; the static helpers carry the
 * cadence, jump and timestamp rules and take the journal explicitly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Melsavio.Models;

namespace Melsavio.Services;

public sealed partial class CareerAuthorityService : ICareerAuthorityService
{
    public const int LeaderboardPageSize = 50;
    public const int LeaderboardMaximumPilots = 5000;
    internal const string TelemetryContract = "authoritative-telemetry-v2";
    internal const string LegacyTelemetryContract = "authoritative-telemetry-v1";
    internal const string VerifiedSettlementStatus = "server-verified-telemetry";
    internal const string CompensatedSettlementStatus = "server-compensated-full-reward";
    internal const string VerifiedSettlementState = "settled_verified";
    internal const string CompensatedSettlementState = "settled_compensated";
    internal const string SupportCompensationPolicy = "support-confirmed-technical-pending-full-reward-v1";
    internal const string PendingRepairSettlementState = "pending_repair";
    internal const string SettlementPendingCode = "flight_settlement_pending";
    internal const string FlightStartRequiresDepartureGroundCode = "flight_start_requires_departure_ground";
    internal const string UnverifiedSettlementStatus = "server-unverified-zero-award";
    internal const string LegacyUnverifiedSettlementStatus = "legacy-unverified-zero-award";
    internal const string TelemetryUpgradeRequiredMarker = "UpgradeRequired";
    internal const string TelemetryUpgradeRequiredReason = "authoritative_telemetry_required";
    /// <summary>
    /// A normal upload batch holds up to 360 samples and a final one up to 1800. When a journal
    /// grows past 1800 samples, RecordFlightTelemetry compacts it toward the 1200-sample target
    /// below.
    /// </summary>
    internal const int TelemetryNormalBatchMaximumSamples = 360;
    internal const int TelemetryFinalBatchMaximumSamples = 1800;
    internal const int TelemetryOfflineCompactionTargetSamples = 1200;
    internal const int TelemetryRepairArchiveMaximumSamples = 900;
    internal const int ExpiredTelemetryQuarantineMaximumEntries = 64;
    internal const int TelemetryMaximumSerializedBatchBytes = 720_000;
    internal const int TelemetrySettlementRequestMaximumBytes = 1_800_000;
    private const int TelemetrySettlementEnvelopeReserveBytes = 32_000;
    /// <summary>
    /// Ordinary samples are spaced at least 1000 ms apart. Event samples may be as close as 200 ms.
    /// A heartbeat falls due after 300000 ms (five minutes) without upload progress, and
    /// persistence is scheduled every 10000 ms of captured time.
    /// </summary>
    internal const long TelemetrySampleMilliseconds = 1_000;
    internal const long TelemetryEventMinimumMilliseconds = 200;
    internal const long TelemetryHeartbeatMilliseconds = 300_000;
    internal const long TelemetryPersistenceMilliseconds = 10_000;
    /// <summary>
    /// Takeoff counts as confirmed only after three consecutive meaningful airborne frames that
    /// span at least 750 ms of runtime. A frame is meaningful only at 25 ft AGL or higher with 40
    /// kts or more of ground speed or indicated airspeed.
    /// </summary>
    internal const int TelemetryTakeoffConfirmationFrames = 3;
    internal const long TelemetryTakeoffConfirmationMilliseconds = 750;
    internal const double TelemetryTakeoffMinimumAglFt = 25d;
    internal const double TelemetryTakeoffMinimumSpeedKts = 40d;
    /// <summary>
    /// The allowed implied speed is 1500 kts times the clamped simulation rate, plus 500 kts of
    /// headroom. At rate 4 that gives 1500 × 4 + 500 = 6500 kts, and a move of 0.5 nm or less is
    /// never treated as a jump.
    /// </summary>
    internal const double TelemetryMaximumImpliedSpeedKts = 1500d;
    internal const double TelemetrySimulationRateTransitionHeadroomKts = 500d;
    internal const double TelemetryPositionJumpMinimumNm = 0.5;
    internal const string TelemetryPositionJumpRejection =
        "Telemetry contains an implausible position jump.";
    /// <summary>
    /// A frame is dropped as a placeholder when its latitude is within 0.02° of zero and its
    /// longitude is within 0.02° of 0 or of 90.
    /// </summary>
    internal const double TelemetryPlaceholderPositionToleranceDegrees = 0.02;
    /// <summary>
    /// Three consecutive mutually consistent implausible positions replace the old anchor position.
    /// </summary>
    internal const int TelemetryPositionReanchorStreak = 3;
    internal static bool IsUngradedVerificationStatus(string status)
    {
        // The status is trimmed and matched ordinally against either zero-award status, so a null
        // status yields false.
        return string.Equals(status?.Trim(), UnverifiedSettlementStatus, StringComparison.Ordinal)
            || string.Equals(status?.Trim(), LegacyUnverifiedSettlementStatus, StringComparison.Ordinal);
    }

    internal static bool IsTelemetryGeneration(string value)
    {
        // Accepts only exactly 32 lowercase hexadecimal characters. Uppercase letters, surrounding
        // whitespace or null all fail, so callers trim before calling if needed.
        return value is { Length: 32 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    private readonly IMelsavioBackendClient _backend;
    private readonly IAirlineService _airlines;
    private readonly IPersistedDictionary<FlightTelemetryJournal> _telemetryStore;
    private readonly IPersistedDictionary<FlightTelemetryQuarantine> _telemetryQuarantineStore;
    /// <summary>
    /// Runtime clock in milliseconds, which defaults to Environment.TickCount64. It drives sample
    /// cadence, takeoff timing, recovery rate limiting and the monotonic capture timeline,
    /// independently of wall-clock time.
    /// </summary>
    private readonly Func<long> _telemetryRuntimeMilliseconds;
    /// <summary>
    /// Journals in memory, keyed as TelemetryKey builds them. Access to this dictionary is kept
    /// inside lock (_telemetryGate).
    /// </summary>
    private readonly Dictionary<string, FlightTelemetryJournal> _telemetryJournals = new(StringComparer.Ordinal);
    private readonly object _telemetryGate = new();
    private readonly SemaphoreSlim _telemetryWorkGate = new(1, 1);
    private readonly HashSet<string> _telemetryWorkQueued = new(StringComparer.Ordinal);
    private readonly HashSet<string> _telemetryDirty = new(StringComparer.Ordinal);
    private readonly HashSet<string> _telemetryUploadRequested = new(StringComparer.Ordinal);

    public event EventHandler<FlightStartGroundRejectedEventArgs>? FreshFlightStartRejected;

    /// <summary>
    /// Production constructor that backs journals and quarantine with persisted dictionaries under
    /// the two fixed store names.
    /// </summary>
    public CareerAuthorityService(IMelsavioBackendClient backend, IAirlineService airlines)
        : this(
            backend,
            airlines,
            new PersistedDictionary<FlightTelemetryJournal>("flight-telemetry-journals"),
            new PersistedDictionary<FlightTelemetryQuarantine>("flight-telemetry-quarantine"))
    {
    }

    /// <summary>
    /// The stores and the clock can be injected here. A null store throws, while a null clock falls
    /// back to TickCount64.
    /// </summary>
    internal CareerAuthorityService(
        IMelsavioBackendClient backend,
        IAirlineService airlines,
        IPersistedDictionary<FlightTelemetryJournal> telemetryStore,
        IPersistedDictionary<FlightTelemetryQuarantine> telemetryQuarantineStore,
        Func<long>? telemetryRuntimeMilliseconds = null)
    {
        _backend = backend;
        _airlines = airlines;
        _telemetryRuntimeMilliseconds = telemetryRuntimeMilliseconds
            ?? (static () => Environment.TickCount64);
        _telemetryStore = telemetryStore ?? throw new ArgumentNullException(nameof(telemetryStore));
        _telemetryQuarantineStore = telemetryQuarantineStore ?? throw new ArgumentNullException(nameof(telemetryQuarantineStore));
        // A stored journal is restored only if its key, user, flight and generation are all
        // present and valid. The record key and the journal's own key must also equal the key
        // rebuilt from its trimmed fields; any other entry stays in the store but is never loaded
        // into memory.
        foreach (var record in _telemetryStore)
        {
            var journal = record.Value;
            if (journal is not null
                && !string.IsNullOrWhiteSpace(journal.Key)
                && !string.IsNullOrWhiteSpace(journal.UserId)
                && !string.IsNullOrWhiteSpace(journal.FlightId)
                && IsTelemetryGeneration(journal.TelemetryGeneration))
            {
                // The entry kept in memory is the result of CloneTelemetryJournal after
                // normalization, not the object returned by the store enumeration.
                var clone = CloneTelemetryJournal(journal);
                var expectedKey = TelemetryKey(clone.UserId, clone.FlightId, clone.TelemetryGeneration);
                if (string.Equals(record.Key, expectedKey, StringComparison.Ordinal)
                    && string.Equals(clone.Key, expectedKey, StringComparison.Ordinal))
                {
                    NormalizeRestoredTelemetryJournal(clone);
                    _telemetryJournals[record.Key] = clone;
                }
            }
        }
    }

    public bool IsConfigured => _backend.IsConfigured;

    public bool HasTakeoffResumeEvidence(Flight? flight)
    {
        if (flight is null
            || string.IsNullOrWhiteSpace(flight.UserId)
            || string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId)
            || !IsTelemetryGeneration(flight.AuthorityTelemetryGeneration))
        {
            return false;
        }

        // The identity parts are trimmed so that they match the trimmed fields
        // RecordFlightTelemetry writes when it creates a journal.
        var userId = flight.UserId.Trim();
        var attemptId = flight.AuthorityFlightAttemptId.Trim();
        var generation = flight.AuthorityTelemetryGeneration.Trim();
        var key = TelemetryKey(userId, attemptId, generation);
        // A quarantined flight never reports resume evidence, even when a confirmed journal is
        // still held in memory.
        if (_telemetryQuarantineStore.ContainsKey(key))
        {
            return false;
        }
        lock (_telemetryGate)
        {
            // Returns true only when the journal filed under the key names exactly this user,
            // attempt and generation and has already confirmed takeoff.
            return _telemetryJournals.TryGetValue(key, out var journal)
                && JournalHasTakeoffResumeEvidence(journal, key, userId, attemptId, generation);
        }
    }

    internal static bool JournalHasTakeoffResumeEvidence(
        FlightTelemetryJournal? journal,
        string expectedKey,
        string expectedUserId,
        string expectedAttemptId,
        string expectedTelemetryGeneration)
    {
        return journal is not null
            && string.Equals(journal.Key, expectedKey, StringComparison.Ordinal)
            && string.Equals(journal.UserId, expectedUserId, StringComparison.Ordinal)
            && string.Equals(journal.FlightId, expectedAttemptId, StringComparison.Ordinal)
            && string.Equals(journal.TelemetryGeneration, expectedTelemetryGeneration, StringComparison.Ordinal)
            && journal.TakeoffEvidenceConfirmed;
    }

    public void RecordFlightTelemetry(Flight? flight, FlightData? data)
    {
        // The frame is ignored, and no journal is created, unless the backend is configured and
        // the flight is active, start-confirmed, unawarded and current. The frame data must also
        // be finite and not a placeholder position.
        if (!_backend.IsConfigured
            || flight is null
            || data is null
            || !flight.AuthorityStartConfirmed
            || string.IsNullOrWhiteSpace(flight.UserId)
            || string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId)
            || !IsTelemetryGeneration(flight.AuthorityTelemetryGeneration)
            || flight.AuthorityUpgradeRequired
            || flight.AuthorityActiveReceiptExpired
            || !flight.IsActive
            || flight.IsAwarded
            || !IsFiniteTelemetry(data)
            || IsSimulatorPlaceholderPosition(data.Latitude, data.Longitude))
        {
            return;
        }

        var key = TelemetryKey(flight.UserId, flight.AuthorityFlightAttemptId, flight.AuthorityTelemetryGeneration);
        // A quarantined key receives no further samples.
        if (_telemetryQuarantineStore.ContainsKey(key))
        {
            return;
        }
        // The wall-clock fallback and the runtime tick are each read once, so every decision for
        // this frame uses the same pair of values.
        var fallbackTimestamp = TelemetryTimestampUnixMs(data.Timestamp);
        var runtimeMilliseconds = _telemetryRuntimeMilliseconds();
        lock (_telemetryGate)
        {
            // A journal is created on the first accepted frame for a key, starting in the ground
            // or takeoff phase depending on that frame.
            if (!_telemetryJournals.TryGetValue(key, out var journal))
            {
                journal = new FlightTelemetryJournal
                {
                    Key = key,
                    UserId = flight.UserId.Trim(),
                    FlightId = flight.AuthorityFlightAttemptId.Trim(),
                    TelemetryGeneration = flight.AuthorityTelemetryGeneration.Trim(),
                    CurrentPhase = data.OnGround ? "ground" : "takeoff"
                };
                _telemetryJournals[key] = journal;
            }

            // This timestamp serves only to date the candidate position for the jump check. It
            // does not advance LastCapturedAtUnixMs, but on a new journal it does set the capture
            // timeline anchor.
            var capturedAt = MakeMonotonicTelemetryTimestamp(
                journal,
                fallbackTimestamp,
                runtimeMilliseconds,
                TelemetryEventMinimumMilliseconds);
            var candidate = new FlightTelemetrySample
            {
                CapturedAtUnixMs = capturedAt,
                Latitude = data.Latitude,
                Longitude = data.Longitude,
                SimulationRate = data.SimulationRate
            };
            // The jump check compares against the newest stored sample, or against
            // LastAcceptedSample when Samples is empty.
            var latestSample = journal.Samples.LastOrDefault() ?? journal.LastAcceptedSample;
            // A rejected position ends processing of this frame before any ground, GForce, phase
            // or event state is touched.
            if (!AcceptTelemetryPosition(
                journal,
                latestSample,
                candidate,
                runtimeMilliseconds,
                out var reanchoredToAutomaticGround))
            {
                return;
            }
            if (reanchoredToAutomaticGround)
            {
                // A recovered automatic frame on the ground must begin a new
                // landing-stop observation; old raw GForce spikes must not be
                // reused as though they happened after touchdown.
                journal.LastRawOnGround = null;
                journal.LandingConfirmationPending = false;
                journal.RecentRawGForces?.Clear();
                journal.MeaningfulAirborneFrameCount = 0;
                journal.MeaningfulAirborneStartedRuntimeMilliseconds = 0;
            }
            // Both family fields are overwritten on every accepted frame, so the latest frame's
            // values are the ones stored.
            journal.SimulatorFamily = NormalizeCompatibilityFamily(
                data.SimulatorFamily,
                "unknown",
                ["msfs-2020", "msfs-2024"]);
            journal.SwitchProviderFamily = NormalizeCompatibilityFamily(
                data.SwitchProviderFamily,
                "stock",
                [
                    "stock",
                    "pmdg-737",
                    "pmdg-777",
                    "ifly-737max",
                    "fenix-a32x",
                    "flybywire",
                    "inibuilds-a350",
                    "inibuilds-a340"
                ]);
            // The previous raw ground state is read before it is overwritten below. A
            // false-to-true change marks touchdown, and true-to-true while landing confirmation is
            // pending marks landed.
            var previousRawOnGround = journal.LastRawOnGround;
            if (!data.OnGround)
            {
                journal.LandingConfirmationPending = false;
            }
            // Landed is reported on the second consecutive ground frame after a post-takeoff
            // touchdown, because touchdown arms LandingConfirmationPending further down.
            var wasLandingConfirmationPending = journal.TakeoffEvidenceConfirmed
                && previousRawOnGround == true
                && data.OnGround
                && journal.LandingConfirmationPending;
            // Keeps only the nine most recent raw GForce values, each clamped to −5..15. For
            // example, adding a tenth value removes the oldest one.
            journal.RecentRawGForces ??= [];
            journal.RecentRawGForces.Add(Math.Clamp(data.GForce, -5d, 15d));
            if (journal.RecentRawGForces.Count > 9)
            {
                journal.RecentRawGForces.RemoveRange(
                    0,
                    journal.RecentRawGForces.Count - 9);
            }

            // Only airborne frames update these values, so ground frames after touchdown keep the
            // last airborne vertical speed and G.
            if (!data.OnGround)
            {
                journal.LastAirborneVerticalSpeedFpm = data.VerticalSpeed;
                journal.LastAirborneGForce = data.GForce;
            }
            journal.LastRawOnGround = data.OnGround;
            // Returns true only on the frame that completes takeoff confirmation. The journal's
            // TakeoffEvidenceConfirmed is set further down, once the forced sample has been
            // written.
            var wasTakingOff = AdvanceTakeoffEvidence(
                journal,
                data,
                runtimeMilliseconds);
            // Touchdown needs confirmed takeoff and an airborne raw frame directly before this
            // ground frame.
            var isTouchingDown = journal.TakeoffEvidenceConfirmed
                && previousRawOnGround == false
                && data.OnGround;
            var phase = TelemetryPhase(journal, data, journal.TakeoffEvidenceConfirmed || wasTakingOff);
            var phaseChanged = !string.Equals(phase, journal.CurrentPhase, StringComparison.Ordinal);
            var severeFlags = TelemetrySeriousFlags(data);
            // Only serious flag bits not seen before can raise an event, so each bit causes at
            // most one serious event per journal.
            var newFlags = severeFlags & ~journal.SeriousFlagsSeen;
            var taxiSpeedEvent = TaxiSpeedTelemetryEvent(journal, data);
            // Priority order is touchdown, landed, takeoff, a new serious flag, a taxi event, and
            // finally a phase change into enroute, approach or landed. Only the highest applicable
            // kind is recorded.
            var eventKind = isTouchingDown
                ? "touchdown"
                : wasLandingConfirmationPending
                    ? "landed"
                : wasTakingOff
                    ? "takeoff"
                : newFlags != 0
                    ? "serious"
                    : taxiSpeedEvent != "none"
                        ? taxiSpeedEvent
                        : phaseChanged && (phase == "enroute" || phase == "approach" || phase == "landed")
                            ? phase
                            : "none";
            // A re-anchored ground frame still forces a sample but carries no event, so stale
            // state cannot produce a touchdown or other event from the jump.
            if (reanchoredToAutomaticGround)
            {
                eventKind = "none";
            }
            var forceSample = reanchoredToAutomaticGround || eventKind != "none";
            // When no sample is due, phase and seen flags are still updated, but nothing is
            // appended or persisted.
            if (!IsTelemetrySampleDue(runtimeMilliseconds, journal.LastSampleRuntimeMilliseconds, forceSample))
            {
                journal.CurrentPhase = phase;
                journal.SeriousFlagsSeen |= severeFlags;
                return;
            }
            // The sample timestamp is at least 200 ms after the previous sample for forced samples
            // and 1000 ms otherwise. For example, after a sample at 10,000, an event sample gets
            // at least 10,200.
            var sampleCapturedAt = MakeMonotonicTelemetryTimestamp(
                journal,
                fallbackTimestamp,
                runtimeMilliseconds,
                forceSample ? TelemetryEventMinimumMilliseconds : TelemetrySampleMilliseconds);
            var sample = CreateTelemetrySample(
                journal,
                data,
                sampleCapturedAt,
                eventKind);
            // The first sample written after a resume carries the boundary flag, and the flag is
            // then cleared.
            sample.RecordingResumed = journal.ResumeBoundaryPending;
            journal.ResumeBoundaryPending = false;
            journal.Samples.Add(sample);
            journal.NextSampleSequence = sample.Sequence + 1;
            journal.LastCapturedAtUnixMs = sampleCapturedAt;
            journal.LastSampleRuntimeMilliseconds = runtimeMilliseconds;
            journal.CurrentPhase = phase;
            journal.SeriousFlagsSeen |= severeFlags;
            // These flags make each taxi event fire once per journal, and TaxiSpeedTelemetryEvent
            // reads them to move to its next state.
            if (eventKind == "taxi_out_speed")
            {
                journal.TaxiOutSpeedEventCaptured = true;
            }
            if (eventKind == "taxi_out_slowed")
            {
                journal.TaxiOutSlowedEventCaptured = true;
            }
            if (eventKind == "taxi_in_speed")
            {
                journal.TaxiInSpeedEventCaptured = true;
            }
            if (eventKind == "taxi_in_start")
            {
                journal.TaxiInStartEventCaptured = true;
            }
            // A clean, real-time, slow landed sample already marks the start of taxi-in, so no
            // separate taxi_in_start event follows.
            if (eventKind == "landed" && !sample.RecordingResumed
                && !data.PauseState && !data.SlewActive
                && data.SimulationRate <= 1.05 && data.GroundSpeed <= 35d)
            {
                journal.TaxiInStartEventCaptured = true;
            }
            // A takeoff frame always forces a sample, so confirmation is always reached here once
            // AdvanceTakeoffEvidence returns true.
            if (wasTakingOff)
            {
                journal.TakeoffEvidenceConfirmed = true;
                journal.TakeoffEventCaptured = true;
            }
            // Touchdown arms landing confirmation, and the next ground frame that yields landed
            // clears it.
            if (isTouchingDown)
            {
                journal.LandingConfirmationPending = true;
            }
            else if (wasLandingConfirmationPending)
            {
                journal.LandingConfirmationPending = false;
            }
            if (isTouchingDown || phase == "landed")
            {
                journal.LandingEventCaptured = true;
            }
            // EverEnroute is sticky and turns true the first time a post-takeoff airborne sample
            // is at 1500 ft AGL or higher.
            if (journal.TakeoffEvidenceConfirmed && !data.OnGround
                && data.AltitudeAgl >= 1500d)
            {
                journal.EverEnroute = true;
            }
            // Compaction runs only after the 1800-sample limit is exceeded, reducing toward 1200
            // samples.
            if (journal.Samples.Count > TelemetryFinalBatchMaximumSamples)
            {
                CompactTelemetryJournalSamples(
                    journal,
                    TelemetryOfflineCompactionTargetSamples);
            }
            // Persistence is scheduled once 10 s of captured time has passed since the last
            // scheduling, or on any event or due heartbeat. For example, with the last scheduling
            // at 50,000, a non-event sample at 58,000 returns early.
            var shouldPersistByTime = sampleCapturedAt - journal.LastPersistScheduledAtUnixMs >= TelemetryPersistenceMilliseconds;
            var hasEvent = eventKind != "none";
            var heartbeatDue = IsTelemetryHeartbeatDue(journal, sampleCapturedAt);
            if (!shouldPersistByTime && !hasEvent && !heartbeatDue)
            {
                return;
            }
            journal.LastPersistScheduledAtUnixMs = sampleCapturedAt;
            // Only events and heartbeats count as an upload attempt and mark the journal for
            // replay. They also pass true to the queued work, while time-only persistence passes
            // false.
            if (hasEvent || heartbeatDue)
            {
                journal.LastUploadAttemptAtUnixMs = sampleCapturedAt;
                journal.UploadMayRequireReplay = true;
            }
            QueueTelemetryWorkLocked(key, hasEvent || heartbeatDue);
        }
    }

    internal static string TaxiSpeedTelemetryEvent(FlightTelemetryJournal journal, FlightData data)
    {
        // Taxi events are never raised on a resume boundary, in the air, while paused or slewing,
        // above 1.05× simulation rate, or with a non-finite ground speed.
        if (journal.ResumeBoundaryPending
            || !data.OnGround
            || data.PauseState
            || data.SlewActive
            || data.SimulationRate > 1.05
            || !double.IsFinite(data.GroundSpeed))
        {
            return "none";
        }

        // Before takeoff, the taxi-out speed event fires once above 35 kts, and then the slowed
        // event fires once back at 35 kts or less.
        if (!journal.TakeoffEvidenceConfirmed)
        {
            if (data.GroundSpeed > 35d && !journal.TaxiOutSpeedEventCaptured)
            {
                return "taxi_out_speed";
            }
            return data.GroundSpeed <= 35d
                && journal.TaxiOutSpeedEventCaptured
                && !journal.TaxiOutSlowedEventCaptured
                ? "taxi_out_slowed"
                : "none";
        }
        // Between takeoff and the landing event, no taxi event is possible.
        if (!journal.LandingEventCaptured)
        {
            return "none";
        }
        // After landing, the taxi-in start event fires at 35 kts or less before any taxi-in speed
        // event. The speed event then fires once above 35 kts.
        if (!journal.TaxiInStartEventCaptured)
        {
            return data.GroundSpeed <= 35d ? "taxi_in_start" : "none";
        }

        return data.GroundSpeed > 35d && !journal.TaxiInSpeedEventCaptured
            ? "taxi_in_speed"
            : "none";
    }

    private static string TelemetryKey(string userId, string flightId, string telemetryGeneration)
    {
        // Each part is trimmed and the parts are joined with colons as user:flight:generation. The
        // same key is used in memory and in both persisted stores.
        return $"{userId.Trim()}:{flightId.Trim()}:{telemetryGeneration.Trim()}";
    }

    private static long TelemetryTimestampUnixMs(DateTime timestamp)
    {
        try
        {
            // A non-UTC DateTime is converted with ToUniversalTime before taking Unix
            // milliseconds. If the conversion throws, the current UTC time is used instead.
            return new DateTimeOffset(timestamp.Kind == DateTimeKind.Utc ? timestamp : timestamp.ToUniversalTime())
                .ToUnixTimeMilliseconds();
        }
        catch
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    internal static bool IsTelemetrySampleDue(long runtimeMilliseconds, long lastRuntimeMilliseconds, bool forceSample)
    {
        // A sample is due when it is forced or when there is no previous runtime. It is also due
        // when the runtime went backwards or at least 1000 ms have passed. For example, with the
        // last sample at 5000, a frame at 5900 is not due and one at 6000 is.
        if (forceSample || lastRuntimeMilliseconds <= 0)
        {
            return true;
        }

        return runtimeMilliseconds < lastRuntimeMilliseconds
            || runtimeMilliseconds - lastRuntimeMilliseconds >= TelemetrySampleMilliseconds;
    }

    internal static bool IsMeaningfulAirborneFrame(FlightData? data)
    {
        // A NaN in both ground speed and indicated airspeed makes Math.Max return NaN, so the
        // speed test fails and the frame does not count.
        return data is not null
            && !data.OnGround
            && !data.PauseState
            && !data.SlewActive
            && double.IsFinite(data.AltitudeAgl)
            && data.AltitudeAgl >= TelemetryTakeoffMinimumAglFt
            && Math.Max(data.GroundSpeed, data.AirspeedIndicated) >= TelemetryTakeoffMinimumSpeedKts;
    }

    internal static bool AdvanceTakeoffEvidence(
        FlightTelemetryJournal journal,
        FlightData data,
        long runtimeMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(journal);
        // Once takeoff is confirmed, this always returns false, so only the confirming frame
        // reports a takeoff.
        if (journal.TakeoffEvidenceConfirmed)
        {
            return false;
        }
        if (!IsMeaningfulAirborneFrame(data))
        {
            journal.MeaningfulAirborneFrameCount = 0;
            journal.MeaningfulAirborneStartedRuntimeMilliseconds = 0;
            return false;
        }
        // The first meaningful frame, or a runtime earlier than the streak start, begins a new
        // streak at one frame.
        if (journal.MeaningfulAirborneFrameCount == 0
            || runtimeMilliseconds < journal.MeaningfulAirborneStartedRuntimeMilliseconds)
        {
            journal.MeaningfulAirborneFrameCount = 1;
            journal.MeaningfulAirborneStartedRuntimeMilliseconds = runtimeMilliseconds;
            return false;
        }

        // The count is capped at 100. For example, meaningful frames at runtime 1000, 1300 and
        // 1600 give three frames but only 600 ms, so the result is false; a fourth frame at 1900
        // gives 900 ms, so the result is true.
        journal.MeaningfulAirborneFrameCount = Math.Min(
            100,
            journal.MeaningfulAirborneFrameCount + 1);
        return journal.MeaningfulAirborneFrameCount >= TelemetryTakeoffConfirmationFrames
            && runtimeMilliseconds - journal.MeaningfulAirborneStartedRuntimeMilliseconds
                >= TelemetryTakeoffConfirmationMilliseconds;
    }

    internal static long MakeMonotonicTelemetryTimestamp(
        FlightTelemetryJournal journal,
        long observedAtUnixMs,
        long runtimeMilliseconds,
        long minimumGapMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(journal);
        // Captured times follow one wall-clock anchor plus elapsed runtime, which keeps them from
        // going backwards. An observed time of zero or less is replaced by the current UTC time.
        var observed = observedAtUnixMs > 0
            ? observedAtUnixMs
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var minimumGap = Math.Max(1, minimumGapMilliseconds);
        var previousFloor = journal.LastCapturedAtUnixMs > long.MaxValue - minimumGap
            ? long.MaxValue
            : journal.LastCapturedAtUnixMs + minimumGap;
        // The anchor is set only once, from the observed time or, if samples already exist, just
        // past the last one. Later wall-clock readings do not move it.
        if (journal.CaptureTimelineAnchorUnixMs <= 0)
        {
            journal.CaptureTimelineAnchorUnixMs = journal.LastCapturedAtUnixMs <= 0
                ? observed
                : previousFloor;
            journal.CaptureTimelineAnchorRuntimeMilliseconds = runtimeMilliseconds;
        }
        // A runtime earlier than the anchor counts as zero elapsed, and additions saturate at
        // long.MaxValue instead of overflowing.
        var elapsed = runtimeMilliseconds >= journal.CaptureTimelineAnchorRuntimeMilliseconds
            ? runtimeMilliseconds - journal.CaptureTimelineAnchorRuntimeMilliseconds
            : 0L;
        var monotonicCandidate = elapsed > long.MaxValue - journal.CaptureTimelineAnchorUnixMs
            ? long.MaxValue
            : journal.CaptureTimelineAnchorUnixMs + elapsed;
        if (journal.LastCapturedAtUnixMs <= 0)
        {
            return monotonicCandidate;
        }

        // The result never falls below the last captured time plus the gap. For example, with the
        // anchor at 1,000,000 and runtime 1000 ms later, the candidate is 1,001,000; with the last
        // capture at 1,000,900 and a 200 ms gap, it returns 1,001,100.
        return Math.Max(monotonicCandidate, previousFloor);
    }

    internal static bool IsSimulatorPlaceholderPosition(double latitude, double longitude)
    {
        return Math.Abs(latitude) <= TelemetryPlaceholderPositionToleranceDegrees
            && (Math.Abs(longitude) <= TelemetryPlaceholderPositionToleranceDegrees
                || Math.Abs(longitude - 90d) <= TelemetryPlaceholderPositionToleranceDegrees);
    }

    internal static bool AcceptTelemetryPosition(
        FlightTelemetryJournal journal,
        FlightTelemetrySample? anchor,
        FlightTelemetrySample candidate,
        long runtimeMilliseconds,
        out bool reanchored)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(candidate);

        reanchored = false;
        // Without an anchor, or for a plausible move, the position is accepted and any recovery
        // streak is discarded.
        if (anchor is null || !IsImplausibleTelemetryPositionJump(anchor, candidate))
        {
            journal.ImplausiblePositionStreak = 0;
            journal.PositionRecoveryCandidate = null;
            return true;
        }

        // Recovery candidates are counted at most once per 1000 ms of runtime. Faster implausible
        // frames are dropped without touching the streak.
        var previousCandidate = journal.PositionRecoveryCandidate;
        if (previousCandidate is not null
            && runtimeMilliseconds - journal.PositionRecoveryRuntimeMilliseconds
                < TelemetrySampleMilliseconds)
        {
            return false;
        }

        // The streak grows only while each new candidate is later than, and plausibly near, the
        // previous candidate. Any other jump restarts the streak at one.
        var sameRecoveryStream = previousCandidate is not null
            && candidate.CapturedAtUnixMs > previousCandidate.CapturedAtUnixMs
            && !IsImplausibleTelemetryPositionJump(previousCandidate, candidate);
        journal.ImplausiblePositionStreak = sameRecoveryStream
            ? journal.ImplausiblePositionStreak + 1
            : 1;
        journal.PositionRecoveryCandidate = candidate;
        journal.PositionRecoveryRuntimeMilliseconds = runtimeMilliseconds;
        // Rejected frames leave the stored anchor unchanged. For example, three consistent jumped
        // frames at least 1000 ms apart are rejected twice, and the third is accepted with
        // reanchored set.
        if (journal.ImplausiblePositionStreak < TelemetryPositionReanchorStreak)
        {
            return false;
        }

        journal.ImplausiblePositionStreak = 0;
        journal.PositionRecoveryCandidate = null;
        reanchored = true;
        return true;
    }

    internal static bool IsImplausibleTelemetryPositionJump(
        FlightTelemetrySample previous,
        FlightTelemetrySample current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);

        // Elapsed time comes from the sample timestamps. A non-positive interval or any non-finite
        // coordinate is never counted as a jump.
        var elapsedSeconds = (current.CapturedAtUnixMs - previous.CapturedAtUnixMs) / 1000d;
        if (elapsedSeconds <= 0 || !double.IsFinite(previous.Latitude)
            || !double.IsFinite(previous.Longitude) || !double.IsFinite(current.Latitude)
            || !double.IsFinite(current.Longitude))
        {
            return false;
        }

        double SafeSimulationRate(double value)
        {
            // Each simulation rate is clamped to 0.25..16, with a non-finite rate treated as 1.
            // The larger of the two rates applies, and it is never less than 1.
            return double.IsFinite(value) ? Math.Clamp(value, 0.25d, 16d) : 1d;
        }

        var distanceNauticalMiles = TelemetryDistanceNm(
            previous.Latitude,
            previous.Longitude,
            current.Latitude,
            current.Longitude);
        var impliedSpeedKts = distanceNauticalMiles / elapsedSeconds * 3600d;
        var simulationDilation = Math.Max(
            1d,
            Math.Max(
                SafeSimulationRate(previous.SimulationRate),
                SafeSimulationRate(current.SimulationRate)));
        var maximumDilatedSpeedKts = TelemetryMaximumImpliedSpeedKts * simulationDilation
            + TelemetrySimulationRateTransitionHeadroomKts;
        // For example, 2 nm in 1 s implies 7200 kts. That exceeds the limit of 2000 at rate 1 and
        // 6500 at rate 4, but not 12,500 at rate 8.
        return distanceNauticalMiles > TelemetryPositionJumpMinimumNm
            && impliedSpeedKts > maximumDilatedSpeedKts;
    }

    private static double TelemetryDistanceNm(
        double latitude1,
        double longitude1,
        double latitude2,
        double longitude2)
    {
        static double Radians(double degrees) => degrees * Math.PI / 180d;
        var lat1 = Radians(latitude1);
        var lat2 = Radians(latitude2);
        var dLat = lat2 - lat1;
        var dLon = Radians(longitude2) - Radians(longitude1);
        // Uses the haversine form. The term a is clamped to 0..1 so that rounding cannot produce
        // NaN from Sqrt or Asin, and the constant turns the angle into nautical miles.
        var a = Math.Pow(Math.Sin(dLat / 2d), 2d)
            + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2d), 2d);
        return Math.Max(
            0d,
            6_880.13d * Math.Asin(Math.Min(1d, Math.Sqrt(Math.Max(0d, a)))));
    }

    /// <summary>
    /// Durably records an acknowledged batch's live grade on the stored journal, keeping it
    /// only when it matches that flight, generation and accepted-through sequence.
    /// </summary>
    private bool PersistAcceptedLiveGradeIfMatching(
        string userId,
        string flightId,
        string telemetryGeneration,
        long acceptedThroughSequence,
        AuthoritativeLiveGrade? liveGrade)
    {
        // The journal is read from the persisted store, not from the in-memory dictionary. A
        // missing or null stored entry returns false and writes nothing.
        var key = TelemetryKey(userId, flightId, telemetryGeneration);
        if (!_telemetryStore.TryGetValue(key, out var stored) || stored is null)
            return false;
        var updated = CloneTelemetryJournal(stored);
        // A grade that does not match the flight, generation and accepted sequence clears
        // LiveGrade to null instead of leaving an older grade in place.
        updated.LiveGrade = liveGrade?.Matches(flightId, telemetryGeneration, acceptedThroughSequence) == true
            ? liveGrade.Clone()
            : null;
        _telemetryStore[key] = updated;
        // A successful write still returns false when the store reports that its last save failed.
        return !_telemetryStore.LastSaveFailed;
    }

    internal static bool IsTelemetryHeartbeatDue(FlightTelemetryJournal journal, long capturedAtUnixMs)
    {
        // Progress is the later of the last upload attempt and the last accepted upload. With
        // neither, it falls back to the earliest sample's time, or to now if there are no samples.
        var lastProgress = Math.Max(journal.LastUploadAttemptAtUnixMs, journal.LastUploadAcceptedAtUnixMs);
        if (lastProgress <= 0)
        {
            lastProgress = journal.Samples.Count > 0
                ? journal.Samples.Min(sample => sample.CapturedAtUnixMs)
                : capturedAtUnixMs;
        }
        // For example, with the last attempt at 1,000,000, a sample captured at 1,300,000 makes
        // the heartbeat due.
        return capturedAtUnixMs - lastProgress >= TelemetryHeartbeatMilliseconds;
    }
}
