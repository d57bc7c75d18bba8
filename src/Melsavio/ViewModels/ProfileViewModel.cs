/*
 * Builds the signed-in pilot's profile page from a User. SetCurrentUserAsync fills the rank ladder
 * first, then loads completed flights and all airlines concurrently and filters the flights to
 * this user. From those it derives the flight count, a JSON route list for the history map, the
 * airline and archive mastery badges, the tier goals and the country passport data. If the logbook
 * fails to load, the rest of the page is still built from an empty flight list. After the awaits,
 * a same-object check on the current user drops results from a load that a newer call has
 * replaced. The commands only toggle modal flags or forward to the passport or the store event.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows.Input;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

/// <summary>
/// The signed-in pilot's own profile: flight history map, airline mastery
/// (row, modal and tier goals), rank ladder, and the country passport.
/// </summary>
public sealed class ProfileViewModel : ViewModelBase
{
    /// <summary>
    /// Archive route packs shown as historic mastery badges. Each pack's legs come from the user's
    /// authoritative archive counts, and its badge is an upsell when the user does not own the
    /// pack.
    /// </summary>
    private static readonly (string PackId, string Name, string LogoCode)[] ArchivePacks =
    {
        ("archive_concorde", "Concorde Archive", "BA"),
        ("archive_pan_am_clipper", "Pan Am Archive", "PA"),
        ("archive_twa_jet_age", "TWA Archive", "TW"),
        ("archive_us_airways", "US Airways Archive", "US")
    };

    /// <summary>
    /// The order here sets the order of both the tier example badges and the tier goal
    /// achievements.
    /// </summary>
    private static readonly (MasteryBadgeTier Tier, string Icon)[] TierGoals =
    {
        (MasteryBadgeTier.Bronze, "🥉"),
        (MasteryBadgeTier.Silver, "🥈"),
        (MasteryBadgeTier.Gold, "🥇"),
        (MasteryBadgeTier.Platinum, "💎"),
        (MasteryBadgeTier.Master, "👑")
    };

    /// <summary>
    /// These converters bind a badge's unlocked flag to its border, background, icon opacity and
    /// text. Each conversion creates a new brush.
    /// </summary>
    public static readonly IValueConverter UnlockedBorderBrush =
        new FuncValueConverter<bool, IBrush>(unlocked => Brush(unlocked ? "#66B6D9FC" : "#26304A"));
    public static readonly IValueConverter UnlockedBadgeBrush =
        new FuncValueConverter<bool, IBrush>(unlocked => Brush(unlocked ? "#263571" : "#1A2030"));
    public static readonly IValueConverter UnlockedIconOpacity =
        new FuncValueConverter<bool, double>(unlocked => unlocked ? 1.0 : 0.35);
    public static readonly IValueConverter UnlockedTextBrush =
        new FuncValueConverter<bool, IBrush>(unlocked => Brush(unlocked ? "#E8EEF9" : "#8B95A8"));

    private readonly IUserService _userService;
    private readonly IAirlineService _airlineService;
    private readonly IFlightService _flightService;
    private readonly IEmailService _emailService;
    private readonly IAirlineLogoService _airlineLogoService;
    private readonly ICareerAuthorityService _careerAuthority;

    private User? _currentUser;
    private bool _isLoading;
    private bool _isMasteryModalVisible;
    private bool _isLevelingModalVisible;
    private bool _isFlightHistoryModalVisible;
    private string _flightHistoryRoutesJson = "[]";
    private int _completedFlightCount;

    /// <summary>
    /// Raised with a store section name; the historic store command raises it with "archives".
    /// </summary>
    public event Action<string>? StoreRequested;

    public ProfileViewModel(
        IUserService userService,
        IAirlineService airlineService,
        IFlightService flightService,
        IEmailService emailService,
        IAirlineLogoService airlineLogoService,
        ICareerAuthorityService careerAuthority)
    {
        _userService = userService;
        _airlineService = airlineService;
        _flightService = flightService;
        _emailService = emailService;
        _airlineLogoService = airlineLogoService;
        _careerAuthority = careerAuthority;

        EmailViewer = new EmailViewerViewModel();
        CountryPassport = new CountryPassportViewModel();

        ShowMasteryCommand = new RelayCommand(() => IsMasteryModalVisible = true);
        CloseMasteryCommand = new RelayCommand(() => IsMasteryModalVisible = false);
        ShowLevelingCommand = new RelayCommand(() => IsLevelingModalVisible = true);
        CloseLevelingCommand = new RelayCommand(() => IsLevelingModalVisible = false);
        ShowFlightHistoryCommand = new RelayCommand(() => IsFlightHistoryModalVisible = true);
        CloseFlightHistoryCommand = new RelayCommand(() => IsFlightHistoryModalVisible = false);
        OpenCountryPassportCommand = new RelayCommand(OpenCountryPassport);
        OpenHistoricStoreCommand = new RelayCommand(() => StoreRequested?.Invoke("archives"));

        // Builds one example badge per tier, once, each given exactly the leg count its tier
        // requires. The N0 format groups digits, so a requirement of 1000 would read "1,000
        // flights".
        foreach (var (tier, _) in TierGoals)
        {
            var legs = MasteryBadgeItem.CompletedLegsForTier(tier);
            MasteryTierExamples.Add(MasteryBadgeItem.Create("tier-" + tier, tier.ToString(), $"{legs:N0} flights", "", legs));
        }
    }

    /// <summary>The e-mail viewer of this page (offer e-mails opened from the profile).</summary>
    public EmailViewerViewModel EmailViewer { get; }

    public CountryPassportViewModel CountryPassport { get; }

    public User? CurrentUser => _currentUser;

    /// <summary>This page always shows the signed-in pilot.</summary>
    public bool IsOwnProfile => true;

    public string Username => _currentUser?.Username ?? string.Empty;
    public string RankDisplay => _currentUser?.CurrentLevel.DisplayName() ?? string.Empty;
    /// <summary>
    /// Only a count of exactly one uses "flight"; for example, 0 reads "0 flights".
    /// </summary>
    public string CompletedFlightsDisplay => $"{_completedFlightCount:N0} {(_completedFlightCount == 1 ? "flight" : "flights")}";

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    /// <summary>Completed flights as map routes (JSON array) for the history map.</summary>
    public string FlightHistoryRoutesJson
    {
        get => _flightHistoryRoutesJson;
        private set
        {
            if (SetProperty(ref _flightHistoryRoutesJson, value)) OnPropertyChanged(nameof(HasFlightHistory));
        }
    }

    /// <summary>
    /// An empty route list serialises to "[]", so any string longer than two characters means at
    /// least one route.
    /// </summary>
    public bool HasFlightHistory => FlightHistoryRoutesJson.Length > 2;

    public ObservableCollection<MasteryBadgeItem> AirlineMasteryBadges { get; } = new();
    public ObservableCollection<MasteryBadgeItem> EarnedAirlineMasteryBadges { get; } = new();
    public ObservableCollection<MasteryBadgeItem> TopFiveMasteryBadges { get; } = new();
    public ObservableCollection<MasteryBadgeItem> HistoricMasteryBadges { get; } = new();
    public ObservableCollection<MasteryBadgeItem> MasteryTierExamples { get; } = new();

    /// <summary>Mastery tier goals with progress by the pilot's best airline.</summary>
    public ObservableCollection<Achievement> MasteryBadgeList { get; } = new();

    /// <summary>
    /// The collection does not raise this property itself; BuildMastery raises it after refilling
    /// the earned list.
    /// </summary>
    public bool HasEarnedAirlineMasteryBadges => EarnedAirlineMasteryBadges.Count > 0;

    public ObservableCollection<LevelRow> LevelLadder { get; } = new();

    public bool IsMasteryModalVisible
    {
        get => _isMasteryModalVisible;
        set => SetProperty(ref _isMasteryModalVisible, value);
    }

    public bool IsLevelingModalVisible
    {
        get => _isLevelingModalVisible;
        set => SetProperty(ref _isLevelingModalVisible, value);
    }

    public bool IsFlightHistoryModalVisible
    {
        get => _isFlightHistoryModalVisible;
        set => SetProperty(ref _isFlightHistoryModalVisible, value);
    }

    public ICommand ShowMasteryCommand { get; }
    public ICommand CloseMasteryCommand { get; }
    public ICommand ShowLevelingCommand { get; }
    public ICommand CloseLevelingCommand { get; }
    public ICommand ShowFlightHistoryCommand { get; }
    public ICommand CloseFlightHistoryCommand { get; }
    public ICommand OpenCountryPassportCommand { get; }
    public ICommand OpenHistoricStoreCommand { get; }

    public void OpenCountryPassport() => CountryPassport.Open();

    /// <summary>Loads the pilot's logbook, airlines and mastery into the page.</summary>
    public async Task SetCurrentUserAsync(User user)
    {
        // The identity bindings, the rank and the level ladder are refreshed before any await, so
        // they appear at once even while the loads are still running.
        ArgumentNullException.ThrowIfNull(user);
        _currentUser = user;
        OnPropertyChanged(nameof(CurrentUser));
        OnPropertyChanged(nameof(Username));
        OnPropertyChanged(nameof(RankDisplay));
        BuildLevelLadder(user);
        IsLoading = true;
        CountryPassport.SetSyncState(true, "Loading your logbook…");
        try
        {
            // Both requests start before either is awaited, so they run concurrently.
            var flightsTask = _flightService.GetCompletedFlightsAsync(user.Id);
            var airlinesTask = _airlineService.GetAllAirlinesAsync();
            List<Flight> flights;
            var logbookLoaded = true;
            try
            {
                // A null result counts as no flights. The filter keeps only completed flights
                // whose user id matches exactly, using an ordinal comparison.
                flights = (await flightsTask ?? new List<Flight>())
                    .Where(f => f.IsCompleted && string.Equals(f.UserId, user.Id, StringComparison.Ordinal))
                    .ToList();
            }
            catch (Exception)
            {
                // Only a logbook failure is caught here. The passport is told that history is
                // unavailable, and the page continues with an empty list; logbookLoaded then skips
                // ApplyFlights below.
                CountryPassport.SetInitialHistoryUnavailable("Your logbook could not be loaded.");
                flights = new List<Flight>();
                logbookLoaded = false;
            }
            // A failure to load airlines is not caught, so it propagates after the finally block
            // has run.
            var airlines = await airlinesTask ?? new List<Airline>();
            // A newer SetCurrentUserAsync call may have replaced the user during the awaits. In
            // that case this stale result is dropped, and the newer call's state is left
            // untouched.
            if (!ReferenceEquals(_currentUser, user)) return;

            // When server statistics exist, the larger of the server count and the local logbook
            // count wins; for example, a server count of 40 with 42 local flights shows 42.
            _completedFlightCount = user.HasAuthoritativeFlightStatistics
                ? Math.Max(user.AuthoritativeCompletedFlightCount, flights.Count)
                : flights.Count;
            OnPropertyChanged(nameof(CompletedFlightsDisplay));
            FlightHistoryRoutesJson = BuildFlightHistoryRoutesJson(flights, airlines);
            BuildMastery(user, flights, airlines);
            if (logbookLoaded)
                CountryPassport.ApplyFlights(flights);
            // Passport airlines are the user's current airline plus every airline with a logbook
            // flight. If the logbook failed, only the current airline remains.
            CountryPassport.ApplyCareerAirlines(airlines.Where(a =>
                a.MatchesId(user.CurrentAirlineId)
                || flights.Any(f => a.MatchesId(f.AirlineId))));
        }
        finally
        {
            // Only the call that still owns the page clears the loading flag, so a stale call
            // cannot hide a newer load's progress.
            if (ReferenceEquals(_currentUser, user)) IsLoading = false;
        }
    }

    /// <summary>
    /// Adds one row per PilotLevel in ascending enum value order, numbered from 1. Rows at or below
    /// the current level are marked reached, and the current level's row is flagged separately.
    /// Each row gets ExpandLevelRow as its expand callback.
    /// </summary>
    private void BuildLevelLadder(User user)
    {
        LevelLadder.Clear();
        var position = 0;
        foreach (var level in Enum.GetValues<PilotLevel>())
        {
            position++;
            LevelLadder.Add(LevelRow.Create(level, position, User.GetXPRequiredForLevel(level), user.CurrentXP,
                user.XPRequiredForNextLevel, user.XPProgressPercentage,
                level <= user.CurrentLevel, level == user.CurrentLevel, ExpandLevelRow));
        }
    }

    /// <summary>
    /// Expanding one row collapses every other row, so at most one row is open at a time.
    /// </summary>
    private void ExpandLevelRow(LevelRow selected)
    {
        foreach (var row in LevelLadder)
            row.IsExpanded = ReferenceEquals(row, selected);
    }

    /// <summary>
    /// Refills the airline, earned, top-five and historic badge lists and the tier goals, then
    /// raises HasEarnedAirlineMasteryBadges itself. When counting locally, flights without an
    /// airline id are ignored and ids are grouped case-insensitively.
    /// </summary>
    private void BuildMastery(User user, IReadOnlyList<Flight> flights, IReadOnlyList<Airline> airlines)
    {
        // Server-confirmed counts when present, otherwise the local logbook.
        var legsByAirline = user.HasAuthoritativeMastery
            ? user.AuthoritativeAirlineMasteryLegCounts.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase)
            : flights.Where(f => !string.IsNullOrWhiteSpace(f.AirlineId))
                .GroupBy(f => f.AirlineId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        AirlineMasteryBadges.Clear();
        // Airlines with zero legs are dropped and the rest are ordered by most legs first. That
        // order carries into the earned list, and therefore into the top five.
        foreach (var (airlineId, legs) in legsByAirline.Where(p => p.Value > 0).OrderByDescending(p => p.Value))
        {
            var airline = airlines.FirstOrDefault(a => a.MatchesId(airlineId));
            // Ids with no matching airline, historic archive airlines and nameless airlines get no
            // badge here. Archive progress is shown separately below, so these airlines also never
            // count toward the best total used for the tier goals.
            if (airline is null || airline.IsHistoricArchive || string.IsNullOrWhiteSpace(airline.Name)) continue;
            AirlineMasteryBadges.Add(MasteryBadgeItem.Create(airline.Id, airline.Name,
                $"{(int)airline.StarRating}-star airline", airline.LogoCode, legs));
        }

        EarnedAirlineMasteryBadges.Clear();
        // The earned and top-five lists reuse the same badge objects, so the top five are the five
        // earned badges with the most legs.
        foreach (var badge in AirlineMasteryBadges.Where(b => b.HasBadge))
            EarnedAirlineMasteryBadges.Add(badge);
        TopFiveMasteryBadges.Clear();
        foreach (var badge in EarnedAirlineMasteryBadges.Take(5))
            TopFiveMasteryBadges.Add(badge);

        HistoricMasteryBadges.Clear();
        foreach (var (packId, name, logoCode) in ArchivePacks)
        {
            // A pack missing from the counts gets zero legs.
            var legs = user.AuthoritativeArchiveMasteryLegCounts.GetValueOrDefault(packId);
            var badge = MasteryBadgeItem.Create(packId, name, "Historic airline", logoCode, legs);
            badge.IsHistoricUpsell = !user.OwnsArchiveRoutePack(packId);
            HistoricMasteryBadges.Add(badge);
        }

        // Tier goals track the single best airline, not the total across airlines, and best is 0
        // with no badges. For example, a best of 150 against a tier needing 100 is unlocked, with
        // progress capped at 100 and text "100 / 100 flights".
        var best = AirlineMasteryBadges.Count == 0 ? 0 : AirlineMasteryBadges.Max(b => b.CompletedLegs);
        MasteryBadgeList.Clear();
        foreach (var (tier, icon) in TierGoals)
        {
            var required = MasteryBadgeItem.CompletedLegsForTier(tier);
            MasteryBadgeList.Add(new Achievement
            {
                Name = tier + " mastery",
                Description = $"Complete {required:N0} flights with one airline",
                Icon = icon,
                IsUnlocked = best >= required,
                Progress = Math.Min(100, best * 100.0 / required),
                ProgressText = $"{Math.Min(best, required):N0} / {required:N0} flights"
            });
        }

        OnPropertyChanged(nameof(HasEarnedAirlineMasteryBadges));
    }

    /// <summary>
    /// Adds one map entry per flight whose two airports can both be placed. Each entry has short
    /// keys: d and a for coordinates, dc and ac for codes, n for the airline name (falling back to
    /// the raw airline id), grade, and the local arrival date. Any exception returns "[]", which
    /// HasFlightHistory reads as no history.
    /// </summary>
    private static string BuildFlightHistoryRoutesJson(IReadOnlyList<Flight> flights, IReadOnlyList<Airline> airlines)
    {
        try
        {
            var features = new List<object>();
            foreach (var flight in flights)
            {
                var depCode = (flight.DepartureAirport ?? string.Empty).Trim().ToUpperInvariant();
                var arrCode = (flight.ArrivalAirport ?? string.Empty).Trim().ToUpperInvariant();
                var dep = MapCoords(flight, depCode);
                var arr = MapCoords(flight, arrCode);
                // A flight with either airport unplaceable is left off the map.
                if (dep is null || arr is null) continue;
                var airlineName = airlines.FirstOrDefault(a => a.MatchesId(flight.AirlineId))?.Name;
                features.Add(new
                {
                    d = new[] { dep.Value.lat, dep.Value.lon },
                    a = new[] { arr.Value.lat, arr.Value.lon },
                    dc = depCode,
                    ac = arrCode,
                    n = string.IsNullOrWhiteSpace(airlineName) ? flight.AirlineId : airlineName,
                    grade = flight.GradeDisplay,
                    date = flight.ActualArrival?.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture) ?? string.Empty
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
    /// Tries coordinates saved on the flight first, then the route data, then the airport table. A
    /// result of exactly (0, 0) is treated as unknown.
    /// </summary>
    private static (double lat, double lon)? MapCoords(Flight flight, string icao)
    {
        if (flight.TryGetSavedAirportCoordinates(icao, out var latitude, out var longitude))
            return (latitude, longitude);
        (double lat, double lon)? coordinates = RouteDataLoader.Instance.TryGetAirportCoordinates(icao);
        if (coordinates is null && Airport.GetByIcao(icao) is { } airport)
            coordinates = (airport.Latitude, airport.Longitude);
        return coordinates is { lat: 0, lon: 0 } ? null : coordinates;
    }

    /// <summary>
    /// Color.Parse throws on input it cannot parse.
    /// </summary>
    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
}
