/*
 * Starts a flight on the map view model. HandleFlightStartedAsync sends recovery-only flights down
 * a reduced path that shows the flight without claiming it. Other flights are confirmed with the
 * authority first, and per-flight state is reset when the flight's identity changes. A live start,
 * one entered with a valid lease, must still own that same lease after each await: it claims an
 * exact lifecycle revision, commits the flight, then activates services, and it rolls back the
 * committed flight if any later step fails. Failures from the map view are swallowed throughout,
 * so rendering problems never abort a start.
 */
using Melsavio.Models;
using Melsavio.Services;
using System.Linq;

namespace Melsavio.ViewModels
{
    /// <summary>
    /// Immutable snapshot of position, instrument and flight-label values; record equality compares
    /// all twelve fields.
    /// </summary>
    internal sealed record FlightMapRenderFrame(
        double Latitude,
        double Longitude,
        double Altitude,
        double Speed,
        double Heading,
        string FlightNumber,
        string TimeToDestination,
        double WindDirection,
        double WindSpeed,
        double OutsideAirTemperature,
        double VerticalSpeed,
        double FuelPercent);

    public partial class FlightMapViewModel : ViewModelBase, IDisposable
    {
        private async Task HandleFlightStartedAsync(Flight flight)
        {
            // Recovery-only flights skip the authority confirmation, the lifecycle claim and the
            // lease checks entirely.
            if (flight.AuthorityRecoveryOnly)
            {
                await SetRecoveryOnlyActiveFlightAsync(flight);
                return;
            }

            // The lease is captured once, and every ownership check below compares against this
            // snapshot, so a lease replaced during any await fails the start instead of being
            // adopted.
            LiveFlightLease leaseBeforeStart = _liveLease;
            bool liveStartRequest = leaseBeforeStart.IsValid;
            // Marks the point after which ActiveFlight has been replaced; the catch block uses it
            // to decide whether there is committed state to undo.
            bool flightDataActivationCommitted = false;
            try
            {
                // Replaces the incoming flight with the authority's version; a failure here sets
                // the status and rethrows before any view-model state has changed.
                flight = await EnsureAuthoritativeFlightStartAsync(flight);
            }
            catch (Exception ensureError)
            {
                FlightStatus = $"Flight not started: {ensureError.Message}";
                throw;
            }

            try
            {
                // Resets when the Ids differ ignoring case (including when no flight is active),
                // or when the Id matches but the recovery key differs. For example, the same Id
                // with a new recovery key still resets.
                if (!string.Equals(
                        _activeFlight?.Id,
                        flight.Id,
                        StringComparison.OrdinalIgnoreCase)
                    || (_activeFlight != null
                        && RecoveryKey(_activeFlight) != RecoveryKey(flight)))
                {
                    CancelDeferredAuthoritativeTrackingStart();
                    ResetSavedFlightRecovery();
                    _activeFlightLifecycleRevision = 0;
                    _activeFlightLifecycleId = string.Empty;
                    IsFlightActive = false;
                    ResetLiveTelemetryState();
                    ResetFlightProgress();
                    _flightTimerInitialized = false;
                    _coverageTakeoffMarked = false;
                    _dataPacketsReceived = 0;
                    _routeDrawn = false;
                    try
                    {
                        _flightMapView?.ClearTrail();
                        _flightMapView?.ClearAircraftMarker();
                    }
                    catch { }
                }

                // A null UserId is looked up as an empty string rather than skipped, so
                // CurrentUser may become null.
                var user = await _userService.GetUserAsync(flight.UserId ?? "");
                CurrentUser = user;
                if (liveStartRequest)
                {
                    // A live start needs a loaded user, a non-blank owner token and the lease
                    // captured at entry; any one missing aborts before the server is contacted.
                    if (CurrentUser == null
                        || string.IsNullOrWhiteSpace(_lifecycleOwnerToken)
                        || !OwnsLiveLease(leaseBeforeStart))
                    {
                        throw new InvalidOperationException(
                            "Melsavio lost ownership before it could secure flight tracking. Try Start again.");
                    }

                    // A null result means the claim was refused.
                    long? exactSessionRevision = await _flightService.ClaimFlightLifecycleAsync(
                        CurrentUser.Id,
                        flight.Id,
                        _lifecycleOwnerToken);
                    // Ownership is re-checked after the await because the lease can change while
                    // the claim is in flight.
                    if (!OwnsLiveLease(leaseBeforeStart) || !exactSessionRevision.HasValue)
                    {
                        throw new InvalidOperationException(
                            "Melsavio could not secure this flight's exact tracking session. Try Start again.");
                    }

                    // Only live starts record the claimed revision and Id.
                    _activeFlightLifecycleRevision = exactSessionRevision.Value;
                    _activeFlightLifecycleId = flight.Id;
                }

                ActiveFlight = flight;
                ResetPreflightMapState(true);
                // From here on, a failing live start must undo the flight it installed.
                flightDataActivationCommitted = true;
                SetSimBriefRoutePresentation(flight.SimBriefRouteJson, flight.SimBriefGeneratedUtc, false);
                ResetAircraftMatchTracking();
                _routeDrawn = false; // Reset so it can be drawn fresh

                FlightNumber = flight.FlightNumber;
                DepartureAirport = flight.DepartureAirport;
                ArrivalAirport = flight.ArrivalAirport;

                // Seed map with the departure airport.
                try
                {
                    // Matches the departure code against either the ICAO or IATA code, ignoring
                    // case; no match leaves the previous coordinates in place.
                    var depApt = Models.Airport.GetMajorAirports().FirstOrDefault(
                        a => string.Equals(a.IcaoCode, flight.DepartureAirport, StringComparison.OrdinalIgnoreCase)
                          || string.Equals(a.IataCode, flight.DepartureAirport, StringComparison.OrdinalIgnoreCase));
                    if (depApt != null)
                    {
                        _currentLatitude = depApt.Latitude;
                        _currentLongitude = depApt.Longitude;
                        OnPropertyChanged(nameof(CurrentLatitude));
                        OnPropertyChanged(nameof(CurrentLongitude));
                    }
                }
                catch { }

                FlightStatus = $"Flight {flight.FlightNumber} - Ready for departure";
                OnPropertyChanged(nameof(FlightBannerStatus));

                try
                {
                    _flightMapView?.SetInitialOverlay(flight.FlightNumber);
                }
                catch { }

                if (liveStartRequest)
                {
                    // The short-circuit means services are never activated once the lease has been
                    // lost.
                    if (!OwnsLiveLease(leaseBeforeStart) || !ActivateCommittedFlightServices())
                    {
                        throw new InvalidOperationException(
                            "Melsavio could not activate secure grading for this flight. Try Start again.");
                    }
                }

                _routeDrawn = false;
                OnPropertyChanged(nameof(RouteDisplay));
                OnPropertyChanged(nameof(FlightNumber));
                OnPropertyChanged(nameof(DepartureAirport));
                OnPropertyChanged(nameof(ArrivalAirport));
                QueueMissingSimBriefRouteAutoSync(flight);
            }
            catch (Exception startError)
            {
                // A failed live start clears the flight state it already committed.
                if (liveStartRequest
                    && flightDataActivationCommitted
                    && string.Equals(
                        ActiveFlight?.Id,
                        flight.Id,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Cleanup runs only if ActiveFlight is still this flight, so a flight
                    // installed by a later start is not wiped; non-live starts keep their
                    // committed state.
                    ClearActiveFlightState();
                }

                Console.Error.WriteLine($"[Melsavio] flight setup failed: {startError}");
                FlightStatus = $"Error setting up flight: {startError.Message}";
                throw;
            }
        }

        /// <summary>
        /// Shows a flight that must be cleared without treating it as live: no lifecycle is claimed
        /// and IsFlightActive is not set.
        /// </summary>
        private async Task SetRecoveryOnlyActiveFlightAsync(Flight flight)
        {
            // Retained services are quiesced before the state they read is reset.
            await QuiesceRetainedFlightServicesForReconciliationAsync(false);
            _activeFlightLifecycleRevision = 0;
            _activeFlightLifecycleId = string.Empty;
            ResetLiveTelemetryState();
            ResetFlightProgress();
            ResetAircraftMatchTracking();
            ResetSavedFlightRecovery();
            _flightTimerInitialized = false;
            _coverageTakeoffMarked = false;
            _dataPacketsReceived = 0;
            _routeDrawn = false;
            // Passing null clears any SimBrief route left from the previous flight.
            SetSimBriefRoutePresentation(null, null, false);

            try
            {
                _flightMapView?.ClearTrail();
                _flightMapView?.ClearAircraftMarker();
            }
            catch { }

            ActiveFlight = flight;
            var user = await _userService.GetUserAsync(flight.UserId ?? string.Empty);
            CurrentUser = user;
            FlightNumber = flight.FlightNumber;
            DepartureAirport = flight.DepartureAirport;
            ArrivalAirport = flight.ArrivalAirport;
            // A just-abandoned row must not become the signed-in
            // pilot's new frontmost blocker.
            ClearFreshStartBlock();
            // Picks the message from whether the flight's active receipt has expired; both
            // messages tell the pilot the flight must be cleared first.
            FlightStatus = flight.AuthorityActiveReceiptExpired
                ? "An expired server flight must be cleared before another flight can start."
                : "A stale server flight must be cleared before another flight can start.";
            OnPropertyChanged(nameof(RouteDisplay));
            OnPropertyChanged(nameof(FlightBannerStatus));
            OnPropertyChanged(nameof(FlightNumber));
            OnPropertyChanged(nameof(DepartureAirport));
            OnPropertyChanged(nameof(ArrivalAirport));
        }
    }

    /// <summary>
    /// Result of a departure-location check: a status plus an optional current airport.
    /// </summary>
    internal readonly record struct DepartureLocationCheck(DepartureLocationStatus Status, string? CurrentAirport);

    /// <summary>
    /// Event data for a completed flight, carrying the completion receipt and, when supplied, a
    /// preview of the recorded flight (null by default).
    /// </summary>
    public sealed class FlightCompletionReceiptEventArgs : EventArgs
    {
        public FlightCompletionReceiptEventArgs(
            FlightCompletionReceipt receipt,
            FlightRecoveryPreview? recordedFlight = null)
        {
            Receipt = receipt;
            RecordedFlight = recordedFlight;
        }

        public FlightCompletionReceipt Receipt { get; }
        public FlightRecoveryPreview? RecordedFlight { get; }
    }
}
