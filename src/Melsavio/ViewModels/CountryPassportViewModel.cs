/*
 * Keeps the state of a country passport screen, where each country in a catalog becomes a stamp
 * that unlocks once the flight logbook has an eligible arrival at one of its airports.
 * ApplyFlights sends flights through eligibility checks, removes duplicates, groups them by
 * airport and rebuilds every stamp, then refreshes the preview strip, the filtered and sorted grid
 * and the airport list of the selected country. Search, filter and sort setters each rebuild the
 * grid, and the grid rebuild fixes the selection before it refreshes the airports. Opening stays
 * blocked until the first logbook load succeeds. Airline coverage from ApplyCareerAirlines is
 * stored by airport and applied again to each fresh set of airport items.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Melsavio.Models;
using Melsavio.Data;
using Melsavio.Services;

namespace Melsavio.ViewModels;

/// <summary>
/// Native Country Passport surface state. Unlocking is derived solely from the
/// same arrived logbook records shown in Previous/Upcoming Flights.
/// </summary>
public sealed class CountryPassportViewModel : ViewModelBase
{
    /// <summary>
    /// Width of a grid row: ten visible stamps become rows of 4, 4 and 2.
    /// </summary>
    private const int StampsPerRow = 4;
    /// <summary>
    /// Upper limit on the number of unlocked stamps in the preview strip.
    /// </summary>
    private const int PreviewStampCount = 3;
    private const string InitialHistoryLoadingStatus = "Loading your saved passport…";

    private readonly CountryPassportCatalog _catalog;
    private List<CountryPassportStampItem> _allStamps = [];
    /// <summary>
    /// Career airline lists keyed by canonical ICAO code, matched case-insensitively; stays empty
    /// until ApplyCareerAirlines runs.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<CountryPassportCareerAirlineItem>> _careerAirlinesByAirport =
        new Dictionary<string, IReadOnlyList<CountryPassportCareerAirlineItem>>(StringComparer.OrdinalIgnoreCase);
    private bool _isCareerCoverageLoaded;
    private bool _isCareerCoverageUnavailable;
    /// <summary>
    /// Starts true, so the view shows the loading state before ApplyFlights or
    /// SetInitialHistoryUnavailable is called.
    /// </summary>
    private bool _isInitialHistoryLoading = true;
    private bool _isInitialHistoryLoaded;
    private bool _isVisible;
    private bool _isSyncing;
    private string _syncStatus = string.Empty;
    private string _searchText = string.Empty;
    private CountryPassportFilter _filter = CountryPassportFilter.All;
    private bool _sortRecentFirst = true;
    private bool _canSortByRecent;
    private CountryPassportStampItem? _selectedStamp;
    /// <summary>
    /// Country code the user picked on purpose; it outlives grid rebuilds so filter, search and
    /// sort changes keep that country selected while it stays visible.
    /// </summary>
    private string? _explicitSelectedCountryCode;

    private readonly RelayCommand _clearSearchCommand;
    private readonly RelayCommand _openCommand;
    private readonly RelayCommand _showRecentSortCommand;
    private readonly RelayCommand _showAlphabeticalSortCommand;

    public CountryPassportViewModel(CountryPassportCatalog? catalog = null)
    {
        // Loads the default catalog when the caller supplies none.
        _catalog = catalog ?? CountryPassportCatalog.Load();
        PreviewStamps = [];
        VisibleRows = [];
        VisibleAirports = [];

        _openCommand = new RelayCommand(Open, () => CanOpen);
        OpenCommand = _openCommand;
        CloseCommand = new RelayCommand(Close);
        ShowAllCommand = new RelayCommand(() => Filter = CountryPassportFilter.All);
        ShowStampedCommand = new RelayCommand(() => Filter = CountryPassportFilter.Stamped);
        ShowLockedCommand = new RelayCommand(() => Filter = CountryPassportFilter.Locked);
        _clearSearchCommand = new RelayCommand(() => SearchText = string.Empty, () => HasSearchText);
        _showRecentSortCommand = new RelayCommand(() => SortRecentFirst = true, () => CanSortByRecent);
        _showAlphabeticalSortCommand = new RelayCommand(() => SortRecentFirst = false);
        // Switches to A–Z when recent order is in effect; otherwise switches to recent only if
        // some visible stamp is unlocked, and does nothing when none is.
        ToggleSortCommand = new RelayCommand(() =>
        {
            if (IsRecentSortActive)
                SortRecentFirst = false;
            else if (CanSortByRecent)
                SortRecentFirst = true;
        });

        // Builds every catalog stamp from an empty logbook, so the grid shows all destinations as
        // locked before any history comes in.
        RebuildFromFlights([]);
        SetSyncState(true, InitialHistoryLoadingStatus);
    }

    public ObservableCollection<CountryPassportStampItem> PreviewStamps { get; }
    public bool HasPreviewStamps => PreviewStamps.Count > 0;
    /// <summary>
    /// Only reports an empty preview after history has loaded, so a loading or failed state is not
    /// shown as "no stamps yet".
    /// </summary>
    public bool IsPreviewEmpty => IsInitialHistoryLoaded && !HasPreviewStamps;
    public ObservableCollection<CountryPassportStampRow> VisibleRows { get; }
    public ObservableCollection<CountryPassportAirportItem> VisibleAirports { get; }

    public ICommand OpenCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand ShowAllCommand { get; }
    public ICommand ShowStampedCommand { get; }
    public ICommand ShowLockedCommand { get; }
    public ICommand ToggleSortCommand { get; }
    public ICommand ClearSearchCommand => _clearSearchCommand;
    public ICommand ShowRecentSortCommand => _showRecentSortCommand;
    public ICommand ShowAlphabeticalSortCommand => _showAlphabeticalSortCommand;

    public bool IsVisible
    {
        get => _isVisible;
        private set => SetProperty(ref _isVisible, value);
    }

    /// <summary>
    /// IsNotSyncing depends on this value, so its change is raised here as well.
    /// </summary>
    public bool IsSyncing
    {
        get => _isSyncing;
        private set
        {
            if (!SetProperty(ref _isSyncing, value))
                return;

            OnPropertyChanged(nameof(IsNotSyncing));
        }
    }

    public bool IsNotSyncing => !IsSyncing;

    public bool IsInitialHistoryLoading => _isInitialHistoryLoading;

    public bool IsInitialHistoryLoaded => _isInitialHistoryLoaded;

    public bool IsInitialHistoryUnavailable => !IsInitialHistoryLoading && !IsInitialHistoryLoaded;

    /// <summary>
    /// Opening is permitted only after the initial saved logbook
    /// has resolved.  Stale lock state therefore never becomes usable by fast
    /// clicks during the startup sync window.
    /// </summary>
    public bool CanOpen => IsInitialHistoryLoaded;

    /// <summary>
    /// HasSyncStatus depends on this text, so its change is raised here as well.
    /// </summary>
    public string SyncStatus
    {
        get => _syncStatus;
        private set
        {
            if (!SetProperty(ref _syncStatus, value))
                return;

            OnPropertyChanged(nameof(HasSyncStatus));
        }
    }

    public bool HasSyncStatus => !string.IsNullOrWhiteSpace(SyncStatus);

    /// <summary>
    /// Null is stored as an empty string; a real change also refreshes the clear command and
    /// rebuilds the grid, which then refilters the airports.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetProperty(ref _searchText, value ?? string.Empty))
                return;

            OnPropertyChanged(nameof(HasSearchText));
            _clearSearchCommand.RaiseCanExecuteChanged();
            RebuildVisibleRows();
        }
    }

    public bool HasSearchText => !string.IsNullOrWhiteSpace(SearchText);

    /// <summary>
    /// A change raises the three radio-style flags and rebuilds the grid.
    /// </summary>
    public CountryPassportFilter Filter
    {
        get => _filter;
        private set
        {
            if (!SetProperty(ref _filter, value))
                return;

            OnPropertyChanged(nameof(IsAllFilter));
            OnPropertyChanged(nameof(IsStampedFilter));
            OnPropertyChanged(nameof(IsLockedFilter));
            RebuildVisibleRows();
        }
    }

    public bool IsAllFilter => Filter == CountryPassportFilter.All;
    public bool IsStampedFilter => Filter == CountryPassportFilter.Stamped;
    public bool IsLockedFilter => Filter == CountryPassportFilter.Locked;

    /// <summary>
    /// Holds the user's preference, not the order in effect: it can stay true while no visible
    /// stamp is unlocked, and recent order comes back by itself once one appears.
    /// </summary>
    public bool SortRecentFirst
    {
        get => _sortRecentFirst;
        private set
        {
            if (!SetProperty(ref _sortRecentFirst, value))
                return;

            OnPropertyChanged(nameof(SortDisplay));
            OnPropertyChanged(nameof(IsRecentSortActive));
            OnPropertyChanged(nameof(IsAlphabeticalSortActive));
            _showRecentSortCommand.RaiseCanExecuteChanged();
            _showAlphabeticalSortCommand.RaiseCanExecuteChanged();
            RebuildVisibleRows();
        }
    }

    public bool CanSortByRecent => _canSortByRecent;
    /// <summary>
    /// Recent order only takes effect when it was chosen and the filtered set has an unlocked stamp
    /// to put first.
    /// </summary>
    public bool IsRecentSortActive => SortRecentFirst && CanSortByRecent;
    public bool IsAlphabeticalSortActive => !IsRecentSortActive;
    public string SortDisplay => IsRecentSortActive ? "Recent first" : "A–Z";

    /// <summary>
    /// Clears the flag on the previous stamp before storing the new one, so at most one stamp set
    /// through here is marked selected; assigning the same stamp again only reasserts its flag and
    /// skips the airport rebuild.
    /// </summary>
    public CountryPassportStampItem? SelectedStamp
    {
        get => _selectedStamp;
        private set
        {
            if (ReferenceEquals(_selectedStamp, value))
            {
                if (value is not null)
                    value.IsSelected = true;
                return;
            }

            if (_selectedStamp is not null)
                _selectedStamp.IsSelected = false;

            if (!SetProperty(ref _selectedStamp, value))
                return;

            if (_selectedStamp is not null)
                _selectedStamp.IsSelected = true;

            OnPropertyChanged(nameof(HasSelectedStamp));
            OnPropertyChanged(nameof(HasNoSelectedStamp));
            RebuildVisibleAirports();
        }
    }

    public bool HasSelectedStamp => SelectedStamp is not null;
    public bool HasNoSelectedStamp => !HasSelectedStamp;
    public bool HasSelectedAirports => SelectedStamp is not null && VisibleAirports.Count > 0;
    public bool HasNoSelectedAirports => SelectedStamp is not null && VisibleAirports.Count == 0;

    /// <summary>
    /// With every airport shown it reads as "2 of 15 visited"; when a search hides some it reads as
    /// "3 of 15 shown · 1 visited".
    /// </summary>
    public string SelectedAirportCountDisplay
    {
        get
        {
            if (SelectedStamp is null)
                return CountryPassportText.Count(0, "airport");

            var visited = SelectedStamp.VisitedAirportCount;
            if (VisibleAirports.Count == SelectedStamp.Airports.Count)
                return $"{visited:N0} of {SelectedStamp.AvailableAirportCount:N0} visited";

            return $"{VisibleAirports.Count:N0} of {SelectedStamp.Airports.Count:N0} shown · {visited:N0} visited";
        }
    }

    public int TotalCount => _allStamps.Count;
    public int StampedCount => _allStamps.Count(stamp => stamp.IsUnlocked);
    /// <summary>
    /// Clamped at zero, so the locked count never goes negative.
    /// </summary>
    public int LockedCount => Math.Max(0, TotalCount - StampedCount);
    public int AirportCount => _catalog.Airports.Count;
    public int VisitedAirportCount => _allStamps.Sum(stamp => stamp.VisitedAirportCount);
    public bool HasStampedCountries => StampedCount > 0;
    /// <summary>
    /// For example 5 of 200 stamped gives 2.5, shown as "2.5%"; an empty catalog gives 0 instead of
    /// a division by zero.
    /// </summary>
    public double ProgressPercentage => TotalCount == 0 ? 0d : StampedCount * 100d / TotalCount;
    /// <summary>
    /// Before history loads, the stamped half is shown as a dash, since the counts come from the
    /// empty placeholder logbook.
    /// </summary>
    public string ProgressDisplay => IsInitialHistoryLoaded
        ? $"{StampedCount:N0} / {TotalCount:N0}"
        : $"— / {TotalCount:N0}";
    public string ProgressPercentageDisplay => IsInitialHistoryLoaded
        ? $"{ProgressPercentage:0.0}%"
        : "—";
    public string CollectionSummary => IsInitialHistoryLoaded
        ? $"{StampedCount:N0} of {CountryPassportText.Count(TotalCount, "destination")} stamped · {CountryPassportText.Count(VisitedAirportCount, "airport")} visited"
        : CountryPassportText.Count(TotalCount, "destination") + " · " +
          (IsInitialHistoryLoading
              ? "loading saved stamps…"
              : "saved stamps unavailable");

    public int VisibleStampCount { get; private set; }
    public bool HasVisibleStamps => VisibleStampCount > 0;
    public bool HasNoVisibleStamps => !HasVisibleStamps;

    /// <summary>
    /// Picks the stamp with the newest visit; before history loads it shows a loading or retry
    /// message in its place.
    /// </summary>
    public string LatestStampDisplay
    {
        get
        {
            if (!IsInitialHistoryLoaded)
                return IsInitialHistoryLoading
                    ? "Loading saved flight history…"
                    : "Saved flight history is unavailable. Reopen Profile to retry.";

            var latest = _allStamps
                .Where(stamp => stamp.LatestVisitedUtc.HasValue)
                .OrderByDescending(stamp => stamp.LatestVisitedUtc)
                .FirstOrDefault();
            return latest is null
                ? "Your first completed arrival starts the collection."
                : $"Latest stamp · {latest.CountryName} · {latest.LatestVisitedUtc!.Value.ToLocalTime():MMM d, yyyy}";
        }
    }

    public void Open() => Open(requestedSelection: null);

    /// <summary>
    /// Blank codes are ignored. A code that matches no stamp by exact string comparison still opens
    /// the passport, with the default selection.
    /// </summary>
    public void OpenCountry(string? countryCode)
    {
        if (string.IsNullOrWhiteSpace(countryCode))
            return;

        var requestedSelection = _allStamps.FirstOrDefault(stamp => stamp.CountryCode == countryCode);
        Open(requestedSelection);
    }

    /// <summary>
    /// Does nothing until CanOpen is true. The explicit code is set first so that the grid rebuilds
    /// started by the resets below keep the requested country; a null request clears it.
    /// </summary>
    private void Open(CountryPassportStampItem? requestedSelection)
    {
        if (!CanOpen)
            return;

        _explicitSelectedCountryCode = requestedSelection?.CountryCode;

        // Do not restore a stale search or stamped/locked-only filter from an
        // earlier visit: a newly opened passport should expose the complete
        // collection, recent first, by default.
        SearchText = string.Empty;
        Filter = CountryPassportFilter.All;
        SortRecentFirst = true;
        // Runs after the resets, so the default choice comes from the full, unfiltered grid in its
        // current order.
        SelectedStamp = requestedSelection ?? PreferredSelection(VisibleRows.SelectMany(row => row.Stamps));
        IsVisible = true;
    }

    public void Close()
    {
        IsVisible = false;
    }

    /// <summary>
    /// IsSyncing and SyncStatus both raise their own change notifications.
    /// </summary>
    public void SetSyncState(bool isSyncing, string status = "")
    {
        IsSyncing = isSyncing;
        SyncStatus = status;
    }

    /// <summary>
    /// Leaves both history flags false, which IsInitialHistoryUnavailable, CanOpen and the summary
    /// texts read as the failed state.
    /// </summary>
    public void SetInitialHistoryUnavailable(string status)
    {
        SetInitialHistoryState(isLoading: false, isLoaded: false);
        SetSyncState(false, status);
    }

    /// <summary>
    /// Stamps are rebuilt before the loaded state is set, so once CanOpen turns true the counts and
    /// lock states already match the logbook; later calls only rebuild and update the status.
    /// </summary>
    public void ApplyFlights(IEnumerable<Flight> flights)
    {
        RebuildFromFlights(flights);
        if (!IsInitialHistoryLoaded)
            SetInitialHistoryState(isLoading: false, isLoaded: true);
        SetSyncState(false, "Saved logbook loaded.");
    }

    /// <summary>
    /// Adds the player's own non-historic airlines that route through an
    /// airport. Coverage is capability data only; it never changes whether a
    /// destination has been physically unlocked.
    /// </summary>
    public void ApplyCareerAirlines(IEnumerable<Airline> airlines)
    {
        // For each canonical airport, airlines keyed by stable key or by trimmed name, matched
        // case-insensitively.
        var airlineByAirport = new Dictionary<string,
            Dictionary<string, CountryPassportCareerAirlineItem>>(StringComparer.OrdinalIgnoreCase);
        // Historic archive airlines and airlines without a name are skipped.
        foreach (var airline in airlines.Where(airline =>
            !airline.IsHistoricArchive && !string.IsNullOrWhiteSpace(airline.Name)))
        {
            var airlineKey = string.IsNullOrWhiteSpace(airline.StableKey)
                ? airline.Name.Trim()
                : airline.StableKey.Trim();
            var item = new CountryPassportCareerAirlineItem(
                airline.Name.Trim(),
                (int)airline.StarRating);

            // Records the airline at one route endpoint; blank codes are skipped and the rest are
            // turned into canonical ICAO form so they match the keys used for logbook arrivals.
            void AddAirport(string? airportCode)
            {
                if (string.IsNullOrWhiteSpace(airportCode))
                    return;

                var canonicalCode = ReviewedAirportCatalog.Current.CanonicalIcao(airportCode);
                if (!airlineByAirport.TryGetValue(
                        canonicalCode,
                        out var airportAirlines))
                {
                    airportAirlines = new Dictionary<string, CountryPassportCareerAirlineItem>(
                        StringComparer.OrdinalIgnoreCase);
                    airlineByAirport[canonicalCode] = airportAirlines;
                }

                // A reconstituted airline row must update its equal route row,
                // not add a second entry with the same identity.
                airportAirlines[airlineKey] = item;
            }

            // Both ends of each route count, and an airline serving an airport on several routes
            // still appears there once.
            foreach (var route in airline.Routes)
            {
                AddAirport(route.DepartureAirport);
                AddAirport(route.ArrivalAirport);
            }
        }

        // Each airport's list is sorted by star rating from highest down, then by name ignoring
        // case.
        _careerAirlinesByAirport = airlineByAirport.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<CountryPassportCareerAirlineItem>)pair.Value
                .Values
                .OrderByDescending(airline => airline.StarRating)
                .ThenBy(airline => airline.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .AsReadOnly(),
            StringComparer.OrdinalIgnoreCase);
        // Loaded coverage replaces an earlier unavailable state.
        _isCareerCoverageLoaded = true;
        _isCareerCoverageUnavailable = false;
        ApplyCareerCoverageToAirports();
    }

    /// <summary>
    /// Ignored once coverage has loaded, so a late failure signal cannot hide data that already
    /// arrived.
    /// </summary>
    public void SetCareerCoverageUnavailable()
    {
        if (_isCareerCoverageLoaded)
            return;

        _isCareerCoverageUnavailable = true;
        ApplyCareerCoverageToAirports();
    }

    /// <summary>
    /// When neither flag is set the airports keep their default coverage state. RebuildFromFlights
    /// calls this again because it creates new airport items, which would otherwise lose their
    /// coverage.
    /// </summary>
    private void ApplyCareerCoverageToAirports()
    {
        foreach (var airport in _allStamps.SelectMany(stamp => stamp.Airports))
        {
            if (_isCareerCoverageLoaded)
                airport.SetCareerAirlines(
                    _careerAirlinesByAirport.GetValueOrDefault(airport.IcaoCode) ??
                    Array.Empty<CountryPassportCareerAirlineItem>());
            else if (_isCareerCoverageUnavailable)
                airport.SetCareerCoverageUnavailable();
        }
    }

    /// <summary>
    /// Replaces every stamp and airport item on each call, so references to older items stop
    /// appearing in the collections.
    /// </summary>
    private void RebuildFromFlights(IEnumerable<Flight> flights)
    {
        var eligibleFlights = EligibleArrivals(flights).ToList();
        // Visit dates per canonical arrival airport, oldest first, so each airport item receives
        // its whole visit history.
        var visitsByAirport = eligibleFlights
            .GroupBy(
                flight => ReviewedAirportCatalog.Current.CanonicalIcao(flight.ArrivalAirport),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<DateTime>)group.Select(VisitDateUtc).OrderBy(date => date).ToList(),
                StringComparer.OrdinalIgnoreCase);

        var stamps = new List<CountryPassportStampItem>(_catalog.Countries.Count);
        foreach (var country in _catalog.Countries)
        {
            var airports = country.Airports
                .Select(airport => new CountryPassportAirportItem(
                    airport.IcaoCode,
                    airport.IataCode,
                    airport.Name,
                    airport.City,
                    airport.IsRouteEndpoint,
                    visitsByAirport.GetValueOrDefault(airport.IcaoCode) ?? Array.Empty<DateTime>()))
                .ToList();

            var stamp = new CountryPassportStampItem(
                country.Code,
                country.Name,
                airports,
                country.StampSeed,
                country.IllustrationSubject);
            // Each stamp's own command records it as the explicit choice and selects it, and opens
            // the passport if it is hidden; Open still refuses before history loads.
            stamp.SelectCommand = new RelayCommand(() =>
            {
                _explicitSelectedCountryCode = stamp.CountryCode;
                SelectedStamp = stamp;
                if (!IsVisible)
                    Open(stamp);
            });

            stamps.Add(stamp);
        }

        _allStamps = stamps;
        // Runs before the grid rebuild, so the new airport items carry coverage before they are
        // shown.
        ApplyCareerCoverageToAirports();
        RebuildPreview();
        RebuildVisibleRows();
        NotifyCollectionSummaryChanged();
    }

    /// <summary>
    /// An arrival counts only when the flight completed, did not end in a hull loss, was not
    /// diverted, has a non-blank arrival airport, and either has no authority landing summary or
    /// one that verified the arrival.
    /// </summary>
    internal static bool IsEligibleArrival(Flight flight) =>
        flight.IsCompleted &&
        flight.FailureTier != FlightFailureTier.HullLoss &&
        !flight.WasDiversion &&
        (flight.AuthorityLandingSummary is null || flight.AuthorityLandingSummary.ArrivalVerified) &&
        !string.IsNullOrWhiteSpace(flight.ArrivalAirport);

    /// <summary>
    /// Flights with the same identity, ignoring case, count once, and the copy with the latest
    /// visit date is kept.
    /// </summary>
    private static IEnumerable<Flight> EligibleArrivals(IEnumerable<Flight> flights) =>
        flights
            .Where(IsEligibleArrival)
            .GroupBy(FlightIdentity, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(VisitDateUtc).First());

    /// <summary>
    /// Uses the trimmed Id when one exists; otherwise joins number, departure, arrival and visit
    /// ticks with '|', so the same route flown at two different times stays two flights. Null parts
    /// join as empty text.
    /// </summary>
    private static string FlightIdentity(Flight flight)
    {
        if (!string.IsNullOrWhiteSpace(flight.Id))
            return flight.Id.Trim();

        return string.Join('|',
            flight.FlightNumber?.Trim(),
            flight.DepartureAirport?.Trim(),
            flight.ArrivalAirport?.Trim(),
            VisitDateUtc(flight).Ticks);
    }

    /// <summary>
    /// Prefers the actual arrival, then the scheduled arrival unless it is the default value, then
    /// the scheduled departure. Non-UTC values are converted, and DateTime treats Unspecified as
    /// local time here.
    /// </summary>
    private static DateTime VisitDateUtc(Flight flight)
    {
        var date = flight.ActualArrival ??
                   (flight.ScheduledArrival != default ? flight.ScheduledArrival : flight.ScheduledDeparture);
        return date.Kind == DateTimeKind.Utc ? date : date.ToUniversalTime();
    }

    /// <summary>
    /// Up to three unlocked stamps, most visits first, then most recent visit, then name ignoring
    /// case.
    /// </summary>
    private void RebuildPreview()
    {
        PreviewStamps.Clear();
        foreach (var stamp in _allStamps
                     .Where(stamp => stamp.IsUnlocked)
                     .OrderByDescending(stamp => stamp.VisitCount)
                     .ThenByDescending(stamp => stamp.LatestVisitedUtc)
                     .ThenBy(stamp => stamp.CountryName, StringComparer.OrdinalIgnoreCase)
                     .Take(PreviewStampCount))
        {
            PreviewStamps.Add(stamp);
        }

        OnPropertyChanged(nameof(HasPreviewStamps));
        OnPropertyChanged(nameof(IsPreviewEmpty));
    }

    /// <summary>
    /// Filter first, then search, then sort, then split into rows, then fix the selection, then
    /// refresh the airports.
    /// </summary>
    private void RebuildVisibleRows()
    {
        var query = _allStamps.AsEnumerable();
        query = Filter switch
        {
            CountryPassportFilter.Stamped => query.Where(stamp => stamp.IsUnlocked),
            CountryPassportFilter.Locked => query.Where(stamp => stamp.IsLocked),
            _ => query
        };

        var searchTokens = CountryPassportText.SearchTokens(SearchText);
        if (searchTokens.Count > 0)
            query = query.Where(stamp => stamp.MatchesSearch(searchTokens));

        // Recent-sort availability is judged on the filtered set before sorting, so
        // IsRecentSortActive below reflects the current filter and search.
        var filtered = query.ToList();
        SetCanSortByRecent(filtered.Any(stamp => stamp.IsUnlocked));

        // Recent order puts visited stamps first, newest visit first, and breaks ties by name. A–Z
        // order breaks name ties by country code, so the order stays fixed.
        query = IsRecentSortActive
            ? filtered
                .OrderByDescending(stamp => stamp.LatestVisitedUtc.HasValue)
                .ThenByDescending(stamp => stamp.LatestVisitedUtc)
                .ThenBy(stamp => stamp.CountryName, StringComparer.OrdinalIgnoreCase)
            : filtered
                .OrderBy(stamp => stamp.CountryName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(stamp => stamp.CountryCode, StringComparer.Ordinal);

        var orderedStamps = query.ToList();

        VisibleRows.Clear();
        for (var index = 0; index < orderedStamps.Count; index += StampsPerRow)
            VisibleRows.Add(new CountryPassportStampRow(orderedStamps.Skip(index).Take(StampsPerRow).ToList()));

        VisibleStampCount = orderedStamps.Count;
        OnPropertyChanged(nameof(VisibleStampCount));
        OnPropertyChanged(nameof(HasVisibleStamps));
        OnPropertyChanged(nameof(HasNoVisibleStamps));

        // When nothing is visible the selection is cleared, which also empties the airport list.
        if (orderedStamps.Count == 0)
            SelectedStamp = null;
        else
        {
            // The explicit choice wins whenever it is still visible; otherwise the current
            // selection stays if visible, and if not the preferred stamp is chosen.
            var requestedSelection = string.IsNullOrWhiteSpace(_explicitSelectedCountryCode)
                ? null
                : orderedStamps.FirstOrDefault(stamp =>
                    string.Equals(stamp.CountryCode, _explicitSelectedCountryCode, StringComparison.OrdinalIgnoreCase));
            if (requestedSelection is not null)
                SelectedStamp = requestedSelection;
            else if (SelectedStamp is null || !orderedStamps.Contains(SelectedStamp))
                SelectedStamp = PreferredSelection(orderedStamps);
        }

        // Always runs, because a search change can alter the airport filter even when the
        // selection, and so its setter, did not change.
        RebuildVisibleAirports();
    }

    private void RebuildVisibleAirports()
    {
        var airports = SelectedStamp?.Airports.AsEnumerable() ?? Enumerable.Empty<CountryPassportAirportItem>();
        var searchTokens = CountryPassportText.SearchTokens(SearchText);
        // When the search matches the country itself, all of its airports stay listed; otherwise
        // only airports matching the tokens are kept, with the country context index passed along.
        if (SelectedStamp is not null && searchTokens.Count > 0 && !SelectedStamp.MatchesCountryContext(searchTokens))
        {
            airports = airports.Where(airport =>
                airport.MatchesSearch(searchTokens, SelectedStamp.CountryContextSearchIndex));
        }

        // Visited airports come first, newest visit first, then city, name and ICAO code, so the
        // order is fully determined.
        var orderedAirports = airports
            .OrderByDescending(airport => airport.IsVisited)
            .ThenByDescending(airport => airport.LastVisitedUtc)
            .ThenBy(airport => airport.City, StringComparer.OrdinalIgnoreCase)
            .ThenBy(airport => airport.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(airport => airport.IcaoCode, StringComparer.Ordinal);

        VisibleAirports.Clear();
        foreach (var airport in orderedAirports)
            VisibleAirports.Add(airport);

        OnPropertyChanged(nameof(HasSelectedAirports));
        OnPropertyChanged(nameof(HasNoSelectedAirports));
        OnPropertyChanged(nameof(SelectedAirportCountDisplay));
    }

    /// <summary>
    /// Raises the derived sort properties and refreshes both sort commands only when availability
    /// actually changes.
    /// </summary>
    private void SetCanSortByRecent(bool value)
    {
        if (!SetProperty(ref _canSortByRecent, value))
            return;

        OnPropertyChanged(nameof(IsRecentSortActive));
        OnPropertyChanged(nameof(IsAlphabeticalSortActive));
        OnPropertyChanged(nameof(SortDisplay));
        _showRecentSortCommand.RaiseCanExecuteChanged();
        _showAlphabeticalSortCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Uses the same key order as the recent sort: the most recently visited stamp, or the first by
    /// name when none has a visit. It returns null for an empty input.
    /// </summary>
    private static CountryPassportStampItem? PreferredSelection(IEnumerable<CountryPassportStampItem> stamps)
    {
        return stamps
            .OrderByDescending(stamp => stamp.LatestVisitedUtc.HasValue)
            .ThenByDescending(stamp => stamp.LatestVisitedUtc)
            .ThenBy(stamp => stamp.CountryName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// These summary values are computed and have no setters, so every change to stamps or history
    /// state must raise them here.
    /// </summary>
    private void NotifyCollectionSummaryChanged()
    {
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(StampedCount));
        OnPropertyChanged(nameof(LockedCount));
        OnPropertyChanged(nameof(AirportCount));
        OnPropertyChanged(nameof(VisitedAirportCount));
        OnPropertyChanged(nameof(HasStampedCountries));
        OnPropertyChanged(nameof(ProgressPercentage));
        OnPropertyChanged(nameof(ProgressDisplay));
        OnPropertyChanged(nameof(ProgressPercentageDisplay));
        OnPropertyChanged(nameof(CollectionSummary));
        OnPropertyChanged(nameof(LatestStampDisplay));
    }

    /// <summary>
    /// Does nothing when both flags already hold the given values; otherwise it also refreshes
    /// CanOpen, the open command and all summary text that shows a loading or unavailable message.
    /// </summary>
    private void SetInitialHistoryState(bool isLoading, bool isLoaded)
    {
        if (_isInitialHistoryLoading == isLoading && _isInitialHistoryLoaded == isLoaded)
            return;

        _isInitialHistoryLoading = isLoading;
        _isInitialHistoryLoaded = isLoaded;
        OnPropertyChanged(nameof(IsInitialHistoryLoading));
        OnPropertyChanged(nameof(IsInitialHistoryLoaded));
        OnPropertyChanged(nameof(IsInitialHistoryUnavailable));
        OnPropertyChanged(nameof(CanOpen));
        OnPropertyChanged(nameof(IsPreviewEmpty));
        _openCommand.RaiseCanExecuteChanged();
        NotifyCollectionSummaryChanged();
    }
}
