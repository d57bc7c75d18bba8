/*
 * Partial view model that holds the SimBrief modal state, the live grading HUD, selection and
 * on-demand trail loading for other live aircraft, SimBrief route presentation and persistence,
 * and the constructor wiring. The constructor subscribes to sim, performance, live-service, auth
 * and career events, so most methods here run as event handlers, often off the UI thread.
 * Performance updates are throttled, serialized into compact JSON and posted to the UI thread only
 * if the same owned flight is still active. Selecting a live aircraft cancels any running trail
 * fetch and starts a guarded hydration; `_liveSelectionLock` protects the selection, the trail
 * cancellation source and the last attempt tick. SimBrief route writes are checked against
 * ownership guards before and after persisting, with rollback and a pending retry slot on failure.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Melsavio.Models;
using Melsavio.Services;
using System.Windows.Input;
using System;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Melsavio.ViewModels
{
    public partial class FlightMapViewModel : ViewModelBase, IDisposable
    {
        public ICommand CloseSimBriefModalCommand { get; private set; } = null!;
        public ICommand GenerateFromSimBriefModalCommand { get; private set; } = null!;

        public bool IsSimBriefModalVisible
        {
            get => _isSimBriefModalVisible;
            set => SetProperty(ref _isSimBriefModalVisible, value);
        }

        string _simBriefModalTitle = "";
        public string SimBriefModalTitle
        {
            get => _simBriefModalTitle;
            set => SetProperty(ref _simBriefModalTitle, value);
        }
        string _simBriefModalBody = "";
        public string SimBriefModalBody
        {
            get => _simBriefModalBody;
            set => SetProperty(ref _simBriefModalBody, value);
        }
        public bool SimBriefModalIsConnect
        {
            get => _simBriefModalIsConnect;
            set => SetProperty(ref _simBriefModalIsConnect, value);
        }

        /// <summary>
        /// Resets the proxy confirmation key and fills title and body for one of two cases:
        /// `connect` true prompts for a SimBrief Pilot ID, false asks the user to generate a plan
        /// first.
        /// </summary>
        void ShowSimBriefModal(bool connect)
        {
            // Cleared so a key from an earlier modal can't be consumed by
            // GenerateFromSimBriefModalCommand when this modal is confirmed.
            _simBriefProxyConfirmationKey = null;
            SimBriefModalIsConnect = connect;
            if (connect)
            {
                SimBriefModalTitle = "Connect SimBrief";
                SimBriefModalBody = "You need to connect your SimBrief account to sync routes. Add your SimBrief Pilot ID in Settings.";
            }
            else
            {
                // With an active flight this yields, for example, " (KJFK → EGLL)"; without one
                // the body just omits the route.
                var route = ActiveFlight != null ? $" ({ActiveFlight.DepartureAirport} → {ActiveFlight.ArrivalAirport})" : "";
                SimBriefModalTitle = "Generate on SimBrief first";
                SimBriefModalBody =
                    "No SimBrief plan found for this flight" + route + ". Generate it on SimBrief, then sync the route onto the map.";
            }
            IsSimBriefModalVisible = true;
        }

        // the raw sim values fed to the aircraft detector
        string _lastDetectedAircraftTitle = "";
        string _lastDetectedAircraftProviderFamily = "";
        /// <summary>
        /// Matched once from empty inputs so a non-null match result exists before any aircraft is
        /// detected.
        /// </summary>
        AircraftMatchResult _currentAircraftMatch = AircraftMatchService.Match("", "");

        public event EventHandler<FlightCompletionReceiptEventArgs>? FlightCompleted;

        public event EventHandler<string>? PilotProfileRequested;

        /// <summary>
        /// Trims the name; null, empty or whitespace-only input raises no event.
        /// </summary>
        public void RequestPilotProfile(string? username)
        {
            var normalized = (username ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return;
            }

            PilotProfileRequested?.Invoke(this, normalized);
        }

        /// <summary>
        /// Becomes true only after the first telemetry fix has been applied.
        /// </summary>
        public bool HasLiveTelemetry => _firstFixApplied;
        internal FlightMapRenderFrame FlightMapFrame
        {
            get => _flightMapFrame;
            private set => SetProperty(ref _flightMapFrame, value);
        }

        string _resumedRecoveryKey = string.Empty;
        string _recoveryMessage = string.Empty;

        readonly AirlineRoutesService _boardRoutesService = new();
        string _connectionStatus = "Disconnected";
        string _flightStatus = "No Active Flight";
        string _boardStartStatus = "";
        string _freshStartBlockTitle = "";
        string _freshStartBlockMessage = "";
        string _freshStartExpected = "";
        string _freshStartCurrentLabel = "";
        string _freshStartCurrent = "";
        string _preflightMapStatus = "";
        readonly List<FlightPathPoint> _flightPath = new();
        readonly object _flightPathLock = new();
        DateTime _lastPositionUpdate = DateTime.MinValue;

        /* ---------------- Briefing (SimBrief) ---------------- */


        string _briefingUpdated = "";
        string _briefingMessage = "";
        string _simBriefPilotIdInput = "";
        string _simBriefSetupError = "";

        string _lifecycleOwnerToken = string.Empty;
        string _activeFlightLifecycleId = string.Empty;
        Task _liveBroadcastSuspendTask = Task.CompletedTask;
        IReadOnlyList<LiveFlight> _lastOtherLiveFlights = Array.Empty<LiveFlight>();
        readonly LiveFlightTrailStore _otherLiveTrails = new();
        readonly Action<string> _simBriefDiagnosticWriter = static message =>
            SimBriefDiagnostics.Write("vm", message);

        string _gradingHudJson = string.Empty;
        string _lastGradingHudJson = string.Empty;

        public string GradingHudJson
        {
            get => _gradingHudJson;
            private set => SetProperty(ref _gradingHudJson, value);
        }

        /// <summary>
        /// Throttles HUD publishing to once per 1000 ms using TickCount64; a stored value of 0
        /// means publish now. Example: last publish at 5000 and now 5600 gives 600, so it is
        /// skipped; at 6100 it publishes. Unchanged JSON is also skipped.
        /// </summary>
        void OnPerformanceUpdated(object? sender, FlightPerformanceEventArgs e)
        {
            if (!HasOwnedAuthoritativeActiveFlight) return;
            try
            {
                var now = Environment.TickCount64;
                var previous = Interlocked.Read(ref _lastGradingHudPublishMilliseconds);
                if (previous != 0 && unchecked(now - previous) < 1000) return;
                Interlocked.Exchange(ref _lastGradingHudPublishMilliseconds, now);
                // The flight is captured once so the posted callback can confirm the same instance
                // is still active.
                var ownedFlight = ActiveFlight;
                if (ownedFlight is null) return;
                var grade = _careerAuthority.GetLiveGrade(ownedFlight);
                var json = BuildGradingHudJson(grade, e.GradingConfig);
                if (json == _lastGradingHudJson) return;
                _lastGradingHudJson = json;
                // By the time the UI thread runs this, the flight may have changed; a null grade
                // is allowed, otherwise its attempt id and telemetry generation must match the
                // active flight.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (HasOwnedAuthoritativeActiveFlight &&
                        ReferenceEquals(ActiveFlight, ownedFlight) &&
                        (grade is null ||
                         (ActiveFlight!.AuthorityFlightAttemptId == grade.FlightId &&
                          ActiveFlight.AuthorityTelemetryGeneration == grade.TelemetryGeneration)))
                    {
                        GradingHudJson = json;
                    }
                });
            }
            catch { /* HUD is cosmetic; grading itself is unaffected */ }
        }

        /// <summary>
        /// Resets the throttle tick to 0 and the last JSON so the next performance update publishes
        /// at once even with identical content, then clears the HUD on the UI thread.
        /// </summary>
        void OnGradingCompletedForHud(object? sender, FlightGradingCompletedEventArgs e)
        {
            if (!HasOwnedAuthoritativeActiveFlight) return;
            Interlocked.Exchange(ref _lastGradingHudPublishMilliseconds, 0);
            _lastGradingHudJson = string.Empty;
            Avalonia.Threading.Dispatcher.UIThread.Post(() => GradingHudJson = string.Empty);
        }

        /// <summary>
        /// Flattens the grading report into short keys (n, cx, c for groups; k, nm, s, r, d, p, i,
        /// sc, a, cx for criteria) to keep the payload small. `awaiting` is true when there is no
        /// breakdown.
        /// </summary>
        internal static string BuildGradingHudJson(
            AuthoritativeLiveGrade? grade,
            RankConfig? observations = null)
        {
            var groups = ServerGradingReport.Create(
                    grade?.Breakdown,
                    grade?.Criteria,
                    observations)
                .Select(group => new
                {
                    n = group.DisplayName,
                    cx = group.ContextLabel,
                    c = group.Metrics.Select(criterion => new
                    {
                        k = criterion.Code,
                        nm = criterion.Name,
                        s = criterion.Status,
                        r = criterion.Requirement,
                        d = criterion.DeductedPoints,
                        p = criterion.PenaltyPoints,
                        i = criterion.ImpactDisplay,
                        sc = criterion.IsScored,
                        a = criterion.ActualDisplay,
                        cx = criterion.ContextLabel
                    }).ToArray()
                }).ToArray();
            // Score, deducted total and capture time are added only when a breakdown exists, so an
            // awaiting payload carries just `awaiting` and `phases`.
            var payload = new System.Collections.Generic.Dictionary<string, object>
            {
                ["awaiting"] = grade?.Breakdown == null,
                ["phases"] = groups
            };
            if (grade?.Breakdown is { } breakdown)
            {
                payload["score"] = breakdown.GradePercent;
                payload["deducted"] = breakdown.TotalDeduction;
                payload["capturedAtUnixMs"] = grade.CapturedAtUnixMs;
            }
            return JsonSerializer.Serialize(payload);
        }
        string _liveFlightsJson = "[]";
        public string LiveFlightsJson
        {
            get => _liveFlightsJson;
            private set => SetProperty(ref _liveFlightsJson, value);
        }

        readonly object _liveSelectionLock = new();
        string _selectedLiveFlightId = string.Empty;
        string _flightTrailHydratedMarkerId = string.Empty;

        /// <summary>
        /// Read under the selection lock because trail hydration checks it from a background
        /// continuation.
        /// </summary>
        internal string SelectedLiveFlightId
        {
            get
            {
                lock (_liveSelectionLock)
                    return _selectedLiveFlightId;
            }
        }

        /// <summary>
        /// Accepts an empty string (clears the selection), "self", or exactly 32 lowercase hex
        /// characters after trimming; anything else, such as "ABC" or uppercase hex, is ignored and
        /// the current selection stays.
        /// </summary>
        internal void SetSelectedLiveFlightId(string? markerId)
        {
            var normalized = markerId?.Trim() ?? string.Empty;
            if (normalized.Length > 0 && !string.Equals(normalized, "self", StringComparison.Ordinal) &&
                (normalized.Length != 32 || normalized.Any(character =>
                    character is not (>= '0' and <= '9' or >= 'a' and <= 'f'))))
            {
                return;
            }

            CancellationTokenSource? cancellation;
            lock (_liveSelectionLock)
            {
                // Re-selecting the same marker returns without cancelling a fetch in progress.
                if (string.Equals(_selectedLiveFlightId, normalized, StringComparison.Ordinal))
                    return;
                _selectedLiveFlightId = normalized;
                // The running trail fetch is detached under the lock and cancelled outside it;
                // resetting the hydrated marker and attempt tick lets the new selection fetch
                // straight away.
                cancellation = _flightTrailCts;
                _flightTrailCts = null;
                _flightTrailHydratedMarkerId = string.Empty;
                _flightTrailLastAttemptTick = 0;
            }

            try { cancellation?.Cancel(); } catch { }
            try { cancellation?.Dispose(); } catch { }
            // For an empty or "self" selection the attempt returns at once because the id is not
            // 32 characters long.
            TryStartFlightTrailHydration();
        }

        // Guarded fallback for a selected aircraft whose retained path is not loaded yet.
        // This never runs for unselected aircraft.
        void TryStartFlightTrailHydration()
        {
            // Runs only when the selected id is 32 characters, no fetch is running, that marker is
            // not already hydrated, and at least five minutes have passed since the last attempt
            // (tick 0 means none). Example: attempt at 1,000,000 ms and retry at 1,200,000 ms
            // gives 200,000, below 300,000, so it is skipped.
            if (_disposed) return;
            CancellationTokenSource owner;
            LiveFlightLease lease;
            string markerId;
            lock (_liveSelectionLock)
            {
                markerId = _selectedLiveFlightId;
                var now = Environment.TickCount64;
                if (markerId.Length != 32 || _flightTrailCts is not null ||
                    string.Equals(_flightTrailHydratedMarkerId, markerId, StringComparison.Ordinal) ||
                    (_flightTrailLastAttemptTick > 0 &&
                     unchecked(now - _flightTrailLastAttemptTick) <
                     TimeSpan.FromMinutes(5).TotalMilliseconds))
                {
                    return;
                }
                // The source and tick are claimed inside the lock so a concurrent call sees a
                // fetch already running and backs off.
                owner = new CancellationTokenSource();
                _flightTrailCts = owner;
                _flightTrailLastAttemptTick = now;
                lease = _liveLease;
            }
            // With an invalid lease the claim is undone only if still ours, and the tick is reset
            // so a later call can retry without waiting five minutes.
            if (!lease.IsValid)
            {
                lock (_liveSelectionLock)
                {
                    if (ReferenceEquals(_flightTrailCts, owner))
                    {
                        _flightTrailCts = null;
                        _flightTrailLastAttemptTick = 0;
                    }
                }
                owner.Dispose();
                return;
            }

            // Fire-and-forget; HydrateFlightTrailAsync catches its own exceptions and releases the
            // claim.
            _ = HydrateFlightTrailAsync(lease, markerId, owner);
        }

        /// <summary>
        /// Fetches the retained trail and drops it if it is empty, the lease is no longer owned, or
        /// the selection moved on. Otherwise it merges the trail into the stored trails of the
        /// matching flight from the last snapshot and refreshes the presentation.
        /// </summary>
        async Task HydrateFlightTrailAsync(
            LiveFlightLease lease,
            string markerId,
            CancellationTokenSource owner)
        {
            try
            {
                var history = await _liveService.GetFlightTrailAsync(lease, markerId, owner.Token);
                if (history == null || history.Points.Count == 0 ||
                    !OwnsLiveLease(lease) ||
                    !string.Equals(SelectedLiveFlightId, markerId, StringComparison.Ordinal))
                {
                    return;
                }
                // The snapshot is captured once so the lookup and the refresh use the same list.
                var others = _lastOtherLiveFlights;
                var flight = others.FirstOrDefault(flight =>
                    string.Equals(flight.MarkerId, markerId, StringComparison.Ordinal));
                if (flight == null)
                    return;
                // A flight missing from the snapshot leaves nothing to merge into, so the earlier
                // return keeps the marker un-hydrated.
                _otherLiveTrails.MergeRetainedHistory(flight, history);
                lock (_liveSelectionLock)
                {
                    // Marked hydrated only if still selected, so switching away mid-merge doesn't
                    // block a later fetch for the new selection.
                    if (string.Equals(_selectedLiveFlightId, markerId, StringComparison.Ordinal))
                        _flightTrailHydratedMarkerId = markerId;
                }
                await RefreshLiveFlightPresentationAsync(lease, others);
            }
            catch (OperationCanceledException) when (owner.IsCancellationRequested) { }
            catch { }
            finally
            {
                // The source is cleared only if it is still ours, because SetSelectedLiveFlightId
                // may already have detached it; the owner is disposed either way.
                lock (_liveSelectionLock)
                {
                    if (ReferenceEquals(_flightTrailCts, owner)) _flightTrailCts = null;
                }
                owner.Dispose();
            }
        }

        string _simBriefRouteJson = "";
        string _briefingTab = "Briefing";
        string _simBriefMessage = "";
        public string SimBriefRouteJson
        {
            get => _simBriefRouteJson;
            private set => SetProperty(ref _simBriefRouteJson, value);
        }

        public System.DateTime? SimBriefGeneratedUtc => _simBriefGeneratedUtc;
        public bool IsUsingExistingSimBriefPlan => _isUsingExistingSimBriefPlan;

        /// <summary>
        /// Normalizes null JSON to "". A blank route forces the generated time to null and the
        /// existing-plan flag to false, and drops any pending write. Fields are assigned directly,
        /// and change events are raised only for values that actually differ.
        /// </summary>
        void SetSimBriefRoutePresentation(
            string? json,
            System.DateTime? generatedUtc,
            bool usingExistingPlan)
        {
            var normalizedJson = json ?? "";
            var hasRoute = !string.IsNullOrWhiteSpace(normalizedJson);
            var normalizedGeneratedUtc = hasRoute
                ? SimBriefRouteSync.NormalizeGeneratedUtc(generatedUtc)
                : null;
            var usingExistingForThisRoute = hasRoute && usingExistingPlan;
            var routeChanged = _simBriefRouteJson != normalizedJson;
            var generatedChanged = _simBriefGeneratedUtc != normalizedGeneratedUtc;
            var usingExistingChanged = _isUsingExistingSimBriefPlan != usingExistingForThisRoute;

            _simBriefRouteJson = normalizedJson;
            _simBriefGeneratedUtc = normalizedGeneratedUtc;
            _isUsingExistingSimBriefPlan = usingExistingForThisRoute;
            if (!hasRoute)
            {
                // Without a route there is nothing left to retry persisting.
                _pendingSimBriefRouteWrite = null;
            }
            // Notify only changed presentation values. GeneratedUtc is deliberately notified
            // independently because it can change while the route JSON stays the same.
            if (routeChanged)
                OnPropertyChanged(nameof(SimBriefRouteJson));
            if (generatedChanged)
                OnPropertyChanged(nameof(SimBriefGeneratedUtc));
            if (usingExistingChanged)
                OnPropertyChanged(nameof(IsUsingExistingSimBriefPlan));
        }

        /// <summary>
        /// A write still applies only while not disposed, with the same flight and user instances,
        /// a current briefing account, a matching alias and lifecycle revision, and the shown route
        /// and time equal to the write's. The stored route must be empty, undated, or not newer.
        /// Example: stored 10:00 and write 09:30 gives false; a write with no time over a dated
        /// stored route also gives false.
        /// </summary>
        bool OwnsSimBriefRouteWrite(SimBriefRouteWrite write) =>
            !_disposed &&
            ReferenceEquals(ActiveFlight, write.Flight) &&
            ReferenceEquals(CurrentUser, write.Owner) &&
            IsBriefingAccountCurrent(write.Owner, write.AuthSession) &&
            string.Equals(CurrentUser?.SimBriefAlias, write.Alias, StringComparison.Ordinal) &&
            _activeFlightLifecycleRevision == write.LifecycleRevision &&
            SimBriefRouteJson == write.Json &&
            SimBriefGeneratedUtc == write.GeneratedUtc &&
            (string.IsNullOrWhiteSpace(write.Flight.SimBriefRouteJson) ||
             SimBriefRouteSync.NormalizeGeneratedUtc(write.Flight.SimBriefGeneratedUtc) is not { } existingUtc ||
             (write.GeneratedUtc is { } generatedUtc && generatedUtc >= existingUtc));

        /// <summary>
        /// Applies the four SimBrief fields to the flight and persists them; the previous values
        /// are captured first so a failed save can restore them.
        /// </summary>
        async Task PersistSimBriefRouteAsync(SimBriefRouteWrite write)
        {
            if (!OwnsSimBriefRouteWrite(write)) return;
            var flight = write.Flight;
            var previousJson = flight.SimBriefRouteJson;
            var previousGeneratedUtc = flight.SimBriefGeneratedUtc;
            var previousDepartureRunway = flight.SimBriefDepRunway;
            var previousArrivalRunway = flight.SimBriefArrRunway;
            flight.SimBriefRouteJson = write.Json;
            flight.SimBriefGeneratedUtc = write.GeneratedUtc;
            flight.SimBriefDepRunway = write.DepartureRunway;
            flight.SimBriefArrRunway = write.ArrivalRunway;
            try
            {
                await _flightService.UpdateFlightAsync(flight);
            }
            catch
            {
                // Keep the map usable even if local persistence fails, but retain this exact
                // payload for a retry if nothing superseded it meanwhile.
                if (flight.SimBriefRouteJson == write.Json &&
                    flight.SimBriefGeneratedUtc == write.GeneratedUtc &&
                    flight.SimBriefDepRunway == write.DepartureRunway &&
                    flight.SimBriefArrRunway == write.ArrivalRunway)
                {
                    flight.SimBriefRouteJson = previousJson;
                    flight.SimBriefGeneratedUtc = previousGeneratedUtc;
                    flight.SimBriefDepRunway = previousDepartureRunway;
                    flight.SimBriefArrRunway = previousArrivalRunway;
                    // Kept as the pending write only while it would still be accepted; the
                    // exception is rethrown to the caller.
                    if (OwnsSimBriefRouteWrite(write))
                        _pendingSimBriefRouteWrite = write;
                }
                throw;
            }
            // Compared by reference so a different, newer pending write is not cleared by this
            // success.
            if (ReferenceEquals(_pendingSimBriefRouteWrite, write))
                _pendingSimBriefRouteWrite = null;
        }

        string _flightNumber = "";
        string _departureAirport = "";
        string _arrivalAirport = "";
        DateTime _lastDataTimestamp = DateTime.MinValue;
        string _restartFlightActionBlockTitle = "";
        string _restartFlightActionBlockBody = "";
        DateTime _lastUpdateTime = DateTime.Now;
        AircraftRadioReadout _radioReadout = AircraftRadioReadout.Empty;

        /// <summary>
        /// The VATSIM monitor falls back to the shared status service when none is given. Event
        /// subscriptions and commands are set up before the initial map values are assigned.
        /// </summary>
        public FlightMapViewModel(
            ISimConnectService simConnectService,
            IFlightService flightService,
            IUserService userService,
            IAirlineService airlineService,
            IFlightPerformanceService flightPerformanceService,
            IAviationWeatherService weatherService,
            ILiveFlightService liveService,
            IAuthService authService,
            ISimBriefService simBrief,
            IFlightStageService flightStageService,
            IAnalyticsService analyticsService,
            ICareerAuthorityService careerAuthority,
            IVatsimStatusService? vatsimStatusService = null)
        {
            _simConnectService = simConnectService;
            _vatsimMonitor = new VatsimStatusMonitor(vatsimStatusService ?? VatsimStatusService.Shared);
            _vatsimMonitor.Changed += OnVatsimStatusChanged;
            _flightService = flightService;
            _userService = userService;
            _airlineService = airlineService;
            _flightPerformanceService = flightPerformanceService;
            _weatherService = weatherService;
            _liveService = liveService;
            _auth = authService;
            _auth.AuthChanged += OnBriefingAuthChanged;
            _simBrief = simBrief;
            _simBriefRouteSync = new SimBriefRouteSync(simBrief);
            _flightStageService = flightStageService;
            _analyticsService = analyticsService;
            _careerAuthority = careerAuthority;
            _careerAuthority.FreshFlightStartRejected += OnFreshFlightStartRejected;
            _liveService.OthersUpdated += OnOthersUpdated;
            _liveService.BroadcastIssueChanged += OnBroadcastIssueChanged;
            _liveService.SnapshotIssueChanged += OnSnapshotIssueChanged;

            ConnectSimCommand = new AsyncRelayCommand(ExecuteConnectSimAsync);
            DisconnectSimCommand = new AsyncRelayCommand(ExecuteDisconnectSimAsync);
            GenerateSimBriefCommand = new RelayCommand(() => ExecuteGenerateSimBrief());
            CloseSimBriefModalCommand = new RelayCommand(() => { IsSimBriefModalVisible = false; _simBriefProxyConfirmationKey = null; });
            // The key is read and cleared before the modal hides, so one confirmation is consumed
            // exactly once.
            GenerateFromSimBriefModalCommand = new RelayCommand(() =>
            {
                var confirmationKey = _simBriefProxyConfirmationKey;
                _simBriefProxyConfirmationKey = null;
                IsSimBriefModalVisible = false;
                ExecuteGenerateSimBrief(confirmationKey);
            });
            TestFlightGradingCommand = new RelayCommand(ExecuteTestFlightGrading);
            // When the modal requires finishing, closing it runs the finish command instead of
            // just hiding it.
            ClosePerformanceModalCommand = new RelayCommand(() =>
            {
                if (_performanceModalRequiresFinish && PerformanceViewModel is { } performance) performance.FinishFlightCommand.Execute(null);
                else IsPerformanceModalVisible = false;
            });
            RefreshBriefingCommand = new AsyncRelayCommand(LoadBriefingAsync);
            ShowBriefingCommand = new RelayCommand(ExecuteShowBriefing);
            SaveSimBriefIdCommand = new AsyncRelayCommand(SaveSimBriefIdAsync);
            OpenSimBriefAccountCommand = new RelayCommand(ExecuteOpenSimBriefAccount);
            // Blank or null tab names are ignored, so the current tab stays.
            SelectBriefingTabCommand = new RelayCommand<string>(t => { if (!string.IsNullOrWhiteSpace(t)) BriefingTab = t!; });
            StartBoardFlightCommand = new AsyncRelayCommand(ExecuteStartBoardFlight);
            ClosePreflightMapCommand = new RelayCommand(ExecuteClosePreflightMap);
            RestartFlightCommand = new RelayCommand(() => OpenFlightActionConfirmation(cancelFlight: false));
            CancelFlightCommand = new RelayCommand(() => OpenFlightActionConfirmation(cancelFlight: true));
            ConfirmFlightActionCommand = new AsyncRelayCommand(ExecuteConfirmedFlightAction);
            DismissFlightActionCommand = new RelayCommand(DismissFlightActionConfirmation);
            InitializeRecoveryCommands();
            EndFlightAndGradeCommand = new RelayCommand(ExecuteEndFlightAndGrade);
            RequestRosterCommand = new AsyncRelayCommand(ExecuteRequestRosterAsync);
            CloseBriefingCommand = new RelayCommand(() => IsBriefingModalVisible = false);
            BuildRosterViewModel = new BuildRosterViewModel(_flightService);
            BuildRosterViewModel.RosterAccepted += OnRosterAccepted;
            
            _simConnectService.ConnectionChanged += OnConnectionChanged;
            _simConnectService.FlightDataReceived += OnFlightDataReceived;
            _simConnectService.FlightStarted += OnFlightStarted;
            _simConnectService.FlightEnded += OnFlightEnded;
            _simConnectService.PropertyChanged += OnSimConnectPropertyChanged;
            _simConnectService.PauseChanged += OnPauseChanged;
            _flightPerformanceService.PerformanceUpdated += OnPerformanceUpdated;
            _flightPerformanceService.FlightGradingCompleted += OnGradingCompletedForHud;
            
            // Fixed starting position and readouts shown before any telemetry arrives.
            CurrentLatitude = 40.6413;
            CurrentLongitude = -73.7781;
            CurrentAltitude = 100;
            CurrentSpeed = 0;
            CurrentHeading = 0;
            FlightNumber = "-----";
            DepartureAirport = "";
            ArrivalAirport = "";
            TimeToDestination = TimeSpan.Zero;
        }

        /// <summary>
        /// Restores only for the still-active flight that is not recovery-only; an empty saved path
        /// leaves the current trail untouched.
        /// </summary>
        void RestoreSavedFlightPath(Flight flight)
        {
            if (!ReferenceEquals(ActiveFlight, flight) || flight.AuthorityRecoveryOnly) return;
            var path = _careerAuthority.GetSavedFlightPath(flight);
            if (path.Count == 0) return;
            lock (_flightPathLock)
            {
                _flightPath.Clear();
                _flightPath.AddRange(path);
                // Distance is recomputed from the restored points, skipping segments that start a
                // break. Example: points A, B, C with C.BreakBefore count only A to B.
                _totalDistanceFlown = 0;
                for (int i = 1; i < _flightPath.Count; i++)
                    if (!_flightPath[i].BreakBefore)
                        _totalDistanceFlown += CalculateDistance(_flightPath[i - 1], _flightPath[i]);
                // Flags a break so the next live point starts a new segment instead of joining the
                // restored tail, and resets the last update time to MinValue.
                _flightPathNeedsBreak = true;
                _lastPositionUpdate = DateTime.MinValue;
            }
            // Pushed after the lock is released so the web view reads the restored trail.
            _flightMapView?.PushTrailToWebView();
        }
    }
}
