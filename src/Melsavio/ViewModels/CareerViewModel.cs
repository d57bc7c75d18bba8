/*
 * Backs a pilot's career screen: it holds the signed-in pilot, their employer with its routes and
 * fleet, the airlines sorted by star tier, the pilot's job offers, and a single modal state used
 * for application results and warnings. SetCurrentUserAsync is the entry point after sign-in; it
 * stores the user, loads the employer, builds the route mini-map JSON and raises the display
 * properties. The apply and networking commands refetch the user, act through the user or career
 * service, then assign CurrentUser and call RefreshAfterEmployerOrNetworkingChange so offers, the
 * job board and header values re-render. IsApplying blocks overlapping submissions, and the roles
 * and routes sub-view-models come from the service provider, with their events forwarded through
 * this class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using Melsavio.Models;
using Melsavio.Services;

using AvaloniaColor = Avalonia.Media.Color;

namespace Melsavio.ViewModels
{
    /// <summary>
    /// Shared state across commands: IsApplying is the re-entry guard for apply, accept and
    /// networking flows, and ResultModal is the one slot every dialog writes into, so opening any
    /// modal replaces whatever was showing.
    /// </summary>
    public class CareerViewModel : ViewModelBase
    {
        private readonly IUserService _userService;
        private readonly IAirlineService _airlineService;
        private readonly IFlightService _flightService;
        private readonly IEmailService _emailService;
        private readonly IAirlineLogoService _airlineLogoService;
        private readonly ICareerService _careerService;
        private readonly IStoreService _storeService;
        private readonly IServiceProvider _serviceProvider;
        private User _currentUser;
        private Airline _currentAirline;
        private string _applicationStatus = "";
        private bool _isApplying;
        private bool _showAllAirlines;
        /// <summary>
        /// Largest fleet shown as individual chips; above this, FleetPills collapses the tail into
        /// one "+N" chip.
        /// </summary>
        private const int FleetPillCap = 8;
        public SeeAllRolesViewModel SeeAllRolesViewModel { get; }

        /// <summary>
        /// Raised after the pilot record changes here, so the host can adopt the new user object.
        /// </summary>
        public event Action<User>? UserUpdated;
        public event Action<User>? JobAccepted;
        /// <summary>
        /// When set, offer acceptance is handed to this callback with the offer id instead of going
        /// through the career service directly.
        /// </summary>
        public Func<string, Task>? AcceptOfferHandler { get; set; }
        public event Action? CheckInboxRequested;
        public event Action<string>? StoreRequested;
        public RoutesModalViewModel RoutesModal { get; }
        /// <summary>
        /// Serialized array of unlocked routes for the airline overview mini-map.
        /// Each entry has origin/destination coordinates and ICAO codes, country
        /// codes, flight number, aircraft, duration and distance.
        /// </summary>
        public string AirlineRoutesMapJson
        {
            get => _airlineRoutesMapJson;
            private set
            {
                // HasAirlineRoutesMap derives from the JSON, so it is re-raised only when the JSON
                // text actually changed.
                if (SetProperty(ref _airlineRoutesMapJson, value))
                    OnPropertyChanged(nameof(HasAirlineRoutesMap));
            }
        }
        /// <summary>
        /// "[]" is two characters, so any length above 2 means the serialized array holds at least
        /// one route.
        /// </summary>
        public bool HasAirlineRoutesMap => _airlineRoutesMapJson is { Length: > 2 };

        /// <summary>
        /// Rebuilds the mini-map JSON from the employer's unlocked routes; it reads CurrentAirline,
        /// so it must run after LoadCurrentAirlineAsync has finished.
        /// </summary>
        private void LoadAirlineRoutesMap()
        {
            try
            {
                var result = new List<object>();
                // Keys are "DEP-ARR" compared case-insensitively, so a repeated leg is drawn once
                // while the reverse direction is a distinct key and still drawn.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var route in UnlockedRoutes(CurrentAirline?.Routes))
                {
                    // Routes missing either airport code cannot be placed on the map and are
                    // dropped.
                    if (string.IsNullOrWhiteSpace(route.DepartureAirport) ||
                        string.IsNullOrWhiteSpace(route.ArrivalAirport))
                    {
                        continue;
                    }

                    if (!seen.Add($"{route.DepartureAirport}-{route.ArrivalAirport}")) continue;

                    // Prefer the curated airport coordinates file; fall back to
                    // the in-memory Airport DB.
                    var dep = MapCoords(route.DepartureAirport);
                    var dst = MapCoords(route.ArrivalAirport);
                    // A leg is dropped when either end has no usable coordinates, including the
                    // (0, 0) case that MapCoords turns into null.
                    if (dep is null || dst is null)
                    {
                        continue;
                    }

                    result.Add(new
                    {
                        origin = new[] { dep.Value.Lat, dep.Value.Lon },
                        destination = new[] { dst.Value.Lat, dst.Value.Lon },
                        originIcao = route.DepartureAirport,
                        destIcao = route.ArrivalAirport,
                        // Two-letter lowercase country code ("ae").
                        originFlag = CountryCode2(route.DepartureAirport),
                        destFlag = CountryCode2(route.ArrivalAirport),
                        flightNumber = route.FlightNumber,
                        aircraft = route.AircraftType,
                        duration = route.DurationDisplay,
                        distance = route.Distance > 0 ? $"{route.Distance} nm" : ""
                    });
                }
                AirlineRoutesMapJson = System.Text.Json.JsonSerializer.Serialize(result);
            }
            catch
            {
                // Any failure while building the list leaves an empty array, which makes
                // HasAirlineRoutesMap false and hides the map.
                AirlineRoutesMapJson = "[]";
            }
        }

        /// <summary>
        /// Looks up the route data loader first and falls back to the Airport lookup only when it
        /// has nothing for the code.
        /// </summary>
        private static (double Lat, double Lon)? MapCoords(string icao)
        {
            (double Lat, double Lon)? coords = RouteDataLoader.Instance.TryGetAirportCoordinates(icao);
            if (coords is null && Airport.GetByIcao(icao) is { } a) coords = (a.Latitude, a.Longitude);
            // Exactly (0, 0) is treated as "no coordinates" and returned as null, so such airports
            // never get plotted at the origin.
            return coords is { Lat: 0, Lon: 0 } ? null : coords;
        }

        /// <summary>
        /// Converts the airport's flag emoji into a lowercase ISO-style code using the Unicode
        /// regional indicator letters; an unknown airport or empty flag gives "".
        /// </summary>
        private static string CountryCode2(string icao)
        {
            string flag = Airport.GetByIcao(icao)?.CountryFlag;
            if (string.IsNullOrWhiteSpace(flag)) return "";
            // Regional-indicator pair → two-letter code.
            string code = "";
            // Each regional indicator is a surrogate pair: the high half is always U+D83C and the
            // low half runs U+DDE6 to U+DDFF for letters A to Z.
            for (int i = 0; i + 1 < flag.Length; i++)
            {
                if (flag[i] == '\uD83C' && flag[i + 1] is >= '\uDDE6' and <= '\uDDFF')
                {
                    // The low surrogate's offset from U+DDE6 is the letter index, e.g. U+DDE6
                    // gives 'a' and U+DDEA gives 'e'.
                    code += (char)('a' + (flag[i + 1] - '\uDDE6'));
                    // Skips the low surrogate just consumed so the scan moves on to the next pair.
                    i++;
                }
            }
            // Only a result of exactly two letters is returned; anything else, such as a flag
            // built differently, yields "".
            return code.Length == 2 ? code : "";
        }

        // Airline recommendations
        public ObservableCollection<Airline> JobBoardAirlines { get; } = new ObservableCollection<Airline>();

        /// <summary>
        /// Text above the job board naming the star tier shown; empty when the board has nothing to
        /// rank.
        /// </summary>
        private string _jobBoardTierLabel = "";

        /// <summary>
        /// Dependencies arrive by injection, but the store service and both sub-view-models are
        /// resolved from the provider, and GetRequiredService throws if any of them is not
        /// registered.
        /// </summary>
        public CareerViewModel(IUserService userService, IAirlineService airlineService, IFlightService flightService, IEmailService emailService, IAirlineLogoService airlineLogoService, ICareerService careerService, IServiceProvider serviceProvider)
        {
            _userService = userService;
            _airlineService = airlineService;
            _flightService = flightService;
            _airlineLogoService = airlineLogoService;
            _emailService = emailService;
            _careerService = careerService;
            _storeService = serviceProvider.GetRequiredService<IStoreService>();
            _serviceProvider = serviceProvider;

            SeeAllRolesViewModel = _serviceProvider.GetRequiredService<SeeAllRolesViewModel>();
            RoutesModal = _serviceProvider.GetRequiredService<RoutesModalViewModel>();
            // Route browsing from the roles modal honours that modal's historic-only toggle and
            // uses this class's unlock rule, so archive routes stay hidden unless the pilot owns
            // the pack.
            SeeAllRolesViewModel.RoutesRequested += async (_, airline) =>
                await RoutesModal.OpenForAirlineAsync(
                    airline,
                    historicOnly: SeeAllRolesViewModel.ShowHistoricOnly,
                    isUnlocked: IsRouteUnlocked);
            // A change made inside the roles modal can switch employer, so the employer row is
            // reloaded before the derived displays are refreshed and the change is passed on to
            // listeners.
            SeeAllRolesViewModel.UserUpdated += async user =>
            {
                CurrentUser = user;

                // Refresh current airline data when user makes changes
                await LoadCurrentAirlineAsync();
                RefreshAfterEmployerOrNetworkingChange();

                UserUpdated?.Invoke(user);
            };
            // Inbox and store navigation from the roles modal are re-raised from this class so the
            // host only has to subscribe here.
            SeeAllRolesViewModel.CheckInboxRequested += () => CheckInboxRequested?.Invoke();
            SeeAllRolesViewModel.StoreRequested += category => StoreRequested?.Invoke(category);

            FiveStarAirlines = new ObservableCollection<Airline>();
            FourStarAirlines = new ObservableCollection<Airline>();
            ThreeStarAirlines = new ObservableCollection<Airline>();
            TwoStarAirlines = new ObservableCollection<Airline>();
            OneStarAirlines = new ObservableCollection<Airline>();
            AllAirlines = new ObservableCollection<Airline>();
            RecommendedJobs = new ObservableCollection<Airline>();
            Offers = new ObservableCollection<JobOfferItem>();
            ApplyToAirlineCommand = new AsyncRelayCommand<Airline>(ExecuteApplyToAirlineAsync);
            // Historic airlines route to the store's archives category whatever airline the
            // command receives.
            OpenHistoricStoreCommand = new RelayCommand<Airline>(_ => StoreRequested?.Invoke("archives"));
            SeeAllRolesCommand = new RelayCommand(ExecuteSeeAllRoles);
            DownloadLiveriesCommand = new RelayCommand(ExecuteDownloadLiveries);
            DownloadAircraftsCommand = new RelayCommand(ExecuteDownloadAircrafts);
            SeeAllRanksCommand = new RelayCommand(ExecuteSeeAllRanks);
            SeeRoutesCommand = new AsyncRelayCommand(ExecuteSeeRoutesAsync);
            AcceptOfferCommand = new AsyncRelayCommand<JobOfferItem>(ExecuteAcceptOfferAsync);
            DeclineOfferCommand = new AsyncRelayCommand<JobOfferItem>(ExecuteDeclineOfferAsync);

            // Result modal commands
            CloseResultCommand = new RelayCommand(CloseResultModal);
            // The modal's primary button; it closes the modal and may then ask the host to open
            // the inbox.
            DismissResultCommand = new RelayCommand(ExecuteResultPrimary);
            ConfirmLowOddsApplicationCommand = new AsyncRelayCommand(ConfirmLowOddsApplicationAsync);

            // Skip cooldown commands
            SkipCooldownCommand = new AsyncRelayCommand(ExecuteSkipCooldownAsync);

            // Load airline data
            try
            {
                // Starts filling the star-tier collections; the job board and recommendations are
                // refreshed at the end of that load, whenever it completes.
                LoadAirlinesAsync();
            }
            catch (Exception ex)
            {
            }
        }

        // Persist cached rows across tab switches (do not reclear on SetCurrentUserAsync).
        private string _airlineRoutesMapJson = "[]";
        /// <summary>
        /// Hidden until a cooldown, low-odds, error or submitted state is opened.
        /// </summary>
        private AirlineApplicationModalState _resultModal = AirlineApplicationModalState.Hidden;

        // Properties
        public User CurrentUser
        {
            get => _currentUser;
            set
            {
                // The notifications below are raised on every assignment, even when the same user
                // object is set again, because that object's fields may have changed in place.
                SetProperty(ref _currentUser, value);
                OnPropertyChanged(nameof(CanUseNetworking));
                // Any user assignment (sign-in, service refresh, tick override)
                // changes CurrentLevel / employment — keep routes, badges and
                // fleet data in step.
                OnPropertyChanged(nameof(AirlineRouteDisplay));
                OnPropertyChanged(nameof(PrimaryAircraft));
                OnPropertyChanged(nameof(SecondaryAircraft));
                OnPropertyChanged(nameof(FleetTypes));
                OnPropertyChanged(nameof(FleetPills));
                // Archive-row flags depend on which route packs this user owns, so they are
                // recomputed for every assignment.
                RefreshHistoricArchiveRows();
                // Recommendations are reshuffled in the background; the setter does not wait for
                // them.
                _ = RefreshRecommendedJobsAsync();
            }
        }

        public Airline CurrentAirline
        {
            get => _currentAirline;
            set
            {
                // Logo, route summary and fleet values are re-raised only when a different airline
                // object is assigned.
                if (SetProperty(ref _currentAirline, value))
                {
                    OnPropertyChanged(nameof(AirlineLogoUri));
                    OnPropertyChanged(nameof(AirlineRouteDisplay));
                    OnPropertyChanged(nameof(PrimaryAircraft));
                    OnPropertyChanged(nameof(SecondaryAircraft));
                    OnPropertyChanged(nameof(FleetTypes));
                    OnPropertyChanged(nameof(FleetPills));
                }
            }
        }


        public string ApplicationStatus
        {
            get => _applicationStatus;
            set => SetProperty(ref _applicationStatus, value);
        }

        public bool IsApplying
        {
            get => _isApplying;
            set
            {
                // CanUseNetworking includes !IsApplying, so it is re-raised whenever this flag
                // flips.
                SetProperty(ref _isApplying, value);
                OnPropertyChanged(nameof(CanUseNetworking));
            }
        }

        /// <summary>Single result/confirm modal state.</summary>
        public AirlineApplicationModalState ResultModal
        {
            get => _resultModal;
            private set => SetProperty(ref _resultModal, value);
        }

        /// <summary>
        /// Needs a signed-in user, no submission in progress, and either an unspent networking
        /// credit or an outstanding networking request.
        /// </summary>
        public bool CanUseNetworking => CurrentUser != null
            && (CurrentUser.EmploymentConnections > 0 || !string.IsNullOrWhiteSpace(CurrentUser.PendingNetworkingRequestId))
            && !IsApplying;

        // Airlines collections
        public ObservableCollection<Airline> FiveStarAirlines { get; }
        public ObservableCollection<Airline> FourStarAirlines { get; }
        public ObservableCollection<Airline> ThreeStarAirlines { get; }
        public ObservableCollection<Airline> TwoStarAirlines { get; }
        public ObservableCollection<Airline> OneStarAirlines { get; }
        public ObservableCollection<Airline> AllAirlines { get; }
        public ObservableCollection<Airline> RecommendedJobs { get; }

        /// <summary>True when <see cref="JobBoardAirlines"/> has at least one card.</summary>
        public bool HasJobBoard => JobBoardAirlines.Count > 0;

        /// <summary>e.g. "4-star airlines · best realistic odds for your rank".</summary>
        public string JobBoardTierLabel
        {
            get => _jobBoardTierLabel;
            private set => SetProperty(ref _jobBoardTierLabel, value);
        }

        /// <summary>
        /// Jobs offering the pilot the best realistic prospects: every airline at
        /// the highest star tier their rank permits, excluding the current employer.
        /// </summary>
        private void RefreshJobBoard()
        {
            // The board is rebuilt from scratch each time, so stale cards never survive a rank or
            // employer change.
            JobBoardAirlines.Clear();

            if (CurrentUser == null || AllAirlines.Count == 0)
            {
                JobBoardTierLabel = "";
            }
            else
            {
                // Keeps non-archive airlines whose star rating does not exceed the ceiling
                // returned for the pilot's level.
                var affordable = AllAirlines
                    .Where(a => !a.IsHistoricArchive
                        && (int)a.StarRating <= Airline.MaxStarTierFor(CurrentUser.CurrentLevel))
                    .ToList();

                if (affordable.Count == 0)
                {
                    JobBoardTierLabel = "";
                }
                else
                {
                    // The shown tier is the highest tier actually present, not the ceiling: with a
                    // ceiling of 4 but no 4-star airlines loaded, the board shows the 3-star ones.
                    int maxTier = affordable.Max(a => (int)a.StarRating);
                    // The current employer is left off; if it is the only airline at that tier the
                    // board ends up empty while the label still names the tier.
                    foreach (var airline in affordable
                                 .Where(a => (int)a.StarRating == maxTier && !a.MatchesOperator(CurrentUser.CurrentAirlineId))
                                 .OrderBy(a => a.Name))
                    {
                        JobBoardAirlines.Add(airline);
                    }
                    JobBoardTierLabel = $"{maxTier}-star airlines · best realistic odds for your rank";
                }
            }

            // The collection's own change events do not cover HasJobBoard, so it is raised by hand
            // after the rebuild.
            OnPropertyChanged(nameof(HasJobBoard));
        }

        public bool ShowAllAirlines
        {
            get => _showAllAirlines;
            set => SetProperty(ref _showAllAirlines, value);
        }

        // Display properties
        public string CurrentRankDisplay => CurrentUser?.CurrentLevel.DisplayName() ?? PilotLevel.JuniorFirstOfficer.DisplayName();
        /// <summary>
        /// Shows current and required XP with thousands separators, e.g. "1,250 / 3,000 XP"; a dash
        /// when no user is set.
        /// </summary>
        public string XPDisplay => CurrentUser != null ? $"{CurrentUser.CurrentXP:N0} / {CurrentUser.XPRequiredForNextLevel:N0} XP" : "—";
        public double XPProgress => CurrentUser?.XPProgressPercentage ?? 0;
        public string HourlyRateDisplay => CurrentUser != null
            ? Economy.PerFlightSalaryDisplay(CurrentUser.EmployerTier, CurrentUser.CurrentLevel)
            : "$0";
        public string EarningsDisplay => CurrentUser != null ? $"${CurrentUser.TotalEarnings:N0}" : "$0";
        public string CurrentAirlineDisplay => CurrentAirline != null ? CurrentAirline.Name + " " + CurrentAirline.CountryFlag : "Unemployed";
        /// <summary>
        /// One star character per rating, clamped to between 0 and 7 stars.
        /// </summary>
        public string CurrentAirlineStars => CurrentAirline != null ? new string('⭐', Math.Min(7, Math.Max(0, (int)CurrentAirline.StarRating))) : "";
        public string AirlineLogoUri
        {
            get
            {
                try
                {
                    // Any exception from the logo service becomes null, so a missing logo never
                    // breaks the binding.
                    return CurrentAirline != null ? _airlineLogoService.GetAirlineLogoUri(CurrentAirline.LogoCode) : null;
                }
                catch (Exception ex)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Same fallback as AirlineLogoUri, for arbitrary airline ids passed in by the view.
        /// </summary>
        public string? GetAirlineLogoUri(string? airlineId)
        {
            try { return _airlineLogoService.GetAirlineLogoUri(airlineId); }
            catch { return null; }
        }

        /// <summary>
        /// The aircraft types this pilot's employer operates. Empty for
        /// unemployed pilots and for employers without a mapped fleet.
        /// </summary>
        private IReadOnlyList<AircraftType> CurrentFleet => CurrentAirline != null
            ? AirlineFleets.GetFleet(CurrentAirline.StableKey, CurrentAirline.Id)
            : Array.Empty<AircraftType>();

        /// <summary>Airline Hub summary matching the unlocked route list.</summary>
        public string AirlineRouteDisplay
        {
            get
            {
                // Only unlocked routes count, so archive routes the pilot has not bought are left
                // out of the summary as well.
                var allRoutes = UnlockedRoutes(CurrentAirline?.Routes).ToList();
                if (CurrentAirline == null)
                    return "No routes";
                // An employer with no unlocked routes yet is shown as still loading rather than as
                // having zero routes.
                return allRoutes.Count == 0
                    ? "Route network loading…"
                    : BuildRouteDisplay(allRoutes);
            }
        }

        private string BuildRouteDisplay(IReadOnlyList<Route> allRoutes)
        {
            // Counts distinct airports from both ends: routes A–B, B–A and A–C give 3 routes and 3
            // destinations.
            var destinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var route in allRoutes)
            {
                if (!string.IsNullOrWhiteSpace(route.DepartureAirport)) destinations.Add(route.DepartureAirport);
                if (!string.IsNullOrWhiteSpace(route.ArrivalAirport)) destinations.Add(route.ArrivalAirport);
            }

            // FleetTypes is recomputed on each read, so it is read once here and reused.
            var typeCount = FleetTypes.Count;
            string fleetSegment = typeCount > 0
                ? $"{typeCount} aircraft {(typeCount == 1 ? "type" : "types")}"
                : "fleet data unavailable";

            return $"{allRoutes.Count:N0} routes  ·  {destinations.Count:N0} destinations  ·  {fleetSegment}";
        }

        /// <summary>
        /// The employer's aircraft type at the given position in
        /// <see cref="FleetTypes"/>, or empty when there is none.
        /// </summary>
        private string FleetAircraftByRank(int rank)
        {
            var types = FleetTypes;
            // Any position outside the list, including negatives, returns an empty string rather
            // than throwing.
            return rank >= 0 && rank < types.Count ? types[rank] : string.Empty;
        }

        /// <summary>
        /// The employer's first listed aircraft type. The Hub shows "Not listed"
        /// when the employer has no mapped fleet, and "TBD" when unemployed.
        /// </summary>
        public string PrimaryAircraft
        {
            get
            {
                var model = FleetAircraftByRank(0);
                // Empty means either no employer ("TBD") or an employer whose fleet has no listed
                // models ("Not listed").
                return string.IsNullOrEmpty(model) ? (CurrentAirline == null ? "TBD" : "Not listed") : model;
            }
        }
        /// <summary>The employer's second listed aircraft type; empty for single-type fleets.</summary>
        public string SecondaryAircraft => FleetAircraftByRank(1);

        /// <summary>
        /// Distinct aircraft types the employer operates, by model designation,
        /// compared case-insensitively.
        /// </summary>
        public IReadOnlyList<string> FleetTypes => CurrentFleet
            .Where(a => !string.IsNullOrWhiteSpace(a.Model))
            .Select(a => a.Model)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        /// <summary>
        /// The aircraft badge's chips. Up to eight types show every name;
        /// larger fleets show the first seven plus a "+N" overflow pill whose
        /// tooltip names the rest; a fleet with no mapped models shows an
        /// explicit unavailable state.
        /// </summary>
        public IReadOnlyList<FleetPill> FleetPills
        {
            get
            {
                // FleetTypes is rebuilt per access, so it is captured once for all branches below.
                var types = FleetTypes;
                // A lone placeholder chip keeps the badge visible when no models are mapped.
                if (types.Count == 0)
                    return new[] { new FleetPill("Fleet data unavailable", null) };
                // Up to and including 8 types, every type gets its own chip.
                if (types.Count <= FleetPillCap)
                    return types.Select(t => new FleetPill(t, null)).ToList();

                // With 10 types this yields 7 named chips plus "+3", whose tooltip lists the
                // remaining three names one per line.
                var pills = types.Take(7).Select(t => new FleetPill(t, null)).ToList();
                var extra = types.Skip(7).ToList();
                pills.Add(new FleetPill($"+{extra.Count}", string.Join("\n", extra)));
                return pills;
            }
        }

        /// <summary>
        /// One chip of the aircraft badge. Tooltip carries the overflow pill's
        /// remaining type names; null on ordinary aircraft chips.
        /// </summary>
        public sealed record FleetPill(string Text, string? Tooltip);
        /// <summary>
        /// Maps the current level to the next title; Chief maps to "Senior Captain", and a missing
        /// user or unlisted level falls to "First Officer".
        /// </summary>
        public string NextRankDisplay => CurrentUser?.CurrentLevel switch
        {
            PilotLevel.JuniorFirstOfficer => "First Officer",
            PilotLevel.FirstOfficer => "Senior First Officer",
            PilotLevel.SeniorFirstOfficer => "Captain",
            PilotLevel.Captain => "Senior Captain",
            PilotLevel.Chief => "Senior Captain",
            _ => "First Officer"
        };
        public string SalaryDisplay => CurrentUser != null
            ? Economy.PerFlightSalaryDisplay(CurrentUser.EmployerTier, CurrentUser.CurrentLevel)
            : "$0";
        /// <summary>
        /// Flight hours appear only when the user reports authoritative statistics; otherwise a
        /// dash is shown instead of a possibly partial figure.
        /// </summary>
        public string FlightHoursDisplay => CurrentUser?.HasAuthoritativeFlightStatistics == true
            ? FlightTimeFormat.Duration(CurrentUser.AuthoritativeTotalFlightSeconds)
            : "—";
        /// <summary>
        /// A default start date means no employment is recorded; elapsed days are rounded by the F0
        /// format, so 2.6 days shows as "3 days".
        /// </summary>
        public string EmployedForDisplay => CurrentUser != null && CurrentUser.EmploymentStartDate != default(DateTime) ? $"{(DateTime.UtcNow - CurrentUser.EmploymentStartDate).TotalDays:F0} days" : "0 days";
        public string EmploymentStatus => CurrentUser != null && CurrentUser.EmploymentStartDate != default(DateTime) ? $"Employed for {(DateTime.UtcNow - CurrentUser.EmploymentStartDate).TotalDays:F0} days" : "Not employed";
        public string JobApplicationStatus
        {
            get
            {
                if (CurrentUser == null)
                    return "";

                if (CurrentUser.CanApplyForNewJob)
                    return "✅ You can apply for a new job";

                // Reached only when the user cannot apply; the countdown comes from the user
                // model.
                return $"⏳ You can apply again in {CurrentUser.DaysUntilCanApply} days";
            }
        }

        // Commands
        public ICommand ApplyToAirlineCommand { get; }
        public ICommand OpenHistoricStoreCommand { get; }
        public ICommand SeeAllRolesCommand { get; }
        public ICommand DownloadLiveriesCommand { get; }
        public ICommand DownloadAircraftsCommand { get; }
        public ICommand SeeAllRanksCommand { get; }
        public ICommand SeeRoutesCommand { get; }
        public ICommand AcceptOfferCommand { get; }
        public ICommand DeclineOfferCommand { get; }
        public ICommand CloseResultCommand { get; }
        public ICommand DismissResultCommand { get; }
        public ICommand ConfirmLowOddsApplicationCommand { get; }
        public ICommand SkipCooldownCommand { get; }
        public ObservableCollection<JobOfferItem> Offers { get; }
        /// <summary>
        /// Offers is replaced item by item, so this flag is raised by hand in RefreshCareerState.
        /// </summary>
        public bool HasOffers => Offers.Count > 0;
        /// <summary>
        /// The employer tier is passed to the scouting check as its integer value.
        /// </summary>
        public bool ScoutsWatching => CurrentUser != null && Scouting.ScoutsWatching(CurrentUser, (int)CurrentUser.EmployerTier);
        public string NoOffersText => ScoutsWatching
            ? "✦ Scouts are watching. Keep flying clean and an offer should land soon."
            : "No offers right now. Fly well and recruiters will come to you.";

        private void RefreshCareerState()
        {
            // Expired offers are pruned on the user before copying, so the list never shows an
            // offer that has already lapsed.
            if (CurrentUser != null) _careerService.PruneExpiredOffers(CurrentUser);
            Offers.Clear();
            if (CurrentUser != null)
                foreach (var offer in CurrentUser.Offers)
                    Offers.Add(new JobOfferItem(offer));
            OnPropertyChanged(nameof(HasOffers));
            OnPropertyChanged(nameof(ScoutsWatching));
            OnPropertyChanged(nameof(NoOffersText));
        }

        /// <summary>
        /// Re-renders everything that derives from the pilot's employer or
        /// networking balance.
        /// </summary>
        private void RefreshAfterEmployerOrNetworkingChange()
        {
            // Offers come first, then the job board, so the employer exclusion on the board uses
            // the user as just assigned.
            RefreshCareerState();
            RefreshJobBoard();
            OnPropertyChanged(nameof(CanUseNetworking));
            OnPropertyChanged(nameof(CurrentAirlineDisplay));
            // The Hub's tier stars and employer logo read CurrentAirline, which
            // only LoadCurrentAirlineAsync replaces — employer changes must raise
            // them too or the header keeps the employer row it loaded at sign-in.
            OnPropertyChanged(nameof(CurrentAirlineStars));
            OnPropertyChanged(nameof(AirlineLogoUri));
            OnPropertyChanged(nameof(EmploymentStatus));
            OnPropertyChanged(nameof(JobApplicationStatus));
            OnPropertyChanged(nameof(HourlyRateDisplay));
            OnPropertyChanged(nameof(EarningsDisplay));
            OnPropertyChanged(nameof(SalaryDisplay));
            OnPropertyChanged(nameof(EmployedForDisplay));
            // The roles modal keeps its own copy of the user and would otherwise show the old
            // employer and credits.
            SeeAllRolesViewModel.SetCurrentUser(CurrentUser);
        }

        private async Task ExecuteAcceptOfferAsync(JobOfferItem? item)
        {
            // No user, no offer or another submission in progress makes the click a no-op.
            if (item == null || CurrentUser == null || IsApplying) return;
            try
            {
                IsApplying = true;
                // With a host handler, the handler does the acceptance and this view-model only
                // reloads the employer and offers; the finally block still clears IsApplying.
                if (AcceptOfferHandler != null)
                {
                    await AcceptOfferHandler(item.Id);
                    await LoadCurrentAirlineAsync();
                    RefreshCareerState();
                    return;
                }
                // A false result means the service did not accept, and the offer is treated as
                // gone.
                if (await _careerService.AcceptOfferAsync(CurrentUser, item.Id))
                {
                    ApplicationStatus = "You're now flying for " + item.AirlineName + ". Your roster has been cleared. Request a new roster to start flying.";
                    // Listeners see both the job change and the general user update before the
                    // employer row is reloaded.
                    JobAccepted?.Invoke(CurrentUser);
                    UserUpdated?.Invoke(CurrentUser);
                    _serviceProvider.GetService<IAnalyticsService>()?.TrackEventAsync("hireSucceeded", CurrentUser);
                    // CurrentAirline is only replaced by LoadCurrentAirlineAsync, so the header
                    // values that read it are raised again after the reload.
                    await LoadCurrentAirlineAsync();
                    OnPropertyChanged(nameof(CurrentAirlineDisplay));
                    OnPropertyChanged(nameof(CurrentAirlineStars));
                    OnPropertyChanged(nameof(AirlineLogoUri));
                    OnPropertyChanged(nameof(EmploymentStatus));
                    OnPropertyChanged(nameof(HourlyRateDisplay));
                }
                else
                {
                    ApplicationStatus = "This offer is no longer available. Refresh your inbox and choose another offer.";
                }
                RefreshCareerState();
            }
            catch (Exception ex)
            {
                ApplicationStatus = "❌ Error accepting offer: " + ex.Message;
            }
            finally
            {
                IsApplying = false;
                // Clears the status line about five seconds later, whichever message is showing at
                // that moment.
                Task.Delay(5000).ContinueWith(_ => ApplicationStatus = "");
            }
        }

        private async Task ExecuteDeclineOfferAsync(JobOfferItem? item)
        {
            if (item == null || CurrentUser == null) return;
            // Declines through the career service and re-reads the offers.
            await _careerService.DeclineOfferAsync(CurrentUser, item.Id);
            RefreshCareerState();
        }

        // Command methods
        private async Task ExecuteApplyToAirlineAsync(Airline? airline)
        {
            // Entry point from the apply button: each check below can end the flow, and they run
            // in a fixed order before any network call.
            if (CurrentUser == null || airline == null || IsApplying) return;

            // An archive airline whose pack the pilot lacks sends them to the store instead of
            // applying.
            if (TryOpenHistoricStore(CurrentUser, airline))
            {
                return;
            }

            if (!CurrentUser.CanApplyForNewJobTo(airline))
            {
                ShowCooldownBlock(airline);
                return;
            }

            // Low odds open a confirm modal that stores the airline;
            // ConfirmLowOddsApplicationAsync later submits it directly.
            if (TryShowLowOddsWarning(CurrentUser, airline, useNetworking: false, allowSubmission: true))
            {
                return;
            }

            await SubmitApplicationAsync(airline);
        }

        /// <summary>
        /// Also reached from the low-odds confirmation, so it repeats the guards rather than
        /// relying on ExecuteApplyToAirlineAsync having run them.
        /// </summary>
        private async Task SubmitApplicationAsync(Airline? airline)
        {
            if (CurrentUser == null || airline == null || IsApplying) return;

            if (TryOpenHistoricStore(CurrentUser, airline))
            {
                return;
            }

            if (!CurrentUser.CanApplyForNewJobTo(airline))
            {
                ShowCooldownBlock(airline);
                return;
            }

            try
            {
                // Clears any open modal before the busy state starts so the result modal is the
                // only one left afterwards.
                ResetResultModalState();
                IsApplying = true;
                ApplicationStatus = "Submitting application...";

                // A fixed two-second pause runs before the request while the "Submitting
                // application..." status is shown.
                await Task.Delay(2000);

                var fetchedUser = await _userService.GetUserAsync(CurrentUser.Id);
                // If the refetch returns null, the cached user is used so the checks below still
                // run.
                var freshUser = fetchedUser ?? CurrentUser;
                // Archive ownership and cooldown are checked again on the fresh record, since
                // either may have changed since the button was pressed.
                if (TryOpenHistoricStore(freshUser, airline))
                {
                    CurrentUser = freshUser;
                    RefreshAfterEmployerOrNetworkingChange();
                    UserUpdated?.Invoke(freshUser);
                    return;
                }
                if (!freshUser.CanApplyForNewJobTo(airline))
                {
                    CurrentUser = freshUser;
                    RefreshAfterEmployerOrNetworkingChange();
                    UserUpdated?.Invoke(freshUser);
                    ShowCooldownBlock(airline);
                    return;
                }
                // The application date before the call is the baseline for telling whether the
                // service recorded this application.
                var applicationBefore = freshUser.LastJobApplicationDate;
                var accepted = await _userService.ApplyToAirlineAsync(freshUser.Id, airline.StableKey);
                var updatedUser = await _userService.GetUserAsync(freshUser.Id);
                freshUser = updatedUser ?? freshUser;
                // Committed when the date is now set and either was unset before or moved later;
                // an unchanged 10:00 before and after counts as not committed.
                var applicationCommitted = freshUser.LastJobApplicationDate is { } applicationAfter
                    && (applicationBefore is null || applicationAfter > applicationBefore);
                if (!applicationCommitted)
                {
                    // The application date did not advance, so the application
                    // was not recorded.
                    CurrentUser = freshUser;
                    RefreshAfterEmployerOrNetworkingChange();
                    UserUpdated?.Invoke(freshUser);
                    ShowResultModal("Application not submitted", "Your career state changed before the application could be committed. Please try again.");
                    return;
                }

                // A recorded application that was not accepted is reported to analytics as a stall
                // when an analytics service is registered; the pilot still sees the submitted
                // modal.
                if (!accepted)
                    _serviceProvider.GetService<IAnalyticsService>()?.TrackEventAsync("careerProgressionStalls", freshUser);
                // The user is reassigned and refreshed before the modal so its background shows
                // the new cooldown and credits.
                CurrentUser = freshUser;
                RefreshAfterEmployerOrNetworkingChange();
                UserUpdated?.Invoke(freshUser);

                ShowApplicationSubmittedModal();
            }
            catch (Exception ex)
            {
                // Any exception ends up as an error modal showing the exception message.
                ShowResultModal("Something went wrong", ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns above, so the busy flag and
                // status never stay set.
                IsApplying = false;
                ApplicationStatus = "";
            }
        }

        private void ShowCooldownBlock(Airline? airline)
        {
            if (CurrentUser == null)
                return;

            // Days come from the per-airline rule, so they fit both the reapply and the employer
            // cooldown.
            var days = CurrentUser.DaysUntilCanApplyTo(airline);
            var netCredits = CurrentUser.EmploymentConnections;
            // A turned-down application to this airline, while changing airline is allowed, counts
            // as a career cooldown; any other block is reported as the employer cooldown after
            // joining an airline.
            var isCareerCooldown = CurrentUser.IsInReapplyCooldownFor(airline) && CurrentUser.CanChangeAirline;

            var title = isCareerCooldown ? "Application cooldown" : "Employer cooldown";
            var message = isCareerCooldown
                ? $"Your last application to {airline!.Name} was turned down. You can wait {days} {(days == 1 ? "day" : "days")} before reapplying to this airline, or use job networking to apply now with stronger offer odds."
                : $"You recently joined an airline. You can wait {days} {(days == 1 ? "day" : "days")}, or use job networking to apply now with stronger offer odds.";

            // The networking button is offered whenever a retry is possible:
            // an unspent credit or a pending networking request for this airline.
            bool hasPendingForThisAirline = !string.IsNullOrWhiteSpace(CurrentUser.PendingNetworkingRequestId)
                && airline!.MatchesId(CurrentUser.PendingNetworkingAirlineId);
            // Networking is offered when the pilot has a credit or a pending request for this same
            // airline; otherwise the button leads to the store.
            var skipLabel = netCredits > 0 || hasPendingForThisAirline
                ? "Use networking"
                : "Go to store";
            // Three sub-labels: no credit and no pending request points to buying one; credits
            // without a pending request show the count, e.g. "1 networking credit" or "3
            // networking credits"; a pending request offers a retry without spending.
            var skipSub = !(netCredits > 0 || hasPendingForThisAirline)
                ? "Buy a job networking credit to retry with stronger offer odds."
                : !hasPendingForThisAirline
                    ? $"{netCredits:N0} networking credit{(netCredits == 1 ? "" : "s")} available."
                    : "Retry the pending networking request without spending another credit.";

            // Storing the airline in the modal is what lets ExecuteSkipCooldownAsync know which
            // airline the skip button acts on.
            ResultModal = AirlineApplicationModalState.Open(
                resultTitle: title,
                message: message,
                closeLabel: "Dismiss",
                focusCloseButton: false,
                showSuccessBurst: false,
                checksInboxAfterDismiss: false,
                showEmploymentPillInResult: false,
                primaryLabel: "Apply anyway",
                lowOddsRows: null,
                odds100WithNetworking: false,
                lowOddsIntro: "Your current acceptance odds at each star tier.",
                showSkipCooldown: true,
                skipCooldownLabel: skipLabel,
                skipCooldownSub: skipSub,
                pendingNetworkingConfirm: true,
                pendingNetworkingAirline: airline);
        }

        /// <summary>
        /// Returns true when it opened the warning modal, which tells callers to stop; false means
        /// the odds are acceptable and they should continue.
        /// </summary>
        private bool TryShowLowOddsWarning(User user, Airline? airline, bool useNetworking, bool allowSubmission = true)
        {
            // A pending networking request for this airline is not newly committed.
            bool hasPending = useNetworking
                && !string.IsNullOrWhiteSpace(user.PendingNetworkingRequestId)
                && airline!.MatchesId(user.PendingNetworkingAirlineId);
            // Create returns null when no warning is needed; a pending networking request for this
            // airline is reported as not newly committed.
            var warning = AirlineApplicationWarnings.Create(
                user,
                airline,
                useNetworking,
                newlyCommittedNetworking: !hasPending);
            if (warning is null)
                return false;

            // The odds rows shown in the modal come from the same builder as the first-run
            // screens, so both show identical numbers.
            var rows = FtuxViewModel.BuildOddsRows(user, airline, useNetworking);
            var intro = useNetworking
                ? "Networking applies a rank- and star-specific boost; exact odds are shown above."
                : "Your current acceptance odds at each star tier.";

            // With allowSubmission false, no airline is stored and the confirm button just closes
            // the modal.
            ResultModal = AirlineApplicationModalState.Open(
                resultTitle: "Your odds are very low",
                message: warning.Message,
                closeLabel: warning.CancelLabel,
                focusCloseButton: false,
                showSuccessBurst: false,
                checksInboxAfterDismiss: false,
                showEmploymentPillInResult: true,
                primaryLabel: warning.ConfirmLabel,
                lowOddsRows: rows,
                odds100WithNetworking: useNetworking,
                lowOddsIntro: intro,
                showSkipCooldown: false,
                skipCooldownLabel: "",
                skipCooldownSub: "",
                pendingNetworkingConfirm: false,
                pendingNetworkingAirline: null,
                pendingLowOddsAirline: allowSubmission ? airline : null,
                pendingLowOddsUsesNetworking: useNetworking);
            return true;
        }

        private bool TryOpenHistoricStore(User user, Airline airline)
        {
            // Non-archive airlines and archive airlines whose pack is owned both return false and
            // let the caller carry on.
            if (!airline.IsHistoricArchive || user.OwnsArchiveRoutePack(airline.ArchiveRoutePackId))
            {
                return false;
            }
            // Returning true tells the caller the store was opened and the application must not
            // proceed.
            StoreRequested?.Invoke("archives");
            return true;
        }

        private void ShowResultModal(string title, string message)
        {
            // Generic message modal; the skip-cooldown and networking parts stay off so only the
            // message and Dismiss show.
            ResultModal = AirlineApplicationModalState.Open(
                resultTitle: title,
                message: message,
                closeLabel: "Dismiss",
                focusCloseButton: false,
                showSuccessBurst: false,
                checksInboxAfterDismiss: false,
                showEmploymentPillInResult: false,
                primaryLabel: "Apply anyway",
                lowOddsRows: null,
                odds100WithNetworking: false,
                lowOddsIntro: "Your current acceptance odds at each star tier.",
                showSkipCooldown: false,
                skipCooldownLabel: "",
                skipCooldownSub: "",
                pendingNetworkingConfirm: false,
                pendingNetworkingAirline: null);
        }

        private void ShowApplicationSubmittedModal() =>
            ResultModal = AirlineApplicationModalState.Submitted();

        private void CloseResultModal() => ResetResultModalState();

        private void ExecuteResultPrimary()
        {
            // The flag is read first because the reset below replaces the modal state with Hidden.
            var checkInbox = ResultModal.PrimaryChecksInbox;
            ResetResultModalState();
            if (checkInbox)
                CheckInboxRequested?.Invoke();
        }

        private async Task ConfirmLowOddsApplicationAsync()
        {
            // Both pending values are captured before the reset wipes them.
            var pending = ResultModal.PendingLowOddsAirline;
            var useNetworking = ResultModal.PendingLowOddsUsesNetworking;
            ResetResultModalState();
            if (pending == null)
                return;
            // Networking confirmations skip the warning step, since the pilot has just accepted
            // the low odds.
            if (useNetworking)
                await ExecuteUseNetworkingAsync(pending, lowOddsConfirmed: true);
            else
                await SubmitApplicationAsync(pending);
        }

        /// <summary>Returns <see cref="ResultModal"/> to its hidden state.</summary>
        internal void ResetResultModalState() => ResultModal = AirlineApplicationModalState.Hidden;

        /// <summary>
        /// Acts on the airline stored by ShowCooldownBlock; with none stored it simply closes the
        /// modal.
        /// </summary>
        private async Task ExecuteSkipCooldownAsync()
        {
            var pending = ResultModal.PendingNetworkingAirline;
            if (pending != null)
            {
                ResetResultModalState();
                // Use networking when a credit or a pending request is available;
                // otherwise send the pilot to the store.
                if ((CurrentUser?.EmploymentConnections ?? 0) > 0
                    || !string.IsNullOrWhiteSpace(CurrentUser?.PendingNetworkingRequestId))
                {
                    await ExecuteUseNetworkingAsync(pending, lowOddsConfirmed: false);
                    return;
                }

                StoreRequested?.Invoke("networking");
                return;
            }

            ResetResultModalState();
        }

        private async Task ExecuteUseNetworkingAsync(Airline? airline, bool lowOddsConfirmed = false)
        {
            // The same guards as applying, since this is reached from both the cooldown modal and
            // the low-odds confirmation.
            if (CurrentUser == null || airline == null || IsApplying) return;

            // Warn before running networking when the odds are very low, unless
            // the pilot already confirmed.
            if (!lowOddsConfirmed
                && TryShowLowOddsWarning(CurrentUser, airline, useNetworking: true))
            {
                return;
            }

            try
            {
                ResetResultModalState();
                IsApplying = true;
                ApplicationStatus = "Networking with " + airline.Name + "...";

                // Credits and pending requests are read from a fresh record so a credit spent
                // elsewhere is not counted twice.
                var fetchedUser = await _userService.GetUserAsync(CurrentUser.Id);
                var freshUser = fetchedUser ?? CurrentUser;
                var hasPendingForThisAirline = !string.IsNullOrWhiteSpace(freshUser.PendingNetworkingRequestId)
                    && airline.MatchesId(freshUser.PendingNetworkingAirlineId);
                // Without a credit or a pending request for this airline nothing is sent, and the
                // pilot is pointed at the store.
                if (freshUser.EmploymentConnections <= 0 && !hasPendingForThisAirline)
                {
                    CurrentUser = freshUser;
                    ShowResultModal("No job networking available",
                        "Buy a job networking credit from the Store, then use it to retry with stronger offer odds.");
                    return;
                }

                // The service enforces the eligibility rules itself; if it
                // refuses, no credit was spent.
                var result = await _careerService.NetworkingRetryAsync(freshUser, airline);
                // Performed false means the service declined the retry.
                if (!result.Performed)
                {
                    ShowResultModal("Networking unavailable", "No networking credit was spent. Refresh your career and try again.");
                    return;
                }

                // A performed retry that produced no offer is logged as a stall, but the flow
                // still finishes with the submitted modal.
                if (result.NewOffer == null)
                {
                    _serviceProvider.GetService<IAnalyticsService>()
                        ?.TrackEventAsync("careerProgressionStalls", freshUser);
                }

                var refreshedAfterUse = await _userService.GetUserAsync(freshUser.Id);
                // Falls back to the pre-call user if the post-call fetch returns null.
                CurrentUser = refreshedAfterUse ?? freshUser;
                RefreshAfterEmployerOrNetworkingChange();
                UserUpdated?.Invoke(CurrentUser);
                ShowApplicationSubmittedModal();
            }
            catch (Exception ex)
            {
                ShowResultModal("Networking failed", ex.Message);
            }
            finally
            {
                IsApplying = false;
                ApplicationStatus = "";
                // Raised again after IsApplying is cleared so the networking button's state
                // matches the final credit balance.
                OnPropertyChanged(nameof(CanUseNetworking));
            }
        }

        /// <summary>
        /// Loads all airlines into the star-tier collections, then refreshes
        /// the recommendations and the job board.
        /// </summary>
        private async Task LoadAirlinesAsync()
        {
            try
            {
                var airlines = await _airlineService.GetAllAirlinesAsync();

                // All six collections are cleared before refilling, so a reload never duplicates
                // cards.
                FiveStarAirlines.Clear();
                FourStarAirlines.Clear();
                ThreeStarAirlines.Clear();
                TwoStarAirlines.Clear();
                OneStarAirlines.Clear();
                AllAirlines.Clear();

                foreach (var airline in airlines)
                {
                    // AllAirlines keeps historic archives, which the tier lists below leave out.
                    AllAirlines.Add(airline);
                    if (airline.IsHistoricArchive)
                    {
                        continue;
                    }

                    // A rating outside the five listed values appears only in AllAirlines.
                    switch (airline.StarRating)
                    {
                        case AirlineStarRating.FiveStar:
                            FiveStarAirlines.Add(airline);
                            break;
                        case AirlineStarRating.FourStar:
                            FourStarAirlines.Add(airline);
                            break;
                        case AirlineStarRating.ThreeStar:
                            ThreeStarAirlines.Add(airline);
                            break;
                        case AirlineStarRating.TwoStar:
                            TwoStarAirlines.Add(airline);
                            break;
                        case AirlineStarRating.OneStar:
                            OneStarAirlines.Add(airline);
                            break;
                    }
                }

                // The per-viewer archive flags must be set on the freshly loaded objects before
                // the recommendations and job board read them.
                RefreshHistoricArchiveRows();
                await LoadRecommendedJobsAsync(airlines);
                // Runs after AllAirlines is filled, because RefreshJobBoard returns an empty board
                // while that collection is empty.
                RefreshJobBoard();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Picks up to three random airlines for the hub teaser; with no user the list stays empty.
        /// </summary>
        private async Task LoadRecommendedJobsAsync(List<Airline> allAirlines)
        {
            try
            {
                RecommendedJobs.Clear();
                
                if (CurrentUser != null)
                {
                    // Hub recommendation teaser: a few random airlines,
                    // excluding historic archives and the current employer.
                    var eligibleAirlines = allAirlines
                        .Where(airline => !airline.IsHistoricArchive
                                       && !airline.MatchesOperator(CurrentUser.CurrentAirlineId))
                        .ToList();

                    var random = new Random();
                    // Ordering by a random key shuffles the list; with only 2 eligible airlines,
                    // both are taken.
                    var randomAirlines = eligibleAirlines
                        .OrderBy(x => random.Next())
                        .Take(Math.Min(3, eligibleAirlines.Count));
                    
                    foreach (var airline in randomAirlines)
                    {
                        RecommendedJobs.Add(airline);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Sets three view flags on each airline: a normal airline can be applied to; an archive
        /// without the pack shows the store prompt; an owned archive shows as owned, and neither
        /// archive case offers apply.
        /// </summary>
        private void RefreshHistoricArchiveRows()
        {
            foreach (var airline in AllAirlines)
            {
                var userOwnsPack = airline.IsHistoricArchive
                    && (CurrentUser?.OwnsArchiveRoutePack(airline.ArchiveRoutePackId) ?? false);
                airline.ApplyAvailableForViewer = !airline.IsHistoricArchive;
                airline.HistoricArchiveStoreCtaForViewer = airline.IsHistoricArchive && !userOwnsPack;
                airline.HistoricArchiveOwnedForViewer = userOwnsPack;
            }
        }

        private async Task RefreshRecommendedJobsAsync()
        {
            try
            {
                // Before the first load has filled AllAirlines there is nothing to recommend, so
                // this does nothing.
                if (AllAirlines.Count > 0)
                {
                    // Copied to a list because the loader takes a List and clears RecommendedJobs
                    // while it works.
                    var allAirlines = AllAirlines.ToList();
                    await LoadRecommendedJobsAsync(allAirlines);
                    RefreshJobBoard();
                }
            }
            catch (Exception ex)
            {
            }
        }


        private async Task LoadCurrentAirlineAsync()
        {
            // No employer id, a failed fetch and an unemployed pilot all leave CurrentAirline
            // null, which the views show as unemployed.
            if (CurrentUser?.CurrentAirlineId != null)
            {
                try
                {
                    CurrentAirline = await _airlineService.GetAirlineWithRoutesAsync(CurrentUser.CurrentAirlineId);
                }
                catch (Exception ex)
                {
                    CurrentAirline = null;
                }
            }
            else
            {
                CurrentAirline = null;
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper for callers that cannot await; the work is in
        /// SetCurrentUserAsync.
        /// </summary>
        public async void SetCurrentUser(User user)
        {
            await SetCurrentUserAsync(user);
        }

        /// <summary>
        /// The order matters: the user must be set before the employer loads, and the employer must
        /// load before the route map is built from its routes.
        /// </summary>
        public async Task SetCurrentUserAsync(User user)
        {
            // Do not clear AirlineRoutesMapJson here; it is rebuilt once the
            // current airline has loaded.
            ResetResultModalState();
            CurrentUser = user;
            // The roles modal gets the user directly here, even though the CurrentUser setter does
            // not forward it.
            SeeAllRolesViewModel.SetCurrentUser(user);

            // Load current airline data
            await LoadCurrentAirlineAsync();

            LoadAirlineRoutesMap();

            // Update UI
            OnPropertyChanged(nameof(CurrentRankDisplay));
            OnPropertyChanged(nameof(XPDisplay));
            OnPropertyChanged(nameof(XPProgress));
            OnPropertyChanged(nameof(HourlyRateDisplay));
            OnPropertyChanged(nameof(EarningsDisplay));
            OnPropertyChanged(nameof(CurrentAirlineDisplay));
            OnPropertyChanged(nameof(CurrentAirlineStars));
            OnPropertyChanged(nameof(AirlineLogoUri));
            OnPropertyChanged(nameof(EmploymentStatus));
            OnPropertyChanged(nameof(JobApplicationStatus));
            OnPropertyChanged(nameof(NextRankDisplay));
            OnPropertyChanged(nameof(SalaryDisplay));
            OnPropertyChanged(nameof(FlightHoursDisplay));
            OnPropertyChanged(nameof(EmployedForDisplay));
            OnPropertyChanged(nameof(AirlineRouteDisplay));
            OnPropertyChanged(nameof(PrimaryAircraft));
            OnPropertyChanged(nameof(SecondaryAircraft));
            OnPropertyChanged(nameof(FleetTypes));
            OnPropertyChanged(nameof(FleetPills));
            // Offers are rebuilt last, once the employer and display values reflect this user.
            RefreshCareerState();
        }

        private void ExecuteSeeAllRoles()
        {
            SeeAllRolesViewModel.ShowModal();
        }

        // Opens the roles modal showing historic airlines only.
        public void OpenHistoricRoles() => SeeAllRolesViewModel.ShowModal(historicOnly: true);

        private async Task ExecuteSeeRoutesAsync()
        {
            // Unemployed pilots have no employer routes to show.
            if (CurrentUser?.CurrentAirlineId == null)
            {
                return;
            }

            await RoutesModal.OpenForAirlineAsync(
                CurrentUser.CurrentAirlineId,
                historicOnly: false,
                isUnlocked: IsRouteUnlocked);
        }

        /// <summary>
        /// A null route list gives an empty sequence, so callers can enumerate without null checks.
        /// </summary>
        private IEnumerable<Route> UnlockedRoutes(IEnumerable<Route>? routes) =>
            routes != null
                ? routes.Where(IsRouteUnlocked)
                : Enumerable.Empty<Route>();

        /// <summary>
        /// Ordinary routes are always unlocked; archive routes need the matching route pack, and
        /// with no user they stay locked.
        /// </summary>
        private bool IsRouteUnlocked(Route route)
        {
            if (route.IsArchiveRoute)
            {
                return CurrentUser?.OwnsArchiveRoutePack(route.ArchiveRoutePackId) ?? false;
            }

            return true;
        }

        private void ExecuteDownloadLiveries()
        {
            // Opens a livery search for the pilot's current employer.
            var url = AirlineLiverySearch.BuildUrl(CurrentAirline);
            // A null URL, for example when there is no employer to search for, makes the command
            // do nothing.
            if (url is null)
            {
                return;
            }
            try
            {
                // Shell execution hands the URL to the system's default handler, usually a
                // browser.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch
            {
                // No default browser handler; nothing actionable to surface.
            }
        }

        private void ExecuteDownloadAircrafts()
        {
            try
            {
                // Opens a fixed web address through the shell, the same way the livery search is
                // opened.
                Process.Start(new ProcessStartInfo { FileName = "https://flightsim.to/aircraft", UseShellExecute = true });
            }
            catch
            {
                // Same rationale as ExecuteDownloadLiveries — no handler, no-op.
            }
        }

        private void ExecuteSeeAllRanks()
        {
            ApplicationStatus = "See all ranks feature coming soon!";
            // The placeholder message is cleared three seconds later.
            Task.Delay(3000).ContinueWith(_ => ApplicationStatus = "");
        }

        private async void LoadAvailableAirlines()
        {
            if (CurrentUser == null) return;

            try
            {
                // Fetches the airlines matching the pilot's level, then loads each one's routes in
                // turn, one request per airline.
                var availableAirlines = await _airlineService.GetAirlinesForPilotLevelAsync(CurrentUser.CurrentLevel);

                // Load routes for each available airline
                foreach (var airline in availableAirlines)
                {
                    var airlineWithRoutes = await _airlineService.GetAirlineWithRoutesAsync(airline.StableKey);
                    if (airlineWithRoutes != null)
                    {
                        // Only the routes are copied from the detailed record; an airline whose
                        // detail lookup returns null keeps its existing routes.
                        airline.Routes = airlineWithRoutes.Routes;
                    }
                }

                // Replaces AllAirlines with this level-filtered set, which drops the historic
                // archives and other airlines loaded by LoadAirlinesAsync.
                AllAirlines.Clear();
                // Add all available airlines directly to AllAirlines
                foreach (var airline in availableAirlines)
                {
                    AllAirlines.Add(airline);
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves AllAirlines as it was before and shows an error on the status
                // line.
                ApplicationStatus = "❌ Error loading available airlines";
            }
        }

        /// <summary>Maps an airline alliance to its brand brush.</summary>
        public static readonly IValueConverter AllianceBrushConverter = new FuncValueConverter<AirlineAlliance, IBrush>(alliance =>
            alliance switch
            {
                AirlineAlliance.StarAlliance => new SolidColorBrush(AvaloniaColor.Parse("#B89B5E")),
                AirlineAlliance.Oneworld => new SolidColorBrush(AvaloniaColor.Parse("#1B3A6B")),
                AirlineAlliance.SkyTeam => new SolidColorBrush(AvaloniaColor.Parse("#0E4C92")),
                _ => new SolidColorBrush(AvaloniaColor.Parse("#2F343E")),
            });

    }
}
