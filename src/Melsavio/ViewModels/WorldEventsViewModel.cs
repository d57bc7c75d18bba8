/*
 * Keeps one master list of events, taken from the given source or the catalog, with duplicate
 * authority ids removed and sorted by flight start and then name. The category filter copies a
 * subset of that list into Events. Saved ids are read from the saved store once at construction
 * and the whole set is written back on every toggle. Roster flights, booked ids and completed ids
 * are read from the roster service at construction, on refresh and after each add attempt.
 * Selection, loading and availability changes re-raise the selected event's derived properties and
 * rebuild the roster preview rows and the neighbouring-event sequence. Commands bind the UI
 * actions, and the three events pass navigation requests and newly added flights to the host.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

/// <summary>
/// World events page: the event calendar by category, saved events, the
/// selected event's detail with its place in the pilot's roster, and adding
/// the event flight to the roster (next flight or end of roster).
/// </summary>
public sealed class WorldEventsViewModel : ViewModelBase
{
    /// <summary>
    /// Sentinel category id that turns filtering off in ApplyFilter; it is always the first entry
    /// in Categories.
    /// </summary>
    public const string AllCategoriesId = "all";
    /// <summary>
    /// Caps the roster flights listed; the rest become one gap row, so 7 flights give 4 flight rows
    /// plus a gap of 3.
    /// </summary>
    private const int RosterRowsShown = 4;

    private readonly IWorldEventSavedStore _savedStore;
    private readonly IWorldEventRosterService _roster;
    private readonly Action<string, string>? _recordSignal;
    /// <summary>
    /// Master list; Events holds these same instances, so the _items.Contains checks reject items
    /// that did not come from this view model.
    /// </summary>
    private readonly List<WorldEventItemViewModel> _items;
    private readonly HashSet<string> _saved;
    /// <summary>
    /// Authority ids of roster flights that carry a world event id; rebuilt on each roster load and
    /// also added right after an insert.
    /// </summary>
    private readonly HashSet<string> _booked = new(StringComparer.Ordinal);
    private readonly HashSet<string> _completed = new(StringComparer.Ordinal);
    /// <summary>
    /// Roster order from the last successful read; empty until the first load finishes.
    /// </summary>
    private IReadOnlyList<Flight> _rosterFlights = Array.Empty<Flight>();
    private string _selectedCategoryId = AllCategoriesId;
    private WorldEventItemViewModel? _selectedEvent;
    private bool _isBusy;
    private bool _isLoading;
    private string _statusMessage = string.Empty;

    public event Action? PassportRequested;
    public event Action? RosterRequested;
    public event Action<WorldEvent, EventRosterResult, EventRosterPosition>? EventAdded;

    public WorldEventsViewModel(
        DateTimeOffset now,
        IWorldEventSavedStore savedStore,
        IWorldEventRosterService roster,
        AirlineStarRating employerTier,
        PilotLevel pilotLevel,
        IEnumerable<WorldEvent>? eventsSource = null,
        Action<string, string>? recordSignal = null)
    {
        _savedStore = savedStore;
        _roster = roster;
        _recordSignal = recordSignal;
        EmployerTier = employerTier;
        PilotLevel = pilotLevel;
        // Loaded before the items are built, so each item's initial saved flag comes from this
        // set.
        _saved = new HashSet<string>(savedStore.Load(), StringComparer.Ordinal);
        // DistinctBy keeps the first event per authority id in source order, before sorting;
        // events with the same start are ordered by name.
        _items = (eventsSource ?? F1EventCatalog.Events)
            .DistinctBy(e => e.AuthorityId)
            .OrderBy(e => e.FlightStart).ThenBy(e => e.Name)
            .Select(e => new WorldEventItemViewModel(e, now, _saved.Contains(e.AuthorityId)))
            .ToList();

        // "All events" comes first, then one entry per distinct CategoryId in calendar order,
        // named after the first event of that category.
        Categories = new ObservableCollection<EventCategoryViewModel>(
            new[] { new EventCategoryViewModel(AllCategoriesId, "All events") }
                .Concat(_items.Select(i => i.Event)
                    .DistinctBy(e => e.CategoryId)
                    .Select(e => new EventCategoryViewModel(e.CategoryId, e.CategoryName))));
        // Matches the initial _selectedCategoryId value.
        Categories[0].SetSelected(true);

        OpenEventCommand = new RelayCommand<WorldEventItemViewModel>(OpenEvent);
        CloseEventCommand = new RelayCommand(() => SelectedEvent = null);
        ToggleSaveCommand = new RelayCommand<WorldEventItemViewModel>(ToggleSave);
        SelectCategoryCommand = new RelayCommand<EventCategoryViewModel>(c => SelectCategory(c?.Id));
        // Both add commands share AddToRosterAsync and differ only in roster position.
        AddAsNextFlightCommand = new AsyncRelayCommand(() => AddToRosterAsync(EventRosterPosition.Front));
        AddToRosterEndCommand = new AsyncRelayCommand(() => AddToRosterAsync(EventRosterPosition.Back));
        OpenPassportCommand = new RelayCommand(() => PassportRequested?.Invoke());
        ViewRosterCommand = new RelayCommand(() => RosterRequested?.Invoke());
        RefreshCommand = new AsyncRelayCommand(LoadRosterAsync);
        DismissStatusCommand = new RelayCommand(() => StatusMessage = string.Empty);

        ApplyFilter();
        // Not awaited; _isLoading keeps CanAddSelectedEvent false until the read ends, and load
        // errors surface as StatusMessage.
        _ = LoadRosterAsync();
    }

    public AirlineStarRating EmployerTier { get; }
    public PilotLevel PilotLevel { get; }

    /// <summary>Events of the selected category, in calendar order.</summary>
    public ObservableCollection<WorldEventItemViewModel> Events { get; } = new();
    public ObservableCollection<EventCategoryViewModel> Categories { get; }
    public ObservableCollection<EventRosterRowViewModel> RosterRows { get; } = new();
    public ObservableCollection<EventSequenceStopViewModel> SequenceStops { get; } = new();

    public bool HasEvents => Events.Count > 0;
    public bool HasNoEvents => !HasEvents;
    /// <summary>
    /// Built from _items rather than Events, so saved events from every category appear whatever
    /// the filter.
    /// </summary>
    public IEnumerable<WorldEventItemViewModel> SavedEvents => _items.Where(i => i.IsSaved);
    public bool HasSavedEvents => _items.Any(i => i.IsSaved);

    /// <summary>The next event that has not ended.</summary>
    public WorldEventItemViewModel? FeaturedEvent => Events.FirstOrDefault(i => !i.HasEnded);
    public bool HasFeaturedEvent => FeaturedEvent is not null;

    public string SelectedCategoryId => _selectedCategoryId;

    public WorldEventItemViewModel? SelectedEvent
    {
        get => _selectedEvent;
        private set
        {
            // Re-selecting the same item does nothing; otherwise the flags, roster rows and
            // sequence are recomputed for the new selection.
            if (!SetProperty(ref _selectedEvent, value)) return;
            OnPropertyChanged(nameof(IsEventOpen));
            RaiseSelectedEventState();
            RebuildRosterRows();
            RebuildSequence();
        }
    }

    public bool IsEventOpen => SelectedEvent is not null;
    public bool IsSelectedEventInRoster => SelectedEvent is { } s && _booked.Contains(s.Event.AuthorityId);
    public bool IsSelectedEventCompleted => SelectedEvent is { } s && _completed.Contains(s.Event.AuthorityId);
    /// <summary>
    /// Requires a schedulable event that is neither booked nor completed, with no insert and no
    /// roster load in progress.
    /// </summary>
    public bool CanAddSelectedEvent => SelectedEvent is { CanSchedule: true } && !IsSelectedEventInRoster
        && !IsSelectedEventCompleted && !IsBusy && !_isLoading;

    /// <summary>
    /// Check order decides the message: completed beats in-roster, which beats ended, so an ended
    /// event still in the roster shows the in-roster text.
    /// </summary>
    public string SelectedEventRosterStatus => SelectedEvent is null ? string.Empty
        : IsSelectedEventCompleted ? "Event completed. Your event reward has already been earned."
        : IsSelectedEventInRoster ? "This event flight is in your roster."
        : SelectedEvent.HasEnded ? "This event has ended."
        : !SelectedEvent.CanSchedule ? SelectedEvent.AvailabilityLabel
        : "Add the event flight as your next flight or at the end of your roster.";

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // CanAddSelectedEvent reads IsBusy, so it is re-raised whenever busy changes.
            if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(CanAddSelectedEvent));
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus));
        }
    }

    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    public ICommand OpenEventCommand { get; }
    public ICommand CloseEventCommand { get; }
    public ICommand ToggleSaveCommand { get; }
    public ICommand SelectCategoryCommand { get; }
    public ICommand AddAsNextFlightCommand { get; }
    public ICommand AddToRosterEndCommand { get; }
    public ICommand OpenPassportCommand { get; }
    public ICommand ViewRosterCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand DismissStatusCommand { get; }

    /// <summary>Opens the event with this id (catalog id or authority id), showing its category.</summary>
    public void FocusEvent(string eventId)
    {
        // Matches either AuthorityId or Id; the first match in calendar order wins.
        var item = _items.FirstOrDefault(i =>
            string.Equals(i.Event.AuthorityId, eventId, StringComparison.Ordinal)
            || string.Equals(i.Event.Id, eventId, StringComparison.Ordinal));
        if (item is null) return;
        // An item hidden by the current category is shown by switching to All before opening it.
        if (!Events.Contains(item)) SelectCategory(AllCategoriesId);
        OpenEvent(item);
    }

    /// <summary>Re-evaluates which events are open for flights; true when anything changed.</summary>
    public bool RefreshAvailability(DateTimeOffset now)
    {
        var changed = false;
        // Uses |= rather than || so every item is refreshed, not just those up to the first
        // change.
        foreach (var item in _items) changed |= item.RefreshAvailability(now);
        if (changed)
        {
            OnPropertyChanged(nameof(FeaturedEvent));
            OnPropertyChanged(nameof(HasFeaturedEvent));
            // Availability feeds CanSchedule and HasEnded, which the add flag and status text
            // read.
            RaiseSelectedEventState();
        }
        return changed;
    }

    private void OpenEvent(WorldEventItemViewModel? item)
    {
        // Null or foreign items are ignored, leaving the current selection unchanged.
        if (item is null || !_items.Contains(item)) return;
        SelectedEvent = item;
        _recordSignal?.Invoke("open", item.Event.AuthorityId);
    }

    private void SelectCategory(string? categoryId)
    {
        // Empty or unknown ids are ignored, keeping the current category.
        if (string.IsNullOrEmpty(categoryId) || Categories.All(c => c.Id != categoryId)) return;
        _selectedCategoryId = categoryId;
        foreach (var category in Categories) category.SetSelected(category.Id == categoryId);
        OnPropertyChanged(nameof(SelectedCategoryId));
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        Events.Clear();
        // Iterates _items, so Events stays in calendar order after every filter change.
        foreach (var item in _items.Where(i => _selectedCategoryId == AllCategoriesId || i.Event.CategoryId == _selectedCategoryId))
            Events.Add(item);
        OnPropertyChanged(nameof(HasEvents));
        OnPropertyChanged(nameof(HasNoEvents));
        OnPropertyChanged(nameof(FeaturedEvent));
        OnPropertyChanged(nameof(HasFeaturedEvent));
    }

    private void ToggleSave(WorldEventItemViewModel? item)
    {
        // A null argument falls back to the open event, so the detail view can toggle without
        // passing an item.
        item ??= SelectedEvent;
        if (item is null || !_items.Contains(item)) return;
        var save = !item.IsSaved;
        if (save) _saved.Add(item.Event.AuthorityId);
        else _saved.Remove(item.Event.AuthorityId);
        // Only I/O and permission failures are caught and shown as status; the in-memory set and
        // item flag are still updated afterwards.
        try
        {
            _savedStore.Save(_saved.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "Saved events could not be written: " + ex.Message;
        }
        item.SetSaved(save);
        OnPropertyChanged(nameof(SavedEvents));
        OnPropertyChanged(nameof(HasSavedEvents));
        _recordSignal?.Invoke(save ? "save" : "unsave", item.Event.AuthorityId);
    }

    private async Task LoadRosterAsync()
    {
        _isLoading = true;
        OnPropertyChanged(nameof(CanAddSelectedEvent));
        try
        {
            // Both reads are started before either is awaited, so they run concurrently.
            var flightsTask = _roster.ReadAsync();
            var completedTask = _roster.ReadCompletedEventIdsAsync();
            _rosterFlights = await flightsTask;
            var completed = await completedTask;
            // Booked ids are derived from flights whose WorldEventId is not blank.
            _booked.Clear();
            foreach (var flight in _rosterFlights.Where(f => !string.IsNullOrWhiteSpace(f.WorldEventId)))
                _booked.Add(flight.WorldEventId);
            _completed.Clear();
            _completed.UnionWith(completed);
        }
        catch (Exception ex)
        {
            // Any failure only sets the status; the finally block still clears loading and
            // refreshes the state and rows.
            StatusMessage = ex.Message;
        }
        finally
        {
            _isLoading = false;
            RaiseSelectedEventState();
            RebuildRosterRows();
        }
    }

    private async Task AddToRosterAsync(EventRosterPosition position)
    {
        var item = SelectedEvent;
        // Repeats the CanAddSelectedEvent guard, so an invoke while busy, loading or already
        // booked returns early.
        if (item is null || !CanAddSelectedEvent) return;
        IsBusy = true;
        try
        {
            var result = await _roster.InsertAsync(item.Event, position);
            // Marked booked immediately, even when the service reports it was already added.
            _booked.Add(item.Event.AuthorityId);
            _recordSignal?.Invoke(position == EventRosterPosition.Back ? "add_end" : "add_next", item.Event.AuthorityId);
            StatusMessage = result.AlreadyAdded
                ? "This event flight is already in your roster."
                : position == EventRosterPosition.Back
                    ? "Event flight added to the end of your roster."
                    : "Event flight added as your next flight.";
            // EventAdded fires only for a genuinely new insertion, not for AlreadyAdded.
            if (!result.AlreadyAdded) EventAdded?.Invoke(item.Event, result, position);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
        // Runs after IsBusy is cleared, on success or failure, to resync flights, booked and
        // completed ids from the service.
        await LoadRosterAsync();
    }

    private void RaiseSelectedEventState()
    {
        OnPropertyChanged(nameof(IsSelectedEventInRoster));
        OnPropertyChanged(nameof(IsSelectedEventCompleted));
        OnPropertyChanged(nameof(CanAddSelectedEvent));
        OnPropertyChanged(nameof(SelectedEventRosterStatus));
    }

    private void RebuildRosterRows()
    {
        RosterRows.Clear();
        var selected = SelectedEvent;
        var flights = _rosterFlights;
        // A preview row for the selected event leads only when it can be added; existing flights
        // are then not marked as next.
        var showPreview = selected is not null && CanAddSelectedEvent;
        if (showPreview) RosterRows.Add(EventRosterRowViewModel.Preview(selected!, isLead: true));
        for (var i = 0; i < flights.Count && i < RosterRowsShown; i++)
        {
            var highlighted = selected is not null
                && string.Equals(flights[i].WorldEventId, selected.Event.AuthorityId, StringComparison.Ordinal);
            RosterRows.Add(EventRosterRowViewModel.FromFlight(flights[i], i, highlighted, showNext: !showPreview));
        }
        if (flights.Count > RosterRowsShown) RosterRows.Add(EventRosterRowViewModel.Gap(flights.Count - RosterRowsShown));
    }

    private void RebuildSequence()
    {
        SequenceStops.Clear();
        var selected = SelectedEvent;
        if (selected is null) return;
        var series = _items.Where(i => i.Event.CategoryId == selected.Event.CategoryId).ToList();
        var index = series.IndexOf(selected);
        // Keeps the previous, current and next indexes that exist, so index 0 of 5 gives stops 0
        // and 1, and a connector follows every stop except the last.
        var stops = new[] { index - 1, index, index + 1 }.Where(i => i >= 0 && i < series.Count).ToArray();
        for (var s = 0; s < stops.Length; s++)
            SequenceStops.Add(new EventSequenceStopViewModel(series[stops[s]], stops[s] == index, hasConnector: s < stops.Length - 1));
    }
}
