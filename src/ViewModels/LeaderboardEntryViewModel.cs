/*
 * Turns one leaderboard row into a bindable card model and later enriches it with the pilot's
 * public career profile. The constructor validates the username, clamps the row's counts, resolves
 * the airline (loaded catalog first, then a small built-in table, then the raw code) and builds
 * the place-based podium brushes and a username-derived avatar colour. BeginProfileLoad, then
 * ApplyPublicProfile or FailProfileLoad, drive the expanded section. ApplyPublicProfile fills
 * plain fields and then raises change notifications itself, because most display properties are
 * computed and have no setter of their own.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

public sealed class LeaderboardEntryViewModel : ViewModelBase
{
    /// <summary>
    /// Avatar palette; StablePaletteIndex reduces a username hash modulo this array's length, so
    /// adding or removing entries changes which colour every existing user gets.
    /// </summary>
    private static readonly string[] AvatarColors =
    {
        "#233B55", "#3A3157", "#244B48", "#4C342B", "#2F405D", "#3D3150"
    };

    // Airlines that may be missing from the loaded catalog; these are shown
    // by name and flag instead of their raw code.
    private static readonly IReadOnlyDictionary<string, (string Name, string Flag)> LegacyAirlines =
        new Dictionary<string, (string Name, string Flag)>(System.StringComparer.OrdinalIgnoreCase)
        {
            // Keys are matched ignoring case, so a lowercase code from the row still finds its
            // entry.
            ["ABN"] = ("Air Albania", "🇦🇱"),
            ["AGU"] = ("Air Guadeloupe", "🇬🇵"),
            ["AJX"] = ("Air Japan", "🇯🇵"),
            ["EZE"] = ("Eastern Airways", "🇬🇧"),
            ["NKS"] = ("Spirit Airlines", "🇺🇸"),
            ["STP"] = ("STP Airways", "🇸🇹"),
            ["SYL"] = ("Sayany Airlines", "🇷🇺")
        };

    private readonly string _airlineLogoCode;
    private readonly Airline? _cardAirline;
    /// <summary>
    /// Legs flown for the card's own airline, computed in ApplyPublicProfile; it stays 0 until a
    /// profile arrives.
    /// </summary>
    private int _cardAirlineCompletedLegs;
    private int _memberNumber;
    private bool _isProfileLoading;
    private bool _hasExpandedProfile;
    private string _memberCohort = string.Empty;
    private string _profileErrorMessage = string.Empty;
    private long _totalEarningsCents;
    private int _completedFlights;
    private double? _averageGradePercent;
    private long _totalFlightSeconds;
    private long _totalXp;
    private int _currentStreak;
    private string _favoriteAircraft = string.Empty;
    private string _favoriteAircraftProviderFamily = string.Empty;
    private long _longestFlightSeconds;
    private int _flightHistoryCount;
    private bool _historyTruncated;
    private int _completedFlightCount;
    private string _flightHistoryRoutesJson = "[]";

    public LeaderboardEntryViewModel(
        CareerAuthorityLeaderboardEntry entry,
        IReadOnlyList<Airline>? airlines = null,
        int currentUserMemberNumber = 0,
        string currentUserMemberCohort = "")
    {
        // Revalidate here so the view model cannot display username-owned content
        // from an unvalidated object created by another caller.
        if (!UsernamePolicy.TryValidateAuthoritativeDisplay(entry.Username, out var username, out _))
        {
            throw new InvalidOperationException(
                "The leaderboard returned an invalid public username.");
        }
        // Place is clamped to at least 1, so a zero or negative place from the row is displayed
        // and styled as first place.
        Place = Math.Max(1, entry.Place);
        Username = username;
        ServerTimedSeconds = Math.Max(0, entry.ServerTimedSeconds);
        // Completed flights never display below qualified flights: completed 3 with qualified 5
        // stores 5, and negative inputs count as 0.
        _completedFlightCount = Math.Max(
            Math.Max(0, entry.CompletedFlightCount),
            Math.Max(0, entry.QualifiedFlightCount));
        QualifiedFlightCount = Math.Max(0, entry.QualifiedFlightCount);
        IsCurrentUser = entry.IsCurrentUser;
        // A positive number from the row wins; otherwise only the current user's own row falls
        // back to the caller-supplied number, and every other row gets 0, which hides the member
        // badge.
        _memberNumber = Math.Max(0, entry.MemberNumber > 0
            ? entry.MemberNumber
            : IsCurrentUser ? currentUserMemberNumber : 0);
        _memberCohort = !string.IsNullOrEmpty(entry.MemberCohort)
            ? entry.MemberCohort
            : IsCurrentUser ? currentUserMemberCohort : string.Empty;
        // A level value the user model does not support becomes null, which makes RankDisplay read
        // "Rank unavailable" instead of throwing.
        Level = User.IsSupportedLevel((PilotLevel)entry.Level) ? (PilotLevel?)entry.Level : null;
        RankDisplay = Level?.DisplayName() ?? "Rank unavailable";
        var airlineId = (entry.CurrentAirlineId ?? string.Empty).Trim();
        var airline = airlines?.FirstOrDefault(candidate => candidate.MatchesId(airlineId));
        _cardAirline = airline;
        // The logo code prefers the catalog airline's stable key and falls back to the trimmed raw
        // id, which may be empty.
        _airlineLogoCode = airline?.StableKey ?? airlineId;
        if (airline is not null)
        {
            AirlineFlag = airline.CountryFlag;
            AirlineNameDisplay = airline.Name;
        }
        else if (LegacyAirlines.TryGetValue(airlineId, out var legacy))
        {
            AirlineFlag = legacy.Flag;
            AirlineNameDisplay = legacy.Name;
        }
        else
        {
            // An unknown code is shown upper-cased as-is; an empty or blank one gets a placeholder
            // name and no flag.
            AirlineNameDisplay = string.IsNullOrWhiteSpace(airlineId)
                ? "Airline unavailable"
                : airlineId.ToUpperInvariant();
        }
        // The flag and name are joined with two spaces; with no flag the name stands alone.
        AirlineDisplay = string.IsNullOrWhiteSpace(AirlineFlag)
            ? AirlineNameDisplay
            : AirlineFlag + "  " + AirlineNameDisplay;
        // Because the colour depends only on the username, the same pilot keeps the same avatar
        // colour across refreshes. For the username "A", the hash is 17 * 31 + 65 = 592, and 592 %
        // 6 = 4.
        AvatarBrush = Brush.Parse(AvatarColors[StablePaletteIndex(Username)]);

        // Metallic podium treatment, per place: a subtle radial aura, a
        // gradient surface and a metallic rim.
        var (accent, hot, deep) = Place switch
        {
            1 => (Color.Parse("#E4C17B"), Color.Parse("#FFE4AD"), Color.Parse("#263747")),
            2 => (Color.Parse("#CBD3DE"), Color.Parse("#F0F5FC"), Color.Parse("#25394F")),
            3 => (Color.Parse("#CE956F"), Color.Parse("#F0C5A3"), Color.Parse("#293744")),
            _ => (Color.Parse("#6BBFF3"), Color.Parse("#D8ECF8"), Color.Parse("#10131D")),
        };
        PodiumAccentBrush = new SolidColorBrush(accent);
        PodiumHotBrush = new SolidColorBrush(hot);
        PodiumAccentColor = accent;
        PodiumHotColor = hot;
        // The aura fades the accent colour from mostly transparent at the centre to fully
        // transparent at the edge.
        PodiumAuraBrush = new RadialGradientBrush
        {
            GradientStops = new GradientStops
            {
                new GradientStop(Color.FromArgb(84, accent.R, accent.G, accent.B), 0),
                new GradientStop(Color.FromArgb(24, accent.R, accent.G, accent.B), 0.45),
                new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), 1)
            }
        };
        // Diagonal gradient from top-left to bottom-right that starts at the place-specific deep
        // colour and then runs through shared dark stops.
        PodiumSurfaceBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(deep, 0),
                new GradientStop(Color.Parse("#142235"), 0.42),
                new GradientStop(Color.Parse("#0D1826"), 0.78),
                new GradientStop(Color.Parse("#1E3145"), 1)
            }
        };
        // Vertical rim gradient that keeps the accent hue but varies its opacity from top to
        // middle to bottom.
        PodiumRimBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(Color.FromArgb(207, accent.R, accent.G, accent.B), 0),
                new GradientStop(Color.FromArgb(72, accent.R, accent.G, accent.B), 0.45),
                new GradientStop(Color.FromArgb(156, accent.R, accent.G, accent.B), 1)
            }
        };
    }

    public int Place { get; }
    public string LeaderboardRankTooltip => $"Leaderboard rank: #{Place:N0}";
    public string Username { get; }
    public long ServerTimedSeconds { get; }
    public int CompletedFlightCount
    {
        get => _completedFlightCount;
        // The setter is private and is reached only through ApplyCompletedFlightCount; it raises
        // the formatted display only when the value actually changed.
        private set
        {
            if (!SetProperty(ref _completedFlightCount, value))
            {
                return;
            }
            OnPropertyChanged(nameof(CompletedFlightCountDisplay));
        }
    }
    public int QualifiedFlightCount { get; }
    public bool IsCurrentUser { get; }
    /// <summary>
    /// Every badge-related property below is computed from this number, so the setter has to raise
    /// each of them or bound views keep stale badge styling.
    /// </summary>
    public int MemberNumber
    {
        get => _memberNumber;
        private set
        {
            if (!SetProperty(ref _memberNumber, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasMemberNumber));
            OnPropertyChanged(nameof(MemberNumberDisplay));
            OnPropertyChanged(nameof(IsAlphaMember));
            OnPropertyChanged(nameof(IsFounderMember));
            OnPropertyChanged(nameof(IsEarlyMember));
            OnPropertyChanged(nameof(HasMemberGlow));
            OnPropertyChanged(nameof(MemberBadgeBackground));
            OnPropertyChanged(nameof(MemberBadgeForeground));
            OnPropertyChanged(nameof(MemberRimBrush));
            OnPropertyChanged(nameof(MemberHaloBrush));
            OnPropertyChanged(nameof(MemberBadgeTooltip));
        }
    }
    public string RankDisplay { get; }
    public PilotLevel? Level { get; }
    public bool HasAirlineFlag => !string.IsNullOrWhiteSpace(AirlineFlag);
    public string AirlineFlag { get; } = string.Empty;
    public string AirlineNameDisplay { get; }
    public string AirlineDisplay { get; }

    public bool IsFirstPlace => Place == 1;
    public bool IsSecondPlace => Place == 2;
    public bool IsThirdPlace => Place == 3;
    public bool HasPodiumGlow => Place is >= 1 and <= 3;
    public IBrush PodiumAccentBrush { get; }
    public IBrush PodiumHotBrush { get; }
    public Color PodiumAccentColor { get; }
    public Color PodiumHotColor { get; }
    public IBrush PodiumAuraBrush { get; }
    public IBrush PodiumSurfaceBrush { get; }
    public IBrush PodiumRimBrush { get; }
    public IBrush AvatarBrush { get; }
    public string PlaceDisplay => $"#{Place:N0}";
    /// <summary>
    /// Two-digit zero-padded place for the podium: place 3 gives "03", and place 123 gives "123".
    /// </summary>
    public string PodiumPlaceDisplay => Place.ToString("00", CultureInfo.InvariantCulture);
    public string PodiumLabel => Place switch
    {
        1 => "GOLD · #1",
        2 => "SILVER · #2",
        3 => "BRONZE · #3",
        _ => $"RANKED · #{Place:N0}",
    };
    public bool HasMemberNumber => MemberNumber > 0;
    /// <summary>
    /// Only IsAlphaMember reads the cohort, so that is the only dependent property raised here.
    /// </summary>
    public string MemberCohort
    {
        get => _memberCohort;
        private set
        {
            if (SetProperty(ref _memberCohort, value))
            {
                OnPropertyChanged(nameof(IsAlphaMember));
            }
        }
    }
    /// <summary>
    /// Any positive member number counts unless the cohort is exactly "beta"; an empty cohort
    /// therefore counts as alpha.
    /// </summary>
    public bool IsAlphaMember => HasMemberNumber && MemberCohort != "beta";
    public string MemberNumberDisplay => HasMemberNumber ? MemberNumber.ToString("N0") : string.Empty;
    public bool IsFounderMember => MemberNumber == 1;
    /// <summary>
    /// Founder is exactly #1 and early members are #2 through #100; members above 100 get the
    /// neutral badge colours and no glow.
    /// </summary>
    public bool IsEarlyMember => MemberNumber is >= 2 and <= 100;
    public bool HasMemberGlow => MemberNumber is >= 1 and <= 100;
    /// <summary>
    /// These brushes are parsed again on every read rather than cached, so each change notification
    /// hands bindings a fresh brush instance.
    /// </summary>
    public IBrush MemberBadgeBackground => Brush.Parse(IsFounderMember ? "#1B1330" : IsEarlyMember ? "#0E2028" : "#14161E");
    public IBrush MemberBadgeForeground => Brush.Parse(IsFounderMember ? "#E6D8FA" : IsEarlyMember ? "#D6EEF8" : "#C7D3EA");
    public IBrush MemberRimBrush => Brush.Parse(IsFounderMember ? "#9D5CF0" : IsEarlyMember ? "#4FC3E8" : "#2A3444");
    /// <summary>
    /// Members who are neither founders nor early still get the second halo colour; HasMemberGlow
    /// is false for them, so that flag, not this brush, marks whether a glow applies.
    /// </summary>
    public IBrush MemberHaloBrush => new SolidColorBrush(IsFounderMember ? Color.FromArgb(88, 157, 92, 240) : Color.FromArgb(88, 79, 195, 232));
    public string MemberBadgeTooltip => IsFounderMember ? "Founding pilot: Melsavio member #1"
        : IsEarlyMember ? $"Early member: #{MemberNumber:N0} of the first 100 pilots"
        : $"Melsavio member #{MemberNumber:N0}";
    public string ActivityTimeDisplay => FlightTimeFormat.Duration(ServerTimedSeconds);
    /// <summary>
    /// Counts use the current culture's grouping, so 1234 shows as "1,234" under en-US.
    /// </summary>
    public string QualifiedFlightCountDisplay => QualifiedFlightCount.ToString("N0", CultureInfo.CurrentCulture);
    public string CompletedFlightCountDisplay => CompletedFlightCount.ToString("N0", CultureInfo.CurrentCulture);
    /// <summary>
    /// Loading state only affects ShowProfileUnavailable among the computed properties.
    /// </summary>
    public bool IsProfileLoading
    {
        get => _isProfileLoading;
        private set
        {
            if (!SetProperty(ref _isProfileLoading, value))
            {
                return;
            }
            OnPropertyChanged(nameof(ShowProfileUnavailable));
        }
    }

    /// <summary>
    /// Becoming expanded changes which flight-history placeholder applies, so both history flags
    /// are raised along with the unavailable flag. The mastery-badge flags are raised by
    /// ApplyPublicProfile instead.
    /// </summary>
    public bool HasExpandedProfile
    {
        get => _hasExpandedProfile;
        private set
        {
            if (!SetProperty(ref _hasExpandedProfile, value))
            {
                return;
            }
            OnPropertyChanged(nameof(ShowProfileUnavailable));
            OnPropertyChanged(nameof(HasFlightHistory));
            OnPropertyChanged(nameof(ShowNoFlightHistory));
        }
    }

    public string ProfileErrorMessage
    {
        get => _profileErrorMessage;
        private set
        {
            if (!SetProperty(ref _profileErrorMessage, value))
            {
                return;
            }
            OnPropertyChanged(nameof(HasProfileError));
            OnPropertyChanged(nameof(ShowProfileUnavailable));
        }
    }

    public bool HasProfileError => !string.IsNullOrWhiteSpace(ProfileErrorMessage);
    /// <summary>
    /// This is true both before any load has started and after a failed load, because neither case
    /// sets HasExpandedProfile.
    /// </summary>
    public bool ShowProfileUnavailable => !IsProfileLoading && !HasExpandedProfile;
    /// <summary>
    /// Cents are converted to currency units and rounded to whole units in the current culture:
    /// 123456 cents gives 1234.56, shown as "$1,235" under en-US.
    /// </summary>
    public string TotalEarningsDisplay => ((decimal)_totalEarningsCents / 100m).ToString("C0");
    public string CompletedFlightsDisplay => _completedFlights.ToString("N0", CultureInfo.CurrentCulture);
    public string ProfileCompletedFlightsDisplay => HasExpandedProfile ? CompletedFlightsDisplay : "—";
    /// <summary>
    /// A null average shows as N/A; a present value is rounded to a whole percent with no range
    /// check here.
    /// </summary>
    public string AverageScoreDisplay => _averageGradePercent is { } average
        ? $"{average:N0}%"
        : "N/A";
    public string TotalFlightTimeDisplay => FormatDuration(_totalFlightSeconds);
    public string TotalXpDisplay => _totalXp.ToString("N0", CultureInfo.CurrentCulture);
    /// <summary>
    /// A new card record is built on every read, so it reflects the current profile fields only
    /// when ApplyPublicProfile raises PilotCard. XP and flight counts show a dash until the profile
    /// has expanded.
    /// </summary>
    public PilotCardData PilotCard => new(
        Username,
        AirlineNameDisplay,
        _airlineLogoCode,
        RankDisplay,
        HasMemberNumber ? $"Member #{MemberNumber:N0}" : string.Empty,
        HasExpandedProfile ? TotalXpDisplay : "—",
        ProfileCompletedFlightsDisplay,
        _cardAirlineCompletedLegs);
    /// <summary>
    /// Only exactly 1 is singular; 0 reads "0 days".
    /// </summary>
    public string CurrentStreakDisplay => _currentStreak == 1 ? "1 day" : $"{_currentStreak:N0} days";
    public string FavoriteAircraftDisplay => string.IsNullOrWhiteSpace(_favoriteAircraft)
        ? "—"
        : AircraftIdentityDisplay.Format(_favoriteAircraft, _favoriteAircraftProviderFamily);
    public string LongestFlightDisplay => FormatDuration(_longestFlightSeconds);
    /// <summary>
    /// The "+" marks a history count that the profile reported as truncated.
    /// </summary>
    public string FlightHistoryCountDisplay => _historyTruncated
        ? $"{_flightHistoryCount:N0}+ flights"
        : $"{_flightHistoryCount:N0} flights";

    /// <summary>Leaderboard session flight-history route coordinates as a JSON array.</summary>
    public string FlightHistoryRoutesJson
    {
        get => _flightHistoryRoutesJson;
        // The setter raises only this property; HasFlightHistory depends on it and is raised
        // separately at the end of ApplyPublicProfile.
        private set => SetProperty(ref _flightHistoryRoutesJson, value);
    }
    /// <summary>
    /// Any length above 2 means the serialized array holds more than the empty "[]".
    /// </summary>
    public bool HasFlightHistory => HasExpandedProfile && FlightHistoryRoutesJson.Length > 2;
    public bool ShowNoFlightHistory => HasExpandedProfile && !HasFlightHistory;
    /// <summary>
    /// Items added to or removed from this collection do not raise HasMasteryBadges or
    /// ShowNoMasteryBadges by themselves.
    /// </summary>
    public ObservableCollection<MasteryBadgeItem> MasteryBadges { get; } = new();
    public bool HasMasteryBadges => MasteryBadges.Count > 0;
    public bool ShowNoMasteryBadges => HasExpandedProfile && MasteryBadges.Count == 0;
    /// <summary>
    /// Uses the first character of the trimmed username, upper-cased; the plane glyph is used only
    /// for a blank username.
    /// </summary>
    public string Initials => string.IsNullOrWhiteSpace(Username) ? "✈" : Username.Trim()[..1].ToUpperInvariant();

    /// <summary>
    /// Clears any earlier error before flagging loading, so an error message and the loading state
    /// are not shown together.
    /// </summary>
    public void BeginProfileLoad()
    {
        ProfileErrorMessage = string.Empty;
        IsProfileLoading = true;
    }

    public void ApplyCompletedFlightCount(int completedFlights)
    {
        // Floors the count at QualifiedFlightCount and at 0: an input of -2 with qualified 4
        // yields 4.
        CompletedFlightCount = Math.Max(QualifiedFlightCount, Math.Max(0, completedFlights));
    }

    /// <summary>
    /// The incoming message is ignored and replaced by fixed text. HasExpandedProfile is left
    /// unchanged, so profile data from an earlier successful load stays visible.
    /// </summary>
    public void FailProfileLoad(string _)
    {
        IsProfileLoading = false;
        // Friendly product copy only; technical details never reach the UI.
        ProfileErrorMessage = "Expanded career data is temporarily unavailable.";
    }

    public void ApplyPublicProfile(
        CareerAuthorityLeaderboardProfile profile,
        IReadOnlyList<Airline> airlines)
    {
        // Math.Max keeps the larger number, so a profile reporting 0 or a smaller number never
        // lowers a member number already known from the row.
        MemberNumber = Math.Max(MemberNumber, profile.MemberNumber);
        if (!string.IsNullOrEmpty(profile.MemberCohort)) MemberCohort = profile.MemberCohort;
        ApplyCompletedFlightCount(profile.CompletedFlights);
        _totalEarningsCents = Math.Max(0, profile.TotalEarningsCents);
        _completedFlights = Math.Max(0, profile.CompletedFlights);
        // The average is taken as the profile resolves it; null later renders as N/A.
        _averageGradePercent = profile.ResolveAverageGradePercent();
        _totalFlightSeconds = Math.Max(0, profile.TotalFlightSeconds);
        _totalXp = Math.Max(0, profile.TotalXp);
        _currentStreak = Math.Max(0, profile.CurrentStreak);
        _favoriteAircraft = (profile.FavoriteAircraft ?? string.Empty).Trim();
        _favoriteAircraftProviderFamily = (profile.FavoriteAircraftProviderFamily ?? string.Empty).Trim();
        _longestFlightSeconds = Math.Max(0, profile.LongestFlightSeconds);
        _flightHistoryCount = Math.Max(0, profile.FlightHistoryCount);
        _historyTruncated = profile.HistoryTruncated;
        // The history JSON is built before HasExpandedProfile becomes true; the flags that depend
        // on both are raised explicitly further down.
        FlightHistoryRoutesJson = BuildFlightHistoryRoutesJson(profile.Routes, airlines);
        ApplyMasteryBadges(profile.MasteryAirlineLegs, airlines);
        // Legs flown for the card's airline come from the mastery list. If the constructor found
        // no catalog airline, this retries the lookup in the newly supplied catalog using the logo
        // code.
        _cardAirlineCompletedLegs = PilotCardTheme.CurrentAirlineLegs(
            profile.MasteryAirlineLegs?.Select(mastery => new KeyValuePair<string, int>(
                mastery.AirlineId,
                mastery.CompletedLegs)),
            _cardAirline ?? airlines?.FirstOrDefault(airline => airline.MatchesId(_airlineLogoCode)),
            _airlineLogoCode);
        ProfileErrorMessage = string.Empty;
        // HasExpandedProfile is set before loading is cleared so ShowProfileUnavailable never
        // briefly reads true between the two setters.
        HasExpandedProfile = true;
        IsProfileLoading = false;
        // The values behind these displays were assigned straight to fields, so each computed
        // property is announced here by hand.
        OnPropertyChanged(nameof(TotalEarningsDisplay));
        OnPropertyChanged(nameof(CompletedFlightsDisplay));
        OnPropertyChanged(nameof(ProfileCompletedFlightsDisplay));
        OnPropertyChanged(nameof(AverageScoreDisplay));
        OnPropertyChanged(nameof(TotalFlightTimeDisplay));
        OnPropertyChanged(nameof(TotalXpDisplay));
        OnPropertyChanged(nameof(PilotCard));
        OnPropertyChanged(nameof(CurrentStreakDisplay));
        OnPropertyChanged(nameof(FavoriteAircraftDisplay));
        OnPropertyChanged(nameof(LongestFlightDisplay));
        OnPropertyChanged(nameof(FlightHistoryCountDisplay));
        OnPropertyChanged(nameof(HasFlightHistory));
        OnPropertyChanged(nameof(ShowNoFlightHistory));
        OnPropertyChanged(nameof(HasMasteryBadges));
        OnPropertyChanged(nameof(ShowNoMasteryBadges));
    }

    /// <summary>
    /// Rebuilds the badge list from scratch on each profile load, so badges from an earlier profile
    /// never linger.
    /// </summary>
    private void ApplyMasteryBadges(
        IReadOnlyList<CareerAuthorityLeaderboardMastery>? masteries,
        IReadOnlyList<Airline>? airlines)
    {
        MasteryBadges.Clear();
        foreach (var mastery in masteries ?? Array.Empty<CareerAuthorityLeaderboardMastery>())
        {
            var airlineId = (mastery.AirlineId ?? string.Empty).Trim();
            var completedLegs = Math.Max(0, mastery.CompletedLegs);
            // Entries with no airline id or with zero or fewer legs are skipped.
            if (string.IsNullOrEmpty(airlineId) || completedLegs <= 0) continue;
            var airline = airlines?.FirstOrDefault(candidate => candidate.MatchesId(airlineId));
            // Airlines missing from the catalog or lacking a name are dropped rather than shown
            // with a raw code, unlike the constructor's fallback.
            if (airline is null || string.IsNullOrWhiteSpace(airline.Name)) continue;
            var badge = MasteryBadgeItem.Create(airline.Id, airline.Name,
                airline.IsHistoricArchive ? "Historic airline" : $"{(int)airline.StarRating}-star airline",
                airline.LogoCode, completedLegs);
            // The factory decides whether the leg count earns a badge; only items that do are
            // added.
            if (badge.HasBadge) MasteryBadges.Add(badge);
        }
    }

    /// <summary>Project the leaderboard's session flights down to valid-coordinate routes
    /// and serialize them to a JSON array carrying the grade/airline/date metadata
    /// the card's progressive disclosure needs.</summary>
    private static string BuildFlightHistoryRoutesJson(
        IReadOnlyList<CareerAuthorityLeaderboardRoute> history,
        IReadOnlyList<Airline>? airlines)
    {
        // Any exception while building or serializing yields "[]", which HasFlightHistory treats
        // as no history.
        try
        {
            var features = new List<object>();
            foreach (var flight in history ?? Array.Empty<CareerAuthorityLeaderboardRoute>())
            {
                var depCode = (flight.DepartureAirport ?? string.Empty).Trim().ToUpperInvariant();
                var arrCode = (flight.ArrivalAirport ?? string.Empty).Trim().ToUpperInvariant();
                var dep = MapCoords(depCode);
                var arr = MapCoords(arrCode);
                // A flight is dropped when either airport has no usable coordinates.
                if (dep is null || arr is null) continue;
                var airlineId = (flight.AirlineId ?? string.Empty).Trim();
                var airlineName = airlines?.FirstOrDefault(candidate => candidate.MatchesId(airlineId))?.Name;
                // Keys are short: d and a hold departure and arrival [lat, lon], dc and ac hold
                // the airport codes, dCountry and aCountry hold two-letter country codes, and n
                // holds the airline name or the raw id if no name is found.
                features.Add(new
                {
                    d = new[] { dep.Value.lat, dep.Value.lon },
                    a = new[] { arr.Value.lat, arr.Value.lon },
                    dc = depCode, ac = arrCode,
                    dCountry = CountryCode2(depCode),
                    aCountry = CountryCode2(arrCode),
                    n = string.IsNullOrWhiteSpace(airlineName) ? airlineId : airlineName,
                    grade = flight.GradePercent is { } grade && double.IsFinite(grade) && grade is >= 0 and <= 100
                        ? $"{grade:N0}%"
                        : "N/A",
                    date = flight.SettledAtUtc?.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture) ?? string.Empty,
                });
            }
            return JsonSerializer.Serialize(features);
        }
        catch
        {
            return "[]";
        }
    }

    /// <summary>
    /// The route data loader is tried first and the airport model is the fallback. An exact (0, 0)
    /// result is treated as missing, so it never plots at the origin.
    /// </summary>
    private static (double lat, double lon)? MapCoords(string icao)
    {
        (double lat, double lon)? coordinates = RouteDataLoader.Instance.TryGetAirportCoordinates(icao);
        if (coordinates is null && Models.Airport.GetByIcao(icao) is { } airport)
        {
            coordinates = (airport.Latitude, airport.Longitude);
        }
        return coordinates is { lat: 0, lon: 0 } ? null : coordinates;
    }

    // ISO-3166 alpha-2 country code from the airport's flag emoji.
    private static string CountryCode2(string icao)
    {
        var flag = Models.Airport.GetByIcao(icao)?.CountryFlag;
        if (string.IsNullOrWhiteSpace(flag)) return string.Empty;
        var code = string.Empty;
        for (var i = 0; i + 1 < flag.Length; i++)
        {
            if (flag[i] == '\uD83C' && flag[i + 1] >= '\uDDE6' && flag[i + 1] <= '\uDDFF')
            {
                code += (char)('a' + (flag[i + 1] - '\uDDE6'));
                // Skips the low surrogate that was just consumed so the next pair starts on a high
                // surrogate.
                i++;
            }
        }
        // Anything other than exactly two letters, such as a missing flag or a non-country emoji,
        // gives an empty code.
        return code.Length == 2 ? code : string.Empty;
    }

    private static string FormatDuration(long seconds)
    {
        return FlightTimeFormat.Duration(seconds);
    }
    /// <summary>
    /// The hash uses unchecked arithmetic so overflow wraps instead of throwing. Multiple values
    /// are joined with "|" before hashing.
    /// </summary>
    private static int StablePaletteIndex(params string[] values)
    {
        unchecked
        {
            int hash = 17;
            var combined = string.Join("|", values);
            foreach (var c in combined)
            {
                hash = hash * 31 + c;
            }
            // Masking off the sign bit keeps the value non-negative before the modulo, so the
            // index always falls inside the palette.
            return (hash & int.MaxValue) % AvatarColors.Length;
        }
    }
}
