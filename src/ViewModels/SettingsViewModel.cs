using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Threading;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.Views;
using NAudio.Wave;

namespace Melsavio.ViewModels
{
    /// <summary>
    /// Implements IDisposable so that the handlers attached in the constructor to the auth,
    /// announcement, integration, simulator, PaStore and localization events can be detached again
    /// when the screen is discarded.
    /// </summary>
    public class SettingsViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Filled on demand by LoadPrivacyPolicyBlocks the first time the policy is opened; each
        /// block is one non-blank line of PRIVACY.md with its own size, weight, brush, margin and
        /// optional bullet.
        /// </summary>
        public ObservableCollection<PrivacyBlock> PrivacyPolicyBlocks { get; } = new ObservableCollection<PrivacyBlock>();
        private string _authStatus = "";
        private readonly IUserService _userService;
        private readonly IAirlineService _airlineService;
        private readonly IFlightService _flightService;
        private readonly IAuthService _authService;
        private readonly IUsernameService _usernameService;
        private readonly ILiveFlightService _liveFlightService;
        private readonly IPilotProfileService _pilotProfileService;
        private readonly IAnnouncementService _announce;
        private readonly ICabinMusicService _music;
        private readonly IPmdgIntegrationService _pmdgIntegration;
        private readonly ISimConnectService _simConnect;
        private readonly IAnalyticsService _worldEventAnalytics;
        private User _currentUser;
        private Airline _currentAirline;
        private FlightStatistics _flightStatistics;
        private bool _isLoading;
        public IReadOnlyList<Country> Countries { get; } = Country.All;
        /// <summary>
        /// Lets only one UpdateUserAsync call run at a time; together with the version check inside
        /// SaveUserSettingsAsync, only the newest queued save actually reaches the user service.
        /// </summary>
        private readonly SemaphoreSlim _settingsSaveGate = new SemaphoreSlim(1, 1);
        private string _settingsSaveStatus = "Changes save automatically";
        /// <summary>
        /// Text that StatusMessage returns while _settingsSaveFailed is true; it is cleared after
        /// the next successful save.
        /// </summary>
        private string _settingsSaveErrorMessage = "";
        /// <summary>
        /// Snapshot of the auth service's SessionGeneration taken in SetCurrentUser. Once the auth
        /// service reports a different generation, IsSettingsOwnerCurrent fails and pending saves,
        /// country updates and loaded data for the old session are discarded.
        /// </summary>
        private long _settingsSessionGeneration;
        /// <summary>
        /// Incremented by every SaveUserSettingsAsync call. Example: while save 2 holds the gate,
        /// edits start saves 3 and 4; when save 3 gets the gate its number no longer matches, so it
        /// returns without calling the service and only save 4 writes.
        /// </summary>
        private long _settingsSaveVersion;
        /// <summary>
        /// True while LoadUserDataAsync copies the user's values into the bound properties; it
        /// makes EditableSettingsOwner null, so those setters neither write back to the user nor
        /// trigger saves.
        /// </summary>
        private bool _isRestoringSettings;
        private bool _isDisposed;
        /// <summary>
        /// Set for the duration of SaveCountryAsync; it disables CanChangeCountry and makes
        /// SettingsSaveStatus read "Saving…".
        /// </summary>
        private bool _isCountryBusy;
        private bool _settingsSaveFailed;
        /// <summary>
        /// Set when SetProfilePhoto copies a new file; the next save that completes for the current
        /// owner deletes that user's older avatar copies and clears the flag.
        /// </summary>
        private bool _profilePhotoCleanupPending;
        private string _editableUsername = string.Empty;
        private string _usernameStatus = string.Empty;
        private bool _isUsernameBusy;
        private Country _selectedCountry;
        private PilotCountryProfile _countryProfile;
        private string _countryStatus = string.Empty;
        private string _profilePhotoUrl;
        private bool _isPmdgIntegrationBusy;
        private string _pmdgIntegrationStatus = string.Empty;
        private string _pmdgLiveAircraftTitle = "No aircraft detected";
        private string _pmdgLiveStatus = "Waiting for simulator telemetry";
        private string _pmdgLiveDetail = "Load an aircraft in MSFS to verify its live integration.";
        /// <summary>
        /// Shared by OnFlightDataReceived and UpdatePmdgLiveStatus: the last title, provider family
        /// and switch-state combination seen, so telemetry frames that change none of them post no
        /// UI work.
        /// </summary>
        private string _lastPmdgLiveSignature = string.Empty;
        private string _justFlightLiveAircraftTitle = "No aircraft detected";
        private string _justFlightLiveStatus = "Waiting for simulator telemetry";
        private string _justFlightLiveDetail = "Load a Just Flight aircraft to verify its development compatibility.";
        private bool _isAuthBusy;


        /// <summary>
        /// Subscribes to five service and store events that Dispose later detaches. The collections
        /// are created before the Build calls that fill them, and both live-status methods are
        /// seeded from the simulator's current data so the panels are filled before the next
        /// telemetry frame. analyticsService may be null; it is only used through a
        /// null-conditional call. The session restore task is discarded, so an exception from it is
        /// not observed here.
        /// </summary>
        public SettingsViewModel(IUserService userService, IAirlineService airlineService,
            IFlightService flightService, IAuthService authService, IUsernameService usernameService,
            ILiveFlightService liveFlightService, IPilotProfileService pilotProfileService,
            IAnnouncementService announcementService, ICabinMusicService cabinMusicService,
            IPmdgIntegrationService pmdgIntegration, ISimConnectService simConnectService,
            IAnalyticsService? analyticsService = null)
        {
            _userService = userService;
            _airlineService = airlineService;
            _flightService = flightService;
            _authService = authService;
            _usernameService = usernameService;
            _liveFlightService = liveFlightService;
            _pilotProfileService = pilotProfileService;
            _announce = announcementService;
            _music = cabinMusicService;
            _pmdgIntegration = pmdgIntegration;
            _simConnect = simConnectService;
            _worldEventAnalytics = analyticsService;
            _authService.AuthChanged += OnAuthChanged;
            _announce.PlaybackChanged += OnPlaybackChanged;
            _pmdgIntegration.Changed += OnPmdgIntegrationChanged;
            _simConnect.FlightDataReceived += OnFlightDataReceived;
            PaStore.SaveStateChanged += OnAudioSaveStateChanged;
            Achievements = new ObservableCollection<Achievement>();
            RecentFlights = new ObservableCollection<Flight>();
            CabinAnnouncements = new ObservableCollection<CabinAnnouncementRow>();
            AnnouncementSets = new ObservableCollection<PaSetCard>();
            CabinMusicTracks = new ObservableCollection<CabinMusicTrack>();
            PmdgIntegrations = new ObservableCollection<PmdgIntegrationInfo>();
            // Filled once from the catalog; nothing else in this class adds to or clears this
            // collection.
            JustFlightIntegrations = new ObservableCollection<JustFlightAircraftCompatibility>(JustFlightCompatibilityCatalog.All);
            BuildCabinAnnouncementRows();
            BuildCabinMusicTracks();
            BuildSetCards();
            RefreshPmdgIntegrations();
            UpdatePmdgLiveStatus(_simConnect.CurrentFlightData);
            UpdateJustFlightLiveStatus(_simConnect.CurrentFlightData);
            LocalizationService.Instance.PropertyChanged += OnInterfaceLanguageChanged;
            // ChangeUsernameCommand's can-execute is CanChangeUsername; the EditableUsername and
            // IsUsernameBusy setters and RefreshDisplayProperties raise RaiseCanExecuteChanged so
            // the button follows it.
            RetrySettingsSaveCommand = new AsyncRelayCommand(RetrySettingsSaveAsync);
            ChangeUsernameCommand = new AsyncRelayCommand(ExecuteChangeUsernameAsync, () => CanChangeUsername);
            // Clearing goes through the ProfilePhotoUrl setter, so it notifies HasProfilePhoto,
            // writes null to the user and saves exactly as choosing a new photo does.
            ClearPhotoCommand = new RelayCommand(() => { ProfilePhotoUrl = null; });
            SignInCommand = new AsyncRelayCommand(ExecuteSignInAsync);
            SignOutCommand = new AsyncRelayCommand(ExecuteSignOutAsync);
            OpenPrivacyPolicyCommand = new RelayCommand(OpenPrivacyPolicy);
            ClosePrivacyPolicyCommand = new RelayCommand(() => IsPrivacyPolicyVisible = false);
            OpenTutorialCommand = new RelayCommand(() => TutorialRequested?.Invoke());
            OpenSimBriefAccountCommand = new RelayCommand(OpenSimBriefAccount);
            _ = _authService.TryRestoreSessionAsync();
        }

        public ICommand SignInCommand { get; }
        public ICommand SignOutCommand { get; }

        public ObservableCollection<PmdgIntegrationInfo> PmdgIntegrations { get; }

        public ObservableCollection<JustFlightAircraftCompatibility> JustFlightIntegrations { get; }
        // Set by the main window when the first-run tutorial is available to replay.
        public event Action TutorialRequested;
        public ICommand OpenPrivacyPolicyCommand { get; }
        public ICommand ClosePrivacyPolicyCommand { get; }
        public ICommand OpenSimBriefAccountCommand { get; }
        /// <summary>
        /// Fixed at false, so any view bound to it keeps the compatibility preview hidden.
        /// </summary>
        public bool IsJustFlightCompatibilityPreviewVisible => false;

        public bool IsPmdgIntegrationBusy { get => _isPmdgIntegrationBusy; private set => SetProperty(ref _isPmdgIntegrationBusy, value); }
        public string PmdgIntegrationStatus { get => _pmdgIntegrationStatus; private set => SetProperty(ref _pmdgIntegrationStatus, value); }
        public string PmdgLiveAircraftTitle { get => _pmdgLiveAircraftTitle; private set => SetProperty(ref _pmdgLiveAircraftTitle, value); }
        public string PmdgLiveStatus { get => _pmdgLiveStatus; private set => SetProperty(ref _pmdgLiveStatus, value); }
        public string PmdgLiveDetail { get => _pmdgLiveDetail; private set => SetProperty(ref _pmdgLiveDetail, value); }

        public string JustFlightLiveAircraftTitle { get => _justFlightLiveAircraftTitle; private set => SetProperty(ref _justFlightLiveAircraftTitle, value); }
        public string JustFlightLiveStatus { get => _justFlightLiveStatus; private set => SetProperty(ref _justFlightLiveStatus, value); }
        public string JustFlightLiveDetail { get => _justFlightLiveDetail; private set => SetProperty(ref _justFlightLiveDetail, value); }

        /// <summary>
        /// The integration service may raise Changed on any thread; posting moves the collection
        /// rebuild onto the UI thread that owns PmdgIntegrations.
        /// </summary>
        private void OnPmdgIntegrationChanged(object sender, EventArgs e)
            => Dispatcher.UIThread.Post(RefreshPmdgIntegrations);

        /// <summary>
        /// Rebuilds the list from scratch instead of diffing it. force: true bypasses the signature
        /// check so the live status is recomputed together with the list even when telemetry has
        /// not changed.
        /// </summary>
        private void RefreshPmdgIntegrations()
        {
            PmdgIntegrations.Clear();
            foreach (var integration in _pmdgIntegration.Integrations) PmdgIntegrations.Add(integration);
            UpdatePmdgLiveStatus(_simConnect.CurrentFlightData, force: true);
        }

        /// <summary>
        /// Runs for every telemetry frame on the thread that raises it. It returns early when the
        /// four fields the panels use are unchanged, so only real changes are posted to the UI
        /// thread. The signature is stored before posting, and the posted call passes force: true
        /// because UpdatePmdgLiveStatus could otherwise match that stored signature and skip the
        /// update.
        /// </summary>
        private void OnFlightDataReceived(object sender, FlightDataEventArgs e)
        {
            var data = e.FlightData;
            // Example: title "B737", family F, switches false, unconfirmed false gives
            // "B737|F|False|False"; the same values in the next frame compare equal and return at
            // once.
            var signature = $"{data.AircraftTitle}|{data.SwitchProviderFamily}|{data.AuthenticSwitchesAvailable}|{data.ProviderMatchedButUnconfirmed}";
            if (string.Equals(signature, _lastPmdgLiveSignature, StringComparison.Ordinal)) return;
            _lastPmdgLiveSignature = signature;
            Dispatcher.UIThread.Post(() =>
            {
                UpdatePmdgLiveStatus(data, true);
                UpdateJustFlightLiveStatus(data);
            });
        }

        /// <summary>
        /// Chooses one of three states: no data or a blank title gives the placeholder texts, a
        /// title the catalog does not match reports no such aircraft, and a match shows the
        /// definition's display name and takeoff configuration. Unlike UpdatePmdgLiveStatus it has
        /// no signature check of its own.
        /// </summary>
        private void UpdateJustFlightLiveStatus(FlightData data)
        {
            var title = data?.AircraftTitle?.Trim() ?? string.Empty;
            if (data == null || string.IsNullOrWhiteSpace(title))
            {
                JustFlightLiveAircraftTitle = "No aircraft detected";
                JustFlightLiveStatus = "Waiting for simulator telemetry";
                JustFlightLiveDetail = "Load a Just Flight aircraft to verify its development compatibility.";
                return;
            }

            JustFlightLiveAircraftTitle = title;

            var definition = JustFlightCompatibilityCatalog.Match(title);
            if (definition == null)
            {
                JustFlightLiveStatus = "No Just Flight aircraft detected";
                JustFlightLiveDetail = "The loaded aircraft continues to use its existing Melsavio integration.";
                return;
            }

            JustFlightLiveStatus = $"{definition.DisplayName} recognized";
            JustFlightLiveDetail = $"{definition.TakeoffConfiguration}. Unverified custom switch readings are protected from false failures.";
        }

        /// <summary>
        /// Picks one of four outcomes in order: no aircraft, a title that neither static title
        /// check recognises, authentic switch data available, or a recognised aircraft with no
        /// broadcast received. Without force it skips when both the signature and the displayed
        /// title are unchanged; it also records the signature, which later telemetry frames compare
        /// against.
        /// </summary>
        private void UpdatePmdgLiveStatus(FlightData data, bool force = false)
        {
            var title = data?.AircraftTitle?.Trim() ?? string.Empty;
            // Null data yields an empty signature, so a later frame with any aircraft differs from
            // it.
            var signature = data == null
                ? string.Empty
                : $"{title}|{data.SwitchProviderFamily}|{data.AuthenticSwitchesAvailable}|{data.ProviderMatchedButUnconfirmed}";
            if (!force && string.Equals(signature, _lastPmdgLiveSignature, StringComparison.Ordinal)
                && string.Equals(PmdgLiveAircraftTitle, title, StringComparison.Ordinal)) return;
            _lastPmdgLiveSignature = signature;

            if (data == null || string.IsNullOrWhiteSpace(title))
            {
                PmdgLiveAircraftTitle = "No aircraft detected";
                PmdgLiveStatus = "Waiting for simulator telemetry";
                PmdgLiveDetail = "Load an aircraft in MSFS to verify its live integration.";
                return;
            }

            PmdgLiveAircraftTitle = title;
            // Any title outside both recognised families gets the standard telemetry text whatever
            // the switch flags say.
            if (!PmdgIntegrationService.IsKnownPmdg737Title(title) && !PmdgIntegrationService.IsKnownPmdg777Title(title))
            {
                PmdgLiveStatus = "Standard SimConnect telemetry";
                PmdgLiveDetail = "This aircraft does not require PMDG's local data broadcast.";
                return;
            }

            // For a recognised title, AuthenticSwitchesAvailable alone decides between the
            // received and not-received texts.
            if (data.AuthenticSwitchesAvailable)
            {
                PmdgLiveStatus = "Live PMDG data received";
                PmdgLiveDetail = $"{data.SwitchProviderFamily} is supplying authentic doors, signs, lights, transponder and FMC data.";
                return;
            }

            PmdgLiveStatus = "PMDG detected · broadcast not received";
            PmdgLiveDetail = "Enable or repair every detected MSFS profile below, then reload the aircraft once.";
        }

        /// <summary>
        /// The busy flag makes overlapping calls, or a blank family id, return at once. Enable runs
        /// on a thread-pool thread through Task.Run so it does not block the caller; when called
        /// from the UI thread, the status and list updates after await resume there. If Enable
        /// throws, the exception reaches the caller after the finally block has cleared the busy
        /// flag, and the status text is left unchanged.
        /// </summary>
        public async Task EnablePmdgIntegrationAsync(string familyId)
        {
            if (IsPmdgIntegrationBusy || string.IsNullOrWhiteSpace(familyId)) return;
            IsPmdgIntegrationBusy = true;
            try
            {
                var result = await Task.Run(() => _pmdgIntegration.Enable(familyId));
                PmdgIntegrationStatus = result.Message;
                RefreshPmdgIntegrations();
            }
            finally
            {
                IsPmdgIntegrationBusy = false;
            }
        }

        public ICommand OpenTutorialCommand { get; }

        public bool IsPrivacyPolicyVisible { get => _isPrivacyPolicyVisible; set => SetProperty(ref _isPrivacyPolicyVisible, value); }

        /// <summary>
        /// These account properties read the auth service on each access; the view only re-reads
        /// them when OnAuthChanged raises their notifications.
        /// </summary>
        public bool IsSignedIn => _authService.IsSignedIn;
        public bool IsSignedOut => !_authService.IsSignedIn;
        public string AccountEmail => _authService.CurrentUser?.Email ?? "";
        public string AccountUsername => Username;
        public string InstalledAppVersion => AppVersionInfo.Current;

        public bool IsAuthBusy { get => _isAuthBusy; set => SetProperty(ref _isAuthBusy, value); }

        public string AuthStatus { get => _authStatus; set => SetProperty(ref _authStatus, value); }

        /// <summary>
        /// Posts because AuthChanged may be raised off the UI thread. It only re-notifies the
        /// computed account properties and does not change CurrentUser.
        /// </summary>
        private void OnAuthChanged() => Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(IsSignedIn));
            OnPropertyChanged(nameof(IsSignedOut));
            OnPropertyChanged(nameof(AccountEmail));
            OnPropertyChanged(nameof(AccountUsername));
        });

        /// <summary>
        /// The IsAuthBusy check stops a second browser sign-in while one is pending. A null user is
        /// shown as a cancellation, and an exception as a failure message. Status changes go
        /// through InvokeAsync because the code after the await may not be on the UI thread, and
        /// the finally block always clears the busy flag.
        /// </summary>
        private async Task ExecuteSignInAsync()
        {
            if (IsAuthBusy) return;
            IsAuthBusy = true;
            AuthStatus = "Opening your browser to sign in…";
            try
            {
                var user = await _authService.SignInWithGoogleAsync();
                await Dispatcher.UIThread.InvokeAsync(() => AuthStatus = user != null ? "Signed in as " + user.Email + "." : "Sign-in was cancelled.");
            }
            catch (Exception ex)
            {
                await Dispatcher.UIThread.InvokeAsync(() => AuthStatus = "Sign-in failed: " + ex.Message);
            }
            finally
            {
                await Dispatcher.UIThread.InvokeAsync(() => IsAuthBusy = false);
            }
        }

        // Set by the main window so signing out never strands logbook data in memory.
        public event Func<Task> SignOutRequested;

        /// <summary>
        /// When a handler is attached it performs the whole sign-out, and this method neither calls
        /// SignOutAsync nor sets AuthStatus. With several handlers on this Func&lt;Task&gt; event,
        /// invoking it returns only the last handler's task.
        /// </summary>
        private async Task ExecuteSignOutAsync()
        {
            if (SignOutRequested != null)
            {
                await SignOutRequested();
                return;
            }

            await _authService.SignOutAsync();
            await Dispatcher.UIThread.InvokeAsync(() => AuthStatus = "Signed out.");
        }
        /// <summary>
        /// Loads the blocks only while the collection is empty; an error block counts as content,
        /// so later opens show the same blocks without reading the file again.
        /// </summary>
        private void OpenPrivacyPolicy()
        {
            if (PrivacyPolicyBlocks.Count == 0) LoadPrivacyPolicyBlocks();
            IsPrivacyPolicyVisible = true;
        }

        /// <summary>
        /// Looks for PRIVACY.md next to the application, then resolves it against the current
        /// working directory, and otherwise shows a single not-found block. The file is parsed as a
        /// small Markdown subset, one block per non-blank line.
        /// </summary>
        private void LoadPrivacyPolicyBlocks()
        {
            PrivacyPolicyBlocks.Clear();
            var titleBrush = new SolidColorBrush(Color.Parse("#d8ecf8"), 1);
            var headingBrush = new SolidColorBrush(Color.Parse("#b6d9fc"), 1);
            var bodyBrush = new SolidColorBrush(Color.Parse("#c7d3ea"), 1);
            var mutedBrush = new SolidColorBrush(Color.Parse("#81899b"), 1);

            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "PRIVACY.md");
                if (!File.Exists(path)) path = Path.GetFullPath("PRIVACY.md");
                if (!File.Exists(path)) { AddPrivacyBlock("The privacy policy could not be found in this build.", 14, FontWeight.Normal, bodyBrush, new Avalonia.Thickness(0)); return; }

                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.TrimEnd();
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // Only trailing whitespace is trimmed, so prefixes must start at the first
                    // column. Example: "## Data we keep" becomes a 16-point heading "Data we
                    // keep", "- item" becomes a bulleted "item", but "  - item" matches no prefix
                    // and is shown as plain text with its leading spaces.
                    if (line.StartsWith("# "))
                        AddPrivacyBlock(line[2..].Trim(), 22, FontWeight.Bold, titleBrush, new Avalonia.Thickness(0, 0, 0, 4));
                    else if (line.StartsWith("## "))
                        AddPrivacyBlock(line[3..].Trim(), 16, FontWeight.SemiBold, headingBrush, new Avalonia.Thickness(0, 16, 0, 4));
                    else if (line.StartsWith("- ") || line.StartsWith("* "))
                        AddPrivacyBlock(line[2..].Trim(), 14, FontWeight.Normal, bodyBrush, new Avalonia.Thickness(4, 3, 0, 3), "•");
                    else if (line.StartsWith("Last updated", StringComparison.OrdinalIgnoreCase))
                        AddPrivacyBlock(line, 13, FontWeight.Medium, mutedBrush, new Avalonia.Thickness(0, 0, 0, 8));
                    else
                        AddPrivacyBlock(line, 14, FontWeight.Normal, bodyBrush, new Avalonia.Thickness(0, 6, 0, 0));
                }
            }
            catch (Exception ex)
            {
                // Blocks added before the failure stay in place, and the error block is appended
                // after them.
                AddPrivacyBlock("Could not load the privacy policy: " + ex.Message, 14, FontWeight.Normal, bodyBrush, new Avalonia.Thickness(0));
            }
        }

        /// <summary>
        /// On a real change it notifies the name-based properties and resets EditableUsername to
        /// the new user's name, which also reruns validation. Other data is loaded by
        /// SetCurrentUser, not here.
        /// </summary>
        public User CurrentUser
        {
            get => _currentUser;
            set
            {
                if (!SetProperty(ref _currentUser, value)) return;
                OnPropertyChanged(nameof(Username));
                OnPropertyChanged(nameof(AccountUsername));
                OnPropertyChanged(nameof(UsernameInitial));
                EditableUsername = Username;
            }
        }

        public Airline CurrentAirline
        {
            get => _currentAirline;
            set => SetProperty(ref _currentAirline, value);
        }

        public FlightStatistics FlightStatistics
        {
            get => _flightStatistics;
            set => SetProperty(ref _flightStatistics, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// Reading gives precedence to the settings save error, then to PaStore's save failure,
        /// then to the plain message. Setting it while an error is active stores the value, but
        /// readers keep seeing the error until it is cleared.
        /// </summary>
        public string StatusMessage
        {
            get => _settingsSaveFailed
                ? _settingsSaveErrorMessage
                : PaStore.LastSaveFailed
                    ? $"Couldn't save cabin audio settings: {PaStore.LastSaveError}"
                    : _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }
        private string _statusMessage = "";

        public ObservableCollection<Achievement> Achievements { get; }
        public ObservableCollection<Flight> RecentFlights { get; }

        /// <summary>
        /// Blank or missing names fall back to "Pilot", so UsernameInitial always has a first
        /// character to take.
        /// </summary>
        public string Username => string.IsNullOrWhiteSpace(CurrentUser?.Username) ? "Pilot" : CurrentUser.Username.Trim();
        public string UserEmail => CurrentUser?.Email ?? "";
        public string PilotRank => CurrentUser?.CurrentLevel.DisplayName() ?? PilotLevel.JuniorFirstOfficer.DisplayName();
        public string CurrentXP => CurrentUser?.CurrentXP.ToString("N0") ?? "0";
        public string NextLevelXP => CurrentUser?.XPRequiredForNextLevel.ToString("N0") ?? "—";
        public string TotalEarnings => CurrentUser?.TotalEarnings.ToString("C0") ?? "$0";
        public string HourlyRate => CurrentUser == null ? "N/A" : Economy.PerFlightSalaryDisplay(CurrentUser.EmployerTier, CurrentUser.CurrentLevel);
        public double XPProgress => CurrentUser?.XPProgressPercentage ?? 0;
        public string CurrentEmployer => CurrentAirline?.Name ?? "Unemployed";
        public string EmployerFlag => CurrentAirline?.CountryFlag ?? "";
        public string EmploymentDuration
        {
            get
            {
                // A default start date counts as not employed. Example: a start 45.6 days ago
                // formats with F0 as "46 days".
                if (CurrentUser != null && CurrentUser.EmploymentStartDate != default(DateTime))
                {
                    var duration = DateTime.UtcNow - CurrentUser.EmploymentStartDate;
                    return $"{duration.TotalDays:F0} days";
                }
                return "Not employed";
            }
        }

        public string TotalFlights => FlightStatistics?.TotalFlights.ToString("N0") ?? "0";
        public string CompletedFlights => FlightStatistics?.CompletedFlights.ToString("N0") ?? "0";
        /// <summary>
        /// Shows a dash unless the user reports authoritative statistics, even when
        /// FlightStatistics has been loaded.
        /// </summary>
        public string TotalFlightTime => CurrentUser?.HasAuthoritativeFlightStatistics != true
            ? "—"
            : FlightTimeFormat.Duration(CurrentUser.AuthoritativeTotalFlightSeconds);
        public string StatisticsEarnings => FlightStatistics?.TotalEarnings.ToString("C0") ?? "$0";
        public string StatisticsXP => FlightStatistics?.TotalXP.ToString("N0") ?? "0";
        public string OnTimePercentage => FlightStatistics == null ? "0%" : $"{FlightStatistics.OnTimePercentage:F1}%";
        /// <summary>
        /// Example: a streak of 1 gives "1 day", 12 gives "12 days", and missing statistics give "0
        /// days".
        /// </summary>
        public string FlightStreak => (FlightStatistics?.FlightStreak ?? 0) == 1 ? "1 day" : $"{(FlightStatistics?.FlightStreak ?? 0):N0} days";
        public string FavoriteAircraft => !string.IsNullOrWhiteSpace(FlightStatistics?.FavoriteAircraft)
            ? AircraftIdentityDisplay.Format(FlightStatistics.FavoriteAircraft, FlightStatistics.FavoriteAircraftProviderFamily)
            : "None";
        public string MostFlownRoute => FlightStatistics?.MostFlownRoute ?? "None";
        /// <summary>
        /// A missing statistics object or a non-positive duration both show "None".
        /// </summary>
        public string LongestFlight => FlightStatistics == null || FlightStatistics.LongestFlightSeconds <= 0 ? "None" : FlightTimeFormat.Duration(FlightStatistics.LongestFlightSeconds);

        /// <summary>
        /// Holds the text-box value, separate from the saved name. A blank value shows no error;
        /// otherwise the UsernamePolicy error text is shown, or nothing when the value is valid.
        /// </summary>
        public string EditableUsername
        {
            get => _editableUsername;
            set
            {
                if (!SetProperty(ref _editableUsername, value)) return;
                UsernameStatus = string.IsNullOrWhiteSpace(value) || UsernamePolicy.TryValidate(value, out _, out var error) ? string.Empty : error;
                OnPropertyChanged(nameof(CanChangeUsername));
                (ChangeUsernameCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public string UsernameStatus { get => _usernameStatus; private set => SetProperty(ref _usernameStatus, value); }

        public bool IsUsernameBusy
        {
            get => _isUsernameBusy;
            private set
            {
                if (!SetProperty(ref _isUsernameBusy, value)) return;
                OnPropertyChanged(nameof(CanChangeUsername));
                OnPropertyChanged(nameof(ChangeUsernameButtonText));
                (ChangeUsernameCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Requires no pending change, a loaded user, a value that passes UsernamePolicy, and a
        /// normalised form that differs ordinally from the current Username, so resubmitting the
        /// current name keeps the command disabled.
        /// </summary>
        public bool CanChangeUsername => !IsUsernameBusy && CurrentUser != null && UsernamePolicy.TryValidate(EditableUsername, out var normalized, out _) && !string.Equals(normalized, Username, StringComparison.Ordinal);
        public string ChangeUsernameButtonText => IsUsernameBusy ? "Updating…" : "Update username";

        /// <summary>
        /// UseShellExecute hands the address to the operating system's default handler; any failure
        /// shows a status message with the address to visit by hand.
        /// </summary>
        private void OpenSimBriefAccount()
        {
            if (_isDisposed) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://dispatch.simbrief.com/account",
                    UseShellExecute = true
                });
            }
            catch
            {
                StatusMessage = "Couldn't open SimBrief. Visit dispatch.simbrief.com/account.";
            }
        }

        /// <summary>
        /// The bound value always updates, but only an empty or valid Pilot ID is written to the
        /// user and saved; an invalid one shows a status message and leaves the user's stored alias
        /// unchanged. The save task is kept in _simBriefSave so SaveSimBriefPilotIdAsync can await
        /// it.
        /// </summary>
        public string SimBriefAlias
        {
            get => _simBriefAlias;
            set
            {
                if (!SetProperty(ref _simBriefAlias, value)) return;
                if (EditableSettingsOwner is not { } user) return;
                var normalized = (value ?? "").Trim();
                // An empty value is accepted, so a saved ID can be cleared.
                if (normalized.Length > 0 && !FtuxViewModel.IsValidSimBriefPilotId(normalized))
                {
                    StatusMessage = "Enter the 1–7 digit Pilot ID from your SimBrief account.";
                    return;
                }
                user.SimBriefAlias = normalized;
                _simBriefSave = SaveUserSettingsAsync(user);
            }
        }

        /// <summary>Flushes the last editable Settings value before another window reads it.</summary>
        public Task SaveSimBriefPilotIdAsync() => _simBriefSave;

        /// <summary>
        /// Same pattern as SimBriefAlias, but the error goes to VatsimCidError, which is cleared on
        /// each accepted value, and the save task is discarded.
        /// </summary>
        public string VatsimCid
        {
            get => _vatsimCid;
            set
            {
                if (!SetProperty(ref _vatsimCid, value)) return;
                if (EditableSettingsOwner is not { } user) return;
                var normalized = (value ?? "").Trim();
                if (normalized.Length > 0 && !VatsimStatusService.TryParseCid(normalized, out _))
                {
                    VatsimCidError = "Enter a numeric VATSIM CID.";
                    return;
                }
                VatsimCidError = "";
                user.VatsimCid = normalized;
                _ = SaveUserSettingsAsync(user);
            }
        }

        public string VatsimCidError { get => _vatsimCidError; private set => SetProperty(ref _vatsimCidError, value); }

        public bool ShowWorldEventPreferences => true;

        /// <summary>
        /// The preference is stored through WeeklyEventsPolicy with the current UTC time. The
        /// analytics call only runs when a service was supplied, and its task is not awaited.
        /// </summary>
        public bool WeeklyEventPreviewsEnabled
        {
            get => _weeklyEventPreviewsEnabled;
            set
            {
                if (!SetProperty(ref _weeklyEventPreviewsEnabled, value)) return;
                if (EditableSettingsOwner is not { } user) return;
                WeeklyEventsPolicy.SetPreference(user, value, DateTimeOffset.UtcNow);
                _worldEventAnalytics?.TrackWorldEventAsync(value ? "previewEnabled" : "previewDisabled", "", "settings");
                _ = SaveUserSettingsAsync(user);
            }
        }
        private string _simBriefAlias = "";
        private string _vatsimCid = "";
        private Task _simBriefSave = Task.CompletedTask;
        private string _vatsimCidError = "";
        private bool _weeklyEventPreviewsEnabled = true;
        private bool _isPrivacyPolicyVisible;
        /// <summary>
        /// A null value or a change that is not allowed reverts the selection. Re-selecting the
        /// country already on the profile does nothing, and any other country starts
        /// SaveCountryAsync. During LoadUserDataAsync, EditableSettingsOwner is null, so the setter
        /// returns before any of this runs.
        /// </summary>
        public Country SelectedCountry
        {
            get => _selectedCountry;
            set
            {
                if (!SetProperty(ref _selectedCountry, value)) return;
                if (EditableSettingsOwner is not { } user) return;
                if (value == null || !CanChangeCountry) { RestoreCountrySelection(); return; }
                if (string.Equals(_countryProfile?.HomeCountryCode, value.Code, StringComparison.OrdinalIgnoreCase)) return;
                _ = SaveCountryAsync(user, value.Code);
            }
        }

        /// <summary>
        /// False until ReadCountryAsync has supplied a profile, so selections made before then
        /// revert.
        /// </summary>
        public bool CanChangeCountry => !_isDisposed && !_isCountryBusy && (_countryProfile?.CanChange ?? false);
        public string CountryStatus { get => _countryStatus; private set => SetProperty(ref _countryStatus, value); }
        /// <summary>
        /// The specific date is shown only when the profile forbids a change and gives an
        /// availability time; it is converted to local time for display.
        /// </summary>
        public string CountryBenefitText
        {
            get
            {
                if (_countryProfile?.CanChange == false &&
                    _countryProfile.CountryChangeAvailableAtUtc is { } availableAt)
                {
                    return $"Airlines from your country give you 1.2× better acceptance odds. You can change country again on {availableAt.ToLocalTime():MMM d, yyyy}.";
                }

                return "Airlines from your country give you 1.2× better acceptance odds. You can change country once every 30 days.";
            }
        }

        /// <summary>
        /// HasProfilePhoto is notified before the owner check, so the picture updates even while
        /// settings are being restored; the write-back and save only happen for an editable owner.
        /// </summary>
        public string ProfilePhotoUrl
        {
            get => _profilePhotoUrl;
            set
            {
                if (!SetProperty(ref _profilePhotoUrl, value)) return;
                OnPropertyChanged(nameof(HasProfilePhoto));
                if (EditableSettingsOwner is not { } user) return; user.ProfilePhotoUrl = value; _ = SaveUserSettingsAsync(user);
            }
        }

        /// <summary>
        /// Checks the file on each read, so a deleted avatar file hides the photo without changing
        /// ProfilePhotoUrl.
        /// </summary>
        public bool HasProfilePhoto => !string.IsNullOrWhiteSpace(_profilePhotoUrl) && File.Exists(_profilePhotoUrl);
        public string UsernameInitial => Username.Substring(0, 1).ToUpperInvariant();
        /// <summary>
        /// Example: a height of 500 gives 452, while 150 is raised to the 160 minimum; a width of
        /// 1000 gives 904, while 300 is raised to 320.
        /// </summary>
        public static readonly IValueConverter HeightMinusMargin = new FuncValueConverter<double, double>(h => Math.Max(160, h - 48));
        public static readonly IValueConverter WidthMinusMargin = new FuncValueConverter<double, double>(w => Math.Max(320, w - 96));

        public ICommand RetrySettingsSaveCommand { get; }
        public ICommand ChangeUsernameCommand { get; }

        public ICommand ClearPhotoCommand { get; }

        /// <summary>
        /// Precedence when reading: any save failure, then a country save in progress, then the
        /// stored status text.
        /// </summary>
        public string SettingsSaveStatus { get => SettingsSaveFailed ? "Couldn't save changes" : _isCountryBusy ? "Saving…" : _settingsSaveStatus; private set => SetProperty(ref _settingsSaveStatus, value); }

        /// <summary>
        /// Reads true when either this view model's save or PaStore's save has failed; the setter
        /// only changes the local flag and re-notifies the two texts that depend on it.
        /// </summary>
        public bool SettingsSaveFailed
        {
            get => _settingsSaveFailed || PaStore.LastSaveFailed;
            private set
            {
                if (!SetProperty(ref _settingsSaveFailed, value)) return;
                OnPropertyChanged(nameof(SettingsSaveStatus));
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        /// <summary>
        /// The two retries are independent: PaStore is retried when its save failed, and the user
        /// settings are saved again only when the local save failed and the owner is still
        /// editable.
        /// </summary>
        private async Task RetrySettingsSaveAsync()
        {
            if (_isDisposed) return;
            if (PaStore.LastSaveFailed) PaStore.RetrySave();
            if (_settingsSaveFailed && EditableSettingsOwner is { } user) await SaveUserSettingsAsync(user);
        }

        /// <summary>
        /// The owner must still be the displayed user, the auth session generation must equal the
        /// one captured in SetCurrentUser, and the signed-in uid must equal the owner's id.
        /// </summary>
        private bool IsSettingsOwnerCurrent(User owner)
            => ReferenceEquals(CurrentUser, owner)
            && _authService.SessionGeneration == _settingsSessionGeneration
            && string.Equals(_authService.CurrentUser?.Uid, owner.Id, StringComparison.Ordinal);

        /// <summary>
        /// Null while restoring, after Dispose, or when the displayed user no longer belongs to the
        /// current session; setters use it to decide whether to write and save.
        /// </summary>
        private User EditableSettingsOwner => !_isRestoringSettings && !_isDisposed && CurrentUser is { } user && IsSettingsOwnerCurrent(user) ? user : null;

        /// <summary>
        /// The version is taken and the status set before waiting on the gate, so the UI shows
        /// "Saving…" at once and a newer edit supersedes any save still queued.
        /// </summary>
        private async Task SaveUserSettingsAsync(User owner)
        {
            var version = ++_settingsSaveVersion;
            SettingsSaveStatus = "Saving…";
            SettingsSaveFailed = false;
            await _settingsSaveGate.WaitAsync();
            try
            {
                // A superseded save, or one for an owner from an old session, skips the service
                // call but still releases the gate in finally.
                if (version != _settingsSaveVersion || !IsSettingsOwnerCurrent(owner)) return;
                await _userService.UpdateUserAsync(owner);
                // Checked again after the await because another edit or a sign-out may have
                // happened during the update; only a still-current save reports success and runs
                // photo cleanup.
                if (version == _settingsSaveVersion && IsSettingsOwnerCurrent(owner))
                {
                    CleanupSavedProfilePhotos(owner);
                    SettingsSaveStatus = "Saved automatically";
                    // Clears StatusMessage only when it currently reads the same text as the
                    // stored error, so other messages stay.
                    if (StatusMessage == _settingsSaveErrorMessage) StatusMessage = "";
                    _settingsSaveErrorMessage = "";
                }
            }
            catch (Exception ex)
            {
                // Failures of superseded or stale saves are dropped without changing the status.
                if (version != _settingsSaveVersion || !IsSettingsOwnerCurrent(owner)) return;
                SettingsSaveStatus = "Couldn't save changes";
                _settingsSaveErrorMessage = "Couldn't save changes: " + ex.Message;
                SettingsSaveFailed = true;
            }
            finally
            {
                _settingsSaveGate.Release();
            }
        }

        /// <summary>
        /// The country is set through the profile service first; only then is the returned code
        /// copied into both of the owner's country fields and the user settings saved.
        /// SaveUserSettingsAsync catches its own errors, so a failed settings save does not reach
        /// this catch block.
        /// </summary>
        private async Task SaveCountryAsync(User owner, string countryCode)
        {
            _isCountryBusy = true;
            CountryStatus = "Saving country…";
            RefreshCountryProperties();
            try
            {
                var updated = await _pilotProfileService.SetCountryAsync(countryCode);
                if (!IsSettingsOwnerCurrent(owner)) return;
                _countryProfile = updated;
                owner.HomeCountryCode = updated.HomeCountryCode;
                owner.CountryRanksCountryCode = updated.HomeCountryCode;
                RestoreCountrySelection();
                CountryStatus = "Country saved.";
                await SaveUserSettingsAsync(owner);
            }
            catch (Exception ex)
            {
                // Task.Yield makes the rest of the catch block run asynchronously, after the
                // caller, which may still be the SelectedCountry setter, has returned.
                await Task.Yield();
                if (!IsSettingsOwnerCurrent(owner)) return;
                RestoreCountrySelection();
                CountryStatus = "Couldn't save country: " + ex.Message;
            }
            finally
            {
                // Runs on success, failure and the stale-owner return, so the selector is always
                // re-enabled and the save status re-read.
                _isCountryBusy = false;
                RefreshCountryProperties();
            }
        }

        /// <summary>
        /// Prefers the code from the verified profile and falls back to the user's stored code; an
        /// unknown or null code selects nothing. The field is set with the property name, which
        /// notifies the view without running the SelectedCountry setter's save logic.
        /// </summary>
        private void RestoreCountrySelection()
        {
            var code = _countryProfile?.HomeCountryCode ?? CurrentUser?.HomeCountryCode;
            SetProperty(ref _selectedCountry, Countries.FirstOrDefault(country => string.Equals(country.Code, code, StringComparison.OrdinalIgnoreCase)), nameof(SelectedCountry));
        }

        /// <summary>
        /// Order: the username service change, then the local user, the live-flight entry, the text
        /// box, the persisted user and the display notifications. If a step throws, its message
        /// becomes the status and the steps before it stay applied.
        /// </summary>
        private async Task ExecuteChangeUsernameAsync()
        {
            if (CurrentUser == null || !CanChangeUsername) return;
            IsUsernameBusy = true;
            UsernameStatus = "Updating username…";
            try
            {
                var updated = await _usernameService.ChangeAsync(EditableUsername);
                CurrentUser.Username = updated.Username;
                _liveFlightService.UpdateActiveUsername(CurrentUser.Id, updated.Username);
                // After this EditableUsername equals Username, so CanChangeUsername turns false
                // until the text is edited again.
                EditableUsername = updated.Username;
                await _userService.UpdateUserAsync(CurrentUser);
                RefreshDisplayProperties();
                UsernameStatus = "Username updated.";
            }
            catch (Exception ex) { UsernameStatus = ex.Message; }
            finally { IsUsernameBusy = false; }
        }

        /// <summary>
        /// Only acts for an editable owner and an existing source file. The copy goes to a new file
        /// named from the user id and the current tick count, and ProfilePhotoUrl then writes and
        /// saves it.
        /// </summary>
        public void SetProfilePhoto(string sourcePath)
        {
            if (EditableSettingsOwner is not { } user) return;
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return;
                // Always copy into a UNIQUE file keyed by user + time; older copies are
                // removed once the new photo has been saved. This guarantees the new photo
                // actually shows, can't be served from a cached image, and never collides
                // with another user's photo.
                var dir = Path.Combine(AppPaths.Root, "profile");
                Directory.CreateDirectory(dir);
                var uid = user.Id;
                var ext = Path.GetExtension(sourcePath);
                // Example: user id "u1", source "me.png" and ticks T give "avatar_u1_T.png" in the
                // profile folder.
                var dest = Path.Combine(dir, $"avatar_{uid}_{DateTime.UtcNow.Ticks}{ext}");
                File.Copy(sourcePath, dest, true);
                _profilePhotoCleanupPending = true;
                ProfilePhotoUrl = dest;
            }
            catch (Exception ex) { StatusMessage = "❌ Couldn't load photo: " + ex.Message; }
        }

        /// <summary>
        /// Runs once per pending flag, and only after a successful save. It deletes every file
        /// matching avatar_&lt;id&gt;_* except the owner's current ProfilePhotoUrl; after the photo
        /// has been cleared, that means all of them. Errors for single files and for the whole
        /// folder are ignored.
        /// </summary>
        private void CleanupSavedProfilePhotos(User owner)
        {
            if (!_profilePhotoCleanupPending) return;
            _profilePhotoCleanupPending = false;
            try
            {
                foreach (var file in Directory.GetFiles(Path.Combine(AppPaths.Root, "profile"), "avatar_" + owner.Id + "_*"))
                {
                    if (string.Equals(file, owner.ProfilePhotoUrl, StringComparison.OrdinalIgnoreCase)) continue;
                    try { File.Delete(file); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Stage numbers are the keys PaStore stores announcement paths under; rows are built in
        /// this array's order, so stages 10 and 11 are listed after 9.
        /// </summary>
        private static readonly (int Num, string Title, string Hint)[] StageDefs =
        {
            (1,  "Welcome Aboard",       "At the gate: on ground, engines off, parked"),
            (2,  "Cabin door closed",    "Beacon light on, or doors closed (engines start on basic aircraft)"),
            (3,  "Safety Video",         "Taxiing out, rolling with an engine running"),
            (4,  "Ready for takeoff",    "Landing lights switched on during taxi-out"),
            (5,  "Unfasten seatbelt",    "Climbs through 10,000 ft, or the seatbelt sign turns off"),
            (6,  "Fasten seatbelt",      "The seatbelt sign turns on"),
            (7,  "Descent",              "Descending through 10,000 ft"),
            (8,  "Final approach",       "Below 1,500 ft above the ground"),
            (9,  "Landed / Welcome",     "Touchdown: below 50 ft above the ground"),
            (10, "Cruising altitude",    "Levels off at cruising altitude (top of climb)"),
            (11, "Cabin service",        "In cruise, repeats on long flights"),
            (12, "Deboarding",           "Parked at arrival, after all engines are shut down"),
        };

        public ObservableCollection<CabinAnnouncementRow> CabinAnnouncements { get; }

        /// <summary>
        /// Maps the stored language code to a picker index: "en" is 1, "ko" is 2, and "auto" or any
        /// other code is 0. The setter writes "auto" for any index other than 1 or 2, reports
        /// IOException as a status message, lets other exceptions propagate, and re-notifies the
        /// index so the picker re-reads what was actually stored.
        /// </summary>
        public int CabinAnnouncementLanguageIndex
        {
            get => PaStore.DefaultAnnouncementLanguage switch
            {
                "en" => 1,
                "ko" => 2,
                _ => 0
            };
            set
            {
                var code = value switch
                {
                    1 => "en",
                    2 => "ko",
                    _ => "auto"
                };
                if (PaStore.DefaultAnnouncementLanguage == code) return;
                try { PaStore.DefaultAnnouncementLanguage = code; }
                catch (IOException) { StatusMessage = "Couldn't save announcement language."; }
                OnPropertyChanged(nameof(CabinAnnouncementLanguageIndex));
                RefreshAnnouncementLanguage();
            }
        }

        /// <summary>
        /// Reacts only to the Revision property; the rebuild runs inline when already on the UI
        /// thread and is posted otherwise.
        /// </summary>
        private void OnInterfaceLanguageChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(LocalizationService.Revision)) return;
            if (Dispatcher.UIThread.CheckAccess()) RefreshAnnouncementLanguage();
            else Dispatcher.UIThread.Post(RefreshAnnouncementLanguage);
        }

        /// <summary>
        /// Rows and set cards are rebuilt so their text follows the new language.
        /// </summary>
        private void RefreshAnnouncementLanguage()
        {
            BuildCabinAnnouncementRows();
            BuildSetCards();
        }

        // Master switch for the whole cabin-audio system.
        public bool CabinAnnouncementsEnabled
        {
            get => PaStore.Enabled;
            // No equality check: every set writes the store, notifies and refreshes the health
            // texts.
            set { PaStore.Enabled = value; OnPropertyChanged(nameof(CabinAnnouncementsEnabled)); RefreshCabinAudioHealth(); }
        }

        /// <summary>
        /// Example: with audio on, stage 3 playing gives "PA03 is playing", stage 0 (a preview)
        /// gives the preview text, and nothing playing gives the assigned count of the active set
        /// out of 12.
        /// </summary>
        public string CabinAudioHealthStatus => PaStore.Enabled
            ? _announce.PlayingStage is int stage
                ? (stage == 0 ? "Preview audio is playing" : $"PA{stage:00} is playing")
                : $"{PaStore.AssignedCount(PaStore.ActiveSetName)} of 12 announcements ready"
            : "Cabin audio is off";

        /// <summary>
        /// Volume is stored as a fraction; 0.75 is shown as "75%".
        /// </summary>
        public string CabinAudioHealthDetail =>
            $"Active set: {PaStore.ActiveSetName} · PA volume {Math.Round(PaStore.Volume * 100)}%";

        public string CabinAudioDiagnosticsPath => CabinAudioDiagnostics.LogPath;

        private void RefreshCabinAudioHealth()
        {
            OnPropertyChanged(nameof(CabinAudioHealthStatus));
            OnPropertyChanged(nameof(CabinAudioHealthDetail));
            OnPropertyChanged(nameof(CabinAudioDiagnosticsPath));
        }

        /// <summary>
        /// The slider uses 0–100 while the store holds a fraction: 80 is stored as 0.8 and applied
        /// to the player at once.
        /// </summary>
        public double CabinAnnouncementVolume
        {
            get => Math.Round(PaStore.Volume * 100);
            set { PaStore.Volume = value / 100.0; _announce.Volume = PaStore.Volume; OnPropertyChanged(nameof(CabinAnnouncementVolume)); RefreshCabinAudioHealth(); }
        }

        // ---------- Music ----------

        public ObservableCollection<CabinMusicTrack> CabinMusicTracks { get; }
        public bool HasCabinMusic => CabinMusicTracks.Count > 0;
        /// <summary>
        /// Example: 0 tracks give "No tracks yet", 1 gives "1 track", 4 gives "4 tracks".
        /// </summary>
        public string CabinMusicCountLabel => CabinMusicTracks.Count switch { 0 => "No tracks yet", 1 => "1 track", _ => $"{CabinMusicTracks.Count} tracks" };
        public double CabinMusicVolume
        {
            get => Math.Round(PaStore.MusicVolume * 100);
            // Music previews play through the announcement player as stage 0, so while one is
            // playing the player's volume follows this slider too.
            set { PaStore.MusicVolume = value / 100.0; _music.Volume = PaStore.MusicVolume; if (_announce.PlayingStage == 0) _announce.Volume = PaStore.MusicVolume; OnPropertyChanged(nameof(CabinMusicVolume)); }
        }
        /// <summary>
        /// Re-reads the file list from PaStore each time, so the active set's order and contents
        /// are what is shown.
        /// </summary>
        private void BuildCabinMusicTracks()
        {
            CabinMusicTracks.Clear();
            foreach (var p in PaStore.MusicFiles()) CabinMusicTracks.Add(new CabinMusicTrack(p));
            OnPropertyChanged(nameof(HasCabinMusic));
            OnPropertyChanged(nameof(CabinMusicCountLabel));
        }

        /// <summary>
        /// Counts only files that PaStore accepts; a null return is treated as a failed add, so the
        /// summary may report fewer tracks than were chosen.
        /// </summary>
        public void AddCabinMusic(IReadOnlyList<string> sourcePaths)
        {
            if (sourcePaths == null || sourcePaths.Count == 0) return;
            var added = 0;
            foreach (var src in sourcePaths)
                if (PaStore.AddMusic(src) != null) added++;
            BuildCabinMusicTracks();
            Flash(added > 0 ? $"✅ Added {added} track{(added == 1 ? "" : "s")}" : "❌ Couldn't add music");
        }

        public void RemoveCabinMusicTrack(string storedPath)
        {
            PaStore.RemoveMusic(storedPath);
            BuildCabinMusicTracks();
        }

        /// <summary>
        /// Uses the announcement player with stage 0 and remembers the path, which
        /// RefreshRowPlaybackState uses to mark the one track that is playing.
        /// </summary>
        public void PreviewCabinMusicTrack(string storedPath)
        {
            if (string.IsNullOrWhiteSpace(storedPath)) return;
            _previewMusicPath = storedPath;
            _announce.Enabled = true;
            _announce.Volume = PaStore.MusicVolume;
            _announce.Play(storedPath, 0);
        }

        // Pause/resume the music preview (stage 0) when it is this track that is playing;
        // no-op otherwise.
        public void TogglePauseMusic(string storedPath)
        {
            if (_announce.PlayingStage != 0 || _previewMusicPath != storedPath) return;
            if (_announce.IsPaused) _announce.Resume(); else _announce.Pause();
        }

        /// <summary>
        /// Cleared by RefreshRowPlaybackState as soon as a stage other than 0 plays.
        /// </summary>
        private string _previewMusicPath;

        // Reorder: move the track whose path is movingPath to the position of overPath.
        public void ReorderMusicTrack(string movingPath, string overPath)
        {
            // Both indexes are found in one pass. Example: tracks [A, B, C], moving C over A gives
            // Move(2, 0), so the list becomes [C, A, B] and that order is saved.
            if (string.IsNullOrEmpty(movingPath) || movingPath == overPath) return;
            int from = -1, to = -1;
            for (int i = 0; i < CabinMusicTracks.Count; i++)
            {
                if (CabinMusicTracks[i].Path == movingPath) from = i;
                if (CabinMusicTracks[i].Path == overPath) to = i;
            }
            if (from < 0 || to < 0 || from == to) return;
            CabinMusicTracks.Move(from, to);
            PersistMusicOrder();
        }

        /// <summary>
        /// Writes the whole current path list, so the order shown in the view is the order stored.
        /// </summary>
        public void PersistMusicOrder()
            => PaStore.SetMusicOrder(new System.Collections.Generic.List<string>(System.Linq.Enumerable.Select(CabinMusicTracks, t => t.Path)));
        /// <summary>
        /// A stage missing from the map leaves its path null after TryGetValue, so that row shows
        /// no file. Health and playback state are refreshed because the rows are new objects.
        /// </summary>
        private void BuildCabinAnnouncementRows()
        {
            var map = PaStore.AllPaths();
            CabinAnnouncements.Clear();
            foreach (var (num, title, hint) in StageDefs)
            {
                map.TryGetValue(num, out var p);
                CabinAnnouncements.Add(new CabinAnnouncementRow(num, title, hint, p));
            }
            RefreshCabinAudioHealth();
            RefreshRowPlaybackState();
        }

        /// <summary>
        /// Whether this stage is playing is captured before the file is stored. The row shows the
        /// path read back from PaStore, and only a successful store for the stage that is playing
        /// restarts playback with the new file.
        /// </summary>
        public void SetCabinAnnouncement(int stage, string sourcePath)
        {
            var replacing = _announce.PlayingStage == stage;
            var stored = PaStore.SetPath(stage, sourcePath);
            CabinAnnouncements.FirstOrDefault(r => r.StageNumber == stage)?.SetFile(PaStore.GetPath(stage));
            BuildSetCards(); // keep the active set's lightning badge in sync
            // Replacing the announcement that's currently playing cuts the old one and
            // starts the new file right away — no need to hit Preview again. Other rows
            // keep playing untouched.
            if (stored != null && replacing)
            {
                _announce.Enabled = true;
                _announce.Volume = PaStore.Volume;
                _announce.Play(stored, stage);
            }
            Flash(stored == null ? "❌ Couldn't set announcement" : replacing ? "✅ Announcement replaced and restarted" : "✅ Announcement set");
        }

        /// <summary>
        /// Rows and cards are rebuilt as a whole because the import may fill any number of the 12
        /// stages.
        /// </summary>
        public void BulkImportCabinAnnouncements(IReadOnlyList<string> sourcePaths)
        {
            if (sourcePaths == null || sourcePaths.Count == 0) return;
            var imported = PaStore.BulkImportNamedFiles(sourcePaths);
            BuildCabinAnnouncementRows();
            BuildSetCards();
            Flash(imported.Count > 0 ? $"✅ Imported {imported.Count} of 12 announcements" : "❌ No files named PA01–PA12 found");
        }

        /// <summary>
        /// Removes without confirmation and without rebuilding set cards;
        /// ConfirmRemoveCabinAnnouncement handles both.
        /// </summary>
        public void RemoveCabinAnnouncement(int stage)
        {
            PaStore.RemovePath(stage);
            CabinAnnouncements.FirstOrDefault(r => r.StageNumber == stage)?.SetFile(null);
        }

        // Removal is always confirmed first.
        public bool ShowRemoveConfirm => _pendingRemoveStage != null;
        public string RemoveConfirmText { get => _removeConfirmText; private set => SetProperty(ref _removeConfirmText, value); }
        private string _removeConfirmText = "";

        /// <summary>
        /// Only rows with a file can ask for removal; the pending stage is kept until the user
        /// confirms or cancels.
        /// </summary>
        public void RequestRemoveCabinAnnouncement(int stage)
        {
            var row = CabinAnnouncements.FirstOrDefault(r => r.StageNumber == stage);
            if (row == null || !row.HasFile) return;
            _pendingRemoveStage = stage;
            RemoveConfirmText = "Remove the audio assigned to " + row.StageLabel + "? You can add a new one anytime.";
            OnPropertyChanged(nameof(ShowRemoveConfirm));
        }

        /// <summary>
        /// Set cards are rebuilt because the active set's assigned count has changed.
        /// </summary>
        public void ConfirmRemoveCabinAnnouncement()
        {
            if (_pendingRemoveStage is int s) RemoveCabinAnnouncement(s);
            _pendingRemoveStage = null;
            OnPropertyChanged(nameof(ShowRemoveConfirm));
            BuildSetCards();
        }

        public void CancelRemoveCabinAnnouncement()
        {
            _pendingRemoveStage = null;
            OnPropertyChanged(nameof(ShowRemoveConfirm));
        }

        private int? _pendingRemoveStage;
        // ---------- Announcement sets ----------

        public ObservableCollection<PaSetCard> AnnouncementSets { get; }
        public string ActiveSetName => PaStore.ActiveSetName;
        /// <summary>
        /// The first character of the trimmed name, upper-cased, or a dot when the name is blank.
        /// </summary>
        public string ActiveSetInitial => string.IsNullOrWhiteSpace(ActiveSetName) ? "•" : ActiveSetName.Trim()[..1].ToUpperInvariant();
        public bool CanDeleteSet => PaStore.SetNames.Count > 1;

        /// <summary>
        /// Each card carries the set's name, assigned count and whether it is the active set; the
        /// three summary properties are re-notified with it.
        /// </summary>
        private void BuildSetCards()
        {
            AnnouncementSets.Clear();
            var active = PaStore.ActiveSetName;
            foreach (var n in PaStore.SetNames)
                AnnouncementSets.Add(new PaSetCard(n, PaStore.AssignedCount(n), n == active));
            OnPropertyChanged(nameof(ActiveSetName));
            OnPropertyChanged(nameof(ActiveSetInitial));
            OnPropertyChanged(nameof(CanDeleteSet));
        }

        /// <summary>
        /// Switching changes which paths PaStore returns, so rows, music tracks and cards are all
        /// rebuilt.
        /// </summary>
        public void SwitchSet(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            PaStore.ActiveSetName = name;
            BuildCabinAnnouncementRows();
            BuildCabinMusicTracks();
            BuildSetCards();
        }

        // New-set dialog
        public bool ShowNewSet { get => _showNewSet; private set => SetProperty(ref _showNewSet, value); }
        private bool _showNewSet;
        public string NewSetName { get => _newSetName; set => SetProperty(ref _newSetName, value); }
        private string _newSetName = "";
        public bool NewSetCopyCurrent { get => _newSetCopyCurrent; set => SetProperty(ref _newSetCopyCurrent, value); }
        private bool _newSetCopyCurrent;

        /// <summary>
        /// The dialog starts with the optional prefill and with copying turned off.
        /// </summary>
        public void OpenNewSet(string prefillName = null) { NewSetName = prefillName ?? ""; NewSetCopyCurrent = false; ShowNewSet = true; }
        public void CancelNewSet() => ShowNewSet = false;
        /// <summary>
        /// When copying is chosen, the new set is created from the active one. A null result is
        /// reported with the empty-or-duplicate message; otherwise the new set becomes active.
        /// </summary>
        public void ConfirmNewSet()
        {
            var created = PaStore.CreateSet(NewSetName, NewSetCopyCurrent ? PaStore.ActiveSetName : null);
            ShowNewSet = false;
            if (created != null) { SwitchSet(created); Flash("✅ Created “" + created + "”."); }
            else Flash("❌ That name is empty or already exists.");
        }

        // Rename dialog (active set)
        public bool ShowRenameSet { get => _showRenameSet; private set => SetProperty(ref _showRenameSet, value); }
        private bool _showRenameSet;
        public string RenameSetText { get => _renameSetText; set => SetProperty(ref _renameSetText, value); }
        private string _renameSetText = "";

        /// <summary>
        /// The rename dialog always acts on the active set and starts with its current name.
        /// </summary>
        public void OpenRenameSet() { RenameSetText = PaStore.ActiveSetName; ShowRenameSet = true; }
        public void CancelRenameSet() => ShowRenameSet = false;
        /// <summary>
        /// Only the cards are rebuilt on success, since the rows and tracks don't show the set
        /// name.
        /// </summary>
        public void ConfirmRenameSet()
        {
            var ok = PaStore.RenameSet(PaStore.ActiveSetName, RenameSetText);
            ShowRenameSet = false;
            if (ok) { BuildSetCards(); Flash("✅ Renamed."); }
            else Flash("❌ That name is empty or already exists.");
        }

        /// <summary>
        /// The copy is named "&lt;name&gt; copy"; if CreateSet returns null, for example when that
        /// name is taken, a failure is shown.
        /// </summary>
        public void DuplicateActiveSet()
        {
            var src = PaStore.ActiveSetName;
            var created = PaStore.CreateSet(src + " copy", src);
            if (created != null) { SwitchSet(created); Flash("✅ Duplicated to “" + created + "”."); }
            else Flash("❌ Couldn't duplicate.");
        }

        // Delete confirm
        public bool ShowDeleteSetConfirm => _pendingDeleteSet != null;
        public string DeleteSetText { get => _deleteSetText; private set => SetProperty(ref _deleteSetText, value); }
        private string _deleteSetText = "";
        private string _pendingDeleteSet;

        /// <summary>
        /// At least one set must remain, so with one set the request is refused; otherwise the
        /// active set's name is held until the user confirms.
        /// </summary>
        public void RequestDeleteSet()
        {
            if (PaStore.SetNames.Count <= 1) { Flash("Keep at least one announcement set."); return; }
            _pendingDeleteSet = PaStore.ActiveSetName;
            DeleteSetText = "Delete the “" + _pendingDeleteSet + "” set and all of its assigned audio? This can't be undone.";
            OnPropertyChanged(nameof(ShowDeleteSetConfirm));
        }

        /// <summary>
        /// The deleted set may have been the active one, so rows, tracks and cards are rebuilt from
        /// whatever PaStore now reports.
        /// </summary>
        public void ConfirmDeleteSet()
        {
            if (_pendingDeleteSet != null) PaStore.DeleteSet(_pendingDeleteSet);
            _pendingDeleteSet = null;
            OnPropertyChanged(nameof(ShowDeleteSetConfirm));
            BuildCabinAnnouncementRows();
            BuildCabinMusicTracks();
            BuildSetCards();
        }

        public void CancelDeleteSet() { _pendingDeleteSet = null; OnPropertyChanged(nameof(ShowDeleteSetConfirm)); }

        /// <summary>
        /// The message is cleared after 2.8 seconds only when it is still the current plain
        /// message, so a newer message is not erased. The delay's continuation posts the clear back
        /// to the UI thread.
        /// </summary>
        private void Flash(string msg)
        {
            StatusMessage = msg;
            _ = Task.Delay(2800).ContinueWith(_ => Dispatcher.UIThread.Post(() => { if (_statusMessage == msg) StatusMessage = ""; }));
        }

        /// <summary>
        /// Runs inline on the UI thread or is posted there. Unless a save is failing or a
        /// user-settings save is still in progress, the status becomes "Saved automatically"; the
        /// three dependent properties are re-notified in every case except after Dispose.
        /// </summary>
        private void OnAudioSaveStateChanged(object sender, EventArgs e)
        {
            void Refresh()
            {
                if (_isDisposed) return;
                if (!PaStore.LastSaveFailed && !_settingsSaveFailed && _settingsSaveStatus != "Saving…") SettingsSaveStatus = "Saved automatically";
                OnPropertyChanged(nameof(SettingsSaveStatus));
                OnPropertyChanged(nameof(SettingsSaveFailed));
                OnPropertyChanged(nameof(StatusMessage));
            }
            if (Dispatcher.UIThread.CheckAccess()) Refresh(); else Dispatcher.UIThread.Post(Refresh);
        }

        /// <summary>
        /// A stage with no file only shows a message; otherwise playback is enabled at the PA
        /// volume and replaces whatever was playing.
        /// </summary>
        public void PreviewCabinAnnouncement(int stage)
        {
            var path = PaStore.GetPath(stage);
            if (string.IsNullOrWhiteSpace(path)) { StatusMessage = "No announcement set for this stage."; return; }
            _announce.Enabled = true;
            _announce.Volume = PaStore.Volume;
            _announce.Play(path, stage); // one at a time: replaces any other row
        }

        public string PreviewPauseLabel => _announce.IsPaused ? "▶ Resume" : "❚❚ Pause";

        /// <summary>
        /// Unlike TogglePauseStage, this pauses or resumes whatever is playing.
        /// </summary>
        public void TogglePausePreview()
        {
            if (_announce.IsPaused) _announce.Resume(); else _announce.Pause();
        }

        public void StopPreview() => _announce.Stop();

        /// <summary>Pauses/resumes a row only if that exact stage is the one playing.</summary>
        public void TogglePauseStage(int stage)
        {
            if (_announce.PlayingStage != stage) return;
            if (_announce.IsPaused) _announce.Resume(); else _announce.Pause();
        }

        /// <summary>
        /// PlaybackChanged may come from the audio thread, so the row refresh is posted to the UI
        /// thread.
        /// </summary>
        private void OnPlaybackChanged(object sender, EventArgs e)
            => Dispatcher.UIThread.Post(RefreshRowPlaybackState);

        // Keeps every announcement row and music track in sync with what is actually playing.
        private void RefreshRowPlaybackState()
        {
            // Each row compares itself with the playing stage, and a track is marked only when
            // stage 0 is playing and its path is the one last previewed.
            var playing = _announce.PlayingStage;
            var paused = _announce.IsPaused;
            foreach (var row in CabinAnnouncements)
                row.SetPlaybackState(playing, paused);
            if (playing != 0) _previewMusicPath = null;
            foreach (var track in CabinMusicTracks)
                track.SetPlaybackState(playing == 0 && track.Path == _previewMusicPath, paused);
            OnPropertyChanged(nameof(PreviewPauseLabel));
            RefreshCabinAudioHealth();
        }

        /// <summary>
        /// _isDisposed makes EditableSettingsOwner null and stops OnAudioSaveStateChanged's
        /// refresh, so callbacks already posted before this point do nothing there. Unsubscribing
        /// from the services is wrapped in try/catch so that one failure does not stop the rest.
        /// </summary>
        public void Dispose()
        {
            LocalizationService.Instance.PropertyChanged -= OnInterfaceLanguageChanged;
            _isDisposed = true;
            PaStore.SaveStateChanged -= OnAudioSaveStateChanged;
            try { _announce.PlaybackChanged -= OnPlaybackChanged; } catch { }
            try { _authService.AuthChanged -= OnAuthChanged; } catch { }
            try { _pmdgIntegration.Changed -= OnPmdgIntegrationChanged; } catch { }
            try { _simConnect.FlightDataReceived -= OnFlightDataReceived; } catch { }
        }

        /// <summary>
        /// The session generation is captured before CurrentUser is set, so IsSettingsOwnerCurrent
        /// matches for this user, and the country profile is reset so the previous user's profile
        /// cannot allow a change. Being async void, exceptions that LoadUserDataAsync does not
        /// catch are raised on the caller's synchronization context.
        /// </summary>
        public async void SetCurrentUser(User user)
        {
            _settingsSessionGeneration = _authService.SessionGeneration;
            _countryProfile = null;
            CurrentUser = user;
            await LoadUserDataAsync();
        }

        /// <summary>
        /// Runs in two phases: the setters are fed from the user with saving suppressed, then the
        /// remote reads run. The owner captured at the start lets the country step give up when the
        /// session changes.
        /// </summary>
        private async Task LoadUserDataAsync()
        {
            if (CurrentUser == null) return;
            var owner = CurrentUser;
            _isRestoringSettings = true;
            try
            {
                // Each of these goes through its property setter, but EditableSettingsOwner is
                // null here, so none of them writes back or saves.
                SimBriefAlias = CurrentUser.SimBriefAlias ?? "";
                VatsimCid = CurrentUser.VatsimCid;
                VatsimCidError = "";
                WeeklyEventPreviewsEnabled = CurrentUser.WeeklyEventPreviewsEnabled;
                EditableUsername = Username;
                ProfilePhotoUrl = CurrentUser.ProfilePhotoUrl;
                RestoreCountrySelection();
            }
            finally
            {
                _isRestoringSettings = false;
            }
            try
            {
                IsLoading = true;

                try
                {
                    // A stale owner or a disposed view model returns here, and the outer finally
                    // still clears IsLoading. A failed read only sets the country status and does
                    // not stop the rest of the load.
                    var country = await _pilotProfileService.ReadCountryAsync();
                    if (_isDisposed || !IsSettingsOwnerCurrent(owner)) return;
                    _countryProfile = country;
                    // A blank code from the profile keeps the user's existing code and selection.
                    if (!string.IsNullOrWhiteSpace(_countryProfile.HomeCountryCode))
                    {
                        CurrentUser.HomeCountryCode = _countryProfile.HomeCountryCode;
                        RestoreCountrySelection();
                    }
                    CountryStatus = string.Empty;
                    RefreshCountryProperties();
                }
                catch (Exception ex)
                {
                    CountryStatus = "Country verification unavailable: " + ex.Message;
                    RefreshCountryProperties();
                }

                // The airline is only fetched when the user has an airline id.
                if (CurrentUser.CurrentAirlineId != null)
                {
                    CurrentAirline = await _airlineService.GetAirlineByIdAsync(CurrentUser.CurrentAirlineId);
                }

                FlightStatistics = await _flightService.GetFlightStatisticsAsync(CurrentUser.Id);
                var recentFlights = await _flightService.GetFlightHistoryAsync(CurrentUser.Id, 5, 0);
                RecentFlights.Clear();
                foreach (var flight in recentFlights)
                    RecentFlights.Add(flight);

                LoadAchievements();
                RefreshDisplayProperties();
            }
            catch (Exception ex)
            {
                StatusMessage = "❌ Error loading user data: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Rebuilds the list from the current user and statistics and shows nothing when either is
        /// missing. Example: 1,200 XP, 12 completed flights, 92% on time, $3,000 earned and a 2-day
        /// streak unlock First Officer, Experienced Pilot, Regular Flyer and Punctual Pilot.
        /// </summary>
        private void LoadAchievements()
        {
            Achievements.Clear();
            if (CurrentUser == null || FlightStatistics == null) return;

            var achievements = new List<Achievement>();

            // Level-based achievements
            if (CurrentUser.CurrentXP >= 100)
                achievements.Add(new Achievement { Name = "First Officer", Description = "Reached 100 XP", Icon = "✈️", IsUnlocked = true });

            if (CurrentUser.CurrentXP >= 1000)
                achievements.Add(new Achievement { Name = "Experienced Pilot", Description = "Reached 1,000 XP", Icon = "🛩️", IsUnlocked = true });

            if (CurrentUser.CurrentXP >= 5000)
                achievements.Add(new Achievement { Name = "Veteran Aviator", Description = "Reached 5,000 XP", Icon = "🏆", IsUnlocked = true });

            // Flight-based achievements
            if (FlightStatistics.CompletedFlights >= 10)
                achievements.Add(new Achievement { Name = "Regular Flyer", Description = "Completed 10 flights", Icon = "🌟", IsUnlocked = true });

            if (FlightStatistics.CompletedFlights >= 50)
                achievements.Add(new Achievement { Name = "Sky Captain", Description = "Completed 50 flights", Icon = "⭐", IsUnlocked = true });

            // Earnings-based
            if (CurrentUser.TotalEarnings >= 10000)
                achievements.Add(new Achievement { Name = "Big Earner", Description = "Earned $10,000", Icon = "💰", IsUnlocked = true });

            // Performance-based
            if (FlightStatistics.OnTimePercentage >= 90 && FlightStatistics.CompletedFlights >= 5)
                achievements.Add(new Achievement { Name = "Punctual Pilot", Description = "90% on-time rate", Icon = "⏰", IsUnlocked = true });

            if (FlightStatistics.FlightStreak >= 5)
                achievements.Add(new Achievement { Name = "Consistent Performer", Description = "Flew on 5 days in a row", Icon = "🔥", IsUnlocked = true });

            foreach (var achievement in achievements)
            {
                Achievements.Add(achievement);
            }
        }

        /// <summary>
        /// The display properties are computed from CurrentUser, CurrentAirline and
        /// FlightStatistics, so one call after loading or a username change re-notifies all of them
        /// and the change-username command.
        /// </summary>
        private void RefreshDisplayProperties()
        {
            OnPropertyChanged(nameof(Username));
            OnPropertyChanged(nameof(AccountUsername));
            OnPropertyChanged(nameof(UsernameInitial));
            OnPropertyChanged(nameof(UserEmail));
            OnPropertyChanged(nameof(PilotRank));
            OnPropertyChanged(nameof(CurrentXP));
            OnPropertyChanged(nameof(NextLevelXP));
            OnPropertyChanged(nameof(TotalEarnings));
            OnPropertyChanged(nameof(HourlyRate));
            OnPropertyChanged(nameof(XPProgress));
            OnPropertyChanged(nameof(CurrentEmployer));
            OnPropertyChanged(nameof(EmployerFlag));
            OnPropertyChanged(nameof(EmploymentDuration));
            OnPropertyChanged(nameof(TotalFlights));
            OnPropertyChanged(nameof(CompletedFlights));
            OnPropertyChanged(nameof(TotalFlightTime));
            OnPropertyChanged(nameof(StatisticsEarnings));
            OnPropertyChanged(nameof(StatisticsXP));
            OnPropertyChanged(nameof(OnTimePercentage));
            OnPropertyChanged(nameof(FlightStreak));
            OnPropertyChanged(nameof(FavoriteAircraft));
            OnPropertyChanged(nameof(MostFlownRoute));
            OnPropertyChanged(nameof(LongestFlight));
            OnPropertyChanged(nameof(CanChangeUsername));
            (ChangeUsernameCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The country properties and the save status depend on _countryProfile and _isCountryBusy,
        /// which change without a property setter, so they are notified here.
        /// </summary>
        private void RefreshCountryProperties()
        {
            OnPropertyChanged(nameof(CanChangeCountry));
            OnPropertyChanged(nameof(CountryBenefitText));
            OnPropertyChanged(nameof(SettingsSaveStatus));
        }

        // ---------- Privacy policy (loads PRIVACY.md from the app directory) ----------
        private void AddPrivacyBlock(string text, double size, FontWeight weight, IBrush brush, Avalonia.Thickness margin, string bullet = "")
            => PrivacyPolicyBlocks.Add(new PrivacyBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = brush, Margin = margin, Bullet = bullet });
    }
}
