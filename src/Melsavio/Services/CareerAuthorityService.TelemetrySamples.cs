/*
 * Cleans flight telemetry journals restored from storage, builds bounded telemetry samples from
 * raw simulator readings, and thins sample lists down to a size cap.
 * NormalizeRestoredTelemetryJournal bounds the repair archive, coerces the family fields to
 * allowed values and re-derives takeoff evidence. It then raises the sequence and capture counters
 * past every retained sample. CreateTelemetrySample stamps a new sample with the journal's next
 * sequence but does not advance it. The two compaction routines fill a fixed budget of indices in
 * priority order, keeping boundary and anomaly samples and their neighbours before spreading the
 * rest evenly. CompactTelemetryJournalSamples applies this only to samples not frozen in the
 * pending outbound batch.
 */
namespace Melsavio.Services;

public sealed partial class CareerAuthorityService : ICareerAuthorityService
{
    /// <summary>
    /// Repairs the journal in place and throws on a bad generation before changing any field.
    /// </summary>
    internal static void NormalizeRestoredTelemetryJournal(FlightTelemetryJournal journal)
    {
        if (!IsTelemetryGeneration(journal.TelemetryGeneration))
        {
            throw new InvalidOperationException("The restored telemetry generation is invalid.");
        }

        // A null sample list becomes empty so the Count and Max calls further down cannot fail.
        journal.Samples ??= [];
        // Keeps only archive sequences from 1 through UploadedThroughSequence, and duplicates
        // collapse to the last one in stored order. For example, sequences 3, 0, 3, 9 with a
        // watermark of 5 leave a single 3, the later one.
        journal.RepairArchiveSamples = (journal.RepairArchiveSamples ?? [])
            .Where(sample => sample.Sequence > 0 && sample.Sequence <= journal.UploadedThroughSequence)
            .GroupBy(sample => sample.Sequence)
            .Select(group => CloneTelemetrySample(group.Last()))
            .OrderBy(sample => sample.Sequence)
            .ToList();
        // CompactTelemetryRepairSamples also deduplicates by sequence, so the result here stays
        // unique and sorted.
        if (journal.RepairArchiveSamples.Count > TelemetryRepairArchiveMaximumSamples)
        {
            journal.RepairArchiveSamples = CompactTelemetryRepairSamples(
                journal.RepairArchiveSamples,
                TelemetryRepairArchiveMaximumSamples);
        }

        // Trimming and invariant lowercasing run before matching, so " MSFS-2020 " becomes
        // "msfs-2020", and anything unmatched becomes "unknown".
        journal.SimulatorFamily = NormalizeCompatibilityFamily(
            journal.SimulatorFamily,
            "unknown",
            "msfs-2020",
            "msfs-2024");
        journal.SwitchProviderFamily = NormalizeCompatibilityFamily(
            journal.SwitchProviderFamily,
            "stock",
            "stock",
            "pmdg-737",
            "pmdg-777",
            "ifly-737max",
            "fenix-a32x",
            "flybywire",
            "inibuilds-a350",
            "inibuilds-a340");
        // Keeps at most the newest 9 finite readings, clamped to the same -5 to 15 range that
        // SelectTouchdownGForce applies.
        journal.RecentRawGForces = (journal.RecentRawGForces ?? [])
            .Where(double.IsFinite)
            .Select(value => Math.Clamp(value, -5.0, 15.0))
            .TakeLast(9)
            .ToList();
        // A last accepted sample with a non-positive sequence, or one beyond the uploaded
        // watermark, is dropped; otherwise it is replaced with CloneTelemetrySample's result.
        if (journal.LastAcceptedSample is not {Sequence: > 0} ||
            journal.LastAcceptedSample.Sequence > journal.UploadedThroughSequence)
        {
            journal.LastAcceptedSample = null;
        }
        else
        {
            journal.LastAcceptedSample = CloneTelemetrySample(journal.LastAcceptedSample);
        }
        NormalizeFrozenTelemetryPayloads(journal);
        // Only promotes false to true; an already confirmed flag is never cleared here, and the
        // check reads the pending batch samples too.
        if (!journal.TakeoffEvidenceConfirmed)
        {
            journal.TakeoffEvidenceConfirmed = HasSustainedMeaningfulAirborneSamples(journal);
        }

        // Only the last accepted, live and archive samples count here; pending batch samples do
        // not raise this maximum.
        long maximumRetainedSequence = Math.Max(
            journal.LastAcceptedSample?.Sequence ?? 0,
            Math.Max(
                journal.Samples.Count == 0 ? 0 : journal.Samples.Max(sample => sample.Sequence),
                journal.RepairArchiveSamples.Count == 0 ? 0 : journal.RepairArchiveSamples.Max(sample => sample.Sequence)));
        long maximumRetainedCapture = Math.Max(
            journal.LastAcceptedSample?.CapturedAtUnixMs ?? 0,
            journal.Samples.Count == 0 ? 0 : journal.Samples.Max(sample => sample.CapturedAtUnixMs));
        // Saturates at long.MaxValue instead of overflowing on the increment.
        long sequenceSuccessor = maximumRetainedSequence == long.MaxValue
            ? long.MaxValue
            : maximumRetainedSequence + 1;
        // The next sequence ends up at least 1 and above every retained sequence. For example, a
        // stored value of 4 with samples up to 10 becomes 11.
        journal.NextSampleSequence = Math.Max(
            Math.Max(1L, journal.NextSampleSequence),
            sequenceSuccessor);
        journal.NextBatchSequence = Math.Max(1, journal.NextBatchSequence);
        journal.LastCapturedAtUnixMs = Math.Max(0L, Math.Max(journal.LastCapturedAtUnixMs, maximumRetainedCapture));
        // The persist time is kept between 0 and the last capture time, which was itself raised to
        // cover retained samples just above.
        journal.LastPersistScheduledAtUnixMs = Math.Clamp(
            journal.LastPersistScheduledAtUnixMs,
            0L,
            journal.LastCapturedAtUnixMs);
        // The three runtime anchors are zeroed on restore, while the wall-clock capture fields
        // above are kept.
        journal.LastSampleRuntimeMilliseconds = 0;
        journal.CaptureTimelineAnchorUnixMs = 0;
        journal.CaptureTimelineAnchorRuntimeMilliseconds = 0;
    }

    /// <summary>
    /// Requires every listed reading to be finite; only latitude and longitude also get a range
    /// check.
    /// </summary>
    private static bool IsFiniteTelemetry(FlightData data) =>
        double.IsFinite(data.Latitude) && data.Latitude is >= -90 and <= 90 &&
        double.IsFinite(data.Longitude) && data.Longitude is >= -180 and <= 180 &&
        double.IsFinite(data.Altitude) && double.IsFinite(data.AltitudeAgl) &&
        double.IsFinite(data.GroundSpeed) && double.IsFinite(data.AirspeedIndicated) &&
        double.IsFinite(data.VerticalSpeed) && double.IsFinite(data.Heading) &&
        double.IsFinite(data.PitchAngle) && double.IsFinite(data.BankAngle) &&
        double.IsFinite(data.GForce) && double.IsFinite(data.SimulationRate);

    /// <summary>
    /// Builds a bitmask: overspeed is 1, stall 2, slew 4, pause 8 and a simulation rate above 1.05
    /// is 16. A stall while paused therefore gives 10.
    /// </summary>
    private static int TelemetrySeriousFlags(FlightData data)
    {
        var flags = 0;
        if (data.OverspeedWarning)
        {
            flags |= 1;
        }

        if (data.StallWarning)
        {
            flags |= 2;
        }

        if (data.SlewActive)
        {
            flags |= 4;
        }

        if (data.PauseState)
        {
            flags |= 8;
        }

        if (data.SimulationRate > 1.05)
        {
            flags |= 16;
        }

        return flags;
    }

    /// <summary>
    /// On the ground, the phase is "landed" once there is takeoff evidence or the flight was ever
    /// enroute, and "ground" otherwise. Airborne without evidence is "takeoff". With evidence, 1500
    /// ft AGL or higher is "enroute". Below that, it is "approach" after ever being enroute, and
    /// "takeoff" before.
    /// </summary>
    private static string TelemetryPhase(
        FlightTelemetryJournal journal,
        FlightData data,
        bool takeoffEvidence) => data.OnGround
        ? takeoffEvidence || journal.EverEnroute
            ? "landed"
            : "ground"
        : !takeoffEvidence
            ? "takeoff"
            : data.AltitudeAgl >= 1500
                ? "enroute"
                : journal.EverEnroute
                    ? "approach"
                    : "takeoff";

    /// <summary>
    /// Pools every sample source and keeps airborne, unpaused, non-slew samples above the AGL floor
    /// whose greater of ground speed and indicated airspeed meets the speed floor. Each sequence
    /// keeps its latest capture, and the results are ordered by capture time.
    /// </summary>
    internal static bool HasSustainedMeaningfulAirborneSamples(FlightTelemetryJournal journal)
    {
        ArgumentNullException.ThrowIfNull(journal);
        var candidates = (journal.Samples ?? [])
            .Concat(journal.RepairArchiveSamples ?? [])
            .Concat(journal.PendingOutboundBatch?.Samples ?? [])
            .Concat(journal.PendingSettlementBatch?.Samples ?? [])
            .Concat(journal.PendingRepairBatch?.Samples ?? [])
            .Concat(journal.LastAcceptedSample is null ? [] : [journal.LastAcceptedSample])
            .Where(sample => sample is not null &&
                             sample.OnGround == false &&
                             sample.Paused == false &&
                             sample.Slew == false &&
                             sample.AltitudeAglFt >= TelemetryTakeoffMinimumAglFt &&
                             Math.Max(sample.GroundSpeedKts, sample.IndicatedAirspeedKts) >=
                                 TelemetryTakeoffMinimumSpeedKts)
            .GroupBy(sample => sample.Sequence)
            .Select(group => group.OrderByDescending(sample => sample.CapturedAtUnixMs).First())
            .OrderBy(sample => sample.CapturedAtUnixMs)
            .ToList();

        // Confirms only when one gap between consecutive qualifying samples lies between the
        // confirmation constant and 30000 ms. A single sample, or spans made of many short gaps,
        // never confirm.
        for (var index = 1; index < candidates.Count; index++)
        {
            var elapsed = candidates[index].CapturedAtUnixMs - candidates[index - 1].CapturedAtUnixMs;
            if (elapsed >= TelemetryTakeoffConfirmationMilliseconds && elapsed <= 30000)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every numeric field is clamped and the sequence is floored at 1. For "touchdown", vertical
    /// speed comes from the last airborne value and g-force from SelectTouchdownGForce. A
    /// non-positive simulation rate counts as 1 before clamping to 0.25 to 16. Gear extension
    /// becomes null when it is missing, not finite, or outside 0 to 100. The gear handle is
    /// reported only when the handle is available and an extension value exists. Procedure altitude
    /// falls back to true altitude when indicated altitude is unavailable or not finite.
    /// </summary>
    internal static FlightTelemetrySample CreateTelemetrySample(
        FlightTelemetryJournal journal,
        FlightData data,
        long capturedAtUnixMs,
        string eventName) => new()
        {
            Sequence = Math.Max(1L, journal.NextSampleSequence),
            CapturedAtUnixMs = capturedAtUnixMs,
            Latitude = Math.Clamp(data.Latitude, -90, 90),
            Longitude = Math.Clamp(data.Longitude, -180, 180),
            AltitudeFt = Math.Clamp(data.Altitude, -2000, 70000),
            AltitudeAglFt = Math.Clamp(data.AltitudeAgl, -200, 70000),
            GroundSpeedKts = Math.Clamp(data.GroundSpeed, 0, TelemetryMaximumImpliedSpeedKts),
            IndicatedAirspeedKts = Math.Clamp(data.AirspeedIndicated, 0, TelemetryMaximumImpliedSpeedKts),
            VerticalSpeedFpm = eventName == "touchdown"
                ? Math.Clamp(journal.LastAirborneVerticalSpeedFpm, -20000, 20000)
                : Math.Clamp(data.VerticalSpeed, -20000, 20000),
            HeadingDegrees = Math.Clamp(data.Heading, 0, 360),
            PitchDegrees = Math.Clamp(data.PitchAngle, -90, 90),
            BankDegrees = Math.Clamp(data.BankAngle, -180, 180),
            GForce = eventName == "touchdown"
                ? SelectTouchdownGForce(journal, data.GForce)
                : Math.Clamp(data.GForce, -5, 15),
            SimulationRate = Math.Clamp(data.SimulationRate <= 0 ? 1 : data.SimulationRate, 0.25, 16),
            OnGround = data.OnGround,
            Overspeed = data.OverspeedWarning,
            Stall = data.StallWarning,
            Paused = data.PauseState,
            Slew = data.SlewActive,
            GearDown = data.GearDown || data.GearHandlePosition,
            GearExtensionPercent = data.GearExtensionPercent is { } extensionPercent &&
                                   double.IsFinite(extensionPercent) && extensionPercent is >= 0 and <= 100
                ? extensionPercent
                : null,
            GearRetractable = data.GearRetractable,
            GearFloats = data.GearFloats,
            GearHandleDown = data.GearHandleAvailable && data.GearExtensionPercent is not null
                ? data.GearHandlePosition
                : null,
            LandingLightsOn = data.LightLandingOn,
            LandingLightsAvailable = data.LightLandingAvailable,
            ProcedureAltitudeFt = data.IndicatedAltitudeAvailable && double.IsFinite(data.IndicatedAltitude)
                ? Math.Clamp(data.IndicatedAltitude, -2000, 70000)
                : Math.Clamp(data.Altitude, -2000, 70000),
            BeaconOn = data.LightBeaconOn,
            StrobeOn = data.LightStrobeOn,
            TransponderState = Math.Clamp(data.TransponderState, 0, 10),
            TransponderAvailable = data.TransponderAvailable,
            FlapsHandleIndex = Math.Clamp(data.FlapsHandleIndex, 0, 20),
            SpoilersArmed = data.SpoilersArmed,
            SpoilersHandlePosition = Math.Clamp(data.SpoilersHandlePosition, 0, 100),
            AircraftTitle = SanitizeTelemetryTitle(data.AircraftTitle),
            Event = eventName
        };

    /// <summary>
    /// The match is ordinal against the already lowercased candidate; the fallback itself is not
    /// checked against the allowed list.
    /// </summary>
    private static string NormalizeCompatibilityFamily(
        string? value,
        string fallback,
        params string[] allowed)
    {
        var candidate = (value ?? string.Empty).Trim().ToLowerInvariant();
        return allowed.Contains(candidate, StringComparer.Ordinal)
            ? candidate
            : fallback;
    }

    /// <summary>
    /// Collects recent raw readings, the last airborne reading and the current reading, each
    /// clamped, and returns the one farthest from 1 g. For example, 1.1, 0.9 and 1.6 give 1.6; with
    /// no finite values the result is 1. On a tie, the earlier candidate wins.
    /// </summary>
    internal static double SelectTouchdownGForce(FlightTelemetryJournal journal, double currentGForce)
    {
        var candidates = (journal.RecentRawGForces ?? [])
            .Where(double.IsFinite)
            .Select(value => Math.Clamp(value, -5, 15))
            .ToList();
        if (double.IsFinite(journal.LastAirborneGForce))
        {
            candidates.Add(Math.Clamp(journal.LastAirborneGForce, -5, 15));
        }

        if (double.IsFinite(currentGForce))
        {
            candidates.Add(Math.Clamp(currentGForce, -5, 15));
        }

        return candidates.Count == 0
            ? 1
            : candidates.OrderByDescending(value => Math.Abs(value - 1)).First();
    }

    /// <summary>
    /// Drops characters below 0x20 and DEL, trims, and cuts the result to 120 characters; null or
    /// whitespace input gives an empty string.
    /// </summary>
    private static string SanitizeTelemetryTitle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var clean = new string(value.Where(character => character >= 0x20 && character != 0x7f).ToArray()).Trim();
        return clean.Length <= 120 ? clean : clean[..120];
    }

    /// <summary>
    /// Select ignores indices once the budget is full, so earlier passes take priority. The order
    /// is leading samples, the last 8, preserved samples with their predecessors, first and last of
    /// each named event, an even spread over preserved samples, neighbours, and finally an even
    /// spread over everything. The output keeps the source order.
    /// </summary>
    internal static List<FlightTelemetrySample> CompactTelemetrySamples(
        IReadOnlyList<FlightTelemetrySample> source,
        int targetCount)
    {
        if (targetCount <= 0) throw new ArgumentOutOfRangeException(nameof(targetCount));
        if (source.Count <= targetCount) return source.Select(CloneTelemetrySample).ToList();

        var selected = new HashSet<int>();
        // The leading reservation is capped by the normal batch maximum, but together with the
        // trailing 8 it can still use the whole budget.
        var reservedFirst = Math.Min(source.Count, Math.Min(targetCount, TelemetryNormalBatchMaximumSamples));
        for (var index = 0; index < reservedFirst && selected.Count < targetCount; index++) Select(index);
        for (var index = Math.Max(reservedFirst, source.Count - 8);
             index < source.Count && selected.Count < targetCount;
             index++)
            Select(index);

        // Index 0 is always preserved because a bool compared with a null predecessor state is
        // unequal. Floating gear at a pitch of 1 degree or less also counts.
        bool PreserveSample(int index)
        {
            var current = source[index];
            var previous = index > 0 ? source[index - 1] : null;
            return current.IsBoundaryEvent ||
                   current.OnGround != previous?.OnGround ||
                   current.Slew ||
                   current.Paused ||
                   Math.Abs(current.SimulationRate - 1.0) > 0.05 ||
                   current.Overspeed ||
                   current.Stall ||
                   (current.GearFloats == true && current.PitchDegrees <= 1);
        }

        // Adding the predecessor keeps the state just before each change alongside the change
        // itself.
        foreach (var index in Enumerable.Range(0, source.Count).Where(PreserveSample))
        {
            Select(index);
            Select(index - 1);
        }

        var boundaries = Enumerable.Range(0, source.Count).Where(PreserveSample).ToList();
        // Only preserved samples are searched, so an event name on a non-preserved sample is not
        // picked by this loop.
        foreach (var eventName in new[]
                 {
                     "takeoff", "enroute", "approach",
                     "touchdown", "landed", "serious",
                     "taxi_out_speed",
                     "taxi_out_slowed", "taxi_in_start", "taxi_in_speed"
                 })
        {
            var firstLast = boundaries.Where(index => source[index].Event == eventName).ToList();
            if (firstLast.Count > 0)
            {
                Select(firstLast[0]);
                Select(firstLast[^1]);
            }
        }

        SelectEvenly(boundaries);

        if (selected.Count < targetCount)
        {
            // Widens rings from 1 to 5 around preserved samples that were actually selected,
            // alternating before and after until the budget fills.
            var exactBoundaries = boundaries.Where(selected.Contains).ToList();
            for (var radius = 1; radius <= 5 && selected.Count < targetCount; radius++)
            {
                foreach (var boundary in exactBoundaries)
                {
                    Select(boundary - radius);
                    if (selected.Count >= targetCount) break;
                    Select(boundary + radius);
                    if (selected.Count >= targetCount) break;
                }
            }
        }

        // Even picks that land on indices already chosen add nothing, so the result can stay below
        // targetCount.
        SelectEvenly(Enumerable.Range(0, source.Count).ToList());

        return selected.OrderBy(index => index).Select(index => CloneTelemetrySample(source[index])).ToList();

        void Select(int index)
        {
            if (index >= 0 && index < source.Count && selected.Count < targetCount) selected.Add(index);
        }

        // Uses step = candidates / remaining and picks floor(i * step). For example, 10 candidates
        // with 4 remaining give a step of 2.5 and indices 0, 2, 5 and 7.
        void SelectEvenly(List<int> candidates)
        {
            var remaining = targetCount - selected.Count;
            if (remaining <= 0 || candidates.Count == 0) return;
            var step = candidates.Count / (double)remaining;
            for (var sample = 0; sample < remaining; sample++)
                Select(candidates[Math.Min(candidates.Count - 1, (int)Math.Floor(sample * step))]);
        }
    }

    /// <summary>
    /// Unlike the main compactor, this returns an empty list for a non-positive target instead of
    /// throwing, and keeps the first and last samples. It also ignores floating gear, selects every
    /// preserved sample before looking at neighbours within 3, and spreads its fill only over
    /// unselected indices.
    /// </summary>
    internal static List<FlightTelemetrySample> CompactTelemetryRepairSamples(
        IReadOnlyList<FlightTelemetrySample> source,
        int targetCount)
    {
        if (targetCount <= 0) return new();
        var ordered = source.GroupBy(sample => sample.Sequence)
            .Select(group => group.Last())
            .OrderBy(sample => sample.Sequence)
            .ToList();
        // Duplicates are already removed here, so this early return is unique and sorted by
        // sequence.
        if (ordered.Count <= targetCount) return ordered.Select(CloneTelemetrySample).ToList();

        var selected = new HashSet<int>();
        void Select(int index)
        {
            if (index >= 0 && index < ordered.Count && selected.Count < targetCount) selected.Add(index);
        }

        Select(0);
        Select(ordered.Count - 1);
        bool Preserve(int index)
        {
            var current = ordered[index];
            var previous = index > 0 ? ordered[index - 1] : null;
            return current.IsBoundaryEvent ||
                   current.OnGround != previous?.OnGround ||
                   current.Slew ||
                   current.Paused ||
                   Math.Abs(current.SimulationRate - 1.0) > 0.05 ||
                   current.Overspeed ||
                   current.Stall;
        }

        foreach (var index in Enumerable.Range(0, ordered.Count).Where(Preserve)) { Select(index); Select(index - 1); }
        var boundaries = Enumerable.Range(0, ordered.Count).Where(Preserve).ToList();
        foreach (var eventName in new[]
                 {
                     "takeoff", "enroute", "approach",
                     "touchdown", "landed", "serious",
                     "taxi_out_speed",
                     "taxi_out_slowed", "taxi_in_start", "taxi_in_speed"
                 })
        {
            var firstLast = boundaries.Where(index => ordered[index].Event == eventName).ToList();
            if (firstLast.Count > 0) { Select(firstLast[0]); Select(firstLast[^1]); }
        }
        foreach (var boundary in boundaries) Select(boundary);
        for (var radius = 1; radius <= 3 && selected.Count < targetCount; radius++)
            foreach (var boundary in boundaries.Where(selected.Contains).ToList())
            {
                Select(boundary - radius);
                Select(boundary + radius);
                if (selected.Count >= targetCount) break;
            }
        // Because more than remaining unselected indices always exist here, the step exceeds 1,
        // every pick is distinct, and the fill reaches exactly targetCount.
        if (selected.Count < targetCount)
        {
            var regular = Enumerable.Range(0, ordered.Count)
                .Where(index => !selected.Contains(index))
                .ToList();
            var remaining = targetCount - selected.Count;
            var step = regular.Count / (double)remaining;
            for (var sample = 0; sample < remaining; sample++) Select(regular[Math.Min(regular.Count - 1, (int)Math.Floor(sample * step))]);
        }
        return selected.OrderBy(index => index).Select(index => CloneTelemetrySample(ordered[index])).ToList();
    }

    /// <summary>
    /// Samples whose sequence is in the pending outbound batch are kept untouched, and only the
    /// others are compacted into the room left. For example, a target of 100 with 30 frozen and 120
    /// others compacts the others to 70.
    /// </summary>
    internal static void CompactTelemetryJournalSamples(FlightTelemetryJournal journal, int targetCount)
    {
        journal.Samples ??= [];
        if (journal.Samples.Count <= targetCount) return;
        var frozenSequences = new HashSet<long>((journal.PendingOutboundBatch?.Samples ?? []).Select(sample => sample.Sequence));
        var preserved = journal.Samples.Where(sample => frozenSequences.Contains(sample.Sequence))
            .OrderBy(sample => sample.Sequence)
            .Select(CloneTelemetrySample)
            .ToList();
        // Throws instead of dropping frozen samples when they alone exceed the target.
        if (preserved.Count > targetCount) throw new InvalidOperationException("The frozen telemetry batch exceeds the journal bound.");
        var candidates = journal.Samples.Where(sample => !frozenSequences.Contains(sample.Sequence))
            .OrderBy(sample => sample.Sequence)
            .ToList();
        var available = targetCount - preserved.Count;
        // A zero allowance yields an empty list directly, since CompactTelemetrySamples throws for
        // non-positive targets.
        var compacted = candidates.Count <= available
            ? candidates.Select(CloneTelemetrySample).ToList()
            : available <= 0
                ? new List<FlightTelemetrySample>()
                : CompactTelemetrySamples(candidates, available);
        journal.Samples = preserved.Concat(compacted).OrderBy(sample => sample.Sequence).ToList();
    }
}
