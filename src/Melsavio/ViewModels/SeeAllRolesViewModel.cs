/*
 * Backs the modal where a pilot browses airlines, filters and sorts them, and turns a choice into
 * a job application, a networking retry, a contract gig or a trip to the Store. LoadAirlinesAsync
 * fills AllAirlines, RecomputeLocks writes per-viewer flags onto each airline, and FilterAirlines
 * rebuilds FilteredAirlines from the country, rating, search, historic, eligibility and operation
 * filters before ApplySorting reorders it. Successful actions re-read the user through
 * IUserService, persist changes, assign CurrentUser and raise UserUpdated so the host can adopt
 * the saved state. All dialogs share the single ResultModal state, whose stored airline and flags
 * let a later confirm command resume the interrupted action. The operation-type filter is also
 * saved server-side, guarded by a version counter and a one-permit semaphore.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Melsavio.Models;
using Melsavio.Services;
using System.ComponentModel;
using System.Windows.Input;
using System.Threading;

namespace Melsavio.ViewModels
{
    /// <summary>
    /// Holds in-memory copies of the airline list and the current user. Anything that must persist
    /// is written through the injected services before these copies are replaced.
    /// </summary>
    public class SeeAllRolesViewModel : ViewModelBase
    {
        private readonly IAirlineService _airlineService;
        private readonly IUserService _userService;
        private readonly IEmailService _emailService;
        private readonly IAirlineLogoService _airlineLogoService;
        private readonly IStoreService _storeService;
        private readonly IFlightService _flightService;
        private readonly ICareerService _careerService;
        private readonly ICareerAuthorityService _careerAuthorityService;
        /// <summary>
        /// One permit, so recruiting-preference saves run one at a time and their server calls and
        /// write-backs never interleave when the operation filter changes quickly.
        /// </summary>
        private readonly SemaphoreSlim _recruitingPreferenceSaveGate = new(1, 1);
        /// <summary>
        /// Bumped on every operation-filter change and on SetCurrentUser. A save compares the
        /// number it started with against this value and drops its work if they differ. Example:
        /// picking Cargo (version 3) then Passenger (version 4) makes the Cargo save return without
        /// applying anything.
        /// </summary>
        private int _recruitingPreferenceVersion;
        private bool _isVisible;
        private string _selectedCountry = "All";
        /// <summary>
        /// "All" is the first Ratings entry, and FilterAirlines treats it as no star filter.
        /// </summary>
        private string _selectedRating = "All";
        private string _selectedOperationType = "All";
        /// <summary>
        /// Default order is the Rating column descending, so the highest star tier is listed first.
        /// </summary>
        private string _sortColumn = "Rating";
        private bool _sortAscending = false;
        private bool _isApplying = false;
        private string _applicationStatus = "";
        private bool _isCountryDropdownOpen = false;
        private string _searchText = "";
        private string _countrySearchText = "";

        /// <summary>
        /// The one dialog state used by every result, low-odds warning and cooldown prompt. Setting
        /// it to Hidden closes the dialog and drops any pending airline it carried.
        /// </summary>
        private AirlineApplicationModalState _resultModal
            = AirlineApplicationModalState.Hidden;

        private User? _currentUser;
        private bool _showEligibleOnly = false; // default: show ALL airlines, not just eligible ones
        private bool _showHistoricOnly = false;

        // Contractor gig: leg count picker for the in-modal selector.
        private int _contractorLegs = 1;
        /// <summary>
        /// Visibility of the contractor leg picker, tracked apart from ResultModal.
        /// </summary>
        private bool _contractorModalVisible = false;
        /// <summary>
        /// Pack id used when an airline is in RouteLevelArchiveAirlineIds but none of its routes
        /// supplies its own archive pack id. It is also a key in HistoricRouteProductNameFor.
        /// </summary>
        private const string ConcordeArchiveRoutePackId = "archive_concorde";
        /// <summary>
        /// Airlines treated as having route-level archive content even when none of their loaded
        /// routes is an archive route. Matched case-insensitively against both Airline.Id and
        /// Airline.IcaoCode.
        /// </summary>
        private static readonly HashSet<string> RouteLevelArchiveAirlineIds = new(StringComparer.OrdinalIgnoreCase)
        {
            "BA",
            "BAW",
            "AF",
            "AFR",
        };
        /// <summary>
        /// Set by OpenContractorGig and read by ConfirmContractorGigAsync. ShowModal and HideModal
        /// clear it, so a reopened modal never confirms a gig for an airline chosen earlier.
        /// </summary>
        private Airline? _contractorTargetAirline;

        // Searchable country dropdown: bindable collection of options, the open flag, plus the
        // search text from the country search box (to filter the dropdown list).
        public bool IsCountryDropdownOpen
        {
            get => _isCountryDropdownOpen;
            set => SetProperty(ref _isCountryDropdownOpen, value);
        }
        /// <summary>
        /// Rebuilt by BuildCountryOptions from the loaded airlines. An IsSelected change on any
        /// option reaches OnCountrySelectionChanged, which refilters the airline list.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<CountryOption> CountryOptions { get; }
        // Filtered view of country options based on (CountrySearchText ?? "").Trim().ToLowerInvariant()
        public System.Collections.ObjectModel.ObservableCollection<CountryOption> FilteredCountryOptions { get; }
        // Shows "All" when nothing selected; one name when exactly one; "N selected" when many
        public string CountryDropdownText
        {
            get
            {
                // Recomputed from the IsSelected flags on every read. OnCountrySelectionChanged
                // raises the change notice so bindings re-read it.
                var selected = CountryOptions.Where(c => c.IsSelected).ToList();
                if (!selected.Any()) return "All";
                if (selected.Count == 1) return selected.First().Name;
                return $"{selected.Count} selected";
            }
        }

        public SeeAllRolesViewModel(
            IAirlineService airlineService,
            IUserService userService,
            IEmailService emailService,
            IAirlineLogoService airlineLogoService,
            IStoreService storeService,
            IFlightService flightService,
            ICareerService careerService,
            ICareerAuthorityService careerAuthorityService)
        {
            _airlineService = airlineService;
            _userService = userService;
            _emailService = emailService;
            _airlineLogoService = airlineLogoService;
            _storeService = storeService;
            _flightService = flightService;
            _careerService = careerService;
            _careerAuthorityService = careerAuthorityService;

            AllAirlines = new ObservableCollection<Airline>();
            FilteredAirlines = new ObservableCollection<Airline>();
            // Keeps HasNoRoleResults current. FilterAirlines and ApplySorting clear and re-add
            // items, and every such change raises the notice.
            FilteredAirlines.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoRoleResults));
            Countries = new ObservableCollection<string>();
            Ratings = new ObservableCollection<string>();
            OperationTypes = new ObservableCollection<string>();
            CountryOptions = new System.Collections.ObjectModel.ObservableCollection<CountryOption>();
            FilteredCountryOptions = new System.Collections.ObjectModel.ObservableCollection<CountryOption>();

            ToggleCountryDropdownCommand = new RelayCommand(ExecuteToggleCountryDropdown);
            CloseModalCommand = new RelayCommand(ExecuteCloseModal);
            SortCommand = new RelayCommand<string>(ExecuteSort);
            ApplyToAirlineCommand = new AsyncRelayCommand<Airline>(ExecuteApplyToAirlineAsync);
            UseContractGigCommand = new RelayCommand<Airline>(OpenContractorGig);
            ConfirmContractorGigCommand = new AsyncRelayCommand(ConfirmContractorGigAsync);
            // The increment and decrement commands go through the ContractorLegs setter, which
            // clamps the value. Repeated presses therefore stop at 1 and at the owned leg count.
            CancelContractorGigCommand = new RelayCommand(() => ContractorModalVisible = false);
            IncrementContractorLegsCommand = new RelayCommand(() => ContractorLegs += 1);
            DecrementContractorLegsCommand = new RelayCommand(() => ContractorLegs -= 1);
            OpenHistoricStoreCommand = new RelayCommand<Airline>(ExecuteOpenHistoricStore);
            ShowAirlineRoutesCommand = new AsyncRelayCommand<Airline>(ExecuteShowAirlineRoutesAsync);
            CloseResultCommand = new RelayCommand(CloseResultModal);
            DismissResultCommand = new RelayCommand(ExecuteResultPrimary);
            ConfirmLowOddsApplicationCommand = new AsyncRelayCommand(ConfirmLowOddsApplicationAsync);
            SkipCooldownCommand = new AsyncRelayCommand(ExecuteSkipCooldownAsync);

            // Filter choices are filled synchronously. Airline loading starts without being
            // awaited, so the lists fill when the service returns and the constructor does not
            // wait on it.
            SetupFilters();
            try { _ = LoadAirlinesAsync(); }
            catch (Exception) { /* non-fatal; exceptions inside LoadAirlinesAsync already swallowed */ }
        }


        // Fires when apply/networking persists a new pilot state, so the dashboard
        // can adopt the returned user without reloading it from storage.
        public event Action<User>? UserUpdated;
        // "Check Inbox" chosen from the application-received modal.
        public event Action? CheckInboxRequested;

        /// <summary>
        /// The two capability flags depend on the user, so their change notices are raised only
        /// when the user reference actually changes.
        /// </summary>
        public User? CurrentUser
        {
            get => _currentUser;
            set
            {
                if (SetProperty(ref _currentUser, value))
                {
                    OnPropertyChanged(nameof(CanUseNetworking));
                    OnPropertyChanged(nameof(CanUseContractGig));
                }
            }
        }

        // Fires when the user chooses to open the Store. The host opens the
        // modal with this filter selected.
        public event Action<string>? StoreRequested;
        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        public string SelectedCountry
        {
            get => _selectedCountry;
            set
            {
                SetProperty(ref _selectedCountry, value);
                FilterAirlines();
            }
        }

        /// <summary>
        /// Compared by exact string equality with GetRatingFilterLabel output, so a value must
        /// match one of the Ratings entries exactly.
        /// </summary>
        public string SelectedRating
        {
            get => _selectedRating;
            set
            {
                SetProperty(ref _selectedRating, value);
                FilterAirlines();
            }
        }

        public string SelectedOperationType
        {
            get => _selectedOperationType;
            set
            {
                // An unchanged value returns here, so re-selecting the same type neither refilters
                // nor sends a save.
                if (!SetProperty(ref _selectedOperationType, value)) return;
                FilterAirlines();
                // The incremented value tags this save. It runs without being awaited, and
                // SaveRecruitingPreferenceAsync swallows its own failures.
                var version = Interlocked.Increment(ref _recruitingPreferenceVersion);
                _ = SaveRecruitingPreferenceAsync(value, version);
            }
        }

        /// <summary>
        /// FilterAirlines trims and lowercases this text and matches it as a substring.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                SetProperty(ref _searchText, value);
                FilterAirlines();
            }
        }

        public string CountrySearchText
        {
            get => _countrySearchText;
            set
            {
                // The country list is refreshed only when the text really changes.
                if (SetProperty(ref _countrySearchText, value))
                {
                    RefreshFilteredCountryOptions();
                }
            }
        }

        /// <summary>
        /// Has no effect while ShowHistoricOnly is on, because FilterAirlines passes eligibility in
        /// historic mode.
        /// </summary>
        public bool ShowEligibleOnly
        {
            get => _showEligibleOnly;
            set
            {
                SetProperty(ref _showEligibleOnly, value);
                FilterAirlines();
            }
        }

        public bool ShowHistoricOnly
        {
            get => _showHistoricOnly;
            set
            {
                if (!SetProperty(ref _showHistoricOnly, value)) return;
                // Historic mode ignores the star filter, so a star choice is reset to "All". The
                // field is written directly so FilterAirlines runs once below rather than once
                // more through the SelectedRating setter.
                if (value && SelectedRating != "All")
                {
                    _selectedRating = "All";
                    OnPropertyChanged(nameof(SelectedRating));
                }
                OnPropertyChanged(nameof(ShowHistoricUpsellBanner));
                // Must come before FilterAirlines because the store-prompt and owned flags depend
                // on ShowHistoricOnly.
                RecomputeLocks();
                FilterAirlines();
            }
        }

        public bool ShowHistoricUpsellBanner => ShowHistoricOnly;

        /// <summary>
        /// Each action handler checks this flag itself and returns early, so a second press while
        /// an action is running does nothing. The setter raises notices for the flags and banner
        /// that depend on it.
        /// </summary>
        public bool IsApplying
        {
            get => _isApplying;
            set
            {
                SetProperty(ref _isApplying, value);
                OnPropertyChanged(nameof(HasStatusMessage));
                OnPropertyChanged(nameof(CanUseNetworking));
                OnPropertyChanged(nameof(CanUseContractGig));
            }
        }

        public string ApplicationStatus
        {
            get => _applicationStatus;
            set
            {
                SetProperty(ref _applicationStatus, value);
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }

        // True only when there is real text to show and nothing is in progress,
        // so the banner isn't rendered as an empty bordered box.
        public bool HasStatusMessage => !string.IsNullOrEmpty(ApplicationStatus) && !IsApplying;

        /// <summary>
        /// Only the Show* and Reset helpers in this class replace the dialog state.
        /// </summary>
        public AirlineApplicationModalState ResultModal
        {
            get => _resultModal;
            private set => SetProperty(ref _resultModal, value);
        }

        public bool ContractorModalVisible
        {
            get => _contractorModalVisible;
            set => SetProperty(ref _contractorModalVisible, value);
        }

        public string ContractorAirlineName => _contractorTargetAirline?.Name ?? "";
        /// <summary>
        /// Zero when there is no user.
        /// </summary>
        public int ContractorMaxLegs => CurrentUser?.TotalContractGigLegs ?? 0;
        public int ContractorLegs
        {
            get => _contractorLegs;
            set
            {
                // Example: with 5 legs owned, setting 8 stores 5 and setting 0 stores 1. With 0
                // legs owned the maximum is raised to 1, so the stored value is never below 1.
                var max = Math.Max(1, ContractorMaxLegs);
                var clamped = Math.Max(1, Math.Min(value, max));
                if (SetProperty(ref _contractorLegs, clamped))
                    OnPropertyChanged(nameof(ContractorLegsLabel));
            }
        }
        /// <summary>
        /// Gives "1 leg" for one and "3 legs" for three.
        /// </summary>
        public string ContractorLegsLabel => $"{_contractorLegs} leg{(_contractorLegs == 1 ? "" : "s")}";

        public ICommand DismissResultCommand { get; }
        public ICommand CloseResultCommand { get; }
        public ICommand ConfirmLowOddsApplicationCommand { get; }
        public ICommand SkipCooldownCommand { get; }

        /// <summary>
        /// A pending networking request counts as well as spare credits, because ShowCooldownBlock
        /// offers retrying a pending request without spending another credit.
        /// </summary>
        public bool CanUseNetworking
        {
            get
            {
                if (CurrentUser == null || IsApplying) return false;
                return CurrentUser.EmploymentConnections > 0
                    || !string.IsNullOrWhiteSpace(CurrentUser.PendingNetworkingRequestId);
            }
        }

        /// <summary>
        /// Needs gig inventory, no gig already active and no action in progress. A missing user
        /// makes it false.
        /// </summary>
        public bool CanUseContractGig => (CurrentUser?.HasContractGigInventory ?? false) && !(CurrentUser?.HasActiveContractGig ?? false) && !IsApplying;

        // Collections
        public ObservableCollection<Airline> AllAirlines { get; }
        public ObservableCollection<Airline> FilteredAirlines { get; }
        public bool HasNoRoleResults => FilteredAirlines.Count == 0;
        public ObservableCollection<string> Countries { get; }
        public ObservableCollection<string> Ratings { get; }
        public ObservableCollection<string> OperationTypes { get; }

        // Commands
        public ICommand CloseModalCommand { get; }
        public ICommand SortCommand { get; }
        public ICommand ApplyToAirlineCommand { get; }
        public ICommand UseContractGigCommand { get; }
        public ICommand ConfirmContractorGigCommand { get; }
        public ICommand CancelContractorGigCommand { get; }
        public ICommand IncrementContractorLegsCommand { get; }
        public ICommand DecrementContractorLegsCommand { get; }
        public ICommand OpenHistoricStoreCommand { get; }
        // Toggles the custom country dropdown open/closed.
        public RelayCommand ToggleCountryDropdownCommand { get; }
        public ICommand ShowAirlineRoutesCommand { get; }
        /// <summary>
        /// Raised by ShowAirlineRoutesCommand. The subscriber does the actual route loading.
        /// </summary>
        public event EventHandler<Airline>? RoutesRequested;

        public void SetCurrentUser(User user)
        {
            // Bumped first so any save still in flight for the previous user or choice discards
            // its response.
            Interlocked.Increment(ref _recruitingPreferenceVersion);
            CurrentUser = user;
            // The field is written directly to skip the setter. Adopting the stored preference
            // therefore never sends it back to the server. A null or unknown stored value maps to
            // "All".
            _selectedOperationType = user.RecruitingOperationPreference switch
            {
                "passenger" => "Passenger",
                "cargo" => "Cargo",
                _ => "All"
            };
            OnPropertyChanged(nameof(SelectedOperationType));
            // Locks depend on the new user, so they are recomputed before the list is rebuilt.
            RecomputeLocks();
            FilterAirlines();
        }

        private async Task SaveRecruitingPreferenceAsync(string selection, int version)
        {
            // Turns the display label into the stored token. Anything other than "Passenger" or
            // "Cargo" is saved as "all".
            var preference = selection switch
            {
                "Passenger" => "passenger",
                "Cargo" => "cargo",
                _ => "all"
            };

            // The version check comes after the wait, so a save queued behind another sees the
            // newest version and can drop itself.
            await _recruitingPreferenceSaveGate.WaitAsync();
            try
            {
                if (version != Volatile.Read(ref _recruitingPreferenceVersion)) return;

                var user = CurrentUser;
                // Returns when there is no user with an id, or when the career authority service
                // is not configured.
                if (user is null || string.IsNullOrWhiteSpace(user.Id) || !_careerAuthorityService.IsConfigured) return;
                var state = await _careerAuthorityService.SetRecruitingOperationPreferenceAsync(
                    user.Id,
                    preference);
                // Checked again after the await. A newer selection, or a different user object in
                // CurrentUser, makes this response outdated, and it is not applied.
                if (state is null
                    || version != Volatile.Read(ref _recruitingPreferenceVersion)
                    || !ReferenceEquals(CurrentUser, user))
                {
                    return;
                }

                // The returned state is applied to the same user object the request was made for.
                // Listeners are then told about it.
                state.ApplyTo(user);
                UserUpdated?.Invoke(user);
            }
            catch
            {
                // The current server response remains authoritative; never write back a preference
                // loaded earlier from a stale local snapshot.
            }
            finally
            {
                // Released in finally so a failed save never blocks later ones.
                _recruitingPreferenceSaveGate.Release();
            }
        }

        /// <summary>
        /// Writes per-viewer flags onto the shared Airline objects. It has to run again after any
        /// change to CurrentUser or ShowHistoricOnly, and before FilterAirlines.
        /// </summary>
        private void RecomputeLocks()
        {
            foreach (var airline in AllAirlines)
            {
                var hasRouteLevelContent = HasRouteLevelArchiveContent(airline);
                airline.HasHistoricRouteContentForViewer = hasRouteLevelContent;
                airline.HistoricContentProductNameForViewer = HistoricRouteProductNameFor(airline);

                // Archive airlines can be neither applied to nor contracted. Their card only
                // offers the store or shows that the pack is owned.
                if (airline.IsHistoricArchive)
                {
                    // Comparing with true makes a missing user count as not owning the pack.
                    var ownsArchive = CurrentUser?.OwnsArchiveRoutePack(airline.ArchiveRoutePackId) == true;
                    airline.LockedForViewer = false;
                    airline.ApplyAvailableForViewer = false;
                    airline.ContractGigAvailableForViewer = false;
                    airline.ShowLockedLabelForViewer = false;
                    airline.HistoricArchiveOwnedForViewer = ownsArchive;
                    airline.HistoricArchiveStoreCtaForViewer = !ownsArchive;
                    continue;
                }

                airline.LockedForViewer = false;
                airline.ApplyAvailableForViewer = true;
                airline.ContractGigAvailableForViewer = CurrentUser?.CanActivateContractGigFor(airline) ?? false;
                airline.ShowLockedLabelForViewer = airline.LockedForViewer && !airline.ContractGigAvailableForViewer;
                // The route pack is looked up only for airlines with route-level archive content.
                // Otherwise ownership is false.
                var ownsHistoricRoutePack = hasRouteLevelContent
                    && CurrentUser?.OwnsArchiveRoutePack(HistoricRoutePackIdFor(airline)) == true;
                // The store prompt and owned badge for route-level content appear only in the
                // historic view.
                airline.HistoricArchiveStoreCtaForViewer = ShowHistoricOnly && hasRouteLevelContent && !ownsHistoricRoutePack;
                airline.HistoricArchiveOwnedForViewer = ShowHistoricOnly && hasRouteLevelContent && ownsHistoricRoutePack;
            }
        }

        public void ShowModal(bool? historicOnly = null)
        {
            // Clears any dialog and contractor choice left over from the previous opening.
            ResetResultModalState();
            ContractorModalVisible = false;
            _contractorTargetAirline = null;
            // Both null and false take the normal path, which leaves historic mode.
            if (historicOnly == true)
            {
                ShowHistoricOnly = true;
            }
            else
            {
                ShowHistoricOnly = false;
                // Example: a level whose top tier is 3 opens the list on "3 Stars". With no user,
                // JuniorFirstOfficer is used.
                SelectedRating = DefaultRatingFilterFor(CurrentUser?.CurrentLevel ?? PilotLevel.JuniorFirstOfficer);
            }
            IsVisible = true;
            ApplicationStatus = "";
        }

        // The modal's default star filter — the highest tier the pilot can
        // apply to, so the list opens showing what's actually reachable.
        internal static string DefaultRatingFilterFor(PilotLevel level)
        {
            // The result must match a Ratings entry exactly: 1 gives the singular "1 Star" and 4
            // gives "4 Stars".
            var maxStars = Airline.MaxStarTierFor(level);
            return maxStars == 1 ? "1 Star" : $"{maxStars} Stars";
        }

        /// <summary>
        /// Closes the modal and its sub-dialogs. Filters, search text and country selections stay
        /// as they were for the next opening.
        /// </summary>
        public void HideModal()
        {
            ResetResultModalState();
            IsCountryDropdownOpen = false;
            ContractorModalVisible = false;
            _contractorTargetAirline = null;
            IsVisible = false;
            ApplicationStatus = "";
        }

        private async Task ExecuteShowAirlineRoutesAsync(Airline? airline)
        {
            if (airline is null) return;
            try
            {
                // The subscriber runs synchronously here, so any exception it throws becomes
                // status text instead of leaving the command.
                RoutesRequested?.Invoke(this, airline);
            }
            catch (Exception ex)
            {
                ApplicationStatus = "❌ Couldn't load routes: " + ex.Message;
            }
        }

        private void SetupFilters()
        {
            // Build Ratings list dynamically from the star tiers plus the
            // archive-only Historic option.
            Ratings.Add("All");
            // These labels must equal what GetStarRating and GetRatingFilterLabel return, because
            // filtering compares strings exactly. "Historic" selects archive airlines through
            // their label.
            Ratings.Add("5 Stars");
            Ratings.Add("4 Stars");
            Ratings.Add("3 Stars");
            Ratings.Add("2 Stars");
            Ratings.Add("1 Star");
            Ratings.Add("Historic");

            // Add all operation types
            OperationTypes.Add("All");
            OperationTypes.Add("Passenger");
            OperationTypes.Add("Cargo");
        }

        private async Task LoadAirlinesAsync()
        {
            try
            {
                // Any failure is swallowed below and shows no message. The lists stay as they
                // were.
                var airlines = await _airlineService.GetAllAirlinesAsync();
                // Cleared first so a reload replaces the list instead of appending duplicates.
                AllAirlines.Clear();
                foreach (var airline in airlines)
                {
                    AllAirlines.Add(airline);
                }

                // Build country options now that AllAirlines is populated.
                BuildCountryOptions();

                // Lock visuals are independent of the country filter, so
                // compute them before filtering.
                RecomputeLocks();

                // Airline list now populated; respect the Country search/select filter again.
                FilterAirlines();
            }
            catch (Exception)
            {

            }
        }

        private void BuildCountryOptions()
        {
            // Detach Selection handlers from the PREVIOUS options before rebuilding, so on
            // re-load (which re-runs this method) the old handlers don't still fire on country
            // toggles and spawn duplicate CountryDropdownText refreshes/filters.
            foreach (var opt in CountryOptions)
                opt.PropertyChanged -= OnCountrySelectionChanged;
            CountryOptions.Clear();

            // Blank country names are dropped and duplicates merged. The rest is sorted ignoring
            // case.
            var distinctCountries = AllAirlines
                .Select(a => a.CountryName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct()
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            foreach (var country in distinctCountries)
            {
                var option = new CountryOption
                {
                    Name = country
                };
                // Hooked here and unhooked by the loop above when the options are rebuilt.
                option.PropertyChanged += OnCountrySelectionChanged;
                CountryOptions.Add(option);
            }

            // Ensure filtered options start in sync with the full options.
            RefreshFilteredCountryOptions();
        }

        private static bool IsEligible(Airline airline)
        {
            return true;
        }

        /// <summary>
        /// Rebuilds the visible list from AllAirlines on every call. An airline is kept only when
        /// all six conditions hold, and the result is then sorted.
        /// </summary>
        private void FilterAirlines()
        {
            FilteredAirlines.Clear();

            var selectedCountries = CountryOptions
                .Where(c => c.IsSelected)
                .Select(c => c.Name)
                .ToList();
            // With no country ticked, every country passes.
            bool anyCountrySelected = selectedCountries.Any();

            var term = (SearchText ?? "").Trim().ToLowerInvariant();
            var hasSearchTerm = !string.IsNullOrEmpty(term);

            foreach (var airline in AllAirlines)
            {
                bool countryMatch = !anyCountrySelected || selectedCountries.Contains(airline.CountryName);
                // Historic mode ignores stars. Otherwise the airline's label must equal the
                // selection, so an archive airline (label "Historic") fails "5 Stars" but passes
                // "All" or "Historic".
                bool ratingMatch = ShowHistoricOnly || SelectedRating == "All" || GetRatingFilterLabel(airline) == SelectedRating;
                // Substring match over six fields. A null field never matches. Example: the term
                // "abc" keeps an airline whose IcaoCode is "ABC".
                bool searchMatch = !hasSearchTerm
                    || airline.Name?.ToLowerInvariant().Contains(term) == true
                    || airline.IcaoCode?.ToLowerInvariant().Contains(term) == true
                    || airline.Id?.ToLowerInvariant().Contains(term) == true
                    || airline.Description?.ToLowerInvariant().Contains(term) == true
                    || airline.ArchiveRoutePackId?.ToLowerInvariant().Contains(term) == true
                    || airline.CountryName?.ToLowerInvariant().Contains(term) == true;
                // In historic mode, only archive airlines and airlines with route-level archive
                // content remain.
                bool archiveMatch = !ShowHistoricOnly || HasHistoricContent(airline);

                bool eligibilityMatch = ShowHistoricOnly || !ShowEligibleOnly || IsEligible(airline);

                // Operation type filter
                bool operationMatch = SelectedOperationType switch
                {
                    "Passenger" => airline.OperationType == AirlineOperationType.Passenger,
                    "Cargo" => airline.OperationType == AirlineOperationType.Cargo,
                    _ => true // "All" or any other value
                };

                if (countryMatch && ratingMatch && searchMatch && archiveMatch && eligibilityMatch && operationMatch)
                {
                    FilteredAirlines.Add(airline);
                }
            }

            ApplySorting();
        }

        private void RefreshFilteredCountryOptions()
        {
            FilteredCountryOptions.Clear();

            var term = (CountrySearchText ?? "").Trim().ToLowerInvariant();

            foreach (var option in CountryOptions)
            {
                // An empty term keeps every option. Otherwise the term may appear anywhere in the
                // name, ignoring case.
                if (string.IsNullOrEmpty(term) || option.Name.ToLowerInvariant().Contains(term))
                {
                    FilteredCountryOptions.Add(option);
                }
            }
        }

        private void ApplySorting()
        {
            // Rating order puts non-archive airlines before archive ones (false sorts before
            // true), then orders by stars in the chosen direction, then by name. An unknown column
            // keeps the filter order.
            IEnumerable<Airline> sortedAirlines = _sortColumn switch
            {
                "Airline" => _sortAscending ? FilteredAirlines.OrderBy(a => a.Name) : FilteredAirlines.OrderByDescending(a => a.Name),
                "IcaoCode" => _sortAscending ? FilteredAirlines.OrderBy(a => a.IcaoCode) : FilteredAirlines.OrderByDescending(a => a.IcaoCode),
                "Country" => _sortAscending ? FilteredAirlines.OrderBy(a => a.CountryName) : FilteredAirlines.OrderByDescending(a => a.CountryName),
                "Rating" => _sortAscending ? FilteredAirlines.OrderBy(a => a.IsHistoricArchive).ThenBy(a => a.StarRating).ThenBy(a => a.Name) : FilteredAirlines.OrderBy(a => a.IsHistoricArchive).ThenByDescending(a => a.StarRating).ThenBy(a => a.Name),
                _ => FilteredAirlines
            };

            // Materialized before Clear because the query reads FilteredAirlines lazily. Clearing
            // first would leave nothing to sort.
            var tempList = sortedAirlines.ToList();
            FilteredAirlines.Clear();
            foreach (var airline in tempList)
            {
                FilteredAirlines.Add(airline);
            }
        }

        private static string GetRatingFilterLabel(Airline airline)
        {
            return airline.IsHistoricArchive ? "Historic" : GetStarRating(airline.StarRating);
        }

        private static bool HasHistoricContent(Airline airline)
        {
            return airline.IsHistoricArchive || HasRouteLevelArchiveContent(airline);
        }

        private static bool HasRouteLevelArchiveContent(Airline airline)
        {
            // Any archive route counts. Otherwise the fixed id list decides.
            if (airline.Routes?.Any(route => route.IsArchiveRoute) == true) return true;

            return RouteLevelArchiveAirlineIds.Contains(airline.Id)
                || RouteLevelArchiveAirlineIds.Contains(airline.IcaoCode);
        }

        private static string HistoricRoutePackIdFor(Airline airline)
        {
            // The first archive route's pack id wins. Listed airlines without one fall back to the
            // Concorde pack, and the result is empty when neither applies.
            var displayPackId = airline.Routes?
                .FirstOrDefault(route => route.IsArchiveRoute)?
                .ArchiveRoutePackId;

            if (!string.IsNullOrWhiteSpace(displayPackId))
            {
                return displayPackId!;
            }

            return HasRouteLevelArchiveContent(airline) ? ConcordeArchiveRoutePackId : string.Empty;
        }

        private static string HistoricRouteProductNameFor(Airline airline)
        {
            var packId = HistoricRoutePackIdFor(airline);
            // Known pack ids get display names. An unknown non-blank id is shown as-is, and no
            // pack gives an empty name.
            return packId switch
            {
                ConcordeArchiveRoutePackId => "Concorde Archive",
                "archive_pan_am_clipper" => "Pan Am Archive",
                "archive_twa_jet_age" => "TWA Archive",
                "archive_us_airways" => "US Airways Archive",
                _ when !string.IsNullOrWhiteSpace(packId) => packId,
                _ => string.Empty
            };
        }

        /// <summary>
        /// An unrecognized rating maps to "All", which matches no specific star selection.
        /// </summary>
        private static string GetStarRating(AirlineStarRating rating) => rating switch
        {
            AirlineStarRating.FiveStar => "5 Stars",
            AirlineStarRating.FourStar => "4 Stars",
            AirlineStarRating.ThreeStar => "3 Stars",
            AirlineStarRating.TwoStar => "2 Stars",
            AirlineStarRating.OneStar => "1 Star",
            _ => "All"
        };

        private void ExecuteCloseModal() => HideModal();

        private void ExecuteSort(string? columnName)
        {
            // Clicking the current column flips the direction. A new column starts ascending.
            // Example: from the default Rating descending, clicking Rating switches to ascending,
            // and clicking Country then sorts countries A to Z.
            if (_sortColumn == columnName) _sortAscending = !_sortAscending;
            else { _sortColumn = columnName!; _sortAscending = true; }
            // Sorting happens inside FilterAirlines, so the list is rebuilt and re-sorted.
            FilterAirlines();
        }

        private async Task ExecuteApplyToAirlineAsync(Airline? airline)
        {
            if (airline is null || IsApplying || CurrentUser is null) return;
            // Checks run in a fixed order: an unowned archive opens the store, a cooldown shows
            // the block dialog, low odds show a warning, and only then is the application
            // submitted.
            if (TryOpenHistoricStore(CurrentUser, airline)) return;

            if (!CurrentUser.CanApplyForNewJobTo(airline))
            {
                ShowCooldownBlock(airline);
                return;
            }

            if (TryShowLowOddsWarning(CurrentUser, airline, false)) return;

            await SubmitApplicationAsync(airline);
        }

        private async Task SubmitApplicationAsync(Airline? airline)
        {
            // The checks are repeated because ConfirmLowOddsApplicationAsync calls this directly
            // once the pilot accepts the warning, and things may have changed since.
            if (airline is null || IsApplying || CurrentUser is null) return;
            if (TryOpenHistoricStore(CurrentUser, airline)) return;
            if (!CurrentUser.CanApplyForNewJobTo(airline))
            {
                ShowCooldownBlock(airline);
                return;
            }

            try
            {
                ResetResultModalState();
                IsApplying = true;
                ApplicationStatus = "Submitting your application to " + airline.Name + "…";
                // Waits two seconds with the submitting status shown before any server read.
                await Task.Delay(2000);

                // Falls back to the cached user when the service returns null.
                var freshUser = await _userService.GetUserAsync(CurrentUser!.Id) ?? CurrentUser;
                // The fresh state is adopted even when aborting, so locks, the list and the host
                // reflect what blocked the application.
                if (TryOpenHistoricStore(freshUser, airline))
                {
                    CurrentUser = freshUser;
                    RecomputeLocks();
                    FilterAirlines();
                    UserUpdated?.Invoke(freshUser);
                    return;
                }

                if (!freshUser.CanApplyForNewJobTo(airline))
                {
                    CurrentUser = freshUser;
                    RecomputeLocks();
                    FilterAirlines();
                    UserUpdated?.Invoke(freshUser);
                    ShowCooldownBlock(airline);
                    return;
                }
                // Captured so the re-read below can tell whether this application was actually
                // stored.
                var applicationBefore = freshUser.LastJobApplicationDate;

                await _userService.ApplyToAirlineAsync(freshUser.Id, airline.StableKey);

                // Re-read the row we just committed so the UI reflects the saved
                // state (processing credit spent, current airline, cooldown dates).
                freshUser = await _userService.GetUserAsync(freshUser.Id) ?? freshUser;

                // Counts as recorded only when the date is now set and later than before. Example:
                // null before and set after means recorded. An unchanged date means not recorded,
                // and "Application not submitted" is shown.
                bool applicationRecorded =
                    freshUser.LastJobApplicationDate.HasValue &&
                    (!applicationBefore.HasValue || freshUser.LastJobApplicationDate.Value > applicationBefore.Value);

                if (!applicationRecorded)
                {
                    CurrentUser = freshUser;
                    RecomputeLocks();
                    FilterAirlines();
                    UserUpdated?.Invoke(freshUser);
                    ShowResultModal(
                        "Application not submitted",
                        "Your career state changed before the application could be committed. Please try again.");
                    return;
                }

                CurrentUser = freshUser;
                // The host adopts the saved user through UserUpdated before the submitted dialog
                // opens.
                UserUpdated?.Invoke(freshUser);
                ShowApplicationSubmittedModal();
            }
            catch (Exception ex)
            {
                ShowResultModal("Something went wrong", ex.Message);
            }
            finally
            {
                // Runs on success, failure and early return alike, so the in-progress state never
                // sticks.
                IsApplying = false;
                ApplicationStatus = "";
            }
        }

        private async Task ExecuteUseNetworkingAsync(Airline? airline, bool lowOddsConfirmed = false)
        {
            if (airline is null || IsApplying || CurrentUser is null) return;
            // The current employer gets the cooldown dialog, which shows the "Already employed"
            // message for this case.
            if (airline.MatchesOperator(CurrentUser.CurrentAirlineId))
            {
                ShowCooldownBlock(airline);
                return;
            }
            // Skipped once the pilot has confirmed the low-odds warning, so the dialog does not
            // reappear.
            if (!lowOddsConfirmed && TryShowLowOddsWarning(CurrentUser, airline, true)) return;

            try
            {
                ResetResultModalState();
                IsApplying = true;
                ApplicationStatus = "Networking with " + airline.Name + "…";

                var freshUser = await _userService.GetUserAsync(CurrentUser.Id) ?? CurrentUser;
                // A pending request for this same airline can be retried without a credit. A
                // pending request for another airline cannot.
                var retryingPendingNetworking = !string.IsNullOrWhiteSpace(freshUser.PendingNetworkingRequestId)
                    && airline.MatchesId(freshUser.PendingNetworkingAirlineId);
                if (freshUser.EmploymentConnections <= 0 && !retryingPendingNetworking)
                {
                    CurrentUser = freshUser;
                    ShowResultModal("No job networking available", "Buy a job networking credit from the Store, then use it to retry with stronger offer odds.");
                    return;
                }

                var networkingResult = await _careerService.NetworkingRetryAsync(freshUser, airline);

                // If nothing was performed, no refresh happens. The message tells the pilot that
                // no credit was spent.
                if (!networkingResult.Performed)
                {
                    ShowResultModal("Networking unavailable", "No networking credit was spent. Refresh your career and try again.");
                    return;
                }

                // Re-read after the retry so the spent credit and any pending request show up in
                // the UI and for the host.
                var refreshedUser = await _userService.GetUserAsync(freshUser.Id) ?? freshUser;
                CurrentUser = refreshedUser;
                RecomputeLocks();
                FilterAirlines();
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
                OnPropertyChanged(nameof(CanUseNetworking));
            }
        }

        private void OpenContractorGig(Airline? airline)
        {
            if (airline is null || CurrentUser is null) return;
            if (TryOpenHistoricStore(CurrentUser, airline)) return;
            // Checked before the picker opens, so a pilot without legs gets the Store hint instead
            // of a picker.
            if (CurrentUser.TotalContractGigLegs <= 0)
            {
                ShowResultModal(
                    "No contract legs",
                    "You have no contract-gig legs left. Buy a contract gig from the Store, then apply as a contractor.");
                return;
            }

            _contractorTargetAirline = airline;
            // Written directly to skip the clamp, and every dependent notice is raised by hand, so
            // the picker always opens at 1 leg.
            _contractorLegs = 1;
            OnPropertyChanged(nameof(ContractorAirlineName));
            OnPropertyChanged(nameof(ContractorMaxLegs));
            OnPropertyChanged(nameof(ContractorLegs));
            OnPropertyChanged(nameof(ContractorLegsLabel));
            ContractorModalVisible = true;
        }

        private async Task ConfirmContractorGigAsync()
        {
            // Read before the picker closes. The picker closes even when there is no target.
            var target = _contractorTargetAirline;
            ContractorModalVisible = false;
            if (target != null)
                await ExecuteUseContractGigAsync(target, _contractorLegs);
        }

        private async Task ExecuteUseContractGigAsync(Airline? airline, int legs)
        {
            if (airline is null || IsApplying || CurrentUser is null) return;
            if (TryOpenHistoricStore(CurrentUser, airline)) return;

            try
            {
                ResetResultModalState();
                IsApplying = true;
                ApplicationStatus = "Applying as a contractor with " + airline.Name + "...";

                var freshUser = await _userService.GetUserAsync(CurrentUser.Id) ?? CurrentUser;
                // A flight in progress blocks activation, and nothing is written.
                var activeFlight = await _flightService.GetActiveFlightAsync(freshUser.Id);
                if (activeFlight != null)
                {
                    CurrentUser = freshUser;
                    ShowResultModal("Flight in progress", $"Finish or abort {activeFlight.FlightNumber} before activating a contract gig.");
                    return;
                }

                // Snapshot of the eleven contract-gig fields taken before activation, used to
                // restore them if the save fails.
                var contractBefore = (
                    freshUser.ContractGigLegBalance,
                    freshUser.FiveStarGuestOneFlightCount,
                    freshUser.FiveStarGuestThreeFlightCount,
                    freshUser.ContractGigFiveLegCount,
                    freshUser.FiveStarGuestSevenFlightCount,
                    freshUser.ContractGigTenLegCount,
                    freshUser.ActiveFiveStarGuestAirlineId,
                    freshUser.ActiveFiveStarGuestFlightsRemaining,
                    freshUser.ActiveContractGigLegsCommitted,
                    freshUser.PendingContractGigCompletionAirlineId,
                    freshUser.PendingContractGigCompletionLegs);
                // When activation is refused, its message is shown and nothing is saved.
                if (!freshUser.TryActivateContractGig(airline, legs, out var message))
                {
                    CurrentUser = freshUser;
                    RecomputeLocks();
                    FilterAirlines();
                    ShowResultModal("Contract gig unavailable", message);
                    return;
                }

                try
                {
                    await _userService.UpdateUserAsync(freshUser);
                }
                catch
                {
                    // Contract legs are a monetized balance and must never be overwritten by a
                    // stale UI snapshot if the database write fails halfway through.
                    (
                        freshUser.ContractGigLegBalance,
                        freshUser.FiveStarGuestOneFlightCount,
                        freshUser.FiveStarGuestThreeFlightCount,
                        freshUser.ContractGigFiveLegCount,
                        freshUser.FiveStarGuestSevenFlightCount,
                        freshUser.ContractGigTenLegCount,
                        freshUser.ActiveFiveStarGuestAirlineId,
                        freshUser.ActiveFiveStarGuestFlightsRemaining,
                        freshUser.ActiveContractGigLegsCommitted,
                        freshUser.PendingContractGigCompletionAirlineId,
                        freshUser.PendingContractGigCompletionLegs) = contractBefore;
                    // The restored values are saved on a best-effort basis and any failure of that
                    // save is ignored. The rethrow then lets the outer catch show "Contract gig
                    // failed".
                    try { await _userService.UpdateUserAsync(freshUser); } catch { }
                    throw;
                }
                CurrentUser = freshUser;
                RecomputeLocks();
                FilterAirlines();
                UserUpdated?.Invoke(freshUser);
                ShowResultModal(
                    $"Contracting with {airline.Name}",
                    $"{message} On the Dashboard, switch to {airline.Name} and build a roster to fly its routes. This does not change your permanent employer or rank.");
            }
            catch (Exception ex)
            {
                ShowResultModal("Contract gig failed", ex.Message);
            }
            finally
            {
                IsApplying = false;
                ApplicationStatus = "";
                OnPropertyChanged(nameof(CanUseContractGig));
            }
        }

        private void ExecuteOpenHistoricStore(Airline? airline)
        {
            // Always opens the Store on the "archives" filter, whatever airline is passed.
            StoreRequested?.Invoke("archives");
        }

        // Shared "can't apply right now" dialog.
        private void ShowCooldownBlock(Airline airline)
        {
            if (CurrentUser is null) return;

            // The current employer gets its own message, since it can be switched to from the
            // dashboard instead.
            if (airline.MatchesOperator(CurrentUser.CurrentAirlineId))
            {
                ShowResultModal(
                    "Already employed",
                    "Choose this operation from the airline switcher on your dashboard. Your employment and tenure stay the same.");
                return;
            }

            var daysUntil = CurrentUser.DaysUntilCanApplyTo(airline);
            var requestCredits = CurrentUser.EmploymentConnections;

            // Shown as an application cooldown only when this airline is in its reapply cooldown
            // and the pilot may change airline. Otherwise it is an employer cooldown.
            var isApplicationCooldown = CurrentUser.IsInReapplyCooldownFor(airline) && CurrentUser.CanChangeAirline;
            var title = isApplicationCooldown ? "Application cooldown" : "Employer cooldown";
            var message = isApplicationCooldown
                ? $"Your last application to {airline.Name} was turned down. You can wait {daysUntil} {(daysUntil == 1 ? "day" : "days")} before reapplying to this airline, or use job networking to apply now with stronger offer odds."
                : $"You recently joined an airline. You can wait {daysUntil} {(daysUntil == 1 ? "day" : "days")}, or use job networking to apply now with stronger offer odds.";

            var hasRequestForAirline = !string.IsNullOrWhiteSpace(CurrentUser.PendingNetworkingRequestId)
                && airline.MatchesId(CurrentUser.PendingNetworkingAirlineId);
            // The button offers networking when there is a credit or a pending request for this
            // airline. Otherwise it offers the Store.
            var storeLabel = requestCredits > 0 || hasRequestForAirline
                ? "Use networking"
                : "Go to store";
            // Example: no credits and no pending request gives the buy hint; 2 credits and no
            // pending request gives "2 networking credits available."; a pending request for this
            // airline gives the free-retry text.
            var helper = requestCredits <= 0 && !hasRequestForAirline
                ? "Buy a job networking credit to retry with stronger offer odds."
                : !hasRequestForAirline
                    ? $"{requestCredits:N0} networking credit{(requestCredits == 1 ? "" : "s")} available."
                    : "Retry the pending networking request without spending another credit.";

            // Carries the airline in pendingNetworkingAirline so SkipCooldownCommand knows which
            // airline to network with.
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
                skipCooldownLabel: storeLabel,
                skipCooldownSub: helper,
                pendingNetworkingConfirm: true,
                pendingNetworkingAirline: airline);
        }

        private bool TryShowLowOddsWarning(User user, Airline airline, bool useNetworking)
        {
            // A retry counts only when networking is requested and the pending request belongs to
            // this airline.
            var pendingRetry = useNetworking
                && !string.IsNullOrWhiteSpace(user.PendingNetworkingRequestId)
                && airline.MatchesId(user.PendingNetworkingAirlineId);
            // A null result means no warning is needed and the caller goes on. The negation of
            // pendingRetry is passed as the final flag.
            var warning = AirlineApplicationWarnings.Create(user, airline, useNetworking, !pendingRetry);
            if (warning is null) return false;

            var rows = FtuxViewModel.BuildOddsRows(user, airline, useNetworking);
            var hint = useNetworking
                ? "Networking applies a rank- and star-specific boost; exact odds are shown above."
                : "Your current acceptance odds at each star tier.";
            // Stores the airline and the networking flag so ConfirmLowOddsApplicationAsync can
            // resume the right path.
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
                lowOddsIntro: hint,
                showSkipCooldown: false,
                skipCooldownLabel: "",
                skipCooldownSub: "",
                pendingNetworkingConfirm: false,
                pendingNetworkingAirline: null,
                airline,
                pendingLowOddsUsesNetworking: useNetworking);
            return true;
        }

        private bool TryOpenHistoricStore(User user, Airline airline)
        {
            // Returns false for non-archive airlines and for owned packs, so the caller goes on.
            // Otherwise the Store opens and the caller stops.
            if (!airline.IsHistoricArchive || user.OwnsArchiveRoutePack(airline.ArchiveRoutePackId)) return false;
            StoreRequested?.Invoke("archives");
            return true;
        }

        private void ShowResultModal(string title, string message)
        {
            ResultModal = AirlineApplicationModalState.Open(title, message);
        }

        private void ShowApplicationSubmittedModal()
        {
            ResultModal = AirlineApplicationModalState.Submitted();
        }

        private void CloseResultModal()
        {
            ResetResultModalState();
        }

        private void ExecuteResultPrimary()
        {
            // Read before the reset, because the reset replaces the state with Hidden.
            var checkInbox = ResultModal.PrimaryChecksInbox;
            ResetResultModalState();
            if (checkInbox) CheckInboxRequested?.Invoke();
        }

        private async Task ConfirmLowOddsApplicationAsync()
        {
            // Both pending values are read before the reset clears them.
            var airline = ResultModal.PendingLowOddsAirline;
            var usesNetworking = ResultModal.PendingLowOddsUsesNetworking;
            ResetResultModalState();
            if (airline is null) return;
            if (usesNetworking)
            {
                await ExecuteUseNetworkingAsync(airline, lowOddsConfirmed: true);
            }
            else
            {
                await SubmitApplicationAsync(airline);
            }
        }

        internal void ResetResultModalState()
        {
            ResultModal = AirlineApplicationModalState.Hidden;
        }

        private async Task ExecuteSkipCooldownAsync()
        {
            var airline = ResultModal.PendingNetworkingAirline;
            if (airline is not null)
            {
                ResetResultModalState();
                // Any pending request counts here, not only one for this airline.
                // ExecuteUseNetworkingAsync then decides from the airline match and the credits.
                if (CurrentUser?.EmploymentConnections > 0
                    || !string.IsNullOrWhiteSpace(CurrentUser?.PendingNetworkingRequestId))
                    await ExecuteUseNetworkingAsync(airline);
                else
                    StoreRequested?.Invoke("networking");
                return;
            }

            // FTUX "don't bother me" -> "Apply anyway": just close and let the
            // pilot continue browsing the airlines list as normal.
            ResetResultModalState();
        }

        private void OnCountrySelectionChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only selection changes affect the dropdown text and the airline list.
            if (e.PropertyName == nameof(CountryOption.IsSelected))
            {
                OnPropertyChanged(nameof(CountryDropdownText));
                FilterAirlines();
            }
        }

        // Toggles the custom country dropdown open/closed. When opening, resets the search
        // text so the user always starts from the full list of options.
        private void ExecuteToggleCountryDropdown()
        {
            IsCountryDropdownOpen = !IsCountryDropdownOpen;
            if (IsCountryDropdownOpen)
            {
                CountrySearchText = "";
            }
        }

        /// <summary>
        /// Passes the id through to the logo service.
        /// </summary>
        public string GetAirlineLogoUri(string? airlineId) => _airlineLogoService.GetAirlineLogoUri(airlineId);
    }
}
