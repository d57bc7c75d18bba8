/*
 * Shows a user's current flight roster and runs the flight lifecycle commands against the flight
 * service. Each command guards on flight status, calls the service, then reloads everything
 * through LoadScheduleAsync. That reload replaces CurrentSchedule and ActiveFlight, rebuilds both
 * collections, and raises change notifications for the computed properties that read them.
 * SetCurrentUser must run first: with no user, loading returns early, and setting the active
 * flight dereferences CurrentUser. Status messages are set before and after each call, and a
 * delayed task clears them afterwards.
 */
using CommunityToolkit.Mvvm.Input;
using Melsavio.Models;
using Melsavio.Services;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Melsavio.ViewModels;

public class ScheduleViewModel : ViewModelBase
{
    private readonly IFlightService _flightService;
    private readonly IUserService _userService;
    private readonly IAirlineService _airlineService;
    private readonly ISimConnectService _simConnectService;
    private User? _currentUser;
    private Schedule? _currentSchedule;
    private Flight? _activeFlight;
    private bool _isLoading;
    private string _statusMessage = "";

    public ScheduleViewModel(
        IFlightService flightService,
        IUserService userService,
        IAirlineService airlineService,
        ISimConnectService simConnectService)
    {
        _flightService = flightService;
        _userService = userService;
        _airlineService = airlineService;
        _simConnectService = simConnectService;

        Flights = new ObservableCollection<Flight>();
        CompletedFlights = new ObservableCollection<Flight>();

        // The parameterised commands get the Flight from the binding's command parameter, so a
        // null parameter reaches the guard clauses in the handlers.
        GenerateScheduleCommand = new AsyncRelayCommand(ExecuteGenerateScheduleAsync);
        SetActiveFlightCommand = new AsyncRelayCommand<Flight>(ExecuteSetActiveFlightAsync);
        StartFlightCommand = new AsyncRelayCommand<Flight>(ExecuteStartFlightAsync);
        CompleteFlightCommand = new AsyncRelayCommand<Flight>(ExecuteCompleteFlightAsync);
        RefreshScheduleCommand = new AsyncRelayCommand(ExecuteRefreshScheduleAsync);
    }

    public User? CurrentUser
    {
        get => _currentUser;
        set => SetProperty(ref _currentUser, value);
    }

    public Schedule? CurrentSchedule
    {
        get => _currentSchedule;
        set => SetProperty(ref _currentSchedule, value);
    }

    public Flight? ActiveFlight
    {
        get => _activeFlight;
        set => SetProperty(ref _activeFlight, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public ObservableCollection<Flight> Flights { get; }
    public ObservableCollection<Flight> CompletedFlights { get; }

    // Schedule Properties
    public bool HasSchedule => CurrentSchedule != null;
    /// <summary>
    /// A schedule whose ValidUntil has passed still counts for HasSchedule but not for
    /// HasActiveSchedule, which lets CanGenerateSchedule become true again.
    /// </summary>
    public bool HasActiveSchedule => CurrentSchedule != null && CurrentSchedule.ValidUntil > DateTime.UtcNow;
    /// <summary>
    /// This repeats the two guards at the top of ExecuteGenerateScheduleAsync, so the UI can
    /// disable generation in the same cases where the handler would return.
    /// </summary>
    public bool CanGenerateSchedule => CurrentUser?.CurrentAirlineId != null && !HasActiveSchedule;
    public string ScheduleStatus
    {
        get
        {
            if (CurrentSchedule == null) return "No active schedule";
            return "Roster active, no expiration";
        }
    }

    /// <summary>
    /// With no schedule this reads "0/0 flights completed"; with 3 of 10 done it reads "3/10
    /// flights completed".
    /// </summary>
    public string ScheduleProgress => $"{CurrentSchedule?.CompletedFlights ?? 0}/{CurrentSchedule?.TotalFlights ?? 0} flights completed";

    public double ScheduleProgressPercentage => CurrentSchedule?.CompletionPercentage ?? 0;
    /// <summary>
    /// "N0" formats with group separators and no decimals, for example 12500 becomes "12,500" under
    /// an en-US culture. "C0" uses the current culture's currency symbol, while the "$0" fallbacks
    /// are fixed text.
    /// </summary>
    public string TotalScheduledXP => CurrentSchedule?.TotalScheduledXP.ToString("N0") ?? "0";
    public string EarnedXP => CurrentSchedule?.EarnedXP.ToString("N0") ?? "0";
    public string TotalScheduledEarnings => CurrentSchedule?.TotalScheduledEarnings.ToString("C0") ?? "$0";
    public string EarnedIncome => CurrentSchedule?.EarnedIncome.ToString("C0") ?? "$0";

    /// <summary>
    /// This is recomputed on every read and raises no notification itself; LoadScheduleAsync
    /// notifies NextFlightInfo, which reads it.
    /// </summary>
    public Flight? NextFlight => CurrentSchedule?.GetNextFlight();
    public string NextFlightInfo
    {
        get
        {
            var next = NextFlight;
            if (next == null) return "No upcoming flights";
            return $"{next.FlightNumber}: {next.RouteDisplay} - {next.ScheduledDeparture:MMM dd, h:mm tt}";
        }
    }

    public string ActiveFlightInfo
    {
        get
        {
            if (ActiveFlight == null) return "No active flight";
            return $"Active: {ActiveFlight.FlightNumber} {ActiveFlight.RouteDisplay}";
        }
    }

    public bool HasActiveFlight => ActiveFlight != null;

    public ICommand GenerateScheduleCommand { get; }
    public ICommand SetActiveFlightCommand { get; }
    public ICommand StartFlightCommand { get; }
    public ICommand CompleteFlightCommand { get; }
    public ICommand RefreshScheduleCommand { get; }

    private async Task ExecuteGenerateScheduleAsync()
    {
        if (CurrentUser?.CurrentAirlineId == null)
        {
            StatusMessage = "❌ You must be employed by an airline to generate a schedule";
            return;
        }

        // An unexpired schedule makes this return without changing StatusMessage.
        if (HasActiveSchedule)
        {
            return;
        }

        try
        {
            IsLoading = true;
            StatusMessage = "Generating your flight schedule...";

            var schedule = await _flightService.GenerateScheduleAsync(
                CurrentUser.Id,
                CurrentUser.CurrentAirlineId);

            // Reloading keeps the bound collections and totals in step with the new roster. The
            // success text takes its count from the returned schedule object.
            await LoadScheduleAsync();

            StatusMessage = $"✅ Generated {schedule.TotalFlights} flights for the week!";

            // Clear message after 3 seconds
            _ = Task.Delay(3000).ContinueWith(_ => StatusMessage = "");
        }
        catch (Exception ex)
        {
            StatusMessage = $"❌ Error generating schedule: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ExecuteSetActiveFlightAsync(Flight? flight)
    {
        // Only Scheduled flights can become active; any other status, or null, returns silently.
        if (flight == null || flight.Status != FlightStatus.Scheduled)
            return;

        try
        {
            StatusMessage = $"Setting {flight.FlightNumber} as active flight...";
            await _flightService.SetActiveFlightAsync(CurrentUser!.Id, flight.Id);
            await LoadScheduleAsync();
            StatusMessage = $"✈️ {flight.FlightNumber} is now your active flight!";
            _ = Task.Delay(3000).ContinueWith(_ => StatusMessage = "");
        }
        catch (Exception ex)
        {
            StatusMessage = $"❌ Error setting active flight: {ex.Message}";
        }
    }

    private async Task ExecuteStartFlightAsync(Flight? flight)
    {
        // Starting needs a flight already in the Active status, which ExecuteSetActiveFlightAsync
        // produces.
        if (flight == null || flight.Status != FlightStatus.Active)
            return;

        // Reward-eligible telemetry is a hard precondition for starting. A plain connection only
        // adds a note to the success message.
        if (!_simConnectService.IsRewardEligibleTelemetry)
        {
            StatusMessage = "Microsoft Flight Simulator integration is unavailable. The flight was not started.";
            return;
        }

        try
        {
            StatusMessage = $"Starting flight {flight.FlightNumber}...";
            await _flightService.StartFlightAsync(flight.Id);
            await LoadScheduleAsync();
            StatusMessage = $"🛫 Flight {flight.FlightNumber} has started! Good luck!";

            if (_simConnectService.IsConnected)
            {
                StatusMessage += " SimConnect monitoring active.";
            }

            _ = Task.Delay(5000).ContinueWith(_ => StatusMessage = "");
        }
        catch (Exception ex)
        {
            StatusMessage = $"❌ Error starting flight: {ex.Message}";
        }
    }

    private async Task ExecuteCompleteFlightAsync(Flight? flight)
    {
        // Completion is not performed here; an in-progress flight only gets a message pointing to
        // the Inflight Map.
        if (flight == null || flight.Status != FlightStatus.InProgress)
            return;

        StatusMessage = $"Complete {flight.FlightNumber} from the Inflight Map after landing in MSFS.";
        // Awaiting a completed task keeps the method async for AsyncRelayCommand without doing any
        // asynchronous work.
        await Task.CompletedTask;
    }

    private async Task ExecuteRefreshScheduleAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Refreshing schedule...";
            await LoadScheduleAsync();
            StatusMessage = "✅ Schedule refreshed";
            _ = Task.Delay(2000).ContinueWith(_ => StatusMessage = "");
        }
        catch (Exception ex)
        {
            StatusMessage = $"❌ Error refreshing: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// This is async void, so callers cannot await it. Load errors are swallowed here because
    /// LoadScheduleAsync has already written them to StatusMessage before rethrowing.
    /// </summary>
    public async void SetCurrentUser(User user)
    {
        CurrentUser = user;
        try
        {
            await LoadScheduleAsync();
        }
        catch (Exception)
        {
            // StatusMessage already describes the load error
        }
    }

    /// <summary>
    /// The order is current schedule, then active flight, then the first 50 history entries at
    /// offset 0. Only after that are both collections rebuilt.
    /// </summary>
    private async Task LoadScheduleAsync()
    {
        if (CurrentUser == null) return;

        try
        {
            // Load current schedule
            CurrentSchedule = await _flightService.GetCurrentScheduleAsync(CurrentUser.Id);

            // Load active flight
            ActiveFlight = await _flightService.GetActiveFlightAsync(CurrentUser.Id);

            // Load flight history for completed flights
            var history = await _flightService.GetFlightHistoryAsync(CurrentUser.Id, 50, 0);
            // Both collections are cleared only after all three service calls succeed, so a failed
            // fetch leaves the previous contents in place.
            Flights.Clear();
            CompletedFlights.Clear();
            
            // Add completed flights to CompletedFlights collection
            foreach (var completedFlight in history)
            {
                CompletedFlights.Add(completedFlight);
            }
            
            // Add non-completed flights from current schedule to Flights collection
            if (CurrentSchedule != null)
            {
                // Sort by scheduled departure
                var sortedFlights = CurrentSchedule.Flights.Where(f => !f.IsCompleted)
                    .OrderBy(f => f.ScheduledDeparture);
                
                foreach (var flight in sortedFlights)
                {
                    Flights.Add(flight);
                }
            }

            // Update properties
            OnPropertyChanged(nameof(HasSchedule));
            OnPropertyChanged(nameof(HasActiveSchedule));
            OnPropertyChanged(nameof(CanGenerateSchedule));
            OnPropertyChanged(nameof(ScheduleStatus));
            OnPropertyChanged(nameof(ScheduleProgress));
            OnPropertyChanged(nameof(ScheduleProgressPercentage));
            OnPropertyChanged(nameof(TotalScheduledXP));
            OnPropertyChanged(nameof(EarnedXP));
            OnPropertyChanged(nameof(TotalScheduledEarnings));
            OnPropertyChanged(nameof(EarnedIncome));
            OnPropertyChanged(nameof(NextFlightInfo));
            OnPropertyChanged(nameof(ActiveFlightInfo));
            OnPropertyChanged(nameof(HasActiveFlight));
        }
        catch (Exception ex)
        {
            // After the rethrow, the calling command's catch block overwrites this text with its
            // own error message; only SetCurrentUser keeps it.
            StatusMessage = $"❌ Error loading schedule: {ex.Message}";
            throw;
        }
    }
}
