/*
 * Holds one pilot's career as server-side state. The JsonIgnore members stay inside the server,
 * and the remaining properties serialize as the authority object that Envelope returns alongside
 * archive entitlements and pending notices. Touch increments Version after a change, and
 * DropExpired removes lapsed offers and a lapsed XP boost against a given time. RosterFlight.From
 * reads one flight from JSON, upper-casing airport codes and clamping distance, duration and tier
 * into fixed ranges. Roster and ActiveFlight turn that state into anonymous snapshot and receipt
 * objects for responses, linking an active flight to a roster when the roster ids match.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Melsavio.BackendStandIn;

/// <summary>
/// One pilot's server-side career: the CareerAuthorityState the app copies into its User
/// (property names as the app reads them), plus what the server keeps for itself.
/// </summary>
public sealed class Career
{
    [JsonIgnore] public string Uid { get; init; } = "";
    [JsonIgnore] public long MoneyCents { get; set; }
    [JsonIgnore] public List<string> ArchiveEntitlements { get; } = [];
    [JsonIgnore] public Dictionary<string, Roster> Rosters { get; } = new(StringComparer.OrdinalIgnoreCase);
    [JsonIgnore] public ActiveFlight? Active { get; set; }
    [JsonIgnore] public Dictionary<string, JsonObject> Settlements { get; } = new(StringComparer.Ordinal);
    [JsonIgnore] public List<JsonObject> Logbook { get; } = [];
    [JsonIgnore] public HashSet<string> Operations { get; } = new(StringComparer.Ordinal);
    [JsonIgnore] public List<string> CompletedEventIds { get; } = [];
    [JsonIgnore] public Dictionary<string, int> AircraftUse { get; } = new(StringComparer.OrdinalIgnoreCase);
    [JsonIgnore] public double GradeSum { get; set; }
    [JsonIgnore] public int CurrentStreak { get; set; }
    [JsonIgnore] public long LongestFlightSeconds { get; set; }

    public long Version { get; set; } = 1;
    public int Xp { get; set; }
    public int Level { get; set; } = 2;
    public string TotalEarnings => (MoneyCents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    public string? CurrentAirlineId { get; set; }
    public int? CurrentAirlineTier { get; set; }
    public DateTime? EmploymentStartUtc { get; set; }
    public long RosterResetVersion { get; set; }
    public double Reputation { get; set; } = 50d;
    public DateTime? LastApplicationUtc { get; set; }
    public DateTime? LastRejectionUtc { get; set; }
    public Dictionary<string, DateTime> RejectionCooldownsByAirlineUtc { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int LegsAtCurrentAirline { get; set; }
    public int CompletedFlightCount { get; set; }
    public long TotalFlightSeconds { get; set; }
    public double? AverageGradePercent => CompletedFlightCount == 0 ? null : Math.Round(GradeSum / CompletedFlightCount, 2);
    public string RecruitingOperationPreference { get; set; } = "all";
    public Dictionary<string, int> MasteryAirlineLegCounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> MasteryArchiveLegCounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int EmploymentConnections { get; set; }
    public int XpBoostOneDayCount { get; set; }
    public int XpBoostThreeDayCount { get; set; }
    public int XpBoostSevenDayCount { get; set; }
    public int XpBoostThirtyDayCount { get; set; }
    public int ContractGigFiveLegCount { get; set; }
    public int ContractGigTenLegCount { get; set; }
    public int ContractGigLegBalance { get; set; }
    public XpBoost? ActiveXpBoost { get; set; }
    public bool PaymentHold { get; set; }
    public object PaymentDebt { get; } = new { moneyCents = 0 };
    public List<string> OwnedCosmeticIds { get; } = [];
    public int CosmeticAuthorityVersion { get; set; } = 1;
    public List<Offer> Offers { get; } = [];
    public List<Notice> PendingNotices { get; } = [];

    /// <summary>Level from XP, the thresholds of User.LevelForXP (2 JFO, 3 FO, 4 SFO, 6 Captain, 7 Chief).</summary>
    public static int LevelForXp(int xp) => xp switch
    {
        >= 130000 => 7,
        >= 60000 => 6,
        >= 20000 => 4,
        >= 5000 => 3,
        _ => 2
    };

    /// <summary>Highest airline star tier a pilot of this level is hired at.</summary>
    [JsonIgnore] public int MaximumHiringTier => Level switch { >= 6 => 5, 4 => 4, 3 => 3, _ => 2 };

    public void Touch() => Version++;

    public object Envelope() => new
    {
        authority = this,
        archiveEntitlements = ArchiveEntitlements,
        pendingNotices = PendingNotices
    };

    public void DropExpired(DateTime now)
    {
        Offers.RemoveAll(o => o.ExpiresUtc <= now);
        if (ActiveXpBoost?.ExpiresUtc <= now) ActiveXpBoost = null;
    }
}

public sealed class XpBoost
{
    public double Multiplier { get; set; } = 2d;
    public DateTime? StartedUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
}

public sealed class Offer
{
    public string Id { get; set; } = "";
    public string AirlineId { get; set; } = "";
    public int AirlineTier { get; set; }
    public string SourceNote { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
}

public sealed class Notice
{
    public int Generation { get; set; } = 1;
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string OfferId { get; set; } = "";
    public string AirlineId { get; set; } = "";
    public int Quantity { get; set; }
    public int FlightCount { get; set; }
    public int AwardedXp { get; set; }
    public long AwardedMoneyCents { get; set; }
}

public sealed class Roster
{
    public string ContextKey { get; set; } = "";
    public string ContextId { get; set; } = "";
    public string RosterId { get; set; } = "";
    public string ScheduleId { get; set; } = "";
    public long Revision { get; set; }
    public long RosterResetVersion { get; set; }
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public List<RosterFlight> Flights { get; } = [];

    public object Snapshot(ActiveFlight? active) => new
    {
        revision = Revision,
        rosterResetVersion = RosterResetVersion,
        nextIndex = Flights.FindIndex(f => f.Status is "scheduled" or "started") is var i and >= 0 ? i : (int?)null,
        activeFlightId = active?.RosterId == RosterId ? active.RosterFlightId : null,
        activeDispatch = active?.RosterId == RosterId
            ? new
            {
                flightAttemptId = active.FlightAttemptId,
                rosterFlightId = active.RosterFlightId,
                upgradeRequired = false,
                startedAtUtc = active.StartedAtUtc,
                telemetryContract = active.Contract,
                telemetryGeneration = active.Generation
            }
            : null,
        flights = Flights.Select((f, index) => f.Snapshot(index)).ToArray(),
        contextId = ContextId,
        contextKey = ContextKey,
        rosterId = RosterId,
        updatedAtUtc = UpdatedAtUtc
    };

    public object Receipt(long feeCents = 0) => new
    {
        contextId = ContextId,
        rosterId = RosterId,
        rosterFlightId = Flights.FirstOrDefault(f => f.Status == "scheduled")?.Id,
        revision = Revision,
        feeCents
    };
}

public sealed class RosterFlight
{
    public string Id { get; set; } = "";
    public string Dep { get; set; } = "";
    public string Arr { get; set; } = "";
    public string FlightNumber { get; set; } = "";
    public string Aircraft { get; set; } = "";
    public int DistanceNm { get; set; }
    public double DurationMinutes { get; set; }
    public DateTime? ScheduledDepartureUtc { get; set; }
    public DateTime? ScheduledArrivalUtc { get; set; }
    public string AirlineId { get; set; } = "";
    public int Tier { get; set; } = 1;
    public string? ArchivePackId { get; set; }
    public bool Guest { get; set; }
    public bool Custom { get; set; }
    public string? EventId { get; set; }
    public string? FeeReceiptId { get; set; }
    public string Status { get; set; } = "scheduled";

    public static RosterFlight From(JsonObject f, string fallbackAirline) => new()
    {
        Id = f.Str("id") ?? Ids.Hex32(),
        Dep = (f.Str("dep") ?? "").Trim().ToUpperInvariant(),
        Arr = (f.Str("arr") ?? "").Trim().ToUpperInvariant(),
        FlightNumber = f.Str("fn") ?? "",
        Aircraft = f.Str("ac") ?? "",
        DistanceNm = (int)Math.Clamp(f.Long("dist") ?? 10, 10, 12000),
        DurationMinutes = Math.Clamp(f.Double("dur") ?? 5, 5, 2880),
        ScheduledDepartureUtc = DateTime.TryParse(f.Str("sdep"), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var sdep) ? sdep : null,
        ScheduledArrivalUtc = DateTime.TryParse(f.Str("sarr"), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var sarr) ? sarr : null,
        AirlineId = string.IsNullOrWhiteSpace(f.Str("airlineId")) ? fallbackAirline : f.Str("airlineId")!.Trim(),
        Tier = (int)Math.Clamp(f.Long("tier") ?? 1, 1, 5),
        ArchivePackId = f.Str("archiveRoutePackId"),
        Guest = f.Bool("guest"),
        Custom = f.Bool("customFlight"),
        EventId = f.Str("eventId"),
        FeeReceiptId = f.Str("feeReceiptId")
    };

    public object Snapshot(int position) => new
    {
        rosterFlightId = Id,
        worldEventId = EventId,
        departureAirport = Dep,
        arrivalAirport = Arr,
        flightNumber = FlightNumber,
        aircraftType = Aircraft,
        airlineId = AirlineId,
        distanceNm = DistanceNm,
        scheduledDurationMinutes = DurationMinutes,
        scheduledDepartureUtc = ScheduledDepartureUtc,
        scheduledArrivalUtc = ScheduledArrivalUtc,
        airlineTier = Tier,
        status = Status,
        archivePackId = ArchivePackId,
        useContractGig = Guest,
        isCustomFlight = Custom,
        customFeeReceiptId = FeeReceiptId,
        position
    };
}

public sealed class ActiveFlight
{
    public string FlightAttemptId { get; set; } = "";
    public string RosterContextKey { get; set; } = "";
    public string RosterContextId { get; set; } = "";
    public string RosterId { get; set; } = "";
    public string RosterFlightId { get; set; } = "";
    public string Contract { get; set; } = "";
    public string Generation { get; set; } = "";
    public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;
    public int Level { get; set; }
    public required RosterFlight Flight { get; init; }
    public int LastBatchSequence { get; set; }
    public long LastSequence { get; set; }
    public long LastSampleAtMs { get; set; }
    public int SampleCount { get; set; }
    public JsonObject? LastSample { get; set; }
    public bool TakeoffRecorded { get; set; }
    public bool LandingRecorded { get; set; }

    public object Receipt() => new
    {
        recoverable = true,
        flightAttemptId = FlightAttemptId,
        rosterContextKey = RosterContextKey,
        rosterContextId = RosterContextId,
        rosterId = RosterId,
        rosterFlightId = RosterFlightId,
        departureAirport = Flight.Dep,
        arrivalAirport = Flight.Arr,
        airlineId = Flight.AirlineId,
        flightNumber = Flight.FlightNumber,
        aircraftType = Flight.Aircraft,
        telemetryContract = Contract,
        telemetryGeneration = Generation,
        worldEventId = Flight.EventId,
        expired = false,
        upgradeRequired = false,
        repairRequired = false,
        retryable = false,
        freshStartRequired = false,
        repairAction = "",
        settlementRequestId = "",
        rewardBlockedReason = "",
        settlementState = "",
        settlementPendingReason = "",
        distanceNm = Flight.DistanceNm,
        scheduledDurationMinutes = Flight.DurationMinutes,
        airlineTier = Flight.Tier,
        startedAtUtc = StartedAtUtc,
        status = "started",
        archivePackId = Flight.ArchivePackId,
        useContractGig = Flight.Guest,
        isCustomFlight = Flight.Custom,
        customFeeReceiptId = Flight.FeeReceiptId,
        routeGreatCircleNm = (double)Flight.DistanceNm,
        pilotLevelAtUse = Level
    };
}
