using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Melsavio;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

// The "Build a roster" modal: pick duration, flavour and how many legs to
// generate, review the result, then accept it (which saves the schedule and
// hands it to the dashboard) or regenerate.
public class BuildRosterViewModel : ViewModelBase
{
    private readonly IFlightService _flightService;

    private User? _currentUser;
    private bool _isVisible;
    private string _selectedDuration = "Random";
    private string _selectedType = "Connected";
    /// <summary>
    /// These defaults bypass the NumberOfLegs setter. Contract limits apply only once CurrentUser
    /// or CurrentAirline is set.
    /// </summary>
    private int _numberOfLegs = 5;
    private bool _isGenerating;
    private double _rosterOperationProgress;
    private string _statusMessage = string.Empty;
    private string _rosterOperationTitle = "Preparing your roster";
    private string _rosterOperationDetail = "Getting your schedule ready.";
    private string _rosterOperationStep = "Starting";

    /// <summary>Title of the roster operation currently being shown.</summary>
    public string RosterOperationTitle
    {
        get => _rosterOperationTitle;
        private set => SetProperty(ref _rosterOperationTitle, value);
    }
    /// <summary>Plain-language companion text for the current roster operation.</summary>
    public string RosterOperationDetail
    {
        get => _rosterOperationDetail;
        private set => SetProperty(ref _rosterOperationDetail, value);
    }
    /// <summary>Current step shown while this background operation is visible.</summary>
    public string RosterOperationStep
    {
        get => _rosterOperationStep;
        private set => SetProperty(ref _rosterOperationStep, value);
    }
    /// <summary>Roster operation progress, from 0 to 100.</summary>
    public double RosterOperationProgress
    {
        get => _rosterOperationProgress;
        private set => SetProperty(ref _rosterOperationProgress, value);
    }
    private bool _isRosterGenerated;
    private bool _isCheckboxChecked;
    private ObservableCollection<Flight> _generatedFlights = new();
    private Airline? _currentAirline;
    // Built once per loaded coverage graph, then reused while switching
    // duration / roster type. Coverage is intentionally strict (see
    // RosterRouteNetwork) and must not be recreated or probed on every paint.
    private RosterRouteNetwork? _routeNetwork;
    private List<Route>? _coverageSource;
    private int _coverageSourceCount;

    // Alert modal state (for errors and warnings)
    private bool _isAlertModalVisible;
    private string _alertTitle = string.Empty;
    private string _alertMessage = string.Empty;

    public BuildRosterViewModel(IFlightService flightService)
    {
        _flightService = flightService;

        // Initialize commands
        CloseModalCommand = new RelayCommand(ExecuteCloseModal);
        SelectDurationCommand = new RelayCommand<string>(ExecuteSelectDuration);
        SelectTypeCommand = new RelayCommand<string>(ExecuteSelectType);
        IncrementLegsCommand = new RelayCommand(ExecuteIncrementLegs);
        DecrementLegsCommand = new RelayCommand(ExecuteDecrementLegs);
        GenerateRosterCommand = new AsyncRelayCommand(ExecuteGenerateRosterAsync);
        AcceptRosterCommand = new AsyncRelayCommand(ExecuteAcceptRosterAsync);
        RegenerateRosterCommand = new AsyncRelayCommand(ExecuteRegenerateRosterAsync);
        ShowListTabCommand = new RelayCommand(() => ShowMapTab = false);
        ShowMapTabCommand = new RelayCommand(() => ShowMapTab = true);
        DismissAlertCommand = new RelayCommand(HideAlert);
        GoToStoreCommand = new RelayCommand(ExecuteGoToStore);

        // Initialize options lists for ItemsControls bindings
        DurationOptions = new ObservableCollection<string>
        {
            "Short",
            "Medium",
            "Long",
            "Random"
        };

        TypeOptions = new ObservableCollection<string>
        {
            "Connected",
            "Hub return",
            "Random"
        };
    }

    // Properties
    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public string SelectedDuration
    {
        get => _selectedDuration;
        set
        {
            if (SetProperty(ref _selectedDuration, value))
                OnPropertyChanged(nameof(DurationDescription));
        }
    }

    public string SelectedType
    {
        get => _selectedType;
        set => SetProperty(ref _selectedType, value);
    }

    public int NumberOfLegs
    {
        get => _numberOfLegs;
        set
        {
            // Under an active contract gig any requested value is replaced by MaxLegsAllowed, so
            // the count cannot be changed. Otherwise the value is clamped to 1..MaxLegsAllowed:
            // with the usual cap of 20, a request of 25 becomes 20 and 0 becomes 1. Increment and
            // decrement pass through here and stop at those bounds.
            var normalized = IsContractGigRoster
                ? MaxLegsAllowed
                : Math.Max(1, Math.Min(MaxLegsAllowed, value));
            if (SetProperty(ref _numberOfLegs, normalized))
                OnPropertyChanged(nameof(DurationDescription));
        }
    }

    public bool IsGenerating
    {
        get => _isGenerating;
        set => SetProperty(ref _isGenerating, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// This is computed and not notified automatically. Every StatusMessage change is followed by
    /// an explicit OnPropertyChanged for it.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    // Alert modal properties
    public bool IsAlertModalVisible
    {
        get => _isAlertModalVisible;
        set => SetProperty(ref _isAlertModalVisible, value);
    }

    public string AlertTitle
    {
        get => _alertTitle;
        set => SetProperty(ref _alertTitle, value);
    }

    public string AlertMessage
    {
        get => _alertMessage;
        set => SetProperty(ref _alertMessage, value);
    }

    // Collections for radio button lists
    public ObservableCollection<string> DurationOptions { get; }
    public ObservableCollection<string> TypeOptions { get; }

    // Computed properties for description text
    public string DurationDescription => RouteNetwork.Describe(SelectedDuration, NumberOfLegs);

    public string TypeDescription => SelectedType switch
    {
        "Connected" => "All flights will be connected",
        "Hub return" => "Return to hub after each flight",
        "Random" => "Mix of connected and independent flights",
        _ => "Select flight type preference"
    };

    /// <summary>
    /// "== true" treats a null user, or a null result, as not on a contract gig.
    /// </summary>
    private bool IsContractGigRoster => CurrentUser?.IsActiveContractGigFor(CurrentAirline?.StableKey) == true;
    public bool CanAdjustLegCount => !IsContractGigRoster;
    public string LegsDescription => IsContractGigRoster
        ? $"This roster matches all {MaxLegsAllowed:N0} remaining contract legs"
        : "Number of legs per roster";

    /// <summary>
    /// Under a contract gig the cap is the gig's remaining legs, but never less than 1, so a gig
    /// with 0 legs left still reports 1. Generation checks for 0 remaining legs on its own.
    /// </summary>
    private int MaxLegsAllowed => CurrentUser?.IsActiveContractGigFor(CurrentAirline?.StableKey) == true
        ? Math.Max(1, CurrentUser.ActiveContractGigLegsRemaining)
        : 20;

    private void RefreshLegConstraint()
    {
        // IsContractGigRoster and MaxLegsAllowed depend on both CurrentUser and CurrentAirline, so
        // both setters call this. Assigning NumberOfLegs runs its setter, which forces or clamps
        // the value again.
        NumberOfLegs = IsContractGigRoster ? MaxLegsAllowed : Math.Min(NumberOfLegs, MaxLegsAllowed);
        OnPropertyChanged(nameof(CanAdjustLegCount));
        OnPropertyChanged(nameof(LegsDescription));
    }

    public bool IsRosterGenerated
    {
        get => _isRosterGenerated;
        set => SetProperty(ref _isRosterGenerated, value);
    }

    public bool IsCheckboxChecked
    {
        get => _isCheckboxChecked;
        set => SetProperty(ref _isCheckboxChecked, value);
    }

    public ObservableCollection<Flight> GeneratedFlights
    {
        get => _generatedFlights;
        set => SetProperty(ref _generatedFlights, value);
    }

    /// <summary>
    /// HasGeneratedFlights is likewise raised by hand after the collection is cleared or filled.
    /// </summary>
    public bool HasGeneratedFlights => GeneratedFlights.Count > 0;

    public User? CurrentUser
    {
        get => _currentUser;
        set
        {
            if (SetProperty(ref _currentUser, value))
            {
                RefreshLegConstraint();
                RefreshRouteCoverage();
            }
        }
    }

    public Airline? CurrentAirline
    {
        get => _currentAirline;
        set
        {
            if (SetProperty(ref _currentAirline, value))
            {
                RefreshRouteCoverage();
                RefreshLegConstraint();
            }
        }
    }

    /// <summary>Routes the current airline can actually fly now: not a premium
    /// pack the player hasn't unlocked yet, AND its aircraft fit the airline's
    /// registry (e.g. A220 mainline can't run Heathrow–Edinburgh). Shared by
    /// the build-roster durations and the Library's Flyable routes, so the two
    /// can never disagree about what's operable.</summary>
    public List<Route> AvailableAirlineRoutes =>
        (CurrentAirline?.Routes ?? new List<Route>())
            .Where(IsRouteUnlocked)
            .Where(IsRouteOperableByCurrentAirline)
            .ToList();

    private bool IsRouteOperableByCurrentAirline(Route route)
    {
        // Past-livery archive trips run on the historic carrier's aircraft,
        // which the live registry no longer lists (e.g. Pan Am 747s).
        if (route.IsArchiveRoute)
            return true;

        if (!AirlineFleets.HasFleet(CurrentAirline?.StableKey, CurrentAirline?.Id))
            return false;  // charters/freighters have no fleet: no roster routes

        // A route that declares an aircraft must pass two checks: that specific type, and then the
        // general check with no type. A route with no declared type needs only the second.
        if (!string.IsNullOrWhiteSpace(route.AircraftType) &&
            !AirlineFleets.CanOperateRoute(CurrentAirline?.StableKey,
                                           CurrentAirline?.Id,
                                           route.Distance,
                                           route.DepartureAirport,
                                           route.ArrivalAirport,
                                           route.AircraftType))
            return false;  // the route's own declared aircraft isn't in our fleet

        return AirlineFleets.CanOperateRoute(CurrentAirline?.StableKey,
                                             CurrentAirline?.Id,
                                             route.Distance,
                                             route.DepartureAirport,
                                             route.ArrivalAirport,
                                             null);
    }

    private RosterRouteNetwork RouteNetwork
    {
        get
        {
            var source = CurrentAirline?.Routes;
            // The cached network is rebuilt when none exists, when the airline's route list is a
            // different instance, or when its count changed. Changes to unlocking or the archive
            // filter leave the list as it is, so RefreshRouteCoverage clears the cache for those
            // cases.
            if (_routeNetwork is null ||
                !ReferenceEquals(source, _coverageSource) ||
                (source?.Count ?? 0) != _coverageSourceCount)
            {
                _coverageSource = source;
                _coverageSourceCount = source?.Count ?? 0;
                // The network is built from the filtered AvailableAirlineRoutes, but the cache is
                // keyed on the unfiltered CurrentAirline.Routes.
                _routeNetwork = new RosterRouteNetwork(AvailableAirlineRoutes);
            }
            return _routeNetwork;
        }
    }

    public bool HasRosterRoutes => RouteNetwork.Legs.Count > 0;
    public bool HasShortRoutes => RouteNetwork.ForDuration("Short").Count > 0;
    public bool HasMediumRoutes => RouteNetwork.ForDuration("Medium").Count > 0;
    public bool HasLongRoutes => RouteNetwork.ForDuration("Long").Count > 0;
    private string AirlineName => CurrentAirline?.Name ?? "This airline";
    public string? ShortUnavailableReason => HasShortRoutes ? null : UnavailableReason("short-haul (under 3h)");
    public string? MediumUnavailableReason => HasMediumRoutes ? null : UnavailableReason("medium-haul (3–8h)");
    public string? LongUnavailableReason => HasLongRoutes ? null : UnavailableReason("long-haul (over 8h)");

    /// <summary>
    /// When the network has no legs at all, the generic reload message replaces the per-duration
    /// reason.
    /// </summary>
    private string UnavailableReason(string duration) => !HasRosterRoutes
        ? "Routes unavailable. Reopen the roster builder to reload, or choose another airline."
        : AirlineName + " has no " + duration + " routes";

    private void RefreshRouteCoverage()
    {
        _routeNetwork = null;  // source or filter changed: rebuild on next access
        // Each notification re-reads RouteNetwork. The first read rebuilds the network, and the
        // rest reuse it.
        foreach (var p in new[]
            {
                nameof(AvailableAirlineRoutes), nameof(HasRosterRoutes), nameof(HasShortRoutes),
                nameof(HasMediumRoutes), nameof(HasLongRoutes), nameof(ShortUnavailableReason),
                nameof(MediumUnavailableReason), nameof(LongUnavailableReason), nameof(DurationDescription)
            })
            OnPropertyChanged(p);
    }

    // Events
    public event Action<Schedule>? RosterAccepted;
    public event Action<string>? StoreRequested;

    // Commands
    public ICommand CloseModalCommand { get; }
    public ICommand SelectDurationCommand { get; }
    public ICommand SelectTypeCommand { get; }
    public ICommand IncrementLegsCommand { get; }
    public ICommand DecrementLegsCommand { get; }
    public ICommand GenerateRosterCommand { get; }
    public ICommand AcceptRosterCommand { get; }
    public ICommand RegenerateRosterCommand { get; }
    public ICommand DismissAlertCommand { get; }
    public ICommand GoToStoreCommand { get; }

    // Set when the current schedule still has live flights that a new roster
    // would supersede, so Accept shows the $10,000 fee. Otherwise it stays free.
    private bool _wasRegenerated;
    public bool WasRegenerated
    {
        get => _wasRegenerated;
        private set
        {
            if (SetProperty(ref _wasRegenerated, value))
                OnPropertyChanged(nameof(AcceptFeeDisplay));
        }
    }

    /// <summary>Fee label shown on the Accept button: free when nothing would
    /// be superseded, otherwise the regeneration fee.</summary>
    public string AcceptFeeDisplay =>
        WasRegenerated && GeneratedFlights.Count > 0 ? "$" + RosterAcceptFee.ToString("N0") : "$0";

    private bool _showMapTab;

    /// <summary>Roster modal: true shows the route map tab, false shows the flight list tab.</summary>
    public bool ShowMapTab
    {
        get => _showMapTab;
        set { if (SetProperty(ref _showMapTab, value)) OnPropertyChanged(nameof(ShowListTab)); }
    }

    public bool ShowListTab => !_showMapTab;

    public ICommand ShowListTabCommand { get; private set; }

    public ICommand ShowMapTabCommand { get; private set; }

    /// <summary>
    /// "[]" keeps the map's input valid JSON before any roster exists and after a serialization
    /// failure.
    /// </summary>
    private string _rosterRoutesJson = "[]";

    /// <summary>Departure→arrival pairs for the generated flights, serialized for the roster route map. Refreshed whenever a roster is generated.</summary>
    public string RosterRoutesJson
    {
        get => _rosterRoutesJson;
        private set => SetProperty(ref _rosterRoutesJson, value);
    }

    private void BuildRosterRoutesJson()
    {
        try
        {
            var items = new List<object>();
            foreach (var f in GeneratedFlights)
            {
                // Flights without both airports or usable coordinates are left off the map but
                // stay in the roster list.
                if (string.IsNullOrWhiteSpace(f.DepartureAirport) || string.IsNullOrWhiteSpace(f.ArrivalAirport))
                    continue;
                var depCoords = Coords(f.DepartureAirport);
                var arrCoords = Coords(f.ArrivalAirport);
                if (!depCoords.HasValue || !arrCoords.HasValue)
                    continue;
                items.Add(new
                {
                    d = new[] { depCoords.Value.lat, depCoords.Value.lon },
                    a = new[] { arrCoords.Value.lat, arrCoords.Value.lon },
                    from = f.DepartureAirport,
                    to = f.ArrivalAirport,
                    fromCc = CountryCode2(f.DepartureAirport),
                    toCc = CountryCode2(f.ArrivalAirport),
                    flt = f.FlightNumber,
                    ac = f.AircraftType,
                    dur = f.DurationDisplay,
                    dist = f.Distance > 0 ? $"{f.Distance} nm" : ""
                });
            }
            RosterRoutesJson = System.Text.Json.JsonSerializer.Serialize(items);
        }
        catch { RosterRoutesJson = "[]"; }
    }

    private static (double lat, double lon)? Coords(string icao)
    {
        (double lat, double lon)? c = RouteDataLoader.Instance.TryGetAirportCoordinates(icao);
        // The route loader's coordinates take priority. The static airport table is used only when
        // the loader has nothing for this ICAO.
        if (c == null)
        {
            var ap = Airport.GetByIcao(icao);
            if (ap != null) c = (ap.Latitude, ap.Longitude);
        }
        // The coordinate service falls back to (0,0) for an unknown airport (e.g. no world.json
        // data for it), which the map would draw as the nonexistent point 0,0 — drop it.
        if (c.HasValue && c.Value.lat == 0 && c.Value.lon == 0)
            return null;
        return c;
    }

    private static string CountryCode2(string icao)
    {
        var flag = Airport.GetByIcao(icao)?.CountryFlag;
        if (string.IsNullOrWhiteSpace(flag)) return "";
        var sb = new System.Text.StringBuilder();
        // Flag emoji are pairs of regional indicator symbols. In UTF-16 each one is the high
        // surrogate 0xD83C followed by a low surrogate 0xDDE6..0xDDFF, which maps to 'a'..'z'. For
        // example, the British flag (U+1F1EC U+1F1E7) gives "gb". Other characters are skipped,
        // and a flag with no indicator pairs yields "".
        for (int i = 0; i + 1 < flag.Length; i++)
        {
            if (flag[i] == 0xD83C && flag[i + 1] >= 0xDDE6 && flag[i + 1] <= 0xDDFF)
                sb.Append((char)('a' + (flag[i + 1] - 0xDDE6)));
        }
        return sb.ToString();
    }

    // Methods
    public void ShowModal()
    {
        RefreshRouteCoverage();
        IsVisible = true;
        StatusMessage = string.Empty;
        HideAlert(); // Hide any existing alerts
        // The fee label is re-raised because flight statuses may have changed since the modal was
        // last shown.
        OnPropertyChanged(nameof(AcceptFeeDisplay)); // refresh for current flight states
    }

    public void BeginRegenerationFlow(Schedule? existingSchedule)
    {
        // Only flights that are Ready, Boarding or InProgress count as live. A null schedule, or
        // one whose flights are all in other statuses, leaves the accept fee at $0.
        WasRegenerated = existingSchedule is not null
            && existingSchedule.Flights.Any(flight => flight.Status is FlightStatus.Ready or FlightStatus.Boarding or FlightStatus.InProgress);
        OnPropertyChanged(nameof(AcceptFeeDisplay));
    }

    public void HideModal()
    {
        IsVisible = false;
        StatusMessage = string.Empty;
        HideAlert();
        IsRosterGenerated = false;
        IsCheckboxChecked = false;
        GeneratedFlights.Clear();
        WasRegenerated = false;
        ShowMapTab = false;
        OnPropertyChanged(nameof(HasStatusMessage));
        OnPropertyChanged(nameof(HasGeneratedFlights));
    }

    private void ExecuteCloseModal()
    {
        HideModal();
    }

    private void ShowAlert(string title, string message)
    {
        AlertTitle = title;
        AlertMessage = message;
        IsAlertModalVisible = true;
    }

    private void HideAlert()
    {
        IsAlertModalVisible = false;
        AlertTitle = string.Empty;
        AlertMessage = string.Empty;
    }

    private void ExecuteGoToStore()
    {
        HideAlert();
        StoreRequested?.Invoke("credits");
    }

    // Command implementations
    private void ExecuteSelectDuration(string? duration)
    {
        if (string.IsNullOrEmpty(duration)) return;

        // Block selection of an unavailable duration. Each duration gets its
        // own reason shown under its own button — never the submit CTA.
        if ((duration == "Short" && !HasShortRoutes) ||
            (duration == "Medium" && !HasMediumRoutes) ||
            (duration == "Long" && !HasLongRoutes))
            return;

        SelectedDuration = duration;
        OnPropertyChanged(nameof(DurationDescription));
    }

    private void ExecuteSelectType(string? type)
    {
        if (!string.IsNullOrEmpty(type))
        {
            SelectedType = type;
            OnPropertyChanged(nameof(TypeDescription));
        }
    }

    private void ExecuteIncrementLegs()
    {
        if (!CanAdjustLegCount) return;
        NumberOfLegs++;
    }

    private void ExecuteDecrementLegs()
    {
        if (!CanAdjustLegCount) return;
        NumberOfLegs--;
    }

    private async Task ExecuteGenerateRosterAsync()
    {
        try
        {
            HideAlert();
            IsGenerating = true;
            SetRosterOperation("Building your roster", "Matching routes, aircraft, and timing to your choices.", "Selecting flights", 30);
            StatusMessage = "Building your roster";
            OnPropertyChanged(nameof(HasStatusMessage));
            // The fee flag is re-derived from the saved schedule on every generation. Without a
            // user id the previous WasRegenerated value is kept.
            if (!string.IsNullOrWhiteSpace(CurrentUser?.Id))
                BeginRegenerationFlow(await _flightService.GetCurrentScheduleAsync(CurrentUser.Id));

            // Clear previous generated flights
            GeneratedFlights.Clear();

            // This check has to come before generation. MaxLegsAllowed would otherwise report 1
            // and build a one-leg roster for a gig that has nothing left.
            if (CurrentUser?.IsActiveContractGigFor(CurrentAirline?.StableKey) == true &&
                CurrentUser.ActiveContractGigLegsRemaining <= 0)
            {
                ShowAlert("Contract gig ended", "This contract gig has no legs remaining.");
                return;
            }

            // The leg count is re-applied just before generating, so a contract roster uses the
            // gig's current remaining legs.
            RefreshLegConstraint();
            // The network may return fewer legs than requested. Accept checks the count again for
            // contract rosters.
            var generated = GenerateFlightData(NumberOfLegs);
            foreach (var flight in generated)
                GeneratedFlights.Add(flight);
            SetRosterOperation("Building your roster", "Your flights are selected. Preparing the schedule preview.", "Preparing preview", 88);

            StatusMessage = string.Empty;
            IsRosterGenerated = true;
            BuildRosterRoutesJson();

            OnPropertyChanged(nameof(HasStatusMessage));
            OnPropertyChanged(nameof(HasGeneratedFlights));
            OnPropertyChanged(nameof(AcceptFeeDisplay));
        }
        catch (Exception ex)
        {
            StatusMessage = string.Empty;
            OnPropertyChanged(nameof(HasStatusMessage));
            ShowAlert("Could not generate roster", ex.Message);
        }
        finally
        {
            IsGenerating = false;
        }
    }

    private async Task ExecuteAcceptRosterAsync()
    {
        var userId = CurrentUser?.Id;

        try
        {
            HideAlert();
            IsGenerating = true;
            SetRosterOperation("Finalizing your roster", "Checking that this schedule can safely replace your current one.", "Checking flight status", 22);
            StatusMessage = "Finalizing your roster";
            OnPropertyChanged(nameof(HasStatusMessage));

            // Accept's preconditions run in this order: a user and at least one flight, then the
            // exact contract leg count, then no flight in progress. Each failure clears the
            // status, shows an alert and returns. The finally block still resets IsGenerating.
            if (string.IsNullOrWhiteSpace(userId) || GeneratedFlights.Count == 0)
            {
                StatusMessage = string.Empty;
                OnPropertyChanged(nameof(HasStatusMessage));
                ShowAlert("Roster unavailable", "Generate at least one flight before accepting this roster.");
                return;
            }

            // A contract roster must contain exactly the remaining legs, so a network that
            // produced fewer legs than asked is rejected here, not saved.
            if (CurrentUser?.IsActiveContractGigFor(CurrentAirline?.StableKey) == true
                && GeneratedFlights.Count != CurrentUser.ActiveContractGigLegsRemaining)
            {
                StatusMessage = string.Empty;
                OnPropertyChanged(nameof(HasStatusMessage));
                ShowAlert("Contract roster mismatch",
                    $"This gig has {CurrentUser.ActiveContractGigLegsRemaining:N0} contract leg{(CurrentUser.ActiveContractGigLegsRemaining == 1 ? "" : "s")} remaining, so its roster must contain exactly that many flights.");
                return;
            }

            // A roster is never replaced while the service reports an active flight for this user.
            var activeFlight = await _flightService.GetActiveFlightAsync(userId);
            if (activeFlight is not null)
            {
                StatusMessage = string.Empty;
                OnPropertyChanged(nameof(HasStatusMessage));
                ShowAlert("Flight in progress", $"Finish or abort {activeFlight.FlightNumber} before replacing your roster.");
                return;
            }

            SetRosterOperation("Finalizing your roster", "Your schedule is clear. Confirming your pilot account.", "Confirming account", 52);
            var step = "Saving your new schedule";
            SetRosterOperation(step, $"Adding {GeneratedFlights.Count:N0} flight{(GeneratedFlights.Count == 1 ? "" : "s")} and preparing your dashboard.", "Saving schedule", 78);
            // ToList hands the service its own list, because HideModal clears GeneratedFlights
            // right after the save.
            var savedSchedule = await _flightService.SaveRosterAsync(
                userId,
                GeneratedFlights.ToList(),
                SelectedDuration,
                SelectedType,
                NumberOfLegs);
            SetRosterOperation("Roster ready", "Your next flight is ready on the dashboard.", "Complete", 100);

            StatusMessage = string.Empty;
            OnPropertyChanged(nameof(HasStatusMessage));

            // HideModal resets the flights, the fee flag and the tab before RosterAccepted is
            // raised. Handlers therefore see a closed modal and receive the saved schedule, not
            // this view model's state.
            HideModal();

            // Load the new roster on the dashboard now, inside the same sequenced pass
            // that refreshes the clock — so the dashboard no longer flips from
            // "No roster" to "Roster in progress / Next flight" on the next tick.
            RosterAccepted?.Invoke(savedSchedule);
        }
        catch (Exception ex)
        {
            StatusMessage = string.Empty;
            OnPropertyChanged(nameof(HasStatusMessage));
            ShowAlert("Could not accept roster", ex.Message);
        }
        finally
        {
            IsGenerating = false;
        }
    }

    private void SetRosterOperation(string title, string detail, string step, double progress)
    {
        RosterOperationTitle = title;
        RosterOperationDetail = detail;
        RosterOperationStep = step;
        // Progress is clamped, so callers can pass any value and the bar stays within 0..100.
        RosterOperationProgress = Math.Clamp(progress, 0, 100);
    }

    private async Task ExecuteRegenerateRosterAsync()
    {
        // Reset state and regenerate
        IsRosterGenerated = false;
        IsCheckboxChecked = false;
        // ExecuteGenerateRosterAsync clears the flights again. Clearing here first empties the
        // preview while the schedule is fetched.
        GeneratedFlights.Clear();

        OnPropertyChanged(nameof(HasGeneratedFlights));

        // Regenerate with new random data
        await ExecuteGenerateRosterAsync();
        // This is raised again after generation because the fee depends on both WasRegenerated and
        // the new flight count.
        OnPropertyChanged(nameof(AcceptFeeDisplay));
    }

    internal List<Flight> GenerateFlightData(int numberOfFlights)
    {
        // This builds a fresh RosterRouteNetwork instead of the cached one, so each generation
        // gets new random choices over the same filtered routes.
        var random = new Random();
        // The first flight departs at 08:00 UTC today
        DateTime baseTime = DateTime.UtcNow.Date.AddHours(8);

        var network = new RosterRouteNetwork(AvailableAirlineRoutes);
        IReadOnlyList<RosterRouteNetwork.Leg> legs = network.Generate(
            SelectedDuration, SelectedType, numberOfFlights,
            CurrentAirline?.HubAirports ?? new List<string>(), random);

        var generatedFlights = new List<Flight>();
        foreach (var leg in legs)
        {
            var route = leg.Source;
            // A route's declared aircraft always wins. Otherwise the fleet pick is seeded with a
            // stable hash of the route id, so the same route tends to get the same type.
            var aircraftType = !string.IsNullOrWhiteSpace(route.AircraftType)
                ? route.AircraftType
                : AirlineFleets.Pick(CurrentAirline?.StableKey,
                                     CurrentAirline?.Id,
                                     leg.Distance,
                                     (int)leg.Duration.TotalMinutes,
                                     RouteDataLoader.StableHash(route.Id),
                                     leg.Departure,
                                     leg.Arrival);

            // ArchiveRoutePackId is kept only on forward legs; a reversed leg is not tagged with
            // the pack. Contract gig flights carry the user's employer tier as the reward tier
            // override.
            var flight = new Flight
            {
                Id = Guid.NewGuid().ToString(),
                FlightNumber = BuildCallsign(CurrentAirline, RosterSourceFlightNumber(route, leg.IsReverse), random.Next(100, 999)),
                DepartureAirport = leg.Departure,
                ArrivalAirport = leg.Arrival,
                AircraftType = aircraftType,
                ScheduledDeparture = baseTime,
                ScheduledDuration = leg.Duration,
                Distance = leg.Distance,
                Status = FlightStatus.Scheduled,
                AirlineId = CurrentAirline?.StableKey,
                OperatorIcao = CurrentAirline?.IcaoCode,
                EmployerId = CurrentAirline?.EmployerId,
                ServiceType = route.ServiceType ?? (CurrentAirline?.OperationType == AirlineOperationType.Cargo ? "cargo" : "passenger"),
                MissionType = route.MissionType,
                ArchiveRoutePackId = leg.IsReverse ? null : route.ArchiveRoutePackId,
                IsGuestContractFlight = CurrentUser?.IsActiveContractGigFor(CurrentAirline?.StableKey) == true,
                RewardStarTierOverride = CurrentUser?.IsActiveContractGigFor(CurrentAirline?.StableKey) == true
                    ? (int)CurrentUser.EmployerTier
                    : null
            };
            // ScheduledArrival is set after the initializer because it depends on
            // ScheduledDeparture.
            flight.ScheduledArrival = flight.ScheduledDeparture.Add(leg.Duration);
            generatedFlights.Add(flight);

            // Random.Next(2, 6) excludes 6, so each leg departs 2 to 5 whole hours after the
            // previous arrival. For example, a 1h30 first leg at 08:00 arrives at 09:30, and the
            // next leg departs between 11:30 and 14:30.
            baseTime = flight.ScheduledArrival.AddHours(random.Next(2, 6));
        }

        return generatedFlights;
    }

    /// <summary>
    /// Forward legs use the route's flown number. A reciprocal has no real
    /// return number, so it gets a fresh allocation. Taken as the
    /// distinct decision (rather than null-ing in place) to reach the test seam.
    /// </summary>
    internal static string? RosterSourceFlightNumber(Route? route, bool isReverse)
        => isReverse ? null : route?.FlightNumber;

    /// <summary>
    /// Flights are numbered on the operator's OWN flight-number block. The
    /// callsign's operating prefix (ICAO, cargo-aware) keeps a cargo carrier on
    /// its real prefix (e.g. ABX), while the schedule entry itself can be
    /// branded with the historic airline's route code (e.g. Pan Am's "PA").
    /// </summary>
    internal static string BuildCallsign(Airline? airline, string? routeFlightNumber, int fallbackNumber)
    {
        // Without an airline, "JET" is the operating prefix and no route-number prefix is given.
        if (airline is null)
            return CallsignService.Build("JET", null, routeFlightNumber, fallbackNumber);

        // Defunct airlines listed in HistoricRouteNumberPrefixes brand numbers with their historic
        // code. All others use their own id.
        return CallsignService.Build(
            ResolveCallsignPrefix(airline),
            HistoricRouteNumberPrefixes.TryGetValue(airline.Id, out var historicPrefix) ? historicPrefix : airline.Id,
            routeFlightNumber,
            fallbackNumber);
    }

    /// <summary>Operating callsign code for an airline: its registry ICAO when
    /// known, otherwise a mapped short code or the id itself.</summary>
    internal static string ResolveCallsignPrefix(Airline airline)
    {
        // The order of precedence is the registry ICAO, then the legacy map, then the loader's
        // resolved ICAO, then the id itself. All except the legacy map are trimmed and
        // upper-cased; legacy values are returned as stored.
        if (!string.IsNullOrWhiteSpace(airline.IcaoCode))
            return airline.IcaoCode!.Trim().ToUpperInvariant();
        if (LegacyCallsignPrefixes.TryGetValue(airline.Id, out var legacy))
            return legacy;
        var resolved = RouteDataLoader.Instance.ResolveAirlineIcao(airline.Id);
        return string.IsNullOrWhiteSpace(resolved)
            ? airline.Id.Trim().ToUpperInvariant()
            : resolved.Trim().ToUpperInvariant();
    }

    /// <summary>Set when a past-livery pack's detail panel is opened: only that
    /// pack's routes are offered. Null/empty means the current-livery roster.</summary>
    public string? ArchivePackFilter
    {
        get => _archivePackFilter;
        // This setter skips SetProperty, so it raises no change for ArchivePackFilter itself. It
        // refreshes coverage on every assignment, even when the value is unchanged.
        set { _archivePackFilter = value; RefreshRouteCoverage(); }
    }
    private string? _archivePackFilter;

    private bool IsRouteUnlocked(Route route)
    {
        // With a pack filter set, only routes whose pack id matches it (case-insensitive) are
        // offered, and only if the user owns that pack. Without a filter, current routes are
        // always unlocked and archive routes need ownership.
        if (!string.IsNullOrWhiteSpace(_archivePackFilter))
        {
            // Livery-archive view (opened from a pack's detail panel): offer THAT
            // pack's historic routes — once owned — and nothing else. Current
            // routes and other packs' routes stay out, matching the shop preview.
            if (string.Equals(route.ArchiveRoutePackId, _archivePackFilter, StringComparison.OrdinalIgnoreCase))
                return CurrentUser?.OwnsArchiveRoutePack(route.ArchiveRoutePackId) == true;
            return false;
        }

        return route.IsArchiveRoute
            ? CurrentUser?.OwnsArchiveRoutePack(route.ArchiveRoutePackId) == true
            : true;
    }

    // The $10,000 fee shown when accepting a roster would supersede a live one.
    // Otherwise accepting a roster is free.
    private const decimal RosterAcceptFee = 10000m;

    /// <summary>
    /// Operating ICAO prefixes for airline ids whose registry ICAO is not set.
    /// Other airlines fall back to the resolved ICAO or their own id. This does
    /// not control flight-number branding (see HistoricRouteNumberPrefixes).
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyCallsignPrefixes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Registry ICAOs of airlines this operator can't hold itself
            ["AF"] = "AFR",   // Air France
            ["BA"] = "BAW",   // British Airways
            ["DL"] = "DAL",   // Delta Air Lines
            ["UA"] = "UAL",   // United Airlines
            ["AA"] = "AAL",   // American Airlines
            ["KL"] = "KLM",   // KLM
            ["SQ"] = "SIA",   // Singapore Airlines
            ["QR"] = "QTR",   // Qatar Airways
            ["EK"] = "UAE",   // Emirates
            ["NH"] = "ANA",   // All Nippon Airways
            ["JL"] = "JAL",   // Japan Airlines
            ["YP"] = "APZ",
        };

    /// <summary>Route flight-number prefixes for defunct airlines without a live
    /// aircraft fleet. The operator prefix remains HIST_TWA, but the schedule
    /// number keeps the historic TWA route-code tradition.</summary>
    private static readonly IReadOnlyDictionary<string, string> HistoricRouteNumberPrefixes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["HIST_PAN_AM"] = "PA",
            ["HIST_TWA"] = "TW",
            ["HIST_US_AIRWAYS"] = "US",
        };

    // ---- Segmented pill tab converters (shared by the roster modal tabs) ----
    // Active pill: slate fill + white text; inactive: translucent + muted.

    public static readonly IValueConverter EnabledOpacityConverter =
        new FuncValueConverter<bool, double>(enabled => enabled ? 1.0 : 0.4);

    public static readonly IValueConverter TabBg = new FuncValueConverter<bool, IBrush>(
        active => new SolidColorBrush(active ? Avalonia.Media.Color.Parse("#333D50") : Avalonia.Media.Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)));

    public static readonly IValueConverter TabFg = new FuncValueConverter<bool, IBrush>(
        active => active
            ? Avalonia.Media.Brushes.White
            : (IBrush)new SolidColorBrush(Avalonia.Media.Color.Parse("#81899b")));

}
