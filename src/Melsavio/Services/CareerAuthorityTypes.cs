/*
 * Data shapes for career authority results: a roster snapshot with its active dispatch and ordered
 * flights, cursor-paged logbook pages, leaderboards and pilot profiles. Most classes are plain
 * property bags. String and list members default to empty values, so an object built without those
 * values holds no nulls there. Only two members carry logic. ResolveAverageGradePercent picks a
 * profile grade from the reported average or from the route grades. ToFlight turns a settled
 * logbook entry into a completed Flight model, clamping or normalizing each numeric and text value
 * on the way.
 */
namespace Melsavio.Services;

/// <summary>
/// Position in a roster: NextIndex, ActiveFlightId and ActiveDispatch are nullable and stay null
/// unless set, while Flights starts as an empty list.
/// </summary>
public sealed class CareerAuthorityRosterSnapshot
{
    public long Revision { get; set; }
    public long RosterResetVersion { get; set; }
    public int? NextIndex { get; set; }
    public string? ActiveFlightId { get; set; }
    public CareerAuthorityActiveDispatch? ActiveDispatch { get; set; }
    public List<CareerAuthorityRosterFlight> Flights { get; set; } = [];
    public string ContextId { get; set; } = string.Empty;
    public string ContextKey { get; set; } = string.Empty;
    public string RosterId { get; set; } = string.Empty;
    public DateTime? UpdatedAtUtc { get; set; }
}

/// <summary>
/// Adds attempt, roster link, upgrade flag, start time and telemetry identifiers to the fields
/// inherited from CareerAuthorityFlightSnapshot.
/// </summary>
public sealed class CareerAuthorityActiveDispatch : CareerAuthorityFlightSnapshot
{
    public string FlightAttemptId { get; set; } = string.Empty;
    public string RosterFlightId { get; set; } = string.Empty;
    public bool UpgradeRequired { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public string TelemetryContract { get; set; } = string.Empty;
    public string TelemetryGeneration { get; set; } = string.Empty;
}

public sealed class CareerAuthorityRosterFlight : CareerAuthorityFlightSnapshot
{
    public string RosterFlightId { get; set; } = string.Empty;
    public string? WorldEventId { get; set; }
    /// <summary>
    /// FlightId is an alias, not a separate value: reading and writing it goes through
    /// RosterFlightId. Assigning null stores an empty string, so neither property ever reads back
    /// null.
    /// </summary>
    public string FlightId
    {
        get => RosterFlightId;
        set => RosterFlightId = value ?? string.Empty;
    }
    public string DepartureAirport { get; set; } = string.Empty;
    public string ArrivalAirport { get; set; } = string.Empty;
    public string FlightNumber { get; set; } = string.Empty;
    public string AircraftType { get; set; } = string.Empty;
    public string? ArchiveAircraftType { get; set; }
    public string AirlineId { get; set; } = string.Empty;
    public int DistanceNm { get; set; }
    public double ScheduledDurationMinutes { get; set; }
    public DateTime? ScheduledDepartureUtc { get; set; }
    public DateTime? ScheduledArrivalUtc { get; set; }
    public int AirlineTier { get; set; }
    /// <summary>
    /// Status is free text with a lowercase default rather than an enum, so any value given is kept
    /// as is.
    /// </summary>
    public string Status { get; set; } = "scheduled";
    public string? ArchivePackId { get; set; }
    public bool UseContractGig { get; set; }
    public bool IsCustomFlight { get; set; }
    public string? CustomFeeReceiptId { get; set; }
    public int Position { get; set; }
    /// <summary>
    /// Left null unless a settlement record is attached; its members are plain identifiers and a
    /// pending reason.
    /// </summary>
    public CareerAuthorityRosterSettlementCoordinator? Settlement { get; set; }
}

public sealed class CareerAuthorityRosterSettlementCoordinator
{
    public string SettlementAttemptId { get; set; } = string.Empty;
    public string SettlementRequestId { get; set; } = string.Empty;
    public string SettlementPendingReason { get; set; } = string.Empty;
    public string SettlementTelemetryGeneration { get; set; } = string.Empty;
}

public sealed class CareerAuthorityLogbookPage
{
    public List<CareerAuthorityLogbookEntry> Entries { get; set; } = [];
    public string? NextCursor { get; set; }
}

public sealed class CareerAuthorityLeaderboard
{
    public int SchemaVersion { get; set; }
    public string RankingMetric { get; set; } = string.Empty;
    public bool XpIncluded { get; set; }
    public bool GradeIncluded { get; set; }
    public bool CompetitiveEligible { get; set; }
    public string CompetitionLabel { get; set; } = string.Empty;
    public int TotalPilots { get; set; }
    public List<CareerAuthorityLeaderboardEntry> Entries { get; set; } = [];
    public CareerAuthorityLeaderboardEntry? CurrentUser { get; set; }
    public bool HasMore { get; set; }
    public string? NextCursor { get; set; }
    public bool IsComplete { get; set; }
}

public sealed class CareerAuthorityLeaderboardEntry
{
    public int Place { get; set; }
    public string Username { get; set; } = string.Empty;
    public int Level { get; set; }
    public string CurrentAirlineId { get; set; } = string.Empty;
    public string MemberCohort { get; set; } = string.Empty;
    public int MemberNumber { get; set; }
    public long ServerTimedSeconds { get; set; }
    public int CompletedFlightCount { get; set; }
    public int QualifiedFlightCount { get; set; }
    public bool IsCurrentUser { get; set; }
}

public sealed class CareerAuthorityLeaderboardProfile
{
    public int SchemaVersion { get; set; }
    public string Username { get; set; } = string.Empty;
    public int Level { get; set; }
    public string CurrentAirlineId { get; set; } = string.Empty;
    public string MemberCohort { get; set; } = string.Empty;
    public int MemberNumber { get; set; }
    public int Place { get; set; }
    public long ServerTimedSeconds { get; set; }
    public int QualifiedFlightCount { get; set; }
    public bool IsCurrentUser { get; set; }
    public string FavoriteAircraft { get; set; } = string.Empty;
    public string FavoriteAircraftProviderFamily { get; set; } = string.Empty;
    public long TotalEarningsCents { get; set; }
    public int CompletedFlights { get; set; }
    public double? AverageGradePercent { get; set; }
    public long TotalFlightSeconds { get; set; }
    public long TotalXp { get; set; }
    public int CurrentStreak { get; set; }
    public long LongestFlightSeconds { get; set; }
    public List<CareerAuthorityLeaderboardRoute> Routes { get; set; } = [];
    public List<CareerAuthorityLeaderboardMastery> MasteryAirlineLegs { get; set; } = [];
    public int FlightHistoryCount { get; set; }
    public bool HistoryTruncated { get; set; }

    /// <summary>
    /// Returns the grade in three steps: a stored average that is finite and within 0..100 wins
    /// outright. Otherwise a truncated history gives null. Otherwise it returns the mean of the
    /// valid route grades, or null when none are valid.
    /// </summary>
    public double? ResolveAverageGradePercent()
    {
        if (AverageGradePercent.HasValue &&
            double.IsFinite(AverageGradePercent.Value) &&
            AverageGradePercent.Value >= 0 &&
            AverageGradePercent.Value <= 100)
        {
            return AverageGradePercent.Value;
        }

        // With a truncated history the Routes list is partial, so no average is built from it and
        // the result is null.
        if (HistoryTruncated)
        {
            return null;
        }

        // Routes may be null after assignment, so it is swapped for an empty array. Null, NaN,
        // infinite and out-of-range grades are dropped before averaging.
        var grades = (Routes ?? [])
            .Select(route => route.GradePercent)
            .Where(grade => grade.HasValue &&
                            double.IsFinite(grade.Value) &&
                            grade.Value >= 0 &&
                            grade.Value <= 100)
            .Select(grade => grade!.Value)
            .ToArray();
        // Example: route grades 80, null, 120 and 90 leave 80 and 90, so the result is 85; if all
        // are dropped the result is null rather than 0.
        return grades.Length == 0 ? null : grades.Average();
    }
}

public sealed class CareerAuthorityLeaderboardMastery
{
    public string AirlineId { get; set; } = string.Empty;
    public int CompletedLegs { get; set; }
}

public sealed class CareerAuthorityLeaderboardRoute
{
    public string DepartureAirport { get; set; } = string.Empty;
    public string ArrivalAirport { get; set; } = string.Empty;
    public string AirlineId { get; set; } = string.Empty;
    public double? GradePercent { get; set; }
    public DateTime? SettledAtUtc { get; set; }
}

public sealed class CareerAuthorityLogbookEntry
{
    public string FlightId { get; set; } = string.Empty;
    public string LogbookEntryId { get; set; } = string.Empty;
    public string AirlineId { get; set; } = string.Empty;
    public string? OperatorIcao { get; set; }
    public string? EmployerId { get; set; }
    public string? ServiceType { get; set; }
    public string? MissionType { get; set; }
    /// <summary>
    /// Defaults to 1. ToFlight keeps this value only when WorldEvent.IsRewardMultiplier accepts it
    /// and falls back to 1 otherwise.
    /// </summary>
    public int EventRewardMultiplier { get; set; } = 1;
    public int EventXpBonus { get; set; }
    public long EventMoneyBonusCents { get; set; }
    public string? WorldEventId { get; set; }
    public string? ArchivePackId { get; set; }
    public string FlightNumber { get; set; } = string.Empty;
    public string AircraftType { get; set; } = string.Empty;
    public string DetectedAircraftTitle { get; set; } = string.Empty;
    public string SwitchProviderFamily { get; set; } = string.Empty;
    public string DepartureAirport { get; set; } = string.Empty;
    public string ArrivalAirport { get; set; } = string.Empty;
    public int DistanceNm { get; set; }
    public double ScheduledDurationMinutes { get; set; }
    public double? GradePercent { get; set; }
    /// <summary>
    /// Parsed case-insensitively into FlightFailureTier by ToFlight; the default text is "Clean".
    /// </summary>
    public string FailureTier { get; set; } = "Clean";
    public bool AircraftMatchBonus { get; set; }
    public int AircraftMatchSamples { get; set; }
    public string AircraftMatchTier { get; set; } = "Unknown";
    public int AircraftObservedSamples { get; set; }
    public int AircraftMatchXpBonus { get; set; }
    public long AircraftMatchMoneyBonusCents { get; set; }
    public bool WasDiversion { get; set; }
    public string VerificationStatus { get; set; } = string.Empty;
    public bool CompetitiveEligible { get; set; }
    public string ZeroAwardReason { get; set; } = string.Empty;
    public long ActiveSeconds { get; set; }
    public double? RewardFactor { get; set; }
    public double? RouteCoverage { get; set; }
    public bool UpgradeRequired { get; set; }
    public bool Compensated { get; set; }
    public int CompensationAwardedXp { get; set; }
    public long CompensationAwardedMoneyCents { get; set; }
    public string CompensationReason { get; set; } = string.Empty;
    public Melsavio.Models.AuthoritativeGradeBreakdown? AuthoritativeBreakdown { get; set; }
    public Melsavio.Models.AuthoritativeLandingSummary? LandingSummary { get; set; }
    public int AwardedXp { get; set; }
    public long AwardedMoneyCents { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? SettledAtUtc { get; set; }
    public bool IsCustomFlight { get; set; }
    public bool UseContractGig { get; set; }

    /// <summary>
    /// Builds a Flight that is always marked completed, awarded and settlement-applied, with the
    /// given userId. Times, durations, counts and money come from this entry after each is clamped
    /// to a fixed range. Negative cents become zero, and cents are divided by 100 into decimal
    /// amounts.
    /// </summary>
    public Melsavio.Models.Flight ToFlight(string userId)
    {
        // Uses the settle time in UTC when present, else the current UTC time, so completedAt is
        // never null.
        var completedAt = SettledAtUtc?.ToUniversalTime() ?? DateTime.UtcNow;
        // Active time is held to 1 through 172800 seconds (two days): 0 becomes 1 and 200000
        // becomes 172800.
        var observedSeconds = Math.Clamp(ActiveSeconds, 1L, (long)TimeSpan.FromDays(2).TotalSeconds);
        // Without a start time, departure is worked back from completion. Example: completed at
        // 12:00 with 3600 observed seconds gives a departure of 11:00.
        var departureAt = StartedAtUtc?.ToUniversalTime() ??
            completedAt.AddSeconds(-observedSeconds);
        // Scheduled duration is held to 5 through 2880 minutes, so a 0 or negative value becomes 5
        // minutes, and ScheduledArrival is departure plus this span.
        var scheduledDuration = TimeSpan.FromMinutes(
            Math.Clamp(ScheduledDurationMinutes, 5, TimeSpan.FromDays(2).TotalMinutes));
        // A blank LogbookEntryId falls back to "authority_" plus FlightId; otherwise the trimmed
        // entry id is used.
        var safeFlightId = string.IsNullOrWhiteSpace(LogbookEntryId) ? $"authority_{FlightId}" : LogbookEntryId.Trim();
        // The parse result is ignored. On unparseable text failureTier keeps the enum's default
        // (zero) value rather than failing.
        Enum.TryParse<Melsavio.Models.FlightFailureTier>(FailureTier, true, out var failureTier);
        // A parsed tier is written back through ToString, so "exact" becomes "Exact". Unparseable
        // text becomes the Unknown name.
        var matchTier = Enum.TryParse<AircraftMatchTier>(AircraftMatchTier, true, out var parsedMatchTier)
            ? parsedMatchTier.ToString()
            : Melsavio.Services.AircraftMatchTier.Unknown.ToString();
        // Only this pairing of UpgradeRequired and the exact reason text replaces the tier with
        // "UpgradeRequired". That label matches neither Exact nor Family, so both sample splits
        // come out zero.
        if (UpgradeRequired && string.Equals(ZeroAwardReason, "authoritative_telemetry_required", StringComparison.Ordinal))
        {
            matchTier = "UpgradeRequired";
        }
        // Negative observed counts become 0; this value is reported as AircraftMatchSamples
        // whatever the tier.
        var observedMatchSamples = Math.Max(0, AircraftObservedSamples);
        // Matched samples can't exceed observed ones. Example: 55 matched of 40 observed gives 40,
        // and with 0 observed it gives 0.
        var exactSamples = Math.Clamp(AircraftMatchSamples, 0, observedMatchSamples);

        // Event bonuses are held between 0 and the awarded amount: an EventXpBonus of 500 on 300
        // awarded XP becomes 300. Distance is held to 10 through 12000 nm. A grade that is null,
        // NaN or outside 0..100 is stored as -1. Route coverage and reward factor map NaN,
        // infinity and null to 0 and clamp the rest to 0..1. Breakdown and landing summary are
        // cloned, not shared. Matched samples go to the exact or family count according to
        // matchTier, and the other count gets 0.
        return new Melsavio.Models.Flight
        {
            Id = safeFlightId,
            WorldEventId = WorldEventId,
            EventRewardMultiplier = Melsavio.Models.WorldEvent.IsRewardMultiplier(EventRewardMultiplier) ? EventRewardMultiplier : 1,
            EventXpBonus = Math.Clamp(EventXpBonus, 0, Math.Max(0, AwardedXp)),
            EventMoneyBonus = (decimal)Math.Clamp(EventMoneyBonusCents, 0L, Math.Max(0L, AwardedMoneyCents)) / 100m,
            UserId      = userId,
            AirlineId   = AirlineId,
            OperatorIcao = OperatorIcao,
            EmployerId = EmployerId,
            ServiceType = ServiceType,
            MissionType = MissionType,
            ArchiveRoutePackId = string.IsNullOrWhiteSpace(ArchivePackId) ? null : ArchivePackId.Trim(),
            FlightNumber = FlightNumber,
            AircraftType = AircraftType,
            DetectedAircraftTitle = DetectedAircraftTitle ?? string.Empty,
            DetectedAircraftProviderFamily = SwitchProviderFamily ?? string.Empty,
            DepartureAirport = DepartureAirport,
            ArrivalAirport = ArrivalAirport,
            Distance = Math.Clamp(DistanceNm, 10, 12000),
            ScheduledDuration = scheduledDuration,
            ScheduledDeparture = departureAt,
            ScheduledArrival = departureAt.Add(scheduledDuration),
            ActualDeparture = departureAt,
            ActualArrival = completedAt,
            Status      = Melsavio.Models.FlightStatus.Completed,
            AwardedGradePercent = GradePercent is >= 0 and <= 100 ? GradePercent.Value : -1,
            FailureTier = failureTier,
            WasDiversion = WasDiversion,
            AwardedXP   = Math.Max(0, AwardedXp),
            AwardedSalary = (decimal)Math.Max(0L, AwardedMoneyCents) / 100m,
            IsAwarded   = true,
            RewardCreditPending = false,
            CareerSettlementPending = false,
            CareerSettlementApplied = true,
            AuthorityStartConfirmed = true,
            AuthorityFlightAttemptId = FlightId,
            AuthorityVerificationStatus = VerificationStatus ?? string.Empty,
            AuthorityUpgradeRequired = UpgradeRequired,
            AuthorityZeroAwardReason = ZeroAwardReason ?? string.Empty,
            WasRewardCompensated = Compensated,
            CompensationAwardedXP = Math.Max(0, CompensationAwardedXp),
            CompensationAwardedSalary = (decimal)Math.Max(0L, CompensationAwardedMoneyCents) / 100m,
            CompensationReason = CompensationReason ?? string.Empty,
            AuthorityGradeBreakdown = AuthoritativeBreakdown?.Clone(),
            AuthorityLandingSummary = LandingSummary?.Clone(),
            ObservedActiveFlightSeconds = observedSeconds,
            ObservedRouteCoverage = RouteCoverage is double.NaN or double.PositiveInfinity or double.NegativeInfinity
                ? 0
                : Math.Clamp(RouteCoverage ?? 0, 0, 1),
            RewardFactor = RewardFactor is double.NaN or double.PositiveInfinity or double.NegativeInfinity
                ? 0
                : Math.Clamp(RewardFactor ?? 0, 0, 1),
            AircraftMatchTier = matchTier,
            AircraftMatchSamples = observedMatchSamples,
            AircraftMatchExactSamples = string.Equals(matchTier, Melsavio.Services.AircraftMatchTier.Exact.ToString(), StringComparison.OrdinalIgnoreCase)
                ? exactSamples
                : 0,
            AircraftMatchFamilySamples = string.Equals(matchTier, Melsavio.Services.AircraftMatchTier.Family.ToString(), StringComparison.OrdinalIgnoreCase)
                ? exactSamples
                : 0,
            AircraftMatchXpBonus = Math.Max(0, AircraftMatchXpBonus),
            AircraftMatchMoneyBonus = (decimal)Math.Max(0L, AircraftMatchMoneyBonusCents) / 100m,
            IsCustomFlight = IsCustomFlight,
            IsGuestContractFlight = UseContractGig
        };
    }
}
