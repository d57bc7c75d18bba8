/*
 * Runs saved-flight recovery for the active flight: it pauses tracking, reads a recovery preview
 * from the career authority, and offers to resume, accept the recorded reward, or restart the leg.
 * CheckSavedFlightAsync reads the preview, then samples the simulator position twice, 750 ms
 * apart. Only when both fresh frames match the preview does it prepare the resume and restart
 * tracking. While the panel is visible, a 5-second timer runs the same two-sample probe and
 * re-enters the check when the simulator starts to match. _recoveryWork keeps the check and
 * restart flows from overlapping, and after each await OwnsRecovery and the readiness epochs are
 * rechecked, so results for a replaced flight or a reconnected sim are dropped. NotifyRecovery
 * refreshes every derived display property after state changes.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Melsavio.Helpers;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.Views;
using WebViewControl;
using DispatcherTimer = Avalonia.Threading.DispatcherTimer;

namespace Melsavio.ViewModels;

public partial class FlightMapViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Held true while recovery owns the flight and tracking is paused. It is cleared just before
    /// tracking starts and set again if the start fails, so tracking stays blocked.
    /// </summary>
    private volatile bool _savedFlightRecoveryGate;
    /// <summary>
    /// 0/1 flag claimed with CompareExchange by both CheckSavedFlightAsync and
    /// RestartSavedFlightAsync, so only one of them runs at a time. CanChooseRecovery reads it, so
    /// the buttons disable while it is 1.
    /// </summary>
    private int _recoveryWork;
    /// <summary>
    /// Null until a recovery read succeeds. It is cleared again by ResetSavedFlightRecovery and
    /// after a confirmed restart.
    /// </summary>
    private FlightRecoveryPreview _recoveryPreview;
    /// <summary>
    /// Stays default until AcceptRecordedFlight gets a sealed receipt. Once valid, it hides resume
    /// and restart and blocks new checks, and the accept button becomes a retry that reuses this
    /// receipt.
    /// </summary>
    private FlightCompletionReceipt _acceptedRecoveryReceipt;
    private bool _isRecoveryVisible;
    private bool _recoveryRestartConfirmation;
    private bool _recoverySimulatorMatches;
    private bool _recoveryCheckFailed;
    /// <summary>
    /// Separate flag for the timer probe, so ticks cannot overlap each other while the main check
    /// keeps its own guard.
    /// </summary>
    private int _recoveryProbeWork;
    /// <summary>
    /// Created lazily the first time the panel is shown, then stopped and restarted rather than
    /// rebuilt.
    /// </summary>
    private DispatcherTimer _recoveryProbeTimer;
    private const double FreshStartGroundToleranceFeet = 50;
    private const double FreshStartGroundMotionToleranceKnots = 50;
    private const double FreshStartVerticalSpeedToleranceFeetPerMinute = 300;
    private const int RestartIdle = 0, RestartCheckingAircraft = 1, RestartMutatingAttempt = 2;

    private readonly ISimConnectService _simConnectService;
    private readonly IFlightService _flightService;
    private readonly IUserService _userService;
    private readonly IAirlineService _airlineService;
    private readonly IFlightPerformanceService _flightPerformanceService;
    private readonly ICareerAuthorityService _careerAuthority;
    private readonly IAviationWeatherService _weatherService;
    private User _currentUser;
    private Flight _activeFlight;
    private FlightData _currentFlightData;
    private bool _isConnected;
    private bool _isFlightActive;
    private DateTime _flightStartTime;

    private bool _isFreshStartBlockedVisible;
    private bool _isFreshStartRecheckBusy;
    private bool _isPreflightMapOpen;
    private CancellationTokenSource _preflightStartCts;
    private long _preflightStartGeneration;
    private long _simConnectionEpoch;
    private long _simFlightStartReadinessEpoch;
    // Separate this recheck-only submission guard so it stays valid after OnSimFlightStart
    // intentionally disposes old preflight observations.
    private int _preflightPromotionInProgress;
    private CancellationTokenSource _deferredTrackingStartCts;
    private long _deferredTrackingStartGeneration;
    private WebView _webView;

    private bool _flightPathNeedsBreak;
    private double _totalDistanceFlown;
    private double _lastKnownProgress;
    private bool _routeDrawn;
    private bool _coverageTakeoffMarked;
    private int _dataPacketsReceived;
    private bool _firstFixApplied;
    // Two-stage clock arming. First real telemetry becomes an observation only.
    private bool _flightTimerInitialized;
    private int _aircraftMatchSamples;
    private int _aircraftMatchExactSamples;
    private int _aircraftMatchFamilySamples;
    private FlightMapRenderFrame _flightMapFrame;
    private bool _isFinalizing;
    private bool _hadLiveBroadcastIssue;
    private bool _hadLiveSnapshotIssue;

    // Arrival weather briefing state (loaded once per flight, cached).
    private AirportBriefing _departureBriefing;
    private AirportBriefing _arrivalBriefing;
    private bool _isBriefingLoading;
    private bool _isBriefingModalVisible;
    private CancellationTokenSource _briefingCts;
    private CancellationTokenSource _simBriefBriefingCts;
    // Separately invalidates already-running matching briefing requests if the modal is
    // closed, hidden, or handed to another presentation while the task still owns its
    // CancellationTokenSource. Account/session revalidation adds the auth generation.
    private long _briefingPresentationRevision;
    private long _briefingAuthSessionGeneration;
    private int _simBriefIdSaveInProgress;
    private bool _isSavingSimBriefId;

    private readonly ILiveFlightService _liveService;
    private readonly IAuthService _auth;
    private readonly ISimBriefService _simBrief;
    private readonly SimBriefRouteSync _simBriefRouteSync;
    private readonly IFlightStageService _flightStageService;
    private readonly IAnalyticsService _analyticsService;
    private LiveFlightLease _liveLease;
    private long _activeFlightLifecycleRevision;
    // Restart participates in the existing finalization/grading protections. Checking is a
    // bounded, cancelable live-sim read; Mutating is post-save and must never be cancelled or
    // start a second attempt while its persisted/live state is uncertain.
    private int _restartInProgress;
    private int _freshStartGroundRejectionInProgress;
    private long _liveSnapshotRevision;
    private long _lastGradingHudPublishMilliseconds;
    private CancellationTokenSource _flightTrailCts;
    private long _flightTrailLastAttemptTick;

    // SimBrief-generated plan state for the connect modal.
    private bool _isSimBriefModalVisible;
    private string _simBriefProxyConfirmationKey;
    private bool _simBriefModalIsConnect;
    private DateTime? _simBriefGeneratedUtc;
    private bool _isUsingExistingSimBriefPlan;
    private SimBriefRouteWrite _pendingSimBriefRouteWrite;
    private SimBriefBriefing _simBriefBriefing;
    private bool _isSimBriefLoading;

    private double _currentLatitude;
    private double _currentLongitude;
    private double _currentAltitude;
    private double _currentSpeed;
    private double _currentHeading;
    private TimeSpan _timeToDestination;
    private bool _simPaused;
    private Flight _boardNextFlight;
    private bool _isFlightActionConfirmationVisible;
    private bool _flightActionIsCancellation;
    private bool _isFlightActionCheckingAircraft;
    private bool _performanceModalRequiresFinish;
    private bool _isPerformanceModalVisible;
    private FlightPerformanceViewModel _performanceViewModel;
    private int _updateCounter;
    private FlightMapView _flightMapView;
    private bool _disposed;
    private readonly VatsimStatusMonitor _vatsimMonitor;

    public bool IsRecoveryVisible
    {
        get => _isRecoveryVisible;
        private set
        {
            // SetProperty returns false when the value is unchanged, so repeated sets do not
            // restart the timer. Hiding the panel stops the probe.
            if (!SetProperty(ref _isRecoveryVisible, value)) return;
            if (!value) { _recoveryProbeTimer?.Stop(); return; }
            // Without the sim and authority services there is nothing to probe, so the panel shows
            // without a timer.
            if (_simConnectService == null || _careerAuthority == null) return;
            if (_recoveryProbeTimer == null)
            {
                _recoveryProbeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                _recoveryProbeTimer.Tick += (_, _) => RefreshRecoverySimulatorAsync();
            }
            _recoveryProbeTimer.Start();
        }
    }
    public string RecoveryMessage
    {
        get => _recoveryMessage;
        // HasRecoveryMessage is derived from this value, so its change is raised here too.
        private set { if (SetProperty(ref _recoveryMessage, value)) OnPropertyChanged(nameof(HasRecoveryMessage)); }
    }
    public bool HasRecoveryMessage => !string.IsNullOrWhiteSpace(RecoveryMessage);
    public string RecoveryTitle => _recoveryRestartConfirmation ? "Restart this flight?" : "Saved flight progress";
    public string RecoveryRoute => ActiveFlight is { } flight ? $"{flight.DepartureAirport} → {flight.ArrivalAirport}" : "";
    public string RecoveryDeparture => ActiveFlight?.DepartureAirport ?? "—";
    public string RecoveryArrival => ActiveFlight?.ArrivalAirport ?? "—";
    public double RecoveryProgressValue => _recoveryPreview?.Progress ?? 0;
    /// <summary>
    /// Left empty after a failed check so the error message is the only status shown, instead of a
    /// stale "Checking progress…".
    /// </summary>
    public string RecoveryProgressLabel => _recoveryPreview is { HasRecordedData: true } p ? $"{p.Progress:P0} recorded" : _recoveryCheckFailed ? string.Empty : "Checking progress…";
    /// <summary>
    /// Hours and minutes come from whole-second math. For example, ActiveSeconds 5400 gives 1h, and
    /// 5400 % 3600 / 60 = 30, so "1h 30m flown".
    /// </summary>
    public string RecoveryFlightTime => _recoveryPreview is { HasRecordedData: true } p ? $"{(int)(p.ActiveSeconds / 3600)}h {(int)(p.ActiveSeconds % 3600 / 60):00}m flown" : "";
    public string RecoveryGradeValue => _recoveryPreview?.GradePercent is { } grade ? $"{grade:N0}%" : "—";
    public string RecoveryXpValue => _recoveryPreview?.AwardedXp?.ToString("N0") ?? "—";
    /// <summary>
    /// Money is kept in cents and divided as a decimal. For example, 12345 cents shows as
    /// "$123.45".
    /// </summary>
    public string RecoveryPayValue => _recoveryPreview?.AwardedMoneyCents is { } cents ? $"${cents / 100m:N2}" : "—";
    /// <summary>
    /// Same duration through a TimeSpan custom format, with escaped literals. For example, 5400
    /// seconds renders "1h 30m".
    /// </summary>
    public string RecoveryProgress => _recoveryPreview is not { HasRecordedData: true } p
        ? "Checking saved progress…"
        : $"{p.Progress:P0} of the route recorded · {TimeSpan.FromSeconds(p.ActiveSeconds):h\\h\\ mm\\m} flown";
    public string RecoveryReward => _recoveryPreview is { CanAcceptRecorded: true } p
        ? $"{p.GradePercent:N0}% grade · {p.AwardedXp:N0} XP · ${p.AwardedMoneyCents / 100m:N2} pay"
        : "";
    public bool CanChooseRecovery => Volatile.Read(ref _recoveryWork) == 0 && !IsFinalizing;
    /// <summary>
    /// Resume stays offered when the preview is unknown or the check failed, so the user can retry.
    /// It is also offered when the preview allows an in-progress resume or the simulator has been
    /// matched. It is hidden during restart confirmation or after a reward receipt exists.
    /// </summary>
    public bool ShowRecoveryResume => !_recoveryRestartConfirmation && !_acceptedRecoveryReceipt.IsValid && (_recoveryCheckFailed || _recoveryPreview is null || _recoveryPreview.CanResumeInProgress || _recoverySimulatorMatches);
    public string RecoveryResumeLabel => "Resume flight";
    public bool ShowRecoveryRestart => !_recoveryRestartConfirmation && !_acceptedRecoveryReceipt.IsValid;
    public bool ShowRecoveryRestartConfirm => _recoveryRestartConfirmation;
    /// <summary>
    /// The reward appears only when the recorded result can be accepted and either in-progress
    /// resume is impossible or a receipt already exists, which means a retry.
    /// </summary>
    public bool ShowRecoveryReward => !_recoveryRestartConfirmation && _recoveryPreview?.CanAcceptRecorded == true && (!_recoveryPreview.CanResumeInProgress || _acceptedRecoveryReceipt.IsValid);
    public string RecoveryAcceptLabel => _acceptedRecoveryReceipt.IsValid ? "Retry saving reward" : "Accept reward & continue";

    public ICommand ResumeSavedFlightCommand { get; private set; }
    public ICommand AcceptRecordedFlightCommand { get; private set; }
    public ICommand RestartSavedFlightCommand { get; private set; }
    public ICommand ConfirmRestartSavedFlightCommand { get; private set; }
    public ICommand KeepSavedFlightCommand { get; private set; }

    private void InitializeRecoveryCommands()
    {
        // Passing resumeRequested true lets a confirmed simulator match go on to resume even when
        // the preview does not allow an automatic in-progress resume.
        ResumeSavedFlightCommand = new AsyncRelayCommand(() => CheckSavedFlightAsync(resumeRequested: true));
        AcceptRecordedFlightCommand = new RelayCommand(AcceptRecordedFlight);
        // Restart is two-step. This command only arms the confirmation and warning, and
        // ConfirmRestartSavedFlightCommand does the deletion.
        RestartSavedFlightCommand = new RelayCommand(() =>
        {
            if (!CanChooseRecovery || _acceptedRecoveryReceipt.IsValid) return;
            _recoveryRestartConfirmation = true;
            RecoveryMessage = "Saved progress will be deleted. This flight will start from the beginning.";
            NotifyRecovery();
        });
        ConfirmRestartSavedFlightCommand = new AsyncRelayCommand(RestartSavedFlightAsync);
        // Backs out of the restart confirmation and clears the warning text.
        KeepSavedFlightCommand = new RelayCommand(() => { _recoveryRestartConfirmation = false; RecoveryMessage = string.Empty; NotifyRecovery(); });
    }

    /// <summary>
    /// The key joins user, authority attempt id and telemetry generation. If any of them changes,
    /// work captured under the old key is discarded by OwnsRecovery.
    /// </summary>
    private static string RecoveryKey(Flight flight) => $"{flight.UserId}/{flight.AuthorityFlightAttemptId}/{flight.AuthorityTelemetryGeneration}";

    /// <summary>
    /// Clears every recovery field back to its idle state. Setting IsRecoveryVisible false also
    /// stops the probe timer.
    /// </summary>
    private void ResetSavedFlightRecovery()
    {
        _savedFlightRecoveryGate = false;
        _resumedRecoveryKey = string.Empty;
        _recoveryPreview = null;
        _recoverySimulatorMatches = false;
        _recoveryCheckFailed = false;
        _acceptedRecoveryReceipt = default;
        _recoveryRestartConfirmation = false;
        IsRecoveryVisible = false;
        RecoveryMessage = string.Empty;
        NotifyRecovery();
    }

    /// <summary>
    /// Ignored for recovery-only flights, flights that are not active, finalization, or an accepted
    /// receipt. It also returns early when this exact key was already resumed and the sim is
    /// tracking, so a running resumed flight is not paused again.
    /// </summary>
    internal void BeginSavedFlightRecovery(Flight flight)
    {
        if (_disposed || flight.AuthorityRecoveryOnly || ActiveFlight != flight || !HasCommittedServiceOwnership
            || IsFinalizing || _acceptedRecoveryReceipt.IsValid) return;
        if (_resumedRecoveryKey == RecoveryKey(flight) && _simConnectService.IsFlightActive) return;
        _savedFlightRecoveryGate = true;
        // Fire-and-forget. CheckSavedFlightAsync handles its own errors and reports through
        // RecoveryMessage.
        _ = CheckSavedFlightAsync(resumeRequested: false);
    }

    /// <summary>
    /// A recorded landing takes priority: the flight goes straight to submission instead of the
    /// recovery panel.
    /// </summary>
    private void PauseInterruptedFlight()
    {
        if (ActiveFlight is { } arrivalFlight && TryShowRecordedArrivalCompletion(arrivalFlight)) return;
        _savedFlightRecoveryGate = true;
        // Clearing the resumed key stops BeginSavedFlightRecovery from skipping this flight on
        // reconnect.
        _resumedRecoveryKey = string.Empty;
        _recoverySimulatorMatches = false;
        TryRunCommittedServiceAction(() => _simConnectService.PauseFlightTrackingForRestart());
        FlightStatus = "Interrupted — progress saved";
        RecoveryMessage = "Reconnect MSFS to resume your flight.";
        IsRecoveryVisible = true;
        NotifyRecovery();
    }

    /// <summary>
    /// Checked after every await. It fails once the flight is replaced, its key changes, ownership
    /// is lost, finalization starts, or the flight is no longer active or has been awarded.
    /// </summary>
    private bool OwnsRecovery(Flight flight, string key) =>
        !_disposed && ActiveFlight == flight && RecoveryKey(flight) == key
        && HasCommittedServiceOwnership && !IsFinalizing && flight.IsActive && !flight.IsAwarded;

    /// <summary>
    /// A recorded arrival is submittable only with reward-eligible telemetry and a recorded
    /// landing, and only while the sim is disconnected or the recovery gate already holds tracking.
    /// </summary>
    private bool CanSubmitRecordedArrival =>
        !IsFinalizing && !_acceptedRecoveryReceipt.IsValid
        && HasOwnedAuthoritativeActiveFlight && _simConnectService.IsRewardEligibleTelemetry
        && (!_simConnectService.IsConnected || _savedFlightRecoveryGate)
        && _careerAuthority.HasRecordedArrivalLanding(ActiveFlight);

    /// <summary>
    /// The work runs inside a committed service action. If that action does not run or the
    /// conditions fail, ready stays false and the caller goes on with normal recovery.
    /// </summary>
    private bool TryShowRecordedArrivalCompletion(Flight flight)
    {
        var ready = false;
        TryRunCommittedServiceAction(() =>
        {
            if (ActiveFlight != flight || !CanSubmitRecordedArrival) return;
            _savedFlightRecoveryGate = true;
            _simConnectService.PauseFlightTrackingForRestart();
            _resumedRecoveryKey = string.Empty;
            _recoverySimulatorMatches = false;
            _recoveryCheckFailed = false;
            RecoveryMessage = string.Empty;
            IsRecoveryVisible = false;
            FlightStatus = "Landing recorded — ready to submit your flight.";
            OnPropertyChanged(nameof(CanEndFlightManually));
            ready = true;
        });
        return ready;
    }

    /// <summary>
    /// The epochs are captured before any await. IsSameFlightStartReadiness compares them
    /// afterwards, so a reconnect or a new flight-start readiness during the check stops it from
    /// acting on old sim state.
    /// </summary>
    private async Task CheckSavedFlightAsync(bool resumeRequested)
    {
        if (ActiveFlight is not { } flight || _acceptedRecoveryReceipt.IsValid || IsFinalizing
            || Interlocked.CompareExchange(ref _recoveryWork, 1, 0) != 0) return;
        var key = RecoveryKey(flight);
        var epoch = Interlocked.Read(ref _simConnectionEpoch);
        var readinessEpoch = Interlocked.Read(ref _simFlightStartReadinessEpoch);
        try
        {
            if (!OwnsRecovery(flight, key)) return;
            if (TryShowRecordedArrivalCompletion(flight)) return;
            // The gate is set before tracking is paused, so no tracking restarts while the saved
            // state is being read.
            _savedFlightRecoveryGate = true;
            TryRunCommittedServiceAction(() => _simConnectService.PauseFlightTrackingForRestart());
            _recoveryCheckFailed = false;
            RecoveryMessage = "Checking your saved flight…";
            NotifyRecovery();
            // One 35-second token covers the read, the delay between samples and the resume
            // preparation. Expiry lands in the catch as OperationCanceledException.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(35));
            var preview = await _careerAuthority.ReadFlightRecoveryAsync(flight, timeout.Token);
            if (!OwnsRecovery(flight, key))
            {
                return;
            }
            if (preview == null)
            {
                // A null preview is raised as an error so the catch marks the check failed and
                // shows this message.
                throw new InvalidOperationException("Saved-flight recovery is unavailable. Your progress is unchanged.");
            }

            _recoveryPreview = preview;
            _recoverySimulatorMatches = false;
            _recoveryCheckFailed = false;
            _recoveryRestartConfirmation = false;
            NotifyRecovery();
            // With nothing recorded there is nothing to restore. Once the sim is ready, tracking
            // simply starts.
            if (!preview.HasRecordedData)
            {
                // Sim not ready: the panel stays up with a prompt, and the timer probe or a later
                // call retries.
                if (!_simConnectService.IsRewardEligibleTelemetry || !IsSameFlightStartReadiness(epoch, readinessEpoch, null))
                {
                    IsRecoveryVisible = true;
                    RecoveryMessage = "Open your flight in MSFS to begin recording.";
                    return;
                }

                var started = false;
                if (!TryRunCommittedServiceAction(() =>
                {
                    if (!IsSameFlightStartReadiness(epoch, readinessEpoch, null)) return;
                    _savedFlightRecoveryGate = false;
                    started = StartConfirmedSavedFlightTracking(flight);
                    // If the start failed, the gate is set again so tracking stays blocked.
                    _savedFlightRecoveryGate = !started;
                    if (started) _resumedRecoveryKey = key;
                }) || !started) return;
                IsRecoveryVisible = false;
                return;
            }

            FlightStatus = "Interrupted — progress saved";
            IsRecoveryVisible = true;
            RecoveryMessage = string.Empty;
            // Recorded data exists but the sim is not ready. The prompt depends on whether the
            // preview allows an in-progress resume.
            if (!_simConnectService.IsRewardEligibleTelemetry || !IsSameFlightStartReadiness(epoch, readinessEpoch, null))
            {
                RecoveryMessage = preview.CanResumeInProgress ? "Open your flight in MSFS to resume." : "Restore your saved MSFS flight to resume.";
                return;
            }

            // The request time is taken before each query and passed with both frames to
            // AreFreshSequentialRestartFrames, along with the current time.
            var firstStarted = DateTime.UtcNow;
            var first = await _simConnectService.QueryPositionAsync(5000);
            if (!OwnsRecovery(flight, key) || !IsSameFlightStartReadiness(epoch, readinessEpoch, null)) return;
            await Task.Delay(750, timeout.Token);
            if (!OwnsRecovery(flight, key) || !IsSameFlightStartReadiness(epoch, readinessEpoch, null)) return;
            var secondStarted = DateTime.UtcNow;
            var second = await _simConnectService.QueryPositionAsync(5000);
            if (!OwnsRecovery(flight, key) || !IsSameFlightStartReadiness(epoch, readinessEpoch, null)) return;
            // Both frames must pass the freshness check and both must match the saved preview. A
            // single matching frame is not enough.
            if (!AreFreshSequentialRestartFrames(first, firstStarted, second, secondStarted, DateTime.UtcNow)
                || !preview.MatchesSimulator(first) || !preview.MatchesSimulator(second))
            {
                RecoveryMessage = "Restore your saved MSFS flight to resume.";
                return;
            }

            _recoverySimulatorMatches = true;
            // The match is recorded. Without an explicit Resume, and with a preview that cannot
            // resume in progress, it stops here so the user chooses.
            if (!resumeRequested && !preview.CanResumeInProgress) return;
            // The flight-operation scope covers both the authority preparation and the tracking
            // restart.
            using (FlightUpdateSafety.Shared.EnterFlightOperation())
            {
                // The later of the two matching frames is handed to the authority as the resume
                // position.
                await _careerAuthority.PrepareFlightResumeAsync(flight, preview, second, timeout.Token);
                if (!OwnsRecovery(flight, key))
                {
                    return;
                }
                if (!IsSameFlightStartReadiness(epoch, readinessEpoch, null))
                {
                    // Readiness changed during preparation, so the match flag is cleared rather
                    // than left claiming a match the sim no longer confirms.
                    _recoverySimulatorMatches = false;
                    return;
                }

                var resumed = false;
                if (!TryRunCommittedServiceAction(() =>
                {
                    if (!IsSameFlightStartReadiness(epoch, readinessEpoch, null)) return;
                    _savedFlightRecoveryGate = false;
                    // Grading starts before tracking, so the first resumed telemetry is graded.
                    _flightPerformanceService.StartGrading(CurrentPilotRank(), flight.Id);
                    resumed = StartConfirmedSavedFlightTracking(flight);
                    _savedFlightRecoveryGate = !resumed;
                    if (!resumed) return;
                    _resumedRecoveryKey = key;
                    _flightStageService.SetRoute(flight.DepartureAirport, flight.ArrivalAirport, flight.EffectiveServiceType);
                }) || !resumed) return;
                IsRecoveryVisible = false;
                FlightStatus = "Flight resumed — saved progress restored. Normal grading continues.";
            }
        }
        catch (Exception exception)
        {
            // Errors from a flight that no longer owns recovery are dropped, leaving the current
            // flight's panel untouched.
            if (!OwnsRecovery(flight, key)) return;
            IsRecoveryVisible = true;
            _recoveryCheckFailed = true;
            // Timeouts and backend or HTTP failures get fixed wording. Any other exception shows
            // its own message.
            RecoveryMessage = exception switch
            {
                OperationCanceledException => "Sync is taking longer than expected. Your flight is saved.",
                MelsavioBackendException or HttpRequestException => "Couldn't load saved progress. Select Resume flight to try again.",
                _ => exception.Message,
            };
            FlightStatus = "Interrupted — progress saved";
        }
        finally
        {
            // The flag is released before notifying, so CanChooseRecovery turns true in that
            // notification.
            Interlocked.Exchange(ref _recoveryWork, 0);
            NotifyRecovery();
            // If the active flight changed key during this check, its own BeginSavedFlightRecovery
            // call was turned away by the busy flag, so recovery for it starts here.
            if (_savedFlightRecoveryGate && ActiveFlight is { } latest && RecoveryKey(latest) != key)
            {
                BeginSavedFlightRecovery(latest);
            }
        }
    }

    /// <summary>
    /// Timer-driven probe. It also skips while the main check or restart runs, because
    /// CanChooseRecovery is false then.
    /// </summary>
    private async Task RefreshRecoverySimulatorAsync()
    {
        if (_disposed || !IsRecoveryVisible || ActiveFlight is not { } flight || _recoveryPreview is not { } preview
            || !CanChooseRecovery || _recoveryRestartConfirmation || _acceptedRecoveryReceipt.IsValid
            || Interlocked.CompareExchange(ref _recoveryProbeWork, 1, 0) != 0) return;
        var key = RecoveryKey(flight);
        var epoch = Interlocked.Read(ref _simConnectionEpoch);
        var readinessEpoch = Interlocked.Read(ref _simFlightStartReadinessEpoch);
        var wasMatching = _recoverySimulatorMatches;
        var matched = false;
        try
        {
            // When the sim cannot validate a fresh start, no probe runs and matched stays false.
            if (CanValidateFreshFlightStart && _simConnectService.IsRewardEligibleTelemetry)
            {
                var firstStarted = DateTime.UtcNow;
                var first = await _simConnectService.QueryPositionAsync(5000);
                if (!OwnsRecovery(flight, key) || !IsSameFlightStartReadiness(epoch, readinessEpoch, null)) return;
                await Task.Delay(750);
                if (!OwnsRecovery(flight, key) || !IsSameFlightStartReadiness(epoch, readinessEpoch, null)) return;
                var secondStarted = DateTime.UtcNow;
                var second = await _simConnectService.QueryPositionAsync(5000);
                matched = AreFreshSequentialRestartFrames(first, firstStarted, second, secondStarted, DateTime.UtcNow)
                    && preview.MatchesSimulator(first) && preview.MatchesSimulator(second);
            }
        }
        catch { }
        finally { Interlocked.Exchange(ref _recoveryProbeWork, 0); }
        // The probe result is discarded if anything moved during the awaits, including the preview
        // being replaced by a new object.
        if (!OwnsRecovery(flight, key) || !IsRecoveryVisible || !CanChooseRecovery
            || !ReferenceEquals(preview, _recoveryPreview) || _recoveryRestartConfirmation
            || _acceptedRecoveryReceipt.IsValid) return;
        // A readiness change during the probe makes the frames stale, so they count as no match.
        if (!IsSameFlightStartReadiness(epoch, readinessEpoch, null)) matched = false;
        _recoverySimulatorMatches = matched;
        // An existing error message is kept. Otherwise the prompt is cleared on a match or set
        // when resume needs a restored flight.
        if (!_recoveryCheckFailed)
        {
            if (matched) RecoveryMessage = string.Empty;
            else if (!preview.CanResumeInProgress) RecoveryMessage = "Restore your saved MSFS flight to resume.";
        }
        NotifyRecovery();
        // Only a change from not matching to matching, with a resumable preview, starts a check. A
        // steady match does not trigger a check on every tick.
        if (matched && !wasMatching && preview.CanResumeInProgress)
            await CheckSavedFlightAsync(resumeRequested: false);
    }

    /// <summary>
    /// The preview must still belong to this flight, so a preview read for an earlier attempt
    /// cannot be accepted.
    /// </summary>
    private void AcceptRecordedFlight()
    {
        if (!CanChooseRecovery || !ShowRecoveryReward || ActiveFlight is not { } flight
            || _recoveryPreview is not { } preview || !preview.Matches(flight)) return;
        TryRunCommittedServiceAction(() =>
        {
            _savedFlightRecoveryGate = true;
            _simConnectService.PauseFlightTrackingForRestart();
            // A retry reuses the existing receipt instead of registering a second completion, so
            // repeated accepts target one result.
            var receipt = _acceptedRecoveryReceipt.IsValid
                ? _acceptedRecoveryReceipt
                : _flightService.TryRegisterFlightCompletionReceipt(
                    flight.UserId, flight.Id, _lifecycleOwnerToken, _activeFlightLifecycleRevision);
            if (!receipt.IsValid)
            {
                RecoveryMessage = "Your result is still syncing. No progress was discarded.";
                return;
            }
            _acceptedRecoveryReceipt = receipt;
            IsRecoveryVisible = false;
            // FlightCompleted is raised synchronously, and the seal is checked right after the
            // handlers return.
            FlightCompleted?.Invoke(this, new FlightCompletionReceiptEventArgs(receipt, preview));
            if (!_flightService.IsFlightCompletionReceiptSealed(receipt))
            {
                // An unsealed receipt is cancelled and cleared, which restores the accept button
                // and keeps the flight intact.
                _flightService.CancelUnsealedFlightCompletionReceipt(receipt);
                _acceptedRecoveryReceipt = default;
                IsRecoveryVisible = true;
                RecoveryMessage = "The reward could not be saved yet. Your flight remains intact; try again.";
                return;
            }
            FlightStatus = "Saving your chosen recorded-flight reward…";
        });
        NotifyRecovery();
    }

    /// <summary>
    /// With definiteNonCommit, the receipt is dropped and the preview re-read because the reward
    /// may differ. Otherwise the receipt is kept so the accept button retries with the same
    /// receipt.
    /// </summary>
    internal void ShowRecordedRecoveryFailure(bool definiteNonCommit)
    {
        if (definiteNonCommit)
        {
            _acceptedRecoveryReceipt = default;
            _ = CheckSavedFlightAsync(false);
        }
        IsRecoveryVisible = true;
        RecoveryMessage = definiteNonCommit
            ? "Your reward preview changed. Review the refreshed amount before accepting."
            : "Your choice is saved, but the reward hasn't been confirmed. Retry saving; you cannot be paid twice.";
        NotifyRecovery();
    }

    private async Task RestartSavedFlightAsync()
    {
        // Runs only after the confirmation step and with no accepted receipt. It shares
        // _recoveryWork with the check, so the two cannot overlap.
        if (ActiveFlight is not { } flight || !_recoveryRestartConfirmation || _acceptedRecoveryReceipt.IsValid
            || Interlocked.CompareExchange(ref _recoveryWork, 1, 0) != 0) return;
        var key = RecoveryKey(flight);
        try
        {
            using (FlightUpdateSafety.Shared.EnterFlightOperation())
            {
                NotifyRecovery();

                Task<bool> restart = null;
                // Tracking is paused and the restart starts inside the committed action. A null
                // task means the action did not run or recovery was not owned, so nothing was
                // deleted.
                if (!TryRunCommittedServiceAction(() =>
                {
                    if (!OwnsRecovery(flight, key)) return;
                    _simConnectService.PauseFlightTrackingForRestart();
                    restart = _flightService.RestartFlightAsync(
                        flight.Id, _lifecycleOwnerToken, _activeFlightLifecycleRevision);
                }) || restart is null) return;
                var restarted = await restart;
                // An unconfirmed restart becomes an exception, whose message the catch shows,
                // leaving the panel up.
                if (!restarted)
                    throw new InvalidOperationException("The restart was not confirmed. Your saved progress is unchanged.");
                // If the flight or ownership changed while awaiting, nothing is changed on the new
                // state.
                if (ActiveFlight != flight || !HasCommittedServiceOwnership) return;

                // The deletion is confirmed. Waiting cannot make this attempt authoritative again or prove
                // that the unsaved current route session is gone.
                _resumedRecoveryKey = RecoveryKey(flight);
                _recoveryPreview = null;
                _recoverySimulatorMatches = false;
                _recoveryRestartConfirmation = false;
                _savedFlightRecoveryGate = false;

                if (!TryInitializeConfirmedRestartSession(flight, out _))
                    throw new InvalidOperationException("The leg was reset. Reopen it from your roster to start at departure.");
                // If the grading transition does not flush, the method returns with the panel
                // still showing.
                if (!await FlushGradingTransitionAsync("Same leg restarted.")) return;
                IsRecoveryVisible = false;
                FlightStatus = "Same leg restarted. Load your aircraft on the ground at departure to begin.";
            }
        }
        catch (Exception exception)
        {
            // Any failure, including the two thrown above, shows its message and keeps the panel
            // visible.
            RecoveryMessage = exception.Message;
            IsRecoveryVisible = true;
        }
        finally { Interlocked.Exchange(ref _recoveryWork, 0); NotifyRecovery(); }
    }

    /// <summary>
    /// CanEndFlightManually also depends on recovery state, so it is raised along with every
    /// derived recovery property.
    /// </summary>
    private void NotifyRecovery()
    {
        OnPropertyChanged(nameof(CanEndFlightManually));
        foreach (var name in new[]
                 {
                     nameof(RecoveryTitle), nameof(RecoveryRoute), nameof(RecoveryProgress),
                     nameof(RecoveryReward), nameof(CanChooseRecovery), nameof(ShowRecoveryResume),
                     nameof(RecoveryResumeLabel), nameof(RecoveryDeparture), nameof(RecoveryArrival),
                     nameof(RecoveryProgressValue), nameof(RecoveryProgressLabel),
                     nameof(RecoveryFlightTime), nameof(RecoveryGradeValue), nameof(RecoveryXpValue),
                     nameof(RecoveryPayValue), nameof(ShowRecoveryRestart),
                     nameof(ShowRecoveryRestartConfirm), nameof(ShowRecoveryReward),
                     nameof(RecoveryAcceptLabel)
                 }) OnPropertyChanged(name);
    }
}
