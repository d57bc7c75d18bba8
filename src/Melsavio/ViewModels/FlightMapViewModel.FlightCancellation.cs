/*
 * Cancels, skips or clears the active flight and returns the map view model to the schedule board.
 * Each path takes a snapshot of `_liveLease` and re-checks it with `OwnsLiveLease` after awaits,
 * so a lease that changed mid-operation stops further UI changes. Service teardown runs
 * synchronously inside `TryRunCommittedServiceAction`: pausing SimConnect tracking, abandoning
 * grading and restarting stages. After that, grading is flushed, live presence is removed, local
 * progress fields are reset and the board is refilled. Cancelling and stale clearing run inside
 * the shared `FlightUpdateSafety` flight-operation scope, and fresh-start ground rejection is kept
 * from running twice at once by an interlocked flag.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.Services.MissionAudio;
using Melsavio.Services.Weather;
using Microsoft.FlightSimulator.SimConnect;
using Velopack;
using Velopack.Sources;

namespace Melsavio.ViewModels;

public partial class FlightMapViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Cancels the active flight by resetting it to scheduled on the server, then tears down local
    /// tracking and opens the next scheduled leg on the board.
    /// </summary>
    private async Task ExecuteCancelFlightAsync()
    {
        var flight = ActiveFlight;
        if (flight == null || CurrentUser == null)
        {
            return;
        }
        // A flight awaiting settlement is never cancelled here; only a status message is shown.
        if (CareerAuthorityService.IsPendingSettlement(flight))
        {
            FlightStatus = "Flight verification is pending. Your reward receipt is protected.";
            return;
        }
        // Recovery-only flights skip lease ownership and service teardown and go straight to the
        // stale-release path.
        if (flight.AuthorityRecoveryOnly)
        {
            await ClearStaleActiveFlightAsync(CurrentUser.Id, flight);
            return;
        }
        // Snapshot of the lease; every later ownership check compares against this value, not the
        // current field.
        var liveLease = _liveLease;
        if (!OwnsLiveLease(liveLease))
        {
            return;
        }

        // Assigned inside the lambda below. If it is still null after the call, the lambda did not
        // reach the reset, and this is treated like lost ownership.
        Task<bool>? resetTask = null;
        try
        {
            using (FlightUpdateSafety.Shared.EnterFlightOperation())
            {
                FlightStatus = "Cancelling secure flight data...";
                if (!TryRunCommittedServiceAction(() =>
                {
                    _simConnectService.PauseFlightTrackingForRestart();
                    _flightPerformanceService.AbandonGrading(flight.Id);
                    _flightStageService.Restart();
                    resetTask = _flightService.ResetFlightToScheduledAsync(flight.Id, _lifecycleOwnerToken, _activeFlightLifecycleRevision);
                }) || resetTask == null)
                {
                    throw new InvalidOperationException("Melsavio no longer owns this active flight.");
                }

                // The reset task is started inside the synchronous action but awaited here,
                // outside it.
                var cleared = await resetTask;
                if (!cleared)
                {
                    throw new InvalidOperationException("Melsavio could not cancel the secure flight attempt.");
                }

                // After the server reset, losing the lease just stops; the flight is already
                // scheduled again server-side.
                if (!OwnsLiveLease(liveLease))
                {
                    return;
                }

                // Abandons grading again after the reset succeeded; unlike the first attempt, a
                // false result here does not abort the cancel.
                TryRunCommittedServiceAction(() => _flightPerformanceService.AbandonGrading(flight.Id));
                // `queued` only decides whether the closing success message is written at the end.
                var queued = await FlushGradingTransitionAsync("Flight cancelled.");
                if (!OwnsLiveLease(liveLease))
                {
                    return;
                }

                // Presence removal failures are swallowed so local cleanup still runs.
                try
                {
                    await _liveService.RemovePresenceAsync(liveLease);
                }
                catch
                {
                }

                // Same reset sequence as in skip and fresh-start handling; keep the three in step
                // when adding flight-progress fields.
                _lastGradingHudJson = string.Empty;
                GradingHudJson = string.Empty;
                ResetFlightProgress();
                ResetAircraftMatchTracking();
                _flightTimerInitialized = false;
                _coverageTakeoffMarked = false;
                _dataPacketsReceived = 0;
                _routeDrawn = false;
                try
                {
                    _flightMapView?.ClearTrail();
                }
                catch
                {
                }

                ClearActiveFlightState();

                // After clearing, the first flight with Scheduled status in schedule order goes to
                // the board; a null schedule or no scheduled flight sets the board to null and
                // opens no map.
                var schedule = await _flightService.GetCurrentScheduleAsync(CurrentUser.Id);
                if (!OwnsLiveLease(liveLease))
                {
                    return;
                }

                var candidate = schedule?.Flights?.FirstOrDefault(item => item.Status == Melsavio.Models.FlightStatus.Scheduled);
                SetBoardFlight(candidate);
                if (candidate is not null)
                {
                    await OpenBoardFlightMapAsync();
                }

                if (queued)
                {
                    FlightStatus = "Flight cancelled. This leg is ready to fly again.";
                }
            }
        }
        catch (Exception ex)
        {
            // Grading is abandoned again only if this lease is still held and the same flight is
            // still active. If another flight became active in the meantime, its grading is left
            // alone.
            if (OwnsLiveLease(liveLease) && ActiveFlight?.Id == flight.Id)
            {
                try
                {
                    TryRunCommittedServiceAction(() => _flightPerformanceService.AbandonGrading(flight.Id));
                }
                catch
                {
                }
            }

            Console.Error.WriteLine($"[Melsavio] cancel flight failed: {ex}");
            FlightStatus = $"Flight not cancelled: {ex.Message}";
        }
    }

    /// <summary>
    /// Releases a server flight marked recovery-only for this user, then refills the board the same
    /// way cancel does.
    /// </summary>
    internal async Task ClearStaleActiveFlightAsync(string userId, Flight? flight)
    {
        try
        {
            using (FlightUpdateSafety.Shared.EnterFlightOperation())
            {
                FlightStatus = "Clearing stale server flight...";
                // A false result is turned into an exception so the catch below handles it like
                // any other failure.
                if (!await _flightService.ReleaseRecoveryOnlyActiveFlightAsync(userId, flight!.Id))
                {
                    throw new InvalidOperationException("Melsavio could not identify the stale server flight safely.");
                }

                ClearActiveFlightState();
                var schedule = await _flightService.GetCurrentScheduleAsync(userId);
                var candidate = schedule?.Flights?.FirstOrDefault(item => item.Status == Melsavio.Models.FlightStatus.Scheduled);
                SetBoardFlight(candidate);
                if (candidate is not null)
                {
                    await OpenBoardFlightMapAsync();
                }

                FlightStatus = "Stale server flight cleared. You can start a flight now.";
            }
        }
        catch (Exception releaseEx)
        {
            // An active-flight conflict is given to conflict recovery first; if that handles it,
            // no error status is shown.
            if (await TryRecoverActiveFlightConflictAsync(releaseEx))
            {
                return;
            }

            Console.Error.WriteLine($"[Melsavio] stale server flight release failed: {releaseEx}");
            // The ambiguous-repair backend code gets a fixed explanatory message; any other
            // exception shows its own message.
            FlightStatus = releaseEx is MelsavioBackendException repairBusy
                && repairBusy.HasCode("active_flight_repair_ambiguous")
                ? "Melsavio found more than one possible stale server record and did not guess. Please contact support so we can clear the account safely."
                : $"Stale flight not cleared: {releaseEx.Message}";
        }
    }

    /// <summary>
    /// Applies a server rejection of a fresh start on the ground. It resets the flight through the
    /// flight service, clears local state and shows a block naming the departure airport.
    /// </summary>
    private async Task HandleFreshStartGroundRejectionAsync(
        string userId,
        string localFlightId,
        string flightAttemptId,
        string telemetryGeneration,
        string expectedDeparture,
        string message,
        bool requireCommittedOwnership)
    {
        // `Exchange` sets the flag to 1 and returns the old value, so a call that overlaps a
        // running one sees 1 and returns at once.
        if (_disposed || Interlocked.Exchange(ref _freshStartGroundRejectionInProgress, 1) != 0)
        {
            return;
        }

        try
        {
            var liveLease = _liveLease;
            // Only when committed ownership is required are retained services quiesced and
            // presence removed before the server call.
            if (requireCommittedOwnership)
            {
                await QuiesceRetainedFlightServicesForReconciliationAsync(stageControllerAlreadyResetForCurrentStartedFlight: false);

                try
                {
                    await _liveService.RemovePresenceAsync(liveLease);
                }
                catch
                {
                }
            }

            var schedule = await _flightService.HandleFreshStartGroundRejectionAsync(
                userId,
                localFlightId,
                flightAttemptId,
                telemetryGeneration,
                false);

            // Re-checks disposal and, when required, the lease after the server round trip.
            if (_disposed || (requireCommittedOwnership && !OwnsLiveLease(liveLease)))
            {
                return;
            }

            var current = ActiveFlight;
            // Skips the UI reset unless the event still matches this session. User ids are
            // compared trimmed and ordinal, the flight id ignoring case, and the attempt id and
            // telemetry generation only when the active flight has them. With no active flight,
            // only the user check applies.
            if (!string.Equals(CurrentUser?.Id?.Trim(), userId?.Trim(), StringComparison.Ordinal)
                || (current is not null
                    && (!string.Equals(current.Id, localFlightId, StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrWhiteSpace(current.AuthorityFlightAttemptId)
                            && !string.Equals(current.AuthorityFlightAttemptId, flightAttemptId, StringComparison.Ordinal))
                        || (!string.IsNullOrWhiteSpace(current.AuthorityTelemetryGeneration)
                            && !string.Equals(current.AuthorityTelemetryGeneration, telemetryGeneration, StringComparison.Ordinal)))))
            {
                return;
            }

            ForceCloseFlightActionConfirmation();
            _lastGradingHudJson = string.Empty;
            GradingHudJson = string.Empty;
            ResetFlightProgress();
            ResetAircraftMatchTracking();
            _flightTimerInitialized = false;
            _coverageTakeoffMarked = false;
            _dataPacketsReceived = 0;
            _routeDrawn = false;
            try
            {
                _flightMapView?.ClearTrail();
            }
            catch
            {
            }

            ClearActiveFlightState();

            // Prefers the rejected flight by id from the returned schedule, else the first
            // Scheduled flight.
            var updatedFlight = schedule?.Flights?
                                    .FirstOrDefault(item => string.Equals(item.Id, localFlightId, StringComparison.OrdinalIgnoreCase))
                                ?? schedule?.Flights?.FirstOrDefault(item => item.Status == Melsavio.Models.FlightStatus.Scheduled);
            SetBoardFlight(updatedFlight);
            if (updatedFlight is not null)
            {
                await OpenBoardFlightMapAsync();
            }

            // Checked again because opening the board map awaited.
            if (_disposed || (requireCommittedOwnership && !OwnsLiveLease(liveLease)))
            {
                return;
            }

            // Falls back to the expected departure passed in when the schedule yielded no flight.
            ShowAuthorityFreshStartGroundBlock(
                updatedFlight?.DepartureAirport ?? expectedDeparture,
                message);
        }
        finally
        {
            // Cleared in finally so an exception does not block later rejections forever.
            Interlocked.Exchange(ref _freshStartGroundRejectionInProgress, 0);
        }
    }

    /// <summary>
    /// Skips the active flight without a server reset call and leaves the board empty instead of
    /// loading the next leg.
    /// </summary>
    private async Task SkipFlightAsync(string flightId)
    {
        var liveLease = _liveLease;
        if (string.IsNullOrWhiteSpace(flightId) || !OwnsLiveLease(liveLease))
        {
            return;
        }

        var released = false;
        // `released` becomes true only when the active flight id matches `flightId`, ignoring
        // case; otherwise the skip ends silently.
        if (!TryRunCommittedServiceAction(() =>
        {
            if (!string.Equals(ActiveFlight?.Id, flightId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _simConnectService.PauseFlightTrackingForRestart();
            _flightPerformanceService.AbandonGrading(flightId);
            _flightStageService.Restart();
            released = true;
        }) || !released)
        {
            return;
        }

        // Flush and presence removal both run before the lease is re-checked.
        var queued = await FlushGradingTransitionAsync("Flight skipped.");
        try
        {
            await _liveService.RemovePresenceAsync(liveLease);
        }
        catch
        {
        }

        if (!OwnsLiveLease(liveLease))
        {
            return;
        }

        _lastGradingHudJson = string.Empty;
        GradingHudJson = string.Empty;
        ResetFlightProgress();
        ResetAircraftMatchTracking();
        _flightTimerInitialized = false;
        _coverageTakeoffMarked = false;
        _dataPacketsReceived = 0;
        _routeDrawn = false;
        try
        {
            _flightMapView?.ClearTrail();
        }
        catch
        {
        }

        ClearActiveFlightState();
        SetBoardFlight(null);
        // The skipped message is set only when the grading transition reported queued.
        if (queued)
        {
            FlightStatus = "Flight skipped.";
        }
    }
}
