/*
 * Holds one pilot's career state: XP and rank, reputation, earnings, reapply cooldowns, archive
 * route-pack entitlements, XP boosts and contract-gig legs. Setters that go through SetProperty
 * raise PropertyChanged, and several mutators also raise notifications for the derived properties
 * they affect. Archive entitlements are kept in two places under one lock. IDs arriving through
 * deserialization or GrantArchiveRoutePack land in an untrusted cache, while every ownership read
 * answers only from a verified set filled by ReplaceVerifiedArchiveRoutePacks or
 * GrantVerifiedArchiveRoutePacks. Contract legs flow from purchased counts into one balance, then
 * into an active contract, then into a pending-completion marker. SanitizeOnLoad clamps loaded
 * values and recomputes rank from XP.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Melsavio.Services;

namespace Melsavio.Models;

public class User : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private string _profilePhotoUrl = string.Empty;
    private bool _careerPaymentHold;
    private bool _archiveEntitlementsVerified;
    /// <summary>
    /// Keys compare case-insensitively. Only ReplaceAuthoritativeMasteryCounts fills these, and
    /// neither dictionary is serialized.
    /// </summary>
    private readonly Dictionary<string, int> _authoritativeAirlineMasteryLegCounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _authoritativeArchiveMasteryLegCounts = new(StringComparer.OrdinalIgnoreCase);
    private string _careerPaymentHoldMessage = string.Empty;
    /// <summary>
    /// JsonIgnore means this is not persisted, so it starts as "all" on every load.
    /// </summary>
    [JsonIgnore]
    public string RecruitingOperationPreference { get; set; } = "all";
    public string SimBriefAlias { get; set; } = "";
    private string _vatsimCid = "";
    public string HomeCountryCode { get; set; } = "";
    public List<string> OwnedCosmetics { get; set; } = new List<string>();
    public List<JobOffer> Offers { get; set; } = new List<JobOffer>();
    public string PendingNetworkingRequestId { get; set; } = string.Empty;
    public string PendingNetworkingAirlineId { get; set; } = string.Empty;
    public List<PendingCheckout> PendingCheckouts { get; set; } = new List<PendingCheckout>();
    public List<string> AppliedCheckoutIds { get; set; } = new List<string>();
    public List<string> CreditedFlightIds { get; set; } = new List<string>();
    public List<string> CareerSettledFlightIds { get; set; } = new List<string>();
    /// <summary>
    /// Filled by the OwnedArchiveRoutePacks setter and GrantArchiveRoutePack. No ownership check in
    /// this class reads it.
    /// </summary>
    private List<string> _untrustedArchiveRoutePackCache = new();
    /// <summary>
    /// Guards _archiveEntitlementsVerified, _verifiedArchiveRoutePacks and
    /// _untrustedArchiveRoutePackCache. Change notifications are raised after the lock is released.
    /// </summary>
    private readonly object _archiveEntitlementLock = new();
    /// <summary>
    /// Case-insensitive set that every archive ownership check reads. It counts only while
    /// _archiveEntitlementsVerified is true.
    /// </summary>
    private readonly HashSet<string> _verifiedArchiveRoutePacks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// SanitizeOnLoad clamps this to the range 1.0 to 2.0, and TryActivateXpBoost sets it to 2.0.
    /// </summary>
    public double ActiveXpBoostMultiplier { get; set; } = 1.0;
    public string PendingXpBoostActivationRequestId { get; set; } = string.Empty;

    public bool WeeklyEventPreviewsEnabled { get; set; } = true;

    public string WeeklyEventsLastShownWeek { get; set; } = string.Empty;

    public List<string> AnnouncedWorldEventIds { get; set; } = new();
    private PilotLevel _currentLevel = PilotLevel.JuniorFirstOfficer;
    private double _reputation = 50.0;
    /// <summary>
    /// Keys are matched against an airline through Airline.MatchesEmployer. Values are converted
    /// with ToUniversalTime before any comparison.
    /// </summary>
    public Dictionary<string, DateTime> RejectionCooldownsByAirlineUtc { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    private decimal _totalEarnings = 0.00m;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string MemberCohort { get; set; } = string.Empty;
    public DateTime LastLoginAt { get; set; } = DateTime.UtcNow;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Compares with the default equality comparer and returns false without notifying when the
    /// value is unchanged. ProfilePhotoUrl uses the return value to decide whether to notify a
    /// dependent property.
    /// </summary>
    protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
            return false;
        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public string ProfilePhotoUrl
    {
        get => _profilePhotoUrl;
        set
        {
            // HasProfilePhoto is computed from this field, so it is notified only when the URL
            // actually changed.
            if (SetProperty(ref _profilePhotoUrl, value))
                OnPropertyChanged(nameof(HasProfilePhoto));
        }
    }

    /// <summary>
    /// Touches the file system on every read. A value that is not an existing local file path gives
    /// false.
    /// </summary>
    [JsonIgnore]
    public bool HasProfilePhoto => !string.IsNullOrWhiteSpace(_profilePhotoUrl) && File.Exists(_profilePhotoUrl);
    /// <summary>
    /// SanitizeOnLoad clears this unless it has a non-Unspecified Kind, lies no more than five
    /// minutes ahead of now, and OfflineStartupVerifiedUid equals Id.
    /// </summary>
    public DateTime? OfflineStartupVerifiedAtUtc { get; set; }

    /// <summary>
    /// Not serialized, so a hold never survives a save and reload.
    /// </summary>
    [JsonIgnore]
    public bool CareerPaymentHold
    {
        get => _careerPaymentHold;
        set => SetProperty(ref _careerPaymentHold, value);
    }

    [JsonIgnore]
    public string CareerPaymentHoldMessage
    {
        get => _careerPaymentHoldMessage;
        // A null assignment is stored as an empty string, so readers never see null.
        set => SetProperty(ref _careerPaymentHoldMessage, value ?? string.Empty);
    }

    /// <summary>
    /// The authoritative statistics below are JsonIgnore, so they reset on every load until set
    /// again.
    /// </summary>
    [JsonIgnore]
    public bool HasAuthoritativeFlightStatistics { get; set; }
    [JsonIgnore]
    public int AuthoritativeCompletedFlightCount { get; set; }
    [JsonIgnore]
    public long AuthoritativeTotalFlightSeconds { get; set; }
    [JsonIgnore]
    public double? AuthoritativeAverageGradePercent { get; set; }
    /// <summary>
    /// Only ReplaceAuthoritativeMasteryCounts sets this, and it only ever sets it to true.
    /// </summary>
    [JsonIgnore]
    public bool HasAuthoritativeMastery { get; private set; }
    /// <summary>
    /// Exposes the live dictionary through a read-only view, so the contents a caller sees change
    /// on the next replace.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, int> AuthoritativeAirlineMasteryLegCounts => _authoritativeAirlineMasteryLegCounts;
    [JsonIgnore]
    public IReadOnlyDictionary<string, int> AuthoritativeArchiveMasteryLegCounts => _authoritativeArchiveMasteryLegCounts;
    /// <summary>
    /// Rebuilds both mastery maps from scratch. A null argument counts as empty, keys are trimmed,
    /// and blank keys or non-positive counts are dropped. Counts are capped at 100,000,000. Keys
    /// that differ only by case or surrounding spaces collapse, and the later entry wins. For
    /// example, {" DL ": 5, "AA": 0} becomes {"DL": 5}. All three notifications fire even if
    /// nothing changed.
    /// </summary>
    public void ReplaceAuthoritativeMasteryCounts(
        IReadOnlyDictionary<string, int> airlineCounts,
        IReadOnlyDictionary<string, int> archiveCounts)
    {
        _authoritativeAirlineMasteryLegCounts.Clear();
        _authoritativeArchiveMasteryLegCounts.Clear();
        foreach (KeyValuePair<string, int> entry in airlineCounts ?? new Dictionary<string, int>())
        {
            if (!string.IsNullOrWhiteSpace(entry.Key) && entry.Value > 0)
                _authoritativeAirlineMasteryLegCounts[entry.Key.Trim()] = Math.Min(100_000_000, entry.Value);
        }
        foreach (KeyValuePair<string, int> entry in archiveCounts ?? new Dictionary<string, int>())
        {
            if (!string.IsNullOrWhiteSpace(entry.Key) && entry.Value > 0)
                _authoritativeArchiveMasteryLegCounts[entry.Key.Trim()] = Math.Min(100_000_000, entry.Value);
        }

        HasAuthoritativeMastery = true;
        OnPropertyChanged(nameof(HasAuthoritativeMastery));
        OnPropertyChanged(nameof(AuthoritativeAirlineMasteryLegCounts));
        OnPropertyChanged(nameof(AuthoritativeArchiveMasteryLegCounts));
    }
    /// <summary>
    /// Null is stored as an empty string before the equality check.
    /// </summary>
    public string VatsimCid { get => _vatsimCid; set => SetProperty(ref _vatsimCid, value ?? ""); }
    public string? CurrentAirlineId { get; set; }
    public long RosterResetVersion { get; set; }
    /// <summary>Last tab the pilot flew for - new flights default to this airline or archive.</summary>
    public string? SelectedFlyingAirlineKey { get; set; }
    /// <summary>
    /// Trims the key, then strips one trailing "#concorde" case-insensitively, so " DL#Concorde"
    /// becomes "DL". Null gives an empty string.
    /// </summary>
    public static string CanonicalizeFlyingKey(string? key)
    {
        string value = key?.Trim() ?? string.Empty;
        return value.EndsWith("#concorde", StringComparison.OrdinalIgnoreCase)
            ? value[..^"#concorde".Length]
            : value;
    }

    /// <summary>
    /// Canonicalizes only a valid airline operation identity for authority-bound work. Unknown
    /// aliases and invalid identifiers fail closed instead of becoming user-controlled server keys.
    /// </summary>
    public static bool TryNormalizeAuthorityFlyingIdentity(string? key, out string identity)
    {
        // Strips "#concorde", then separates an optional "#gig" suffix. A key the division catalog
        // knows always passes. Any other key must be 2 to 4 letters or digits. For example,
        // "dl#gig" becomes "DL#gig", while an unknown "ab-c" fails with an empty identity.
        string candidate = CanonicalizeFlyingKey(key).Trim();
        bool gig = candidate.EndsWith("#gig", StringComparison.OrdinalIgnoreCase);
        string stableKey = gig ? candidate[..^"#gig".Length] : candidate;
        // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
        if (AirlineDivisionCatalog.Current.Find(stableKey) is null
            && (stableKey.Length < 2 || stableKey.Length > 4 || !stableKey.All(char.IsLetterOrDigit)))
        {
            identity = string.Empty;
            return false;
        }
        // Only the airline part is upper-cased; the "#gig" suffix is appended in lower case.
        identity = stableKey.ToUpperInvariant() + (gig ? "#gig" : string.Empty);
        return true;
    }
    /// <summary>
    /// The pilot's own selection comes first, then an active contract gig (returned as airline plus
    /// "#gig", not canonicalized), then the canonical current airline. With no selection, an active
    /// gig for "UA" gives "UA#gig". With none of these set, the result is an empty string.
    /// </summary>
    [JsonIgnore]
    public string? EffectiveFlyingKey
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SelectedFlyingAirlineKey))
                return CanonicalizeFlyingKey(SelectedFlyingAirlineKey);
            return HasActiveContractGig ? ActiveContractGigAirlineId + "#gig" : CanonicalizeFlyingKey(CurrentAirlineId);
        }
    }
    public string? TargetAirlineId { get; set; }
    public int LegsAtCurrentAirline { get; set; }
    public int EmploymentConnections { get; set; }

    /// <summary>
    /// The getter returns the verified list, which is empty while unverified, so serialization
    /// writes only verified IDs. The setter, which deserialization uses, stores normalized IDs in
    /// the untrusted cache and never touches the verified set.
    /// </summary>
    public List<string> OwnedArchiveRoutePacks
    {
        get => VerifiedArchiveRoutePacks.ToList();
        set
        {
            lock (_archiveEntitlementLock)
            {
                _untrustedArchiveRoutePackCache = NormalizeArchiveRoutePackIds(value).ToList();
            }
        }
    }

    [JsonIgnore]
    public bool ArchiveEntitlementsVerified
    {
        get { lock (_archiveEntitlementLock) return _archiveEntitlementsVerified; }
    }

    [JsonIgnore]
    public IReadOnlyList<string> VerifiedArchiveRoutePacks
    {
        get
        {
            lock (_archiveEntitlementLock)
            {
                // Returns a sorted copy, so callers cannot change the set. The result is empty
                // until entitlements have been verified.
                return _archiveEntitlementsVerified
                    ? _verifiedArchiveRoutePacks.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray()
                    : Array.Empty<string>();
            }
        }
    }
    public int XpBoostOneDayCount { get; set; }
    public int XpBoostThreeDayCount { get; set; }
    public int XpBoostSevenDayCount { get; set; }
    public int XpBoostThirtyDayCount { get; set; }
    public DateTime? ActiveXpBoostStartedUtc { get; set; }
    public DateTime? ActiveXpBoostExpiresUtc { get; set; }
    public int PendingXpBoostActivationDays { get; set; }

    public int FiveStarGuestOneFlightCount { get; set; }
    public int FiveStarGuestThreeFlightCount { get; set; }
    public int FiveStarGuestSevenFlightCount { get; set; }
    public int ContractGigFiveLegCount { get; set; }
    public int ContractGigTenLegCount { get; set; }
    // Future-proof contract balance: every new contract pack adds the same
    // number of legs, while the legacy per-package fields remain readable.
    public int ContractGigLegBalance { get; set; }
    public string? ActiveFiveStarGuestAirlineId { get; set; }
    public int ActiveFiveStarGuestFlightsRemaining { get; set; }
    /// <summary>
    /// The number of legs committed at activation. TryAlignActiveContractGigToRoster rewrites it,
    /// and it is zeroed when the final leg is consumed.
    /// </summary>
    public int ActiveContractGigLegsCommitted { get; set; }

    /// <summary>
    /// Local durable marker for a final flight whose server XP applied but whose roster consume
    /// was deferred by a transient/auth failure. It records concrete progress; no flight result
    /// is replayed, so XP and reputation cannot be awarded a second time.
    /// </summary>
    public string? PendingContractGigCompletionAirlineId { get; set; }
    /// <summary>
    /// Paired with the airline ID above. HasPendingContractGigCompletion needs both a non-blank ID
    /// and a positive count.
    /// </summary>
    public int PendingContractGigCompletionLegs { get; set; }

    /// <summary>
    /// The rank cap comes from Airline.MaxStarTierFor. The reputation tier is the last tier from 2
    /// to 5 whose minimum reputation is met, defaulting to 1. The result is the lower of the two.
    /// For example, a rank allowing 4 stars with reputation meeting tiers 2 and 3 gives 3. The loop
    /// does not break early, and it casts the number straight to AirlineStarRating.
    /// </summary>
    public int MaxEligibleStarTier()
    {
        int rankTier = Airline.MaxStarTierFor(CurrentLevel);
        int reputationTier = 1;
        for (int tier = 2; tier <= 5; tier++)
        {
            if (Reputation >= Economy.MinReputation((AirlineStarRating)tier))
                reputationTier = tier;
        }
        return Math.Min(rankTier, reputationTier);
    }

    /// <summary>
    /// Only historic archive airlines are excluded; nothing about the pilot is consulted.
    /// </summary>
    public bool CanUseEmploymentConnectionFor(Airline airline) => !airline.IsHistoricArchive;

    /// <summary>
    /// Returns false while unverified. Otherwise it matches the trimmed ID case-insensitively, or
    /// accepts any of the four individual pack IDs when "archive_pass_a_tier" is owned. For
    /// example, verified {"archive_pass_a_tier"} with the query " ARCHIVE_TWA_JET_AGE " gives true.
    /// </summary>
    public bool OwnsArchiveRoutePack(string? archiveId)
    {
        if (string.IsNullOrWhiteSpace(archiveId)) return false;
        string normalized = archiveId.Trim();
        lock (_archiveEntitlementLock)
        {
            if (!_archiveEntitlementsVerified) return false;
            if (_verifiedArchiveRoutePacks.Contains(normalized)) return true;
            return _verifiedArchiveRoutePacks.Contains("archive_pass_a_tier") &&
                   IndividualArchivePackIds.Any(id => string.Equals(id, normalized, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Adds the ID only to the untrusted cache. It has no effect on any ownership check and raises
    /// no notification.
    /// </summary>
    public void GrantArchiveRoutePack(string? archiveId)
    {
        if (string.IsNullOrWhiteSpace(archiveId)) return;
        string normalized = archiveId.Trim();
        lock (_archiveEntitlementLock)
        {
            if (!_untrustedArchiveRoutePackCache.Any(id => string.Equals(id, normalized, StringComparison.OrdinalIgnoreCase)))
                _untrustedArchiveRoutePackCache.Add(normalized);
        }
    }

    /// <summary>
    /// Returns early when already cleared to avoid redundant notifications. Afterwards every
    /// ownership check returns false until a verified replace or grant.
    /// </summary>
    public void ClearVerifiedArchiveRoutePacks()
    {
        lock (_archiveEntitlementLock)
        {
            if (!_archiveEntitlementsVerified && _verifiedArchiveRoutePacks.Count == 0) return;
            _verifiedArchiveRoutePacks.Clear();
            _archiveEntitlementsVerified = false;
        }
        NotifyArchiveEntitlementsChanged();
    }

    /// <summary>
    /// Normalizes outside the lock, then swaps the whole verified set. An empty input still marks
    /// entitlements verified, meaning the pilot owns nothing, which differs from unverified. The
    /// untrusted cache is overwritten with a sorted copy of the verified set.
    /// </summary>
    public void ReplaceVerifiedArchiveRoutePacks(IEnumerable<string> archiveIds)
    {
        List<string> normalized = NormalizeArchiveRoutePackIds(archiveIds).ToList();
        lock (_archiveEntitlementLock)
        {
            _verifiedArchiveRoutePacks.Clear();
            foreach (string id in normalized) _verifiedArchiveRoutePacks.Add(id);
            _archiveEntitlementsVerified = true;
            _untrustedArchiveRoutePackCache = _verifiedArchiveRoutePacks.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
        }
        NotifyArchiveEntitlementsChanged();
    }

    /// <summary>
    /// Additive, unlike Replace: existing verified IDs stay. An input that is empty after
    /// normalization returns early, without marking entitlements verified and without notifying.
    /// </summary>
    public void GrantVerifiedArchiveRoutePacks(IEnumerable<string> archiveIds)
    {
        List<string> normalized = NormalizeArchiveRoutePackIds(archiveIds).ToList();
        if (normalized.Count == 0) return;
        lock (_archiveEntitlementLock)
        {
            foreach (string id in normalized) _verifiedArchiveRoutePacks.Add(id);
            _archiveEntitlementsVerified = true;
            _untrustedArchiveRoutePackCache = _verifiedArchiveRoutePacks.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
        }
        NotifyArchiveEntitlementsChanged();
    }

    /// <summary>
    /// Null becomes empty, blanks are dropped, IDs are trimmed, and case-insensitive duplicates
    /// keep their first spelling. For example, [" a", "A", ""] becomes ["a"].
    /// </summary>
    private static IEnumerable<string> NormalizeArchiveRoutePackIds(IEnumerable<string>? archiveIds) =>
        (archiveIds ?? [])
        .Where(id => !string.IsNullOrWhiteSpace(id))
        .Select(id => id.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Covers every property whose value is computed from the verified set or the verified flag.
    /// </summary>
    private void NotifyArchiveEntitlementsChanged()
    {
        OnPropertyChanged(nameof(ArchiveEntitlementsVerified));
        OnPropertyChanged(nameof(VerifiedArchiveRoutePacks));
        OnPropertyChanged(nameof(OwnedArchiveRoutePacks));
        OnPropertyChanged(nameof(HasHistoricalArchiveVolumeOne));
        OnPropertyChanged(nameof(HasArchivePass));
        OnPropertyChanged(nameof(OwnedIndividualArchivePackCount));
    }

    /// <summary>
    /// These are the packs that "archive_pass_a_tier" covers in OwnsArchiveRoutePack, and the packs
    /// that OwnedIndividualArchivePackCount counts.
    /// </summary>
    private static readonly string[] IndividualArchivePackIds =
    [
        "archive_concorde",
        "archive_pan_am_clipper",
        "archive_twa_jet_age",
        "archive_us_airways"
    ];

    [JsonIgnore]
    public bool HasHistoricalArchiveVolumeOne
    {
        get
        {
            lock (_archiveEntitlementLock)
            {
                if (!_archiveEntitlementsVerified) return false;
                // Either the pass alone or all four individual packs qualify. The set's comparer
                // makes both checks case-insensitive.
                return _verifiedArchiveRoutePacks.Contains("archive_pass_a_tier") ||
                    IndividualArchivePackIds.All(packId => _verifiedArchiveRoutePacks.Contains(packId));
            }
        }
    }

    [JsonIgnore]
    public bool HasArchivePass => HasHistoricalArchiveVolumeOne;

    /// <summary>
    /// Counts only individual pack IDs from the verified snapshot, from 0 to 4. An owner of only
    /// the pass gets 0 here, even though OwnsArchiveRoutePack returns true for each pack.
    /// </summary>
    [JsonIgnore]
    public int OwnedIndividualArchivePackCount => VerifiedArchiveRoutePacks
        .Select(id => id.Trim())
        .Where(id => IndividualArchivePackIds.Contains(id, StringComparer.OrdinalIgnoreCase))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Count();
    /// <summary>
    /// Only exactly 1 gives the singular form, so 0 reads "0 contract flights".
    /// </summary>
    public static string ContractGigLabel(int flights) => $"{flights} contract flight{(flights == 1 ? "" : "s")}";
    public static string FiveStarGuestContractLabel(int flights) => ContractGigLabel(flights);

    /// <summary>
    /// Maps a package size to its legacy count field; sizes 5 and 10 read the ContractGig fields.
    /// Any other size, and the ContractGigLegBalance, give 0.
    /// </summary>
    public int GetFiveStarGuestContractCount(int flights) => flights switch
    {
        1 => FiveStarGuestOneFlightCount,
        3 => FiveStarGuestThreeFlightCount,
        5 => ContractGigFiveLegCount,
        7 => FiveStarGuestSevenFlightCount,
        10 => ContractGigTenLegCount,
        _ => 0
    };

    [JsonIgnore]
    public bool HasFiveStarGuestContractInventory =>
        ContractGigLegBalance > 0 ||
        FiveStarGuestOneFlightCount > 0 ||
        FiveStarGuestThreeFlightCount > 0 ||
        FiveStarGuestSevenFlightCount > 0 ||
        ContractGigFiveLegCount > 0 ||
        ContractGigTenLegCount > 0;
    [JsonIgnore]
    public bool HasContractGigInventory => HasFiveStarGuestContractInventory;

    /// <summary>
    /// Each legacy package count is weighted by its size. For example, two one-flight packs plus
    /// one ten-leg pack gives 12.
    /// </summary>
    [JsonIgnore]
    public int TotalFiveStarGuestContractFlights =>
        FiveStarGuestOneFlightCount +
        (FiveStarGuestThreeFlightCount * 3) +
        (ContractGigFiveLegCount * 5) +
        (FiveStarGuestSevenFlightCount * 7) +
        (ContractGigTenLegCount * 10);
    /// <summary>
    /// Legs available before normalization. With a balance of 4 plus the 12 legacy legs above, this
    /// gives 16.
    /// </summary>
    [JsonIgnore]
    public int TotalContractGigLegs => ContractGigLegBalance + TotalFiveStarGuestContractFlights;

    [JsonIgnore]
    public bool HasActiveFiveStarGuestContract =>
        !string.IsNullOrWhiteSpace(ActiveFiveStarGuestAirlineId) &&
        ActiveFiveStarGuestFlightsRemaining > 0;
    [JsonIgnore]
    public bool HasActiveContractGig => HasActiveFiveStarGuestContract;
    [JsonIgnore]
    public string? ActiveContractGigAirlineId => ActiveFiveStarGuestAirlineId;
    [JsonIgnore]
    public int ActiveContractGigLegsRemaining => ActiveFiveStarGuestFlightsRemaining;
    /// <summary>
    /// Derived from the remaining count, so it changes whenever remaining changes. For example, 5
    /// committed with 2 remaining gives 3.
    /// </summary>
    [JsonIgnore]
    public int ActiveContractGigLegsCompleted =>
        Math.Max(0, ActiveContractGigLegsCommitted - ActiveFiveStarGuestFlightsRemaining);
    [JsonIgnore]
    public bool HasPendingContractGigCompletion =>
        !string.IsNullOrWhiteSpace(PendingContractGigCompletionAirlineId) &&
        PendingContractGigCompletionLegs > 0;

    [JsonIgnore]
    public string ActiveFiveStarGuestContractDisplay => HasActiveFiveStarGuestContract
        ? $"{ActiveFiveStarGuestFlightsRemaining:N0} contract flight{(ActiveFiveStarGuestFlightsRemaining == 1 ? "" : "s")} remaining"
        : "No active contract gig";
    [JsonIgnore]
    public string ActiveContractGigDisplay => ActiveFiveStarGuestContractDisplay;

    public void GrantFiveStarGuestContract(int flights) => GrantContractGig(flights);

    /// <summary>
    /// Non-positive amounts are ignored. Grants go to the single balance, never to the legacy
    /// package fields.
    /// </summary>
    public void GrantContractGig(int flights)
    {
        if (flights > 0) ContractGigLegBalance += flights;
    }

    public bool IsActiveFiveStarGuestContractFor(string? airlineId) =>
        HasActiveFiveStarGuestContract &&
        !string.IsNullOrWhiteSpace(airlineId) &&
        string.Equals(ActiveFiveStarGuestAirlineId, airlineId, StringComparison.OrdinalIgnoreCase);
    public bool IsActiveContractGigFor(string? airlineId) => IsActiveFiveStarGuestContractFor(airlineId);

    /// <summary>
    /// The airline is not consulted. A pending completion does not block activation.
    /// </summary>
    public bool CanActivateFiveStarGuestContractFor(Airline airline) =>
        HasFiveStarGuestContractInventory &&
        !HasActiveFiveStarGuestContract;
    public bool CanActivateContractGigFor(Airline airline) => CanActivateFiveStarGuestContractFor(airline);

    public bool TryActivateFiveStarGuestContract(Airline airline, out string message)
    {
        message = "";
        // Passes the full total, so this path commits every owned leg at once. For example, a
        // balance of 3 plus one ten-leg pack commits 13 legs.
        return TryActivateContractGig(airline, TotalContractGigLegs, out message);
    }
    /// <summary>
    /// Has no leg count, so it commits all legs through the five-star-guest path.
    /// </summary>
    public bool TryActivateContractGig(Airline airline, out string message) => TryActivateFiveStarGuestContract(airline, out message);

    /// <summary>
    /// Moves legacy package legs into the balance and zeroes the packages. Running it twice changes
    /// nothing.
    /// </summary>
    private void NormalizeContractGigLegs()
    {
        int legacy = TotalFiveStarGuestContractFlights;
        if (legacy <= 0) return;
        ContractGigLegBalance += legacy;
        FiveStarGuestOneFlightCount = 0;
        FiveStarGuestThreeFlightCount = 0;
        ContractGigFiveLegCount = 0;
        FiveStarGuestSevenFlightCount = 0;
        ContractGigTenLegCount = 0;
    }

    /// <summary>
    /// The active-contract check runs before normalization, so a rejected call mutates nothing.
    /// Normalization happens before validation, so legacy packages stay folded even if the leg
    /// count is then rejected. For example, a balance of 0 plus one three-leg pack with legs 2
    /// leaves a balance of 1 and an active contract of 2 legs.
    /// </summary>
    public bool TryActivateContractGig(Airline airline, int legs, out string message)
    {
        message = "";
        if (HasActiveContractGig)
        {
            message = "Finish your active contract before applying to another airline.";
            return false;
        }
        NormalizeContractGigLegs();
        if (legs < 1)
        {
            message = "Choose at least one leg to fly.";
            return false;
        }
        if (legs > ContractGigLegBalance)
        {
            message = "You don't have that many contract flights.";
            return false;
        }
        ContractGigLegBalance -= legs;
        // The contract is keyed by the airline's StableKey, which later consume and align calls
        // must match case-insensitively.
        ActiveFiveStarGuestAirlineId = airline.StableKey;
        ActiveFiveStarGuestFlightsRemaining = legs;
        ActiveContractGigLegsCommitted = legs;
        // Starting a new contract discards any pending completion marker.
        ClearPendingContractGigCompletion();
        message = $"Contracting with {airline.Name} for {ContractGigLabel(legs)}.";
        return true;
    }

    /// <summary>
    /// Returns false unless a contract is active for this airline. When the last leg is used, the
    /// active contract ends and a pending completion marker takes its place. For example, 3
    /// committed with 1 remaining leaves nothing active and a pending marker of (airline, 3).
    /// </summary>
    public bool ConsumeFiveStarGuestFlight(string? airlineId)
    {
        if (!IsActiveFiveStarGuestContractFor(airlineId)) return false;
        string completedAirlineId = ActiveFiveStarGuestAirlineId!;
        ActiveFiveStarGuestFlightsRemaining = Math.Max(0, ActiveFiveStarGuestFlightsRemaining - 1);
        if (ActiveFiveStarGuestFlightsRemaining == 0)
        {
            // Preserve just enough identity to retry the final remote roster consume after
            // a timeout/restart without violating the server's one-flight transition contract.
            PendingContractGigCompletionAirlineId = completedAirlineId;
            // The floor of 1 keeps HasPendingContractGigCompletion true even when no commitment
            // count was recorded.
            PendingContractGigCompletionLegs = Math.Max(1, ActiveContractGigLegsCommitted);
            ActiveFiveStarGuestAirlineId = null;
            ActiveContractGigLegsCommitted = 0;
        }
        return true;
    }
    public bool ConsumeContractGigLeg(string? airlineId) => ConsumeFiveStarGuestFlight(airlineId);

    /// <summary>
    /// Reconciles a fixed-size contract after roster leave/release or remote seeding.
    /// Unflown remote commitments are credited back instead of charging for rejoined work.
    /// </summary>
    public bool TryAlignActiveContractGigToRoster(string? airlineId, int rosteredOutstandingLegs, out int refundedLegs)
    {
        refundedLegs = 0;
        if (!IsActiveContractGigFor(airlineId) ||
            rosteredOutstandingLegs < 1 ||
            rosteredOutstandingLegs >= ActiveFiveStarGuestFlightsRemaining)
            return false;
        NormalizeContractGigLegs();
        // Must be read before remaining is reduced, because the completed count is derived from
        // it.
        int completed = ActiveContractGigLegsCompleted;
        refundedLegs = ActiveFiveStarGuestFlightsRemaining - rosteredOutstandingLegs;
        ContractGigLegBalance += refundedLegs;
        ActiveFiveStarGuestFlightsRemaining = rosteredOutstandingLegs;
        ActiveContractGigLegsCommitted = completed + rosteredOutstandingLegs;
        return true;
    }

    public void ClearPendingContractGigCompletion()
    {
        PendingContractGigCompletionAirlineId = null;
        PendingContractGigCompletionLegs = 0;
    }

    public static string XpBoostDurationLabel(int days) => days switch
    {
        1 => "24 hours",
        3 => "3 days",
        7 => "7 days",
        30 => "30 days",
        _ => $"{days} days"
    };

    public int GetXpBoostCount(int days) => days switch
    {
        1 => XpBoostOneDayCount,
        3 => XpBoostThreeDayCount,
        7 => XpBoostSevenDayCount,
        30 => XpBoostThirtyDayCount,
        _ => 0
    };

    /// <summary>
    /// Durations other than 1, 3, 7 and 30 days are silently ignored.
    /// </summary>
    public void GrantXpBoost(int days)
    {
        switch (days)
        {
            case 1: XpBoostOneDayCount++; break;
            case 3: XpBoostThreeDayCount++; break;
            case 7: XpBoostSevenDayCount++; break;
            case 30: XpBoostThirtyDayCount++; break;
        }
    }

    /// <summary>
    /// Active means start &lt;= utc &lt; expiry with a multiplier above 1.0. Both timestamps must
    /// be set.
    /// </summary>
    public bool IsXpBoostActiveAt(DateTime utc)
    {
        return ActiveXpBoostStartedUtc.HasValue
            && ActiveXpBoostExpiresUtc.HasValue
            && ActiveXpBoostMultiplier > 1.0
            && utc >= ActiveXpBoostStartedUtc.Value
            && utc < ActiveXpBoostExpiresUtc.Value;
    }

    [JsonIgnore]
    public bool HasActiveXpBoost => IsXpBoostActiveAt(EffectiveUtcNow);

    [JsonIgnore]
    public string ActiveXpBoostDisplay
    {
        get
        {
            if (!HasActiveXpBoost || ActiveXpBoostExpiresUtc is not { } expiresUtc)
                return "No active XP boost";
            // Time left is measured from DateTime.UtcNow. Both units round up: 1.2 days shows
            // "2d", 5.5 hours "6h", and anything under an hour "1h". A multiplier of 2.0 prints as
            // "2x".
            TimeSpan remaining = expiresUtc - DateTime.UtcNow;
            string span = remaining.TotalDays >= 1
                ? $"{Math.Ceiling(remaining.TotalDays):0}d"
                : $"{Math.Max(1, Math.Ceiling(remaining.TotalHours)):0}h";
            return $"{ActiveXpBoostMultiplier:0.#}x XP active · {span} left";
        }
    }

    /// <summary>
    /// Gives the stored multiplier as a decimal when a boost is active at EffectiveUtcNow,
    /// otherwise 1.
    /// </summary>
    public decimal XpMultiplierForFlightStartedAt(DateTime? startedUtc)
    {
        if (!IsXpBoostActiveAt(EffectiveUtcNow))
            return 1m;
        return (decimal)ActiveXpBoostMultiplier;
    }

    /// <summary>
    /// Refused while any boost is active, whatever its duration. An expired boost is simply
    /// replaced. Durations with no inventory, including unknown ones that GetXpBoostCount maps to
    /// 0, fail at the count check. On success one item is spent and the boost runs for exactly the
    /// given number of days from nowUtc at 2x.
    /// </summary>
    public bool TryActivateXpBoost(int days, DateTime nowUtc, out string message)
    {
        message = "";
        if (IsXpBoostActiveAt(nowUtc))
        {
            message = "An XP boost is already active.";
            return false;
        }

        int available = GetXpBoostCount(days);
        if (available <= 0)
        {
            message = $"You do not have a {XpBoostDurationLabel(days)} XP boost.";
            return false;
        }

        switch (days)
        {
            case 1: XpBoostOneDayCount--; break;
            case 3: XpBoostThreeDayCount--; break;
            case 7: XpBoostSevenDayCount--; break;
            case 30: XpBoostThirtyDayCount--; break;
            default:
                message = "Unknown XP boost duration.";
                return false;
        }

        ActiveXpBoostStartedUtc = nowUtc;
        ActiveXpBoostExpiresUtc = nowUtc.AddDays(days);
        ActiveXpBoostMultiplier = 2.0;
        message = $"2x XP boost active for {XpBoostDurationLabel(days)}.";
        return true;
    }
    public PilotLevel CurrentLevel { get => _currentLevel; set => SetProperty(ref _currentLevel, value); }
    private int _currentXP = 0;
    public int CurrentXP { get => _currentXP; set => SetProperty(ref _currentXP, value); }
    public double Reputation { get => _reputation; set => SetProperty(ref _reputation, value); }
    public DateTime? LastJobApplicationDate { get; set; }
    /// <summary>
    /// A persisted high-water mark of observed UTC time, kept by EffectiveUtcNow and
    /// SanitizeOnLoad.
    /// </summary>
    public DateTime LastObservedUtc { get; set; }
    /// <summary>
    /// Never moves backwards. If LastObservedUtc is 12:00 and the clock is set back to 11:00, reads
    /// still return 12:00. Each read may write LastObservedUtc without raising a notification.
    /// </summary>
    [JsonIgnore]
    public DateTime EffectiveUtcNow
    {
        get
        {
            DateTime now = DateTime.UtcNow;
            if (now > LastObservedUtc) LastObservedUtc = now;
            return LastObservedUtc;
        }
    }
    public DateTime? LastRejectionUtc { get; set; }

    /// <summary>
    /// True if any airline's rejection lies within the last seven days. ToUniversalTime treats
    /// Local and Unspecified values as local time.
    /// </summary>
    [JsonIgnore]
    public bool IsInReapplyCooldown =>
        RejectionCooldownsByAirlineUtc is not null &&
        RejectionCooldownsByAirlineUtc.Values.Any(rejectedAtUtc => EffectiveUtcNow < rejectedAtUtc.ToUniversalTime().AddDays(ReapplyCooldownDays));

    /// <summary>
    /// Uses the latest rejection whose key matches the airline.
    /// </summary>
    public bool IsInReapplyCooldownFor(Airline airline)
        => RejectionUtcFor(airline) is { } rejectedAtUtc && EffectiveUtcNow < rejectedAtUtc.AddDays(ReapplyCooldownDays);

    /// <summary>
    /// Rounds the remaining wait up, with at least 1 while in cooldown. A rejection 6.2 days ago
    /// gives 1, and one an hour ago gives 7.
    /// </summary>
    public int DaysUntilCanReapplyFor(Airline airline)
    {
        if (RejectionUtcFor(airline) is not { } latestRejectionUtc || EffectiveUtcNow >= latestRejectionUtc.AddDays(ReapplyCooldownDays)) return 0;
        return Math.Max(1, (int)Math.Ceiling((latestRejectionUtc.AddDays(ReapplyCooldownDays) - EffectiveUtcNow).TotalDays));
    }

    /// <summary>
    /// Scans every entry because several stored keys can match one airline through MatchesEmployer,
    /// and keeps the latest UTC time. A null airline or a null dictionary gives null.
    /// </summary>
    private DateTime? RejectionUtcFor(Airline airline)
    {
        if (airline is null || RejectionCooldownsByAirlineUtc is null) return null;
        DateTime? latest = null;
        foreach (var (rejectedKey, rejectedAt) in RejectionCooldownsByAirlineUtc)
        {
            DateTime rejectedAtUtc = rejectedAt.ToUniversalTime();
            if (airline.MatchesEmployer(rejectedKey) && (latest is null || rejectedAtUtc > latest.Value))
                latest = rejectedAtUtc;
        }
        return latest;
    }
    public const int ReapplyCooldownDays = 7;
    public decimal TotalEarnings { get => _totalEarnings; set => SetProperty(ref _totalEarnings, value); }
    public DateTime EmploymentStartDate { get; set; }
    public DateTime? LastUpdatedUtc { get; set; }
    public int MemberNumber { get; set; }
    public bool HasSeenFtux { get; set; }
    public DateTimeOffset? WeeklyEventPreferenceChangedAt { get; set; }

    [JsonIgnore]
    public Airline? CurrentAirline { get; set; }

    /// <summary>
    /// Prefers the attached CurrentAirline. Otherwise it looks up CurrentAirlineId among all
    /// airlines, falling back to OneStar when nothing matches.
    /// </summary>
    [JsonIgnore]
    public AirlineStarRating EmployerTier
    {
        get
        {
            var airline = CurrentAirline;
            if (airline != null) return airline.StarRating;
            var found = Airline.GetAllAirlines().FirstOrDefault(candidate => candidate.MatchesId(CurrentAirlineId));
            return found?.StarRating ?? AirlineStarRating.OneStar;
        }
    }

    /// <summary>
    /// At Chief the next level is Chief itself, so this gives 130000.
    /// </summary>
    public int XPRequiredForNextLevel => GetXPRequiredForLevel(GetNextLevel());

    /// <summary>
    /// XP above the current rank's threshold, floored at 0. For example, a First Officer with 7500
    /// XP gives 2500.
    /// </summary>
    public int XPProgressToNextLevel
    {
        get
        {
            int currentRequired = GetXPRequiredForLevel(CurrentLevel);
            return Math.Max(0, CurrentXP - currentRequired);
        }
    }

    /// <summary>
    /// A default EmploymentStartDate gives a huge elapsed span, so this is true.
    /// </summary>
    public bool CanChangeAirline => (EffectiveUtcNow - EmploymentStartDate).TotalDays >= 3;
    public bool CanApplyForNewJob => CanChangeAirline;
    /// <summary>
    /// The current operator is excluded. Both the three-day employment wait and the airline's own
    /// reapply cooldown must have passed.
    /// </summary>
    public bool CanApplyForNewJobTo(Airline airline) => !airline.MatchesOperator(CurrentAirlineId) && CanChangeAirline && !IsInReapplyCooldownFor(airline);

    public int DaysUntilCanApply
    {
        get
        {
            if (CanChangeAirline) return 0;
            // Elapsed days are truncated, not rounded. After 1.5 days this gives 2, after 2.9 days
            // it gives 1, and it never goes below 1 while blocked.
            return Math.Max(1, 3 - (int)(EffectiveUtcNow - EmploymentStartDate).TotalDays);
        }
    }

    /// <summary>
    /// The longer of the employment wait and the airline's reapply cooldown.
    /// </summary>
    public int DaysUntilCanApplyTo(Airline airline) => Math.Max(DaysUntilCanApply, DaysUntilCanReapplyFor(airline));

    /// <summary>
    /// For example, a First Officer (5000) with 12500 XP toward 20000 gives 7500/15000, which is
    /// 50%. A rank held above what the XP earns floors progress at 0%.
    /// </summary>
    public double XPProgressPercentage
    {
        get
        {
            if (CurrentLevel == PilotLevel.Chief) return 100.0;
            int currentRequired = GetXPRequiredForLevel(CurrentLevel);
            int nextRequired = GetXPRequiredForLevel(GetNextLevel());
            int currentProgress = Math.Max(0, CurrentXP - currentRequired);
            int xpNeeded = nextRequired - currentRequired;
            if (xpNeeded <= 0) return 0;
            return Math.Clamp((currentProgress / (double)xpNeeded) * 100.0, 0, 100);
        }
    }

    /// <summary>
    /// These thresholds must match LevelForXP. Unknown values give 0.
    /// </summary>
    public static int GetXPRequiredForLevel(PilotLevel level) => level switch
    {
        PilotLevel.JuniorFirstOfficer => 0,
        PilotLevel.FirstOfficer => 5000,
        PilotLevel.SeniorFirstOfficer => 20000,
        PilotLevel.Captain => 60000,
        PilotLevel.Chief => 130000,
        _ => 0
    };

    /// <summary>
    /// Chief maps to itself, and any unrecognised value maps to JuniorFirstOfficer.
    /// </summary>
    public PilotLevel GetNextLevel() => CurrentLevel switch
    {
        PilotLevel.JuniorFirstOfficer => PilotLevel.FirstOfficer,
        PilotLevel.FirstOfficer => PilotLevel.SeniorFirstOfficer,
        PilotLevel.SeniorFirstOfficer => PilotLevel.Captain,
        PilotLevel.Captain => PilotLevel.Chief,
        PilotLevel.Chief => PilotLevel.Chief,
        _ => PilotLevel.JuniorFirstOfficer
    };

    public void UpdateLevelFromXP()
    {
        // App-driven XP grants promotion, but never demotes — reconciling against the
        // server's stored rank must not strip level earned here (XP can run slightly
        // ahead of the server count until the next sync).
        PilotLevel earned = LevelForXP(CurrentXP);
        // The comparison uses the enum's underlying values. For example, a Captain with 10000 XP
        // earns FirstOfficer but stays Captain, while an unsupported stored level is replaced by
        // the earned one.
        CurrentLevel = IsSupportedLevel(CurrentLevel) && CurrentLevel > earned
            ? CurrentLevel
            : earned;
    }

    /// <summary>
    /// Checked from the highest threshold down, so 60000 gives Captain and negative XP gives
    /// JuniorFirstOfficer.
    /// </summary>
    public static PilotLevel LevelForXP(int xp) => xp switch
    {
        >= 130000 => PilotLevel.Chief,
        >= 60000 => PilotLevel.Captain,
        >= 20000 => PilotLevel.SeniorFirstOfficer,
        >= 5000 => PilotLevel.FirstOfficer,
        _ => PilotLevel.JuniorFirstOfficer
    };

    /// <summary>Returns true when the server might authorize this pilot's level.</summary>
    public static bool IsSupportedLevel(PilotLevel level) => level is
        PilotLevel.JuniorFirstOfficer or
        PilotLevel.FirstOfficer or
        PilotLevel.SeniorFirstOfficer or
        PilotLevel.Captain or
        PilotLevel.Chief;

    /// <summary>
    /// The offline-startup marker is checked first because the rank step at the end depends on it.
    /// Without a surviving marker the stored level is reset to JuniorFirstOfficer, so rank comes
    /// purely from XP.
    /// </summary>
    public void SanitizeOnLoad()
    {
        // A downloaded document can never grant its own offline-startup privilege.
        if (!string.Equals(OfflineStartupVerifiedUid, Id, StringComparison.Ordinal) ||
            OfflineStartupVerifiedAtUtc is not { Kind: not DateTimeKind.Unspecified } verifiedAtUtc ||
            verifiedAtUtc.ToUniversalTime() > DateTime.UtcNow.AddMinutes(5))
        {
            OfflineStartupVerifiedUid = string.Empty;
            OfflineStartupVerifiedAtUtc = null;
        }
        // Negative counters from a loaded document are clamped to zero before anything uses them.
        if (CurrentXP < 0) CurrentXP = 0;
        if (TotalEarnings < 0) TotalEarnings = 0;
        if (LegsAtCurrentAirline < 0) LegsAtCurrentAirline = 0;
        if (EmploymentConnections < 0) EmploymentConnections = 0;
        lock (_archiveEntitlementLock)
        {
            // Re-normalizes the untrusted cache in case the loaded list held blanks or duplicates.
            _untrustedArchiveRoutePackCache = NormalizeArchiveRoutePackIds(_untrustedArchiveRoutePackCache).ToList();
        }
        // JSON can set these lists to null, and they are dereferenced just below.
        CreditedFlightIds ??= new List<string>();
        CareerSettledFlightIds ??= new List<string>();
        // Keeps only the newest 1000 IDs by removing from the front. For example, 1200 entries
        // lose their first 200.
        if (CreditedFlightIds.Count > 1000) CreditedFlightIds.RemoveRange(0, CreditedFlightIds.Count - 1000);
        if (CareerSettledFlightIds.Count > 1000) CareerSettledFlightIds.RemoveRange(0, CareerSettledFlightIds.Count - 1000);
        if (XpBoostOneDayCount < 0) XpBoostOneDayCount = 0;
        if (XpBoostThreeDayCount < 0) XpBoostThreeDayCount = 0;
        if (XpBoostSevenDayCount < 0) XpBoostSevenDayCount = 0;
        if (XpBoostThirtyDayCount < 0) XpBoostThirtyDayCount = 0;
        if (ActiveXpBoostMultiplier < 1.0) ActiveXpBoostMultiplier = 1.0;
        if (ActiveXpBoostMultiplier > 2.0) ActiveXpBoostMultiplier = 2.0;
        // Caps the boost so it expires no later than 30 days after its start.
        if (ActiveXpBoostStartedUtc.HasValue && ActiveXpBoostExpiresUtc.HasValue)
        {
            DateTime maxDuration = ActiveXpBoostStartedUtc.Value.AddDays(30);
            if (ActiveXpBoostExpiresUtc.Value > maxDuration)
                ActiveXpBoostExpiresUtc = maxDuration;
        }
        DateTime nowUtc = DateTime.UtcNow;
        // Advances the high-water mark so EffectiveUtcNow starts from at least the load time.
        if (nowUtc > LastObservedUtc) LastObservedUtc = nowUtc;
        if (FiveStarGuestOneFlightCount < 0) FiveStarGuestOneFlightCount = 0;
        if (FiveStarGuestThreeFlightCount < 0) FiveStarGuestThreeFlightCount = 0;
        if (FiveStarGuestSevenFlightCount < 0) FiveStarGuestSevenFlightCount = 0;
        if (ContractGigFiveLegCount < 0) ContractGigFiveLegCount = 0;
        if (ContractGigTenLegCount < 0) ContractGigTenLegCount = 0;
        if (ContractGigLegBalance < 0) ContractGigLegBalance = 0;
        if (ActiveFiveStarGuestFlightsRemaining < 0) ActiveFiveStarGuestFlightsRemaining = 0;
        // An active contract needs both an airline and remaining legs, otherwise all active fields
        // are cleared. When both are present, the committed count is raised to at least the
        // remaining count, keeping the completed count non-negative.
        if (ActiveFiveStarGuestFlightsRemaining == 0 || string.IsNullOrWhiteSpace(ActiveFiveStarGuestAirlineId))
        {
            ActiveFiveStarGuestFlightsRemaining = 0;
            ActiveFiveStarGuestAirlineId = null;
            ActiveContractGigLegsCommitted = 0;
        }
        else if (ActiveContractGigLegsCommitted < ActiveFiveStarGuestFlightsRemaining)
        {
            ActiveContractGigLegsCommitted = ActiveFiveStarGuestFlightsRemaining;
        }
        // A pending completion needs both parts; otherwise both are cleared.
        if (PendingContractGigCompletionLegs <= 0 ||
            string.IsNullOrWhiteSpace(PendingContractGigCompletionAirlineId))
        {
            ClearPendingContractGigCompletion();
        }
        Reputation = Math.Clamp(Reputation, 0.0, 100.0);
        if (string.IsNullOrWhiteSpace(OfflineStartupVerifiedUid) || !IsSupportedLevel(CurrentLevel))
            CurrentLevel = PilotLevel.JuniorFirstOfficer;
        UpdateLevelFromXP();
    }

    /// <summary>
    /// Returns true only when the XP change produced a promotion. UpdateLevelFromXP never lowers
    /// the rank here.
    /// </summary>
    public bool AddExperience(int xp)
    {
        PilotLevel oldLevel = CurrentLevel;
        CurrentXP += xp;
        UpdateLevelFromXP();
        return CurrentLevel > oldLevel;
    }

    /// <summary>
    /// Returns true only when the total rose, so zero or negative amounts return false.
    /// </summary>
    public bool AddEarnings(decimal amount)
    {
        decimal oldEarnings = TotalEarnings;
        TotalEarnings += amount;
        return TotalEarnings > oldEarnings;
    }

    /// <summary>
    /// SanitizeOnLoad compares this ordinally with OfflineStartupVerifiedUid.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    [Required]
    public string Username { get; set; } = string.Empty;
    /// <summary>Lower-case form of the server-confirmed username.</summary>
    public string UsernameNormalized { get; set; } = string.Empty;
    /// <summary>Firebase uid the username was confirmed for.</summary>
    public string UsernameVerificationFirebaseUid { get; set; } = string.Empty;
    public int? UsernameVerifiedChangeCount { get; set; }
    [JsonIgnore]
    public string EffectiveUsername => Username?.Trim() ?? string.Empty;
    public string CountryRanksCountryCode { get; set; } = string.Empty;
    public List<string> VerifiedArchiveCountries { get; set; } = new();
    public List<string> VerifiedArchiveAirports { get; set; } = new();
    public List<string> UnlockedLondonRouteIds { get; set; } = new();
    public List<string> UnlockedChileRouteIds { get; set; } = new();
    public string MainSimulator { get; set; } = string.Empty;
    [Required]
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Must equal Id for the offline-startup marker to survive SanitizeOnLoad. When empty, the
    /// stored level is discarded and recomputed from XP.
    /// </summary>
    public string OfflineStartupVerifiedUid { get; set; } = string.Empty;
}
