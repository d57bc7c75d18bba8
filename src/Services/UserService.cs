using Melsavio.Models;
using Melsavio.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Melsavio;

public class UserService : IUserService
{
    private readonly IAirlineService _airlineService;
    private readonly IEmailService _emailService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Static, so every UserService instance shares one store and one sanitize set.
    /// </summary>
    private static readonly PersistedDictionary<User> _users = new("users");
    private static readonly HashSet<string> _sanitized = new();
    // Profile photo rebase now writes the document and global user store once,
    // so the shared user snapshot needs a local lock while that work runs.
    private static readonly object _sanitizeLock = new();
    /// <summary>
    /// Upper bound on the remembered credited flight ids per user.
    /// </summary>
    private const int MaxCreditedFlightIds = 1000;
    private readonly object _authorityRepairGate = new();
    private readonly HashSet<string> _authorityRepairsInProgress = new(StringComparer.Ordinal);

    public UserService(IAirlineService airlineService, IEmailService emailService, IServiceProvider serviceProvider)
    {
        _airlineService = airlineService;
        _emailService = emailService;
        _serviceProvider = serviceProvider;
    }

    public event EventHandler<LevelUpEventArgs>? LeveledUp;
    /// <summary>Explicit signal for UI that the local career store could not be read.</summary>
    public bool LocalCareerLoadFailed => _users.LoadFailed;

    public Task<User?> GetUserAsync(string userId)
    {
        if (!_users.TryGetValue(userId, out var user) || user is null) return Task.FromResult<User?>(null);
        // Sanitize once per session per user, before any caller inspects the
        // loaded career.
        lock (_sanitizeLock)
        {
            // The static set marks an id before the work runs. If rebase, sanitize or persist
            // throws, that id is not retried in this process.
            if (_sanitized.Add(userId))
            {
                if (AppPaths.TryRebaseOwnedProfilePhoto(user.ProfilePhotoUrl, AppPaths.Root, out var rebasedPhoto))
                    user.ProfilePhotoUrl = rebasedPhoto;
                user.SanitizeOnLoad();
                // Persist writes the whole store once, after both the photo rebase and the
                // sanitize step.
                _users.Persist();
            }
        }
        return Task.FromResult<User?>(user);
    }

    public Task<User> CreateUserAsync(User user)
    {
        lock (_sanitizeLock)
        {
            _users[user.Id] = user;
            if (_users.LastSaveFailed)
                throw new IOException("The career could not be saved to local storage.");
        }
        return Task.FromResult(user);
    }

    public Task<User> UpdateUserAsync(User user)
    {
        user.LastUpdatedUtc = DateTime.UtcNow;
        _users[user.Id] = user;
        // Thrown before the backup, so cloud backup never runs for a local save that failed.
        if (_users.LastSaveFailed)
            throw new IOException("The career update could not be saved to local storage.");
        // Fire-and-forget cloud backup; if the cloud service isn't configured
        // this is a silent no-op.
        BackupToCloud(user);
        return Task.FromResult(user);
    }

    /// <summary>Reach the cloud backup service via DI without forcing it to be
    /// registered today. Adding the optional service later activates the queue,
    /// but current UpdateUserAsync call sites remain unchanged.</summary>
    private void BackupToCloud(User user)
    {
        try
        {
            // GetService returns null for an unregistered service, which makes the backup a no-op.
            var svc = _serviceProvider.GetService(typeof(ICloudCareerService)) as ICloudCareerService;
            if (svc is not null && svc.IsConfigured)
                svc.RequestBackup(user);
        }
        catch
        {
            // best-effort: never let the cloud path break a local save.
        }
    }

    public Task DeleteUserAsync(string userId)
    {
        // The sanitize mark is kept, so a user re-created with the same id is not sanitized again
        // in this process.
        _users.Remove(userId);
        return Task.CompletedTask;
    }

    public async Task<bool> ApplyToAirlineAsync(string userId, string airlineId)
    {
        var user = await GetUserAsync(userId);
        var airline = await _airlineService.GetAirlineByIdAsync(airlineId);
        // Both lookups run before the null check.
        if (user is null || airline is null) return false;
        // Archived airlines don't take applications.
        if (airline.IsHistoricArchive) return false;

        // Eligibility check (includes 30-day cooldown)
        if (!user.CanApplyForNewJobTo(airline)) return false;

        // Captured before the authority call so the repair path below can tell whether the server
        // committed the application.
        var applicationTimestampBefore = user.LastJobApplicationDate;
        // Every failure inside this block lands in the repair path below, including a failed local
        // save of a confirmed outcome (UpdateUserAsync throws IOException).
        try
        {
            using var evaluationCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var authorityApplication = await _serviceProvider.GetRequiredService<ICareerAuthorityService>()
                .ApplyToAirlineAsync(user, airline, false, null, evaluationCts.Token)
                ?? throw new InvalidOperationException("Melsavio did not confirm the application outcome.");
            // Same-snapshot projection keeps eligibility, bounded history, and
            // destination authority atomic even if the follow-up cache write
            // fails. Both the accepted and rejected receipts can change state.
            if (authorityApplication.Authority is null)
                throw new InvalidOperationException("Melsavio returned an application receipt without career state.");
            // Applied for both accepted and rejected receipts, before the outcome is read.
            authorityApplication.Authority.ApplyTo(user);
            var accepted = authorityApplication.Accepted;
            if (accepted)
            {
                var serverOffer = authorityApplication.Offer
                    ?? throw new InvalidOperationException("Melsavio accepted the application without issuing an offer.");
                // Identity and display fields come from the local catalogue, overriding the
                // server's values.
                serverOffer.AirlineId = airline.StableKey;
                serverOffer.AirlineName = airline.Name;
                serverOffer.CountryFlag = airline.CountryFlag;
                // Keep immutable offer details matched to the backend catalogue
                // entry even if a cached airline record is stale or partial.
                serverOffer.StarTier = (int)airline.StarRating;
                serverOffer.SeatRank = user.CurrentLevel.DisplayName();
                // The server's hub is kept when it is non-blank. Otherwise the catalogue's first
                // hub is used, or empty.
                serverOffer.HubAirport = string.IsNullOrWhiteSpace(serverOffer.HubAirport)
                    ? airline.HubAirports.FirstOrDefault() ?? string.Empty
                    : serverOffer.HubAirport;
                serverOffer.PayDisplay = Economy.PerFlightSalaryDisplay(airline.StarRating, user.CurrentLevel);
                serverOffer.SourceNote = "Your application was accepted.";
                // Keeps a single offer per airline, which the First lookup after the save relies
                // on.
                user.Offers.RemoveAll(o => airline.MatchesId(o.AirlineId));
                user.Offers.Add(serverOffer);
            }

            // Persist the updated Offers + Last application timestamp (spam control).
            await UpdateUserAsync(user);
            
            try
            {
                if (accepted)
                {
                    var offer = user.Offers.First(o => airline.MatchesId(o.AirlineId));
                    await _emailService.SendJobOfferEmailAsync(user.Id, offer);
                }
                else
                {
                    var seatRank = user.CurrentLevel.DisplayName();
                    await _emailService.SendJobApplicationResultAsync(user.Id, airline.Name, false, seatRank, airline.StableKey);
                }
            }
            catch
            {
                // Email failure should not break application outcome
            }

            return accepted;
        }
        catch
        {
            // A timed-out or disconnected receipt may have committed server-side.
            // Use the identity-safe state read to repair every authoritative
            // projection that landed before convergence, but only replay a local
            // persistence that did not commit.
            try
            {
                // The repair gets its own 8 s budget, separate from the 15 s evaluation.
                using var repairCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var repaired = await _serviceProvider.GetRequiredService<ICareerAuthorityService>()
                    .SynchronizeAsync(user, repairCts.Token);
                repaired?.ApplyTo(user);
                if (repaired is not null)
                {
                    await UpdateUserAsync(user);
                    // The application timestamp moved only if the authority recorded this
                    // application before the failure. In that case, report acceptance as whether
                    // an offer for this airline now exists. Otherwise the outcome is still unknown
                    // and the original error is rethrown.
                    if (user.LastJobApplicationDate != applicationTimestampBefore)
                    {
                        return user.Offers.Any(offer => airline.MatchesId(offer.AirlineId));
                    }
                }
            }
            catch
            {
                // Preserve the original unknown-outcome error for the caller.
            }
            // Rethrows the original exception even when the repair ran and persisted, as long as
            // it showed no committed application.
            throw;
        }
    }

    public async Task AddXPAsync(string userId, int xp)
    {
        // Zero is a no-op. Any other value faults the returned task.
        await Task.Yield();
        // Career projection is authority-only. Local flight settlement uses
        // CreditFlightRewardOnceAsync, where the durable server request id and
        // its receipt advance XP, balance, and credited ids together.
        if (xp != 0)
            throw new InvalidOperationException("XP can only be granted by a server-confirmed flight receipt.");
    }

    public async Task AddEarningsAsync(string userId, decimal amount)
    {
        await Task.Yield();
        // The career ledger is an integer-cent projection of the authority
        // receipt. A local decimal cache must never become spendable directly.
        if (amount != 0m)
            throw new InvalidOperationException("Balance changes require an explicit server receipt and idempotent operation id.");
    }

    /// <summary>
    /// Debit the pilot's balance for a payable mid-flight Trip-change. Returns the operation id
    /// (the server-side charge id) with the debit once the shared balance has persisted; an
    /// omitted id gets a process-unique one, and callers retrying an uncertain authority receipt
    /// must preserve and pass the same non-empty id.
    /// </summary>
    public async Task<string> SpendEarningsAsync(string userId, decimal amount, string reason, string? operationId = null)
    {
        // Accepted range is (0, 100000]. The amount is negated before it is sent, so the authority
        // sees a debit.
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount));
        if (amount > 100000m)
            throw new ArgumentOutOfRangeException(nameof(amount));

        var user = await GetUserAsync(userId) ?? throw new InvalidOperationException("No pilot loaded.");
        // A null or whitespace id gets a fresh 32-hex-digit id ("N" format has no hyphens). Any
        // other id is trimmed, so " a1 " and "a1" are the same charge.
        operationId = string.IsNullOrWhiteSpace(operationId)
            ? Guid.NewGuid().ToString("N")
            : operationId.Trim();
        // Retry with the same operation id so a receipt that committed on the
        // first attempt is answered rather than charged twice.
        CareerAuthorityState? authority = null;
        Exception? lastError = null;
        // At most two attempts, both with the same operation id, so a spend that committed on the
        // first try is answered rather than charged twice. Each attempt gets its own 12 s timeout,
        // so the worst case is about 24 s.
        for (int attempt = 0; attempt < 2 && authority is null; attempt++)
        {
            try
            {
                using var authorityCts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                authority = await _serviceProvider.GetRequiredService<ICareerAuthorityService>().MutateBalanceAsync(
                    userId, -amount, reason, operationId, authorityCts.Token);
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        // Only the last attempt's error is kept as the inner exception.
        if (authority is null)
            throw new InvalidOperationException("Melsavio did not confirm the balance spend.", lastError);

        // A committed authority spend must not become a caller failure because
        // its local cache rewrite failed.
        authority.ApplyTo(user);
        // The authority has already committed the debit here, so a local save failure is only
        // logged and the operation id is still returned.
        try
        {
            await UpdateUserAsync(user);
        }
        catch (Exception cacheFailure)
        {
            Console.Error.WriteLine($"[Melsavio] authoritative spend committed but local cache save failed: {cacheFailure.Message}");
        }
        return operationId;
    }

    internal static bool IsZeroValueSettlement(
        CareerAuthoritySettlementResult settlement)
    {
        // Zero value means no XP, money or bonuses, no recruiting offer, and neither progress nor
        // competitive qualification.
        return settlement.AwardedXp == 0
            && settlement.AwardedMoneyCents == 0
            && settlement.AircraftMatchXpBonus == 0
            && settlement.AircraftMatchMoneyBonusCents == 0
            && settlement.RecruitingOffer == null
            && !settlement.ProgressQualified
            && !settlement.CompetitiveEligible;
    }

    // Reuse AuthorityService's exact status rule instead of maintaining a
    // second notion of ungraded.
    internal static bool IsUngradedZeroValueSettlement(
        CareerAuthoritySettlementResult settlement)
    {
        return CareerAuthorityService.IsUngradedVerificationStatus(
            settlement.VerificationStatus) && IsZeroValueSettlement(settlement);
    }

    internal static bool TryApplySettlementAuthorityProjection(
        User user, CareerAuthoritySettlementResult settlement, int completingContractLeg)
    {
        // Returns false and leaves the user untouched when the receipt has no authority state.
        if (settlement.Authority is null) return false;
        settlement.Authority.ApplyTo(user, completingContractLeg);
        return true;
    }

    /// <summary>
    /// Any field added to ApplyAuthoritativeFlightSettlement must be added here and to Capture and
    /// Restore, or a rollback leaves it half-applied.
    /// </summary>
    internal sealed class FlightAuthoritativeSettlementSnapshot
    {
        public double AwardedGradePercent { get; init; }
        public FlightFailureTier FailureTier { get; init; }
        public bool WasDiversion { get; init; }
        public double ObservedActiveFlightSeconds { get; init; }
        public double RewardFactor { get; init; }
        public double ObservedRouteCoverage { get; init; }
        public string AircraftMatchTier { get; init; } = string.Empty;
        public string DetectedAircraftTitle { get; init; } = string.Empty;
        public string DetectedAircraftProviderFamily { get; init; } = string.Empty;
        public int AircraftMatchSamples { get; init; }
        public int AircraftMatchExactSamples { get; init; }
        public int AircraftMatchFamilySamples { get; init; }
        public int AircraftMatchXpBonus { get; init; }
        public decimal AircraftMatchMoneyBonus { get; init; }
        public int EventRewardMultiplier { get; init; }
        public int EventXpBonus { get; init; }
        public decimal EventMoneyBonus { get; init; }
        public string AuthorityVerificationStatus { get; init; } = string.Empty;
        public bool AuthorityUpgradeRequired { get; init; }
        public string AuthorityZeroAwardReason { get; init; } = string.Empty;
        public bool AuthoritySettlementEvidenceAccepted { get; init; }
        public bool AuthoritySettlementRepairRequired { get; init; }
        public bool AuthoritySettlementRetryable { get; init; }
        public string AuthoritySettlementState { get; init; } = string.Empty;
        public string AuthoritySettlementRepairAction { get; init; } = string.Empty;
        public string AuthoritySettlementReasonCode { get; init; } = string.Empty;
        public string AuthoritySettlementFailureStage { get; init; } = string.Empty;
        public bool WasRewardCompensated { get; init; }
        public int CompensationAwardedXP { get; init; }
        public decimal CompensationAwardedSalary { get; init; }
        public string CompensationReason { get; init; } = string.Empty;
        public AuthoritativeGradeBreakdown? AuthorityGradeBreakdown { get; init; }
        public AuthoritativeLandingSummary? AuthorityLandingSummary { get; init; }
        public int AwardedXP { get; init; }
        public decimal AwardedSalary { get; init; }
    }

    // Preserve the same local projection shape as a settlement that completed
    // normally, so an in-memory flight can be restored after a failure.
    internal static FlightAuthoritativeSettlementSnapshot CaptureAuthoritativeFlightSettlement(Flight flight) => new()
    {
        AwardedGradePercent = flight.AwardedGradePercent,
        FailureTier = flight.FailureTier,
        WasDiversion = flight.WasDiversion,
        ObservedActiveFlightSeconds = flight.ObservedActiveFlightSeconds,
        RewardFactor = flight.RewardFactor,
        ObservedRouteCoverage = flight.ObservedRouteCoverage,
        AircraftMatchTier = flight.AircraftMatchTier,
        DetectedAircraftTitle = flight.DetectedAircraftTitle,
        DetectedAircraftProviderFamily = flight.DetectedAircraftProviderFamily,
        AircraftMatchSamples = flight.AircraftMatchSamples,
        AircraftMatchExactSamples = flight.AircraftMatchExactSamples,
        AircraftMatchFamilySamples = flight.AircraftMatchFamilySamples,
        AircraftMatchXpBonus = flight.AircraftMatchXpBonus,
        AircraftMatchMoneyBonus = flight.AircraftMatchMoneyBonus,
        EventRewardMultiplier = flight.EventRewardMultiplier,
        EventXpBonus = flight.EventXpBonus,
        EventMoneyBonus = flight.EventMoneyBonus,
        AuthorityVerificationStatus = flight.AuthorityVerificationStatus,
        AuthorityUpgradeRequired = flight.AuthorityUpgradeRequired,
        AuthorityZeroAwardReason = flight.AuthorityZeroAwardReason,
        AuthoritySettlementEvidenceAccepted = flight.AuthoritySettlementEvidenceAccepted,
        AuthoritySettlementRepairRequired = flight.AuthoritySettlementRepairRequired,
        AuthoritySettlementRetryable = flight.AuthoritySettlementRetryable,
        AuthoritySettlementState = flight.AuthoritySettlementState,
        AuthoritySettlementRepairAction = flight.AuthoritySettlementRepairAction,
        AuthoritySettlementReasonCode = flight.AuthoritySettlementReasonCode,
        AuthoritySettlementFailureStage = flight.AuthoritySettlementFailureStage,
        WasRewardCompensated = flight.WasRewardCompensated,
        CompensationAwardedXP = flight.CompensationAwardedXP,
        CompensationAwardedSalary = flight.CompensationAwardedSalary,
        CompensationReason = flight.CompensationReason,
        AuthorityGradeBreakdown = flight.AuthorityGradeBreakdown?.Clone(),
        AuthorityLandingSummary = flight.AuthorityLandingSummary?.Clone(),
        AwardedXP = flight.AwardedXP,
        AwardedSalary = flight.AwardedSalary,
    };

    internal static void RestoreAuthoritativeFlightSettlement(
        Flight flight, FlightAuthoritativeSettlementSnapshot snapshot)
    {
        flight.AwardedGradePercent = snapshot.AwardedGradePercent;
        flight.FailureTier = snapshot.FailureTier;
        flight.WasDiversion = snapshot.WasDiversion;
        flight.ObservedActiveFlightSeconds = snapshot.ObservedActiveFlightSeconds;
        flight.RewardFactor = snapshot.RewardFactor;
        flight.ObservedRouteCoverage = snapshot.ObservedRouteCoverage;
        flight.AircraftMatchTier = snapshot.AircraftMatchTier;
        flight.DetectedAircraftTitle = snapshot.DetectedAircraftTitle;
        flight.DetectedAircraftProviderFamily = snapshot.DetectedAircraftProviderFamily;
        flight.AircraftMatchSamples = snapshot.AircraftMatchSamples;
        flight.AircraftMatchExactSamples = snapshot.AircraftMatchExactSamples;
        flight.AircraftMatchFamilySamples = snapshot.AircraftMatchFamilySamples;
        flight.AircraftMatchXpBonus = snapshot.AircraftMatchXpBonus;
        flight.AircraftMatchMoneyBonus = snapshot.AircraftMatchMoneyBonus;
        flight.EventRewardMultiplier = snapshot.EventRewardMultiplier;
        flight.EventXpBonus = snapshot.EventXpBonus;
        flight.EventMoneyBonus = snapshot.EventMoneyBonus;
        flight.AuthorityVerificationStatus = snapshot.AuthorityVerificationStatus;
        flight.AuthorityUpgradeRequired = snapshot.AuthorityUpgradeRequired;
        flight.AuthorityZeroAwardReason = snapshot.AuthorityZeroAwardReason;
        flight.AuthoritySettlementEvidenceAccepted = snapshot.AuthoritySettlementEvidenceAccepted;
        flight.AuthoritySettlementRepairRequired = snapshot.AuthoritySettlementRepairRequired;
        flight.AuthoritySettlementRetryable = snapshot.AuthoritySettlementRetryable;
        flight.AuthoritySettlementState = snapshot.AuthoritySettlementState;
        flight.AuthoritySettlementRepairAction = snapshot.AuthoritySettlementRepairAction;
        flight.AuthoritySettlementReasonCode = snapshot.AuthoritySettlementReasonCode;
        flight.AuthoritySettlementFailureStage = snapshot.AuthoritySettlementFailureStage;
        flight.WasRewardCompensated = snapshot.WasRewardCompensated;
        flight.CompensationAwardedXP = snapshot.CompensationAwardedXP;
        flight.CompensationAwardedSalary = snapshot.CompensationAwardedSalary;
        flight.CompensationReason = snapshot.CompensationReason;
        // Cloned again so the same snapshot can be restored more than once without sharing objects
        // with the flight.
        flight.AuthorityGradeBreakdown = snapshot.AuthorityGradeBreakdown?.Clone();
        flight.AuthorityLandingSummary = snapshot.AuthorityLandingSummary?.Clone();
        flight.AwardedXP = snapshot.AwardedXP;
        flight.AwardedSalary = snapshot.AwardedSalary;
    }

    internal static void ApplyAuthoritativeFlightSettlement(
        Flight flight,
        CareerAuthoritySettlementResult settlement)
    {
        // The receipt must belong to this flight's attempt and settlement request before any field
        // is trusted.
        CareerAuthorityService.ValidateTerminalSettlementReceipt(
            settlement, flight.AuthorityFlightAttemptId, flight.AuthoritySettlementRequestId);
        // Compensation counts only when the receipt says it was both granted and applied.
        var compensated = settlement.Compensated && settlement.CompensationApplied;
        var unverifiedZero = IsUngradedZeroValueSettlement(settlement);
        var gradePercent = settlement.GradePercent;
        if (gradePercent is { } grade &&
            (!double.IsFinite(grade) || grade < 0d || grade > 100d))
        {
            throw new InvalidOperationException(
                "Melsavio returned an invalid authoritative flight score.");
        }
        // A missing score is allowed only for an ungraded receipt with zero value.
        if (gradePercent is null && !unverifiedZero)
            throw new InvalidOperationException("Melsavio omitted a verified authoritative flight score.");
        // An ungraded receipt must be zero-value and may carry no score other than 0. The score is
        // then dropped, so it is stored as -1 and no breakdown is kept.
        if (CareerAuthorityService.IsUngradedVerificationStatus(settlement.VerificationStatus))
        {
            if (!unverifiedZero || gradePercent is { } ungradedScore && ungradedScore != 0)
                throw new InvalidOperationException("Melsavio returned an invalid ungraded flight receipt.");
            gradePercent = null;
        }
        // Parsing is case-insensitive, so "minor" and "Minor" map to the same tier.
        if (!Enum.TryParse(settlement.FailureTier, true, out FlightFailureTier failureTier))
            throw new InvalidOperationException("Melsavio returned an invalid authoritative failure tier.");
        // Reward factor and route coverage are fractions in [0, 1].
        if (!double.IsFinite(settlement.RewardFactor) || settlement.RewardFactor < 0d || settlement.RewardFactor > 1d ||
            !double.IsFinite(settlement.RouteCoverage) || settlement.RouteCoverage < 0d || settlement.RouteCoverage > 1d)
        {
            throw new InvalidOperationException("Melsavio returned invalid authoritative flight progress.");
        }
        // Caps are 25000 XP and 6000000 cents (60000.00) for both base and aircraft-match awards,
        // and 1000000 observed samples. Matched samples may not exceed observed samples.
        if (settlement.AwardedXp < 0 || settlement.AwardedXp > 25000 ||
            settlement.AwardedMoneyCents < 0 || settlement.AwardedMoneyCents > 6000000L ||
            settlement.AircraftMatchXpBonus < 0 || settlement.AircraftMatchXpBonus > 25000 ||
            settlement.AircraftMatchMoneyBonusCents < 0 || settlement.AircraftMatchMoneyBonusCents > 6000000L ||
            settlement.AircraftObservedSamples < 0 || settlement.AircraftObservedSamples > 1000000 ||
            settlement.AircraftMatchSamples < 0 || settlement.AircraftMatchSamples > settlement.AircraftObservedSamples)
        {
            throw new InvalidOperationException("Melsavio returned invalid authoritative flight rewards.");
        }
        // A multiplier of 1 carries no event bonus; any other multiplier must
        // be a valid reward multiplier from the flight's own world event, and
        // event bonuses can never exceed the awarded totals.
        if (settlement.EventRewardMultiplier != 1 &&
                !WorldEvent.IsRewardMultiplier(settlement.EventRewardMultiplier) ||
            settlement.EventXpBonus < 0 ||
            settlement.EventXpBonus > settlement.AwardedXp ||
            settlement.EventMoneyBonusCents < 0 ||
            settlement.EventMoneyBonusCents > settlement.AwardedMoneyCents ||
            settlement.EventRewardMultiplier == 1 &&
                (settlement.EventXpBonus != 0 || settlement.EventMoneyBonusCents != 0) ||
            (!string.IsNullOrEmpty(settlement.WorldEventId) &&
                !string.Equals(flight.WorldEventId, settlement.WorldEventId, StringComparison.Ordinal)) ||
            (WorldEvent.IsRewardMultiplier(settlement.EventRewardMultiplier) &&
                (!flight.IsWorldEvent || settlement.WorldEventId != flight.WorldEventId)))
        {
            // Also reached when the receipt names a world event other than the flight's, or
            // applies a reward multiplier to a flight that is not a world event.
            throw new InvalidOperationException("Melsavio returned an invalid event reward receipt.");
        }
        if (!Enum.TryParse(settlement.AircraftMatchTier, true, out AircraftMatchTier aircraftMatchTier))
            throw new InvalidOperationException("Melsavio returned an invalid authoritative aircraft result.");
        // An upgrade-required receipt must give exactly the "authoritative_telemetry_required"
        // reason and award nothing.
        if (settlement.UpgradeRequired &&
            (!string.Equals(settlement.ZeroAwardReason, "authoritative_telemetry_required", StringComparison.Ordinal) ||
             settlement.AwardedXp != 0 ||
             settlement.AwardedMoneyCents != 0 ||
             settlement.AircraftMatchXpBonus != 0 ||
             settlement.AircraftMatchMoneyBonusCents != 0))
        {
            throw new InvalidOperationException("Melsavio returned an invalid telemetry-upgrade receipt.");
        }
        // A non-blank zero-award reason forbids any award unless compensation was applied.
        if (!compensated && !string.IsNullOrWhiteSpace(settlement.ZeroAwardReason) &&
            (settlement.AwardedXp != 0 ||
             settlement.AwardedMoneyCents != 0 ||
             settlement.AircraftMatchXpBonus != 0 ||
             settlement.AircraftMatchMoneyBonusCents != 0))
        {
            throw new InvalidOperationException("Melsavio returned rewards with a zero-award receipt.");
        }
        if ((settlement.VerificationStatus?.Length ?? 0) > 80 ||
            (settlement.ZeroAwardReason?.Length ?? 0) > 80)
        {
            throw new InvalidOperationException("Melsavio returned invalid flight-verification details.");
        }
        if ((settlement.DetectedAircraftTitle?.Length ?? 0) > 120 ||
            (settlement.SwitchProviderFamily?.Length ?? 0) > 32)
        {
            throw new InvalidOperationException("Melsavio returned an invalid aircraft identity.");
        }
        // The breakdown is checked only when a score survives. Ungraded receipts skip it.
        if (gradePercent is { } settlementGrade)
            ValidateAuthoritativeGradeBreakdown(settlement.AuthoritativeBreakdown, settlementGrade);
        ValidateAuthoritativeLandingSummary(settlement.LandingSummary, settlement.WasDiversion);

        // Authority already resolved every settlement input. Apply its exact
        // result instead of recomputing locally and risking a different grade,
        // multiplier, status, or compensation outcome.
        flight.AwardedGradePercent = gradePercent ?? -1;
        flight.FailureTier = failureTier;
        flight.WasDiversion = settlement.WasDiversion;
        // Clamped to 0..172800 seconds, which is 48 hours.
        flight.ObservedActiveFlightSeconds = Math.Clamp(settlement.ActiveSeconds, 0, 172800);
        flight.RewardFactor = settlement.RewardFactor;
        flight.ObservedRouteCoverage = settlement.RouteCoverage;
        // Preserve the evidence state distinction instead of coercing an
        // upgrade-required receipt to a match tier.
        flight.AircraftMatchTier = settlement.UpgradeRequired ? "UpgradeRequired" : aircraftMatchTier.ToString();
        // A blank title keeps the flight's earlier title and provider family.
        if (!string.IsNullOrWhiteSpace(settlement.DetectedAircraftTitle))
        {
            flight.DetectedAircraftTitle = settlement.DetectedAircraftTitle.Trim();
            flight.DetectedAircraftProviderFamily = settlement.SwitchProviderFamily?.Trim() ?? string.Empty;
        }
        flight.AircraftMatchSamples = Math.Max(0, settlement.AircraftObservedSamples);
        // Matched samples go to the exact or family counter by tier. Any other tier leaves both at
        // 0.
        flight.AircraftMatchExactSamples = aircraftMatchTier == AircraftMatchTier.Exact ? settlement.AircraftMatchSamples : 0;
        flight.AircraftMatchFamilySamples = aircraftMatchTier == AircraftMatchTier.Family ? settlement.AircraftMatchSamples : 0;
        flight.AircraftMatchXpBonus = settlement.AircraftMatchXpBonus;
        // Cents become currency units. For example, 12345 becomes 123.45.
        flight.AircraftMatchMoneyBonus = settlement.AircraftMatchMoneyBonusCents / 100m;
        flight.EventRewardMultiplier = settlement.EventRewardMultiplier;
        flight.EventXpBonus = settlement.EventXpBonus;
        flight.EventMoneyBonus = settlement.EventMoneyBonusCents / 100m;
        flight.AuthorityVerificationStatus = settlement.VerificationStatus ?? string.Empty;
        flight.AuthorityUpgradeRequired = settlement.UpgradeRequired;
        flight.AuthorityZeroAwardReason = settlement.ZeroAwardReason ?? string.Empty;
        flight.AuthoritySettlementState = settlement.SettlementState ?? string.Empty;
        flight.AuthoritySettlementEvidenceAccepted = settlement.EvidenceAccepted;
        // A terminal receipt clears every repair and retry marker left by earlier failed attempts.
        flight.AuthoritySettlementRepairRequired = false;
        flight.AuthoritySettlementRetryable = false;
        flight.AuthoritySettlementRepairAction = string.Empty;
        flight.AuthoritySettlementReasonCode = string.Empty;
        flight.AuthoritySettlementFailureStage = string.Empty;
        flight.WasRewardCompensated = compensated;
        flight.CompensationAwardedXP = compensated ? settlement.CompensationAwardedXp : 0;
        flight.CompensationAwardedSalary = compensated
            ? settlement.CompensationAwardedMoneyCents / 100m
            : 0m;
        flight.CompensationReason = compensated ? settlement.CompensationReason : string.Empty;
        // The breakdown is dropped whenever the score is, so an ungraded flight never shows one.
        flight.AuthorityGradeBreakdown = gradePercent is null ? null : settlement.AuthoritativeBreakdown?.Clone();
        flight.AuthorityLandingSummary = settlement.LandingSummary?.Clone();
        flight.AwardedXP = settlement.AwardedXp;
        flight.AwardedSalary = settlement.AwardedMoney;
    }

    /// <summary>
    /// Rejects a grade breakdown whose contract, scores or deductions are out of
    /// range or whose grade does not match the authoritative flight score.
    /// </summary>
    private static void ValidateAuthoritativeGradeBreakdown(
        AuthoritativeGradeBreakdown? breakdown,
        double gradePercent)
    {
        // A missing breakdown is accepted as is.
        if (breakdown is null) return;
        // The breakdown's grade may differ from the flight score by at most 0.05. For example,
        // 87.42 against 87.46 passes, but 87.40 fails. At most 64 deductions are allowed, and a
        // null item rejects the whole breakdown.
        if (!string.Equals(breakdown.Contract,
                "authoritative-grading-v1", StringComparison.Ordinal) ||
            !double.IsFinite(breakdown.StartingScore) ||
            breakdown.StartingScore < 0d || breakdown.StartingScore > 100d ||
            !double.IsFinite(breakdown.TotalDeduction) ||
            breakdown.TotalDeduction < 0d || breakdown.TotalDeduction > 100d ||
            !double.IsFinite(breakdown.GradePercent) ||
            breakdown.GradePercent < 0d || breakdown.GradePercent > 100d ||
            Math.Abs(breakdown.GradePercent - gradePercent) > 0.05d ||
            (breakdown.Deductions?.Count ?? 0) > 64 ||
            (breakdown.Deductions ?? new()).Any(item =>
                item is null || !double.IsFinite(item.Points) ||
                item.Points < 0d || item.Points > 100d ||
                (item.Code?.Length ?? 0) > 80 ||
                (item.Label?.Length ?? 0) > 160))
        {
            throw new InvalidOperationException(
                "Melsavio returned an invalid authoritative grade breakdown.");
        }
    }

    private static void ValidateAuthoritativeLandingSummary(
        AuthoritativeLandingSummary? landing,
        bool wasDiversion)
    {
        if (landing is null) return;
        // Exactly "Unverified" (ordinal) allows missing measurements. Values that are present are
        // still range-checked.
        var unavailable = string.Equals(landing.Quality, "Unverified", StringComparison.Ordinal);
        // The summary's diversion flag must agree with the receipt.
        if (!string.Equals(landing.Contract, "authoritative-landing-v1", StringComparison.Ordinal) ||
            (landing.Quality?.Length ?? 0) > 80 ||
            landing.TouchdownVerticalSpeedFpm is { } vertical &&
                (!double.IsFinite(vertical) || vertical < -20000d || vertical > 20000d) ||
            landing.TouchdownGForce is { } touchdownG &&
                (!double.IsFinite(touchdownG) || touchdownG < -5d || touchdownG > 15d) ||
            landing.DistanceToArrivalNm is { } arrivalDistance &&
                (!double.IsFinite(arrivalDistance) || arrivalDistance < 0d || arrivalDistance > 20000d) ||
            // Unless the landing is marked unverified, every measurement must
            // be present; never accept a partial authority summary.
            !unavailable && (landing.TouchdownVerticalSpeedFpm is null ||
                landing.TouchdownGForce is null || landing.DistanceToArrivalNm is null) ||
            landing.WasDiversion != wasDiversion)
        {
            throw new InvalidOperationException(
                "Melsavio returned an invalid authoritative landing summary.");
        }
    }

    public async Task<bool> CanChangeAirlineAsync(string userId)
    {
        var user = await GetUserAsync(userId);
        // A missing user cannot change airline.
        return user?.CanChangeAirline ?? false;
    }

    public async Task ChangeAirlineAsync(string userId, string newAirlineId)
    {
        // Always faults. Employer changes arrive only through an accepted offer.
        await Task.Yield();
        // A server-confirmed offer is the only proof that the user has been
        // hired by the destination airline.
        throw new InvalidOperationException(
            "Employer changes require a server-confirmed job offer.");
    }

    /// <summary>
    /// Award the flight reward <b>at most once</b> per flight. The guard lives on
    /// the user (<see cref="User.CreditedFlightIds"/>, persisted via
    /// <see cref="UpdateUserAsync"/>) rather than an in-memory set, so it survives a
    /// crash / alt-tab / app restart between settlement and the awaited XP write —
    /// the old non-atomic check-then-write window could double-credit a pilot and
    /// punch through the level cap. Returns the XP / money actually awarded
    /// (0,0 when the flight was already credited).
    /// </summary>
    public async Task<(int xpAwarded, decimal moneyAwarded)> CreditFlightRewardOnceAsync(
        string userId, Flight flight, int xp, decimal money, double gradePercent, double activeSeconds)
    {
        var user = await GetUserAsync(userId);
        // A missing user, flight or flight id awards (0, 0) without contacting the authority.
        if (user is null || flight is null || string.IsNullOrWhiteSpace(flight.Id))
            return (0, 0m);
        user.CreditedFlightIds ??= new List<string>();
        var before = user.CurrentLevel;
        var xpBefore = user.CurrentXP;
        var earningsBefore = user.TotalEarnings;
        // A separate copy, so ids added inside the try do not leak into the rollback value.
        var creditedBefore = user.CreditedFlightIds.ToList();

        // Checked before settling, because the request id is what makes a retried settlement
        // idempotent.
        if (string.IsNullOrWhiteSpace(flight.AuthoritySettlementRequestId))
            throw new InvalidOperationException("The durable flight-settlement request id is missing.");
        using var authorityCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var settlement = await _serviceProvider.GetRequiredService<ICareerAuthorityService>()
            .SettleFlightAsync(flight, flight.AuthoritySettlementRequestId, xp, money, gradePercent, activeSeconds, authorityCts.Token)
            ?? throw new InvalidOperationException("Melsavio did not confirm the flight reward.");
        // Read before the projection step. A receipt without authority state leaves the user
        // untouched, skips the recruiting offer and schedules a repair after the commit.
        var authorityProjectionMissing = settlement.Authority is null;
        // Taken after the receipt arrives but before anything is applied, so the rollback below
        // returns the flight to its pre-settlement fields.
        var authorityFlightBefore = CaptureAuthoritativeFlightSettlement(flight);
        JobOffer? recruitingOffer = null;
        bool leveledUp;
        try
        {
            ApplyAuthoritativeFlightSettlement(flight, settlement);
            // The leg counts as completing (1) only for a guest contract flight whose leg is
            // unconsumed and whose airline matches the pilot's active contract gig. Otherwise it
            // is 0.
            var completingContractLeg = flight.IsGuestContractFlight &&
                !flight.IsGuestLegConsumed &&
                user.IsActiveContractGigFor(flight.AirlineId) ? 1 : 0;
            TryApplySettlementAuthorityProjection(user, settlement, completingContractLeg);
            // A settlement can carry a destination recruiting receipt. Store it
            // only for airlines that are not archived.
            if (!authorityProjectionMissing && settlement.RecruitingOffer is not null)
            {
                var recruitingAirline = await _airlineService.GetAirlineByIdAsync(
                    settlement.RecruitingOffer.AirlineId);
                if (recruitingAirline is not null && !recruitingAirline.IsHistoricArchive)
                {
                    recruitingOffer = settlement.RecruitingOffer.ToJobOffer(user.CurrentLevel);
                    recruitingOffer.AirlineId = recruitingAirline.StableKey;
                    recruitingOffer.AirlineName = recruitingAirline.Name;
                    recruitingOffer.CountryFlag = recruitingAirline.CountryFlag;
                    // Resolve hub and pay display from current catalogue truth,
                    // matching the manual application path and protecting the UI
                    // from stale or partial response fields.
                    recruitingOffer.HubAirport = recruitingAirline.HubAirports.FirstOrDefault() ?? string.Empty;
                    recruitingOffer.PayDisplay = Economy.PerFlightSalaryDisplay(
                        recruitingAirline.StarRating, user.CurrentLevel);
                    var existing = user.Offers.FindIndex(offer =>
                        string.Equals(offer.Id, recruitingOffer.Id, StringComparison.OrdinalIgnoreCase));
                    // A matching offer (case-insensitive id) is replaced at its existing position.
                    if (existing >= 0)
                        user.Offers[existing] = recruitingOffer;
                }
            }
            // Compared after the projection, so only a real threshold cross counts as a level-up.
            leveledUp = user.CurrentLevel > before;
            // Record the flight id on the CONFIRMED outcome, not before the
            // awaited XP/balance write. The settlement can still clamp rewards
            // after the aircraft-match and world-event pipeline runs, so a
            // pre-authority marker would permanently forfeit XP/money for an
            // unrelated issue. The credited list is persisted with the rewards,
            // preserving the cross-restart toctou fix via UpdateUserAsync.
            if (!user.CreditedFlightIds.Contains(flight.Id, StringComparer.OrdinalIgnoreCase))
            {
                // Ids are compared case-insensitively, so "F1" and "f1" are one credit.
                user.CreditedFlightIds.Add(flight.Id);
                // The oldest ids are dropped first to keep at most 1000. For example, 1003 entries
                // lose the first 3.
                if (user.CreditedFlightIds.Count > MaxCreditedFlightIds)
                    user.CreditedFlightIds.RemoveRange(0, user.CreditedFlightIds.Count - MaxCreditedFlightIds);
            }
            // Rewards, the credited id and the projection are written together in one save. A save
            // failure rolls everything back through the catch.
            await UpdateUserAsync(user);
        }
        catch
        {
            // Restores the captured XP, level, earnings and credited list, and the flight fields,
            // then rethrows the original error.
            user.CurrentXP = xpBefore;
            user.CurrentLevel = before;
            user.TotalEarnings = earningsBefore;
            user.CreditedFlightIds = creditedBefore;
            RestoreAuthoritativeFlightSettlement(flight, authorityFlightBefore);
            throw;
        }
        if (leveledUp)
        {
            // Level-up is a STATE TRANSITION, not a per-flight reward
            // event — only fire on the actual threshold cross.
            try { await _emailService.SendPromotionEmailAsync(user.Id, user.CurrentLevel.DisplayName()); }
            catch { /* best-effort — don't block the level-up celebration */ }
            try { LeveledUp?.Invoke(this, new LevelUpEventArgs(user.Id, before, user.CurrentLevel)); }
            catch { /* handler-side failures shouldn't break the credit flow */ }
        }
        // Send the recruiting offer only after the projection is committed;
        // email failures do not affect the settled pilot state.
        if (recruitingOffer is not null)
        {
            try { await _emailService.SendJobOfferEmailAsync(user.Id, recruitingOffer); }
            catch { /* receipt remains authoritative; email is best-effort */ }
        }
        // Scheduled only after the commit and the best-effort notifications.
        if (authorityProjectionMissing)
            ScheduleAuthorityRepairReconciliation(user.Id);
        // Reports the receipt's awards, not the xp and money the caller passed in.
        return (settlement.AwardedXp, settlement.AwardedMoney);
    }

    private void ScheduleAuthorityRepairReconciliation(string userId)
    {
        var identity = userId?.Trim() ?? string.Empty;
        if (identity.Length == 0) return;
        // The set makes at most one repair in flight per trimmed identity, compared ordinally. The
        // gate and set belong to this instance, not the static store.
        lock (_authorityRepairGate)
        {
            // A receipt without authority state can block only this identity.
            // It does not suspend unrelated pilots.
            if (!_authorityRepairsInProgress.Add(identity)) return;
        }
        // Intentionally independent of the caller's UI/disconnect token;
        // settlement is durable already.
        _ = ReconcileAuthorityAfterRepairReceiptAsync(identity);
    }

    private async Task ReconcileAuthorityAfterRepairReceiptAsync(string userId)
    {
        try
        {
            // Reads through GetUserAsync, so the repair mutates the shared stored user object.
            var current = await GetUserAsync(userId);
            if (current is null) return;
            using var repairCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var repaired = await _serviceProvider.GetRequiredService<ICareerAuthorityService>()
                .SynchronizeAsync(current, repairCts.Token);
            // A null result leaves the stored user as is and writes nothing.
            if (repaired is null) return;
            repaired.ApplyTo(current);
            await UpdateUserAsync(current);
        }
        catch (Exception ex)
        {
            // The receipt remains authoritative. Transport failures stay
            // deferred to the next successful synchronization point; they must
            // not fail the already committed settlement.
            Console.Error.WriteLine(
                $"[Melsavio] post-settlement authority repair deferred for {userId}: {ex.Message}");
        }
        finally
        {
            // Always released, even on early return or failure, so a later receipt that lacks
            // authority state can schedule again.
            lock (_authorityRepairGate) _authorityRepairsInProgress.Remove(userId);
        }
    }
}
