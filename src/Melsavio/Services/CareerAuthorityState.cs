/*
 * Holds a career snapshot and copies it onto a User through CareerAuthorityState.ApplyTo. ApplyTo
 * skips the whole update when the snapshot's roster reset version is older than the user's.
 * Otherwise it clamps, trims or replaces the values it copies, and it fits the contract-leg
 * balance around legs the user already holds. It also merges incoming offers with the offers the
 * user already has and clears pending requests that the new state settles. The remaining classes
 * carry results, notices, debts, offers and flight data;
 * CareerAuthorityFlightSnapshot.ApplyDispatchSnapshot copies only the present, valid dispatch
 * fields onto a Flight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// Snapshot that ApplyTo turns into User fields. Most numbers here may arrive negative or out of
/// range; ApplyTo clamps them instead of trusting them.
/// </summary>
public sealed class CareerAuthorityState
{
    /// <summary>
    /// Exposed again as Revision, which is left out of JSON so the value is written only once.
    /// </summary>
    public long Version { get; set; }
    public int Xp { get; set; }
    public int Level { get; set; }
    /// <summary>
    /// Kept as text and parsed with invariant culture in ApplyTo. For example "1,234.50" becomes
    /// 1234.50m, and text that cannot be parsed becomes 0.
    /// </summary>
    public string TotalEarnings { get; set; } = "0";
    public string? CurrentAirlineId { get; set; }
    public int? CurrentAirlineTier { get; set; }
    public DateTime? EmploymentStartUtc { get; set; }
    /// <summary>
    /// Compared with the user's own value before anything is applied; a lower value makes ApplyTo
    /// return without changes.
    /// </summary>
    public long RosterResetVersion { get; set; }
    /// <summary>
    /// Starts at the midpoint of the 0–100 range that ApplyTo clamps to.
    /// </summary>
    public double Reputation { get; set; } = 50d;
    public DateTime? LastApplicationUtc { get; set; }
    public DateTime? LastRejectionUtc { get; set; }
    /// <summary>
    /// Keys are matched case-insensitively here, and ApplyTo also trims them and merges duplicates.
    /// </summary>
    public Dictionary<string, DateTime> RejectionCooldownsByAirlineUtc { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public int LegsAtCurrentAirline { get; set; }
    public int CompletedFlightCount { get; set; }
    public long TotalFlightSeconds { get; set; } = 0;
    public double? AverageGradePercent { get; set; }
    public string RecruitingOperationPreference { get; set; } = "all";
    public Dictionary<string, int> MasteryAirlineLegCounts { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> MasteryArchiveLegCounts { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public int EmploymentConnections { get; set; }
    public int XpBoostOneDayCount { get; set; }
    public int XpBoostThreeDayCount { get; set; }
    public int XpBoostSevenDayCount { get; set; }
    public int XpBoostThirtyDayCount { get; set; }
    public int ContractGigFiveLegCount { get; set; }
    public int ContractGigTenLegCount { get; set; }
    /// <summary>
    /// Balance that ApplyTo reduces by the contract legs the user still holds, so those legs are
    /// not counted twice.
    /// </summary>
    public int ContractGigLegBalance { get; set; }
    public CareerAuthorityActiveXpBoost? ActiveXpBoost { get; set; }
    public bool PaymentHold { get; set; }
    public CareerAuthorityPaymentDebt PaymentDebt { get; set; } = new();
    public List<string> OwnedCosmeticIds { get; set; } = [];
    /// <summary>
    /// Owned cosmetics are copied only when this is at least 1, so a snapshot with version 0 keeps
    /// the user's current list.
    /// </summary>
    public int CosmeticAuthorityVersion { get; set; }
    public List<CareerAuthorityOffer> Offers { get; set; } = [];
    public List<CareerAuthorityNotice> PendingNotices { get; set; } = [];

    [JsonIgnore]
    public long Revision
    {
        get => Version;
        set => Version = value;
    }

    /// <summary>
    /// completingContractLegs is the number of held contract legs that are being finished right
    /// now. They stay reserved when the balance shrinks, and values outside 0 to the remaining legs
    /// are clamped.
    /// </summary>
    public void ApplyTo(
        User user,
        int completingContractLegs = 0)
    {
        // A snapshot from before the user's latest roster reset is stale and is ignored entirely,
        // including when user is null.
        if (user == null
            || RosterResetVersion < user.RosterResetVersion)
        {
            return;
        }

        // Strictly newer means the roster was reset since the user was last updated, so the
        // per-roster selections below are cleared.
        bool rosterChanged = RosterResetVersion > user.RosterResetVersion;
        user.RosterResetVersion = Math.Max(0, RosterResetVersion);
        user.CurrentXP = Math.Max(0, Xp);
        // An unsupported stored level falls back to FirstOfficer. XP is assigned first so that
        // UpdateLevelFromXP works from the new XP.
        user.CurrentLevel = User.IsSupportedLevel((PilotLevel)Level)
            ? (PilotLevel)Level
            : PilotLevel.FirstOfficer;
        user.UpdateLevelFromXP();
        // Negative amounts become 0, so a parsed "-5" is stored as 0m.
        user.TotalEarnings = decimal.TryParse(
            TotalEarnings,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out decimal money)
            ? Math.Max(0m, money)
            : 0m;
        user.CurrentAirlineId = string.IsNullOrWhiteSpace(CurrentAirlineId)
            ? null
            : CurrentAirlineId.Trim();
        // A cached airline object that no longer matches the trimmed id is dropped, so it cannot
        // describe a different employer.
        if (user.CurrentAirline != null
            && !user.CurrentAirline.MatchesId(user.CurrentAirlineId))
        {
            user.CurrentAirline = null;
        }
        // After a roster reset the flying selection goes back to the employer, and any active
        // guest or contract-gig commitment is cleared.
        if (rosterChanged)
        {
            user.SelectedFlyingAirlineKey = user.CurrentAirlineId;
            user.ActiveFiveStarGuestAirlineId = null;
            user.ActiveFiveStarGuestFlightsRemaining = 0;
            user.ActiveContractGigLegsCommitted = 0;
        }
        user.Reputation = Math.Clamp(Reputation, 0d, 100d);
        // A missing start date is stored as DateTime.MinValue, not null, because the user field is
        // not nullable.
        user.EmploymentStartDate = EmploymentStartUtc?.ToUniversalTime() ?? DateTime.MinValue;
        user.LastJobApplicationDate = LastApplicationUtc?.ToUniversalTime();
        user.LastRejectionUtc = LastRejectionUtc?.ToUniversalTime();
        // Blank keys are dropped, and keys that differ only by case or surrounding spaces merge
        // into one entry holding the latest time. For example "abc" and " ABC " collapse to a
        // single key with the later of their two timestamps.
        user.RejectionCooldownsByAirlineUtc =
            (RejectionCooldownsByAirlineUtc ?? new())
            .Where(item => !string.IsNullOrWhiteSpace(item.Key))
            .GroupBy(
                item => item.Key.Trim(),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Max(item => item.Value.ToUniversalTime()),
                StringComparer.OrdinalIgnoreCase);
        user.LegsAtCurrentAirline = Math.Max(0, LegsAtCurrentAirline);
        user.AuthoritativeCompletedFlightCount =
            Math.Max(0, CompletedFlightCount);
        user.AuthoritativeTotalFlightSeconds =
            Math.Max(0, TotalFlightSeconds);
        // The grade is kept only when it is finite and within 0–100. NaN, infinity, -1 or 120
        // become null.
        user.AuthoritativeAverageGradePercent =
            AverageGradePercent is double averageGrade
            && double.IsFinite(averageGrade)
            && averageGrade is >= 0d and <= 100d
            ? averageGrade
            : null;
        // The match is exact and case-sensitive, so "Cargo" or any unknown value falls back to
        // "all".
        user.RecruitingOperationPreference =
            RecruitingOperationPreference is "passenger" or "cargo"
            ? RecruitingOperationPreference
            : "all";
        // Set after the flight counters so that the user treats them as authoritative values.
        user.HasAuthoritativeFlightStatistics = true;
        user.ReplaceAuthoritativeMasteryCounts(
            MasteryAirlineLegCounts,
            MasteryArchiveLegCounts);
        user.EmploymentConnections = Math.Max(0, EmploymentConnections);
        user.XpBoostOneDayCount = Math.Max(0, XpBoostOneDayCount);
        user.XpBoostThreeDayCount = Math.Max(0, XpBoostThreeDayCount);
        user.XpBoostSevenDayCount = Math.Max(0, XpBoostSevenDayCount);
        user.XpBoostThirtyDayCount = Math.Max(0, XpBoostThirtyDayCount);
        user.ContractGigFiveLegCount = Math.Max(0, ContractGigFiveLegCount);
        user.ContractGigTenLegCount = Math.Max(0, ContractGigTenLegCount);
        // Five-star guest item counts are not carried in this snapshot and are reset to zero on
        // each apply.
        user.FiveStarGuestOneFlightCount = 0;
        user.FiveStarGuestThreeFlightCount = 0;
        user.FiveStarGuestSevenFlightCount = 0;
        int authoritativeBalance = Math.Max(0, ContractGigLegBalance);
        // Worked example: with 5 legs remaining, 2 completing and an authoritative balance of 1, 2
        // legs are reserved for completion and 3 are available ahead. Because 3 is more than 1,
        // the active gig is cut to 1 + 2 = 3 legs, the committed total becomes completed + 3, and
        // the user's balance becomes 1 − 1 = 0.
        int committedForCompletion = Math.Clamp(
            completingContractLegs,
            0,
            user.ActiveContractGigLegsRemaining);
        int availableAheadOfCompletion = Math.Max(
            0,
            user.ActiveContractGigLegsRemaining - committedForCompletion);
        // The user holds more uncompleted legs than the snapshot's balance covers, so the active
        // commitment shrinks to what the balance plus the completing legs allow.
        if (availableAheadOfCompletion > authoritativeBalance)
        {
            int committedCompleted = user.ActiveContractGigLegsCompleted;
            int committedTotal =
                authoritativeBalance + committedForCompletion;
            user.ActiveFiveStarGuestFlightsRemaining = committedTotal;
            user.ActiveContractGigLegsCommitted =
                committedCompleted + committedTotal;
            availableAheadOfCompletion = authoritativeBalance;
            // Nothing is left to fly, so the gig is closed down completely, along with any flying
            // selection whose key ends in "#gig".
            if (committedTotal == 0)
            {
                user.ActiveFiveStarGuestAirlineId = null;
                user.ActiveContractGigLegsCommitted = 0;
                user.ClearPendingContractGigCompletion();
                if (user.SelectedFlyingAirlineKey?.EndsWith(
                        "#gig",
                        StringComparison.OrdinalIgnoreCase) == true)
                {
                    user.SelectedFlyingAirlineKey = null;
                }
            }
        }
        // Legs the user already holds are taken out of the balance. For example, 2 legs held
        // against a balance of 5 leaves 3 legs free.
        user.ContractGigLegBalance =
            authoritativeBalance - availableAheadOfCompletion;
        // Only a doubling is honoured. A multiplier of 3 becomes 2, while 1.5 or a missing boost
        // becomes 1, because null compared with 2 is false.
        user.ActiveXpBoostMultiplier =
            ActiveXpBoost?.Multiplier >= 2d ? 2d : 1d;
        user.ActiveXpBoostStartedUtc =
            ActiveXpBoost?.StartedUtc?.ToUniversalTime();
        user.ActiveXpBoostExpiresUtc =
            ActiveXpBoost?.ExpiresUtc?.ToUniversalTime();
        user.CareerPaymentHold = PaymentHold;
        // The message is built only while the hold is on; otherwise it is an empty string.
        user.CareerPaymentHoldMessage = PaymentHold
            ? BuildPaymentHoldMessage(PaymentDebt)
            : string.Empty;
        if (CosmeticAuthorityVersion >= 1 && OwnedCosmeticIds != null)
        {
            // Ids that fail IsSafeCosmeticId are dropped, and repeated ids keep only one copy,
            // compared case-sensitively.
            user.OwnedCosmetics = OwnedCosmeticIds
                .Where(id => IsSafeCosmeticId(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
        // A boost that is active and not yet expired means the pending activation has been carried
        // out, so the pending request is cleared.
        if (user.ActiveXpBoostExpiresUtc is DateTime expiresUtc
            && expiresUtc > DateTime.UtcNow
            && !string.IsNullOrWhiteSpace(
                user.PendingXpBoostActivationRequestId))
        {
            user.PendingXpBoostActivationRequestId = string.Empty;
            user.PendingXpBoostActivationDays = 0;
        }
        // The old list is captured before it is replaced so that the loop below can copy back the
        // details of offers that were already held.
        var heldOffers = user.Offers ?? [];
        // Offers without an Id or AirlineId are dropped. Each remaining offer starts with its
        // airline id as its name until the loop below restores held details.
        user.Offers = (Offers ?? [])
            .Where(offer =>
                offer != null
                && !string.IsNullOrWhiteSpace(offer.Id)
                && !string.IsNullOrWhiteSpace(offer.AirlineId))
            .Select(offer => offer.ToJobOffer(user.CurrentLevel))
            .ToList();
        // An offer already held keeps the details it was given when it arrived.
        foreach (var offer in user.Offers)
        {
            // Offers are matched by exact, case-sensitive Id. New offers keep the values
            // ToJobOffer gave them.
            if (heldOffers.FirstOrDefault(held => held.Id == offer.Id) is not { } held) continue;
            offer.AirlineName = held.AirlineName;
            offer.CountryFlag = held.CountryFlag;
            offer.HubAirport = held.HubAirport;
            offer.PayDisplay = held.PayDisplay;
            offer.SourceNote = held.SourceNote;
        }
        // A pending networking request is finished once an offer from its airline has arrived or
        // the user already works there; then both pending fields are cleared.
        if (!string.IsNullOrWhiteSpace(
                user.PendingNetworkingRequestId)
            && (user.Offers.Any(offer =>
                string.Equals(
                    offer.AirlineId,
                    user.PendingNetworkingAirlineId,
                    StringComparison.OrdinalIgnoreCase))
                || string.Equals(
                    user.CurrentAirlineId,
                    user.PendingNetworkingAirlineId,
                    StringComparison.OrdinalIgnoreCase)))
        {
            user.PendingNetworkingRequestId = string.Empty;
            user.PendingNetworkingAirlineId = string.Empty;
        }
    }

    /// <summary>
    /// Lists the outstanding debt in a fixed order: money, networking credits, contract legs, then
    /// the boosts from shortest to longest. A null debt is treated as empty, which leaves out the
    /// "Outstanding" sentence.
    /// </summary>
    private static string BuildPaymentHoldMessage(
        CareerAuthorityPaymentDebt debt)
    {
        debt ??= new CareerAuthorityPaymentDebt();
        var parts = new List<string>();
        if (debt.MoneyCents > 0)
        {
            // Money is shown in whole currency units in the current culture. For example, 150000
            // cents shows as "$1,500 credits" under en-US.
            parts.Add((debt.MoneyCents / 100m).ToString(
                          "C0",
                          CultureInfo.CurrentCulture)
                      + " credits");
        }
        AddCount(
            parts,
            debt.EmploymentConnections,
            "networking credit",
            "networking credits");
        AddCount(
            parts,
            debt.ContractGigLegs,
            "contract leg",
            "contract legs");
        AddCount(
            parts,
            debt.XpBoostOneDayCount,
            "1-day XP boost",
            "1-day XP boosts");
        AddCount(
            parts,
            debt.XpBoostThreeDayCount,
            "3-day XP boost",
            "3-day XP boosts");
        AddCount(
            parts,
            debt.XpBoostSevenDayCount,
            "7-day XP boost",
            "7-day XP boosts");
        AddCount(
            parts,
            debt.XpBoostThirtyDayCount,
            "30-day XP boost",
            "30-day XP boosts");
        // Example: 2 networking credits and 1 contract leg give " Outstanding: 2 networking
        // credits, 1 contract leg."
        string debtText = parts.Count == 0
            ? string.Empty
            : " Outstanding: " + string.Join(", ", parts) + ".";
        return "Career rewards and paid-item use are paused because a refunded or "
            + "disputed purchase had already been used."
            + debtText
            + " Contact Melsavio support to resolve the account hold.";
    }

    /// <summary>
    /// Only positive counts are added. A count of 1 uses the singular form, and larger counts use
    /// the plural with group separators, such as "1,200" under en-US.
    /// </summary>
    private static void AddCount(
        List<string> parts,
        int count,
        string singular,
        string plural)
    {
        if (count > 0)
        {
            parts.Add($"{count:N0} {(count == 1 ? singular : plural)}");
        }
    }

    /// <summary>
    /// Accepts 3 to 80 characters made of ASCII letters, digits, '-' or '_'. For example
    /// "gold_wing-2" passes, while null, "ab" or an id with a space fails.
    /// </summary>
    private static bool IsSafeCosmeticId(string? value)
    {
        return value is { Length: >= 3 and <= 80 }
               && value.All(character =>
                   char.IsAsciiLetterOrDigit(character)
                   || character is '-' or '_');
    }
}

/// <summary>
/// Notice record carried in PendingNotices; ApplyTo does not read these notices.
/// </summary>
public sealed class CareerAuthorityNotice
{
    /// <summary>
    /// Value compared against Kind to identify this kind of notice.
    /// </summary>
    public const string AlphaApplicationAcceptanceGrantedKind =
        "alpha_application_acceptance_granted";

    public int Generation { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string OfferId { get; set; } = string.Empty;
    public string AirlineId { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public int FlightCount { get; set; }
    public int AwardedXp { get; set; }
    public long AwardedMoneyCents { get; set; }
}

/// <summary>
/// Per-item amounts shown in the payment-hold message. Zero or negative amounts are left out of
/// that message.
/// </summary>
public sealed class CareerAuthorityPaymentDebt
{
    public long MoneyCents { get; set; }
    public int EmploymentConnections { get; set; }
    public int ContractGigLegs { get; set; }
    public int XpBoostOneDayCount { get; set; }
    public int XpBoostThreeDayCount { get; set; }
    public int XpBoostSevenDayCount { get; set; }
    public int XpBoostThirtyDayCount { get; set; }
}

/// <summary>
/// ApplyTo reads only whether Multiplier is at least 2, and converts both times to UTC.
/// </summary>
public sealed class CareerAuthorityActiveXpBoost
{
    public double Multiplier { get; set; } = 1d;
    public DateTime? StartedUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
}

public sealed class CareerAuthorityOffer
{
    public string Id { get; set; } = string.Empty;
    public string AirlineId { get; set; } = string.Empty;
    public int AirlineTier { get; set; }
    public string SourceNote { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }

    /// <summary>
    /// The tier is clamped to 1–5, so 0 becomes 1 and 7 becomes 5. The seat rank comes from the
    /// level passed in, not from this offer. Both times are converted to UTC.
    /// </summary>
    public JobOffer ToJobOffer(PilotLevel level)
    {
        return new JobOffer
        {
            Id = Id,
            AirlineId = AirlineId,
            AirlineName = AirlineId,
            StarTier = Math.Clamp(AirlineTier, 1, 5),
            SeatRank = level.DisplayName(),
            CreatedUtc = CreatedUtc.ToUniversalTime(),
            ExpiresUtc = ExpiresUtc.ToUniversalTime(),
            SourceNote = SourceNote
        };
    }
}

/// <summary>
/// When present, Authority is a full snapshot that can be passed to ApplyTo.
/// </summary>
public sealed class CareerAuthorityApplicationResult
{
    public bool Accepted { get; set; }
    public string OfferId { get; set; } = string.Empty;
    public DateTime? ExpiresUtc { get; set; }
    public JobOffer? Offer { get; set; }
    public CareerAuthorityState? Authority { get; set; }
}

public sealed class CareerAuthorityDevResult
{
    public bool Applied { get; set; }
    public bool Replayed { get; set; }
    public string Action { get; set; } = string.Empty;
    public string[] ArchiveEntitlements { get; set; } = [];
    public CareerAuthorityState? Authority { get; set; }
    public CareerAuthorityOffer? Offer { get; set; }
}

public sealed class CareerAuthoritySettlementResult
{
    public string Code { get; set; } = string.Empty;
    public string FlightId { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string? WorldEventId { get; set; }
    public int EventXpBonus { get; set; }
    public long EventMoneyBonusCents { get; set; }
    public int EventRewardMultiplier { get; set; } = 1;
    public bool Replayed { get; set; }
    public int AwardedXp { get; set; }
    public long AwardedMoneyCents { get; set; }
    /// <summary>
    /// Derived from the cents value: 12345 cents gives 123.45.
    /// </summary>
    public decimal AwardedMoney => AwardedMoneyCents / 100m;
    public CareerAuthorityOffer? RecruitingOffer { get; set; }
    public CareerAuthorityState? Authority { get; set; }
    public double? GradePercent { get; set; }
    /// <summary>
    /// Starts as "Partial" and not as an empty string.
    /// </summary>
    public string FailureTier { get; set; } = "Partial";
    public bool AircraftMatchBonus { get; set; }
    public int AircraftMatchSamples { get; set; }
    public int AircraftObservedSamples { get; set; }
    /// <summary>
    /// Starts as "Unknown" and not as an empty string.
    /// </summary>
    public string AircraftMatchTier { get; set; } = "Unknown";
    public string DetectedAircraftTitle { get; set; } = string.Empty;
    public string SwitchProviderFamily { get; set; } = string.Empty;
    public int AircraftMatchXpBonus { get; set; }
    public long AircraftMatchMoneyBonusCents { get; set; }
    public bool WasDiversion { get; set; }
    public bool CompetitiveEligible { get; set; }
    public bool UpgradeRequired { get; set; }
    public bool Compensated { get; set; }
    public bool CompensationApplied { get; set; }
    public int CompensationAwardedXp { get; set; }
    public long CompensationAwardedMoneyCents { get; set; }
    public string VerificationStatus { get; set; } = string.Empty;
    public string ZeroAwardReason { get; set; } = string.Empty;
    public string CompensationReason { get; set; } = string.Empty;
    public string OriginalZeroAwardReason { get; set; } = string.Empty;
    public string CompensationPolicyKey { get; set; } = string.Empty;
    public AuthoritativeGradeBreakdown? AuthoritativeBreakdown { get; set; }
    public AuthoritativeLandingSummary? LandingSummary { get; set; }
    public string SettlementState { get; set; } = string.Empty;
    public string RepairAction { get; set; } = string.Empty;
    public string ReasonCode { get; set; } = string.Empty;
    public bool Retryable { get; set; }
    public string FailureStage { get; set; } = string.Empty;
    public long ActiveSeconds { get; set; }
    public double RewardFactor { get; set; }
    public double RouteCoverage { get; set; }
    public double ProgressFactor { get; set; }
    public bool ProgressQualified { get; set; }
    public bool RepairRequired { get; set; }
    public bool EvidenceAccepted { get; set; }
}

public sealed class CareerAuthorityCosmeticPurchaseResult
{
    public bool Purchased { get; set; }
    public bool Replayed { get; set; }
    public string RequestId { get; set; } = string.Empty;
    public string CosmeticId { get; set; } = string.Empty;
    public int CosmeticAuthorityVersion { get; set; }
    public List<string> OwnedCosmeticIds { get; set; } = [];
    public CareerAuthorityState? Authority { get; set; }
}

public sealed class CareerAuthorityRosterResult
{
    public bool Committed { get; set; }
    public bool Skipped { get; set; }
    public CareerAuthorityRosterReceipt? Roster { get; set; }
    public CareerAuthorityState? Authority { get; set; }
}

/// <summary>
/// Revision and FeeCents are kept as 64-bit numbers, like the other money and revision values in
/// this file.
/// </summary>
public sealed class CareerAuthorityRosterReceipt
{
    public string ContextId { get; set; } = string.Empty;
    public string RosterId { get; set; } = string.Empty;
    public string? RosterFlightId { get; set; }
    public long Revision { get; set; }
    public long FeeCents { get; set; }
}

public sealed class CareerAuthorityRosterReadResult
{
    public bool Found { get; set; }
    public CareerAuthorityRosterSnapshot? Roster { get; set; }
    public CareerAuthorityState? Authority { get; set; }
}

public sealed class CareerAuthorityActiveFlightReadResult
{
    public bool Found { get; set; }
    public CareerAuthorityActiveFlight? Flight { get; set; }
}

/// <summary>
/// Base type for dispatch data, so the active-flight type below can apply the same fields to a
/// Flight.
/// </summary>
public class CareerAuthorityFlightSnapshot
{
    public string? OperatorIcao { get; set; }
    public string? EmployerId { get; set; }
    public string? ServiceType { get; set; }
    public string? MissionType { get; set; }
    public FlightCoordinate? DepartureCoordinate { get; set; }
    public FlightCoordinate? ArrivalCoordinate { get; set; }
    public double? RouteGreatCircleNm { get; set; }
    public string? GradingPolicyVersion { get; set; }
    public string? GradingPolicySource { get; set; }
    public int? PilotLevelAtUse { get; set; }

    /// <summary>
    /// A field is copied only when it holds usable data. Blank strings, invalid coordinates and bad
    /// route lengths leave the flight's existing values in place, so applying a partial snapshot
    /// never erases data.
    /// </summary>
    public void ApplyDispatchSnapshot(Flight flight)
    {
        if (!string.IsNullOrWhiteSpace(OperatorIcao))
        {
            flight.OperatorIcao = OperatorIcao;
        }
        if (!string.IsNullOrWhiteSpace(EmployerId))
        {
            flight.EmployerId = EmployerId;
        }
        if (!string.IsNullOrWhiteSpace(ServiceType))
        {
            flight.ServiceType = ServiceType;
        }
        if (!string.IsNullOrWhiteSpace(MissionType))
        {
            flight.MissionType = MissionType;
        }
        if (DepartureCoordinate?.IsValid == true)
        {
            flight.DepartureCoordinate = DepartureCoordinate;
        }
        if (ArrivalCoordinate?.IsValid == true)
        {
            flight.ArrivalCoordinate = ArrivalCoordinate;
        }
        // The route length must be finite and non-negative. Zero is accepted, while NaN or -1 are
        // ignored.
        if (RouteGreatCircleNm is double route
            && double.IsFinite(route)
            && route >= 0)
        {
            flight.RouteGreatCircleNm = route;
        }
        if (!string.IsNullOrWhiteSpace(GradingPolicyVersion))
        {
            flight.GradingPolicyVersion = GradingPolicyVersion;
        }
        if (!string.IsNullOrWhiteSpace(GradingPolicySource))
        {
            flight.GradingPolicySource = GradingPolicySource;
        }
        // The value is copied whenever it is present, with no range check.
        if (PilotLevelAtUse.HasValue)
        {
            flight.PilotLevelAtUse = PilotLevelAtUse;
        }
    }
}

/// <summary>
/// Active flight read back together with its dispatch fields; ApplyDispatchSnapshot from the base
/// type copies those fields onto a Flight.
/// </summary>
public sealed class CareerAuthorityActiveFlight
    : CareerAuthorityFlightSnapshot
{
    public bool Recoverable { get; set; } = true;
    public string FlightAttemptId { get; set; } = string.Empty;
    public string RosterContextKey { get; set; } = string.Empty;
    public string RosterContextId { get; set; } = string.Empty;
    public string RosterId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, yet it starts as an empty string rather than null, so callers may see either
    /// value.
    /// </summary>
    public string? RosterFlightId { get; set; } = string.Empty;
    public string DepartureAirport { get; set; } = string.Empty;
    public string ArrivalAirport { get; set; } = string.Empty;
    public string AirlineId { get; set; } = string.Empty;
    public string FlightNumber { get; set; } = string.Empty;
    public string AircraftType { get; set; } = string.Empty;
    public string TelemetryContract { get; set; } = string.Empty;
    public string TelemetryGeneration { get; set; } = string.Empty;
    public string? WorldEventId { get; set; }
    public bool Expired { get; set; }
    public bool UpgradeRequired { get; set; }
    public bool RepairRequired { get; set; }
    public bool Retryable { get; set; }
    public bool FreshStartRequired { get; set; }
    public string RepairAction { get; set; } = string.Empty;
    public string SettlementRequestId { get; set; } = string.Empty;
    public string RewardBlockedReason { get; set; } = string.Empty;
    public string SettlementState { get; set; } = string.Empty;
    public string SettlementPendingReason { get; set; } = string.Empty;
    public int DistanceNm { get; set; }
    public double ScheduledDurationMinutes { get; set; }
    public int AirlineTier { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    /// <summary>
    /// Holds a roster reset version just as CareerAuthorityState does.
    /// </summary>
    public long RosterResetVersion { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? ArchivePackId { get; set; }
    public string? ArchiveAircraftType { get; set; }
    public bool UseContractGig { get; set; }
    public bool IsCustomFlight { get; set; }
    public string? CustomFeeReceiptId { get; set; }
}
