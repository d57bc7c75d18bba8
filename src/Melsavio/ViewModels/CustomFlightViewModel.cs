/*
 * Drives a modal dialog where the signed-in user builds a one-off charter flight and pays a fixed
 * fee to append it to their roster. The user picks departure and destination airports from
 * searchable lists that put favorites first, then an aircraft whose range and airline fleet rules
 * cover the route. Changing either airport recomputes the great-circle distance, requalifies and
 * reorders the aircraft list, and may auto-select an aircraft. Before any fee is debited, creation
 * is written as a per-user intent to a static persisted dictionary, so a later attempt resumes the
 * same flight and operation id. ShowModal reloads such an intent into the pickers. Favorite
 * airport codes live in one set that updates every picker item and is saved through the favorites
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels
{
    /// <summary>
    /// View model for the custom-flight modal. CurrentUser and CurrentAirline must be assigned by
    /// the owner before ShowModal or the create command, because both the fleet rules and the fee
    /// debit read them.
    /// </summary>
    public class CustomFlightViewModel : ViewModelBase
    {
        private readonly IFlightService _flightService;
        private readonly IUserService _userService;
        private readonly IAirportFavoritesService _airportFavorites;
        /// <summary>
        /// One picker item per catalog airport, built once. Origin and destination option lists are
        /// filtered views of these same instances, so a favorite flag set here shows in both lists.
        /// </summary>
        private readonly List<AirportPickerItem> _airportItems;
        /// <summary>
        /// One picker item per catalog aircraft, reused on every refresh. RefreshAircraftOptions
        /// overwrites IsQualified and StatusText in place rather than creating new items.
        /// </summary>
        private readonly List<AircraftPickerItem> _aircraftItems;
        private bool _isVisible;
        private bool _isBusy;
        private Airport? _origin;
        private Airport? _destination;
        private bool _isOriginPickerOpen;
        private bool _isDestinationPickerOpen;
        private bool _isAircraftPickerOpen;
        private AircraftPickerItem? _selectedAircraft;
        private AirportPickerItem? _selectedOriginAirportItem;
        private AirportPickerItem? _selectedDestinationAirportItem;
        /// <summary>
        /// Compared case-insensitively, so "klax" and "KLAX" count as one favorite. It is empty
        /// while the constructor runs, so every airport item starts unpinned until
        /// SynchronizeFavoriteAirports applies the stored codes.
        /// </summary>
        private readonly HashSet<string> _favoriteAirportCodes = new(StringComparer.OrdinalIgnoreCase);
        private string _statusMessage = "";
        private string _originSearchText = "";
        private string _destinationSearchText = "";
        /// <summary>
        /// Flat charge per custom flight. It is checked against TotalEarnings before an intent is
        /// created and is passed to SpendEarningsAsync.
        /// </summary>
        public const decimal Fee = 1000;
        /// <summary>
        /// Static and keyed by user id, so every instance of this view model shares one pending
        /// intent per user. An entry present at ShowModal or create time means an earlier creation
        /// did not finish.
        /// </summary>
        private static readonly PersistedDictionary<CustomFlightCreationIntent> PendingCreations =
            new("custom-flight-creation-intents");

        public CustomFlightViewModel(IFlightService flightService, IUserService userService, IAirportFavoritesService airportFavorites)
        {
            _flightService = flightService;
            _userService = userService;
            _airportFavorites = airportFavorites;

            // The airport catalog must exist before the picker items are projected from it on the
            // next statement.
            Airports = BuildAirportCatalog();
            _airportItems = Airports
                .Select(a => new AirportPickerItem(a, _favoriteAirportCodes.Contains(a.IcaoCode), ToggleAirportFavorite))
                .ToList();
            OriginAirportOptions = new ObservableCollection<AirportPickerItem>();
            DestinationAirportOptions = new ObservableCollection<AirportPickerItem>();
            _aircraftItems = BuildAircraftCatalog()
                .Select(a => new AircraftPickerItem(a.Model, a.Category, a.RangeNm, SelectAircraft))
                .ToList();
            AircraftOptions = new ObservableCollection<AircraftPickerItem>();
            // Fills all three option lists once, so the pickers are populated before ShowModal is
            // ever called. With no route yet, every aircraft gets the "Select route" status.
            RefreshOriginAirportOptions();
            RefreshDestinationAirportOptions();
            RefreshAircraftOptions();

            CloseCommand = new RelayCommand(HideModal);
            CreateCommand = new AsyncRelayCommand(ExecuteCreateAsync);
            ToggleOriginPickerCommand = new RelayCommand(() => IsOriginPickerOpen = !IsOriginPickerOpen);
            ToggleDestinationPickerCommand = new RelayCommand(() => IsDestinationPickerOpen = !IsDestinationPickerOpen);
            ToggleAircraftPickerCommand = new RelayCommand(() => IsAircraftPickerOpen = !IsAircraftPickerOpen);
        }

        public IReadOnlyList<Airport> Airports { get; }
        public ObservableCollection<AirportPickerItem> OriginAirportOptions { get; }
        public ObservableCollection<AirportPickerItem> DestinationAirportOptions { get; }
        public ObservableCollection<AircraftPickerItem> AircraftOptions { get; }

        public User? CurrentUser { get; set; }
        public Airline? CurrentAirline { get; set; }

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set { if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(CanCreate)); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatusMessage)); }
        }

        public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

        public Airport? Origin
        {
            get => _origin;
            set { if (SetProperty(ref _origin, value)) { OnPropertyChanged(nameof(HasOrigin)); OnPropertyChanged(nameof(OriginPickerText)); PreviewChanged(); } }
        }

        public Airport? Destination
        {
            get => _destination;
            set { if (SetProperty(ref _destination, value)) { OnPropertyChanged(nameof(HasDestination)); OnPropertyChanged(nameof(DestinationPickerText)); PreviewChanged(); } }
        }

        public bool IsOriginPickerOpen
        {
            get => _isOriginPickerOpen;
            // Opening one airport picker closes the other and clears its search box. The explicit
            // refresh still runs when the search text was already empty and its setter therefore
            // did nothing.
            set { if (SetProperty(ref _isOriginPickerOpen, value) && value) { IsDestinationPickerOpen = false; OriginSearchText = ""; RefreshOriginAirportOptions(); } }
        }

        public bool IsDestinationPickerOpen
        {
            get => _isDestinationPickerOpen;
            set { if (SetProperty(ref _isDestinationPickerOpen, value) && value) { IsOriginPickerOpen = false; DestinationSearchText = ""; RefreshDestinationAirportOptions(); } }
        }

        public bool IsAircraftPickerOpen
        {
            get => _isAircraftPickerOpen;
            // Opening the aircraft picker closes both airport pickers. Its refresh passes no
            // selectDefault, so it never auto-picks an aircraft.
            set { if (SetProperty(ref _isAircraftPickerOpen, value) && value) { IsOriginPickerOpen = false; IsDestinationPickerOpen = false; RefreshAircraftOptions(); } }
        }

        public string OriginSearchText
        {
            get => _originSearchText;
            set { if (SetProperty(ref _originSearchText, value)) RefreshOriginAirportOptions(); }
        }

        public string DestinationSearchText
        {
            get => _destinationSearchText;
            set { if (SetProperty(ref _destinationSearchText, value)) RefreshDestinationAirportOptions(); }
        }

        public bool HasOrigin => Origin != null;
        public bool HasDestination => Destination != null;
        public bool HasAircraft => SelectedAircraft != null;
        public string OriginPickerText => Origin is { } o ? $"{o.IcaoCode}  {o.Name}" : "Select departure airport";
        public string DestinationPickerText => Destination is { } d ? $"{d.IcaoCode}  {d.Name}" : "Select destination airport";
        /// <summary>
        /// Until both airports are set and differ, this shows the route prompt even if an aircraft
        /// is still selected.
        /// </summary>
        public string AircraftPickerText => (!HasPreview) ? "Select a route first" : (SelectedAircraft?.Model ?? "Select aircraft");
        public AircraftPickerItem? SelectedAircraft
        {
            get => _selectedAircraft;
            set
            {
                if (SetProperty(ref _selectedAircraft, value))
                {
                    OnPropertyChanged(nameof(HasAircraft));
                    OnPropertyChanged(nameof(AircraftPickerText));
                    OnPropertyChanged(nameof(PreviewDisplay));
                    OnPropertyChanged(nameof(CanCreate));
                }
            }
        }

        /// <summary>
        /// Works as a one-shot trigger for list selection. A non-null value sets Origin and closes
        /// the picker, then the backing field is forced back to null and announced, so the list
        /// shows no highlight and the same airport can be chosen again.
        /// </summary>
        public AirportPickerItem? SelectedOriginAirportItem
        {
            get => _selectedOriginAirportItem;
            set
            {
                if (value == null)
                {
                    if (SetProperty(ref _selectedOriginAirportItem, null))
                        OnPropertyChanged(nameof(SelectedOriginAirportItem));
                    return;
                }

                SelectOriginAirport(value);
                _selectedOriginAirportItem = null;
                OnPropertyChanged(nameof(SelectedOriginAirportItem));
            }
        }

        public AirportPickerItem? SelectedDestinationAirportItem
        {
            get => _selectedDestinationAirportItem;
            set
            {
                if (value == null)
                {
                    if (SetProperty(ref _selectedDestinationAirportItem, null))
                        OnPropertyChanged(nameof(SelectedDestinationAirportItem));
                    return;
                }

                SelectDestinationAirport(value);
                _selectedDestinationAirportItem = null;
                OnPropertyChanged(nameof(SelectedDestinationAirportItem));
            }
        }

        /// <summary>
        /// Runs whenever Origin or Destination changes. It requalifies aircraft with auto-selection
        /// enabled, then raises every property derived from the route so the bindings refresh.
        /// </summary>
        private void PreviewChanged()
        {
            RefreshAircraftOptions(true);
            OnPropertyChanged(nameof(HasPreview));
            OnPropertyChanged(nameof(PreviewDisplay));
            OnPropertyChanged(nameof(AircraftPickerText));
            OnPropertyChanged(nameof(CanCreate));
        }
        /// <summary>
        /// ReferenceEquals works because the catalog holds one Airport object per ICAO code, so
        /// picking the same airport twice yields the same reference and no preview.
        /// </summary>
        public bool HasPreview => Origin != null && Destination != null && !ReferenceEquals(Origin, Destination);
        public string FeeDisplay => $"${Fee:N0}";
        /// <summary>
        /// CurrentUser is a plain auto-property that raises no change notice, which is why
        /// ShowModal raises BalanceDisplay itself.
        /// </summary>
        public string BalanceDisplay => $"Balance: {CurrentUser?.TotalEarnings ?? 0m:C0}";

        public string PreviewDisplay
        {
            get
            {
                if (!HasPreview) return "";
                // A distance of zero or less is treated as "unknown route" here, in aircraft
                // qualification, and in ExecuteCreateAsync.
                var dist = RouteDataLoader.GreatCircleNm(Origin!.IcaoCode, Destination!.IcaoCode);
                if (dist <= 0) return "Route distance unavailable for these airports";
                var t = RouteDataLoader.EstimateBlockTime(dist);
                // Hours come from TotalHours truncated, so a 26h 5m block time prints "26h 05m"
                // instead of wrapping to days. Example: 1234 nm with a block time of 2:05 prints
                // "1,234 nm  ·  2h 05m".
                return $"{dist:N0} nm  ·  {(int)t.TotalHours}h {t.Minutes:00}m";
            }
        }
        private bool HasPendingCreation => CurrentUser?.Id is { } userId
            && PendingCreations.ContainsKey(userId);
        /// <summary>
        /// With a pending intent, Create stays enabled even with no valid route or aircraft on
        /// screen, because ExecuteCreateAsync then resumes the stored flight instead of reading the
        /// pickers.
        /// </summary>
        public bool CanCreate => !IsBusy && (HasPendingCreation || (HasPreview && (SelectedAircraft?.IsQualified ?? false)));

        public ICommand CloseCommand { get; }
        public ICommand CreateCommand { get; }
        public ICommand ToggleOriginPickerCommand { get; }
        public ICommand ToggleDestinationPickerCommand { get; }
        public ICommand ToggleAircraftPickerCommand { get; }

        /// <summary>
        /// Resets every picker and selection first, then restores any pending intent over that
        /// blank state. The restore sets Origin and Destination, which triggers PreviewChanged and
        /// may auto-select an aircraft before the stored one replaces it.
        /// </summary>
        public void ShowModal()
        {
            Origin = null;
            Destination = null;
            IsOriginPickerOpen = false;
            IsDestinationPickerOpen = false;
            IsAircraftPickerOpen = false;
            OriginSearchText = "";
            DestinationSearchText = "";
            SelectedAircraft = null;
            RefreshAircraftOptions();
            StatusMessage = "";
            RestorePendingCreationDraft();
            // Raised explicitly because both depend on CurrentUser and the static pending store,
            // neither of which notifies.
            OnPropertyChanged(nameof(CanCreate));
            OnPropertyChanged(nameof(BalanceDisplay));
            IsVisible = true;
        }

        /// <summary>
        /// Only hides the dialog and closes pickers. The chosen route and aircraft are kept until
        /// the next ShowModal clears them.
        /// </summary>
        public void HideModal()
        {
            IsVisible = false;
            IsOriginPickerOpen = false;
            IsDestinationPickerOpen = false;
            IsAircraftPickerOpen = false;
            StatusMessage = "";
        }

        /// <summary>
        /// FlightCreated passes the whole updated schedule and FlightConfirmed passes the new
        /// flight from it. Both fire after HideModal, on success and when the flight is found
        /// already in the roster.
        /// </summary>
        public event Action<Schedule>? FlightCreated;
        public event Action<Flight>? FlightConfirmed;

        /// <summary>
        /// Merges two airport sources into one list keyed by ICAO code. Directory entries are added
        /// first and win; a major airport is added only when its code is still missing. Entries
        /// with a blank code or name are dropped, and the result is sorted by name, then code.
        /// </summary>
        private static IReadOnlyList<Airport> BuildAirportCatalog()
        {
            var airports = new Dictionary<string, Airport>(StringComparer.OrdinalIgnoreCase);

            foreach (var airport in AirportDirectory.Instance.GetAllAirports())
                AddAirport(airport);

            foreach (var airport in Airport.GetMajorAirports())
                AddAirport(airport);

            return airports.Values
                .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(a => a.IcaoCode, StringComparer.OrdinalIgnoreCase)
                .ToList();

            void AddAirport(Airport airport)
            {
                if (string.IsNullOrWhiteSpace(airport.IcaoCode) || string.IsNullOrWhiteSpace(airport.Name))
                    return;

                if (!airports.ContainsKey(airport.IcaoCode))
                    airports[airport.IcaoCode] = airport;
            }
        }

        private void SelectOriginAirport(AirportPickerItem item)
        {
            Origin = item.Airport;
            IsOriginPickerOpen = false;
            OriginSearchText = "";
        }

        private void SelectDestinationAirport(AirportPickerItem item)
        {
            Destination = item.Airport;
            IsDestinationPickerOpen = false;
            DestinationSearchText = "";
        }

        /// <summary>
        /// Toggles a pin and then persists the whole set. Unpinning always succeeds. Pinning stops
        /// with a status message once the set holds MaxFavoriteAirports codes, leaving items and
        /// storage untouched.
        /// </summary>
        private async void ToggleAirportFavorite(AirportPickerItem item)
        {
            if (_favoriteAirportCodes.Contains(item.IcaoCode))
            {
                _favoriteAirportCodes.Remove(item.IcaoCode);
            }
            else
            {
                if (_favoriteAirportCodes.Count >= AirportFavoritesService.MaxFavoriteAirports)
                {
                    StatusMessage = $"You can pin up to {AirportFavoritesService.MaxFavoriteAirports} airports.";
                    return;
                }
                _favoriteAirportCodes.Add(item.IcaoCode);
            }

            // Updates every item with that code, not only the clicked one, and then rebuilds both
            // option lists so the pinned airport moves to the top or back into name order.
            foreach (var pickerItem in _airportItems.Where(x => string.Equals(x.IcaoCode, item.IcaoCode, StringComparison.OrdinalIgnoreCase)))
                pickerItem.IsFavorite = _favoriteAirportCodes.Contains(item.IcaoCode);

            RefreshOriginAirportOptions();
            RefreshDestinationAirportOptions();

            // The in-memory set and the UI are already updated before saving. A failed save is
            // swallowed, so the pin stays on screen for this session.
            try
            {
                await _airportFavorites.SaveAsync(_favoriteAirportCodes);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the cached favorites at once, then starts a background refresh without awaiting
        /// it; the refresh may replace the set again when it completes.
        /// </summary>
        public void SynchronizeFavoriteAirports()
        {
            ApplyFavoriteAirportCodes(_airportFavorites.GetCachedFavorites());
            _ = RefreshFavoriteAirportsAsync();
        }

        /// <summary>
        /// Gives the service ten seconds. The result is applied through the UI dispatcher because
        /// it repopulates bound ObservableCollections. A timeout or error leaves the cached set in
        /// place.
        /// </summary>
        private async Task RefreshFavoriteAirportsAsync()
        {
            try
            {
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                var codes = await _airportFavorites.RefreshAsync(timeout.Token);
                await Dispatcher.UIThread.InvokeAsync(() => ApplyFavoriteAirportCodes(codes));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the whole favorite set with the given codes and resyncs every picker item. The
        /// pin limit is not applied here.
        /// </summary>
        private void ApplyFavoriteAirportCodes(IEnumerable<string> codes)
        {
            _favoriteAirportCodes.Clear();
            foreach (var code in codes)
                _favoriteAirportCodes.Add(code);

            foreach (var item in _airportItems)
                item.IsFavorite = _favoriteAirportCodes.Contains(item.IcaoCode);

            RefreshOriginAirportOptions();
            RefreshDestinationAirportOptions();
        }

        /// <summary>
        /// Clicks on unqualified aircraft are ignored, so SelectedAircraft is only set from this
        /// path when the aircraft covers the route and is allowed.
        /// </summary>
        private void SelectAircraft(AircraftPickerItem item)
        {
            if (!item.IsQualified) return;
            SelectedAircraft = item;
            IsAircraftPickerOpen = false;
        }

        private void RefreshOriginAirportOptions() => RefreshAirportOptions(OriginAirportOptions, OriginSearchText);
        private void RefreshDestinationAirportOptions() => RefreshAirportOptions(DestinationAirportOptions, DestinationSearchText);

        /// <summary>
        /// Rebuilds the target list from all airport items. The search text is lowercased and split
        /// on spaces, and an item matches only if its SearchIndex contains every term, using an
        /// ordinal comparison. For example, "new york" requires both "new" and "york". Pinned
        /// airports sort first, then by name, then by code; empty search lists everything.
        /// </summary>
        private void RefreshAirportOptions(ObservableCollection<AirportPickerItem> target, string searchText)
        {
            target.Clear();

            var terms = (searchText ?? "").Trim().ToLowerInvariant()
                .Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

            IEnumerable<AirportPickerItem> source = _airportItems;
            if (terms.Length > 0)
            {
                source = source.Where(item =>
                    terms.All(term => item.SearchIndex.Contains(term, StringComparison.Ordinal)));
            }

            foreach (var item in source
                .OrderByDescending(item => item.IsFavorite)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.IcaoCode, StringComparer.OrdinalIgnoreCase))
            {
                target.Add(item);
            }
        }

        /// <summary>
        /// Recomputes each aircraft's qualification and status for the current route, then rebuilds
        /// AircraftOptions. An aircraft qualifies when the distance is known, its range reaches the
        /// distance, and the airline fleet rules allow it. The list puts qualified aircraft first,
        /// each group ordered by ascending range.
        /// </summary>
        private void RefreshAircraftOptions(bool selectDefault = false)
        {
            var dist = CurrentRouteDistanceNm();
            AircraftOptions.Clear();

            foreach (var item in _aircraftItems)
            {
                // The fleet check prefers the airline's stable key and falls back to the user's
                // current airline id. The route codes are null when an airport is unset.
                var allowed = AirlineFleets.IsRouteAircraftAllowed(
                    CurrentAirline?.StableKey ?? CurrentUser?.CurrentAirlineId,
                    CurrentAirline?.Id,
                    Origin?.IcaoCode,
                    Destination?.IcaoCode,
                    item.Model);
                // Example: at 2300 nm an allowed Embraer E175 (2200 nm range) gets "Needs 2,300
                // nm", while an allowed E190 (2450) qualifies and shows "In range".
                item.IsQualified = dist > 0 && item.RangeNm >= dist && allowed;
                item.StatusText = dist <= 0
                    ? "Select route"
                    : !allowed
                        ? "Not available for this route"
                        : item.IsQualified ? "In range" : $"Needs {dist:N0} nm";
            }

            foreach (var item in _aircraftItems
                .OrderByDescending(x => x.IsQualified)
                .ThenBy(x => x.RangeNm)
                .ThenBy(x => x.Model, StringComparer.OrdinalIgnoreCase))
            {
                AircraftOptions.Add(item);
            }

            // With no usable route any selection is dropped, which also makes CanCreate false
            // unless an intent is pending.
            if (dist <= 0)
            {
                SelectedAircraft = null;
                return;
            }

            // Keep a qualified selection; only a fresh preview (selectDefault) auto-fills.
            if (SelectedAircraft?.IsQualified ?? false) return;
            if (!selectDefault) return;

            // Prefer the recommended aircraft for this distance, falling back to the
            // first in-range aircraft if the recommendation isn't available here.
            var recommended = RouteDataLoader.PickAircraftForDistance(dist, RouteDataLoader.StableHash(Origin!.IcaoCode + "|" + Destination!.IcaoCode));
            // Picks the recommended model only if it is qualified here. Otherwise it takes the
            // first qualified item, which after sorting is the shortest-range in-range aircraft.
            // It stays null when nothing qualifies.
            var pick = AircraftOptions.FirstOrDefault(x => x.IsQualified && string.Equals(x.Model, recommended, StringComparison.OrdinalIgnoreCase))
                       ?? AircraftOptions.FirstOrDefault(x => x.IsQualified);
            SelectedAircraft = pick;
        }

        /// <summary>
        /// Returns 0 for an incomplete or same-airport route, matching the HasPreview rule, so
        /// callers can test a single value for "no route".
        /// </summary>
        private int CurrentRouteDistanceNm()
        {
            if (Origin == null || Destination == null || ReferenceEquals(Origin, Destination))
                return 0;
            return RouteDataLoader.GreatCircleNm(Origin.IcaoCode, Destination.IcaoCode);
        }

        /// <summary>
        /// Fixed aircraft catalog of model, category and range in nautical miles. The range is
        /// compared directly against the great-circle distance to qualify each aircraft.
        /// </summary>
        private static IReadOnlyList<(string Model, string Category, int RangeNm)> BuildAircraftCatalog()
        {
            return new List<(string Model, string Category, int RangeNm)>
            {
                ("DHC-6 Twin Otter", "Regional turboprop", 750),
                ("ATR 72-600", "Regional turboprop", 825),
                ("DHC-8-400", "Regional turboprop", 1100),
                ("Boeing 717-200", "Regional jet", 2060),
                ("Embraer E175", "Regional jet", 2200),
                ("Embraer E190", "Regional jet", 2450),
                ("Boeing 737-700", "Narrowbody", 3300),
                ("Boeing 737-800", "Narrowbody", 3115),
                ("Boeing 737-900", "Narrowbody", 3200),
                ("Boeing 737-900ER", "Narrowbody", 3200),
                ("Boeing 737 MAX 8", "Narrowbody", 3550),
                ("Boeing 737 MAX 9", "Narrowbody", 3550),
                ("Airbus A220-300", "Narrowbody", 3400),
                ("Airbus A319", "Narrowbody", 3750),
                ("Airbus A320", "Narrowbody", 3300),
                ("Airbus A320neo", "Narrowbody", 3500),
                ("Airbus A321", "Narrowbody", 3200),
                ("Airbus A321neo", "Narrowbody", 4000),
                ("Boeing 757-200", "Narrowbody", 3900),
                ("Boeing 767-300", "Widebody", 6000),
                ("Boeing 767-300ER", "Widebody", 5980),
                ("Boeing 767-400ER", "Widebody", 5625),
                ("Airbus A330-200", "Widebody", 7250),
                ("Airbus A330-300", "Widebody", 6350),
                ("Airbus A330-900", "Widebody", 7200),
                ("Airbus A340-300", "Widebody", 7400),
                ("Boeing 777-200ER", "Widebody", 7065),
                ("Boeing 777-200LR", "Widebody", 8555),
                ("Boeing 777-300ER", "Widebody", 7370),
                ("Boeing 787-8", "Widebody", 7355),
                ("Boeing 787-9", "Widebody", 7635),
                ("Boeing 787-10", "Widebody", 6430),
                ("Airbus A350-900", "Widebody", 8100),
                ("Airbus A350-1000", "Widebody", 8700),
                ("Boeing 747-8", "Widebody", 7730),
                ("Airbus A380-800", "Widebody", 8200),
            };
        }

        /// <summary>
        /// Creates or resumes the custom flight. A new attempt validates the route, aircraft and
        /// funds, builds the flight and saves it as an intent before any money moves. Every attempt
        /// then checks whether the flight is already in the roster, aligns its airline with the
        /// schedule, rechecks fleet rules, debits the fee with the intent's operation id, saves the
        /// receipt id, appends the flight and clears the intent. Any exception ends as a status
        /// message.
        /// </summary>
        private async Task ExecuteCreateAsync()
        {
            var userId = CurrentUser?.Id;
            if (userId == null)
                return;

            CustomFlightCreationIntent? intent = null;
            IsBusy = true;
            StatusMessage = "Creating flight...";
            try
            {
                // If the recovery store failed to load, the run stops before reading or creating
                // an intent, so no second flight or fee is started over an unreadable record.
                if (PendingCreations.LoadFailed)
                    throw new System.IO.IOException("The custom-flight recovery record is damaged. Contact support before trying again; no new fee was charged.");

                // A stored intent takes priority over the pickers. Its flight is resumed unchanged
                // and the on-screen route and aircraft are not read.
                if (!PendingCreations.TryGetValue(userId, out intent))
                {
                    if (!HasPreview)
                        return;
                    var originIcao = Origin!.IcaoCode;
                    var destinationIcao = Destination!.IcaoCode;
                    var distanceNm = RouteDataLoader.GreatCircleNm(originIcao, destinationIcao);
                    if (distanceNm <= 0)
                    {
                        StatusMessage = "❌ Couldn't resolve a route between those airports.";
                        return;
                    }

                    var aircraftType = SelectedAircraft?.Model;
                    if (string.IsNullOrWhiteSpace(aircraftType))
                    {
                        StatusMessage = "Select an aircraft for this route.";
                        return;
                    }

                    // Funds are checked against freshly loaded user data, not the cached
                    // CurrentUser. This check only happens when building a new intent.
                    var user = await _userService.GetUserAsync(userId);
                    if (user == null || user.TotalEarnings < Fee)
                    {
                        StatusMessage = $"❌ Not enough funds. A custom flight costs {FeeDisplay}.";
                        return;
                    }

                    var blockTime = RouteDataLoader.EstimateBlockTime(distanceNm);
                    // The random number is in 100 to 999. It is drawn once and stored in the
                    // intent, so a resumed attempt keeps the same flight number.
                    var callsign = CallsignService.Build(CurrentAirline?.IcaoCode, CurrentAirline?.Id, null,
                        Random.Shared.Next(100, 1000));
                    var newFlight = new Flight
                    {
                        Id = Guid.NewGuid().ToString(),
                        UserId = userId,
                        AirlineId = CurrentAirline?.StableKey ?? CurrentUser?.CurrentAirlineId,
                        OperatorIcao = CurrentAirline?.IcaoCode,
                        EmployerId = CurrentAirline?.EmployerId,
                        ServiceType = CurrentAirline?.OperationType == AirlineOperationType.Cargo ? "cargo" : "passenger",
                        MissionType = "charter",
                        IsGuestContractFlight = CurrentUser?.IsActiveContractGigFor(CurrentAirline?.StableKey) == true,
                        IsCustomFlight = true,
                        RewardStarTierOverride = CurrentUser?.IsActiveContractGigFor(CurrentAirline?.StableKey) == true
                            ? (int?)CurrentUser.EmployerTier : null,
                        FlightNumber = callsign,
                        DepartureAirport = originIcao,
                        ArrivalAirport = destinationIcao,
                        AircraftType = aircraftType,
                        ScheduledDeparture = DateTime.UtcNow,
                        ScheduledDuration = blockTime,
                        Distance = distanceNm,
                        Status = FlightStatus.Scheduled
                    };
                    newFlight.ScheduledArrival = newFlight.ScheduledDeparture.Add(blockTime);

                    // The operation id is "custom_" plus the flight GUID without dashes, 32 hex
                    // characters. It is what SpendEarningsAsync and AppendCustomFlightAsync
                    // receive on this and any resumed attempt.
                    intent = new CustomFlightCreationIntent
                    {
                        UserId = userId,
                        OperationId = "custom_" + newFlight.Id.Replace("-", string.Empty),
                        Flight = newFlight,
                        CreatedAtUtc = DateTime.UtcNow
                    };
                    // Saved before the debit. If saving fails, SavePendingIntent throws, and the
                    // run ends without charging.
                    SavePendingIntent(intent);
                }

                // Guards resumed intents whose stored record lacks the fields the later steps rely
                // on.
                if (intent == null || intent.Flight == null
                    || string.IsNullOrWhiteSpace(intent.OperationId)
                    || string.IsNullOrWhiteSpace(intent.Flight.Id))
                    throw new System.IO.InvalidDataException("The pending custom-flight recovery record is incomplete.");

                // Checked before charging. If an earlier attempt already appended this flight id,
                // the intent is cleared and success is reported without a new debit or append.
                var preDebitSchedule = await _flightService.GetCurrentScheduleAsync(userId);
                if (preDebitSchedule?.Flights.Any(f => string.Equals(f.Id, intent.Flight.Id, StringComparison.OrdinalIgnoreCase)) == true)
                {
                    TryClearPendingIntent(userId);
                    StatusMessage = "✅ Custom flight is already in your roster.";
                    HideModal();
                    FlightCreated?.Invoke(preDebitSchedule);
                    FlightConfirmed?.Invoke(preDebitSchedule.Flights.First(f => string.Equals(f.Id, intent.Flight.Id, StringComparison.OrdinalIgnoreCase)));
                    return;
                }
                var flight = intent.Flight;
                // The schedule's airline wins over the current airline. When they differ, the
                // flight is moved to that airline, its star-tier override is dropped, and the
                // change is saved before continuing.
                var targetAirlineId = preDebitSchedule?.AirlineId
                    ?? CurrentAirline?.StableKey ?? CurrentUser?.CurrentAirlineId;
                if (!string.IsNullOrWhiteSpace(targetAirlineId) && !string.Equals(flight.AirlineId, targetAirlineId, StringComparison.OrdinalIgnoreCase))
                {
                    flight.AirlineId = targetAirlineId;
                    flight.RewardStarTierOverride = null;
                    intent.Flight = flight;
                    SavePendingIntent(intent);
                }
                if (!AirlineFleets.IsRouteAircraftAllowed(
                    flight.AirlineId, null, flight.DepartureAirport, flight.ArrivalAirport, flight.AircraftType))
                {
                    // The intent is discarded only if no fee receipt was recorded yet. A flight
                    // that was already charged keeps its intent.
                    if (string.IsNullOrWhiteSpace(flight.CustomFlightFeeReceiptId))
                        TryClearPendingIntent(userId);
                    throw new InvalidOperationException("The selected aircraft is not compatible with this route.");
                }
                var debit = await _userService.SpendEarningsAsync(
                    userId,
                    Fee,
                    "custom-flight-fee",
                    intent.OperationId);
                // Persist the fee receipt id on the flight.
                flight.CustomFlightFeeReceiptId = debit;
                // Persist the final receipt id and exact flight body. If this later
                // process launch retries, the append operation and formerly generated
                // callsign are reused instead of double-charging or changing identity.
                intent.Flight = flight;
                SavePendingIntent(intent);
                // The intent is cleared only after the append returns. A failure here leaves it
                // stored with the receipt id, and the next attempt resumes from it.
                var schedule = await _flightService.AppendCustomFlightAsync(
                    userId,
                    flight,
                    intent.OperationId);
                TryClearPendingIntent(userId);

                StatusMessage = "✅ Custom flight added to the end of your roster.";
                HideModal();
                FlightCreated?.Invoke(schedule);
                // First throws if the returned schedule lacks the flight id; that lands in the
                // catch with the intent already cleared.
                FlightConfirmed?.Invoke(schedule.Flights.First(f => string.Equals(f.Id, flight.Id, StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception ex)
            {
                // The message depends on whether an intent is still stored for this user, telling
                // the user either to retry the pending flight or that creation failed outright.
                StatusMessage = PendingCreations.ContainsKey(userId)
                    ? $"❌ Couldn't finish the flight. Retry is safe: the same fee receipt will be reused, so it cannot charge twice. ({ex.Message})"
                    : $"❌ Couldn't create the flight: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
                OnPropertyChanged(nameof(CanCreate));
            }
        }

        /// <summary>
        /// Fills the pickers from a stored intent's flight. An airport code missing from the
        /// catalog leaves that side null, and an unknown aircraft model keeps whatever
        /// auto-selection the route produced.
        /// </summary>
        private void RestorePendingCreationDraft()
        {
            if (CurrentUser?.Id is not { } userId
                || !PendingCreations.TryGetValue(userId, out var intent) || intent?.Flight == null)
                return;

            Origin = Airports.FirstOrDefault(a => string.Equals(a.IcaoCode, intent.Flight.DepartureAirport, StringComparison.OrdinalIgnoreCase));
            Destination = Airports.FirstOrDefault(a => string.Equals(a.IcaoCode, intent.Flight.ArrivalAirport, StringComparison.OrdinalIgnoreCase));
            var aircraft = _aircraftItems.FirstOrDefault(a =>
                string.Equals(a.Model, intent.Flight.AircraftType, StringComparison.OrdinalIgnoreCase));
            if (aircraft != null)
                SelectedAircraft = aircraft;
            StatusMessage = "A previous custom flight is pending. Retry to finish it using the same fee receipt.";
        }

        /// <summary>
        /// Writes the intent under its user id and turns a failed save into an IOException. This
        /// stops ExecuteCreateAsync before it reaches the next irreversible step.
        /// </summary>
        private static void SavePendingIntent(CustomFlightCreationIntent intent)
        {
            PendingCreations[intent.UserId] = intent;
            if (PendingCreations.LastSaveFailed)
                throw new System.IO.IOException("The custom-flight recovery record could not be saved.");
        }

        /// <summary>
        /// Returns true only when the entry is gone and the store reports the save succeeded.
        /// </summary>
        private static bool TryClearPendingIntent(string userId)
        {
            PendingCreations.Remove(userId);
            return !PendingCreations.LastSaveFailed && !PendingCreations.ContainsKey(userId);
        }
    }
}
