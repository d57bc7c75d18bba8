/*
 * Holds one flight's record: the planned route and schedule, reference airport coordinates, reward
 * receipts and settlement state from the authority, and many read-only properties that turn those
 * fields into UI text. Properties marked JsonIgnore stay out of JSON. Derived properties consult
 * the world-event, division and airline catalogs on every read. Economy-based estimates stand in
 * until IsAwarded is set; after that, the stored awarded salary is shown. StartFlight and
 * CompleteFlight move Status and stamp the actual times, and a separate struct carries a single
 * simulator telemetry sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Melsavio.Services;

namespace Melsavio.Models;

/// <summary>
/// A latitude/longitude pair in degrees; as a record it has value equality, so two coordinates with
/// the same numbers compare equal.
/// </summary>
public record FlightCoordinate(double Latitude, double Longitude)
{
    /// <summary>
    /// Valid means finite, within ±90 latitude and ±180 longitude, and not within 0.0001 of zero on
    /// both axes, so (0, 0) counts as unset while (0, 10) passes.
    /// </summary>
    public bool IsValid =>
        double.IsFinite(Latitude) && double.IsFinite(Longitude) &&
        Math.Abs(Latitude) <= 90d && Math.Abs(Longitude) <= 180d &&
        (Math.Abs(Latitude) > 0.0001d || Math.Abs(Longitude) > 0.0001d);
}

public class Flight
{
    public string Id { get; set; } = string.Empty;
    
    public long RosterResetVersion { get; set; }

    private string _flightNumber = string.Empty;
    [System.ComponentModel.DataAnnotations.Required]
    public string FlightNumber
    {
        get => _flightNumber;
        // Every assignment, including JSON deserialisation through this setter, is normalised, so
        // the stored value never starts with one of the three prefixes below.
        set => _flightNumber = NormalizeLegacyCallsign(value);
    }

    /// <summary>
    /// Replaces a matching prefix, compared case-insensitively, with its three-letter code and
    /// keeps the rest, e.g. "hist_twa123" becomes "TWA123"; null becomes an empty string and other
    /// values pass through unchanged.
    /// </summary>
    public static string NormalizeLegacyCallsign(string? value)
    {
        string callsign = value ?? string.Empty;
        const string pan = "HIST_PAN_AM";
        if (callsign.StartsWith(pan, StringComparison.OrdinalIgnoreCase))
            return "PAA" + callsign[pan.Length..];

        const string twa = "HIST_TWA";
        if (callsign.StartsWith(twa, StringComparison.OrdinalIgnoreCase))
            return "TWA" + callsign[twa.Length..];

        const string usair = "HIST_US_AIRWAYS";
        if (callsign.StartsWith(usair, StringComparison.OrdinalIgnoreCase))
            return "USA" + callsign[usair.Length..];

        return callsign;
    }

    [System.ComponentModel.DataAnnotations.Required]
    public string DepartureAirport { get; set; } = string.Empty;
    
    [System.ComponentModel.DataAnnotations.Required]
    public string ArrivalAirport { get; set; } = string.Empty;

    public string DepartureCity { get; set; } = string.Empty;
    public string ArrivalCity { get; set; } = string.Empty;

    // Independent signed-out coordinate provenance. Values are captured when the pilot
    // selects the airport pair; observed telemetry may refine the route lifecycle but
    // is never written back into these reference coordinates.
    public FlightCoordinate? DepartureCoordinate { get; set; }
    public FlightCoordinate? ArrivalCoordinate { get; set; }

    /// <summary>
    /// Picks the saved coordinate for whichever endpoint matches icao case-insensitively, with
    /// departure winning if both match. Outputs fall back to 0 when no coordinate is saved. The
    /// result is true only for a coordinate that passes IsValid, so a stored (0, 0) reports false
    /// even though its values are written out.
    /// </summary>
    public bool TryGetSavedAirportCoordinates(string icao, out double latitude, out double longitude)
    {
        var coordinate = string.Equals(icao, DepartureAirport, StringComparison.OrdinalIgnoreCase)
            ? DepartureCoordinate
            : string.Equals(icao, ArrivalAirport, StringComparison.OrdinalIgnoreCase)
                ? ArrivalCoordinate
                : null;
        latitude = coordinate?.Latitude ?? 0;
        longitude = coordinate?.Longitude ?? 0;
        return coordinate?.IsValid ?? false;
    }

    public string AircraftType { get; set; } = string.Empty;

    [JsonIgnore]
    public string AircraftDisplay
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(AircraftType)) return AircraftType;
            // A blank type reads "Any aircraft" on world-event flights and a dash elsewhere.
            return IsWorldEvent ? "Any aircraft" : "—";
        }
    }

    public DateTime ScheduledDeparture { get; set; }
    public DateTime ScheduledArrival { get; set; }
    public TimeSpan ScheduledDuration { get; set; }

    public DateTime? ActualDeparture { get; set; }
    public DateTime? ActualArrival { get; set; }
    /// <summary>
    /// Null whenever either actual time is missing, because subtraction on nullable DateTime lifts
    /// to null.
    /// </summary>
    public TimeSpan? ActualDuration => ActualArrival - ActualDeparture;

    public decimal HourlyRate { get; set; } = 25.00m;
    public int Distance { get; set; } // in nautical miles
    public double? RouteGreatCircleNm { get; set; }
    public string? GradingPolicyVersion { get; set; }
    public string? GradingPolicySource { get; set; }
    public int? PilotLevelAtUse { get; set; }
    
    public FlightStatus Status { get; set; }

    public string? SimBriefRouteJson { get; set; }
    public DateTime? SimBriefGeneratedUtc { get; set; }
    public string? SimBriefDepRunway { get; set; }
    public string? SimBriefArrRunway { get; set; }

    public string? UserId { get; set; }
    public string? AirlineId { get; set; }
    public string? OperatorIcao { get; set; }
    public string? EmployerId { get; set; }
    /// <summary>Owner-owned logistics classification (passenger/cargo); defaults to passenger behavior.</summary>
    public string? ServiceType { get; set; }
    /// <summary>Authority-owned operating-model classification (scheduled/charter); null is immutable scheduled history behavior.</summary>
    public string? MissionType { get; set; }
    /// <summary>
    /// A blank ServiceType falls back to the airline's classification and yields only "cargo" or
    /// "passenger"; an explicit value is returned as stored, with its own casing.
    /// </summary>
    [JsonIgnore]
    public string EffectiveServiceType =>
        string.IsNullOrWhiteSpace(ServiceType)
            ? AirlineOperationClassifier.Classify(AirlineId, null, null) == AirlineOperationType.Cargo
                ? "cargo"
                : "passenger"
            : ServiceType;
    /// <summary>Derived behavioral flag; the persisted charter contract itself is MissionType.</summary>
    [JsonIgnore]
    public bool IsCharterMission =>
        string.Equals(
            MissionType ?? AirlineDivisionCatalog.Current.MissionTypeFor(AirlineId),
            "charter",
            StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// IsCharterMission consults the division catalog only when MissionType is null, so an empty
    /// MissionType counts as set and reads as scheduled; the comparison with "charter" ignores
    /// case.
    /// </summary>
    [JsonIgnore]
    public string MissionTypeDisplay => IsCharterMission ? "Charter mission" : "Scheduled flight";
    
    public bool IsGuestContractFlight { get; set; } = false;
    public bool IsCustomFlight { get; set; } = false;

    public string? WorldEventId { get; set; }
    /// <summary>
    /// Resolved by scanning the event catalog for a matching AuthorityId on every read.
    /// IsWorldEvent and the event text properties below repeat that scan and give false or empty
    /// strings when nothing matches.
    /// </summary>
    [JsonIgnore] public WorldEvent? WorldEvent => Services.F1EventCatalog.Events.FirstOrDefault(e => e.AuthorityId == WorldEventId);
    [JsonIgnore] public bool IsWorldEvent => WorldEvent != null;
    [JsonIgnore] public bool IsFormula1Event => WorldEvent?.IsFormula1 ?? false;
    [JsonIgnore] public string EventName => WorldEvent?.Name ?? string.Empty;
    [JsonIgnore] public string EventCategory => WorldEvent?.CategoryName ?? string.Empty;
    [JsonIgnore] public string EventDateAndVenue => WorldEvent is { } e ? $"{e.DateLabel} · {e.Venue}" : string.Empty;
    // Authority-time copy only: local display must not invent a UTC/timezone edge.
    [JsonIgnore] public string EventRewardWindowLabel => WorldEvent is { } e ? $"First qualifying completion. {e.FlightWindowDetails}" : string.Empty;
    public int EventRewardMultiplier { get; set; } = 1;
    public int EventXpBonus { get; set; }
    public decimal EventMoneyBonus { get; set; }
    /// <summary>
    /// True only when the multiplier passes WorldEvent.IsRewardMultiplier and at least one of the
    /// XP or money bonuses is positive.
    /// </summary>
    [JsonIgnore] public bool HasEventRewardBonus => WorldEvent.IsRewardMultiplier(EventRewardMultiplier) &&
        (EventXpBonus > 0 || EventMoneyBonus > 0m);

    /// <summary>The purchased archive pack whose stats tuning is applied on save; null for live flights. Carried onto the row so History can render the right scenery and a period airshow.</summary>
    public string? ArchiveRoutePackId { get; set; }
    /// <summary>
    /// When non-blank, this name wins over any airline lookup in AirlineName.
    /// </summary>
    public string? AirlineNameSnapshot { get; set; }
    public int? RewardStarTierOverride { get; set; }
    public int? RewardRankOverride { get; set; }
    /// <summary>
    /// An override tier is clamped between OneStar and FiveStar, so an out-of-range number lands on
    /// the nearer end. Without an override, the tier comes from the airline matching AirlineId, or
    /// OneStar if none matches.
    /// </summary>
    public AirlineStarRating EmployerTier =>
        RewardStarTierOverride is { } tier
            ? (AirlineStarRating)Math.Clamp(tier, (int)AirlineStarRating.OneStar, (int)AirlineStarRating.FiveStar)
            : Airline.GetAllAirlines().FirstOrDefault(a => a.MatchesId(AirlineId))?.StarRating
              ?? AirlineStarRating.OneStar;
    /// <summary>
    /// With no override, or a number outside the PilotLevel enum, the rank falls back to Chief; a
    /// defined number is cast directly.
    /// </summary>
    public PilotLevel EmployerRank =>
        RewardRankOverride == 1
            ? PilotLevel.JuniorFirstOfficer // Preserve pre-rename Probation receipts.
            : RewardRankOverride is { } rank && Enum.IsDefined(typeof(PilotLevel), rank)
                ? (PilotLevel)rank
                : PilotLevel.Chief;

    // The below serve as the "reward before grading" and "grading outcome" fetches/snapshots
    public int BaseXP => Economy.BaseXp(Distance);
    /// <summary>
    /// Reads the stored receipt directly, so it stays 0 until AwardedXP is written, unlike
    /// ActualEarnings, which falls back to an estimate.
    /// </summary>
    public int ActualXP => AwardedXP;
    // Estimates salary before grading math is applied.
    public decimal BaseEarnings => Economy.SalaryForFlight(
        EmployerTier,
        Distance, 75d, EmployerRank
    );

    // Final receipts (written by the store once, at save time; reloads read them back so they never drift).
    public decimal ActualEarnings => IsAwarded ? AwardedSalary : BaseEarnings;
    public int AwardedXP { get; set; }
    public int OnTimeBonus { get; set; }
    public int LandingQualityBonus { get; set; }
    public int GradingBonusXP { get; set; }
    public decimal GradingBonusMoney { get; set; }
    public bool HasAircraftMatchBonus => AircraftMatchXpBonus > 0 || AircraftMatchMoneyBonus > 0m;
    /// <summary>
    /// Both parts are shown whenever either is positive, e.g. 120 XP with 45.5 money renders "+120
    /// XP / +$45.50"; otherwise the text is "--".
    /// </summary>
    public string AircraftMatchBonusDisplay => HasAircraftMatchBonus
        ? $"+{AircraftMatchXpBonus:N0} XP / +${AircraftMatchMoneyBonus:N2}"
        : "--";
    public int AircraftMatchSamples { get; set; }
    public int AircraftMatchExactSamples { get; set; }
    public int AircraftMatchFamilySamples { get; set; }
    public int AircraftMatchXpBonus { get; set; }
    public decimal AircraftMatchMoneyBonus { get; set; }
    public decimal AwardedSalary { get; set; }
    /// <summary>
    /// Switches ActualEarnings and TotalEarnings from the Economy estimate to AwardedSalary.
    /// </summary>
    public bool IsAwarded { get; set; }
    /// <summary>
    /// Any one of this flag, AuthoritySettlementRepairRequired, or a "pending_repair" settlement
    /// state marks a completed flight as pending verification.
    /// </summary>
    public bool RewardCreditPending { get; set; }
    public bool AuthorityStartConfirmed { get; set; }
    public bool AuthorityRecoveryOnly { get; set; }
    [JsonIgnore]
    public bool AuthorityActiveReceiptExpired { get; set; }
    public bool AuthorityUpgradeRequired { get; set; }
    public bool AuthoritySettlementEvidenceAccepted { get; set; }
    public bool AuthoritySettlementRepairRequired { get; set; }
    public string AuthorityFlightAttemptId { get; set; } = string.Empty;
    public string AuthorityTelemetryGeneration { get; set; } = string.Empty;
    public string AuthorityRestartRequestId { get; set; } = string.Empty;
    public string AuthoritySettlementRequestId { get; set; } = string.Empty;
    /// <summary>Exact absolute bytes last accepted by the configured authority's flights/reserve endpoint.</summary>
    public string RecordedFlightQuote { get; set; } = string.Empty;
    public string AuthorityAbandonmentRequestId { get; set; } = string.Empty;
    public string AuthorityVerificationStatus { get; set; } = string.Empty;
    public string AuthorityZeroAwardReason { get; set; } = string.Empty;
    public string AuthoritySettlementState { get; set; } = string.Empty;
    /// <summary>
    /// Starts true, so a fresh record counts as retryable until a settlement result sets it
    /// otherwise.
    /// </summary>
    public bool AuthoritySettlementRetryable { get; set; } = true;
    public string AuthoritySettlementRepairAction { get; set; } = string.Empty;
    public string AuthoritySettlementReasonCode { get; set; } = string.Empty;
    public string AuthoritySettlementFailureStage { get; set; } = string.Empty;
    public bool WasRewardCompensated { get; set; }
    public string CompensationReason { get; set; } = string.Empty;
    public int CompensationAwardedXP { get; set; }
    public decimal CompensationAwardedSalary { get; set; }
    public AuthoritativeGradeBreakdown? AuthorityGradeBreakdown { get; set; }
    public AuthoritativeLandingSummary? AuthorityLandingSummary { get; set; }
    public long LifecycleRevision { get; set; }
    public string LifecycleOwnerToken { get; set; } = string.Empty;
    public string AuthorityRosterContextKey { get; set; } = string.Empty;
    public string AuthorityRosterId { get; set; } = string.Empty;
    public string CustomFlightFeeReceiptId { get; set; } = string.Empty;
    public double ObservedActiveFlightSeconds { get; set; }
    public double ObservedRouteCoverage { get; set; }
    public double RewardFactor { get; set; } = 1.0;
    public string DetectedAircraftTitle { get; set; } = string.Empty;
    public string DetectedAircraftProviderFamily { get; set; } = string.Empty;
    public string AircraftMatchTier { get; set; } = string.Empty;
    public bool CareerSettlementPending { get; set; }
    public bool CareerSettlementApplied { get; set; }
    public bool IsGuestLegConsumed { get; set; }
    /// <summary>
    /// -1 marks no grade. HasGrade accepts only finite values from 0 to 100, so NaN or 120 also
    /// read as ungraded.
    /// </summary>
    public double AwardedGradePercent { get; set; } = -1.0;
    public bool HasGrade => double.IsFinite(AwardedGradePercent) && AwardedGradePercent >= 0 && AwardedGradePercent <= 100;
    public double DisplayGradePercent => HasGrade ? AwardedGradePercent : -1;
    /// <summary>
    /// Math.Round uses banker's rounding by default, so 87.5 shows "88%" but 86.5 shows "86%".
    /// </summary>
    public string GradeDisplay => HasGrade ? $"{Math.Round(DisplayGradePercent)}%" : "N/A";

    public FlightFailureTier FailureTier { get; set; } = FlightFailureTier.Clean;
    public bool WasAssisted { get; set; }
    public bool WasTimeAccelerated { get; set; }
    public bool WasPaused { get; set; }   // True if the sim was ever observed paused during this flight
    public bool WasDiversion { get; set; }

    // Backwards-compatible properties for existing UI code
    public int TotalXP => AwardedXP;
    /// <summary>
    /// IsAwarded is checked here and again inside ActualEarnings, so the result equals
    /// ActualEarnings: AwardedSalary once awarded, otherwise BaseEarnings.
    /// </summary>
    public decimal TotalEarnings => IsAwarded ? AwardedSalary : ActualEarnings;
    
    // UI Formatted Properties
    public string AirlineName 
    {
        get
        {
            // Resolution order is a non-blank snapshot, then the airline matching AirlineId, then
            // the deterministic pick below.
            if (!string.IsNullOrWhiteSpace(AirlineNameSnapshot)) return AirlineNameSnapshot;
            if (!string.IsNullOrEmpty(AirlineId))
            {
                var name = Airline.GetAllAirlines().FirstOrDefault(a => a.MatchesId(AirlineId))?.Name;
                if (!string.IsNullOrEmpty(name)) return name;
            }

            // Legacy fallback (flights saved before AirlineId was stamped at creation). Deterministic — derived
            // from the record `Id` (or the airport pair when it has none).
            var pool = Airline.GetAllAirlines();
            if (pool.Count == 0) return "—";
            // The record Id seeds the hash when present; otherwise the concatenated airport codes
            // do.
            var key = !string.IsNullOrEmpty(Id) ? Id : (DepartureAirport + ArrivalAirport);
            // The 17/31 string hash wraps silently on overflow in the default unchecked context,
            // and widening to long before Math.Abs keeps int.MinValue from throwing. Example: key
            // "AB" gives 17*31+65 = 592, then 592*31+66 = 18418, and with 5 airlines the index is
            // 18418 % 5 = 3.
            int hash = 17;
            foreach (char c in key)
                hash = hash * 31 + c;
            return pool[(int)(Math.Abs((long)hash) % pool.Count)].Name;
        }
    }
    public string RouteDisplay => $"{DepartureAirport} → {ArrivalAirport}";
    public string DurationDisplay => $"{ScheduledDuration.Hours}h {ScheduledDuration.Minutes}m";
    public string DistanceDisplay => $"{Distance} nm";

    public List<string> DifficultyBadges
    {
        get
        {
            var badges = new List<string>();
            // At most one length badge is added. A duration of 8 hours or more wins over distance,
            // 3000 nm or more is long-haul, 1 to 249 nm is a short hop, and 0 nm gets none; e.g.
            // 200 nm over one hour yields "Short hop".
            if (ScheduledDuration.TotalHours >= 8)
                badges.Add("Ultra long-haul");
            else if (Distance >= 3000)
                badges.Add("Long-haul");
            else if (Distance > 0 && Distance < 250)
                badges.Add("Short hop");

            // Contains uses exact, case-sensitive equality, so "lowi" would not earn the badge.
            string[] hardAirports = ["LOWI", "VQPR", "LFLJ", "TFFJ", "EGLC", "VNLK", "KASE", "MMSD", "SBRJ", "LXGB", "NZQN"];
            if (hardAirports.Contains(DepartureAirport) || hardAirports.Contains(ArrivalAirport))
                badges.Add("Challenging approach");

            return badges;
        }
    }

    /// <summary>
    /// Empty when no badge applies; otherwise badges join with a middle dot, e.g. "Long-haul ·
    /// Challenging approach".
    /// </summary>
    public string DifficultyDisplay => string.Join(" · ", DifficultyBadges);

    /// <summary>
    /// Falls back to the scheduled departure date when the flight has no arrival time.
    /// </summary>
    public string CompletedDateDisplay => (ActualArrival?.ToString("MMM dd, yyyy") ?? ScheduledDeparture.ToString("MMM dd, yyyy"));

    // Awarded rows can have a receipt, lifecycle, or zero reward still pending verification.
    [JsonIgnore]
    public bool IsRewardVerificationPending => IsCompleted
        && (RewardCreditPending || AuthoritySettlementRepairRequired
            || string.Equals(AuthoritySettlementState, "pending_repair", StringComparison.Ordinal));

    /// <summary>
    /// A pending verification overrides any amount; otherwise a zero total shows "--".
    /// </summary>
    public string XpEarnedDisplay => IsRewardVerificationPending
        ? "Pending"
        : TotalXP > 0 ? $"{TotalXP} XP" : "--";
    public string MoneyEarnedDisplay => IsRewardVerificationPending
        ? "Pending"
        : TotalEarnings > 0 ? $"${TotalEarnings:F0}" : "--";
    /// <summary>
    /// ToLocalTime converts the UTC stamp from StartFlight into the machine's time zone, and the
    /// month text follows the current culture.
    /// </summary>
    public string LocalDepartureDisplay => ActualDeparture.HasValue
        ? ActualDeparture.Value.ToLocalTime().ToString("MMM d, yyyy h:mm tt")
        : "--";
    public string LocalArrivalDisplay => ActualArrival.HasValue
        ? ActualArrival.Value.ToLocalTime().ToString("MMM d, yyyy h:mm tt")
        : "--";
    /// <summary>
    /// For a completed flight awaiting settlement, the pending label replaces the status label;
    /// unlisted enum values read "Unknown".
    /// </summary>
    public string StatusDisplay => IsRewardVerificationPending
        ? "⏳ Pending verification"
        : Status switch
    {
        FlightStatus.Scheduled => "⏰ Scheduled",
        FlightStatus.Active => "✈️ Active",
        FlightStatus.InProgress => "🛫 In Progress",
        FlightStatus.Completed => "✅ Completed",
        FlightStatus.Cancelled => "❌ Cancelled",
        _ => "Unknown"
    };

    public bool IsCompleted => Status == FlightStatus.Completed;
    public bool IsActive => Status == FlightStatus.Active || Status == FlightStatus.InProgress;
    public bool IsOnTime
    {
        get
        {
            // False without both actual times or without a positive scheduled duration.
            if (!ActualDuration.HasValue || ScheduledDuration.TotalMinutes <= 0)
                return false;

            // Tolerance is 10% of the scheduled time with a 15-minute floor. With 300 scheduled
            // minutes, ±30 is allowed, so 325 is on time and 335 is not; with 60 minutes, ±15 is
            // allowed.
            double tolerance = Math.Max(15, ScheduledDuration.TotalMinutes * 0.1);
            return Math.Abs(ActualDuration.Value.TotalMinutes - ScheduledDuration.TotalMinutes) <= tolerance;
        }
    }

    /// <summary>
    /// Stamps the departure in UTC and moves straight to InProgress; calling again overwrites the
    /// departure time.
    /// </summary>
    public void StartFlight()
    {
        ActualDeparture = DateTime.UtcNow;
        Status = FlightStatus.InProgress;
    }

    public void CompleteFlight()
    {
        ActualArrival = DateTime.UtcNow;
        // If the flight was never started, departure is backdated by the scheduled duration.
        // ActualDuration then equals ScheduledDuration, so IsOnTime is true whenever that duration
        // is positive.
        if (!ActualDeparture.HasValue)
        {
            ActualDeparture = ActualArrival.Value.Subtract(ScheduledDuration);
        }
        Status = FlightStatus.Completed;
        // The on-time bonus is cleared on every completion, and nothing here recomputes it.
        OnTimeBonus = 0;
    }
}

/// <summary>
/// One simulator telemetry sample: position, altitude, heading, speeds, ground state, fuel and an
/// optional airport ident.
/// </summary>
public struct SimConnectFlightData
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Altitude { get; set; }
    public double Heading { get; set; }
    public double Airspeed { get; set; }
    public double VerticalSpeed { get; set; }
    public bool OnGround { get; set; }
    public double FuelQuantity { get; set; }
    public string? AirportIdent { get; set; }
}
