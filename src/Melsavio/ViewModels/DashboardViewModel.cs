/*
 * Backs the pilot dashboard by loading the current user's airline, roster, statistics and airport
 * art through injected services, and exposing them as bindable properties and commands. Data
 * enters through SetCurrentUser, which runs LoadAirlineInfo and then LoadScheduleDataAsync.
 * Switching airlines, confirming a skip, accepting a roster and finishing a flight all re-enter
 * those same loaders. The shared state is the current user, the selected switcher entry and the
 * cached schedule. Roster results are applied on the UI thread only if the user and flying key
 * still match. A one-second timer keeps the clocks and expired-event checks running until Dispose
 * sets _disposed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Timers;
using Timer = System.Timers.Timer;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels
{
    /// <summary>
    /// Holds a running timer, two child view-model subscriptions and a decoded bitmap, so the host
    /// calls Dispose when this dashboard is replaced. The timer callback, the schedule loader and
    /// the image applier all check _disposed before touching bindable state.
    /// </summary>
    public class DashboardViewModel : ViewModelBase, IDisposable
    {
        private readonly IUserService _userService;
        private readonly IFlightService _flightService;
        private readonly ISimConnectService _simConnectService;
        private readonly IAirlineService _airlineService;
        private readonly IAirlineLogoService _airlineLogoService;
        private readonly IFlightPerformanceService _flightPerformanceService;
        private readonly IAirportImageService _airportImageService;
        private readonly IAnalyticsService _analyticsService;
        private readonly ICareerAuthorityService _careerAuthority;
        private readonly RelayCommand _requestRosterCommand;
        private readonly RelayCommand _startFreeFlightCommand;
        private readonly AsyncRelayCommand _regenerateRosterCommand;
        private User? _currentUser;
        private Airline? _currentAirline;
        /// <summary>
        /// Set by LoadAirlineInfo only while the user has an active contract gig with a non-blank
        /// airline id. It is null otherwise, and also when that lookup throws.
        /// </summary>
        private Airline? _guestContractAirline;
        /// <summary>
        /// Airline of the switcher entry chosen by BuildFlyableAirlinesAsync. It takes precedence
        /// over the gig airline and the career airline in OperatingAirline.
        /// </summary>
        private Airline? _selectedFlyingAirline;
        /// <summary>
        /// Pack id of the selected switcher entry, which only Concorde entries carry. It is
        /// forwarded to BuildRosterViewModel.ArchivePackFilter whenever a roster is requested.
        /// </summary>
        private string? _selectedArchivePackFilter;
        private Schedule? _currentSchedule;
        private Flight? _nextFlight;
        private FlightStatistics? _flightStatistics;
        private string _skipStatus = string.Empty;
        private string _startFlightStatus = string.Empty;
        private Timer? _clockTimer;
        /// <summary>
        /// Reentrancy flag for RefreshExpiredEventsAsync, so a slow reload is not started again by
        /// the next one-second tick.
        /// </summary>
        private bool _isRefreshingExpiredEvents;
        /// <summary>
        /// Earliest time of the next expiry check. It starts at its default minimum, so the first
        /// timer tick always checks.
        /// </summary>
        private DateTimeOffset _nextEventExpiryCheck;
        private bool _isSkipModalVisible;
        private Flight? _flightPendingSkip;
        private bool _disposed;
        private bool _isSwitcherOpen;
        private string _airlineSwitchMessage = string.Empty;
        /// <summary>
        /// Backing field that BuildFlyableAirlinesAsync and the switch rollback write directly.
        /// This bypasses the SelectedFlyable setter, which would otherwise start another airline
        /// switch.
        /// </summary>
        private FlyableAirline? _selectedFlyable;
        private bool _isLevelingModalVisible;
        /// <summary>
        /// Decoded bitmap owned by this instance. ApplyAirportImage disposes whichever bitmap it
        /// replaces, and Dispose releases the last one.
        /// </summary>
        private Bitmap? _currentAirportImage;
        private bool _hasCurrentAirportImage;
        private string? _currentAirportAttribution;
        /// <summary>
        /// Normalized ICAO of the most recent image request. ApplyAirportImage drops any result
        /// whose code differs, so overlapping loads cannot show an older airport.
        /// </summary>
        private string? _loadedAirportIcao;

        // Vertical divider shown between adjacent level cards: hidden on the
        // first card of the ladder.
        public static readonly IMultiValueConverter RowDividerVisible =
            new FuncMultiValueConverter<object, bool>(values =>
            {
                // Guard against missing multibinding parts (a panel
                // detaching mid-clear, or a not-yet-populated ItemsSource).
                var vals = values.ToArray();
                // values[0] is the row being rendered and values[1] is the ladder collection. The
                // first row yields false and every later row yields true. With fewer than two
                // values, or a non-enumerable second value, the divider stays visible.
                if (vals.Length < 2 ||
                    vals[1] is not System.Collections.IEnumerable levels)
                    return true;

                // Compared by reference, so rows that look equal are still told apart. An empty
                // collection gives a null first item, so any non-null row then gets a divider.
                var first = levels.Cast<object>().FirstOrDefault();
                return !ReferenceEquals(vals[0], first);
            });

        /// <summary>
        /// Refilled from scratch on the UI thread each time airline info loads. At most one entry
        /// has IsSelected set, because BuildFlyableAirlinesAsync marks only the chosen instance.
        /// </summary>
        public ObservableCollection<FlyableAirline> FlyableAirlines { get; } = new();

        /// <summary>
        /// One row per PilotLevel value. It is cleared and refilled by BuildLevelLadder on every
        /// RefreshDisplayProperties call.
        /// </summary>
        public ObservableCollection<LevelRow> LevelLadder { get; } = new();

        /// <summary>
        /// Wires the commands and child view models, then starts the clock. No data loads here, so
        /// the dashboard stays empty until SetCurrentUser runs. airportFavorites is only passed
        /// through to CustomFlightViewModel.
        /// </summary>
        public DashboardViewModel(
            IUserService userService,
            IFlightService flightService,
            ISimConnectService simConnectService,
            IAirlineService airlineService,
            IAirlineLogoService airlineLogoService,
            IFlightPerformanceService flightPerformanceService,
            IAirportImageService airportImageService,
            IAnalyticsService analyticsService,
            ICareerAuthorityService careerAuthority,
            IAirportFavoritesService airportFavorites)
        {
            _userService = userService;
            _flightService = flightService;
            _simConnectService = simConnectService;
            _airlineService = airlineService;
            _airlineLogoService = airlineLogoService;
            _flightPerformanceService = flightPerformanceService;
            _airportImageService = airportImageService;
            _analyticsService = analyticsService;
            _careerAuthority = careerAuthority;

            UpcomingFlights = new ObservableCollection<Flight>();

            // The predicate runs per bound flight, so a start button is enabled only for a
            // Scheduled, InProgress or Active flight.
            StartFlightCommand = new AsyncRelayCommand<Flight>(
                flight => ExecuteStartFlightAsync(flight!),
                flight => CanExecuteStartFlight(flight));
            // Routes through ExecuteSkipFlightAsync, which only opens the same confirmation modal
            // as OpenSkipModalCommand. The actual skip happens in ConfirmSkipCommand.
            SkipFlightCommand = new AsyncRelayCommand<Flight>(flight => ExecuteSkipFlightAsync(flight!));
            // Skipping always goes through the confirmation modal.
            OpenSkipModalCommand = new RelayCommand<Flight>(ExecuteOpenSkipModal);
            ConfirmSkipCommand = new AsyncRelayCommand(ExecuteConfirmSkipAsync);
            CancelSkipCommand = new RelayCommand(ExecuteCancelSkip);
            // Roster requests are disabled while the cached schedule reports an active flight. The
            // CurrentSchedule setter re-queries this state on every assignment.
            _requestRosterCommand = new RelayCommand(ExecuteRequestRoster, CanModifyRoster);
            RequestRosterCommand = _requestRosterCommand;
            SwitchAirlineCommand = new AsyncRelayCommand<FlyableAirline>(option => ExecuteSwitchAirlineAsync(option!));
            ToggleSwitcherCommand = new RelayCommand(() => IsSwitcherOpen = !IsSwitcherOpen);
            _startFreeFlightCommand = new RelayCommand(ExecuteStartFreeFlight);
            StartFreeFlight = _startFreeFlightCommand;

            DownloadSceneries = new RelayCommand<string>(ExecuteDownloadSceneries);
            _regenerateRosterCommand = new AsyncRelayCommand(ExecuteRegenerateRosterFromDashboardAsync);
            RegenerateRosterFromDashboardCommand = _regenerateRosterCommand;
            
            // Initialize leveling commands
            ShowLevelingCommand = new RelayCommand(() => IsLevelingModalVisible = true);
            CloseLevelingCommand = new RelayCommand(() => IsLevelingModalVisible = false);

            // Both child modals report through OnRosterAccepted, so accepting a built roster and
            // creating a custom flight refresh the dashboard the same way. Dispose removes both
            // subscriptions.
            BuildRosterViewModel = new BuildRosterViewModel(_flightService);
            BuildRosterViewModel.RosterAccepted += OnRosterAccepted;
            CustomFlightViewModel = new CustomFlightViewModel(_flightService, _userService, airportFavorites);
            CustomFlightViewModel.FlightCreated += OnRosterAccepted;

            // System.Timers.Timer raises Elapsed on a pool thread. The handler therefore only
            // posts work to the Avalonia UI thread and never raises PropertyChanged from the pool
            // thread itself.
            _clockTimer = new Timer(1000);
            _clockTimer.AutoReset = true;
            _clockTimer.Elapsed += (s, e) =>
            {
                try
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // Guard against the dashboard being replaced (e.g. after an
                        // in-app restart) while the timer/dispatcher is still settling.
                        if (_disposed) return;

                        // These three values are computed on each read, so raising them every
                        // second is what advances the bound clock text.
                        OnPropertyChanged(nameof(LocalTime));
                        OnPropertyChanged(nameof(UtcTime));
                        OnPropertyChanged(nameof(DestinationTime));
                        // Fire-and-forget call. RefreshExpiredEventsAsync throttles itself to one
                        // check per 30 seconds and returns at once while a reload is still
                        // running.
                        _ = RefreshExpiredEventsAsync();
                    });
                }
                catch { }
            };
            
            _clockTimer.Start();
        }

        // Stops the clock timer when closing the dashboard (e.g. after an
        // in-app restart) so its Elapsed handler stops firing and events can't
        // keep the disposed view model alive or update orphaned UI.
        public void Dispose()
        {
            // Idempotent: a second call returns immediately, so disposing twice changes nothing.
            if (_disposed) return;
            _disposed = true;

            if (_clockTimer != null)
            {
                // Stop comes before Dispose so no new Elapsed fires. A callback already queued on
                // the dispatcher is stopped by its _disposed check instead.
                _clockTimer.Stop();
                _clockTimer.Dispose();
                _clockTimer = null;
            }

            BuildRosterViewModel.RosterAccepted -= OnRosterAccepted;
            CustomFlightViewModel.FlightCreated -= OnRosterAccepted;
            // The loaded airport scene is owned by this VM, not the binding.
            _currentAirportImage?.Dispose();
        }

        /// <summary>
        /// The setter raises only CurrentUser itself. Derived labels such as XPDisplay update only
        /// when RefreshDisplayProperties runs.
        /// </summary>
        public User? CurrentUser
        {
            get => _currentUser;
            set => SetProperty(ref _currentUser, value);
        }

        public Airline? CurrentAirline
        {
            get => _currentAirline;
            set => SetProperty(ref _currentAirline, value);
        }

        // Pilots holding active archive packs own extra flyable carriers,
        // listed beside the career airline in the switcher.
        public bool HasMultipleFlyableAirlines => FlyableAirlines.Count > 1;

        public bool IsSwitcherOpen
        {
            get => _isSwitcherOpen;
            set => SetProperty(ref _isSwitcherOpen, value);
        }

        public string AirlineSwitchMessage
        {
            get => _airlineSwitchMessage;
            private set => SetProperty(ref _airlineSwitchMessage, value);
        }

        public FlyableAirline? SelectedFlyable
        {
            get => _selectedFlyable;
            set
            {
                // Reference check instead of SetProperty, so assigning the same entry object again
                // neither raises the dependent properties nor starts a switch.
                if (ReferenceEquals(_selectedFlyable, value))
                    return;

                // IsSelected reflects the entry picked by the last list build. Binding back to
                // that entry therefore does nothing further. Any other pick runs
                // ExecuteSwitchAirlineAsync fire-and-forget, and its failure path restores the
                // previous selection.
                _selectedFlyable = value;
                OnPropertyChanged(nameof(SelectedFlyable));
                OnPropertyChanged(nameof(IsContractGigActive));
                OnPropertyChanged(nameof(ContractGigStatusLabel));
                OnPropertyChanged(nameof(HasAirlineStatus));
                OnPropertyChanged(nameof(AirlineStatusLabel));
                OnPropertyChanged(nameof(ShowPrimaryAirlineTag));
                OnPropertyChanged(nameof(ShowHistoricAirlineTag));
                OnPropertyChanged(nameof(ShowHistoricRoutesTag));
                OnPropertyChanged(nameof(ShowContractorTag));
                OnPropertyChanged(nameof(AirlineDisplay));

                // Only fire an actual switch when this was a user pick of an
                // entry that is not already the selected one.
                if (value != null && !value.IsSelected)
                    _ = ExecuteSwitchAirlineAsync(value);
            }
        }

        /// <summary>
        /// Airline used for display and roster building: the switcher's choice first, then the
        /// active gig's airline, then the career employer. For example, with no selection and a gig
        /// loaded, the gig airline is shown even though CurrentAirline is set.
        /// </summary>
        private Airline? OperatingAirline =>
            _selectedFlyingAirline ?? _guestContractAirline ?? CurrentAirline;

        public string? SelectedArchivePackFilter => _selectedArchivePackFilter;

        /// <summary>
        /// Every assignment, including the same value, re-queries the three roster commands. This
        /// matters because ActiveFlight on the new schedule decides whether the roster may change.
        /// </summary>
        public Schedule? CurrentSchedule
        {
            get => _currentSchedule;
            set
            {
                SetProperty(ref _currentSchedule, value);
                OnPropertyChanged(nameof(CanModifyRosterActions));
                _requestRosterCommand.RaiseCanExecuteChanged();
                _startFreeFlightCommand.RaiseCanExecuteChanged();
                _regenerateRosterCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Bindable mirror of CanModifyRoster. The CurrentSchedule setter raises it explicitly
        /// because it has no backing field.
        /// </summary>
        public bool CanModifyRosterActions => CanModifyRoster();

        /// <summary>
        /// True when no schedule is cached. False only while the cached schedule reports an active
        /// flight.
        /// </summary>
        private bool CanModifyRoster() =>
            _currentSchedule?.ActiveFlight == null;

        public Flight? NextFlight
        {
            get => _nextFlight;
            set
            {
                // Only a real change relabels the call-to-action and re-queries
                // StartFlightCommand, through the toolkit's IRelayCommand interface when the
                // command implements it.
                if (SetProperty(ref _nextFlight, value))
                {
                    OnPropertyChanged(nameof(StartFlightCtaText));
                    (StartFlightCommand as CommunityToolkit.Mvvm.Input.IRelayCommand)?.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// A Scheduled next flight reads "Start flight", while InProgress or Active reads "Resume
        /// flight". This matches ExecuteStartFlightAsync sending those two statuses straight to the
        /// flight map.
        /// </summary>
        public string StartFlightCtaText =>
            NextFlight?.Status is FlightStatus.InProgress or FlightStatus.Active
                ? "Resume flight"
                : "Start flight";

        public ObservableCollection<Flight> UpcomingFlights { get; }
        public ICommand StartFlightCommand { get; }
        public ICommand SkipFlightCommand { get; }
        public ICommand RequestRosterCommand { get; }
        public ICommand SwitchAirlineCommand { get; }
        public ICommand ToggleSwitcherCommand { get; }
        public ICommand StartFreeFlight { get; }
        public ICommand DownloadSceneries { get; }
        public ICommand RegenerateRosterFromDashboardCommand { get; }
        public ICommand OpenSkipModalCommand { get; }
        public ICommand ConfirmSkipCommand { get; }
        public ICommand CancelSkipCommand { get; }
        public BuildRosterViewModel BuildRosterViewModel { get; }
        public CustomFlightViewModel CustomFlightViewModel { get; }

        /// <summary>
        /// Raised on the UI thread after a contract-gig alignment is saved. It carries the same
        /// User instance this dashboard holds.
        /// </summary>
        public event Action<User>? UserUpdated;

        /// <summary>
        /// Read only by SkipFeeDisplay for the confirmation modal. With N0 formatting it renders as
        /// $5,000 in an en-US culture.
        /// </summary>
        private const decimal SkipFlightFee = 5000m;

        /// <summary>
        /// A null flight, and any status other than these three, disables the start button.
        /// </summary>
        private bool CanExecuteStartFlight(Flight? flight)
        {
            return flight != null && 
                   (flight.Status == FlightStatus.Scheduled || 
                    flight.Status == FlightStatus.InProgress ||
                    flight.Status == FlightStatus.Active);
        }

        /// <summary>
        /// Routes a flight by its status. A Scheduled flight first passes the simulator setup
        /// prompt and then opens the flight board. An InProgress or Active flight skips the prompt
        /// and reopens the flight map. Failures end up as text in StartFlightStatus.
        /// </summary>
        private async Task ExecuteStartFlightAsync(Flight flight)
        {
            if (flight == null || CurrentUser == null)
                return;

            try
            {
                // Cleared first so a message from an earlier failed start does not linger after a
                // successful one.
                StartFlightStatus = string.Empty;
                // The main view model is reached through the desktop lifetime's main window
                // DataContext. Any other lifetime, or a window not yet bound to MainViewModel,
                // yields null and the error below.
                var mainViewModel = (Avalonia.Application.Current as App)
                    ?.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime { MainWindow.DataContext: MainViewModel viewModel }
                    ? viewModel
                    : null;

                if (mainViewModel == null)
                    throw new InvalidOperationException("Melsavio could not open the flight screen. Try again in a moment.");

                // Confirm the simulator setup BEFORE opening the flight
                // screen, and only for a flight that is about to start
                // fresh — never for one already in progress / resuming.
                if (flight.Status == FlightStatus.Scheduled &&
                    !await mainViewModel.ConfirmPmdgSetupBeforeFlightAsync(flight))
                {
                    return; // user chose to set it up first
                }

                // This is checked again because only a fresh flight goes to the board. A declined
                // prompt has already returned above.
                if (flight.Status == FlightStatus.Scheduled)
                {
                    await mainViewModel.ShowFlightBoardAsync(flight);
                    return;
                }

                await mainViewModel.ShowFlightMapAsync(flight);
            }
            catch (Exception ex)
            {
                // The full exception goes to stderr. The user sees only its message, or the
                // generic text when that message is blank.
                Console.Error.WriteLine($"[Melsavio] dashboard flight start failed: {ex}");
                StartFlightStatus = string.IsNullOrWhiteSpace(ex.Message)
                    ? "Flight could not be opened. Try again in a moment."
                    : "Flight not opened: " + ex.Message;
            }
        }

        /// <summary>
        /// Awaits nothing itself. It adds the signed-in-user check that ExecuteOpenSkipModal lacks,
        /// then opens the modal.
        /// </summary>
        private async Task ExecuteSkipFlightAsync(Flight flight)
        {
            if (flight == null || CurrentUser == null)
                return;

            try
            {
                ExecuteOpenSkipModal(flight);
            }
            catch (Exception)
            {
            }
        }

        private void ExecuteOpenSkipModal(Flight? flight)
        {
            if (flight == null)
                return;

            // Clears the error from any previous attempt before showing the modal, so an old
            // message never appears against a newly picked flight.
            SkipStatus = string.Empty;
            FlightPendingSkip = flight;
            IsSkipModalVisible = true;
        }

        /// <summary>
        /// Commits a skip in this order: the authority skip, then the local user update, then main
        /// view model reconciliation, then local cancellation, then a reload. Any failure keeps the
        /// modal open with its message in SkipStatus. Steps that already succeeded are not undone
        /// here.
        /// </summary>
        private async Task ExecuteConfirmSkipAsync()
        {
            if (FlightPendingSkip == null || CurrentUser == null)
            {
                // With nothing pending or no user, the modal just closes.
                IsSkipModalVisible = false;
                return;
            }

            var flight = FlightPendingSkip;

            try
            {
                SkipStatus = string.Empty;
                // Uses the cached roster and fetches only when none is cached. A null from the
                // service becomes an error.
                var schedule = _currentSchedule ??
                    await _flightService.GetCurrentScheduleAsync(CurrentUser.Id)
                    ?? throw new InvalidOperationException("The current roster could not be loaded.");
                // Skips are refused for a roster the authority has not confirmed. The message asks
                // the user to re-open or accept it first.
                if (!schedule.AuthorityConfirmed)
                    throw new InvalidOperationException("Re-open or accept this roster before skipping a flight.");

                // The key depends only on the schedule and flight, so confirming again after a
                // partial failure sends the same key. Non-alphanumerics are stripped from the
                // flight id: flight AB-123 on schedule 12 gives skip_12_AB123.
                var idempotencyKey = $"skip_{schedule.Id}_{new string(flight.Id.Where(char.IsLetterOrDigit).ToArray())}";
                var result = await _careerAuthority.SkipRosterFlightAsync(schedule, flight, idempotencyKey);
                // A null result, or Skipped other than true, fails before any local state changes.
                if (result?.Skipped != true)
                    throw new InvalidOperationException("Melsavio could not commit the secure roster skip.");

                // Authority values are copied onto the in-memory user. They are persisted only
                // when the result actually carries them.
                result.Authority?.ApplyTo(CurrentUser);
                if (result.Authority != null)
                    await _userService.UpdateUserAsync(CurrentUser);

                if (Avalonia.Application.Current is App app &&
                    app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime &&
                    lifetime.MainWindow?.DataContext is MainViewModel mainViewModel)
                {
                    // Lets the main view model reconcile its own state for the skipped flight.
                    // This step is passed over when the main window's view model cannot be
                    // reached.
                    await mainViewModel.ReconcileCommittedRosterSkipAsync(
                        CurrentUser.Id, flight.Id);
                }
                // Local cancellation runs only after the authority has committed, so the local
                // store follows the committed skip.
                await _flightService.CancelFlightAsync(flight.Id, true);

                IsSkipModalVisible = false;
                FlightPendingSkip = null;
                // The reload rebuilds NextFlight and UpcomingFlights without the cancelled flight.
                // The refresh below then updates the derived text.
                await LoadScheduleDataAsync();
                RefreshDisplayProperties();
            }
            catch (Exception ex)
            {
                SkipStatus = string.IsNullOrWhiteSpace(ex.Message)
                    ? "Melsavio could not skip this flight. Please try again."
                    : ex.Message;
            }
        }

        private void ExecuteCancelSkip()
        {
            // Resets all three pieces of modal state so the next open starts clean.
            IsSkipModalVisible = false;
            FlightPendingSkip = null;
            SkipStatus = string.Empty;
        }

        /// <summary>
        /// A blank username falls back to "Pilot", and padding is trimmed: "  Ace  " shows as
        /// "Welcome back, Ace!".
        /// </summary>
        public string WelcomeMessage =>
            CurrentUser != null ? $"Welcome back, {(string.IsNullOrWhiteSpace(CurrentUser.Username) ? "Pilot" : CurrentUser.Username.Trim())}!" : "Welcome to Melsavio";

        // Career rank: the pilot's airline-employment level.
        public string PilotRankDisplay =>
            CurrentUser?.CurrentLevel.DisplayName() ?? PilotLevel.JuniorFirstOfficer.DisplayName();

        /// <summary>
        /// For example, 1200 XP toward 5000 renders as 1,200/5,000. The dash appears when no user
        /// is set.
        /// </summary>
        public string XPDisplay => CurrentUser != null ? $"{CurrentUser.CurrentXP:N0}/{CurrentUser.XPRequiredForNextLevel:N0}" : "—";

        public string NextLevelXP => CurrentUser != null ? $"{CurrentUser.XPRequiredForNextLevel:N0} XP" : "—";

        /// <summary>
        /// The percentage comes straight from the user, and 0 when no user is set.
        /// </summary>
        public double XPProgress => CurrentUser?.XPProgressPercentage ?? 0;

        public string EarningsDisplay => CurrentUser != null ? $"${CurrentUser.TotalEarnings:N0}" : "$0";

        /// <summary>
        /// Same text as SalaryDisplay: both use the per-flight salary for the employer tier and
        /// level.
        /// </summary>
        public string HourlyRateDisplay => CurrentUser != null ? Economy.PerFlightSalaryDisplay(CurrentUser.EmployerTier, CurrentUser.CurrentLevel) : "—";

        public bool IsSkipModalVisible
        {
            get => _isSkipModalVisible;
            set => SetProperty(ref _isSkipModalVisible, value);
        }

        public Flight? FlightPendingSkip
        {
            get => _flightPendingSkip;
            set => SetProperty(ref _flightPendingSkip, value);
        }

        public string SkipFeeDisplay => $"${SkipFlightFee:N0}";

        public string SkipStatus
        {
            get => _skipStatus;
            private set => SetProperty(ref _skipStatus, value);
        }

        public string StartFlightStatus
        {
            get => _startFlightStatus;
            private set => SetProperty(ref _startFlightStatus, value);
        }

        public string CurrentRank => CurrentUser?.CurrentLevel.DisplayName() ?? PilotLevel.JuniorFirstOfficer.DisplayName();

        /// <summary>
        /// GetNextLevel returning the current level marks the top of the ladder, which shows "Top
        /// rank reached".
        /// </summary>
        public string NextRankDisplay
        {
            get
            {
                if (CurrentUser == null) return "";
                var nextLevel = CurrentUser.GetNextLevel();
                return nextLevel != CurrentUser.CurrentLevel ? nextLevel.DisplayName() : "Top rank reached";
            }
        }

        public string RankXpProgressDisplay
        {
            get
            {
                if (CurrentUser == null) return "";
                return $"{CurrentUser.CurrentXP:N0} / {CurrentUser.XPRequiredForNextLevel:N0} XP";
            }
        }

        public bool IsLevelingModalVisible
        {
            get => _isLevelingModalVisible;
            set => SetProperty(ref _isLevelingModalVisible, value);
        }

        public ICommand ShowLevelingCommand { get; }
        public ICommand CloseLevelingCommand { get; }

        /// <summary>
        /// Walks PilotLevel in declaration order and numbers rows from 1. The achieved flag
        /// compares level &lt;= current, so it relies on enum values rising with rank. Every row
        /// gets the same XP totals and the ExpandLevelRow callback.
        /// </summary>
        private void BuildLevelLadder()
        {
            LevelLadder.Clear();
            // The ladder is cleared before this check, so a null user leaves it empty rather than
            // showing stale rows.
            if (CurrentUser == null) return;

            int xp = CurrentUser.CurrentXP;
            var current = CurrentUser.CurrentLevel;
            int position = 0;
            foreach (PilotLevel level in Enum.GetValues<PilotLevel>())
            {
                position++;
                int required = User.GetXPRequiredForLevel(level);
                bool achieved = level <= current;
                bool isCurrent = level == current;
                LevelLadder.Add(LevelRow.Create(level, position, required, xp,
                    CurrentUser.XPRequiredForNextLevel,
                    CurrentUser.XPProgressPercentage,
                    achieved, isCurrent, ExpandLevelRow));
            }
        }

        /// <summary>
        /// Accordion behaviour: expanding one row collapses all the others, compared by reference.
        /// </summary>
        private void ExpandLevelRow(LevelRow selectedRow)
        {
            foreach (var row in LevelLadder)
                row.IsExpanded = ReferenceEquals(row, selectedRow);
        }

        /// <summary>
        /// Duplicates HourlyRateDisplay, and both are raised by RefreshDisplayProperties.
        /// </summary>
        public string SalaryDisplay => CurrentUser != null
            ? Economy.PerFlightSalaryDisplay(CurrentUser.EmployerTier, CurrentUser.CurrentLevel)
            : "—";

        public string FlightHoursDisplay
        {
            get
            {
                // Uses authority-provided seconds when the user has them. Otherwise it uses the
                // locally loaded statistics, and zero before those load.
                var authorityUsed = CurrentUser?.HasAuthoritativeFlightStatistics == true;
                var flown = authorityUsed
                    ? TimeSpan.FromSeconds(CurrentUser!.AuthoritativeTotalFlightSeconds)
                    : _flightStatistics?.TotalFlightTime ?? TimeSpan.Zero;
                // Worked values: 45 s gives 0h and 38 min gives 38m. 2 h 5 min gives 2h 5m. 26 h
                // 10 min gives 26h 10m, because hours come from TotalHours while minutes are the
                // 0–59 component.
                if (flown.TotalMinutes < 1) return "0h";
                var hours = (int)Math.Floor(flown.TotalHours);
                return hours <= 0 ? $"{Math.Max(1, flown.Minutes)}m" : $"{hours}h {flown.Minutes}m";
            }
        }

        /// <summary>
        /// Both values are computed from NextFlight on each read, so they change only when
        /// RefreshDisplayProperties raises them.
        /// </summary>
        public string CurrentAirportName => GetCurrentAirportName();
        public string CurrentAirportCode => GetCurrentAirportCode();
        /// <summary>
        /// Read fresh on every get. The clock timer raises LocalTime, UtcTime and DestinationTime
        /// each second.
        /// </summary>
        public string LocalTime => DateTime.Now.ToString("HH:mm");
        public string UtcTime => DateTime.UtcNow.ToString("HH:mm");
        public string Weather => "Weather data unavailable";

        /// <summary>
        /// Built from OperatingAirline, so a gig or archive selection replaces the career airline's
        /// name. Gig selections get the "Contract gig" prefix.
        /// </summary>
        public string AirlineDisplay
        {
            get
            {
                if (OperatingAirline == null)
                    return "No Airline";

                if (IsContractGigActive)
                    return $"Contract gig: {OperatingAirline.Name} {OperatingAirline.CountryFlag}";

                return $"{OperatingAirline.Name} {OperatingAirline.CountryFlag}";
            }
        }

        /// <summary>
        /// StarRating is truncated, then clamped to 0–7: 8.6 gives seven stars, 3.9 gives three,
        /// and any negative value gives an empty string.
        /// </summary>
        public string AirlineStarsDisplay =>
            OperatingAirline == null
                ? ""
                : new string('⭐', Math.Min(7, Math.Max(0, (int)OperatingAirline.StarRating)));

        /// <summary>
        /// Follows OperatingAirline, so the logo changes with the switcher selection.
        /// </summary>
        public string? AirlineLogoUri => OperatingAirline == null
            ? null
            : _airlineLogoService.GetAirlineLogoUri(OperatingAirline.LogoCode);

        /// <summary>
        /// True only when the selected switcher entry is a Gig entry. Having a gig on the user
        /// without selecting it does not count.
        /// </summary>
        public bool IsContractGigActive =>
            _selectedFlyable?.Kind == FlyableKind.Gig;

        /// <summary>
        /// True when the operating airline shares the career employer's operator, judged by
        /// MatchesOperator on its stable key.
        /// </summary>
        private bool IsOperatingCareerEmployer =>
            CurrentAirline != null &&
            OperatingAirline != null &&
            CurrentAirline.MatchesOperator(OperatingAirline.StableKey);

        /// <summary>
        /// Matches two fixed ICAO codes case-insensitively. BuildFlyableAirlinesAsync looks up the
        /// same codes for the archive_concorde pack.
        /// </summary>
        private static bool IsConcordeCarrier(Airline? airline) =>
            string.Equals(airline?.IcaoCode, "BAW", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(airline?.IcaoCode, "AFR", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Employer entries, sibling operators included, always show the tag.
        /// </summary>
        public bool ShowPrimaryAirlineTag
        {
            get
            {
                if (_selectedFlyable == null) return false;
                if (_selectedFlyable.Kind == FlyableKind.Employer) return true;
                // A Concorde entry of the pilot's own employer still counts
                // as the primary airline.
                return _selectedFlyable.Kind == FlyableKind.Concorde &&
                       IsOperatingCareerEmployer;
            }
        }

        public bool ShowHistoricAirlineTag =>
            _selectedFlyable?.Kind == FlyableKind.OwnedAirline;

        /// <summary>
        /// Concorde entries always show it. An Employer entry shows it as well when it is the
        /// career carrier, one of the two codes, and the user owns archive_concorde. That is the
        /// carrier for which no separate Concorde entry is listed.
        /// </summary>
        public bool ShowHistoricRoutesTag
        {
            get
            {
                if (_selectedFlyable?.Kind == FlyableKind.Concorde) return true;
                return _selectedFlyable?.Kind == FlyableKind.Employer &&
                       IsOperatingCareerEmployer &&
                       IsConcordeCarrier(OperatingAirline) &&
                       CurrentUser?.OwnsArchiveRoutePack("archive_concorde") == true;
            }
        }

        public bool ShowContractorTag => IsContractGigActive;

        /// <summary>
        /// True whenever any one of the four tags applies. None applies when no entry is selected.
        /// </summary>
        public bool HasAirlineStatus =>
            ShowPrimaryAirlineTag ||
            ShowHistoricAirlineTag ||
            ShowHistoricRoutesTag ||
            ShowContractorTag;

        /// <summary>
        /// For a gig with 2 of 5 committed legs done, this reads "Contractor · 2/5 completed". Both
        /// counts default to 0 without a user.
        /// </summary>
        public string AirlineStatusLabel
        {
            get
            {
                return _selectedFlyable?.Kind switch
                {
                    FlyableKind.Employer => "Primary airline",
                    FlyableKind.OwnedAirline => "Historic airline",
                    FlyableKind.Concorde => "Historic routes",
                    FlyableKind.Gig =>
                        $"Contractor · {CurrentUser?.ActiveContractGigLegsCompleted ?? 0}/{CurrentUser?.ActiveContractGigLegsCommitted ?? 0} completed",
                    _ => "",
                };
            }
        }

        public string ContractGigStatusLabel => IsContractGigActive ? AirlineStatusLabel : "";

        public string EmploymentDuration
        {
            get
            {
                // default(DateTime) marks an unset start date. F0 rounds the day count, so 10.6
                // days shows as 11 days.
                if (CurrentUser != null && CurrentUser.EmploymentStartDate != default(DateTime))
                {
                    var duration = DateTime.UtcNow - CurrentUser.EmploymentStartDate;
                    return $"{duration.TotalDays:F0} days";
                }
                return "Not employed";
            }
        }

        /// <summary>
        /// HasRoster is true even when only a next flight exists. HasOnlyNextFlight picks out the
        /// case where nothing follows it.
        /// </summary>
        public bool HasRoster => NextFlight != null || UpcomingFlights.Any();
        public bool HasNextFlight => NextFlight != null;
        public bool HasOnlyNextFlight => HasNextFlight && !UpcomingFlights.Any();
        public bool HasAirportInfo => NextFlight != null;

        /// <summary>
        /// Runs synchronously up to its first await. Child view models receive the user before
        /// loading starts, and load errors are swallowed inside LoadDashboardDataAsync.
        /// </summary>
        public async void SetCurrentUser(User? user)
        {
            CurrentUser = user;
            BuildRosterViewModel.CurrentUser = user;
            CustomFlightViewModel.CurrentUser = user;
            CustomFlightViewModel.SynchronizeFavoriteAirports();
            await LoadDashboardDataAsync();
        }

        /// <summary>
        /// Re-reads the user so XP, earnings and gig counters reflect the finished flight. It then
        /// reloads the roster and statistics before a single refresh of the display text.
        /// </summary>
        public async Task RefreshAfterFlightCompletionAsync()
        {
            if (CurrentUser == null)
                return;

            CurrentUser = await _userService.GetUserAsync(CurrentUser.Id);
            await LoadScheduleDataAsync();
            _flightStatistics = await _flightService.GetFlightStatisticsAsync(CurrentUser.Id);
            RefreshDisplayProperties();
        }

        /// <summary>
        /// Airline info loads before the roster because BuildFlyableAirlinesAsync may rewrite the
        /// stored selection key, and the roster load captures the user's EffectiveFlyingKey. Any
        /// exception silently stops the remaining steps.
        /// </summary>
        private async Task LoadDashboardDataAsync()
        {
            if (CurrentUser == null)
                return;
            
            try
            {
                await LoadAirlineInfo();
                await LoadScheduleDataAsync();
                
                _flightStatistics = await _flightService.GetFlightStatisticsAsync(CurrentUser.Id);
                RefreshDisplayProperties();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resolves the career airline and any gig airline, rebuilds the switcher, then raises
        /// every airline-dependent property. If the career lookup throws, CurrentAirline keeps its
        /// previous value.
        /// </summary>
        private async Task LoadAirlineInfo()
        {
            if (CurrentUser?.CurrentAirlineId != null)
            {
                try
                {
                    CurrentAirline = await _airlineService.GetAirlineWithRoutesAsync(CurrentUser.CurrentAirlineId);
                    // Copies the loaded airline onto the user object, so code reading
                    // CurrentUser.CurrentAirline sees the same instance.
                    CurrentUser.CurrentAirline = CurrentAirline;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                CurrentAirline = null;
            }

            // Cleared before each lookup, so an ended gig or a failed lookup never leaves the
            // previous gig airline in place.
            _guestContractAirline = null;
            if (CurrentUser?.HasActiveContractGig == true &&
                !string.IsNullOrWhiteSpace(CurrentUser.ActiveContractGigAirlineId))
            {
                try
                {
                    _guestContractAirline = await _airlineService.GetAirlineWithRoutesAsync(
                        CurrentUser.ActiveContractGigAirlineId);
                }
                catch
                {
                    _guestContractAirline = null;
                }
            }

            await BuildFlyableAirlinesAsync();

            OnPropertyChanged(nameof(IsContractGigActive));
            OnPropertyChanged(nameof(ContractGigStatusLabel));
            OnPropertyChanged(nameof(HasAirlineStatus));
            OnPropertyChanged(nameof(AirlineStatusLabel));
            OnPropertyChanged(nameof(ShowPrimaryAirlineTag));
            OnPropertyChanged(nameof(ShowHistoricAirlineTag));
            OnPropertyChanged(nameof(ShowHistoricRoutesTag));
            OnPropertyChanged(nameof(ShowContractorTag));
            OnPropertyChanged(nameof(AirlineDisplay));
            OnPropertyChanged(nameof(AirlineStarsDisplay));
            OnPropertyChanged(nameof(AirlineLogoUri));
        }

        // The career airline, its sibling operators, airlines of owned
        // archive packs, Concorde carriers and an active contract gig.
        private async Task BuildFlyableAirlinesAsync()
        {
            // Builds options in a fixed order: employer, siblings, archive airlines, Concorde
            // entries, gig. It then resolves which option is selected and persists corrections to
            // the stored key. Finally it swaps the new list in on the UI thread.
            var user = CurrentUser;
            var options = new List<FlyableAirline>();

            if (user != null)
            {
                if (CurrentAirline != null)
                {
                    options.Add(new FlyableAirline
                    {
                        Key = CurrentAirline.StableKey,
                        DisplayName = CurrentAirline.Name,
                        LogoCode = CurrentAirline.LogoCode,
                        LogoUri = _airlineLogoService.GetAirlineLogoUri(CurrentAirline.LogoCode),
                        Airline = CurrentAirline,
                        Kind = FlyableKind.Employer
                    });
                }

                // Siblings share the career operator but have a different stable key and are not
                // historic archive airlines. They are listed as Employer entries.
                if (CurrentAirline != null)
                {
                    var all = await _airlineService.GetAllAirlinesAsync();
                    var siblingOperators = all.Where(a =>
                        !a.IsHistoricArchive &&
                        a.MatchesOperator(CurrentAirline.StableKey) &&
                        a.StableKey != CurrentAirline.StableKey);

                    foreach (var sibling in siblingOperators)
                    {
                        options.Add(new FlyableAirline
                        {
                            Key = sibling.StableKey,
                            DisplayName = sibling.Name,
                            LogoCode = sibling.LogoCode,
                            LogoUri = _airlineLogoService.GetAirlineLogoUri(sibling.LogoCode),
                            Airline = sibling,
                            Kind = FlyableKind.Employer
                        });
                    }
                }

                // Fixed mapping from archive pack id to the ICAO used for lookup. Each owned pack
                // adds at most one OwnedAirline entry.
                var packAirlines = new[]
                {
                    ("archive_pan_am_clipper", "PAA"),
                    ("archive_twa_jet_age", "TWA"),
                    ("archive_us_airways", "USA")
                };
                for (var i = 0; i < packAirlines.Length; i++)
                {
                    var (packId, icao) = packAirlines[i];
                    if (!user.OwnsArchiveRoutePack(packId)) continue;
                    // Skips a pack whose ICAO already appears as an option key, compared
                    // case-insensitively. It also skips any pack whose airline lookup fails.
                    if (options.Any(o => string.Equals(o.Key, icao,
                            StringComparison.OrdinalIgnoreCase)))
                        continue;

                    var archive = await SafeGetAirlineAsync(icao);
                    if (archive is null) continue;

                    options.Add(new FlyableAirline
                    {
                        Key = archive.StableKey,
                        DisplayName = archive.Name,
                        LogoCode = archive.LogoCode,
                        LogoUri = _airlineLogoService.GetAirlineLogoUri(archive.LogoCode),
                        Airline = archive,
                        Kind = FlyableKind.OwnedAirline
                    });
                }

                // One pack adds up to two entries. Each carries ArchivePackFilter, so selecting
                // one forwards the pack id to roster building.
                if (user.OwnsArchiveRoutePack("archive_concorde"))
                {
                    foreach (var icao in new[] { "BAW", "AFR" })
                    {
                        var concorde = await SafeGetAirlineAsync(icao);
                        if (concorde is null) continue;

                        // Don't double-list when the Concorde carrier is the pilot's career airline.
                        if (CurrentAirline?.MatchesId(concorde.StableKey) == true)
                            continue;

                        options.Add(new FlyableAirline
                        {
                            Key = concorde.StableKey,
                            DisplayName = $"{concorde.Name} · Concorde",
                            LogoCode = concorde.LogoCode,
                            LogoUri = _airlineLogoService.GetAirlineLogoUri(concorde.LogoCode),
                            Airline = concorde,
                            ArchivePackFilter = "archive_concorde",
                            Kind = FlyableKind.Concorde
                        });
                    }
                }

                // The gig key carries a suffix so it never collides with the
                // career airline entry.
                if (_guestContractAirline != null)
                {
                    // Remaining gig legs come from the user at build time, so the figure refreshes
                    // only on the next rebuild.
                    options.Add(new FlyableAirline
                    {
                        Key = _guestContractAirline.StableKey + "#gig",
                        DisplayName = $"{_guestContractAirline.Name} (contract)",
                        LogoCode = _guestContractAirline.LogoCode,
                        LogoUri = _airlineLogoService.GetAirlineLogoUri(_guestContractAirline.LogoCode),
                        Airline = _guestContractAirline,
                        Kind = FlyableKind.Gig,
                        GigLegsRemaining = user.ActiveContractGigLegsRemaining
                    });
                }
            }

            // A stored key for an airline this pilot no longer holds an active
            // pack for or employer access to (expired gig, lapsed pack) falls
            // back to the career airline instead of hanging off an absent entry.
            var storedKey = user?.SelectedFlyingAirlineKey;
            // Resolution order: an exact key match after canonicalization, then, for non-gig keys,
            // any non-gig entry whose airline matches the key as an id. Example: a stored ABC#gig
            // after the gig ended matches nothing and skips the id fallback. It is then cleared
            // from the user, and the selection falls back to the first Gig or Employer entry.
            string? selectedKey = User.CanonicalizeFlyingKey(storedKey);
            var selected = options.FirstOrDefault(o =>
                string.Equals(o.Key, selectedKey,
                    StringComparison.OrdinalIgnoreCase));

            if (selected == null && !string.IsNullOrWhiteSpace(selectedKey) &&
                !selectedKey.EndsWith("#gig", StringComparison.OrdinalIgnoreCase))
            {
                selected = options.FirstOrDefault(o =>
                    o.Kind != FlyableKind.Gig &&
                    o.Airline?.MatchesId(selectedKey) == true);
            }

            // A matched entry whose key differs from the stored text is written back. Save
            // failures are ignored, and the in-memory key stays updated.
            if (selected != null && user != null &&
                !string.Equals(storedKey, selected.Key,
                    StringComparison.OrdinalIgnoreCase))
            {
                user.SelectedFlyingAirlineKey = selected.Key;
                try { await _userService.UpdateUserAsync(user); } catch { }
            }
            else if (selected == null &&
                     !string.IsNullOrWhiteSpace(storedKey) &&
                     user != null)
            {
                // No entry matched a non-blank key, so the key is cleared and the next build
                // starts from the defaults.
                user.SelectedFlyingAirlineKey = null;
                try { await _userService.UpdateUserAsync(user); } catch { }
            }

            if (selected == null)
            {
                // This fallback is not persisted. The first Gig entry wins over the first Employer
                // entry. With neither present, selected stays null and OperatingAirline falls back
                // to the gig or career airline fields.
                selected = options.FirstOrDefault(o => o.Kind == FlyableKind.Gig)
                        ?? options.FirstOrDefault(o => o.Kind == FlyableKind.Employer);
            }

            // Writes backing fields rather than SelectedFlyable, so rebuilding the list never
            // triggers ExecuteSwitchAirlineAsync. The airline, pack filter, flags and list all
            // change in one dispatcher call.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                _selectedFlyingAirline = selected?.Airline;
                _selectedArchivePackFilter = selected?.ArchivePackFilter;
                foreach (var entry in options)
                    entry.IsSelected = ReferenceEquals(entry, selected);
                FlyableAirlines.Clear();
                foreach (var entry in options)
                    FlyableAirlines.Add(entry);
                _selectedFlyable = selected;
                OnPropertyChanged(nameof(SelectedFlyable));
                OnPropertyChanged(nameof(HasMultipleFlyableAirlines));
            });
        }

        /// <summary>
        /// Turns any exception from the lookup into null, so one carrier that cannot be loaded does
        /// not stop the list build.
        /// </summary>
        private async Task<Airline?> SafeGetAirlineAsync(string idOrIcao)
        {
            try
            {
                return await _airlineService.GetAirlineWithRoutesAsync(idOrIcao);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Refuses while any flight is active, then persists the new key and reloads airline info
        /// and roster, which rebuilds the switcher around the stored key. On any failure it
        /// restores and saves the previous key best-effort, then resets the switcher selection and
        /// message on the UI thread.
        /// </summary>
        private async Task ExecuteSwitchAirlineAsync(FlyableAirline option)
        {
            if (option == null || CurrentUser == null) return;
            var previousKey = CurrentUser.SelectedFlyingAirlineKey;
            // Captured before any reload, so the rollback can reselect the entry that was showing
            // before the switch.
            var previousOption = FlyableAirlines.FirstOrDefault(o => o.IsSelected);

            try
            {
                AirlineSwitchMessage = string.Empty;

                var active = await _flightService.GetActiveFlightAsync(CurrentUser.Id);
                if (active != null)
                {
                    throw new InvalidOperationException(
                        $"Finish or abort {active.FlightNumber} before switching airlines.");
                }

                // The switcher closes only after the active-flight check passes, so a rejection
                // leaves it open with the message visible.
                IsSwitcherOpen = false;
                CurrentUser.SelectedFlyingAirlineKey = option.Key;
                await _userService.UpdateUserAsync(CurrentUser);
                await LoadAirlineInfo();
                await LoadScheduleDataAsync();
                OnPropertyChanged(nameof(AirlineDisplay));
                OnPropertyChanged(nameof(AirlineStarsDisplay));
                OnPropertyChanged(nameof(AirlineLogoUri));
            }
            catch (Exception ex)
            {
                CurrentUser.SelectedFlyingAirlineKey = previousKey;
                try { await _userService.UpdateUserAsync(CurrentUser); } catch { }
                // Restore the previous selection in the switcher.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Written to the backing field, so restoring the old entry does not start
                    // another switch.
                    _selectedFlyable = previousOption;
                    OnPropertyChanged(nameof(SelectedFlyable));
                    OnPropertyChanged(nameof(IsContractGigActive));
                    OnPropertyChanged(nameof(ContractGigStatusLabel));
                    OnPropertyChanged(nameof(HasAirlineStatus));
                    OnPropertyChanged(nameof(AirlineStatusLabel));
                    OnPropertyChanged(nameof(ShowPrimaryAirlineTag));
                    OnPropertyChanged(nameof(ShowHistoricAirlineTag));
                    OnPropertyChanged(nameof(ShowHistoricRoutesTag));
                    OnPropertyChanged(nameof(ShowContractorTag));
                    OnPropertyChanged(nameof(AirlineDisplay));
                    AirlineSwitchMessage = ex.Message;
                });
                Console.Error.WriteLine($"[Melsavio] airline switch rejected: {ex.Message}");
            }
        }

        public Bitmap? CurrentAirportImage
        {
            get => _currentAirportImage;
            private set => SetProperty(ref _currentAirportImage, value);
        }

        public bool HasCurrentAirportImage
        {
            get => _hasCurrentAirportImage;
            private set => SetProperty(ref _hasCurrentAirportImage, value);
        }

        public string? CurrentAirportAttribution
        {
            get => _currentAirportAttribution;
            private set
            {
                // HasCurrentAirportAttribution has no backing field, so it is raised only when the
                // attribution text actually changes.
                if (SetProperty(ref _currentAirportAttribution, value))
                    OnPropertyChanged(nameof(HasCurrentAirportAttribution));
            }
        }

        public bool HasCurrentAirportAttribution =>
            !string.IsNullOrWhiteSpace(_currentAirportAttribution);

        /// <summary>
        /// Records the normalized code before any await, so when calls overlap only the last
        /// requested airport's image is applied. For example, " abcd " becomes ABCD. A blank code,
        /// or one not found in the bundled airport data, clears the image immediately.
        /// </summary>
        private async Task LoadCurrentAirportImageAsync(string? icao)
        {
            var target = string.IsNullOrWhiteSpace(icao) ? null : icao.Trim().ToUpperInvariant();
            _loadedAirportIcao = target;

            if (target == null)
            {
                ApplyAirportImage(target, null, null);
                return;
            }

            var airport = Airport.GetByIcao(target);
            if (airport == null)
            {
                ApplyAirportImage(target, null, null);
                return;
            }

            // Image lookup and decoding run off the UI thread.
            AirportImageResult? result;
            try
            {
                // TryGetBackgroundAsync runs on the thread pool. ConfigureAwait(false) keeps the
                // continuations off the UI thread until the dispatcher call below.
                result = await Task.Run(() => _airportImageService.TryGetBackgroundAsync(airport))
                    .ConfigureAwait(false);

                Bitmap? bmp = null;
                if (result is not null)
                {
                    var path = result.LocalFilePath;
                    try
                    {
                        // Decode at reduced width to keep bitmap memory small.
                        bmp = await Task.Run(() =>
                        {
                            // The stream closes when decoding finishes. A file that is missing or
                            // cannot be decoded yields a null bitmap instead of failing the whole
                            // load.
                            using var stream = File.OpenRead(path);
                            return Bitmap.DecodeToWidth(stream, 1280, BitmapInterpolationMode.HighQuality);
                        }).ConfigureAwait(false);
                    }
                    catch
                    {
                        bmp = null;
                    }
                }

                // A null bitmap, from no result or a failed decode, still goes through
                // ApplyAirportImage, which then clears the previous scene.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                    () => ApplyAirportImage(target, bmp, result?.AttributionText));
            }
            catch
            {
                // Best-effort background art; never interrupt dashboard flow.
            }
        }

        /// <summary>
        /// Runs on the UI thread and takes ownership of bmp: it either becomes CurrentAirportImage
        /// or is disposed here.
        /// </summary>
        private void ApplyAirportImage(string? target, Bitmap? bmp, string? attribution)
        {
            if (_disposed)
            {
                // After Dispose nothing should stay bound, so a late-arriving image is released
                // immediately.
                bmp?.Dispose();
                return;
            }

            // A newer airport request superseded this load; drop its image.
            if (!string.Equals(target, _loadedAirportIcao, StringComparison.Ordinal))
            {
                bmp?.Dispose();
                return;
            }

            var previous = _currentAirportImage;
            CurrentAirportImage = bmp;
            HasCurrentAirportImage = bmp != null;
            // Attribution is shown only alongside an image. A cleared image also clears its
            // credit.
            CurrentAirportAttribution = bmp != null ? attribution : null;

            // Any non-null predecessor is a superseded scene (whatever it
            // depicts): release its decoded pixels rather than waiting on GC.
            if (!ReferenceEquals(previous, bmp))
                previous?.Dispose();
        }

        /// <summary>
        /// Called from the timer's UI-thread post. Calls within 30 seconds of the last check, and
        /// calls during a reload, return at once.
        /// </summary>
        private async Task RefreshExpiredEventsAsync()
        {
            var now = DateTimeOffset.UtcNow;
            if (_disposed || _isRefreshingExpiredEvents || now < _nextEventExpiryCheck) return;

            _nextEventExpiryCheck = now.AddSeconds(30);

            // Reload only when a scheduled world-event flight in the roster
            // has expired.
            var schedule = CurrentSchedule;
            // Reloads only when a Scheduled flight's world event, measured by VenueDate at the
            // current time, has passed its FlightEnd.
            if (schedule is null || !schedule.Flights.Any(f =>
                    f.Status == FlightStatus.Scheduled &&
                    f.WorldEvent != null &&
                    f.WorldEvent.VenueDate(now) > f.WorldEvent.FlightEnd)) return;

            // The flag stops overlapping ticks from starting a second reload while this one
            // awaits. The finally block clears it even when the load fails.
            _isRefreshingExpiredEvents = true;

            try { await LoadScheduleDataAsync(); }
            finally { _isRefreshingExpiredEvents = false; }
        }

        /// <summary>
        /// Fetches the roster and aligns contract-gig counters if needed. On the UI thread it then
        /// replaces CurrentSchedule, NextFlight and UpcomingFlights and refreshes the display text,
        /// after which the departure airport image loads. All exceptions are swallowed, including a
        /// rethrown alignment failure, leaving the previous roster shown.
        /// </summary>
        private async Task LoadScheduleDataAsync()
        {
            var user = CurrentUser;
            if (user == null || _disposed) return;

            // Apply the fetched roster on the UI thread only, and only if the
            // pilot and flying airline are still the same.
            var flyingKey = user.EffectiveFlyingKey;
            try
            {
                var schedule = await _flightService.GetCurrentScheduleAsync(user.Id);

                // Checked twice, here and inside the dispatcher call, because the user or flying
                // airline can change while either await is pending.
                if (_disposed || CurrentUser?.Id != user.Id ||
                    CurrentUser.EffectiveFlyingKey != flyingKey) return;

                await RepairLegacyContractRosterMismatchAsync(schedule);

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_disposed || CurrentUser?.Id != user.Id ||
                        CurrentUser.EffectiveFlyingKey != flyingKey) return;

                    CurrentSchedule = schedule;

                    UpcomingFlights.Clear();
                    if (schedule != null)
                    {
                        var pending = schedule.Flights.Where(f =>
                            f.Status == FlightStatus.Scheduled ||
                            f.Status == FlightStatus.InProgress ||
                            f.Status == FlightStatus.Active).ToList();

                        // Next-flight priority is InProgress, then Active, then the first
                        // Scheduled flight in roster order. Example: [Scheduled A, Active B,
                        // Scheduled C] gives NextFlight B and UpcomingFlights A, C.
                        var next = pending.FirstOrDefault(f => f.Status == FlightStatus.InProgress)
                                ?? pending.FirstOrDefault(f => f.Status == FlightStatus.Active)
                                ?? pending.FirstOrDefault(f => f.Status == FlightStatus.Scheduled);
                        
                        NextFlight = next;

                        foreach (var flight in pending)
                        {
                            // Every pending flight except the chosen next one goes to
                            // UpcomingFlights, keeping roster order.
                            if (flight != NextFlight)
                                UpcomingFlights.Add(flight);
                        }
                    }
                    else
                    {
                        NextFlight = null;
                    }

                    RefreshDisplayProperties();
                });
                // Reads NextFlight after the dispatcher call completes. If the inner check
                // returned early, the previous NextFlight's airport is requested again.
                _ = LoadCurrentAirportImageAsync(NextFlight?.DepartureAirport);
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Aligns the user's active gig counters with a guest-contract roster that holds fewer live
        /// legs than the gig still has remaining. Example: 3 unconsumed, non-cancelled guest legs
        /// against 5 remaining calls TryAlignActiveContractGigToRoster with 3. Zero legs, or 5 or
        /// more, leaves everything unchanged.
        /// </summary>
        private async Task RepairLegacyContractRosterMismatchAsync(Schedule? schedule)
        {
            var user = CurrentUser;
            if (user == null ||
                schedule == null ||
                !schedule.IsGuestContractSchedule ||
                !user.IsActiveContractGigFor(schedule.GuestContractAirlineId ?? schedule.AirlineId))
            {
                return;
            }

            var totalLegs = schedule.Flights.Count(f =>
                f.IsGuestContractFlight &&
                !f.IsGuestLegConsumed &&
                f.Status != FlightStatus.Cancelled);
            if (totalLegs < 1 || totalLegs >= user.ActiveContractGigLegsRemaining)
                return;

            // Snapshot of the eight counters the alignment may change, used to roll them back if
            // saving fails.
            var state = (
                user.ContractGigLegBalance,
                user.FiveStarGuestOneFlightCount,
                user.FiveStarGuestThreeFlightCount,
                user.ContractGigFiveLegCount,
                user.FiveStarGuestSevenFlightCount,
                user.ContractGigTenLegCount,
                user.ActiveFiveStarGuestFlightsRemaining,
                user.ActiveContractGigLegsCommitted);
            // A false return means no alignment was made, so nothing is saved. The out value is
            // discarded.
            if (!user.TryAlignActiveContractGigToRoster(
                    schedule.GuestContractAirlineId ?? schedule.AirlineId,
                    totalLegs,
                    out _))
                return;

            try
            {
                await _userService.UpdateUserAsync(user);
            }
            catch
            {
                // Roll the gig counters back to their previous values.
                (user.ContractGigLegBalance,
                 user.FiveStarGuestOneFlightCount,
                 user.FiveStarGuestThreeFlightCount,
                 user.ContractGigFiveLegCount,
                 user.FiveStarGuestSevenFlightCount,
                 user.ContractGigTenLegCount,
                 user.ActiveFiveStarGuestFlightsRemaining,
                 user.ActiveContractGigLegsCommitted) = state;
                try { await _userService.UpdateUserAsync(user); } catch { }
                // Rethrows after the rollback, so LoadScheduleDataAsync abandons this load without
                // applying the roster.
                throw;
            }

            // Only gig-related properties are raised here. The child roster builder and
            // UserUpdated subscribers receive the updated user instance.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                OnPropertyChanged(nameof(ContractGigStatusLabel));
                OnPropertyChanged(nameof(HasAirlineStatus));
                OnPropertyChanged(nameof(AirlineStatusLabel));
                OnPropertyChanged(nameof(ShowPrimaryAirlineTag));
                OnPropertyChanged(nameof(ShowHistoricAirlineTag));
                OnPropertyChanged(nameof(ShowHistoricRoutesTag));
                OnPropertyChanged(nameof(ShowContractorTag));
                BuildRosterViewModel.CurrentUser = user;
                UserUpdated?.Invoke(user);
            });
        }

        /// <summary>
        /// Raises every derived text and flag and rebuilds LevelLadder. The CurrentUser and
        /// NextFlight setters and the statistics field do not raise these themselves, so callers
        /// invoke this after changing them.
        /// </summary>
        private void RefreshDisplayProperties()
        {
            OnPropertyChanged(nameof(WelcomeMessage));
            OnPropertyChanged(nameof(PilotRankDisplay));
            OnPropertyChanged(nameof(XPDisplay));
            OnPropertyChanged(nameof(NextLevelXP));
            OnPropertyChanged(nameof(XPProgress));
            OnPropertyChanged(nameof(EarningsDisplay));
            OnPropertyChanged(nameof(HourlyRateDisplay));
            OnPropertyChanged(nameof(CurrentRank));
            OnPropertyChanged(nameof(NextRankDisplay));
            OnPropertyChanged(nameof(RankXpProgressDisplay));
            BuildLevelLadder();
            OnPropertyChanged(nameof(SalaryDisplay));
            OnPropertyChanged(nameof(FlightHoursDisplay));
            OnPropertyChanged(nameof(AirlineDisplay));
            OnPropertyChanged(nameof(AirlineStarsDisplay));
            OnPropertyChanged(nameof(HasAirlineStatus));
            OnPropertyChanged(nameof(AirlineStatusLabel));
            OnPropertyChanged(nameof(ShowPrimaryAirlineTag));
            OnPropertyChanged(nameof(ShowHistoricAirlineTag));
            OnPropertyChanged(nameof(ShowHistoricRoutesTag));
            OnPropertyChanged(nameof(ShowContractorTag));
            OnPropertyChanged(nameof(EmploymentDuration));
            OnPropertyChanged(nameof(CurrentAirportName));
            OnPropertyChanged(nameof(LocalTime));
            OnPropertyChanged(nameof(UtcTime));
            OnPropertyChanged(nameof(Weather));
            OnPropertyChanged(nameof(CurrentAirportCode));
            OnPropertyChanged(nameof(DestinationAirportName));
            OnPropertyChanged(nameof(DestinationAirportCode));
            OnPropertyChanged(nameof(DestinationTime));
            OnPropertyChanged(nameof(HasRoster));
            OnPropertyChanged(nameof(HasNextFlight));
            OnPropertyChanged(nameof(HasOnlyNextFlight));
            OnPropertyChanged(nameof(HasAirportInfo));
        }

        /// <summary>
        /// Falls back from the bundled airport name to the flight's departure city, and then to
        /// "Unknown Airport". The final text applies only when there is no next flight.
        /// </summary>
        private string GetCurrentAirportName()
        {
            if (NextFlight?.DepartureAirport != null)
            {
                var name = Airport.GetByIcao(NextFlight.DepartureAirport)?.Name;
                if (!string.IsNullOrWhiteSpace(name)) return name;
                // Fall back to the city the flight was built with when the
                // airport is not in the bundled database.
                return string.IsNullOrWhiteSpace(NextFlight.DepartureCity)
                    ? "Unknown Airport"
                    : NextFlight.DepartureCity;
            }
            return "No current location";
        }

        /// <summary>
        /// Shows ICAO/IATA only when the bundled data has both codes, otherwise the flight's raw
        /// departure code. The fixed pair is returned when there is no next flight.
        /// </summary>
        private string GetCurrentAirportCode()
        {
            if (NextFlight?.DepartureAirport != null)
            {
                var airport = Airport.GetByIcao(NextFlight.DepartureAirport);
                if (airport != null && !string.IsNullOrWhiteSpace(airport.IcaoCode) && !string.IsNullOrWhiteSpace(airport.IataCode))
                {
                    return $"{airport.IcaoCode}/{airport.IataCode}";
                }
                return NextFlight.DepartureAirport;
            }
            return "RKSI/ICN";
        }

        public string DestinationAirportName
        {
            get
            {
                // Same fallback chain as GetCurrentAirportName, applied to the arrival side.
                if (NextFlight?.ArrivalAirport != null)
                {
                    var name = Airport.GetByIcao(NextFlight.ArrivalAirport)?.Name;
                    if (!string.IsNullOrWhiteSpace(name)) return name;
                    return string.IsNullOrWhiteSpace(NextFlight.ArrivalCity)
                        ? "Unknown Airport"
                        : NextFlight.ArrivalCity;
                }
                return "No destination";
            }
        }

        public string DestinationAirportCode
        {
            get
            {
                // Same rules as GetCurrentAirportCode, applied to the arrival airport. It has its
                // own fixed pair for the no-flight case.
                if (NextFlight?.ArrivalAirport != null)
                {
                    var airport = Airport.GetByIcao(NextFlight.ArrivalAirport);
                    if (airport != null && !string.IsNullOrWhiteSpace(airport.IcaoCode) && !string.IsNullOrWhiteSpace(airport.IataCode))
                    {
                        return $"{airport.IcaoCode}/{airport.IataCode}";
                    }
                    return NextFlight.ArrivalAirport;
                }
                return "KEWR/EWR";
            }
        }

        /// <summary>
        /// Adds the offset to UTC, and fractional offsets work: +5.5 at 10:00 UTC gives 15:30.
        /// </summary>
        public string DestinationTime
        {
            get
            {
                var utcTime = DateTime.UtcNow;
                var destinationTimeZoneOffset = GetDestinationTimezoneOffset();
                var destinationTime = utcTime.AddHours(destinationTimeZoneOffset);
                return destinationTime.ToString("HH:mm");
            }
        }

        /// <summary>
        /// Prefers the route database's time zone, evaluated at the current instant so daylight
        /// saving applies. Only when that is absent does the fixed switch apply. Any other code, or
        /// no flight at all, gives -5.
        /// </summary>
        private double GetDestinationTimezoneOffset()
        {
            if (NextFlight?.ArrivalAirport != null)
            {
                if (DbRouteSource.Instance.GetAirportTimeZone(NextFlight.ArrivalAirport) is { } zone)
                    return zone.GetUtcOffset(DateTime.UtcNow).TotalHours;
                switch (NextFlight.ArrivalAirport)
                {
                    case "KEWR": return -5;
                    case "KJFK": return -5;
                    case "KLAX": return -8;
                    case "EGLL": return 0;
                    case "NZAA": return 12;
                    case "RKSI": return 9;
                    default: return -5;
                }
            }
            return -5;
        }

        /// <summary>
        /// Same fallback chain as DestinationAirportName.
        /// </summary>
        private string GetDestinationAirportName()
        {
            if (NextFlight?.ArrivalAirport != null)
            {
                var name = Airport.GetByIcao(NextFlight.ArrivalAirport)?.Name;
                if (!string.IsNullOrWhiteSpace(name)) return name;
                return string.IsNullOrWhiteSpace(NextFlight.ArrivalCity)
                    ? "Unknown Airport"
                    : NextFlight.ArrivalCity;
            }
            return "No destination";
        }

        /// <summary>
        /// Repeats the active-flight guard because ICommand.Execute can be called without
        /// CanExecute. The builder receives the user, pack filter and operating airline before the
        /// flow starts on the cached schedule.
        /// </summary>
        private void ExecuteRequestRoster()
        {
            if (_currentSchedule?.ActiveFlight != null)
                return;

            BuildRosterViewModel.CurrentUser = CurrentUser;
            BuildRosterViewModel.ArchivePackFilter = SelectedArchivePackFilter;
            BuildRosterViewModel.CurrentAirline = OperatingAirline;
            BuildRosterViewModel.BeginRegenerationFlow(CurrentSchedule);
            BuildRosterViewModel.ShowModal();
        }

        /// <summary>
        /// Hands over the operating airline rather than the career one, so a gig or archive
        /// selection carries into the free-flight dialog.
        /// </summary>
        private void ExecuteStartFreeFlight()
        {
            CustomFlightViewModel.CurrentUser = CurrentUser;
            CustomFlightViewModel.CurrentAirline = OperatingAirline;
            CustomFlightViewModel.ShowModal();
        }

        /// <summary>
        /// Example: "ZBAA/PEK" becomes "zbaa", which is escaped into the airport search query.
        /// Null, empty or "/PEK" gives an empty primary, which opens the scenery category page.
        /// </summary>
        private void ExecuteDownloadSceneries(string? icao)
        {
            // Accept composite ids like "ZBAA/PEK" from the roster
            // binding by taking the primary ICAO portion only.
            var primary = (icao ?? string.Empty).Split('/').FirstOrDefault()?.Trim().ToLowerInvariant();
            var url = string.IsNullOrEmpty(primary)
                // No airport: open the scenery category instead.
                ? "https://flightsim.to/c/scenery/"
                : $"https://flightsim.to/airports?q={Uri.EscapeDataString(primary)}";
            try
            {
                // UseShellExecute hands the address to the operating system's default handler
                // instead of starting it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { /* best-effort: no default browser configured, etc. */ }
        }

        /// <summary>
        /// Fetches the schedule fresh from the service rather than using the cached
        /// CurrentSchedule, then configures the builder the same way as ExecuteRequestRoster. Any
        /// error, including from the fetch, is swallowed.
        /// </summary>
        private async Task ExecuteRegenerateRosterFromDashboardAsync()
        {
            if (CurrentUser == null)
                return;

            try
            {
                var currentSchedule = await _flightService.GetCurrentScheduleAsync(CurrentUser.Id);
                BuildRosterViewModel.CurrentUser = CurrentUser;
                BuildRosterViewModel.ArchivePackFilter = SelectedArchivePackFilter;
                BuildRosterViewModel.CurrentAirline = OperatingAirline;
                BuildRosterViewModel.BeginRegenerationFlow(currentSchedule);
                BuildRosterViewModel.ShowModal();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies the accepted schedule directly, using the same partition as
        /// LoadScheduleDataAsync. The last fallback takes the first pending flight, which at that
        /// point can only be Scheduled. The user is then re-read before the display properties
        /// refresh.
        /// </summary>
        private async void OnRosterAccepted(Schedule acceptedSchedule)
        {
            // Use the accepted schedule directly instead of reloading it.
            CurrentSchedule = acceptedSchedule;

            UpcomingFlights.Clear();
            if (CurrentSchedule != null)
            {
                var pending = CurrentSchedule.Flights.Where(f =>
                    f.Status == FlightStatus.Scheduled ||
                    f.Status == FlightStatus.InProgress ||
                    f.Status == FlightStatus.Active).ToList();

                var next = pending.FirstOrDefault(f => f.Status == FlightStatus.InProgress)
                        ?? pending.FirstOrDefault(f => f.Status == FlightStatus.Active)
                        ?? pending.FirstOrDefault();

                NextFlight = next;

                foreach (var flight in pending)
                {
                    if (flight != NextFlight)
                        UpcomingFlights.Add(flight);
                }
            }
            else
            {
                NextFlight = null;
            }

            _ = LoadCurrentAirportImageAsync(NextFlight?.DepartureAirport);

            // Re-read after the roster is applied, so counters changed by accepting the roster
            // appear in the refreshed text.
            if (CurrentUser != null)
                CurrentUser = await _userService.GetUserAsync(CurrentUser.Id);

            RefreshDisplayProperties();
        }
    }
}
