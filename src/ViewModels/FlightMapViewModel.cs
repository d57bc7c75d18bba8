/*
 * Drives the flight map screen: it turns simulator telemetry and flight state into HUD strings and
 * status colors, lets the pilot pick a board flight, and watches the simulator until that flight
 * can start. Picking a flight bumps a revision counter and prepares the preflight map; starting it
 * arms a single background monitor that polls the aircraft position, requires two agreeing frames
 * under unchanged connection and readiness epochs, checks the departure airport, and then either
 * shows a block or promotes the map to an active flight. After every await the monitor rechecks
 * user, flight, revision, lease and generation, so superseded work returns quietly. Restart and
 * cancel share one confirmation panel whose text depends on a cancellation flag and an optional
 * restart block title and body. Pause events are moved onto the UI dispatcher before the banner
 * properties are refreshed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

/// <summary>
/// ViewModel for the flight map and active flight HUD.
/// </summary>
public partial class FlightMapViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// User-facing read on whether MSFS was actually at a clean start point,
    /// set when a start attempt is blocked (the aircraft is already
    /// airborne, or sitting at a different airport than the booked departure).
    /// Null while there is nothing notable to report.
    /// </summary>
    public string? FreshStartCurrent
    {
        get => _freshStartCurrent;
        private set => SetProperty(ref _freshStartCurrent, value);
    }

    /// <summary>
    /// The checks run in a fixed order, so earlier states win: a flight paused before takeoff shows
    /// "Awaiting takeoff", not "Flight Paused", and a disconnected sim hides every later state.
    /// </summary>
    public string FlightBannerStatus =>
        !IsConnected ? "MSFS not connected"
        : !IsFlightActive ? "Flight not started"
        : !_flightPerformanceService.HasDetectedTakeoff ? "Awaiting takeoff"
        : _simPaused ? "Flight Paused"
        : "Airborne";

    // --- Live Flight Data (from SimConnect polling) ---
    public double CurrentLatitude { get => _currentLatitude; set => SetProperty(ref _currentLatitude, value); }
    public double CurrentLongitude { get => _currentLongitude; set => SetProperty(ref _currentLongitude, value); }
    public double CurrentAltitude { get => _currentAltitude; set => SetProperty(ref _currentAltitude, value); }
    public double CurrentSpeed { get => _currentSpeed; set => SetProperty(ref _currentSpeed, value); }
    public double CurrentHeading { get => _currentHeading; set => SetProperty(ref _currentHeading, value); }
    /// <summary>
    /// DisplayFlightNumber is raised only when SetProperty reports a real change, so assigning the
    /// same number twice sends one notification.
    /// </summary>
    public string FlightNumber { get => _flightNumber; set { if (SetProperty(ref _flightNumber, value)) { OnPropertyChanged(nameof(DisplayFlightNumber)); } } }
    public string DepartureAirport { get => _departureAirport; set => SetProperty(ref _departureAirport, value); }
    public string ArrivalAirport { get => _arrivalAirport; set => SetProperty(ref _arrivalAirport, value); }
    public TimeSpan TimeToDestination { get => _timeToDestination; set => SetProperty(ref _timeToDestination, value); }

    // --- Flight HUD Display Properties ---
    public string AltitudeDisplay => $"{CurrentAltitude:F0}ft";
    /// <summary>
    /// F0 rounds to whole units, so 123.6 knots reads "124kt"; the altitude and heading strings
    /// follow the same pattern.
    /// </summary>
    public string SpeedDisplay => $"{CurrentSpeed:F0}kt";
    public string HeadingDisplay => $"{CurrentHeading:F0}°";
    /// <summary>
    /// Four decimals, so 47.45021 and -122.30877 read "47.4502, -122.3088".
    /// </summary>
    public string CoordinatesDisplay =>
        $"{CurrentLatitude:F4}, {CurrentLongitude:F4}";
    /// <summary>
    /// A blank or whitespace-only airport on either end collapses the route to "No flights" rather
    /// than showing a half route such as "KSEA → ".
    /// </summary>
    public string RouteDisplay => string.IsNullOrWhiteSpace(DepartureAirport) || string.IsNullOrWhiteSpace(ArrivalAirport)
        ? "No flights"
        : $"{DepartureAirport} → {ArrivalAirport}";

    public string TimeToDestinationDisplay
    {
        get
        {
            // A live estimate of zero or less counts as unknown, and the displayed flight's
            // scheduled duration is used in its place.
            var displayedTimeToDestination = TimeToDestination;
            if (displayedTimeToDestination.TotalMinutes <= 0)
            {
                displayedTimeToDestination = MapRouteFlight?.ScheduledDuration ?? TimeSpan.Zero;
            }

            // This is reached when both the live estimate and the schedule are missing or
            // non-positive, which includes having no displayed flight.
            if (displayedTimeToDestination.TotalMinutes <= 0)
            {
                return "--:--";
            }

            // Hours are floored from TotalHours so days roll into hours, and seconds are dropped:
            // 26h 5m 40s reads "26h 5m", and 30 seconds reads "0h 0m" because it is still above
            // zero minutes.
            var h = (int)Math.Floor(displayedTimeToDestination.TotalHours);
            var m = displayedTimeToDestination.Minutes;
            return $"{h}h {m}m";
        }
    }

    public string FlightTimeElapsed
    {
        get
        {
            // The timer stays blank until takeoff has been detected on a connected, active flight,
            // so taxi time before takeoff never shows here.
            if (!IsConnected || !IsFlightActive || !_flightPerformanceService.HasDetectedTakeoff)
            {
                return "--:--";
            }

            // Negative minutes are clamped to zero; 90.5 minutes becomes 1:30:30 and prints
            // "01:30:30". Hours are not wrapped at 24, so 100 hours prints "100".
            var elapsed = TimeSpan.FromMinutes(Math.Max(0, _flightPerformanceService.ActiveFlightMinutes));
            return $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
        }
    }

    // --- Status pill colors ---
    public string ConnectionStatusColor => IsConnected ? "#22c55e" : "#f59e0b";
    public string ConnectionStatusIcon => IsConnected ? "✅" : "⏳";
    /// <summary>
    /// The branch order matters: paused after takeoff comes first, then any detected takeoff, then
    /// an active flight still on the ground, and the last color covers everything else. A pause
    /// before takeoff therefore keeps the pre-takeoff color.
    /// </summary>
    public string FlightStatusColor => _simPaused && _flightPerformanceService.HasDetectedTakeoff
        ? "#f59e0b"
        : (_flightPerformanceService.HasDetectedTakeoff
            ? "#3b82f6"
            : (IsFlightActive ? "#8FA5BE" : "#6b7280"));
    public bool IsPaused => _simPaused;

    /// <summary>
    /// Fires when the sim's pause state changes and refreshes the banner surfaces.
    /// </summary>
    private void OnPauseChanged(object? sender, bool paused)
    {
        // Pause events are ignored unless this view model owns the authoritative active flight,
        // and the same check is repeated after dispatch.
        if (!HasOwnedAuthoritativeActiveFlight)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            // Re-check ownership on the UI dispatcher: the flight could have been
            // suspended or finalized one tick ago.
            if (!HasOwnedAuthoritativeActiveFlight)
            {
                return;
            }

            // A repeated event that matches the stored state stops here, so it neither queues a
            // route sync nor raises notifications.
            if (paused == _simPaused)
            {
                return;
            }

            _simPaused = paused;

            // Only the unpause edge queues a missing SimBrief route sync.
            if (!paused && ActiveFlight != null)
            {
                // The sync is queued on the UI dispatcher after _simPaused has been updated, so it
                // sees the unpaused state.
                QueueMissingSimBriefRouteAutoSync(ActiveFlight);
            }

            OnPropertyChanged(nameof(FlightBannerStatus));
            OnPropertyChanged(nameof(FlightStatusColor));
            OnPropertyChanged(nameof(FlightTimeElapsed));
            OnPropertyChanged(nameof(IsPaused));
        });
    }

    // The active flight while a route is active, otherwise the board-selected flight.
    private Flight? BoardFlight => HasActiveRoute ? _activeFlight : _boardNextFlight;

    /// <summary>
    /// Incremented each time the board flight is set. This gives start work a
    /// lightweight generation marker so stale async work can be ignored.
    /// </summary>
    public int BoardRevision { get; private set; }

    /// <summary>
    /// Swaps in the pilot's next flight selection without mutating the persisted
    /// <see cref="ActiveFlight"/>. Notifies post-start surfaces so the HUD and Build Roster
    /// preview reflect the newly selected flight.
    /// </summary>
    public void SetBoardFlight(Flight? flight)
    {
        // The map state is reset before the new flight is stored, so nothing left over from the
        // previous selection is shown against the new one.
        ResetPreflightMapState(true);
        _boardNextFlight = flight;
        BoardStartStatus = "";
        ClearFreshStartBlock();
        // Bumping the revision makes any monitor armed for an earlier selection fail
        // OwnsExactBoardStartContext at its next check and stop.
        BoardRevision++;

        // A null selection skips map preparation; PreparePreflightMapVisualState also returns by
        // itself when there is no board flight or a route is active.
        if (flight is not null) PreparePreflightMapVisualState();

        OnPropertyChanged(nameof(BoardRevision));
        OnPropertyChanged(nameof(ShowStartCta));
        OnPropertyChanged(nameof(ShowFlightActionStart));
        OnPropertyChanged(nameof(ShowRosterEmptyState));
        OnPropertyChanged(nameof(HasMapRoute));
        OnPropertyChanged(nameof(MapRouteFlight));
        OnPropertyChanged(nameof(DisplayFlightNumber));
        // The aircraft match properties read BoardFlight, which falls back to _boardNextFlight
        // when no route is active, so they must be refreshed after the swap.
        NotifyAircraftMatchProperties();
    }

    /// <summary>
    /// True when the pilot has an upcoming flight selected but the preflight map is not open
    /// and no route is active.
    /// </summary>
    public bool ShowStartCta => !HasActiveRoute && !IsPreflightMapOpen && _boardNextFlight != null;
    /// <summary>
    /// The start action is hidden while a fresh-start block is on screen, so a blocked start can't
    /// be triggered again until the block clears.
    /// </summary>
    public bool ShowFlightActionStart => !HasActiveRoute && !IsFreshStartBlockedVisible;
    /// <summary>The map is open for a loaded leg but the sim hasn't been validated
    /// as ready for a flight start.</summary>
    public bool IsWaitingForSimulatorFlight =>
        IsPreflightMapOpen && !HasActiveRoute && !CanValidateFreshFlightStart;
    /// <summary>
    /// Both conditions must hold; the preflight monitor waits two seconds and polls again while
    /// this is false.
    /// </summary>
    private bool CanValidateFreshFlightStart =>
        _simConnectService.IsConnected && _simConnectService.IsReadyForFlightStart;

    /// <summary>
    /// True when there's no upcoming flight, no open preflight map and no active flight —
    /// Today's Flights should show "No upcoming flights" instead of stale Active Flight data.
    /// </summary>
    public bool ShowRosterEmptyState => !HasActiveRoute && !IsPreflightMapOpen && _boardNextFlight == null;

    /// <summary>
    /// True while a loaded leg's preflight map is open and the flight has not started.
    /// No tracking, timer, or grading is attached in this state.
    /// </summary>
    public bool IsPreflightMapOpen
    {
        get => _isPreflightMapOpen;
        private set
        {
            // Dependent notifications are raised only on a real change, so setting the same value
            // again is silent.
            if (!SetProperty(ref _isPreflightMapOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsWaitingForSimulatorFlight));
            OnPropertyChanged(nameof(ShowStartCta));
            OnPropertyChanged(nameof(ShowRosterEmptyState));
            OnPropertyChanged(nameof(HasMapRoute));
            OnPropertyChanged(nameof(MapRouteFlight));
            OnPropertyChanged(nameof(MapConnectionStatus));
        }
    }

    public string PreflightMapStatus
    {
        get => _preflightMapStatus;
        private set => SetProperty(ref _preflightMapStatus, value);
    }

    // --- Commands ---
    public ICommand StartBoardFlightCommand { get; }
    public ICommand ClosePreflightMapCommand { get; }
    public ICommand RestartFlightCommand { get; }
    public ICommand CancelFlightCommand { get; }
    public ICommand ConfirmFlightActionCommand { get; }
    public ICommand DismissFlightActionCommand { get; }
    public ICommand EndFlightAndGradeCommand { get; }
    /// <summary>Product confirmation before a tracked attempt starts over or is cancelled.</summary>
    public bool IsFlightActionConfirmationVisible
    {
        get => _isFlightActionConfirmationVisible;
        private set => SetProperty(ref _isFlightActionConfirmationVisible, value);
    }

    /// <summary>True while a restart is checking the current aircraft.</summary>
    public bool IsFlightActionCheckingAircraft
    {
        get => _isFlightActionCheckingAircraft;
        private set
        {
            if (!SetProperty(ref _isFlightActionCheckingAircraft, value))
            {
                return;
            }

            OnPropertyChanged(nameof(FlightActionConfirmationButton));
            OnPropertyChanged(nameof(IsFlightActionConfirmEnabled));
        }
    }

    /// <summary>
    /// The confirm button is disabled during the aircraft recheck, which matches
    /// ExecuteConfirmedFlightAction refusing to run while that check is in progress.
    /// </summary>
    public bool IsFlightActionConfirmEnabled => !IsFlightActionCheckingAircraft;

    /// <summary>A restart-only variant replaces its destructive confirmation with a guided recheck.</summary>
    public bool ShowFlightActionRecheck => !_flightActionIsCancellation && !string.IsNullOrWhiteSpace(_restartFlightActionBlockTitle);

    /// <summary>Cancellation keeps its normal discard confirmation; a wrong-plane restart does not.</summary>
    public bool ShowDestructiveFlightActionConfirm => !ShowFlightActionRecheck;

    /// <summary>
    /// A restart block title replaces the title only for a restart. For a cancellation the block is
    /// ignored, and a recovery-only flight gets the "stale flight" wording.
    /// </summary>
    public string FlightActionConfirmationTitle => _flightActionIsCancellation || string.IsNullOrWhiteSpace(_restartFlightActionBlockTitle)
        ? _flightActionIsCancellation && IsRecoveryOnlyActiveFlight
            ? "Clear this stale flight?"
            : _flightActionIsCancellation
                ? "Cancel this flight?"
                : "Restart this flight?"
        : _restartFlightActionBlockTitle!;
    /// <summary>
    /// The same rule as the title: a restart block body replaces the text only when this is not a
    /// cancellation, and recovery-only cancellations get their own explanation.
    /// </summary>
    public string FlightActionConfirmationBody => _flightActionIsCancellation || string.IsNullOrWhiteSpace(_restartFlightActionBlockBody)
        ? _flightActionIsCancellation
            ? IsRecoveryOnlyActiveFlight
                ? "Melsavio found an old server attempt without enough trusted detail to resume it. Clearing it releases only that exact attempt. It will not be flown, graded, or scored."
                : "This ends the active attempt without rewards and clears its trail, timer, and score. The roster leg returns to preflight so you can fly it later or switch airlines."
            : "This clears the current trail, timer, and score, then tracks this same leg again from the beginning. This cannot be undone."
        : _restartFlightActionBlockBody!;
    /// <summary>
    /// The checking state overrides every other label; the "Recheck aircraft" label appears only
    /// for a restart with a block title set.
    /// </summary>
    public string FlightActionConfirmationButton => IsFlightActionCheckingAircraft
        ? "Checking aircraft…"
        : _flightActionIsCancellation || string.IsNullOrWhiteSpace(_restartFlightActionBlockTitle)
            ? _flightActionIsCancellation
                ? IsRecoveryOnlyActiveFlight ? "Clear stale flight" : "Cancel flight"
                : "Restart flight"
            : "Recheck aircraft";
    public string FlightActionDismissButton => IsRecoveryOnlyActiveFlight ? "Not now" : "Keep flying";
    private void OpenFlightActionConfirmation(bool cancelFlight)
    {
        // Without an active flight there is nothing to restart or cancel, so the panel stays
        // closed.
        if (ActiveFlight == null)
        {
            return;
        }

        // A restart that isn't allowed yet reports through FlightStatus and never opens the panel,
        // while cancellation skips this check.
        if (!cancelFlight && !CanRestartFlight)
        {
            FlightStatus = "Restart is available after MSFS reconnects and fresh flight tracking begins.";
            return;
        }

        // The flag is set before the block is cleared and the texts are raised, so the title, body
        // and button are worked out for the new action.
        _flightActionIsCancellation = cancelFlight;
        IsFlightActionCheckingAircraft = false;
        // A new user action starts without a previous restart block.
        SetRestartFlightActionBlock(null, null);
        OnPropertyChanged(nameof(FlightActionConfirmationTitle));
        OnPropertyChanged(nameof(FlightActionConfirmationBody));
        OnPropertyChanged(nameof(FlightActionConfirmationButton));
        OnPropertyChanged(nameof(ShowFlightActionRecheck));
        OnPropertyChanged(nameof(ShowDestructiveFlightActionConfirm));
        // Visibility is raised last, after all the texts are current.
        IsFlightActionConfirmationVisible = true;
    }

    private void DismissFlightActionConfirmation()
    {
        // The panel can't be dismissed during an aircraft recheck, so the user can't close it
        // while a result is still on its way.
        if (IsFlightActionCheckingAircraft)
        {
            return;
        }

        IsFlightActionConfirmationVisible = false;
    }

    /// <summary>
    /// Unlike dismissal, this closes the panel even mid-check and resets the flag and block, so the
    /// next opening starts with default texts.
    /// </summary>
    private void ForceCloseFlightActionConfirmation()
    {
        IsFlightActionCheckingAircraft = false;
        IsFlightActionConfirmationVisible = false;
        _flightActionIsCancellation = false;
        SetRestartFlightActionBlock(null, null);
    }

    private async Task ExecuteConfirmedFlightAction()
    {
        // This rejects calls while the panel is hidden or a check is running, so a double tap
        // can't run the action twice.
        if (!IsFlightActionConfirmationVisible || IsFlightActionCheckingAircraft)
        {
            return;
        }

        if (_flightActionIsCancellation)
        {
            // Cancellation hides the panel before awaiting; the restart path leaves visibility
            // unchanged here.
            IsFlightActionConfirmationVisible = false;
            await ExecuteCancelFlightAsync();
            return;
        }

        await ExecuteRestartFlight();
    }

    /// <summary>
    /// Passing null for both clears the block, so the titles revert to the defaults and the
    /// destructive confirmation is shown again.
    /// </summary>
    private void SetRestartFlightActionBlock(string? title, string? body)
    {
        _restartFlightActionBlockTitle = title;
        _restartFlightActionBlockBody = body;
        OnPropertyChanged(nameof(FlightActionConfirmationTitle));
        OnPropertyChanged(nameof(FlightActionConfirmationBody));
        OnPropertyChanged(nameof(FlightActionConfirmationButton));
        OnPropertyChanged(nameof(ShowFlightActionRecheck));
        OnPropertyChanged(nameof(ShowDestructiveFlightActionConfirm));
    }

    /// <summary>
    /// HUD "End Flight & Grade" availability. False for recovery-only flights and while
    /// finalizing; otherwise requires a manually completable flight or a recorded arrival.
    /// </summary>
    public bool CanEndFlightManually
    {
        get
        {
            // Recovery-only flights and flights being finalized can never be ended manually from
            // the HUD.
            if (IsRecoveryOnlyActiveFlight || IsFinalizing)
            {
                return false;
            }

            // canComplete is written only inside the action. If TryRunCommittedServiceAction does
            // not run it, canComplete stays false and the property is false whatever the helper
            // returns, because the helper call is evaluated before canComplete is read.
            var canComplete = false;
            return TryRunCommittedServiceAction(() =>
                canComplete = (!_savedFlightRecoveryGate &&
                    _simConnectService.IsRewardEligibleTelemetry &&
                    _simConnectService.CanManuallyComplete) || CanSubmitRecordedArrival) && canComplete;
        }
    }

    private void ExecuteEndFlightAndGrade()
    {
        try
        {
            TryRunCommittedServiceAction(() =>
            {
                // Finalizing is rechecked inside the action so a completion already in flight is
                // not started twice.
                if (IsFinalizing)
                {
                    return;
                }

                // An arrival that is already recorded is submitted directly.
                if (CanSubmitRecordedArrival)
                {
                    // The recorded arrival is submitted with the active flight's arrival airport
                    // and the current UTC time.
                    CompleteFlight(new FlightEventArgs(
                        ActiveFlight!.ArrivalAirport, DateTime.UtcNow, false), true);
                    return;
                }

                // With the saved-flight recovery gate set, and no recorded arrival to submit, this
                // does nothing.
                if (!_savedFlightRecoveryGate)
                {
                    _simConnectService.RequestManualCompletion();
                }
            });
        }
        catch (Exception ex)
        {
            // Failures are written to standard error and swallowed, so the command handler never
            // throws to the UI.
            System.Console.Error.WriteLine($"[Melsavio] manual completion failed: {ex}");
        }
    }

    /// <summary>
    /// Build Roster button command.
    /// </summary>
    public ICommand RequestRosterCommand { get; }

    /// <summary>Roster ViewModel shown in the Build Roster overlay.</summary>
    public BuildRosterViewModel BuildRosterViewModel { get; }

    /// <summary>True when the displayed flight lists an aircraft type.</summary>
    public bool HasAssignedAircraft => !string.IsNullOrWhiteSpace(BoardFlight?.AircraftType);

    /// <summary>Human-readable assigned aircraft shown in the bottom menu.</summary>
    public string AssignedAircraftDisplay => HasAssignedAircraft ? BoardFlight!.AircraftType! : "Aircraft not listed";

    /// <summary>Defined bonus for a usable assigned aircraft, regardless of telemetry state.</summary>
    public string AircraftMatchBonusHint => AircraftMatchService.BonusDisplayForAssignedAircraft(BoardFlight?.AircraftType);

    /// <summary>
    /// The match properties all read the latest stored match result; they change only when it is
    /// replaced and notified.
    /// </summary>
    public string AircraftMatchTitle => _currentAircraftMatch.Title;
    public string AircraftMatchDetail => _currentAircraftMatch.Detail;
    public string AircraftMatchBonusDisplay => _currentAircraftMatch.Bonus.Display;
    public bool IsAircraftMatchBonusActive => _currentAircraftMatch.HasBonus;
    /// <summary>
    /// Requiring a connection hides a previously detected aircraft once the simulator disconnects.
    /// </summary>
    public bool HasAircraftMatchTelemetry => IsConnected && _currentAircraftMatch.HasDetectedAircraft;
    /// <summary>
    /// The footer's dedicated status capsule. It appears only while live flight info is
    /// shown and the detected aircraft earns an active match bonus.
    /// </summary>
    public bool ShowAircraftMatchStatus =>
        ShowLiveFlightFooter
        && HasAssignedAircraft
        && !ShowRosterEmptyState
        && HasAircraftMatchTelemetry
        && IsAircraftMatchBonusActive;
    /// <summary>Glyph shown in the aircraft match capsule.</summary>
    public string AircraftMatchStatusGlyph => "✓";
    public string AircraftMatchStatusGlyphColor => "#b6d9fc";
    public string AircraftMatchStatusTitle => AircraftMatchTitle;
    /// <summary>
    /// The value is empty unless a bonus is active, so an empty value leaves no stray bonus text in
    /// the capsule.
    /// </summary>
    public string AircraftMatchStatusValue => IsAircraftMatchBonusActive ? AircraftMatchBonusDisplay : string.Empty;
    /// <summary>
    /// Shows the bonus hint until the aircraft is detected, then the match detail.
    /// </summary>
    public string AircraftMatchStatusDetail => !HasAircraftMatchTelemetry ? AircraftMatchBonusHint : AircraftMatchDetail;

    /// <summary>
    /// True while a board start still belongs to the same user, flight, board revision and live lease.
    /// </summary>
    private bool OwnsExactBoardStartContext(
        User expectedUser,
        Flight expectedFlight,
        int expectedBoardRevision,
        LiveFlightLease expectedLease)
    {
        // The current user is read once so every comparison uses the same object. Both reference
        // identity and trimmed IDs must match, so " u1 " and "u1" count as equal but two distinct
        // user objects do not. An invalid expected lease skips the lease check.
        var currentUser = CurrentUser;
        return !_disposed
            && ReferenceEquals(currentUser, expectedUser)
            && ReferenceEquals(_boardNextFlight, expectedFlight)
            && BoardRevision == expectedBoardRevision
            && string.Equals(currentUser?.Id?.Trim(), expectedUser.Id?.Trim(), StringComparison.Ordinal)
            && string.Equals(expectedFlight.UserId?.Trim(), expectedUser.Id?.Trim(), StringComparison.Ordinal)
            && (!expectedLease.IsValid || OwnsLiveLease(expectedLease));
    }

    // --- Restart Flight ---
    /// <summary>
    /// True when the owned active flight has reward-eligible telemetry from a connected,
    /// active simulator flight.
    /// </summary>
    public bool CanRestartFlight =>
        HasOwnedAuthoritativeActiveFlight
        && _simConnectService.IsRewardEligibleTelemetry
        && _simConnectService.IsConnected
        && _simConnectService.IsFlightActive;

    // --- Board Actions ---

    private async Task ExecuteStartBoardFlight()
    {
        // The flight, user, revision, lease and owner token are captured before any work, so later
        // checks compare against what was selected when the start was requested.
        var flight = _boardNextFlight;
        if (flight == null)
        {
            return;
        }

        var expectedFlight = flight;
        var user = CurrentUser;
        var expectedUserId = user?.Id?.Trim() ?? string.Empty;
        var expectedBoardRevision = BoardRevision;
        var expectedLease = _liveLease;
        var lifecycleOwnerToken = _lifecycleOwnerToken;

        // A missing user or an ID that is empty after trimming stops the start before the map
        // opens.
        if (user == null || expectedUserId.Length == 0)
        {
            BoardStartStatus = "Sign in to Melsavio before starting this career flight.";
            FlightStatus = BoardStartStatus;
            return;
        }

        // The check runs right after the snapshot, so a session that changed during the click is
        // rejected before the map opens.
        if (!OwnsExactBoardStartContext(user, expectedFlight, expectedBoardRevision, expectedLease))
        {
            BoardStartStatus = "This flight no longer belongs to the current signed-in session. Refresh and try again.";
            FlightStatus = BoardStartStatus;
            return;
        }

        // Show the leg first, but do not start it yet; the start waits for the
        // simulator aircraft at the booked departure airport.
        OpenPreflightMap(expectedFlight);

        // Without reward-eligible telemetry the map stays open, but no start monitor is armed, so
        // the flight can't start from this call.
        if (!_simConnectService.IsRewardEligibleTelemetry)
        {
            PreflightMapStatus = "Live map open. Microsoft Flight Simulator integration is unavailable, so this flight has not started.";
            FlightStatus = PreflightMapStatus;
            // An already visible block would otherwise keep a busy recheck spinner forever, so its
            // message is replaced and the busy flag is cleared.
            if (IsFreshStartBlockedVisible)
            {
                FreshStartBlockMessage =
                    "Melsavio cannot recheck the aircraft because Microsoft Flight Simulator integration is unavailable. " +
                    "Reconnect MSFS, then recheck. No flight attempt, tracking, timer, or roster progress has started.";
                IsFreshStartRecheckBusy = false;
            }
            return;
        }

        // The monitor is not awaited and runs in the background; this method returns once it has
        // been armed.
        ArmPreflightFlightStart(
            user,
            expectedFlight,
            expectedBoardRevision,
            expectedLease,
            lifecycleOwnerToken);
        await Task.CompletedTask;
    }

    internal Task OpenBoardFlightMapAsync() => ExecuteStartBoardFlight();

    private void OpenPreflightMap(Flight flight)
    {
        // A flight that is no longer the board selection is ignored, so a late call can't open the
        // map for an old leg.
        if (!ReferenceEquals(_boardNextFlight, flight)) return;

        PreparePreflightMapVisualState();

        // A failure to start listening to live traffic is ignored, so the map still opens.
        try { _liveService.StartListening(_liveLease); } catch { /* non-critical */ }
        // The simulator connection is started without awaiting it; the monitor keeps polling until
        // it is ready.
        _ = ExecuteConnectSimAsync();

        OnPropertyChanged(nameof(MapRouteFlight));
        OnPropertyChanged(nameof(HasMapRoute));
    }

    private void PreparePreflightMapVisualState()
    {
        if (_boardNextFlight == null || HasActiveRoute)
        {
            return;
        }

        // A blocked start is rechecked; otherwise any stale block is cleared.
        if (IsFreshStartBlockedVisible)
        {
            // A visible block is kept and marked busy while it is rechecked; the monitor's finally
            // clears the busy flag.
            IsFreshStartRecheckBusy = true;
            BoardStartStatus = "Checking the current MSFS aircraft state…";
        }
        else
        {
            ClearFreshStartBlock();
            BoardStartStatus = "";
        }

        // Opening the map raises the start prompt, empty-state and map-route notifications through
        // the setter.
        IsPreflightMapOpen = true;

        // When the sim can't be validated, the method returns here with a not-ready status and
        // skips the final notifications.
        var waitingForSim = !CanValidateFreshFlightStart;
        if (waitingForSim)
        {
            SetBoardSimulatorNotReadyStatus();
            return;
        }
        else
        {
            PreflightMapStatus = _simConnectService.IsConnected
                ? "MSFS connected — waiting for a loaded aircraft position. Flight, grading, and timer have not started."
                : "Browsing live traffic — waiting for MSFS. Flight, grading, and timer have not started.";
            FlightStatus = PreflightMapStatus;
        }

        OnPropertyChanged(nameof(MapRouteFlight));
        OnPropertyChanged(nameof(HasMapRoute));
    }

    private void ArmPreflightFlightStart(
        User expectedUser,
        Flight expectedFlight,
        int expectedBoardRevision,
        LiveFlightLease expectedLease,
        string? lifecycleOwnerToken)
    {
        // Each arm gets a new generation and token. Swapping the token source out atomically and
        // cancelling the old one leaves only the newest monitor running, and the old monitor's
        // finally sees a different generation and leaves the busy flag alone.
        var generation = Interlocked.Increment(ref _preflightStartGeneration);
        var flightStartCts = new CancellationTokenSource();
        var previous = Interlocked.Exchange(ref _preflightStartCts, flightStartCts);
        // Cancel and Dispose are wrapped separately, so a source that was already disposed can't
        // stop the new monitor from starting.
        try { previous?.Cancel(); } catch { /* already disposed */ }
        try { previous?.Dispose(); } catch { /* already disposed */ }

        _ = MonitorPreflightFlightStartAsync(
            expectedUser,
            expectedFlight,
            expectedBoardRevision,
            expectedLease,
            lifecycleOwnerToken,
            generation,
            flightStartCts.Token);
    }

    /// <summary>
    /// This adds three conditions to the board ownership check: the map must still be open, no
    /// route may be active, and this must be the newest armed generation.
    /// </summary>
    private bool OwnsExactPreflightStartContext(
        User expectedUser,
        Flight expectedFlight,
        int expectedBoardRevision,
        LiveFlightLease expectedLease,
        long generation)
        => IsPreflightMapOpen && !HasActiveRoute &&
           generation == Interlocked.Read(ref _preflightStartGeneration) &&
           OwnsExactBoardStartContext(
                expectedUser,
                expectedFlight,
                expectedBoardRevision,
                expectedLease);

    private async Task MonitorPreflightFlightStartAsync(
        User expectedUser,
        Flight expectedFlight,
        int expectedBoardRevision,
        LiveFlightLease expectedLease,
        string? lifecycleOwnerToken,
        long generation,
        CancellationToken cancellationToken)
    {
        try
        {
            // The loop ends when the token is cancelled or ownership is lost. Every two-second
            // delay uses the token, so cancelling during a wait ends the loop through the
            // cancellation catch.
            while (!cancellationToken.IsCancellationRequested &&
                   OwnsExactPreflightStartContext(
                       expectedUser,
                       expectedFlight,
                       expectedBoardRevision,
                       expectedLease,
                       generation))
            {
                if (!CanValidateFreshFlightStart)
                {
                    SetBoardSimulatorNotReadyStatus();
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                    continue;
                }

                PreflightMapStatus = "MSFS connected — checking for a loaded aircraft. Flight, grading, and timer have not started.";
                FlightStatus = PreflightMapStatus;

                // The epochs are read before the query. If the connection or flight-start
                // readiness changes while a query is awaited, the frame is thrown away instead of
                // trusted.
                var connectionEpoch = Interlocked.Read(ref _simConnectionEpoch);
                var readinessEpoch = Interlocked.Read(ref _simFlightStartReadinessEpoch);
                var readyFrame = await _simConnectService.QueryPositionAsync(5000);
                // Ownership lost during the query ends the monitor quietly, without writing any
                // status for a flight that is no longer selected.
                if (!OwnsExactPreflightStartContext(
                        expectedUser,
                        expectedFlight,
                        expectedBoardRevision,
                        expectedLease,
                        generation))
                {
                    return;
                }

                if (!IsSameFlightStartReadiness(connectionEpoch, readinessEpoch) ||
                    !IsUsableStartFrame(readyFrame))
                {
                    SetBoardSimulatorNotReadyStatus();
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                    continue;
                }

                // The second read comes 750 ms after the first, and the start proceeds only if
                // both frames agree, so a position that is still settling after load is not
                // accepted.
                await Task.Delay(
                    TimeSpan.FromMilliseconds(750),
                    cancellationToken);
                // A readiness change during the pause restarts the loop at once, without the usual
                // two-second wait.
                if (!IsSameFlightStartReadiness(connectionEpoch, readinessEpoch))
                {
                    SetBoardSimulatorNotReadyStatus();
                    continue;
                }

                var stableFrame = await _simConnectService.QueryPositionAsync(5000);
                if (!OwnsExactPreflightStartContext(
                        expectedUser,
                        expectedFlight,
                        expectedBoardRevision,
                        expectedLease,
                        generation))
                {
                    return;
                }

                if (!IsSameFlightStartReadiness(connectionEpoch, readinessEpoch))
                {
                    SetBoardSimulatorNotReadyStatus();
                    continue;
                }

                // Frames that disagree clear any fresh-start block, because the earlier location
                // result may no longer hold, and the loop retries.
                if (!AreConsistentPreflightFrames(readyFrame, stableFrame))
                {
                    ClearFreshStartBlock();
                    PreflightMapStatus =
                        "MSFS is connected, but the aircraft position is still stabilizing. Flight has not started.";
                    FlightStatus = PreflightMapStatus;
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                    continue;
                }

                // The later, stable frame is the one checked against the departure airport and
                // passed on to the promotion.
                readyFrame = stableFrame;
                var locationCheck = CheckDepartureLocation(readyFrame, expectedFlight.DepartureAirport);
                if (locationCheck.Status == DepartureLocationStatus.SimulatorNotReady)
                {
                    SetBoardSimulatorNotReadyStatus();
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                }
                else if (locationCheck.Status is DepartureLocationStatus.AircraftAirborne
                    or DepartureLocationStatus.IncorrectAirport)
                {
                    // An airborne aircraft or one at a different airport shows a block, and the
                    // loop keeps polling so the block clears once the aircraft moves to the right
                    // place.
                    ShowFreshStartBlock(expectedFlight.DepartureAirport, readyFrame, locationCheck);
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                }
                else
                {
                    ClearFreshStartBlock();
                    // A successful promotion ends the monitor. A refused promotion waits two
                    // seconds and runs the whole readiness sequence again.
                    if (await PromotePreflightMapToActiveFlightAsync(
                            expectedUser,
                            expectedFlight,
                            expectedBoardRevision,
                            expectedLease,
                            lifecycleOwnerToken,
                            generation,
                            connectionEpoch,
                            readinessEpoch,
                            readyFrame))
                    {
                        return;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Board selection, sign-out, or service shutdown superseded this observer.
        }
        catch (Exception ex)
        {
            // A monitor that was superseded before failing returns without logging or writing
            // status, so it can't overwrite the newer flight's messages.
            if (!OwnsExactPreflightStartContext(
                    expectedUser,
                    expectedFlight,
                    expectedBoardRevision,
                    expectedLease,
                    generation))
            {
                return;
            }

            System.Console.Error.WriteLine($"[Melsavio] preflight MSFS readiness check failed: {ex}");
            // After an error the loop is over; this method does not retry on its own, and the
            // status tells the pilot to use Check now.
            PreflightMapStatus = $"Flight not started: {ex.Message} Melsavio will retry when you choose Check now.";
            FlightStatus = PreflightMapStatus;
        }
        finally
        {
            // Only the current generation clears the busy flag, so an older monitor finishing late
            // can't cancel a newer recheck's spinner.
            if (generation == Interlocked.Read(ref _preflightStartGeneration))
            {
                IsFreshStartRecheckBusy = false;
            }
        }
    }
}
