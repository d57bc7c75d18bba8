/*
 * Builds SimBrief dispatch URLs and reacts to SimConnect events for the flight map view model.
 * Telemetry, connection, start, end and property-change callbacks share a set of guards: the
 * saved-flight recovery gate, a restart flag read with Volatile.Read, and ownership of services,
 * the live lease and the active flight. Service mutations run inside TryRunCommittedServiceAction,
 * and UI-bound updates are posted to the Avalonia dispatcher. Completion registers a receipt,
 * raises FlightCompleted and then checks sealing; any unsealed or unregistered outcome hands the
 * simulator completion back for retry. Static helpers resolve SimBrief identity and aircraft
 * types, match a leg to a position by great-circle distance, and turn emoji flags into country
 * codes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.Views;

namespace Melsavio.ViewModels;

public partial class FlightMapViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Data comes from activeFlight when present, otherwise from live telemetry with fixed fallback
    /// values. The result is an empty string when the route or aircraft is not allowed, when no
    /// SimBrief type resolves, or when anything throws. utcNow is supplied by the caller, so the
    /// departure time in the URL depends only on the arguments.
    /// </summary>
    internal static string BuildSimBriefUrl(
        Models.Flight? activeFlight,
        FlightData? currentFlightData,
        string? fallbackFlightNumber,
        string? fallbackDepartureAirport,
        string? fallbackArrivalAirport,
        string? simBriefAlias,
        DateTime utcNow)
    {
        try
        {
            var baseUrl = "https://dispatch.simbrief.com/options/custom";

            var query = new List<string>();
            var flightNum = "";
            var origin = "";
            var destination = "";
            var aircraftType = "";
            // Default departure time, used only if neither a flight nor telemetry is given; then
            // every route field stays empty.
            DateTime departureUtc = ResolveSimBriefDepartureUtc(null, utcNow);
            TimeSpan scheduledDuration = TimeSpan.Zero;

            if (activeFlight is not null)
            {
                // A disallowed airline, route or aircraft combination yields no URL at all rather
                // than a partial plan.
                if (!AirlineFleets.IsRouteAircraftAllowed(
                        activeFlight.AirlineId,
                        null,
                        activeFlight.DepartureAirport,
                        activeFlight.ArrivalAirport,
                        activeFlight.AircraftType))
                {
                    return string.Empty;
                }

                flightNum = activeFlight.FlightNumber;
                origin = activeFlight.DepartureAirport;
                destination = activeFlight.ArrivalAirport;
                aircraftType = activeFlight.AircraftType;
                departureUtc = ResolveSimBriefDepartureUtc(activeFlight.ActualDeparture, utcNow);
                scheduledDuration = activeFlight.ScheduledDuration;
            }
            else if (currentFlightData is not null)
            {
                // These placeholders apply only when there is live telemetry but no active flight.
                // The raw sim title is normalised later by ResolveSimBriefAircraftType.
                flightNum = fallbackFlightNumber ?? "JET001";
                origin = fallbackDepartureAirport ?? "KATL";
                destination = fallbackArrivalAirport ?? "KPIT";
                aircraftType = currentFlightData.AircraftTitle ?? "B738";
                departureUtc = ResolveSimBriefDepartureUtc(null, utcNow);
                scheduledDuration = TimeSpan.FromHours(2);
            }

            // The Flight overload can build a callsign from airline data when the stored flight
            // number does not split. Free text only goes through the string overload.
            var (airlineCode, cleanFlightNum) = activeFlight is null
                ? ResolveSimBriefFlightIdentity(flightNum)
                : ResolveSimBriefFlightIdentity(activeFlight);

            query.Add("navlog=1");
            query.Add($"airline={Uri.EscapeDataString(airlineCode)}");
            query.Add($"fltnum={Uri.EscapeDataString(cleanFlightNum)}");

            if (!string.IsNullOrWhiteSpace(simBriefAlias))
            {
                // The alias is trimmed and escaped. A blank alias omits userid entirely.
                query.Add($"userid={Uri.EscapeDataString(simBriefAlias.Trim())}");
            }

            // A type is mandatory. Without one the method returns an empty string even though the
            // other parameters are ready.
            var simBriefType = ResolveSimBriefAircraftType(aircraftType);
            if (string.IsNullOrWhiteSpace(simBriefType))
            {
                return string.Empty;
            }

            query.Add($"type={Uri.EscapeDataString(simBriefType)}");

            if (!string.IsNullOrEmpty(origin))
                query.Add($"orig={Uri.EscapeDataString(origin)}");

            if (!string.IsNullOrEmpty(destination))
                query.Add($"dest={Uri.EscapeDataString(destination)}");

            // Day, three-letter month and two-digit year, formatted with the invariant culture so
            // month names stay English, then upper-cased.
            query.Add($"date={departureUtc.ToString("ddMMMyy", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant()}");
            // Hour and minute are written without padding, so 07:05 becomes deph=7 and depm=5.
            query.Add($"deph={departureUtc.Hour}");
            query.Add($"depm={departureUtc.Minute}");

            // A zero or negative duration leaves out both fields. For 26h15m, TotalHours truncates
            // to steh=26 and Minutes gives stem=15.
            if (scheduledDuration.TotalMinutes > 0)
            {
                query.Add($"steh={(int)scheduledDuration.TotalHours}");
                query.Add($"stem={scheduledDuration.Minutes}");
            }

            return $"{baseUrl}?{string.Join("&", query)}";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Utc values pass through and Local values are converted. Unspecified values are relabelled as
    /// UTC without shifting the clock reading.
    /// </summary>
    internal static DateTime ResolveSimBriefDepartureUtc(DateTime? actualDeparture, DateTime utcNow)
    {
        var value = actualDeparture ?? utcNow;
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// Splits a callsign into airline code and numeric part. Anything TrySplit rejects becomes the
    /// fixed identity JET/001.
    /// </summary>
    internal static (string AirlineCode, string NumericFlightNumber) ResolveSimBriefFlightIdentity(string? flightNumber)
    {
        if (CallsignService.TrySplit(flightNumber, out var airline, out var numeric))
            return (airline, numeric);

        return ("JET", "001");
    }

    /// <summary>
    /// The stored flight number is tried first. Otherwise the ICAO code comes from the owning
    /// airline, then from RouteDataLoader. If both fail, the flight number falls back to the string
    /// overload. An IATA code found by RouteDataLoader replaces the owner's Id.
    /// </summary>
    internal static (string AirlineCode, string NumericFlightNumber) ResolveSimBriefFlightIdentity(Flight flight)
    {
        if (CallsignService.TrySplit(flight.FlightNumber, out var airline, out var numeric))
            return (airline, numeric);

        var owner = Airline.GetAllAirlines().FirstOrDefault(candidate => candidate.MatchesId(flight.AirlineId));
        var icao = owner?.IcaoCode;
        if (string.IsNullOrWhiteSpace(icao))
            icao = RouteDataLoader.Instance.ResolveAirlineIcao(flight.AirlineId ?? string.Empty);

        if (string.IsNullOrWhiteSpace(icao))
            return ResolveSimBriefFlightIdentity(flight.FlightNumber);

        var iata = owner?.Id;
        var loadedIata = RouteDataLoader.Instance.ResolveAirlineIata(icao);
        if (!string.IsNullOrWhiteSpace(loadedIata))
            iata = loadedIata;

        // The number is derived from the flight id, airline and flight number, so the same flight
        // always gets the same synthetic number. For a non-negative hash it lies in 1–9999.
        var number = 1 + (RouteDataLoader.StableHash($"{flight.Id}|{flight.AirlineId}|{flight.FlightNumber}") % 9999);
        // The built callsign is split again by the string overload, so a callsign that fails to
        // split still ends as JET/001.
        return ResolveSimBriefFlightIdentity(CallsignService.Build(icao, iata, flight.FlightNumber, number));
    }

    /// <summary>
    /// Resolution tries three stages in order: a direct ICAO lookup of the title, a lookup of the
    /// canonical name from AircraftMatchService, and finally a compacted 3–4 character code. Each
    /// stage carries the cargo signal.
    /// </summary>
    internal static string ResolveSimBriefAircraftType(string? aircraftTitle)
    {
        var icaoType = AirlineFleets.ResolveIcaoType(aircraftTitle);
        // Module variant names such as "B738F", "B77L" and FlyByWire "FF777F"
        // can exceed four characters. Preserve the live cargo signal before any
        // canonical downgrade; otherwise a successful mapping to a normal
        // passenger type would still request the normal passenger payload.
        var wasCargoRequest = aircraftTitle?.Contains("cargo", StringComparison.OrdinalIgnoreCase) == true
            || aircraftTitle?.Contains("freighter", StringComparison.OrdinalIgnoreCase) == true
            || aircraftTitle?.EndsWith("F", StringComparison.OrdinalIgnoreCase) == true;
        // First stage: the title maps directly to a known ICAO type.
        if (!string.IsNullOrWhiteSpace(icaoType))
            return SimBriefAircraftTypeResolver.Resolve(icaoType, wasCargoRequest);

        // Second stage: only runs when matching produced a different canonical name. An unchanged
        // name would repeat the lookup that has already failed.
        var canonical = AircraftMatchService.Match(aircraftTitle, aircraftTitle).ExpectedCanonical;
        if (!string.Equals(canonical, aircraftTitle, StringComparison.OrdinalIgnoreCase))
        {
            icaoType = AirlineFleets.ResolveIcaoType(canonical);
            if (!string.IsNullOrWhiteSpace(icaoType))
                return SimBriefAircraftTypeResolver.Resolve(icaoType, wasCargoRequest);
        }

        // Never coerce arbitrary sim titles such as "Porsche 911" into plausible
        // ICAO aircraft types. SimBrief will otherwise plan AIR000/H/A320.
        var compactType = new string((aircraftTitle ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
        // For example, "B-738" compacts to "B738" and is accepted. "Porsche 911" becomes ten
        // characters and "737" has no letter, so both are rejected with an empty string.
        if (compactType.Length is not (>= 3 and <= 4) || !compactType.Any(char.IsLetter))
            return string.Empty;

        return SimBriefAircraftTypeResolver.Resolve(compactType, wasCargoRequest);
    }

    /// <summary>
    /// Returns a warning only when the resolved ICAO type has an entry in the fallback table.
    /// Otherwise it returns null, meaning no proxy profile is preselected.
    /// </summary>
    internal static string? SimBriefProxyDisclosure(string? aircraftTitle)
    {
        var requestedIcao = AirlineFleets.ResolveIcaoType(aircraftTitle);
        return SimBriefAircraftTypeResolver.Fallbacks.TryGetValue(requestedIcao, out var fallback)
            ? $"SimBrief has no exact profile for {aircraftTitle}. Melsavio will preselect {fallback} as an approximate planning profile. Its performance data differs. Review or choose a custom aircraft profile in SimBrief before generating your plan. Your assigned Melsavio aircraft stays {requestedIcao}."
            : null;
    }

    /// <summary>
    /// The connection epoch is bumped before any ownership check, so every connection change is
    /// counted even while this view model does not own the services.
    /// </summary>
    private void OnConnectionChanged(object? sender, EventArgs e)
    {
        Interlocked.Increment(ref _simConnectionEpoch);
        // Without committed ownership, or with a recovery-only flight, the status and map are left
        // untouched.
        if (!HasCommittedServiceOwnership || IsRecoveryOnlyActiveFlight) return;
        if (sender is ISimConnectService simConnect)
        {
            IsConnected = simConnect.IsConnected;
            ConnectionStatus = IsConnected ? "Connected to MSFS" : "Waiting for MSFS";

            // Disconnect with an owned flight: pause, drop the marker, and suspend broadcasting
            // under the lease held at this moment.
            if (!IsConnected && HasOwnedAuthoritativeActiveFlight)
            {
                // A dropped simulator link cannot prove the pilot ceased flying.
                // Keep the leg, grading session, and elapsed clock intact; only
                // suspend map/Firestore publication while the adapter recovers.
                PauseInterruptedFlight();
                // Cleared so HasLiveTelemetry reports false until the next sample is applied.
                _firstFixApplied = false;
                OnPropertyChanged(nameof(HasLiveTelemetry));
                try { _flightMapView?.ClearAircraftMarker(); } catch { /* No mounted map during lifecycle error. */ }
                // Captured once so both the suspension and the presentation refresh target the
                // same lease, even if _liveLease changes meanwhile.
                var suspendedLease = _liveLease;
                try
                {
                    // The task is stored so a later reconnect can wait for this suspension before
                    // resuming.
                    _liveBroadcastSuspendTask = _liveService.SuspendBroadcastAsync(suspendedLease);
                }
                catch
                {
                    // If starting the suspension throws synchronously, a completed task stands in
                    // so the reconnect path never waits on an earlier disconnect's task.
                    _liveBroadcastSuspendTask = Task.CompletedTask;
                }

                _ = RefreshLiveFlightPresentationAsync(suspendedLease, _lastOtherLiveFlights);
            }
            else if (IsConnected && HasOwnedAuthoritativeActiveFlight)
            {
                // Reconnect with an owned flight: re-enter saved-flight recovery, then resume
                // broadcasting only after the last suspension has settled.
                BeginSavedFlightRecovery(ActiveFlight!);
                _ = ResumeLiveBroadcastAfterReconnectAsync(_liveLease, _liveBroadcastSuspendTask);
            }

            // SimConnect can connect after the local database has already loaded
            // a route, or MSFS can reconnect after being closed. Draw the saved
            // route once in either direction instead of requiring an active
            // flight or a map tab reconstruction.
            var mapFlight = MapRouteFlight;
            // _routeDrawn is set only after a successful draw, so a throwing draw is retried on
            // the next connected event.
            if (IsConnected && mapFlight is not null && _flightMapView is not null && !_routeDrawn)
            {
                try
                {
                    _flightMapView.DrawFlightRoute(
                        mapFlight.DepartureAirport,
                        mapFlight.ArrivalAirport);
                    _routeDrawn = true;
                }
                catch { }
            }

            OnPropertyChanged(nameof(ConnectionStatusColor));
            OnPropertyChanged(nameof(ConnectionStatusIcon));
            OnPropertyChanged(nameof(FlightBannerStatus));
        }
    }

    /// <summary>
    /// Awaits the prior suspension purely for ordering and ignores its outcome. Disposal,
    /// connection, lease ownership and flight ownership are then rechecked, because any of them may
    /// have changed during the await.
    /// </summary>
    private async Task ResumeLiveBroadcastAfterReconnectAsync(
        LiveFlightLease lease,
        Task suspendedBroadcast)
    {
        try { await suspendedBroadcast; }
        catch { /* Ordering handoff only. */ }

        if (_disposed
            || !_simConnectService.IsConnected
            || !OwnsLiveLease(lease)
            || !HasOwnedAuthoritativeActiveFlight)
        {
            return;
        }

        ActivatePreparedLiveBroadcast();
    }

    /// <summary>
    /// The route is drawn as soon as a map is attached, without waiting for telemetry.
    /// </summary>
    public void SetFlightMapView(FlightMapView flightMapView)
    {
        _flightMapView = flightMapView;
        // Draw the selected flight as soon as the map exists; telemetry is not
        // required to show an upcoming route.
        var mapFlight = MapRouteFlight;
        if (mapFlight is not null && HasMapRoute) DrawActiveFlightRoute(mapFlight);
    }

    /// <summary>
    /// Three cheap guards come first. Inside the committed action, the restart flag is re-read
    /// because a restart may begin between the guard and the action. Performance processing runs in
    /// either case, while stage and career updates need flight ownership. The UI sample is posted
    /// only when ownership held and no restart won.
    /// </summary>
    private void OnFlightDataReceived(object? sender, FlightDataEventArgs e)
    {
        if (_savedFlightRecoveryGate) return;
        if (Volatile.Read(ref _restartInProgress) == RestartMutatingAttempt) return;
        if (!HasOwnedAuthoritativeActiveFlight) return;
        try
        {
            var restartMutationWon = false;
            var callbackStillOwned = false;
            if (!TryRunCommittedServiceAction(() =>
                {
                    if (Volatile.Read(ref _restartInProgress) == RestartMutatingAttempt)
                    {
                        restartMutationWon = true;
                        return;
                    }
                    callbackStillOwned = HasOwnedAuthoritativeActiveFlight;
                    if (callbackStillOwned) _flightStageService.ApplyDirectTelemetry(e.FlightData);
                    _flightPerformanceService.ProcessFlightData(e.FlightData);
                    if (callbackStillOwned) _careerAuthority.RecordFlightTelemetry(ActiveFlight, e.FlightData);
                    // Armed on the first airborne sample and never cleared in this method.
                    if (!e.FlightData.OnGround) _groundTrackingArmed = true;
                }) && !restartMutationWon)
            {
                _ = callbackStillOwned;
            }
            // UI-bound properties are updated on the dispatcher, never on the SimConnect callback
            // thread.
            if (callbackStillOwned && !restartMutationWon) Dispatcher.UIThread.Post(() => ApplyFlightDataSample(e.FlightData));
        }
        catch
        {
            // UI update errors should not affect flight logging
        }
    }

    /// <summary>
    /// NaN or infinite values become 0, so the render frame carries only finite numbers.
    /// </summary>
    private static double FiniteMapNumber(double value) => double.IsFinite(value) ? value : 0;

    // Per-sample map, trail, aircraft match, time to destination and live position (UI thread).
    private void ApplyFlightDataSample(FlightData data)
    {
        // Ownership is rechecked because it can change between posting and running on the UI
        // thread.
        if (!HasOwnedAuthoritativeActiveFlight) return;
        CurrentFlightData = data;
        _lastDataTimestamp = data.Timestamp;
        _dataPacketsReceived++;
        CurrentLatitude = data.Latitude;
        CurrentLongitude = data.Longitude;
        CurrentAltitude = data.Altitude;
        CurrentSpeed = data.GroundSpeed;
        CurrentHeading = data.Heading;
        TrackAircraftMatch(data);
        UpdateFlightPath();
        CalculateTimeToDestination();
        // The position is published under the current lease. The live service decides whether that
        // lease may broadcast.
        _liveService.UpdatePosition(_liveLease, data.Latitude, data.Longitude, data.Heading);
        _firstFixApplied = true;
        FlightMapFrame = new FlightMapRenderFrame(
            FiniteMapNumber(data.Latitude), FiniteMapNumber(data.Longitude), FiniteMapNumber(data.Altitude),
            FiniteMapNumber(data.GroundSpeed), FiniteMapNumber(data.Heading), FlightNumber, TimeToDestinationDisplay,
            FiniteMapNumber(data.WindDirection), FiniteMapNumber(data.WindSpeed), FiniteMapNumber(data.AmbientTemperature),
            FiniteMapNumber(data.VerticalSpeed), FiniteMapNumber(data.FuelPercent));
        // Notifications follow the field updates so bound displays read the new sample.
        OnPropertyChanged(nameof(HasLiveTelemetry));
        OnPropertyChanged(nameof(AltitudeDisplay));
        OnPropertyChanged(nameof(SpeedDisplay));
        OnPropertyChanged(nameof(HeadingDisplay));
        OnPropertyChanged(nameof(CoordinatesDisplay));
        OnPropertyChanged(nameof(FlightTimeElapsed));
        OnPropertyChanged(nameof(FlightBannerStatus));
    }

    /// <summary>
    /// The same guards as telemetry apply. The flight timer starts only once per view model, and
    /// ActualDeparture is set only if empty, so a resumed flight keeps its original departure,
    /// which also feeds the SimBrief date and time.
    /// </summary>
    private void OnFlightStarted(object? sender, FlightEventArgs e)
    {
        if (_savedFlightRecoveryGate) return;
        if (Volatile.Read(ref _restartInProgress) == RestartMutatingAttempt) return;
        if (!HasOwnedAuthoritativeActiveFlight) return;

        if (!_flightTimerInitialized)
        {
            _flightStartTime = e.Timestamp;
            _flightTimerInitialized = true;
            if (ActiveFlight != null && ActiveFlight.ActualDeparture == null)
            {
                ActiveFlight.ActualDeparture = _flightStartTime;
            }
        }

        IsFlightActive = true;
        FlightStatus = $"Flight Started - {e.Airport}";

        // A missing SimBrief route is queued for automatic sync once the flight starts.
        if (ActiveFlight is { } flightForRouteSync)
            QueueMissingSimBriefRouteAutoSync(flightForRouteSync);

        // Start performance grading
        if (!string.IsNullOrEmpty(ActiveFlight?.Id))
        {
            // Grading start failures are swallowed so the flight-start status and property updates
            // still run.
            try
            {
                var activeFlight = ActiveFlight;
                if (activeFlight is not null)
                    TryRunCommittedServiceAction(() =>
                        _flightPerformanceService.StartGrading(CurrentPilotRank(), activeFlight.Id));
            }
            catch
            {
            }
        }

        // Reloads the active flight on the thread pool without awaiting it, so this handler
        // returns immediately.
        _ = Task.Run(async () =>
        {
            await LoadActiveFlightAsync();
        });

        OnPropertyChanged(nameof(FlightStatusColor));
        OnPropertyChanged(nameof(FlightBannerStatus));
        OnPropertyChanged(nameof(FlightTimeElapsed));
    }

    /// <summary>
    /// Returns all live readouts and the grading HUD to their no-telemetry state. The HUD publish
    /// timestamp is zeroed atomically and the cached HUD JSON cleared together.
    /// </summary>
    private void ResetLiveTelemetryState()
    {
        _firstFixApplied = false;
        CurrentFlightData = null;
        _lastDataTimestamp = DateTime.MinValue;
        CurrentAltitude = 0;
        CurrentSpeed = 0;
        CurrentHeading = 0;
        FlightMapFrame = null;
        Interlocked.Exchange(ref _lastGradingHudPublishMilliseconds, 0);
        _lastGradingHudJson = string.Empty;
        GradingHudJson = string.Empty;
        OnPropertyChanged(nameof(HasLiveTelemetry));
        OnPropertyChanged(nameof(AltitudeDisplay));
        OnPropertyChanged(nameof(SpeedDisplay));
        OnPropertyChanged(nameof(HeadingDisplay));
    }

    /// <summary>
    /// Cancels any deferred tracking start immediately on the calling thread. Everything else runs
    /// on the UI thread: directly when already there, otherwise posted.
    /// </summary>
    private void ClearActiveFlightState()
    {
        void Do()
        {
            ForceCloseFlightActionConfirmation();
            ResetLiveTelemetryState();
            ActiveFlight = null;
            ResetSavedFlightRecovery();
            FlightNumber = "-----";
            DepartureAirport = "";
            ArrivalAirport = "";
            SetSimBriefRoutePresentation(null, null, usingExistingPlan: false);
            LiveFlightsJson = "[]";
            SetSelectedLiveFlightId(null);
            IsFlightActive = false;
            // With revision 0 and an empty lifecycle id, CompleteFlight's ownership check fails,
            // so a cleared flight cannot register a completion receipt.
            _activeFlightLifecycleRevision = 0;
            _activeFlightLifecycleId = string.Empty;
            // Remove the aircraft marker while no flight is active and drop the route line.
            try { _flightMapView?.ClearAircraftMarker(); _flightMapView?.ClearRoute(); } catch { }
            OnPropertyChanged(nameof(RouteDisplay));
            OnPropertyChanged(nameof(FlightBannerStatus));
            OnPropertyChanged(nameof(HasActiveRoute));
            OnPropertyChanged(nameof(ShowStartCta));
            ResetAircraftMatchTracking();
        }

        CancelDeferredAuthoritativeTrackingStart();
        if (Dispatcher.UIThread.CheckAccess())
        {
            Do();
            return;
        }

        Dispatcher.UIThread.Post(Do);
    }

    /// <summary>
    /// Simulator-detected endings go through the non-recorded-arrival path, which the recovery gate
    /// can block.
    /// </summary>
    private void OnFlightEnded(object? sender, FlightEventArgs e)
    {
        CompleteFlight(e, recordedArrival: false);
    }

    /// <summary>
    /// Completion goes through eligibility, ground-only, ownership, receipt registration and
    /// sealing checks. Every outcome short of a sealed receipt leaves the leg active and rejects
    /// the simulator completion for retry.
    /// </summary>
    private void CompleteFlight(FlightEventArgs e, bool recordedArrival)
    {
        // The recovery gate blocks simulator completions but lets a recorded arrival through.
        // IsFinalizing stops a second completion while one is in progress.
        if ((_savedFlightRecoveryGate && !recordedArrival) || IsFinalizing) return;
        // The lease is captured once so every later retry rejection checks against the same lease.
        var lease = _liveLease;
        if (Volatile.Read(ref _restartInProgress) == RestartMutatingAttempt)
        {
            RejectSimulatorCompletionForRetry(lease);
            return;
        }
        if (IsRecoveryOnlyActiveFlight) return;
        var rewardEligible = false;
        var unfinished = false;
        var completionSealed = false;
        var restartMutationWon = false;
        var receipt = default(FlightCompletionReceipt);
        try
        {
            if (!TryRunCommittedServiceAction(() =>
            {
                if (Volatile.Read(ref _restartInProgress) == RestartMutatingAttempt)
                {
                    restartMutationWon = true;
                    _simConnectService.RejectFlightCompletionForRetry();
                    return;
                }
                // A recorded arrival uses its own eligibility check instead of the simulator's
                // telemetry flag.
                rewardEligible = recordedArrival ? CanSubmitRecordedArrival : _simConnectService.IsRewardEligibleTelemetry;
                if (!rewardEligible) return;
                var activeFlight = ActiveFlight;
                // A leg with only ground telemetry is treated as unfinished. Tracking is resumed
                // if the simulator has already stopped it.
                if (activeFlight is not null && _careerAuthority.HasOnlyGroundTelemetry(activeFlight))
                {
                    unfinished = true;
                    _simConnectService.RejectFlightCompletionForRetry();
                    if (!_simConnectService.IsFlightActive)
                        _simConnectService.ResumeFlightTrackingAfterSecureMutationFailure();
                    return;
                }

                var currentUserId = CurrentUser?.Id?.Trim() ?? string.Empty;
                // Any mismatch returns with rewardEligible still true and a default receipt. The
                // code after the action then reports that completion could not be registered and
                // rejects it for retry.
                if (activeFlight is null
                    || currentUserId.Length == 0
                    || !string.Equals(activeFlight.UserId?.Trim(), lease!.Uid, StringComparison.Ordinal)
                    || !string.Equals(currentUserId, lease.Uid, StringComparison.Ordinal)
                    || !string.Equals(_activeFlightLifecycleId, activeFlight.Id, StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(_lifecycleOwnerToken)
                    || _activeFlightLifecycleRevision <= 0)
                {
                    return;
                }

                // Recorded Arrival deliberately bypasses MSFS ParkingBrake. Gate routine
                // telemetry completion before dispatching its secure simulator pause.
                if (recordedArrival)
                {
                    // The gate is set before the pause, so simulator completion events arriving
                    // during the pause return early.
                    _savedFlightRecoveryGate = true;
                    _simConnectService.PauseFlightTrackingForRestart();
                }

                activeFlight.WasDiversion = e.WasDiversion;
                FinalizeAircraftMatchOnActiveFlight();
                // Registration is tied to user, flight, owner token and lifecycle revision. An
                // invalid receipt ends the action.
                receipt = _flightService.TryRegisterFlightCompletionReceipt(
                    currentUserId, activeFlight.Id, _lifecycleOwnerToken, _activeFlightLifecycleRevision);
                if (!receipt.IsValid) return;
                // Sealing is checked only after the FlightCompleted handlers have run.
                FlightCompleted?.Invoke(this, new FlightCompletionReceiptEventArgs(receipt));
                completionSealed = _flightService.IsFlightCompletionReceiptSealed(receipt);
                if (completionSealed)
                {
                    // The receipt is already sealed; only the result save remains.
                    IsFlightActive = false;
                    IsRecoveryVisible = false;
                }
            }) | restartMutationWon)
            {
                return;
            }
            if (unfinished)
            {
                FlightStatus = "This leg is still active. Continue flying or restart the same leg.";
                return;
            }
            if (!rewardEligible)
            {
                FlightStatus = "Ignored non-career telemetry completion; no flight or reward was changed.";
                return;
            }

            if (!receipt.IsValid)
            {
                RejectSimulatorCompletionForRetry(lease);
                FlightStatus = "Flight completion could not be registered safely. The leg remains active; retry completion.";
                return;
            }
            if (!completionSealed)
            {
                // The unsealed receipt is cancelled before the simulator completion is rejected,
                // so a retry can register a new one.
                _flightService.CancelUnsealedFlightCompletionReceipt(receipt);
                RejectSimulatorCompletionForRetry(lease);
                FlightStatus = "Flight grading could not be sealed safely. The leg remains active; retry completion.";
                return;
            }

            FlightStatus = "Saving flight result…";
            OnPropertyChanged(nameof(FlightBannerStatus));
        }
        catch (Exception err)
        {
            // Once this cycle's receipt has been sealed, the simulator completion
            // must not be rejected for retry.
            if (!completionSealed)
                RejectSimulatorCompletionForRetry(lease);
            // Reached only via an exception. The rejection above is skipped once a receipt is
            // sealed.
            FlightStatus = $"Flight completion error: {err.Message}";
        }
    }

    /// <summary>
    /// Acts only for the current active flight. It clears the recovery state, settles grading,
    /// clears the flight, and stops the live session for the current lease without awaiting it.
    /// </summary>
    public void ConfirmSettledFlight(string flightId)
    {
        if (ActiveFlight?.Id != flightId) return;
        IsRecoveryVisible = false;
        _acceptedRecoveryReceipt = default;
        _savedFlightRecoveryGate = false;
        _resumedRecoveryKey = string.Empty;
        _flightPerformanceService.ConfirmGradingSettlement(flightId);
        ClearActiveFlightState();
        _ = _liveService.StopSessionAsync(_liveLease);
    }

    /// <summary>
    /// Restarts grading, rejects the pending completion and resumes tracking for the current active
    /// leg. The status text is set even if the committed action does not run.
    /// </summary>
    public void ResumeUnfinishedCompletion(string flightId)
    {
        if (ActiveFlight?.Id != flightId || !ActiveFlight.IsActive) return;
        TryRunCommittedServiceAction(() =>
        {
            _flightPerformanceService.StartGrading(CurrentPilotRank(), flightId);
            _simConnectService.RejectFlightCompletionForRetry();
            _simConnectService.ResumeFlightTrackingAfterSecureMutationFailure();
            IsFlightActive = true;
        });
        FlightStatus = "This leg is still active. Continue flying or restart the same leg.";
    }

    /// <summary>
    /// Ownership is checked before and again inside the lease action, because the lease may change
    /// between the two checks.
    /// </summary>
    private void RejectSimulatorCompletionForRetry(LiveFlightLease expectedLease)
    {
        if (_disposed || !FirebaseLiveFlightService.IsExactLeaseOwner(expectedLease, _liveLease)) return;
        _liveService.TryRunLeaseAction(expectedLease!, () =>
        {
            if (!FirebaseLiveFlightService.IsExactLeaseOwner(expectedLease, _liveLease)) return;
            _simConnectService.RejectFlightCompletionForRetry();
        });
    }

    /// <summary>
    /// Readiness handling runs even without service ownership. readinessRevoked is computed on the
    /// calling thread, so it reflects the moment of the change, not the time the posted call runs.
    /// </summary>
    private void OnSimConnectPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ISimConnectService.IsReadyForFlightStart) or nameof(ISimConnectService.IsConnected))
        {
            Interlocked.Increment(ref _simFlightStartReadinessEpoch);
            var readinessRevoked = !CanValidateFreshFlightStart;
            if (Dispatcher.UIThread.CheckAccess())
                RefreshSimulatorFlightReadiness(readinessRevoked);
            else
                Dispatcher.UIThread.Post(() => RefreshSimulatorFlightReadiness(readinessRevoked));
        }
        // The remaining notifications require committed service ownership.
        if (!HasCommittedServiceOwnership) return;
        if (e.PropertyName == nameof(ISimConnectService.IsConnected))
        {
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(ConnectionStatusColor));
            OnPropertyChanged(nameof(ConnectionStatusIcon));
            OnPropertyChanged(nameof(FlightBannerStatus));
            OnPropertyChanged(nameof(CanEndFlightManually));
            OnPropertyChanged(nameof(CanRestartFlight));
        }
        else if (e.PropertyName == nameof(ISimConnectService.IsFlightActive))
        {
            OnPropertyChanged(nameof(CanRestartFlight));
        }
        else if (e.PropertyName == nameof(ISimConnectService.CanManuallyComplete))
        {
            OnPropertyChanged(nameof(CanEndFlightManually));
        }
    }

    /// <summary>
    /// When readiness is revoked, a visible recovery prompt loses its simulator match. An open
    /// preflight map without a route shows not-ready status and re-arms the start, provided the
    /// exact board context still matches.
    /// </summary>
    internal void RefreshSimulatorFlightReadiness(bool readinessRevoked)
    {
        if (!HasCommittedServiceOwnership) return;
        OnPropertyChanged(nameof(IsWaitingForSimulatorFlight));
        if (readinessRevoked && IsRecoveryVisible)
        {
            _recoverySimulatorMatches = false;
            NotifyRecovery();
        }
        if (!readinessRevoked || !IsPreflightMapOpen || HasActiveRoute) return;
        SetBoardSimulatorNotReadyStatus();

        var user = CurrentUser;
        var flight = _boardNextFlight;
        if (user is null || flight is null || !OwnsExactBoardStartContext(user, flight, BoardRevision, _liveLease))
            return;
        ArmPreflightFlightStart(user, flight, BoardRevision, _liveLease!, _lifecycleOwnerToken);
    }

    /// <summary>
    /// async void, so callers cannot await it. Only failures from
    /// EnsureAuthoritativeFlightStartAsync are caught here, and they stop the resume with a status
    /// message.
    /// </summary>
    public async void SetCurrentUser(User user)
    {
        CurrentUser = user;
        await LoadActiveFlightAsync();
        await ExecuteConnectSimAsync();

        if (ActiveFlight is not null)
        {
            Flight? validatedFlight;
            try
            {
                // The validated flight replaces ActiveFlight before tracking starts.
                validatedFlight = await EnsureAuthoritativeFlightStartAsync(ActiveFlight);
                ActiveFlight = validatedFlight;
            }
            catch (Exception ex)
            {
                FlightStatus = $"Flight not resumed: {ex.Message}";
                return;
            }

            TryRunCommittedServiceAction(() =>
            {
                StartFlightTrackingWithResumeProof(validatedFlight);
                _flightStageService.SetRoute(validatedFlight.DepartureAirport, validatedFlight.ArrivalAirport, validatedFlight.EffectiveServiceType);
            });
        }
        else
        {
            FlightStatus = "No active flight. Start the roster leg before departure.";
        }
    }

    public async Task ReloadActiveFlightAsync()
    {
        await LoadActiveFlightAsync();
    }

    private void StartFlightTrackingWithResumeProof(Flight flight)
    {
        BeginSavedFlightRecovery(flight);
    }

    /// <summary>
    /// Returns false when freshness or reward eligibility fail, or when the simulator does not
    /// report an active flight after starting. Recording is enabled only on success. The route and
    /// stage must be set before the takeoff restore.
    /// </summary>
    private bool StartConfirmedSavedFlightTracking(Flight flight)
    {
        if (!CanValidateFreshFlightStart || !_simConnectService.IsRewardEligibleTelemetry)
            return false;
        _simConnectService.SetFlightRoute(flight);
        RestoreSavedFlightPath(flight);
        // A new app process has no in-memory stage snapshot. A completed
        // takeoff is startup recovery rather than prior-stage re-identification.
        _flightStageService.SetRoute(flight.DepartureAirport, flight.ArrivalAirport, flight.EffectiveServiceType);
        // With takeoff evidence, tracking resumes mid-flight and the in-progress presentation is
        // restored. Otherwise tracking starts from departure.
        if (_careerAuthority.HasTakeoffResumeEvidence(flight))
        {
            _flightStageService.RestoreValidatedTakeoff();
            _simConnectService.StartResumedFlightTracking(flight.DepartureAirport, flight.ArrivalAirport);
            if (_simConnectService.IsFlightActive)
                RestoreResumedFlightPresentation(flight);
        }
        else
        {
            _simConnectService.StartFlightTracking(flight.DepartureAirport, flight.ArrivalAirport);
        }
        if (!_simConnectService.IsFlightActive)
            return false;
        FlightUpdateSafety.Shared.SetRecording(_lifecycleOwnerToken, true);
        return true;
    }

    /// <summary>
    /// Acts only if the given instance is still the active flight and is not recovery-only.
    /// </summary>
    internal void RestoreResumedFlightPresentation(Flight flight)
    {
        if (!ReferenceEquals(ActiveFlight, flight) || flight.AuthorityRecoveryOnly) return;
        IsFlightActive = true;
        FlightStatus = $"Flight {flight.FlightNumber} in progress";
        OnPropertyChanged(nameof(FlightBannerStatus));
        OnPropertyChanged(nameof(FlightStatusColor));
        OnPropertyChanged(nameof(FlightTimeElapsed));
        OnPropertyChanged(nameof(CanEndFlightManually));
        OnPropertyChanged(nameof(CanRestartFlight));
    }

    /// <summary>
    /// Returns the leg whose segment passes closest to the position, or null if none qualifies. For
    /// example, on a 500 nm leg, a position 100 nm from departure and 410 nm from arrival deviates
    /// by 10 and qualifies, since 410 ≥ max(50, 100). At 60 nm from arrival the leg is skipped. On
    /// ties, the first leg wins.
    /// </summary>
    private static Flight? MatchLegToPosition(List<Flight> legs, double lat, double lon)
    {
        Flight? best = null;
        var bestScore = double.MaxValue;
        foreach (var leg in legs)
        {
            var dep = Airport.GetByIcao(leg.DepartureAirport);
            var arr = Airport.GetByIcao(leg.ArrivalAirport);
            // Legs whose airports cannot be found, or with zero length, cannot be scored.
            if (dep is null || arr is null) continue;
            var legNm = HaversineNm(dep.Latitude, dep.Longitude, arr.Latitude, arr.Longitude);
            if (legNm <= 0) continue;
            var depNm = HaversineNm(dep.Latitude, dep.Longitude, lat, lon);
            var arrNm = HaversineNm(lat, lon, arr.Latitude, arr.Longitude);
            var deviation = depNm + arrNm - legNm;
            // Accept a leg only when the position is roughly on its dep->arr segment and
            // not already close to its arrival, and prefer the leg with the smallest deviation.
            if (deviation > 120) continue;
            if (arrNm < Math.Max(50, 0.20 * legNm)) continue;
            if (deviation < bestScore) { bestScore = deviation; best = leg; }
        }
        return best;
    }

    private static double HaversineNm(double lat1, double lon1, double lat2, double lon2)
    {
        // Haversine formula with the Earth radius in nautical miles, so results are in nautical
        // miles.
        const double R = 3440.065; // Earth radius in NM
        var dLat = (lat2 - lat1) * Math.PI / 180.0;
        var dLon = (lon2 - lon1) * Math.PI / 180.0;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
              + Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0)
              * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return R * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    /// <summary>
    /// Emoji flags are pairs of regional indicator symbols, each encoded as the surrogate pair D83C
    /// and DDE6–DDFF. Each low surrogate maps to a–z, so the flag for U+1F1FA U+1F1F8 yields "us".
    /// Anything that does not give exactly two letters returns an empty string.
    /// </summary>
    private static string FlagCc(string? icao)
    {
        if (string.IsNullOrWhiteSpace(icao)) return "";
        var flag = Airport.GetByIcao(icao)?.CountryFlag;
        if (string.IsNullOrWhiteSpace(flag)) return "";
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i + 1 < flag.Length; i++)
        {
            if (flag[i] == '\uD83C' && flag[i + 1] >= '\uDDE6' && flag[i + 1] <= '\uDDFF')
            {
                sb.Append((char)('a' + (flag[i + 1] - '\uDDE6')));
                i++;
            }
        }
        var code = sb.ToString();
        return code.Length == 2 ? code : "";
    }
}
