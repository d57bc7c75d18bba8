/*
 * Restarts an in-progress flight as a fresh attempt, but only after two live simulator frames show
 * the aircraft on the ground at the departure airport. It then rebuilds local grading, stage and
 * tracking state for the new attempt. If the server change fails after tracking was paused, it
 * asks the server which attempt is now active and converges to that. The _restartInProgress flag
 * moves from idle to checking aircraft to mutating attempt, and epoch and lease checks abort the
 * restart on a scene change without touching the existing flight. The file also tracks how well
 * the flown aircraft matches the assigned type, builds the departure-board JSON, and handles a few
 * reset and roster hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Melsavio.Api;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.Views;
using Melsavio.Views.Overlays;
using Microsoft.Extensions.DependencyInjection;

namespace Melsavio.ViewModels
{
    public partial class FlightMapViewModel : IDisposable
    {
        /// <summary>
        /// Returns true only when the readiness epochs still match, two frames arrive and pass the
        /// freshness test, and the departure check on the newer frame is not airborne, not-ready or
        /// wrong-airport. Any other status clears the block message and passes. Every false path
        /// sets a restart block message, except a lost ownership check, which returns false with no
        /// message. The caller captures the epochs, lease, attempt id and telemetry generation it
        /// passes in, and every recheck compares against that snapshot.
        /// </summary>
        private async Task<bool> ConfirmFreshRestartGroundedAsync(
            Flight expectedFlight,
            string expectedAttemptId,
            string expectedTelemetryGeneration,
            LiveFlightLease expectedLease,
            long connectionEpoch,
            long readinessEpoch)
        {
            // This check runs before any wait. It fails fast when telemetry is not
            // reward-eligible, or when the connection or start-readiness epochs have moved on
            // since the caller captured them.
            if (!_simConnectService.IsRewardEligibleTelemetry
                || !IsSameFlightStartReadiness(connectionEpoch, readinessEpoch))
            {
                SetRestartFlightActionBlock(
                    "Aircraft position unavailable",
                    "Melsavio could not verify a live MSFS aircraft position. The existing flight was not reset. Reconnect MSFS, then check again.");
                return false;
            }

            // The probe start time travels with its frame into AreFreshSequentialRestartFrames, so
            // each frame can be judged against when its own probe began.
            var firstProbeStartedUtc = DateTime.UtcNow;
            // The first probe uses the same snapshot arguments and the same 5000 value as the
            // second probe below.
            var first = await WaitForNextRestartFlightFrameAsync(
                expectedFlight,
                expectedAttemptId,
                expectedTelemetryGeneration,
                expectedLease,
                connectionEpoch,
                readinessEpoch,
                5000);
            // Ownership is tested before readiness. If another operation took the flight, this
            // returns false without writing a block message.
            if (!OwnsRestartGroundCheck(
                    expectedFlight,
                    expectedAttemptId,
                    expectedTelemetryGeneration,
                    expectedLease))
                return false;
            // A frame that arrived but is not usable as a start frame is reported the same way as
            // a scene change: the existing flight stays intact.
            if (!IsSameFlightStartReadiness(connectionEpoch, readinessEpoch)
                || !IsUsableStartFrame(first))
            {
                SetRestartFlightActionBlock(
                    "Aircraft position unavailable",
                    "Melsavio is waiting for a stable aircraft position from MSFS. The existing flight was not reset. Check again once the aircraft has loaded.");
                return false;
            }

            // The pause separates the two probes, so the second frame is a later sample and not
            // the same delivery seen twice.
            await Task.Delay(TimeSpan.FromMilliseconds(750));
            // The delay is an await, so the epochs can change during it. They are rechecked before
            // the second probe starts.
            if (!IsSameFlightStartReadiness(connectionEpoch, readinessEpoch))
            {
                SetRestartFlightActionBlock(
                    "Aircraft position unavailable",
                    "Melsavio is waiting for a stable aircraft position from MSFS. The existing flight was not reset. Check again once the aircraft has loaded.");
                return false;
            }

            var secondProbeStartedUtc = DateTime.UtcNow;
            var second = await WaitForNextRestartFlightFrameAsync(
                expectedFlight,
                expectedAttemptId,
                expectedTelemetryGeneration,
                expectedLease,
                connectionEpoch,
                readinessEpoch,
                5000);
            if (!OwnsRestartGroundCheck(
                    expectedFlight,
                    expectedAttemptId,
                    expectedTelemetryGeneration,
                    expectedLease))
                return false;
            // Both frames and their probe start times go to AreFreshSequentialRestartFrames with
            // the current UTC time, so staleness is measured at the moment of decision.
            if (!IsSameFlightStartReadiness(connectionEpoch, readinessEpoch)
                || !AreFreshSequentialRestartFrames(
                    first,
                    firstProbeStartedUtc,
                    second,
                    secondProbeStartedUtc,
                    DateTime.UtcNow))
            {
                SetRestartFlightActionBlock(
                    "Aircraft position is still loading",
                    "Melsavio could not confirm two matching live positions. The existing flight was not reset. Wait a moment, then check again.");
                return false;
            }

            // The departure location is judged from the second, newer frame, not the first.
            var check = CheckDepartureLocation(
                second,
                expectedFlight.DepartureAirport);
            if (check.Status == DepartureLocationStatus.AircraftAirborne)
            {
                // The altitude text appears only for a finite, positive AGL. For example, 1234.6
                // formats with N0 to "1,235" in a culture using commas. NaN or 0 falls back to the
                // generic airborne sentence.
                var altitude = double.IsFinite(second.AltitudeAgl)
                    && second.AltitudeAgl > 0
                        ? $"The aircraft is {second.AltitudeAgl:N0} ft AGL. "
                        : "The aircraft is airborne. ";
                SetRestartFlightActionBlock(
                    "Land before restarting",
                    altitude
                    + "Restart creates a fresh flight attempt, so it must begin on the ground. Your current flight, timer, trail, and grade remain untouched.");
                // The airborne case is the only one that also writes FlightStatus, so the status
                // line explains why nothing happened.
                FlightStatus = "Flight not restarted: land before creating a fresh attempt.";
                return false;
            }

            if (check.Status == DepartureLocationStatus.SimulatorNotReady)
            {
                SetRestartFlightActionBlock(
                    "Aircraft position unavailable",
                    "Melsavio could not verify whether the aircraft is on the ground. The existing flight was not reset. Check again after MSFS finishes loading.");
                return false;
            }

            if (check.Status == DepartureLocationStatus.IncorrectAirport)
            {
                SetRestartFlightActionBlock(
                    "Check departure location",
                    $"Aircraft loaded at {check.CurrentAirport}. Load at {expectedFlight.DepartureAirport} to restart this flight.");
                return false;
            }

            // Empty title and text clear any block message left by an earlier failed check.
            SetRestartFlightActionBlock("", "");
            return true;
        }

        /// <summary>
        /// Runs the whole restart. It gates on flight, user, recovery-only flag and
        /// CanRestartFlight, then claims the restart flag and runs the ground check. Inside a
        /// committed service action it pauses tracking and starts the server restart, then reloads
        /// the flight and reinitializes the local session. Failures go to the catch, which behaves
        /// differently depending on whether tracking was already paused.
        /// </summary>
        private async Task ExecuteRestartFlight()
        {
            var flight = ActiveFlight;
            // With no active flight or no signed-in user, the restart is a silent no-op.
            if (flight == null || CurrentUser == null) return;
            // A recovery-only flight is a stale server record. It is never restarted, only
            // cleared.
            if (flight.AuthorityRecoveryOnly)
            {
                FlightStatus = "This stale server flight can only be cleared.";
                return;
            }
            if (!CanRestartFlight)
            {
                SetRestartFlightActionBlock(
                    "Aircraft position unavailable",
                    "Melsavio cannot verify a fresh grounded aircraft position because MSFS is disconnected or tracking is unavailable. The existing flight was not reset. Reconnect MSFS, then check again.");
                FlightStatus = "Flight not restarted: reconnect MSFS before creating a fresh attempt.";
                return;
            }
            // Moves the flag from idle to checking atomically. A concurrent restart loses here and
            // returns before the try, so the finally below does not reset the flag that the other
            // restart owns.
            if (Interlocked.CompareExchange(ref _restartInProgress, RestartCheckingAircraft, RestartIdle) != RestartIdle)
                return;
            // Snapshot of the lease, attempt id, telemetry generation and both epochs. Every later
            // ownership and convergence check compares against this. A null id or generation
            // becomes an empty string after trimming.
            var lease = _liveLease;
            var originalAttemptId = flight.AuthorityFlightAttemptId?.Trim()
                ?? string.Empty;
            var originalTelemetryGeneration = flight
                .AuthorityTelemetryGeneration?.Trim() ?? string.Empty;
            var connectionEpoch = Interlocked.Read(ref _simConnectionEpoch);
            var readinessEpoch = Interlocked.Read(ref _simFlightStartReadinessEpoch);
            // Records whether the server mutation may have begun. While it is false, the existing
            // flight was never touched, and the catch reports a failed check instead of attempting
            // recovery.
            var trackingPaused = false;
            try
            {
                // The flight-operation scope belongs to the try block. It is disposed when that
                // block exits, before the catch or finally run.
                using var flightOperation = FlightUpdateSafety.Shared.EnterFlightOperation();
                // The checking indicator stays on through the ground check. It is turned off
                // before awaiting the server restart and again in the finally.
                IsFlightActionCheckingAircraft = true;
                if (!_simConnectService.IsRewardEligibleTelemetry)
                {
                    FlightStatus = "Microsoft Flight Simulator integration is unavailable. This flight was not restarted.";
                    return;
                }
                // A failed ground check has already set its own block message, so this returns
                // with nothing more to do.
                if (!await ConfirmFreshRestartGroundedAsync(
                        flight,
                        originalAttemptId,
                        originalTelemetryGeneration,
                        lease,
                        connectionEpoch,
                        readinessEpoch))
                    return;
                // Ownership is confirmed once more right before entering the committed action that
                // pauses tracking.
                if (!OwnsRestartGroundCheck(
                        flight,
                        originalAttemptId,
                        originalTelemetryGeneration,
                        lease))
                    return;

                FlightStatus = "Resetting secure flight data...";
                // The committed action below reports its outcome through these three locals: a
                // started task, a completion that won the race, or a scene change. A null task
                // with neither flag set means ownership was lost.
                Task<bool>? restartTask = null;
                bool completionWonDuringGroundCheck = false;
                bool sceneChangedDuringGroundCheck = false;
                if (!TryRunCommittedServiceAction(() =>
                {
                    // A readiness change here means the scene moved after the ground check passed,
                    // so the restart stops before tracking is paused.
                    if (!IsSameFlightStartReadiness(
                            connectionEpoch,
                            readinessEpoch))
                    {
                        sceneChangedDuringGroundCheck = true;
                        return;
                    }
                    // The restart needs an owned authoritative flight that is active both locally
                    // and in the simulator service. The completion flag is set only when the local
                    // flight is no longer active. Other failures leave restartTask null and end in
                    // the ownership exception below.
                    if (!HasOwnedAuthoritativeActiveFlight || !IsFlightActive
                        || !_simConnectService.IsFlightActive)
                    {
                        completionWonDuringGroundCheck = !IsFlightActive;
                        return;
                    }
                    // The lifecycle id must match the flight, case-insensitively, and there must
                    // be a non-blank owner token and a positive revision. These values are what
                    // RestartFlightAsync is called with.
                    if (!string.Equals(
                            _activeFlightLifecycleId,
                            flight.Id,
                            StringComparison.OrdinalIgnoreCase)
                        || string.IsNullOrWhiteSpace(_lifecycleOwnerToken)
                        || _activeFlightLifecycleRevision <= 0)
                        return;
                    // Moving the flag from checking to mutating is the point of no return. If the
                    // flag is no longer in the checking state, restartTask stays null.
                    if (Interlocked.CompareExchange(ref _restartInProgress, RestartMutatingAttempt, RestartCheckingAircraft) != RestartCheckingAircraft)
                        return;
                    // Tracking is paused before the server call starts, and trackingPaused is set
                    // right after. A failure from here on then takes the recovery path that
                    // resumes or converges tracking.
                    _simConnectService.PauseFlightTrackingForRestart();
                    trackingPaused = true;
                    // The task starts inside the committed action but is awaited outside it, so
                    // the action itself stays synchronous.
                    restartTask = _flightService.RestartFlightAsync(
                        flight.Id,
                        _lifecycleOwnerToken,
                        _activeFlightLifecycleRevision);
                }))
                    throw new InvalidOperationException("Melsavio no longer owns this active flight.");
                // A scene change is reported as a block message. Tracking was never paused, so
                // nothing needs resuming.
                if (sceneChangedDuringGroundCheck)
                {
                    SetRestartFlightActionBlock(
                        "Aircraft position unavailable",
                        "Melsavio is waiting for a stable aircraft position from MSFS. The existing flight was not reset. Check again once the aircraft has loaded.");
                    return;
                }
                // The flight finished while the aircraft was being checked. The confirmation is
                // force-closed, since there is nothing left to restart.
                if (restartTask == null && completionWonDuringGroundCheck)
                {
                    ForceCloseFlightActionConfirmation();
                    FlightStatus = "Flight completed before restart could begin.";
                    return;
                }
                if (restartTask == null)
                    throw new InvalidOperationException("Melsavio no longer owns this active flight.");
                // Hiding the confirmation also means later exceptions skip the catch's first
                // branch, which requires the confirmation to be visible.
                IsFlightActionConfirmationVisible = false;
                IsFlightActionCheckingAircraft = false;
                // A false result from the server counts as a failure. With trackingPaused set, the
                // catch runs the server recovery check.
                if (!await restartTask)
                    throw new InvalidOperationException("Melsavio could not reset the secure flight data.");

                // The flight is reloaded so the new attempt id, telemetry generation and start
                // confirmation come from the server, not from the stale local object.
                var reloadedFlight = await _flightService.GetFlightAsync(flight.Id);
                flight = reloadedFlight
                    ?? throw new InvalidOperationException("The restarted flight could not be loaded.");
                // A restart is accepted only with a confirmed start, a non-blank attempt id and a
                // valid telemetry generation. Anything less throws into recovery.
                if (!flight.AuthorityStartConfirmed
                    || string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId)
                    || !CareerAuthorityService.IsTelemetryGeneration(
                        flight.AuthorityTelemetryGeneration))
                    throw new InvalidOperationException("The restarted flight lost its secure start receipt.");

                if (!TryInitializeConfirmedRestartSession(
                        flight,
                        out var restartTrackingStarted))
                    throw new InvalidOperationException("Melsavio could not restart simulator tracking.");
                // If the grading checkpoint cannot flush, the flush method has already set a
                // pending-save message. The finally still resets the flag.
                if (!await FlushGradingTransitionAsync("Flight restarted."))
                    return;
                // A lost lease ends the restart without overwriting the status that the new owner
                // may have set.
                if (!OwnsLiveLease(lease))
                    return;
                FlightStatus = restartTrackingStarted
                    ? "Flight restarted. Tracking from the beginning."
                    : "Flight restarted securely. Waiting for a fresh MSFS aircraft position before tracking begins.";
            }
            catch (Exception ex)
            {
                // First failure branch: tracking was never paused, the confirmation is still open,
                // and the lease is still held. The old flight is intact, so the failure is
                // reported as a failed aircraft check and nothing is recovered.
                if (!trackingPaused && IsFlightActionConfirmationVisible
                    && OwnsLiveLease(lease))
                {
                    Console.Error.WriteLine(
                        $"[Melsavio] restart ground check failed: {ex}");
                    SetRestartFlightActionBlock(
                        "Aircraft check failed",
                        "Melsavio could not verify a fresh grounded aircraft position. The existing flight was not reset. Check your MSFS connection, then try again.");
                    FlightStatus = "Flight not restarted: " + ex.Message;
                    return;
                }

                // Second branch: tracking was paused, so the server may or may not have applied
                // the restart. The server's active flight decides which state to converge to.
                if (trackingPaused && OwnsLiveLease(lease))
                {
                    var restartTrackingStarted = false;
                    try
                    {
                        var recoveredActiveFlight = await _flightService
                            .RecoverActiveFlightAsync(CurrentUser.Id);
                        // A recovery-only flight on the server replaces local state. Local grading
                        // for the original flight is abandoned before the stale flight is adopted.
                        if (recoveredActiveFlight?.AuthorityRecoveryOnly == true)
                        {
                            TryRunCommittedServiceAction(() =>
                                _flightPerformanceService.AbandonGrading(flight.Id));
                            await SetActiveFlightAsync(
                                recoveredActiveFlight);
                            FlightStatus =
                                "A stale server flight must be cleared before another flight can start.";
                            return;
                        }
                        // Same attempt id but a new, valid telemetry generation means the server
                        // did apply the restart. For example, original generation G1 and recovered
                        // G2 under the same attempt means converge to G2.
                        if (recoveredActiveFlight != null
                            && string.Equals(
                                recoveredActiveFlight.AuthorityFlightAttemptId,
                                originalAttemptId,
                                StringComparison.Ordinal)
                            && CareerAuthorityService.IsTelemetryGeneration(
                                recoveredActiveFlight
                                    .AuthorityTelemetryGeneration)
                            && !string.Equals(
                                recoveredActiveFlight
                                    .AuthorityTelemetryGeneration,
                                originalTelemetryGeneration,
                                StringComparison.Ordinal))
                        {
                            // Set before the convergence steps. Even if they fail, the resume
                            // below is skipped, because the server already holds the new
                            // generation.
                            restartTrackingStarted = true;
                            var converged = await _flightService.GetFlightAsync(
                                recoveredActiveFlight.Id)
                                ?? recoveredActiveFlight;
                            // A non-blank restart request id means the restart is still pending on
                            // the server. It is sent again with the current lifecycle token and
                            // revision, and the flight is reloaded on success.
                            if (!string.IsNullOrWhiteSpace(
                                    converged.AuthorityRestartRequestId)
                                && await _flightService.RestartFlightAsync(
                                    converged.Id,
                                    _lifecycleOwnerToken,
                                    _activeFlightLifecycleRevision))
                            {
                                converged = await _flightService.GetFlightAsync(
                                        converged.Id)
                                    ?? converged;
                            }
                            // The local session is reinitialized only after the server no longer
                            // reports a pending restart request.
                            if (string.IsNullOrWhiteSpace(
                                    converged.AuthorityRestartRequestId)
                                && TryInitializeConfirmedRestartSession(
                                    converged,
                                    out var recoveredTrackingStarted))
                            {
                                if (!await FlushGradingTransitionAsync(
                                        "Flight restarted."))
                                    return;
                                if (!OwnsLiveLease(lease))
                                    return;
                                try
                                {
                                    // Telemetry tied to the original attempt and generation is
                                    // discarded. A failure here is ignored, and the status still
                                    // reports the restart.
                                    await _careerAuthority
                                        .DiscardRejectedFlightStartTelemetryAsync(
                                            converged.UserId ?? CurrentUser.Id,
                                            originalAttemptId,
                                            originalTelemetryGeneration);
                                }
                                catch
                                {
                                }
                                FlightStatus = recoveredTrackingStarted
                                    ? "Flight restarted. Tracking from the beginning."
                                    : "Flight restarted securely. Waiting for a fresh MSFS aircraft position before tracking begins.";
                                return;
                            }
                        }
                        else if (recoveredActiveFlight != null
                            && !string.Equals(
                                recoveredActiveFlight.AuthorityFlightAttemptId,
                                originalAttemptId,
                                StringComparison.Ordinal))
                        {
                            TryRunCommittedServiceAction(() =>
                                _flightPerformanceService.AbandonGrading(flight.Id));
                            await SetActiveFlightAsync(
                                recoveredActiveFlight);
                            IsFlightActive = false;
                            // For a normal recovered flight, ownership is rechecked. The flag is
                            // returned to idle before BeginSavedFlightRecovery starts, and the
                            // finally writes idle again.
                            if (!recoveredActiveFlight.AuthorityRecoveryOnly)
                            {
                                if (CurrentUser == null
                                    || !HasCommittedServiceOwnership)
                                {
                                    FlightStatus =
                                        "Melsavio no longer owns this recovered flight session.";
                                    return;
                                }
                                Volatile.Write(
                                    ref _restartInProgress,
                                    RestartIdle);
                                BeginSavedFlightRecovery(
                                    recoveredActiveFlight);
                                return;
                            }
                            FlightStatus =
                                recoveredActiveFlight.AuthorityRecoveryOnly
                                    ? "A stale server flight must be cleared before another flight can start."
                                    : _simConnectService.IsFlightActive
                                        ? ("Recovered active flight "
                                            + recoveredActiveFlight.FlightNumber
                                            + ".")
                                        : ("Recovered active flight "
                                            + recoveredActiveFlight
                                                .FlightNumber
                                            + ". Waiting for a fresh MSFS aircraft position.");
                            return;
                        }
                    }
                    catch (Exception recoveryCheckEx)
                    {
                        Console.Error.WriteLine(
                            "[Melsavio] restart recovery check deferred: "
                            + recoveryCheckEx.Message);
                    }
                    // When the server restart was not confirmed, simulator tracking is resumed and
                    // the original route is reapplied. Exceptions from this step are swallowed so
                    // the failure status below is still set.
                    if (!restartTrackingStarted)
                    {
                        try
                        {
                            TryRunCommittedServiceAction(() =>
                            {
                                _simConnectService
                                    .ResumeFlightTrackingAfterSecureMutationFailure();
                                _flightStageService.SetRoute(
                                    flight.DepartureAirport,
                                    flight.ArrivalAirport,
                                    flight.EffectiveServiceType);
                            });
                        }
                        catch
                        {
                        }
                    }
                }
                // Every catch path that did not return ends here, logging the full exception and
                // showing its message in the status.
                Console.Error.WriteLine($"[Melsavio] restart flight failed: {ex}");
                FlightStatus = "Flight not restarted: " + ex.Message;
            }
            finally
            {
                // Runs after returns inside the try too, so the checking indicator and restart
                // flag are always released once the try was entered.
                IsFlightActionCheckingAircraft = false;
                Volatile.Write(ref _restartInProgress, RestartIdle);
            }
        }

        private bool TryInitializeConfirmedRestartSession(
            Flight flight,
            out bool trackingStarted)
        {
            trackingStarted = false;
            ActiveFlight = flight;
            ResetFlightProgress();
            ResetAircraftMatchTracking();
            _flightTimerInitialized = false;
            _coverageTakeoffMarked = false;
            _dataPacketsReceived = 0;
            _routeDrawn = false;
            // Errors from clearing the map trail are ignored so they cannot block the restart.
            try { _flightMapView?.ClearTrail(); } catch { }
            if (!TryRunCommittedServiceAction(() =>
                {
                    // The old grading session for this flight id is abandoned before a new one
                    // starts with the pilot's current rank.
                    _flightPerformanceService.AbandonGrading(flight.Id);
                    _flightPerformanceService.RestartGrading(
                        CurrentPilotRank(),
                        flight.Id);
                    // The route is set before Restart, so the stage service restarts against this
                    // flight's departure, arrival and service type.
                    _flightStageService.SetRoute(
                        flight.DepartureAirport,
                        flight.ArrivalAirport,
                        flight.EffectiveServiceType);
                    _flightStageService.Restart();
                }))
                return false;
            var lifecycleOwner = CurrentUser;
            if (lifecycleOwner == null)
                return false;
            // The deferred tracking start uses the lease held now, so a later lease change can be
            // detected.
            ArmDeferredAuthoritativeTrackingStart(
                flight,
                lifecycleOwner,
                _liveLease,
                false);
            return true;
        }

        /// <summary>
        /// Zeroes the sample counters and clears the last detected title and family. The preview
        /// refresh that follows refills the title and family from CurrentFlightData whenever it
        /// carries a non-blank aircraft title.
        /// </summary>
        private void ResetAircraftMatchTracking()
        {
            _aircraftMatchSamples = 0;
            _aircraftMatchExactSamples = 0;
            _aircraftMatchFamilySamples = 0;
            _lastDetectedAircraftTitle = "";
            _lastDetectedAircraftProviderFamily = "";
            RefreshAircraftMatchPreview();
        }

        /// <summary>
        /// Waits up to 10 seconds for pending grading saves. A timeout raises a cancellation
        /// exception, which is caught like any other failure: the status becomes the action text
        /// plus a pending-save note, and the method returns false. For example, "Flight restarted."
        /// becomes "Flight restarted. Local saving is pending...".
        /// </summary>
        private async Task<bool> FlushGradingTransitionAsync(string confirmedAction)
        {
            try
            {
                using var timeout = new CancellationTokenSource(
                    TimeSpan.FromSeconds(10));
                await _flightPerformanceService.FlushPendingSavesAsync(
                    timeout.Token);
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(
                    $"[Melsavio] grading transition checkpoint pending: {ex}");
                FlightStatus = confirmedAction
                    + " Local saving is pending. Keep Melsavio open and check available disk space.";
                return false;
            }
        }

        /// <summary>
        /// Compares the board flight's assigned aircraft with the live aircraft title. Property
        /// notifications are raised only when the match result differs from the previous one by the
        /// type's != operator.
        /// </summary>
        private void RefreshAircraftMatchPreview()
        {
            var assigned = BoardFlight?.AircraftType;
            var observed = CurrentFlightData?.AircraftTitle;
            var nextMatch = AircraftMatchService.Match(assigned, observed);
            var changed = nextMatch != _currentAircraftMatch;
            _currentAircraftMatch = nextMatch;
            // A blank observed title leaves the last detected title and family unchanged.
            if (!string.IsNullOrWhiteSpace(observed))
            {
                _lastDetectedAircraftTitle = observed.Trim();
                _lastDetectedAircraftProviderFamily =
                    CurrentFlightData?.SwitchProviderFamily?.Trim() ?? "";
            }
            if (changed)
                NotifyAircraftMatchProperties();
        }

        /// <summary>
        /// Counts one sample per telemetry frame that carries a non-blank title while a flight is
        /// active. Frames with a None tier are ignored entirely. _aircraftMatchSamples counts every
        /// other tier, while the exact and family counters record only those two tiers.
        /// </summary>
        private void TrackAircraftMatch(FlightData data)
        {
            if (ActiveFlight == null || !IsFlightActive
                || string.IsNullOrWhiteSpace(data.AircraftTitle))
            {
                return;
            }

            var match = AircraftMatchService.Match(
                ActiveFlight.AircraftType,
                data.AircraftTitle);
            if (match.Tier == AircraftMatchTier.None)
                return;

            _aircraftMatchSamples++;
            if (match.Tier == AircraftMatchTier.Exact)
                _aircraftMatchExactSamples++;
            else if (match.Tier == AircraftMatchTier.Family)
                _aircraftMatchFamilySamples++;
            _lastDetectedAircraftTitle = data.AircraftTitle.Trim();
            _lastDetectedAircraftProviderFamily =
                data.SwitchProviderFamily?.Trim() ?? "";
        }

        /// <summary>
        /// Turns the sample counts into a tier and writes the tier, counts and last detected
        /// aircraft onto the active flight. It then saves the flight and refreshes the preview.
        /// </summary>
        private void FinalizeAircraftMatchOnActiveFlight()
        {
            if (ActiveFlight == null) return;

            var tier = AircraftMatchService.TierFromSamples(
                _aircraftMatchExactSamples, _aircraftMatchFamilySamples, _aircraftMatchSamples);
            // With no qualifying samples but a current title, one match against the current frame
            // stands in as a single sample. For example, an exact result sets the counters to 1, 1
            // and 0, and a None result sets all three to 0.
            if (tier == AircraftMatchTier.None
                && !string.IsNullOrWhiteSpace(CurrentFlightData?.AircraftTitle))
            {
                var result = AircraftMatchService.Match(
                    ActiveFlight.AircraftType,
                    CurrentFlightData.AircraftTitle);
                tier = result.Tier;
                _lastDetectedAircraftTitle = CurrentFlightData.AircraftTitle.Trim();
                _lastDetectedAircraftProviderFamily =
                    CurrentFlightData.SwitchProviderFamily?.Trim() ?? "";
                _aircraftMatchSamples = result.Tier != AircraftMatchTier.None ? 1 : 0;
                _aircraftMatchExactSamples = result.Tier == AircraftMatchTier.Exact ? 1 : 0;
                _aircraftMatchFamilySamples = result.Tier == AircraftMatchTier.Family ? 1 : 0;
            }

            ActiveFlight.DetectedAircraftTitle = _lastDetectedAircraftTitle;
            ActiveFlight.DetectedAircraftProviderFamily =
                _lastDetectedAircraftProviderFamily;
            ActiveFlight.AircraftMatchTier = tier.ToString();
            ActiveFlight.AircraftMatchSamples = _aircraftMatchSamples;
            ActiveFlight.AircraftMatchExactSamples = _aircraftMatchExactSamples;
            ActiveFlight.AircraftMatchFamilySamples = _aircraftMatchFamilySamples;
            _flightService.UpdateFlightAsync(ActiveFlight);
            RefreshAircraftMatchPreview();
        }

        /// <summary>
        /// Raises change notifications for every aircraft-match property so bound views re-read
        /// them after the match changes.
        /// </summary>
        private void NotifyAircraftMatchProperties()
        {
            OnPropertyChanged(nameof(HasAssignedAircraft));
            OnPropertyChanged(nameof(AssignedAircraftDisplay));
            OnPropertyChanged(nameof(AircraftMatchBonusHint));
            OnPropertyChanged(nameof(AircraftMatchTitle));
            OnPropertyChanged(nameof(AircraftMatchDetail));
            OnPropertyChanged(nameof(AircraftMatchBonusDisplay));
            OnPropertyChanged(nameof(IsAircraftMatchBonusActive));
            OnPropertyChanged(nameof(HasAircraftMatchTelemetry));
            OnPropertyChanged(nameof(ShowAircraftMatchStatus));
            OnPropertyChanged(nameof(AircraftMatchStatusGlyph));
            OnPropertyChanged(nameof(AircraftMatchStatusGlyphColor));
            OnPropertyChanged(nameof(AircraftMatchStatusTitle));
            OnPropertyChanged(nameof(AircraftMatchStatusValue));
            OnPropertyChanged(nameof(AircraftMatchStatusDetail));
        }

        /// <summary>
        /// Ignores a user whose id differs from the current user. Retained services are quiesced
        /// before the flight state and board are cleared, and only then is the updated user stored.
        /// </summary>
        public async Task ResetAfterJobChangeAsync(User user)
        {
            if (!string.Equals(CurrentUser?.Id, user.Id, StringComparison.Ordinal))
                return;
            await QuiesceRetainedFlightServicesForReconciliationAsync(true);
            ClearActiveFlightState();
            SetBoardFlight(null);
            CurrentUser = user;
        }

        /// <summary>
        /// Returns false while the active flight awaits settlement, and true when there is no
        /// active flight id. After cancelling, it returns true only if no local flight remains and,
        /// with a signed-in user, the server reports no active flight.
        /// </summary>
        public async Task<bool> CancelActiveFlightForDevAirlineSwitchAsync()
        {
            if (CareerAuthorityService.IsPendingSettlement(ActiveFlight))
                return false;
            if (string.IsNullOrWhiteSpace(ActiveFlight?.Id))
                return true;
            await ExecuteCancelFlightAsync();
            if (ActiveFlight != null)
                return false;
            return CurrentUser == null
                || await _flightService.GetActiveFlightAsync(CurrentUser.Id) == null;
        }

        // ──────────────────────────────────────────────
        // Flight Dispatch
        // ──────────────────────────────────────────────

        /// <summary>
        /// Opens the Roster Generator for the current user and airline,
        /// starting from the user's current schedule.
        /// </summary>
        private async Task ExecuteRequestRosterAsync()
        {
            // The user is reloaded first. If the reload returns null, the existing user is kept.
            // The airline id comes from the contract gig when one is active, and otherwise from
            // the current airline. The user's CurrentAirline is overwritten only outside a gig.
            // Exceptions are swallowed, so on failure the modal is simply not shown.
            if (CurrentUser == null) return;
            try
            {
                var user = await _userService.GetUserAsync(CurrentUser.Id);
                var current = user ?? CurrentUser;
                CurrentUser = current;
                var airline = current.CurrentAirline;
                var airlineId = current.HasActiveContractGig
                    ? current.ActiveContractGigAirlineId
                    : current.CurrentAirlineId;
                if (!string.IsNullOrWhiteSpace(airlineId))
                {
                    var detail = await _airlineService.GetAirlineWithRoutesAsync(airlineId);
                    airline = detail ?? airline;
                }

                if (!CurrentUser.HasActiveContractGig)
                    CurrentUser.CurrentAirline = airline;

                BuildRosterViewModel.CurrentUser = CurrentUser;
                BuildRosterViewModel.CurrentAirline = airline;
                BuildRosterViewModel.BeginRegenerationFlow(
                    await _flightService.GetCurrentScheduleAsync(CurrentUser.Id));
                BuildRosterViewModel.ShowModal();
            }
            catch { }
        }

        /// <summary>
        /// Callback when the Roster Generator saves a new accepted roster.
        /// Dispatches the first scheduled, unstarted flight from that roster.
        /// </summary>
        private void OnRosterAccepted(Models.Schedule schedule)
        {
            // The first scheduled flight is taken in the schedule's own order. A schedule with
            // null or no scheduled flights clears the board. The map opens without being awaited.
            var firstFlight = schedule.Flights?
                .Where(f => f.Status == Models.FlightStatus.Scheduled)
                .FirstOrDefault();

            SetBoardFlight(firstFlight);
            if (firstFlight != null)
            {
                _ = OpenBoardFlightMapAsync();
            }
        }

        // ──────────────────────────────────────────────
        // Flight Board (Departures) – UI properties
        // ──────────────────────────────────────────────

        /// <summary>Departure city shown in the board header.</summary>
        public string BoardOrigin => AirportCity(BoardFlight?.DepartureAirport);

        /// <summary>Destination city shown in the board header.</summary>
        public string BoardDest => AirportCity(BoardFlight?.ArrivalAirport);

        /// <summary>JSON payload consumed by the departure-board component.</summary>
        public string BoardJson => BuildBoardJson();


        /// <summary>
        /// Builds the board JSON. The user's flight comes first, at the current local time and
        /// marked BOARDING, followed by up to 13 other departures from the same origin. Each later
        /// row's time is cumulative. For example, hash remainders of 4 and 0 give offsets of 15 and
        /// then 26 minutes.
        /// </summary>
        private string BuildBoardJson()
        {
            var origin = BoardFlight?.DepartureAirport;
            var originName = AirportName(origin);

            var rows = new System.Collections.Generic.List<object>();
            var now = DateTime.Now;

            if (BoardFlight != null)
            {
                rows.Add(new
                {
                    time = now.ToString("HH:mm"),
                    dest = AirportCity(BoardFlight.ArrivalAirport),
                    flight = FormatFlightNo(BoardFlight.FlightNumber),
                    remark = "BOARDING",
                    isMine = true
                });
            }

            if (!string.IsNullOrWhiteSpace(origin))
            {
                // One row per distinct destination airport, at most 13.
                var myDest = BoardFlight?.ArrivalAirport;
                // Routes to the user's own destination are excluded, case-insensitively. Only the
                // first route for each destination is kept, in the order the service returns them,
                // and the list stops at 13.
                var distinctDests = _boardRoutesService.GetDeparturesFrom(origin)
                    .Where(r => !string.Equals(r.ArrivalAirport, myDest, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(r => r.ArrivalAirport, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .Take(13)
                    .ToList();

                int minutesAhead = 0;
                foreach (var r in distinctDests)
                {
                    minutesAhead += 11 + (Services.RouteDataLoader.StableHash(r.Id) % 13);
                    rows.Add(new
                    {
                        time = now.AddMinutes(minutesAhead).ToString("HH:mm"),
                        dest = string.IsNullOrWhiteSpace(r.ArrivalCity) ? AirportCity(r.ArrivalAirport) : r.ArrivalCity,
                        flight = BoardFlightLabel(r),
                        remark = BoardRemark(r.Id),
                        isMine = false
                    });
                }
            }

            // The anonymous object serializes with the property names originName and rows as
            // written, with each row's fields nested inside.
            return JsonSerializer.Serialize(new
            {
                originName,
                rows
            });
        }

        /// <summary>
        /// A blank value becomes "----". A callsign that CallsignService can split becomes
        /// "operator number". Otherwise the trailing digits are split off, so "AB123" becomes "AB
        /// 123". All-digit or digit-free values are returned trimmed and unchanged.
        /// </summary>
        internal static string FormatFlightNo(string? fn)
        {
            if (string.IsNullOrWhiteSpace(fn)) return "----";
            fn = fn.Trim();
            if (Services.CallsignService.TrySplit(fn, out var op, out var num))
                return op + " " + num;
            int i = fn.Length;
            while (i > 0 && char.IsDigit(fn[i - 1])) i--;
            if (i > 0 && i < fn.Length) return fn[..i] + " " + fn[i..];
            return fn;
        }

        /// <summary>
        /// Board flight label for any route. A generated JET number is shown with
        /// the route's operator code when that code is usable.
        /// </summary>
        internal static string BoardFlightLabel(Route route)
        {
            // For example, a raw "JET1234" with operator code " xy " becomes "XY 1234". A code of
            // length 1 or 4 or more, the code "JET", punctuation in the code, or nothing after
            // "JET" falls back to FormatFlightNo.
            var raw = BoardFlightNo(route);

            if (!raw.StartsWith("JET", StringComparison.Ordinal))
            {
                return FormatFlightNo(raw);
            }

            var code = (route.OperatorCode ?? string.Empty).Trim().ToUpperInvariant();
            var digits = raw["JET".Length..];
            if (digits.Length == 0 || code.Length is < 2 or > 3 ||
                string.Equals(code, "JET", StringComparison.Ordinal) ||
                !code.All(char.IsLetterOrDigit))
            {
                return FormatFlightNo(raw);
            }

            return code + " " + digits;
        }

        /// <summary>
        /// A route's own flight number is used when it has one. Otherwise a number is derived from
        /// a hash of the id, departure and arrival. For example, a hash of 5000 gives 5000 % 4900 +
        /// 100 = 200, which is passed to CallsignService.Build with "JET".
        /// </summary>
        internal static string BoardFlightNo(Route r)
        {
            if (!string.IsNullOrWhiteSpace(r.FlightNumber)) return r.FlightNumber;
            var n = 100 + (Services.RouteDataLoader.StableHash($"{r.Id}|{r.DepartureAirport}|{r.ArrivalAirport}") % 4900);
            return Services.CallsignService.Build(
                "JET",
                null,
                null,
                n);
        }

        /// <summary>
        /// The remark is chosen by hashing the seed key modulo the table length, so it depends only
        /// on the key.
        /// </summary>
        private static string BoardRemark(string seedKey) =>
            _boardRemarks[Services.RouteDataLoader.StableHash(seedKey) % _boardRemarks.Length];

        /// <summary>
        /// A blank code becomes "----". The city is used when the airport is known and has a
        /// non-blank city, and otherwise the code itself.
        /// </summary>
        private static string AirportCity(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "----";
            var airport = Models.Airport.GetByIcao(code);
            if (!string.IsNullOrWhiteSpace(airport?.City)) return airport.City!;
            return code;
        }

        /// <summary>
        /// Falls back from airport name to city to the raw code. A blank code becomes "----".
        /// </summary>
        private static string AirportName(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "----";
            var airport = Models.Airport.GetByIcao(code);
            if (airport == null) return code;
            if (!string.IsNullOrWhiteSpace(airport.Name)) return airport.Name!;
            if (!string.IsNullOrWhiteSpace(airport.City)) return airport.City!;
            return code;
        }

        // ──────────────────────────────────────────────
        // Performance Grading Modal
        // ──────────────────────────────────────────────

        public bool IsPerformanceModalVisible
        {
            get => _isPerformanceModalVisible;
            set => SetProperty(ref _isPerformanceModalVisible, value);
        }

        public FlightPerformanceViewModel? PerformanceViewModel
        {
            get => _performanceViewModel;
            set => SetProperty(ref _performanceViewModel, value);
        }

        public RelayCommand ClosePerformanceModalCommand { get; }
    }
}
