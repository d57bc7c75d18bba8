/*
 * Turns an open preflight map into an active, server-confirmed career flight and then starts
 * telemetry tracking. Every await is followed by a fresh check that the user, board flight, lease
 * and simulator epochs still match what was captured. If tracking cannot start at once, a deferred
 * monitor polls the simulator until two consistent frames allow it, and a generation counter plus
 * a cancellation source retire older monitors. Static helpers sort a frame into not ready,
 * airborne, wrong airport or ready, and judge whether pairs of frames agree. The fresh-start block
 * fields carry what the user sees when a start is refused.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels
{
    public partial class FlightMapViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Returns false when promotion never began or was abandoned because the captured context
        /// went stale. Returns true once the attempt has been dealt with, including failures
        /// reported through the status properties in the catch block. Callers therefore cannot
        /// treat true as meaning that tracking started.
        /// </summary>
        private async Task<bool> PromotePreflightMapToActiveFlightAsync(
            User startUser,
            Flight startBoardFlight,
            int startBoardRevision,
            LiveFlightLease startLease,
            string startLifecycleOwnerToken,
            long generation,
            long connectionEpoch,
            long readinessEpoch,
            FlightData validatedFrame)
        {
            // Single-entry flag. A second caller gets false at once, before the try block, so it
            // never reaches the finally that clears the flag held by the first caller.
            if (Interlocked.CompareExchange(ref _preflightPromotionInProgress, 1, 0) != 0)
                return false;

            // A null id becomes an empty string. The catch block later compares this trimmed value
            // ordinally with the current user's trimmed id.
            var startUserId = startUser.Id?.Trim() ?? string.Empty;
            // The session epoch comes from the already validated first frame. Each later readiness
            // check therefore also requires the simulator's current frame to belong to that same
            // session.
            var simulatorSessionEpoch = validatedFrame.SimulatorSessionEpoch;

            try
            {
                // Declared with using inside the try block, so it is disposed as the block exits
                // on every return path, and before the catch block runs.
                using var flightOperation = FlightUpdateSafety.Shared.EnterFlightOperation();
                // This guard is repeated after each await because any captured value may change
                // while the method is suspended. Returning false here leaves the view model's
                // state untouched.
                if (!OwnsExactPreflightStartContext(startUser, startBoardFlight, startBoardRevision, startLease, generation) ||
                    !IsSameFlightStartReadiness(connectionEpoch, readinessEpoch, simulatorSessionEpoch))
                {
                    return false;
                }

                // Awaited before any position or server start step. The same guard follows
                // immediately because this await can take time.
                await _flightService.ReconcilePendingAwardsAsync(startUserId);

                if (!OwnsExactPreflightStartContext(startUser, startBoardFlight, startBoardRevision, startLease, generation) ||
                    !IsSameFlightStartReadiness(connectionEpoch, readinessEpoch, simulatorSessionEpoch))
                {
                    return false;
                }

                // The second frame must agree with the validated first one. Because it is newer,
                // it is also the frame used for the departure check below.
                var secondFrame = await _simConnectService.QueryPositionAsync(5000);

                // Losing ownership exits silently, since another context now owns the board.
                // Readiness or frame mismatch is handled separately below, with a user-visible
                // status.
                if (!OwnsExactPreflightStartContext(startUser, startBoardFlight, startBoardRevision, startLease, generation))
                {
                    return false;
                }

                // Frames are consistent only if both are usable, come from the same session epoch,
                // and lie within 15 nm of each other.
                if (!IsSameFlightStartReadiness(connectionEpoch, readinessEpoch, simulatorSessionEpoch) ||
                    !AreConsistentPreflightFrames(validatedFrame, secondFrame))
                {
                    PreflightMapStatus = "MSFS aircraft position is still stabilizing. Flight, grading, and timer have not started.";
                    FlightStatus = PreflightMapStatus;
                    return false;
                }

                // CheckDepartureLocation returns one of four statuses. SimulatorNotReady and the
                // two blocking statuses each return false, so only Ready continues past this
                // point.
                var location = CheckDepartureLocation(secondFrame, startBoardFlight.DepartureAirport);
                if (location.Status == DepartureLocationStatus.SimulatorNotReady)
                {
                    SetBoardSimulatorNotReadyStatus();
                    return false;
                }
                if (location.Status == DepartureLocationStatus.AircraftAirborne ||
                    location.Status == DepartureLocationStatus.IncorrectAirport)
                {
                    ShowFreshStartBlock(
                        startBoardFlight.DepartureAirport,
                        secondFrame,
                        location);
                    return false;
                }
                // The location is Ready here, so any block panel left over from an earlier refused
                // attempt is cleared before the server start begins.
                ClearFreshStartBlock();

                BoardStartStatus = "Confirming secure flight start...";
                PreflightMapStatus = BoardStartStatus;
                FlightStatus = BoardStartStatus;

                // May complete a pending restart or start the flight on the server. It returns a
                // freshly reloaded Flight instance, which every later step uses instead of the
                // board flight.
                var flight = await EnsureAuthoritativeFlightStartAsync(startBoardFlight);
                if (!OwnsExactPreflightStartContext(startUser, startBoardFlight, startBoardRevision, startLease, generation) ||
                    !IsSameFlightStartReadiness(connectionEpoch, readinessEpoch, simulatorSessionEpoch))
                {
                    return false;
                }

                // The server-side active flight is set with the owner token captured when the
                // start began. The local activation only follows once this has succeeded and the
                // context has been rechecked.
                await _flightService.SetActiveFlightAsync(startUserId, flight.Id, startLifecycleOwnerToken);
                if (!OwnsExactPreflightStartContext(startUser, startBoardFlight, startBoardRevision, startLease, generation) ||
                    !IsSameFlightStartReadiness(connectionEpoch, readinessEpoch, simulatorSessionEpoch))
                {
                    return false;
                }

                // After local activation the flight is already active, so a readiness change no
                // longer aborts the start. Instead the deferred monitor is armed and the method
                // reports the attempt as handled.
                await SetActiveFlightAsync(flight);
                if (!IsSameFlightStartReadiness(connectionEpoch, readinessEpoch, simulatorSessionEpoch))
                {
                    FlightStatus = "Waiting for a fresh MSFS aircraft position. Flight tracking has not started.";
                    ArmDeferredAuthoritativeTrackingStart(flight, startUser, startLease);
                    return true;
                }

                var trackingStarted = false;
                // A false return means the committed service action did not complete. That is
                // turned into an exception so the catch block reports it. By contrast, a true
                // return with trackingStarted false means the simulator did not accept tracking,
                // and that case is deferred.
                if (!TryStartOwnedFlightTrackingNow(flight, out trackingStarted))
                    throw new InvalidOperationException("Melsavio lost the secure tracking session before telemetry could start. Try Start again.");
                if (!trackingStarted)
                {
                    FlightStatus = "Waiting for a fresh MSFS aircraft position. Flight tracking has not started.";
                    ArmDeferredAuthoritativeTrackingStart(flight, startUser, startLease);
                    return true;
                }

                // The returned task is not awaited, so the analytics call never delays or fails
                // the start.
                _analyticsService.TrackFlightStartedAsync(flight, startUser, "FlightMap");
                return true;
            }
            catch (Exception ex)
            {
                // A disposed view model, a different current user, or a valid lease that is no
                // longer owned marks this error as belonging to a superseded attempt. It is
                // swallowed without touching any status. An invalid lease skips the lease test
                // altogether.
                if (_disposed ||
                    !string.Equals(CurrentUser?.Id?.Trim(), startUserId, StringComparison.Ordinal) ||
                    (startLease.IsValid && !OwnsLiveLease(startLease)))
                {
                    return true;
                }

                // A roster change moves the board to the next flight, or to none. The map is
                // reopened only when a next flight exists, and the exception message becomes the
                // status.
                if (ex is FlightRosterChangedException rosterChanged)
                {
                    SetBoardFlight(rosterChanged.NextFlight);
                    if (rosterChanged.NextFlight is not null)
                        await OpenBoardFlightMapAsync();
                    BoardStartStatus = rosterChanged.Message;
                    PreflightMapStatus = rosterChanged.Message;
                    FlightStatus = BoardStartStatus;
                    return true;
                }

                // When the error is an active-flight conflict that could be recovered, the
                // preflight map is closed and its status cleared. The recovery method has already
                // set the board status.
                if (await TryRecoverActiveFlightConflictAsync(ex))
                {
                    ResetPreflightMapState(clearStatus: true);
                    return true;
                }

                // Any other error is logged in full, and only its message is shown. The preflight
                // status adds a hint telling the user how to retry.
                Console.Error.WriteLine($"[Melsavio] secure flight start failed: {ex}");
                BoardStartStatus = "Flight not started: " + ex.Message;
                PreflightMapStatus = BoardStartStatus + " Choose Check now to retry.";
                FlightStatus = BoardStartStatus;
                return true;
            }
            finally
            {
                // Runs on every path out of the try block, including the early false returns, so a
                // later promotion can proceed.
                Interlocked.Exchange(ref _preflightPromotionInProgress, 0);
            }
        }

        /// <summary>
        /// True only while the service reports a connection and the epoch captured earlier still
        /// equals _simConnectionEpoch; for example, a captured 7 fails once the field reads 8. When
        /// a session epoch is supplied, a null CurrentFlightData makes the comparison false.
        /// </summary>
        private bool IsSameConnectedEpoch(long expectedEpoch, long? simulatorSessionEpoch = null)
        {
            if (!_simConnectService.IsConnected ||
                expectedEpoch != Interlocked.Read(ref _simConnectionEpoch))
            {
                return false;
            }

            return simulatorSessionEpoch is null ||
                _simConnectService.CurrentFlightData?.SimulatorSessionEpoch == simulatorSessionEpoch;
        }

        /// <summary>
        /// Adds the CanValidateFreshFlightStart gate and the readiness epoch. The deferred monitor
        /// passes no session epoch, so it accepts whichever simulator session is current.
        /// </summary>
        private bool IsSameFlightStartReadiness(
            long connectionEpoch,
            long readinessEpoch,
            long? simulatorSessionEpoch = null)
            => CanValidateFreshFlightStart &&
               IsSameConnectedEpoch(connectionEpoch, simulatorSessionEpoch) &&
               readinessEpoch == Interlocked.Read(ref _simFlightStartReadinessEpoch);

        /// <summary>
        /// Returns whatever TryRunCommittedServiceAction reports. trackingStarted becomes true only
        /// when the simulator accepted tracking and recording was switched on. If the validation
        /// gate is closed inside the action, tracking stays false even though the action ran, and
        /// callers defer.
        /// </summary>
        private bool TryStartOwnedFlightTrackingNow(Flight flight, out bool trackingStarted)
        {
            trackingStarted = false;
            // A local variable is needed because a lambda cannot capture an out parameter. It is
            // copied into trackingStarted after the action returns.
            var trackingWasStarted = false;
            var committedStart = TryRunCommittedServiceAction(() =>
            {
                if (!CanValidateFreshFlightStart)
                    return;

                // The route is handed to both services before tracking is requested, so both
                // already hold this flight's airports when tracking begins.
                _simConnectService.SetFlightRoute(flight);
                _flightStageService.SetRoute(
                    flight.DepartureAirport,
                    flight.ArrivalAirport,
                    flight.EffectiveServiceType);
                if (!_simConnectService.TryStartFlightTrackingNow(
                        flight.DepartureAirport,
                        flight.ArrivalAirport))
                    return;

                // The recording flag is set only after the simulator accepted tracking. The
                // null-forgiving operator assumes a lifecycle owner token is present at that
                // point.
                FlightUpdateSafety.Shared.SetRecording(_lifecycleOwnerToken!, true);
                trackingWasStarted = true;
            });

            trackingStarted = trackingWasStarted;
            return committedStart;
        }

        /// <summary>
        /// Incrementing the generation makes every older monitor fail its ownership check. The old
        /// token source is swapped out, cancelled and disposed, and errors from those calls are
        /// ignored. The new monitor task is discarded because it handles its own errors.
        /// </summary>
        private void ArmDeferredAuthoritativeTrackingStart(
            Flight flight,
            User startUser,
            LiveFlightLease expectedLease,
            bool trackStartAnalytics = true)
        {
            var generation = Interlocked.Increment(ref _deferredTrackingStartGeneration);
            var cancellation = new CancellationTokenSource();
            var old = Interlocked.Exchange(ref _deferredTrackingStartCts, cancellation);
            try { old?.Cancel(); } catch { }
            try { old?.Dispose(); } catch { }
            _ = MonitorDeferredAuthoritativeTrackingStartAsync(
                flight,
                startUser,
                expectedLease,
                trackStartAnalytics,
                generation,
                cancellation.Token);
        }

        /// <summary>
        /// The monitor keeps running only while the view model is alive, its generation is the
        /// latest, and ActiveFlight is the very same object it was given. It also needs an owned
        /// authoritative active flight and an owned lease. A reloaded Flight with the same id still
        /// counts as a different flight.
        /// </summary>
        private bool OwnsDeferredAuthoritativeTrackingStart(
            Flight expectedFlight,
            LiveFlightLease expectedLease,
            long generation)
            => !_disposed &&
               generation == Interlocked.Read(ref _deferredTrackingStartGeneration) &&
               ReferenceEquals(ActiveFlight, expectedFlight) &&
               HasOwnedAuthoritativeActiveFlight &&
               OwnsLiveLease(expectedLease);

        /// <summary>
        /// Each cycle waits for validation to be possible, reads a usable first frame, pauses 750
        /// ms, then reads a second frame that must agree with the first. After that it tries to
        /// start tracking. Failed cycles back off for 2 s. The loop ends on cancellation, loss of
        /// ownership, a failed committed action, or success.
        /// </summary>
        private async Task MonitorDeferredAuthoritativeTrackingStartAsync(
            Flight flight,
            User startUser,
            LiveFlightLease expectedLease,
            bool trackStartAnalytics,
            long generation,
            CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation during any Task.Delay throws OperationCanceledException, which the
                // first catch absorbs quietly.
                while (!cancellationToken.IsCancellationRequested &&
                       OwnsDeferredAuthoritativeTrackingStart(flight, expectedLease, generation))
                {
                    if (!CanValidateFreshFlightStart)
                    {
                        FlightStatus = "Waiting for MSFS. Flight tracking and timer have not started.";
                        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                        continue;
                    }

                    // Both epochs are captured before the first query. A reconnect or readiness
                    // change during either query or the pause therefore restarts the cycle.
                    var connectionEpoch = Interlocked.Read(ref _simConnectionEpoch);
                    var readinessEpoch = Interlocked.Read(ref _simFlightStartReadinessEpoch);
                    var first = await _simConnectService.QueryPositionAsync(5000);
                    if (!OwnsDeferredAuthoritativeTrackingStart(flight, expectedLease, generation))
                        break;
                    if (!IsSameFlightStartReadiness(connectionEpoch, readinessEpoch) ||
                        !IsUsableStartFrame(first))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                        continue;
                    }

                    // The pause separates the two samples, so an aircraft position that is still
                    // settling shows up as a mismatch between them.
                    await Task.Delay(TimeSpan.FromMilliseconds(750), cancellationToken);

                    // A readiness change during the pause retries immediately, with no 2 s
                    // back-off.
                    if (!IsSameFlightStartReadiness(connectionEpoch, readinessEpoch))
                    {
                        continue;
                    }

                    var second = await _simConnectService.QueryPositionAsync(5000);
                    if (!OwnsDeferredAuthoritativeTrackingStart(flight, expectedLease, generation))
                        break;
                    if (!IsSameFlightStartReadiness(connectionEpoch, readinessEpoch) ||
                        !AreConsistentPreflightFrames(first, second))
                    {
                        FlightStatus = "MSFS aircraft position is still stabilizing. Flight tracking has not started.";
                        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                        continue;
                    }

                    // A failed committed action ends the monitor without a status change. A
                    // tracking request the simulator declines is retried after the back-off
                    // instead.
                    if (!TryStartOwnedFlightTrackingNow(flight, out var trackingStarted))
                        break;
                    if (!trackingStarted)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                        continue;
                    }

                    // Analytics fire here only when the caller asked for them. The promotion path
                    // arms the monitor with the default of true.
                    if (trackStartAnalytics)
                        _analyticsService.TrackFlightStartedAsync(flight, startUser, "FlightMap");
                    return;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // A newer readiness epoch or lifecycle supersedes this attempt.
            }
            catch (Exception ex)
            {
                // Unexpected errors are reported only while this monitor still owns the start.
                // Either way the method then ends and does not re-arm itself.
                if (!OwnsDeferredAuthoritativeTrackingStart(flight, expectedLease, generation))
                    return;
                Console.Error.WriteLine($"[Melsavio] deferred telemetry start failed: {ex}");
                FlightStatus = "Waiting for a fresh MSFS aircraft position. Flight tracking has not started.";
            }
        }

        /// <summary>
        /// Bumping the generation stops a running monitor at its next ownership check. Cancelling
        /// the source interrupts any delay it is currently waiting in.
        /// </summary>
        private void CancelDeferredAuthoritativeTrackingStart()
        {
            Interlocked.Increment(ref _deferredTrackingStartGeneration);
            var old = Interlocked.Exchange(ref _deferredTrackingStartCts, null);
            try { old?.Cancel(); } catch { }
            try { old?.Dispose(); } catch { }
        }

        /// <summary>
        /// While a promotion is running, closing is refused and only a wait message is shown. This
        /// keeps the map state from being reset beneath the promotion.
        /// </summary>
        private void ExecuteClosePreflightMap()
        {
            if (Volatile.Read(ref _preflightPromotionInProgress) != 0)
            {
                PreflightMapStatus = "Confirming the secure flight start. Please wait a moment.";
                return;
            }

            ResetPreflightMapState(clearStatus: true);
            BoardStartStatus = "";
            FlightStatus = "Flight not started";
        }

        /// <summary>
        /// Increments the preflight generation and cancels and disposes the preflight token source
        /// before hiding the map and clearing the block panel. The preflight status is cleared only
        /// when asked.
        /// </summary>
        private void ResetPreflightMapState(bool clearStatus)
        {
            Interlocked.Increment(ref _preflightStartGeneration);
            var old = Interlocked.Exchange(ref _preflightStartCts, null);
            try { old?.Cancel(); } catch { }
            try { old?.Dispose(); } catch { }
            IsPreflightMapOpen = false;
            ClearFreshStartBlock();

            if (clearStatus)
                PreflightMapStatus = "";
        }

        /// <summary>
        /// Acts only on active-flight conflict errors when a user is signed in. A recovered flight
        /// is rejected when an expected attempt id is given and differs, for example expected A but
        /// recovered B. It is also rejected when the conflict is cancel-only but the recovery is
        /// not recovery-only. A false result sends the caller on to its generic failure report.
        /// </summary>
        private async Task<bool> TryRecoverActiveFlightConflictAsync(Exception error)
        {
            if (CurrentUser is null || !FlightService.IsActiveFlightConflict(error))
                return false;

            var cancelOnly = FlightService.IsActiveFlightCancelOnly(error);
            var expectedAttemptId = FlightService.ActiveFlightConflictAttemptId(error);
            var recovered = await _flightService.RecoverActiveFlightAsync(CurrentUser.Id);
            if (recovered is null ||
                (!string.IsNullOrWhiteSpace(expectedAttemptId) &&
                 !string.Equals(recovered.AuthorityFlightAttemptId, expectedAttemptId, StringComparison.Ordinal)) ||
                (cancelOnly && !recovered.AuthorityRecoveryOnly))
                return false;

            // Recovery-only flights are activated but not tracked, and the user is told the stale
            // server flight must be cleared first.
            await SetActiveFlightAsync(recovered);
            if (recovered.AuthorityRecoveryOnly)
            {
                BoardStartStatus = "A stale server flight must be cleared before another flight can start.";
                FlightStatus = BoardStartStatus;
                return true;
            }

            // The return value is ignored, so the status reports a resumed flight whether or not
            // the committed action ran.
            TryRunCommittedServiceAction(() =>
            {
                StartFlightTrackingWithResumeProof(recovered);
                _flightStageService.SetRoute(
                    recovered.DepartureAirport,
                    recovered.ArrivalAirport,
                    recovered.EffectiveServiceType);
            });
            BoardStartStatus = "Resumed active flight " + recovered.FlightNumber + ".";
            FlightStatus = BoardStartStatus;
            return true;
        }

        /// <summary>
        /// Clears any block panel so the not-ready message is not shown next to an outdated airport
        /// mismatch.
        /// </summary>
        private void SetBoardSimulatorNotReadyStatus()
        {
            ClearFreshStartBlock();
            BoardStartStatus = "Waiting for your flight to load";
            PreflightMapStatus = BoardStartStatus;
            FlightStatus = BoardStartStatus;
        }

        /// <summary>
        /// Falls back to the not-ready message when fresh starts cannot be validated. An airborne
        /// frame shows its rounded AGL only when it is finite and positive. For example, 1234.6
        /// formats as 1,235 under an en-US culture, while NaN or 0 shows just Airborne.
        /// </summary>
        private void ShowFreshStartBlock(string expected, FlightData frame, DepartureLocationCheck departureCheck)
        {
            if (!CanValidateFreshFlightStart)
            {
                SetBoardSimulatorNotReadyStatus();
                return;
            }

            // The normalized label is shown, so " egll " appears as EGLL and an empty code appears
            // as Unknown.
            FreshStartExpected = NormalizeAirportLabel(expected);

            if (departureCheck.Status == DepartureLocationStatus.AircraftAirborne)
            {
                FreshStartBlockTitle = "Land before starting";
                FreshStartBlockMessage =
                    $"A new career flight must begin on the ground at {FreshStartExpected}. Land there, then recheck. " +
                    "No flight attempt, tracking, timer, or roster progress has started.";
                FreshStartCurrentLabel = "AIRCRAFT STATE";
                FreshStartCurrent = double.IsFinite(frame.AltitudeAgl) && frame.AltitudeAgl > 0
                    ? $"{frame.AltitudeAgl:N0} ft AGL · airborne"
                    : "Airborne";
                BoardStartStatus = $"Flight not started: land at {FreshStartExpected} before starting this career flight.";
            }
            else
            {
                FreshStartBlockTitle = "Check departure location";
                FreshStartBlockMessage =
                    $"Aircraft loaded at {departureCheck.CurrentAirport}. Load at {FreshStartExpected} to start this flight. " +
                    "Melsavio checks automatically.";
                FreshStartCurrentLabel = "CURRENT AIRPORT";
                FreshStartCurrent = departureCheck.CurrentAirport;
                BoardStartStatus = $"Flight not started: expected {FreshStartExpected}, current {FreshStartCurrent}.";
            }

            FlightStatus = BoardStartStatus;
            // The recheck busy flag is cleared before the panel becomes visible, so the panel
            // never appears mid-recheck.
            IsFreshStartRecheckBusy = false;
            IsFreshStartBlockedVisible = true;
        }

        /// <summary>
        /// Unlike ShowFreshStartBlock, this skips the validation gate and always shows the panel. A
        /// blank message falls back to fixed text.
        /// </summary>
        private void ShowAuthorityFreshStartGroundBlock(string expected, string message)
        {
            FreshStartExpected = NormalizeAirportLabel(expected);
            FreshStartBlockTitle = "Start again on the ground";
            FreshStartBlockMessage = string.IsNullOrWhiteSpace(message)
                ? "This flight must be started again on the ground at its departure airport."
                : message.Trim();
            FreshStartCurrentLabel = "AIRCRAFT STATE";
            FreshStartCurrent = "A fresh ground start is required";
            BoardStartStatus = $"Flight reset: start again on the ground at {FreshStartExpected}.";
            FlightStatus = BoardStartStatus;
            IsFreshStartRecheckBusy = false;
            IsFreshStartBlockedVisible = true;
        }

        /// <summary>
        /// A cheap check runs on the raising thread. The real check runs on the UI thread, because
        /// the user or active flight may change before the posted work runs. User id, attempt id
        /// and telemetry generation must match exactly; the local values are trimmed but the
        /// rejection's values are not.
        /// </summary>
        private void OnFreshFlightStartRejected(object? sender, FlightStartGroundRejectedEventArgs rejection)
        {
            if (_disposed || !HasCommittedServiceOwnership)
                return;

            // The posted lambda is async, so exceptions are caught inside it and turned into a
            // status instead of escaping into the dispatcher.
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var flight = ActiveFlight;
                    if (_disposed ||
                        !HasCommittedServiceOwnership ||
                        CurrentUser is null ||
                        flight is null ||
                        !string.Equals(CurrentUser.Id?.Trim(), rejection.UserId, StringComparison.Ordinal) ||
                        !string.Equals(flight.AuthorityFlightAttemptId?.Trim(), rejection.FlightAttemptId, StringComparison.Ordinal) ||
                        !string.Equals(flight.AuthorityTelemetryGeneration?.Trim(), rejection.TelemetryGeneration, StringComparison.Ordinal))
                    {
                        return;
                    }

                    await PresentFreshStartGroundRejectionAsync(
                        rejection.UserId,
                        flight.Id,
                        rejection.FlightAttemptId,
                        rejection.TelemetryGeneration,
                        flight.DepartureAirport,
                        rejection.Message);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[Melsavio] fresh-flight rejection convergence failed: {ex}");
                    FlightStatus = ex.Message;
                }
            });
        }

        private void ClearFreshStartBlock()
        {
            IsFreshStartRecheckBusy = false;
            IsFreshStartBlockedVisible = false;
            FreshStartBlockTitle = "";
            FreshStartBlockMessage = "";
            FreshStartExpected = "";
            FreshStartCurrentLabel = "";
            FreshStartCurrent = "";
        }

        /// <summary>
        /// Checks run in order: an unusable frame is not ready; a frame off the ground with an
        /// unknown AGL is also not ready; a frame not effectively grounded is airborne; then the
        /// expected airport is tested. A mismatch reports the nearest airport within 8 nm, for
        /// example kbos as KBOS, or fixed text when none is found.
        /// </summary>
        internal static DepartureLocationCheck CheckDepartureLocation(FlightData frame, string expectedDeparture)
        {
            if (!IsUsableStartFrame(frame))
            {
                return new DepartureLocationCheck(DepartureLocationStatus.SimulatorNotReady, "");
            }

            // OnGround false with a NaN AGL cannot be judged either way, so it counts as not ready
            // rather than airborne.
            if (!frame.OnGround && !double.IsFinite(frame.AltitudeAgl))
            {
                return new DepartureLocationCheck(DepartureLocationStatus.SimulatorNotReady, "");
            }

            if (!IsEffectivelyGroundedForFreshStart(frame))
            {
                return new DepartureLocationCheck(DepartureLocationStatus.AircraftAirborne, "");
            }

            var expected = NormalizeAirportLabel(expectedDeparture);
            if (AirportProximity.IsAtAirport(frame.Latitude, frame.Longitude, expected))
            {
                return new DepartureLocationCheck(DepartureLocationStatus.Ready, expected);
            }

            var nearestAirport = AirportProximity.FindNearest(frame.Latitude, frame.Longitude, maxNm: 8);
            var current = nearestAirport is null
                ? "Outside a recognized airport"
                : NormalizeAirportLabel(nearestAirport.IcaoCode);
            return new DepartureLocationCheck(DepartureLocationStatus.IncorrectAirport, current);
        }

        internal static bool IsEffectivelyGroundedForFreshStart(FlightData frame)
        {
            // The simulator's on-ground flag wins outright, even when altitude or speed values are
            // missing.
            if (frame.OnGround)
                return true;

            // A missing motion signal is never treated as grounded
            // (NaN comparisons are false for every threshold and operator).
            return double.IsFinite(frame.AltitudeAgl) &&
                   double.IsFinite(frame.GroundSpeed) &&
                   double.IsFinite(frame.AirspeedIndicated) &&
                   double.IsFinite(frame.VerticalSpeed) &&
                   frame.AltitudeAgl <= FreshStartGroundToleranceFeet &&
                   Math.Abs(frame.GroundSpeed) <= FreshStartGroundMotionToleranceKnots &&
                   Math.Abs(frame.AirspeedIndicated) <= FreshStartGroundMotionToleranceKnots &&
                   Math.Abs(frame.VerticalSpeed) <= FreshStartVerticalSpeedToleranceFeetPerMinute;
        }

        private static string NormalizeAirportLabel(string? icao)
            => string.IsNullOrWhiteSpace(icao) ? "Unknown" : icao.Trim().ToUpperInvariant();

        /// <summary>
        /// Requires a non-null frame inside a flight session, with finite latitude in -90..90 and
        /// longitude in -180..180, that is not the simulator's placeholder position. A latitude of
        /// 91 or NaN is rejected.
        /// </summary>
        internal static bool IsUsableStartFrame(FlightData? frame)
            => frame is not null
               && frame.IsInFlightSession
               && double.IsFinite(frame.Latitude)
               && double.IsFinite(frame.Longitude)
               && frame.Latitude is >= -90 and <= 90
               && frame.Longitude is >= -180 and <= 180
               && !CareerAuthorityService.IsSimulatorPlaceholderPosition(frame.Latitude, frame.Longitude);

        internal static bool AreConsistentPreflightFrames(FlightData first, FlightData second)
            => IsUsableStartFrame(first) &&
               IsUsableStartFrame(second) &&
               first.SimulatorSessionEpoch == second.SimulatorSessionEpoch &&
               AirportProximity.DistanceNm(
                   first.Latitude,
                   first.Longitude,
                   second.Latitude,
                   second.Longitude) <= 15;

        /// <summary>
        /// Requires two distinct, consistent frames whose timestamps move strictly forward. With
        /// probes at t=0 and t=1, observed at t=2 and tolerance T, the first must fall in [-T, 2+T]
        /// and the second in [1-T, 2+T].
        /// </summary>
        internal static bool AreFreshSequentialRestartFrames(
            FlightData first,
            DateTime firstProbeStartedUtc,
            FlightData second,
            DateTime secondProbeStartedUtc,
            DateTime observedAtUtc)
        {
            if (!IsUsableStartFrame(first) ||
                !AreConsistentPreflightFrames(first, second) ||
                ReferenceEquals(first, second))
                return false;

            var firstWindowStart = firstProbeStartedUtc - RestartProbeTimestampTolerance;
            var secondWindowStart = secondProbeStartedUtc - RestartProbeTimestampTolerance;
            var windowEnd = observedAtUtc + RestartProbeTimestampTolerance;
            return first.Timestamp >= firstWindowStart &&
                   first.Timestamp <= windowEnd &&
                   second.Timestamp >= secondWindowStart &&
                   second.Timestamp <= windowEnd &&
                   second.Timestamp > first.Timestamp;
        }

        /// <summary>
        /// Returns the next raised frame that passes every check, or null when the preconditions
        /// fail or the timeout elapses. The handler is attached before the preconditions are
        /// checked, so a frame raised in between is not missed. Frames that fail the checks are
        /// ignored, and waiting continues.
        /// </summary>
        private async Task<FlightData?> WaitForNextRestartFlightFrameAsync(
            Flight expectedFlight,
            string expectedAttemptId,
            string expectedTelemetryGeneration,
            LiveFlightLease expectedLease,
            long connectionEpoch,
            long readinessEpoch,
            int timeoutMs = 5000)
        {
            // Continuations run asynchronously, so the awaiting code does not execute inline
            // inside the service's event raise.
            var completion = new TaskCompletionSource<FlightData?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<FlightDataEventArgs>? handler = null;

            handler = (_, e) =>
            {
                var frame = e.FlightData;
                // The null-forgiving operator on frame is justified because IsUsableStartFrame has
                // already rejected null.
                if (!_simConnectService.IsRewardEligibleTelemetry ||
                    !_simConnectService.IsConnected ||
                    !_simConnectService.IsFlightActive ||
                    !IsSameFlightStartReadiness(connectionEpoch, readinessEpoch) ||
                    !OwnsRestartGroundCheck(
                        expectedFlight,
                        expectedAttemptId,
                        expectedTelemetryGeneration,
                        expectedLease) ||
                    !IsUsableStartFrame(frame) ||
                    !double.IsFinite(frame!.AltitudeAgl))
                {
                    return;
                }

                // TrySetResult makes any later frames, and a frame that races the timeout,
                // harmless no-ops.
                _ = completion.TrySetResult(frame);
            };

            _simConnectService.FlightDataReceived += handler;
            try
            {
                if (!_simConnectService.IsRewardEligibleTelemetry ||
                    !_simConnectService.IsConnected ||
                    !_simConnectService.IsFlightActive ||
                    !IsSameFlightStartReadiness(connectionEpoch, readinessEpoch) ||
                    !OwnsRestartGroundCheck(
                        expectedFlight,
                        expectedAttemptId,
                        expectedTelemetryGeneration,
                        expectedLease))
                {
                    return null;
                }

                // The timeout is kept within 1..30000, so 0 becomes 1 and 60000 becomes 30000.
                var boundedTimeout = Math.Clamp(timeoutMs, 1, 30000);
                var timeout = Task.Delay(boundedTimeout);
                return await Task.WhenAny(completion.Task, timeout) == completion.Task
                    ? await completion.Task
                    : null;
            }
            finally
            {
                // Always detached, on the timeout, the precondition exit and success alike, so the
                // handler cannot outlive the call.
                _simConnectService.FlightDataReceived -= handler;
            }
        }

        /// <summary>
        /// A pending restart request is finished first and the flight reloaded. The server start is
        /// then requested when the start is unconfirmed or the flight is still Scheduled. The
        /// flight is always re-read and must show a confirmed start, an attempt id and a valid
        /// telemetry generation, or this throws.
        /// </summary>
        private async Task<Flight> EnsureAuthoritativeFlightStartAsync(Flight flight)
        {
            if (!string.IsNullOrWhiteSpace(flight.AuthorityRestartRequestId))
            {
                // The token and the revision share one condition, so both come from this view
                // model's lifecycle or both from the flight. Mixing sources is not possible. The
                // id match ignores case.
                var lifecycleOwnerToken = !string.IsNullOrWhiteSpace(_lifecycleOwnerToken) &&
                                          _activeFlightLifecycleRevision > 0 &&
                                          string.Equals(
                                              _activeFlightLifecycleId,
                                              flight.Id,
                                              StringComparison.OrdinalIgnoreCase)
                    ? _lifecycleOwnerToken
                    : flight.LifecycleOwnerToken;
                var lifecycleRevision = !string.IsNullOrWhiteSpace(_lifecycleOwnerToken) &&
                                        _activeFlightLifecycleRevision > 0 &&
                                        string.Equals(
                                            _activeFlightLifecycleId,
                                            flight.Id,
                                            StringComparison.OrdinalIgnoreCase)
                    ? _activeFlightLifecycleRevision
                    : flight.LifecycleRevision;
                if (!await _flightService.RestartFlightAsync(
                        flight.Id,
                        lifecycleOwnerToken,
                        lifecycleRevision))
                {
                    throw new InvalidOperationException(
                        "Melsavio could not finish the pending flight restart.");
                }

                flight = await _flightService.GetFlightAsync(flight.Id)
                    ?? throw new InvalidOperationException("The restarted flight could not be loaded.");
            }

            if (!flight.AuthorityStartConfirmed || flight.Status == Melsavio.Models.FlightStatus.Scheduled)
            {
                await _flightService.StartFlightAsync(flight.Id, _lifecycleOwnerToken!);
            }

            // Re-read even when no start call was made, so the returned flight always reflects the
            // server's current record.
            var confirmed = await _flightService.GetFlightAsync(flight.Id);
            if (confirmed?.AuthorityStartConfirmed != true ||
                string.IsNullOrWhiteSpace(confirmed.AuthorityFlightAttemptId) ||
                !CareerAuthorityService.IsTelemetryGeneration(confirmed.AuthorityTelemetryGeneration))
            {
                throw new InvalidOperationException(
                    "Melsavio could not confirm the exact secure flight-start receipt. Check your connection and try again.");
            }

            return confirmed;
        }

        /// <summary>
        /// Holds only while the flight-action confirmation is visible for a non-cancelling action
        /// and the lease is owned. The active flight must also match by id, ignoring case, and by
        /// trimmed attempt id and telemetry generation, compared ordinally.
        /// </summary>
        private bool OwnsRestartGroundCheck(
            Flight expectedFlight,
            string expectedAttemptId,
            string expectedTelemetryGeneration,
            LiveFlightLease expectedLease)
            => !_disposed &&
               IsFlightActionConfirmationVisible &&
               !_flightActionIsCancellation &&
               OwnsLiveLease(expectedLease) &&
               ActiveFlight is { } active &&
               string.Equals(active.Id, expectedFlight.Id, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(
                   active.AuthorityFlightAttemptId?.Trim(),
                   expectedAttemptId,
                   StringComparison.Ordinal) &&
               string.Equals(
                   active.AuthorityTelemetryGeneration?.Trim(),
                   expectedTelemetryGeneration,
                   StringComparison.Ordinal);
    }
}
