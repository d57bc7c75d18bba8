/*
 * Opens and reuses the flight map and flight board views, and commits a new map so it replaces the
 * previously published one. Every entry point first captures a boundary object for the current
 * session, user and operation. It then enters the shared launch gate and rechecks that boundary
 * after each await, so a stale launch quietly does nothing. A new map is committed in three steps:
 * reserve a lease, start its live session, then swap it in. Fields change under
 * _authenticatedSessionGate, while disposal and property notifications run after the lock. The
 * rest covers the reward-then-dashboard step after a flight, the profile and inbox pages, and a
 * small navigation log.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.Helpers;
using Melsavio.Server;

namespace Melsavio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Reuses the retained map in two cases: it has a pending completion presentation, or it can be
    /// reloaded to a routed active flight. Otherwise it builds a candidate for the user's active
    /// flight, or for no flight when there is none. Failures and stale checks end the method
    /// quietly, and the returned task completes normally.
    /// </summary>
    public async Task ShowFlightMapAsync(Flight flight)
    {
        // A failed capture returns before the gate is touched, so the finally block has nothing to
        // release.
        if (!TryCaptureFlightLaunch(flight, out var capturedLaunch)) return;

        // These three flags drive the finally block: the candidate is disposed only if it was
        // never committed, and the gate is released only if it was actually entered.
        FlightMapViewModel? candidate = null;
        bool enteredLaunchGate = false;
        bool committed = false;
        try
        {
            // Waiting on the session token lets a sign-out cancel a queued launch;
            // enteredLaunchGate stays false if the wait throws.
            await _flightLaunchGate.WaitAsync(capturedLaunch.Owner.Session.Token);
            enteredLaunchGate = true;
            // Another launch may have superseded this one while it waited for the gate.
            if (!IsFlightLaunchCurrent(capturedLaunch)) return;

            // Snapshot of the published map; the ReferenceEquals checks after each await use it to
            // detect that the map was replaced meanwhile.
            var retainedPresentation = _flightMapViewModel;
            // A same-user map with a completion still to present wins over whatever flight was
            // clicked; user ids are compared ordinally.
            if (retainedPresentation != null &&
                string.Equals(
                    retainedPresentation.CurrentUser?.Id,
                    capturedLaunch.Owner.UserId,
                    StringComparison.Ordinal) &&
                retainedPresentation.HasPendingCompletionPresentation)
            {
                // If publishing fails but the launch and map are still current, routing falls
                // through to the normal paths below.
                if (TryPublishExistingFlightMap(capturedLaunch.MapOperation, retainedPresentation))
                    return;
                if (!IsFlightLaunchCurrent(capturedLaunch) ||
                    !ReferenceEquals(_flightMapViewModel, retainedPresentation))
                    return;
            }

            // Second route: the same user and the same flight (ids compared case-insensitively) on
            // a map that already owns its services is reloaded instead of rebuilt.
            if (retainedPresentation != null &&
                string.Equals(
                    retainedPresentation.CurrentUser?.Id,
                    capturedLaunch.Owner.UserId,
                    StringComparison.Ordinal) &&
                string.Equals(
                    retainedPresentation.ActiveFlight?.Id,
                    capturedLaunch.Owner.FlightId,
                    StringComparison.OrdinalIgnoreCase) &&
                retainedPresentation.HasCommittedServiceOwnership)
            {
                // The reload can change ActiveFlight or surface a completion, so every condition
                // after it is evaluated again.
                await retainedPresentation.ReloadActiveFlightAsync();
                if (!IsFlightLaunchCurrent(capturedLaunch) ||
                    !ReferenceEquals(_flightMapViewModel, retainedPresentation))
                {
                    return;
                }
                if (retainedPresentation.HasPendingCompletionPresentation)
                {
                    if (TryPublishExistingFlightMap(capturedLaunch.MapOperation, retainedPresentation))
                        return;
                    if (!IsFlightLaunchCurrent(capturedLaunch) ||
                        !ReferenceEquals(_flightMapViewModel, retainedPresentation))
                        return;
                }
                // The map is republished only if the reload still shows the launched flight with a
                // route; otherwise a fresh candidate is built below.
                if (string.Equals(
                        retainedPresentation.ActiveFlight?.Id,
                        capturedLaunch.Owner.FlightId,
                        StringComparison.OrdinalIgnoreCase) &&
                    retainedPresentation.HasActiveRoute &&
                    TryPublishExistingFlightMap(capturedLaunch.MapOperation, retainedPresentation))
                {
                    return;
                }
                if (!IsFlightLaunchCurrent(capturedLaunch) ||
                    !ReferenceEquals(_flightMapViewModel, retainedPresentation))
                    return;
            }

            // The map follows the user's active flight from the service, not the clicked flight; a
            // null result leads to a map with no flight that connects to the simulator.
            var activeFlight = await _flightService.GetActiveFlightAsync(capturedLaunch.Owner.UserId);
            if (!IsFlightLaunchCurrent(capturedLaunch)) return;
            FlightOwnerBoundary? activeOwner = null;
            // Binding the active flight to this operation yields the owner boundary that later
            // checks and the commit use; failing to bind abandons the launch.
            if (activeFlight != null &&
                !TryBindFlightOwner(capturedLaunch.MapOperation, activeFlight, out activeOwner))
            {
                return;
            }

            // The candidate is created only after all retained-map checks, and the finally block
            // disposes it unless the commit below succeeds.
            candidate = CreateFlightMapViewModel();
            candidate.CurrentUser = capturedLaunch.Owner.User;

            if (activeOwner != null)
            {
                // After the await, the candidate must still hold exactly the bound flight instance
                // (by reference) and the owner's user id, or the launch is dropped.
                await candidate.SetActiveFlightAsync(activeOwner.Flight);
                if (!IsFlightLaunchCurrent(capturedLaunch) ||
                    !IsFlightOwnerCurrent(activeOwner) ||
                    !ReferenceEquals(candidate.ActiveFlight, activeOwner.Flight) ||
                    !string.Equals(
                        candidate.CurrentUser?.Id,
                        activeOwner.UserId,
                        StringComparison.Ordinal))
                {
                    return;
                }
            }

            // The captured user is assigned again immediately before the commit.
            candidate.CurrentUser = capturedLaunch.Owner.User;
            // With an owner, the commit requires an active flight and checks the displaced map's
            // flight against that owner; without one, no owner check applies and navigation is
            // requested explicitly.
            committed = activeOwner != null
                ? await TryCommitFlightMapAsync(
                    new FlightLaunchBoundary(capturedLaunch.MapOperation, activeOwner),
                    candidate,
                    requireActiveFlight: true)
                : await TryCommitFlightMapAsync(
                    capturedLaunch.MapOperation,
                    exactFlightOwner: null,
                    candidate,
                    requireActiveFlight: false,
                    navigate: true);
            // A failed commit leaves committed false, so the finally block disposes the candidate.
            if (!committed)
                return;

            if (activeOwner != null)
            {
                // Tracking resumes only for an owned active flight; a map with no flight instead
                // starts its simulator connection.
                ResumeOwnedFlightTracking(
                    new FlightLaunchBoundary(capturedLaunch.MapOperation, activeOwner),
                    candidate);
            }
            else
            {
                await candidate.ExecuteConnectSimAsync();
            }

            // The board's next flight is loaded only while this candidate is still displayed and
            // has neither a completion to present nor an active route.
            if (IsFlightMapDisplayCurrent(capturedLaunch.MapOperation, candidate) &&
                !candidate.HasPendingCompletionPresentation &&
                !candidate.HasActiveRoute)
            {
                await LoadBoardNextFlightAsync(candidate, capturedLaunch.MapOperation);
            }
        }
        catch (OperationCanceledException) when (!IsFlightLaunchCurrent(capturedLaunch))
        {
            // Cancellation is swallowed only when the launch has already become stale; a
            // cancellation while still current falls to the general catch and is logged.
            return;
        }
        catch (Exception ex)
        {
            // Only the message is written and nothing is rethrown.
            Console.Error.WriteLine($"[Melsavio] flight-map launch failed: {ex.Message}");
        }
        finally
        {
            // Once committed, the candidate belongs to _flightMapViewModel and must not be
            // disposed here.
            if (!committed) candidate?.Dispose();
            if (enteredLaunchGate) _flightLaunchGate.Release();
        }
    }

    /// <summary>
    /// Same gating and cleanup as ShowFlightMapAsync. A pending completion is checked before the
    /// active-flight query. When no active flight exists, the clicked flight is shown as a board
    /// preview rather than connecting to the simulator.
    /// </summary>
    public async Task ShowFlightBoardAsync(Flight flight)
    {
        if (!TryCaptureFlightLaunch(flight, out var capturedLaunch)) return;

        FlightMapViewModel? candidate = null;
        bool enteredLaunchGate = false;
        bool committed = false;
        try
        {
            await _flightLaunchGate.WaitAsync(capturedLaunch.Owner.Session.Token);
            enteredLaunchGate = true;
            if (!IsFlightLaunchCurrent(capturedLaunch)) return;

            // The schedule button is the explicit route to board preview, but
            // completed presentation still takes priority over normal routing.
            var retainedPresentation = _flightMapViewModel;
            if (retainedPresentation != null &&
                string.Equals(
                    retainedPresentation.CurrentUser?.Id,
                    capturedLaunch.Owner.UserId,
                    StringComparison.Ordinal) &&
                retainedPresentation.HasPendingCompletionPresentation)
            {
                if (TryPublishExistingFlightMap(
                        capturedLaunch.MapOperation,
                        retainedPresentation))
                    return;
                if (!IsFlightLaunchCurrent(capturedLaunch) ||
                    !ReferenceEquals(_flightMapViewModel, retainedPresentation))
                    return;
            }

            // The returned flight decides the path: non-null leads to the active-flight map, null
            // to the board preview.
            var activeFlight = await _flightService.GetActiveFlightAsync(capturedLaunch.Owner.UserId);
            if (!IsFlightLaunchCurrent(capturedLaunch)) return;

            if (activeFlight != null)
            {
                // The field is read again because the awaited query may have let another operation
                // replace the published map.
                retainedPresentation = _flightMapViewModel;
                if (retainedPresentation != null &&
                    string.Equals(
                        retainedPresentation.CurrentUser?.Id,
                        capturedLaunch.Owner.UserId,
                        StringComparison.Ordinal) &&
                    retainedPresentation.HasPendingCompletionPresentation)
                {
                    if (TryPublishExistingFlightMap(
                            capturedLaunch.MapOperation,
                            retainedPresentation))
                        return;
                    if (!IsFlightLaunchCurrent(capturedLaunch) ||
                        !ReferenceEquals(_flightMapViewModel, retainedPresentation))
                        return;
                }

                // The retained map is matched against the service's active flight id, not the
                // clicked flight's id.
                if (retainedPresentation != null &&
                    string.Equals(
                        retainedPresentation.CurrentUser?.Id,
                        capturedLaunch.Owner.UserId,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        retainedPresentation.ActiveFlight?.Id,
                        activeFlight.Id,
                        StringComparison.OrdinalIgnoreCase) &&
                    retainedPresentation.HasCommittedServiceOwnership)
                {
                    await retainedPresentation.ReloadActiveFlightAsync();
                    if (!IsFlightLaunchCurrent(capturedLaunch) ||
                        !ReferenceEquals(_flightMapViewModel, retainedPresentation))
                        return;

                    if (retainedPresentation.HasPendingCompletionPresentation)
                    {
                        if (TryPublishExistingFlightMap(
                                capturedLaunch.MapOperation,
                                retainedPresentation))
                            return;
                        if (!IsFlightLaunchCurrent(capturedLaunch) ||
                            !ReferenceEquals(_flightMapViewModel, retainedPresentation))
                            return;
                    }
                    if (string.Equals(
                            retainedPresentation.ActiveFlight?.Id,
                            activeFlight.Id,
                            StringComparison.OrdinalIgnoreCase) &&
                        retainedPresentation.HasActiveRoute &&
                        TryPublishExistingFlightMap(
                            capturedLaunch.MapOperation,
                            retainedPresentation))
                    {
                        return;
                    }
                    if (!IsFlightLaunchCurrent(capturedLaunch) ||
                        !ReferenceEquals(_flightMapViewModel, retainedPresentation))
                        return;

                    // After the retained map is reloaded and not reused, the active flight is
                    // queried again; it may now be null, which sends the launch to the board
                    // preview instead.
                    activeFlight = await _flightService.GetActiveFlightAsync(capturedLaunch.Owner.UserId);
                    if (!IsFlightLaunchCurrent(capturedLaunch)) return;
                }
            }

            if (activeFlight != null)
            {
                // Binding the active flight to this operation must succeed before a map is built
                // for it.
                if (!TryBindFlightOwner(
                        capturedLaunch.MapOperation,
                        activeFlight,
                        out var activeOwner))
                    return;

                candidate = CreateFlightMapViewModel();
                candidate.CurrentUser = activeOwner.User;
                await candidate.SetActiveFlightAsync(activeOwner.Flight);

                // The same post-await identity checks as the map path: the launch and owner are
                // still current, and the candidate holds the exact flight instance and owner user.
                if (!IsFlightLaunchCurrent(capturedLaunch) ||
                    !IsFlightOwnerCurrent(activeOwner) ||
                    !ReferenceEquals(candidate.ActiveFlight, activeOwner.Flight) ||
                    !string.Equals(
                        candidate.CurrentUser?.Id,
                        activeOwner.UserId,
                        StringComparison.Ordinal))
                {
                    return;
                }

                candidate.CurrentUser = activeOwner.User;

                var activeLaunch = new FlightLaunchBoundary(
                    capturedLaunch.MapOperation,
                    activeOwner);
                // The commit requires an active flight and checks the displaced map against this
                // owner; tracking resumes only when the commit succeeds.
                committed = await TryCommitFlightMapAsync(
                    activeLaunch,
                    candidate,
                    requireActiveFlight: true);
                if (committed) ResumeOwnedFlightTracking(activeLaunch, candidate);
            }
            else
            {
                // Preview path: SetBoardFlight is synchronous, so only the launch needs rechecking
                // before the commit.
                candidate = CreateFlightMapViewModel();
                candidate.CurrentUser = capturedLaunch.Owner.User;
                candidate.SetBoardFlight(capturedLaunch.Owner.Flight);

                if (!IsFlightLaunchCurrent(capturedLaunch)) return;

                // The captured launch's owner is the clicked flight, and no active flight is
                // required for a preview commit.
                committed = await TryCommitFlightMapAsync(
                    capturedLaunch,
                    candidate,
                    requireActiveFlight: false);
                // The board map is opened only if the committed candidate is still the one
                // displayed.
                if (committed && IsFlightMapDisplayCurrent(
                        capturedLaunch.MapOperation,
                        candidate))
                {
                    await candidate.OpenBoardFlightMapAsync();
                }
            }
        }
        catch (OperationCanceledException) when (!IsFlightLaunchCurrent(capturedLaunch))
        {
            return;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Melsavio] flight-board launch failed: {ex.Message}");
        }
        finally
        {
            if (!committed) candidate?.Dispose();
            if (enteredLaunchGate) _flightLaunchGate.Release();
        }
    }

    /// <summary>
    /// After a roster skip is committed, releases the map's hold on the skipped flight. It acts
    /// only when the published map belongs to the same user and shows that flight.
    /// </summary>
    internal async Task ReconcileCommittedRosterSkipAsync(string userId, string flightId)
    {
        // Requires a captured operation for the same user, ordinal match, and a non-blank flight
        // id; otherwise returns before entering the gate.
        if (!TryCaptureFlightMapOperation(out var operation) ||
            !string.Equals(operation.User.Id, userId, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(flightId))
            return;

        bool enteredLaunchGate = false;
        try
        {
            await _flightLaunchGate.WaitAsync(operation.Session.Token);
            enteredLaunchGate = true;
            if (!IsFlightMapOperationCurrent(operation)) return;
            var exactMap = _flightMapViewModel;
            // The flight id is matched case-insensitively; a missing map or a different user or
            // flight makes this a no-op.
            if (exactMap == null ||
                !string.Equals(exactMap.CurrentUser?.Id, operation.User.Id, StringComparison.Ordinal) ||
                !string.Equals(exactMap.ActiveFlight?.Id, flightId, StringComparison.OrdinalIgnoreCase))
                return;

            await exactMap.ReleaseSkippedFlightAsync(flightId);
            // Listeners are notified only if the operation is still current and the same map is
            // still published after the await.
            if (IsFlightMapOperationCurrent(operation) && ReferenceEquals(_flightMapViewModel, exactMap))
                NotifyFlightMapViewModelChanged();
        }
        catch (OperationCanceledException) when (!IsFlightMapOperationCurrent(operation))
        {
            // Cancellation after the operation went stale is expected and stays silent.
            return;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Melsavio] skipped-flight tracker cleanup failed: {ex.Message}");
        }
        finally
        {
            if (enteredLaunchGate) _flightLaunchGate.Release();
        }
    }

    private FlightMapViewModel CreateFlightMapViewModel()
    {
        // Part of the services come from fields and the rest are resolved on every call;
        // GetRequiredService throws when a service is not registered, which the callers' general
        // catch logs.
        return new FlightMapViewModel(
            _simConnectService,
            _flightService,
            _userService,
            _airlineService,
            _flightPerformanceService,
            _serviceProvider.GetRequiredService<IAviationWeatherService>(),
            _serviceProvider.GetRequiredService<ILiveFlightService>(),
            _serviceProvider.GetRequiredService<IAuthService>(),
            _serviceProvider.GetRequiredService<ISimBriefService>(),
            _serviceProvider.GetRequiredService<IFlightStageService>(),
            analyticsService: _analyticsService,
            careerAuthority: _careerAuthority);
    }

    /// <summary>
    /// Unpacks a launch boundary into its operation and owner for the full overload.
    /// </summary>
    private Task<bool> TryCommitFlightMapAsync(
        FlightLaunchBoundary launch,
        FlightMapViewModel candidate,
        bool requireActiveFlight,
        bool navigate = true)
    {
        return TryCommitFlightMapAsync(
            launch.MapOperation,
            launch.Owner,
            candidate,
            requireActiveFlight,
            navigate);
    }

    /// <summary>
    /// Reserves a lease for the candidate, starts its live session, then swaps it in as the
    /// published map under the session lock. Displaced models are disposed and notifications raised
    /// after the lock. Returns false without disposing the candidate; the callers do that.
    /// </summary>
    private async Task<bool> TryCommitFlightMapAsync(
        FlightMapOperationBoundary operation,
        FlightOwnerBoundary? exactFlightOwner,
        FlightMapViewModel candidate,
        bool requireActiveFlight,
        bool navigate)
    {
        var reservedPrevious = (FlightMapViewModel?)null;
        // reservedPrevious is passed by ref and may also be set by the first callback; it records
        // which published map to evict if the start fails.
        if (!TryReserveFlightMapLease(candidate, operation, exactFlightOwner, requireActiveFlight, ref reservedPrevious)) return false;
        // The first callback returns whether the candidate may take over from the current map; the
        // second reports whether the reservation and operation are still current. Both read shared
        // state only under _authenticatedSessionGate.
        var liveSession = await candidate.BeginCommittedLiveSessionAsync(
            operation.Session.Uid,
            operation.AuthSessionGeneration,
            () =>
            {
                lock (_authenticatedSessionGate)
                {
                    // A lost reservation refuses without recording a previous map, so nothing gets
                    // evicted on that account.
                    if (!ReferenceEquals(_flightMapLeaseReservation, candidate)) return false;
                    if (!IsFlightMapOperationCurrent(operation))
                    {
                        // A stale operation records the published map so the failure path can
                        // evict it.
                        reservedPrevious = _flightMapViewModel;
                        return false;
                    }
                    var previousMap = _flightMapViewModel;
                    // With no published map there is nothing to yield, so the takeover is allowed.
                    if (previousMap == null) return true;

                    // A true result from the previous map is treated as a rejection.
                    var rejected = previousMap.AcceptCommittedReplacementBoundary();

                    if (rejected ||
                        !IsFlightMapUploadStateCurrent(previousMap, operation))
                    {
                        rejected = true;
                    }
                    else if (exactFlightOwner != null)
                    {
                        // With an exact owner, the takeover is rejected only when the previous map
                        // shows a different flight. For example, "AB12" against owner "ab12"
                        // passes, and a previous map with no active flight always passes.
                        rejected = previousMap.ActiveFlight?.Id is { } liveRetainedFlightId &&
                            !string.Equals(
                                liveRetainedFlightId,
                                exactFlightOwner.FlightId,
                                StringComparison.OrdinalIgnoreCase);
                    }

                    if (!rejected) return true;

                    // The map that blocked the takeover is remembered for possible eviction.
                    reservedPrevious = previousMap;
                    return false;
                }
            },
            () =>
            {
                lock (_authenticatedSessionGate)
                {
                    return ReferenceEquals(_flightMapLeaseReservation, candidate) &&
                        IsFlightMapOperationCurrent(operation);
                }
            });
        if (liveSession != CommittedLiveSessionStartResult.Succeeded)
        {
            FlightMapViewModel? oldMapToDispose = null;
            ViewModelBase? vmToDispose = null;
            var removedReservedPresentation = false;
            var releasedPublicPresentation = false;

            lock (_authenticatedSessionGate)
            {
                if (ReferenceEquals(_flightMapLeaseReservation, candidate))
                    _flightMapLeaseReservation = null;

                // Only FailedAfterLifecycleClaim evicts the remembered map, and only while it is
                // still published; other failure results leave it in place.
                if (liveSession ==
                    CommittedLiveSessionStartResult.FailedAfterLifecycleClaim &&
                    reservedPrevious != null &&
                    ReferenceEquals(_flightMapViewModel, reservedPrevious))
                {
                    // The current view is cleared too when it is the same object as the evicted
                    // map.
                    oldMapToDispose = reservedPrevious;
                    _flightMapViewModel = null;
                    removedReservedPresentation = true;
                    if (ReferenceEquals(_currentViewModel, reservedPrevious))
                    {
                        vmToDispose = _currentViewModel;
                        _currentViewModel = null;
                        releasedPublicPresentation = true;
                    }
                }
            }

            // Events are detached and models disposed outside the lock.
            if (oldMapToDispose != null)
            {
                DetachFlightMapViewModelEvents(oldMapToDispose);
                oldMapToDispose.Dispose();
            }
            // vmToDispose is only ever the same object as oldMapToDispose here, so this reference
            // check keeps it from being disposed twice.
            if (vmToDispose is IDisposable dReserved &&
                !ReferenceEquals(vmToDispose, oldMapToDispose))
            {
                dReserved.Dispose();
            }

            // Property changes are raised after the lock so that handlers never run while it is
            // held.
            if (releasedPublicPresentation)
            {
                OnPropertyChanged(nameof(CurrentViewModel));
                OnPropertyChanged(nameof(ActiveEmailViewer));
            }
            if (removedReservedPresentation)
                NotifyFlightMapViewModelChanged();

            return false;
        }

        // These locals record decisions taken under the lock so that disposal and notifications
        // can happen after it.
        FlightMapViewModel? reservationToRelease = null;
        FlightMapViewModel? replacedMapToDispose = null;
        ViewModelBase? oldVmToDispose = null;
        var wroteVmLocked = false;
        var navigatedLocked = false;
        var changedPageLocked = false;
        var commitSucceeded = false;

        lock (_authenticatedSessionGate)
        {
            // The swap needs the reservation still held and the upload state current for this
            // operation.
            if (ReferenceEquals(_flightMapLeaseReservation, candidate) &&
                IsFlightMapUploadStateCurrent(operation))
            {
                // The displaced map is kept for disposal; the candidate's events are attached in
                // the same locked step that publishes it.
                replacedMapToDispose = _flightMapViewModel;
                _flightMapViewModel = candidate;
                AttachFlightMapViewModelEvents(candidate);
                wroteVmLocked = true;

                // Navigation replaces the current view and forces the page to "FlightMap",
                // flagging only the values that actually changed.
                if (navigate)
                {
                    oldVmToDispose = _currentViewModel;
                    if (!ReferenceEquals(_currentViewModel, candidate))
                    {
                        _currentViewModel = candidate;
                        navigatedLocked = true;
                    }
                    if (!string.Equals(_currentPage, "FlightMap", StringComparison.Ordinal))
                    {
                        _currentPage = "FlightMap";
                        changedPageLocked = true;
                    }
                }

                commitSucceeded = true;
                // Clearing the reservation ends the lease; the candidate is now the published map.
                _flightMapLeaseReservation = null;
            }
            else if (ReferenceEquals(_flightMapLeaseReservation, candidate))
            {
                // The reservation is still held but the upload state is stale: it is dropped, and
                // the remembered map is unpublished if it is still the current one.
                _flightMapLeaseReservation = null;
                // If both references are null this still passes, which only leads to a change
                // notification.
                if (ReferenceEquals(_flightMapViewModel, reservedPrevious))
                {
                    reservationToRelease = reservedPrevious;
                    if (reservationToRelease != null)
                        DetachFlightMapViewModelEvents(reservationToRelease);
                    _flightMapViewModel = null;
                    wroteVmLocked = true;
                    if (ReferenceEquals(_currentViewModel, reservationToRelease))
                    {
                        oldVmToDispose = _currentViewModel;
                        _currentViewModel = null;
                        navigatedLocked = true;
                    }
                }
            }
        }

        // The released map is disposed outside the lock, and never when it is the candidate
        // itself.
        if (reservationToRelease != null &&
            !ReferenceEquals(reservationToRelease, candidate))
        {
            reservationToRelease.Dispose();
        }

        // On failure only notifications are raised; the candidate is left for the caller to
        // dispose.
        if (!commitSucceeded)
        {
            if (navigatedLocked)
            {
                OnPropertyChanged(nameof(CurrentViewModel));
                OnPropertyChanged(nameof(ActiveEmailViewer));
            }
            if (wroteVmLocked)
                NotifyFlightMapViewModelChanged();
            return false;
        }

        // The replaced map and the old current view are disposed outside the lock, skipping the
        // candidate and anything already disposed.
        if (replacedMapToDispose != null && !ReferenceEquals(replacedMapToDispose, candidate))
        {
            DetachFlightMapViewModelEvents(replacedMapToDispose);
            replacedMapToDispose.Dispose();
        }
        if (oldVmToDispose is IDisposable dOld &&
            !ReferenceEquals(oldVmToDispose, replacedMapToDispose) &&
            !ReferenceEquals(oldVmToDispose, candidate))
        {
            dOld.Dispose();
        }

        if (navigatedLocked)
        {
            OnPropertyChanged(nameof(CurrentViewModel));
            OnPropertyChanged(nameof(ActiveEmailViewer));
        }
        // The page notification is forced, and the flight-map notification comes last.
        if (changedPageLocked) NotifyCurrentPageChanged(force: true);
        if (wroteVmLocked) NotifyFlightMapViewModelChanged();

        bool activateServices = false;
        lock (_authenticatedSessionGate)
        {
            // Services start only if the candidate is still published, the operation is current
            // and any exact owner is still current.
            activateServices =
                ReferenceEquals(_flightMapViewModel, candidate) &&
                IsFlightMapOperationCurrent(operation) &&
                (exactFlightOwner == null ||
                 IsFlightOwnerCurrent(exactFlightOwner));
        }
        if (activateServices)
            candidate.ActivateCommittedFlightServices();
        // True means the swap happened, even if services were not started.
        return true;
    }

    public bool IsFinalizing
    {
        get => _isFinalizing;
        set => SetProperty(ref _isFinalizing, value);
    }

    /// <summary>
    /// Writes the message to the console, then appends it with a UTC "u" timestamp to logs/nav.log
    /// under AppPaths.Root. The directory is created on demand and any file error is ignored.
    /// </summary>
    private void LogToFile(string message)
    {
        Console.WriteLine($"[Melsavio] {message}");
        try
        {
            var logPath = Path.Combine(Melsavio.Services.AppPaths.Root, "logs");
            Directory.CreateDirectory(logPath);
            var file = Path.Combine(logPath, "nav.log");
            File.AppendAllText(file, $"[{DateTime.UtcNow:u}] {message}{Environment.NewLine}");
        }
        catch { /* Ignore file logging errors */ }
    }

    /// <summary>
    /// Awards the completed flight, refreshes state and shows the dashboard. Returns true only when
    /// the dashboard was shown; stale completions, a still-pending award and exceptions all return
    /// false.
    /// </summary>
    private async Task<bool> NavigateToHistoryAfterAwardAsync(
        FlightCompletionBoundary completion, int finalXP, decimal moneyBonus, double gradePercent)
    {
        if (!IsFlightCompletionCurrent(completion))
            return false;

        // IsFinalizing stays set for the whole award, and the finally block clears it.
        completion.Map.IsFinalizing = true;
        LogToFile($"Award Started: flightId={completion.FlightId}, finalXP={finalXP}, moneyBonus={moneyBonus}");
        try
        {
            // Item1 of the award result is logged as the awarded XP.
            var awarded = await _flightService.AwardFlightOutcomeAsync(
                completion.FlightId, finalXP, moneyBonus, gradePercent);
            if (!IsFlightCompletionCurrent(completion))
                return false;
            var updatedFlight = await _flightService.GetFlightAsync(completion.FlightId);
            if (!IsFlightCompletionCurrent(completion))
                return false;

            LogToFile($"Award Finished: flightId={completion.FlightId}, awardedXP={awarded.Item1}, TotalXP={updatedFlight?.TotalXP}, IsAwarded={updatedFlight?.IsAwarded}");
            // Navigation needs a fetched flight that is awarded with no reward credit pending. Its
            // id must match ordinally, and its trimmed user id must match the completion's user.
            if (updatedFlight?.IsAwarded != true ||
                updatedFlight.RewardCreditPending ||
                !string.Equals(updatedFlight.Id, completion.FlightId, StringComparison.Ordinal) ||
                !string.Equals(updatedFlight.UserId?.Trim(), completion.UserId, StringComparison.Ordinal))
            {
                LogToFile($"Award Still Pending: flightId={completion.FlightId}");
                return false;
            }

            LogToFile("Refresh Started");
            await RefreshAfterFlightCompletion(completion);
            if (!IsFlightCompletionCurrent(completion))
                return false;
            LogToFile($"Refresh Finished: CurrentXP={completion.User.CurrentXP}");

            LogToFile("Post-flight Navigation: Dashboard");
            if (!IsFlightCompletionCurrent(completion))
                return false;
            ShowDashboard();
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions go only to the log file, and the method returns false.
            LogToFile($"Navigation Error: flightId={completion.FlightId}, {ex.Message}");
            return false;
        }
        finally
        {
            lock (_authenticatedSessionGate)
            {
                // The flag is cleared only if no newer completion started and the same map is
                // still published, so a later finalization keeps its own flag.
                if (_flightCompletionGeneration == completion.Generation &&
                    ReferenceEquals(_flightMapViewModel, completion.Map))
                {
                    completion.Map.IsFinalizing = false;
                }
            }
        }
    }

    private void ShowProfile()
    {
        ShowProfile(false);
    }

    private void ShowProfile(bool openCountryPassport)
    {
        // Fire-and-forget; ShowProfileAsync catches its own exceptions.
        _ = ShowProfileAsync(openCountryPassport);
    }

    private async Task ShowProfileAsync(
        bool openCountryPassport,
        MilestoneDestination? milestone = null,
        string? countryCode = null)
    {
        try
        {
            // Every handler below closes over this user and session pair, so its actions are
            // ignored after a sign-out or a user change.
            if (!TryCaptureCurrentAuthenticatedCareer(out var pageUser, out var pageSession))
                return;
            LogToFile("Profile navigation started");
            var viewModel = new ProfileViewModel(
                _userService,
                _airlineService,
                _flightService,
                _emailService,
                _airlineLogoService,
                _careerAuthority);

            // The profile's email viewer may be null, so its handlers are wired only when it
            // exists.
            if (viewModel.EmailViewer != null)
            {
                var viewerVm = viewModel.EmailViewer;
                viewerVm.OfferAccepted += (s, offerId) => _ = AcceptOfferAndCelebrateAsync(offerId, viewerVm, pageUser, pageSession);
                viewerVm.OfferRejected += (s, offerId) => _ = RejectOfferAsync(offerId, pageSession, pageUser, viewerVm);
                viewerVm.NetworkingRetryRequested += (s, airlineId) => _ = RetryEmailNetworkingAsync(airlineId, pageSession, pageUser, viewerVm);
                viewerVm.StoreRequested += (_, cat) => { if (IsAuthenticatedUserOperationCurrent(pageSession, pageUser)) ShowStore(cat); };
            }

            viewModel.StoreRequested += category => { if (IsAuthenticatedUserOperationCurrent(pageSession, pageUser)) ShowStore(category); };

            // The empty page is shown before the user data loads, so navigation is immediate.
            CurrentViewModel = viewModel;
            CurrentPage = "Profile";
            LogToFile("Profile page shell displayed");

            await viewModel.SetCurrentUserAsync(pageUser);
            // Stops if the session changed or the user navigated away while the data was loading.
            if (!IsAuthenticatedUserOperationCurrent(pageSession, pageUser) ||
                !ReferenceEquals(CurrentViewModel, viewModel))
            {
                return;
            }
            if (openCountryPassport)
            {
                viewModel.OpenCountryPassport();
                // countryCode may be null and is passed through as is.
                viewModel.CountryPassport.OpenCountry(countryCode);
            }
            // Opens the mastery or the rank view when a milestone destination was given.
            if (milestone == MilestoneDestination.Mastery)
                viewModel.ShowMasteryCommand.Execute(null);
            if (milestone == MilestoneDestination.Rank)
                viewModel.ShowLevelingCommand.Execute(null);
            LogToFile("Profile page hydrated");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Melsavio] Profile page failed: {ex}");
            LogToFile($"Profile page failed: {ex}");
        }
    }

    /// <summary>
    /// Builds and shows the inbox synchronously, with its viewer handlers scoped to the captured
    /// user and session. Exceptions are caught and not logged.
    /// </summary>
    private void ShowInbox()
    {
        try
        {
            if (!TryCaptureCurrentAuthenticatedCareer(out var pageUser, out var pageSession))
                return;
            var viewModel = new InboxViewModel(
                _emailService,
                _airlineLogoService,
                _serviceProvider.GetRequiredService<ICareerService>(),
                _serviceProvider.GetRequiredService<IAirlineService>(),
                _serviceProvider.GetRequiredService<RoutesModalViewModel>());
            viewModel.SetCurrentUser(pageUser);
            // A job change refreshes CurrentUser only while this user and session are still
            // current.
            viewModel.JobChanged += (_, _) => OnInboxJobChanged(pageUser, pageSession);

            var viewerVm = viewModel.EmailViewer;
            viewerVm.OfferAccepted += (s, offerId) => _ = AcceptOfferAndCelebrateAsync(offerId, viewerVm, pageUser, pageSession);
            viewerVm.OfferRejected += (s, offerId) => _ = RejectOfferAsync(offerId, pageSession, pageUser, viewerVm);
            viewerVm.NetworkingRetryRequested += (s, airlineId) => _ = RetryEmailNetworkingAsync(airlineId, pageSession, pageUser, viewerVm);
            viewerVm.StoreRequested += (_, cat) => { if (IsAuthenticatedUserOperationCurrent(pageSession, pageUser)) ShowStore(cat); };
            CurrentViewModel = viewModel;
            CurrentPage = "Inbox";
        }
        catch (Exception) { }
    }

    private void OnInboxJobChanged(
        User ownerUser,
        AuthenticatedSessionBoundary ownerSession)
    {
        // The check runs when the posted action executes on the UI thread, not when it is posted.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (IsAuthenticatedUserOperationCurrent(ownerSession, ownerUser))
                OnPropertyChanged(nameof(CurrentUser));
        });
    }

    /// <summary>
    /// Captures the current career first; with no authenticated career it returns a completed task
    /// and accepts nothing.
    /// </summary>
    public Task AcceptOfferAndCelebrateAsync(string offerId, EmailViewerViewModel? sourceViewer = null)
    {
        if (!TryCaptureCurrentAuthenticatedCareer(out var operationUser, out var session))
            return Task.CompletedTask;

        return AcceptOfferAndCelebrateAsync(offerId, sourceViewer, operationUser, session);
    }
}
