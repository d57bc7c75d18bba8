/*
 * Keeps the flight map's presentation state in step with background work. It re-reads the
 * signed-in user, retries or performs a SimBrief route fetch and save, builds the JSON list of
 * live-map aircraft, and turns live-feed issues into status text. Each asynchronous path captures
 * its context before the first await and re-checks it after every await, dropping results that no
 * longer match current state. For SimBrief that context is the flight, user, lifecycle revision
 * and auth session; for live traffic it is the live lease and a snapshot revision. Results that
 * write bound properties are posted to the Avalonia UI thread, and property setters raise
 * notifications for the computed properties that read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

public partial class FlightMapViewModel : ViewModelBase, IDisposable {
    /// <summary>
    /// onlyIfMissing is handed to the route fetcher unchanged. isRequestCurrent lets a caller add
    /// its own staleness test, which is folded into Current() and so checked at every stage.
    /// </summary>
    public async Task RefreshSimBriefRouteOnReturnAsync(bool onlyIfMissing = false, Func<bool>? isRequestCurrent = null) {
        // Recovery-only flights never get a SimBrief route.
        if (_disposed || CurrentUser == null || IsRecoveryOnlyActiveFlight) {
            return;
        }
        var flight = ActiveFlight;
        var user = CurrentUser;
        // The lifecycle revision and auth session generation are snapshotted so that a flight
        // restart or a sign-out during any await makes Current() false.
        long lifecycleRevision = _activeFlightLifecycleRevision;
        long authSession = _auth.SessionGeneration;
        // Current() is re-evaluated after every await and is also passed into FetchAsync, so the
        // fetcher can abandon stale work as well.
        bool Current() => !_disposed && ReferenceEquals(ActiveFlight, flight)
            && _activeFlightLifecycleRevision == lifecycleRevision
            && _auth.SessionGeneration == authSession
            && ReferenceEquals(CurrentUser, user)
            && (isRequestCurrent == null || isRequestCurrent());
        try {
            if (!Current()) {
                return;
            }
            // Re-reading the user picks up the stored VATSIM CID and SimBrief alias before the
            // route is fetched with that alias.
            var freshUser = await _userService.GetUserAsync(user.Id);
            if (!Current() || freshUser == null) {
                return;
            }
            user.VatsimCid = freshUser.VatsimCid;
            string? alias = freshUser.SimBriefAlias;
            // The alias comparison is ordinal. The briefing is reloaded, fire-and-forget, only
            // when the alias really changed while the briefing modal is open.
            bool aliasChanged = !string.Equals(user.SimBriefAlias, alias, StringComparison.Ordinal);
            user.SimBriefAlias = alias;
            // The alias may have gone from empty to set or back, so NeedsSimBriefSetup is
            // re-raised either way.
            OnPropertyChanged(nameof(NeedsSimBriefSetup));
            if (aliasChanged && IsBriefingModalVisible)
                _ = LoadSimBriefBriefingAsync();
            // The user refresh above runs even with no active flight; the route work below needs
            // one.
            if (flight == null) {
                return;
            }
            // An earlier route write that is still pending is retried first when this instance
            // still owns it. Otherwise it is cleared, but only if no newer write has replaced it
            // in the meantime.
            var ownedWrite = _pendingSimBriefRouteWrite;
            if (ownedWrite != null)
            {
                if (OwnsSimBriefRouteWrite(ownedWrite))
                {
                    try
                    {
                        await PersistSimBriefRouteAsync(ownedWrite);
                    }
                    catch (Exception retryException)
                    {
                        // A failed retry is logged and swallowed so the fresh fetch below still
                        // runs.
                        SimBriefDebug("route save retry failed (" + retryException.GetType().Name + ")");
                    }
                }
                else if (ReferenceEquals(_pendingSimBriefRouteWrite, ownedWrite))
                {
                    _pendingSimBriefRouteWrite = null;
                }
                // The retry's await may have outlived the flight, user or session.
                if (!Current())
                {
                    return;
                }
            }

            // The last argument supplies the route currently shown on the map, so the fetcher can
            // compare against it.
            var result = await _simBriefRouteSync.FetchAsync(flight, alias, Current, onlyIfMissing, () => DisplayedSimBriefRoute());
            if (!Current()) {
                return;
            }
            var response = result.Route;
            // No route means nothing to show; only the status is logged.
            if (response == null) {
                SimBriefDebug($"automatic sync: {result.Status}");
                return;
            }
            // An existing plan that was merely attached never replaces a route already stored on
            // the flight or already displayed.
            bool attachedExisting = result.Status == SimBriefSyncStatus.ExistingPlan;
            if (attachedExisting && (!string.IsNullOrWhiteSpace(flight.SimBriefRouteJson) || !string.IsNullOrWhiteSpace(SimBriefRouteJson)))
                return;
            DateTime? generatedUtc = SimBriefRouteSync.NormalizeGeneratedUtc(response.GeneratedUtc);
            // Each half of the OR pairs a non-empty route with a matching generation time, the
            // first for the stored flight and the second for the displayed route. Either match
            // means this response brings nothing new.
            if (!string.IsNullOrWhiteSpace(flight.SimBriefRouteJson) && SameGenerationVersion(flight.SimBriefGeneratedUtc, generatedUtc)
                || !string.IsNullOrWhiteSpace(SimBriefRouteJson) && SameGenerationVersion(SimBriefGeneratedUtc, generatedUtc))
                return;
            // Fixes become a JSON array of [lat, lon, ident] triples, so two fixes serialize as
            // [[a,b,"X"],[c,d,"Y"]].
            string fixesJson = JsonSerializer.Serialize(response.Fixes.Select(f => new object[] { f.Lat, f.Lon, f.Ident }).ToArray());
            // When the flight already stores the same fixes, runways and generation time, only the
            // presentation is refreshed and no write is made.
            if (flight.SimBriefRouteJson == fixesJson
                && flight.SimBriefDepRunway == response.OriginRunway
                && flight.SimBriefArrRunway == response.DestRunway
                && flight.SimBriefGeneratedUtc == generatedUtc) {
                SetSimBriefRoutePresentation(fixesJson, generatedUtc, attachedExisting);
                return;
            }
            // Clearing the pending write first keeps an older retry from being replayed over this
            // newer route.
            _pendingSimBriefRouteWrite = null;
            // The route is shown before it is saved, so a failed save, which lands in the catch
            // below, leaves the map showing it anyway.
            SetSimBriefRoutePresentation(fixesJson, generatedUtc, attachedExisting);
            // The write record carries the user, alias, auth session and lifecycle revision, so a
            // later retry can check who owns it.
            await PersistSimBriefRouteAsync(new SimBriefRouteWrite(flight, user, alias, authSession, lifecycleRevision, fixesJson, generatedUtc, response.OriginRunway, response.DestRunway));
            if (!Current()) {
                return;
            }
            SimBriefDebug($"synced {response.Fixes.Count} fixes");
        }
        catch (Exception ex) {
            // Every failure is reduced to its exception type name in the diagnostic log; nothing
            // is rethrown to the fire-and-forget callers.
            SimBriefDebug("automatic sync failed (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Posting defers the sync to the UI thread. The flight is re-checked there because
    /// ActiveFlight may have changed before the callback runs.
    /// </summary>
    private void QueueMissingSimBriefRouteAutoSync(Flight flight) {
        Dispatcher.UIThread.Post(() => {
            if (ReferenceEquals(ActiveFlight, flight)) {
                _ = RefreshSimBriefRouteOnReturnAsync(onlyIfMissing: true);
            }
        });
    }

    private void SimBriefDebug(string msg) {
        _simBriefDiagnosticWriter(msg);
    }

    /// <summary>
    /// Callbacks from a stale lease are ignored. The list is copied, trails are updated, and trail
    /// hydration is attempted. A selection whose marker vanished is cleared, and the JSON is then
    /// rebuilt in the background.
    /// </summary>
    private void OnOthersUpdated(LiveFlightLease lease, IReadOnlyList<LiveFlight> others) {
        if (!OwnsLiveLease(lease)) {
            return;
        }
        _lastOtherLiveFlights = others.ToArray();
        _otherLiveTrails.Update(_lastOtherLiveFlights);
        TryStartFlightTrailHydration();
        string selected = SelectedLiveFlightId;
        // An empty selection means nothing is selected and "self" is the own aircraft, so only a
        // selected other flight missing from the new list, for example "abc", resets the selection
        // to null.
        if (selected.Length > 0 && !string.Equals(selected, "self", StringComparison.Ordinal)
            && !_lastOtherLiveFlights.Any(flight => string.Equals(flight.MarkerId, selected, StringComparison.Ordinal))) {
            SetSelectedLiveFlightId(null);
        }
        _ = RefreshLiveFlightPresentationAsync(lease, _lastOtherLiveFlights);
    }

    /// <summary>
    /// Each call bumps a shared revision. A slower call that finishes after a newer one sees a
    /// mismatch and drops its result, so older traffic never overwrites newer traffic.
    /// </summary>
    private async Task RefreshLiveFlightPresentationAsync(LiveFlightLease lease, IReadOnlyList<LiveFlight> others) {
        if (!OwnsLiveLease(lease)) {
            return;
        }
        long revision = Interlocked.Increment(ref _liveSnapshotRevision);
        IReadOnlyList<Airline> airlines;
        try {
            airlines = await _airlineService.GetAllAirlinesAsync();
        } catch {
            // When the airline lookup fails, payloads are still built, just without airline names
            // or countries.
            airlines = Array.Empty<Airline>();
        }
        if (!OwnsLiveLease(lease) || revision != Interlocked.Read(ref _liveSnapshotRevision)) {
            return;
        }
        string json;
        try {
            var payloads = others.Select(other => BuildLiveMapPayload(other, ResolveLiveAirline(other.Callsign, airlines), isSelf: false)).ToList();
            LiveMapFlightPayload? own = BuildOwnLiveMapPayload(airlines);
            if (own != null) {
                // The own aircraft, when present, is always the first entry.
                payloads.Insert(0, own);
            }
            json = JsonSerializer.Serialize(payloads);
        } catch {
            // A serialization failure publishes an empty list rather than leaving old markers in
            // place.
            json = "[]";
        }
        Dispatcher.UIThread.Post(() => {
            // Checked again on the UI thread, since another refresh or a lease change can happen
            // between posting and running.
            if (OwnsLiveLease(lease) && revision == Interlocked.Read(ref _liveSnapshotRevision)) {
                LiveFlightsJson = json;
            }
        });
    }

    /// <summary>
    /// Returns null unless there is a flight, a user, an active route and live telemetry with
    /// finite in-range coordinates; a latitude of 95 or NaN, for instance, drops the own marker.
    /// </summary>
    private LiveMapFlightPayload? BuildOwnLiveMapPayload(IReadOnlyList<Airline> airlines) {
        var flight = ActiveFlight;
        var user = CurrentUser;
        if (flight == null || user == null || !HasActiveRoute || !HasLiveTelemetry
            || !double.IsFinite(CurrentLatitude) || CurrentLatitude is < -90 or > 90
            || !double.IsFinite(CurrentLongitude) || CurrentLongitude is < -180 or > 180) {
            return null;
        }
        // The flight's own airline id is tried first, then the airline code split from its flight
        // number.
        var airline = airlines.FirstOrDefault(candidate => candidate.MatchesId(flight.AirlineId))
            ?? ResolveLiveAirline(flight.FlightNumber, airlines);
        var source = new LiveFlight {
            MarkerId = "self",
            Username = user.Username ?? string.Empty,
            Callsign = flight.FlightNumber ?? string.Empty,
            Lat = CurrentLatitude,
            Lon = CurrentLongitude,
            Hdg = CurrentHeading,
            Dep = flight.DepartureAirport ?? string.Empty,
            Arr = flight.ArrivalAirport ?? string.Empty,
            Aircraft = flight.AircraftType ?? string.Empty,
            Rank = user.CurrentLevel.DisplayName(),
            MemberNumber = user.MemberNumber,
            MemberCohort = user.MemberCohort,
            DepCc = FlagCc(flight.DepartureAirport),
            ArrCc = FlagCc(flight.ArrivalAirport)
        };
        var payload = BuildLiveMapPayload(source, airline, isSelf: true);
        // When no airline record matches, the name snapshotted on the flight fills in.
        if (string.IsNullOrWhiteSpace(payload.Airline)) {
            payload.Airline = flight.AirlineNameSnapshot ?? string.Empty;
        }
        return payload;
    }

    /// <summary>
    /// Airports that cannot be resolved leave names empty and coordinates null. Only other flights
    /// carry a trail; the own marker's trail is always empty.
    /// </summary>
    private LiveMapFlightPayload BuildLiveMapPayload(LiveFlight source, Airline? airline, bool isSelf) {
        var departure = ResolveLiveRouteAirport(source.Dep);
        var arrival = ResolveLiveRouteAirport(source.Arr);
        return new LiveMapFlightPayload {
            Id = source.MarkerId, Username = source.Username, Callsign = source.Callsign,
            Latitude = source.Lat, Longitude = source.Lon, Heading = source.Hdg,
            Departure = source.Dep, Arrival = source.Arr,
            DepartureName = departure?.Name ?? string.Empty, ArrivalName = arrival?.Name ?? string.Empty,
            Aircraft = source.Aircraft, Rank = source.Rank,
            MemberNumber = source.MemberNumber, MemberCohort = source.MemberCohort,
            DepartureCountry = source.DepCc, ArrivalCountry = source.ArrCc,
            Airline = airline?.Name ?? string.Empty,
            AirlineCountry = NormalizeLiveCountryCode(airline?.CountryCode),
            DepartureLatitude = departure?.Latitude, DepartureLongitude = departure?.Longitude,
            ArrivalLatitude = arrival?.Latitude, ArrivalLongitude = arrival?.Longitude,
            IsSelf = isSelf,
            Trail = isSelf ? Array.Empty<LiveFlightTrailPoint>() : _otherLiveTrails.Snapshot(source.MarkerId)
        };
    }

    /// <summary>
    /// Callsigns that do not split give null. Otherwise an ICAO code match, ignoring case, wins
    /// over an id match.
    /// </summary>
    internal static Airline? ResolveLiveAirline(string callsign, IReadOnlyList<Airline> airlines) {
        return CallsignService.TrySplit(callsign, out string airlineCode, out _)
            ? airlines.FirstOrDefault(airline => string.Equals(airline.IcaoCode, airlineCode, StringComparison.OrdinalIgnoreCase))
                ?? airlines.FirstOrDefault(airline => airline.MatchesId(airlineCode))
            : null;
    }

    /// <summary>
    /// Blank codes and any exception from the airport lookup both yield null, so one bad code never
    /// breaks the whole payload list.
    /// </summary>
    private static Airport? ResolveLiveRouteAirport(string code) {
        if (string.IsNullOrWhiteSpace(code)) {
            return null;
        }
        try {
            return Airport.GetByIcao(code);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Only exactly two ASCII letters pass, lowercased: "GB" becomes "gb", while "GBR", "G1" or
    /// null become empty.
    /// </summary>
    internal static string NormalizeLiveCountryCode(string? code) =>
        !string.IsNullOrWhiteSpace(code) && code.Length == 2 && code.All(character => character is >= 'A' and <= 'Z' or >= 'a' and <= 'z')
            ? code.ToLowerInvariant()
            : string.Empty;

    /// <summary>
    /// A non-empty issue is shown with a warning prefix. Clearing it shows the restored message
    /// only when an issue was shown earlier, and the flag keeps that from repeating. Snapshot
    /// issues use a separate flag.
    /// </summary>
    private void OnBroadcastIssueChanged(LiveFlightLease lease, string? issue) {
        if (!OwnsLiveLease(lease)) {
            return;
        }
        // The lease is checked again inside the post because it can change before the callback
        // runs.
        Dispatcher.UIThread.Post(() => {
            if (!OwnsLiveLease(lease)) {
                return;
            }
            if (!string.IsNullOrWhiteSpace(issue)) {
                _hadLiveBroadcastIssue = true;
                FlightStatus = "⚠️ " + issue;
            } else if (_hadLiveBroadcastIssue) {
                _hadLiveBroadcastIssue = false;
                FlightStatus = "Live-map sharing restored.";
            }
        });
    }

    private void OnSnapshotIssueChanged(LiveFlightLease lease, string? issue) {
        if (!OwnsLiveLease(lease)) {
            return;
        }
        Dispatcher.UIThread.Post(() => {
            if (!OwnsLiveLease(lease)) {
                return;
            }
            if (!string.IsNullOrWhiteSpace(issue)) {
                _hadLiveSnapshotIssue = true;
                FlightStatus = "⚠️ " + issue;
            } else if (_hadLiveSnapshotIssue) {
                _hadLiveSnapshotIssue = false;
                FlightStatus = "Live-map traffic restored.";
            }
        });
    }

    /// <summary>
    /// Ownership needs a live instance, a lease identical to the one held, and the service still
    /// treating that lease as current.
    /// </summary>
    private bool OwnsLiveLease(LiveFlightLease lease)
        => !_disposed && FirebaseLiveFlightService.IsExactLeaseOwner(lease, _liveLease) && _liveService.IsLeaseCurrent(lease);
    internal bool HasCommittedServiceOwnership => OwnsLiveLease(_liveLease);
    internal bool HasPendingCompletionPresentation => IsFinalizing
        || (_performanceModalRequiresFinish && IsPerformanceModalVisible && PerformanceViewModel is not null);

    /// <summary>
    /// True only for a confirmed, non-recovery attempt with an attempt id and a valid telemetry
    /// generation, under live lease ownership. The lifecycle must have started and belong to this
    /// flight id, compared ignoring case.
    /// </summary>
    private bool HasOwnedAuthoritativeActiveFlight {
        get {
            var flight = ActiveFlight;
            return HasCommittedServiceOwnership && flight is not null
                && !flight.AuthorityRecoveryOnly && flight.AuthorityStartConfirmed
                && !string.IsNullOrWhiteSpace(flight.AuthorityFlightAttemptId)
                && CareerAuthorityService.IsTelemetryGeneration(flight.AuthorityTelemetryGeneration)
                && _activeFlightLifecycleRevision > 0
                && string.Equals(_activeFlightLifecycleId, flight.Id, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Succeeds only when the lease action ran and the shared flight-safety wrapper reported that
    /// the action itself ran. The closure variable carries that inner result out.
    /// </summary>
    internal bool TryRunCommittedServiceAction(Action action) {
        if (_disposed || !_liveLease.IsValid) {
            return false;
        }
        bool ran = false;
        return _liveService.TryRunLeaseAction(_liveLease, () => {
            ran = FlightUpdateSafety.Shared.TryRunFlightAction(action);
        }) && ran;
    }

    /// <summary>
    /// Same pattern: the result is true only when the lease action ran and publish returned true.
    /// </summary>
    internal bool TryPublishUnderCommittedServiceOwnership(Func<bool> publish) {
        bool published = false;
        return !_disposed && _liveLease.IsValid && _liveService.TryRunLeaseAction(_liveLease, () => {
            published = publish();
        }) && published;
    }

    /// <summary>
    /// Swapping the same instance is a no-op. The old user's handler is removed before the swap and
    /// added to the new one after, so exactly one user's changes are observed.
    /// </summary>
    public User? CurrentUser {
        get => _currentUser;
        set {
            if (ReferenceEquals(_currentUser, value)) {
                return;
            }
            InvalidateBriefingPresentation();
            if (_currentUser != null) {
                _currentUser.PropertyChanged -= OnVatsimUserChanged;
            }
            SetProperty(ref _currentUser, value);
            if (_currentUser != null) {
                _currentUser.PropertyChanged += OnVatsimUserChanged;
            }
            ResetSimBriefSetupInput();
            UpdateVatsimMonitoring();
        }
    }

    /// <summary>
    /// Every computed property that reads ActiveFlight is raised here; a new property derived from
    /// it needs its own line here or the UI will not refresh it.
    /// </summary>
    public Flight? ActiveFlight {
        get => _activeFlight;
        set {
            if (SetProperty(ref _activeFlight, value)) {
                OnPropertyChanged(nameof(ShowStartCta));
                OnPropertyChanged(nameof(ShowFlightActionStart));
                OnPropertyChanged(nameof(ShowRosterEmptyState));
                OnPropertyChanged(nameof(HasActiveRoute));
                OnPropertyChanged(nameof(IsWaitingForSimulatorFlight));
                OnPropertyChanged(nameof(HasMapRoute));
                OnPropertyChanged(nameof(MapRouteFlight));
                OnPropertyChanged(nameof(DisplayFlightNumber));
                OnPropertyChanged(nameof(IsRecoveryOnlyActiveFlight));
                OnPropertyChanged(nameof(ShowLiveFlightFooter));
                OnPropertyChanged(nameof(CanEndFlightManually));
                OnPropertyChanged(nameof(CanRestartFlight));
                OnPropertyChanged(nameof(RecoveryOnlyCancelButtonLabel));
                OnPropertyChanged(nameof(RecoveryOnlyCancelButtonToolTip));
                OnPropertyChanged(nameof(FlightActionConfirmationTitle));
                OnPropertyChanged(nameof(FlightActionConfirmationBody));
                OnPropertyChanged(nameof(FlightActionConfirmationButton));
                OnPropertyChanged(nameof(FlightActionDismissButton));
                NotifyAircraftMatchProperties();
            }
        }
    }

    /// <summary>
    /// Completed and cancelled flights count as having no route.
    /// </summary>
    public bool HasActiveRoute => _activeFlight != null
        && _activeFlight.Status != Melsavio.Models.FlightStatus.Completed
        && _activeFlight.Status != Melsavio.Models.FlightStatus.Cancelled;

    /// <summary>
    /// With no active route, an open preflight map shows the next board flight instead.
    /// </summary>
    public bool HasMapRoute => HasActiveRoute || (IsPreflightMapOpen && _boardNextFlight != null);

    public Flight? MapRouteFlight => HasActiveRoute ? _activeFlight : IsPreflightMapOpen ? _boardNextFlight : null;

    /// <summary>
    /// The board flight's number wins over FlightNumber. Both are trimmed, and dashes are shown
    /// when neither has text.
    /// </summary>
    public string DisplayFlightNumber {
        get {
            string? boardNumber = BoardFlight?.FlightNumber?.Trim();
            if (!string.IsNullOrWhiteSpace(boardNumber)) {
                return boardNumber;
            }
            string? number = FlightNumber?.Trim();
            if (!string.IsNullOrWhiteSpace(number)) {
                return number;
            }
            return "-----";
        }
    }

    public bool IsRecoveryOnlyActiveFlight => _activeFlight?.AuthorityRecoveryOnly ?? false;

    public bool ShowLiveFlightFooter => HasActiveRoute && !IsRecoveryOnlyActiveFlight;

    public string RecoveryOnlyCancelButtonLabel => IsRecoveryOnlyActiveFlight ? "Clear stale flight" : "Cancel flight";

    public string RecoveryOnlyCancelButtonToolTip => IsRecoveryOnlyActiveFlight
        ? "Release this exact stale server attempt. It will not be flown, graded, or scored."
        : "End this attempt without rewards and return the roster leg to preflight";

    public AirportBriefing? DepartureBriefing {
        get => _departureBriefing;
        set {
            if (SetProperty(ref _departureBriefing, value)) {
                OnPropertyChanged(nameof(HasBriefing));
            }
        }
    }

    public AirportBriefing? ArrivalBriefing {
        get => _arrivalBriefing;
        set {
            if (SetProperty(ref _arrivalBriefing, value)) {
                OnPropertyChanged(nameof(HasBriefing));
            }
        }
    }

    public bool IsBriefingLoading {
        get => _isBriefingLoading;
        set => SetProperty(ref _isBriefingLoading, value);
    }

    public string BriefingUpdated {
        get => _briefingUpdated;
        set => SetProperty(ref _briefingUpdated, value);
    }

    public bool HasBriefing => _departureBriefing != null || _arrivalBriefing != null;

    /// <summary>
    /// Only a real change invalidates the briefing, and only opening the modal resets the setup
    /// input.
    /// </summary>
    public bool IsBriefingModalVisible {
        get => _isBriefingModalVisible;
        set {
            if (!SetProperty(ref _isBriefingModalVisible, value)) {
                return;
            }
            InvalidateBriefingPresentation();
            if (value) {
                ResetSimBriefSetupInput();
            }
        }
    }

    /// <summary>
    /// Stays true during a save even after the alias is set.
    /// </summary>
    public bool NeedsSimBriefSetup => CurrentUser != null
        && (IsSavingSimBriefId || string.IsNullOrWhiteSpace(CurrentUser.SimBriefAlias));

    public string SimBriefPilotIdInput {
        get => _simBriefPilotIdInput;
        set {
            // Null is stored as empty, and any real edit clears the previous error.
            if (SetProperty(ref _simBriefPilotIdInput, value ?? "")) {
                SimBriefSetupError = "";
            }
        }
    }

    public string SimBriefSetupError {
        get => _simBriefSetupError;
        private set => SetProperty(ref _simBriefSetupError, value);
    }

    public bool IsSavingSimBriefId {
        get => _isSavingSimBriefId;
        private set {
            if (SetProperty(ref _isSavingSimBriefId, value)) {
                OnPropertyChanged(nameof(NeedsSimBriefSetup));
            }
        }
    }

    public string BriefingMessage {
        get => _briefingMessage;
        set {
            if (SetProperty(ref _briefingMessage, value)) {
                OnPropertyChanged(nameof(HasBriefingMessage));
            }
        }
    }

    public bool HasBriefingMessage => !string.IsNullOrEmpty(_briefingMessage);

    public ICommand SelectBriefingTabCommand { get; private set; }

    public string BriefingTab {
        get => _briefingTab;
        set {
            if (SetProperty(ref _briefingTab, value)) {
                OnPropertyChanged(nameof(IsBriefingTab));
                OnPropertyChanged(nameof(IsAirportWeatherTab));
            }
        }
    }

    /// <summary>
    /// Tab names are compared exactly and case-sensitively.
    /// </summary>
    public bool IsBriefingTab => _briefingTab == "Briefing";

    public bool IsAirportWeatherTab => _briefingTab == "AirportWeather";

    public SimBriefBriefing? SimBriefBriefing {
        get => _simBriefBriefing;
        set {
            if (SetProperty(ref _simBriefBriefing, value)) {
                OnPropertyChanged(nameof(HasSimBriefBriefing));
            }
        }
    }

    public bool HasSimBriefBriefing => _simBriefBriefing != null;

    public bool IsSimBriefLoading {
        get => _isSimBriefLoading;
        set => SetProperty(ref _isSimBriefLoading, value);
    }

    public string SimBriefMessage {
        get => _simBriefMessage;
        set {
            if (SetProperty(ref _simBriefMessage, value)) {
                OnPropertyChanged(nameof(HasSimBriefMessage));
            }
        }
    }

    public bool HasSimBriefMessage => !string.IsNullOrEmpty(_simBriefMessage);

    /// <summary>
    /// New flight data rebuilds the radio readout and the aircraft match preview.
    /// </summary>
    public FlightData? CurrentFlightData {
        get => _currentFlightData;
        set {
            if (SetProperty(ref _currentFlightData, value)) {
                RadioReadout = AircraftRadioReadout.From(value);
                RefreshAircraftMatchPreview();
            }
        }
    }

    public bool IsConnected {
        get => _isConnected;
        set {
            if (SetProperty(ref _isConnected, value)) {
                OnPropertyChanged(nameof(MapConnectionStatus));
                // A disconnect clears the radio readout, since no simulator data backs it.
                if (!value) {
                    RadioReadout = AircraftRadioReadout.Empty;
                }
                UpdateVatsimMonitoring();
                OnPropertyChanged(nameof(IsVatsimConnected));
                OnPropertyChanged(nameof(CanRestartFlight));
                NotifyAircraftMatchProperties();
            }
        }
    }

    public bool IsFlightActive {
        get => _isFlightActive;
        set {
            // Recording state is pushed to the shared safety object on every set, even when the
            // value is unchanged.
            FlightUpdateSafety.Shared.SetRecording(_lifecycleOwnerToken, value);
            if (SetProperty(ref _isFlightActive, value)) {
                OnPropertyChanged(nameof(CanRestartFlight));
            }
        }
    }

    public bool IsFinalizing {
        get => _isFinalizing;
        set {
            if (SetProperty(ref _isFinalizing, value)) {
                NotifyRecovery();
            }
        }
    }

    public string ConnectionStatus {
        get => _connectionStatus;
        set => SetProperty(ref _connectionStatus, value);
    }

    /// <summary>
    /// Disconnected comes first; with the preflight map open, the message depends on whether a
    /// fresh start is blocked.
    /// </summary>
    public string MapConnectionStatus {
        get {
            if (!IsConnected) {
                return "Waiting for MSFS";
            }
            if (!IsPreflightMapOpen) {
                return "Connected";
            }
            return IsFreshStartBlockedVisible ? "Check departure location" : "Waiting for aircraft";
        }
    }

    public string FlightStatus {
        get => _flightStatus;
        set => SetProperty(ref _flightStatus, value);
    }

    public string BoardStartStatus {
        get => _boardStartStatus;
        private set {
            if (SetProperty(ref _boardStartStatus, value)) {
                OnPropertyChanged(nameof(HasBoardStartStatus));
            }
        }
    }

    public bool HasBoardStartStatus => !string.IsNullOrWhiteSpace(BoardStartStatus);

    public bool IsFreshStartBlockedVisible {
        get => _isFreshStartBlockedVisible;
        private set {
            if (!SetProperty(ref _isFreshStartBlockedVisible, value)) {
                return;
            }
            OnPropertyChanged(nameof(MapConnectionStatus));
            OnPropertyChanged(nameof(ShowFlightActionStart));
        }
    }

    public bool IsFreshStartRecheckBusy {
        get => _isFreshStartRecheckBusy;
        private set {
            if (!SetProperty(ref _isFreshStartRecheckBusy, value)) {
                return;
            }
            OnPropertyChanged(nameof(FreshStartRecheckLabel));
        }
    }

    public string FreshStartRecheckLabel => IsFreshStartRecheckBusy ? "Checking aircraft…" : "Recheck aircraft";

    public string FreshStartBlockTitle {
        get => _freshStartBlockTitle;
        private set => SetProperty(ref _freshStartBlockTitle, value);
    }

    public string FreshStartBlockMessage {
        get => _freshStartBlockMessage;
        private set => SetProperty(ref _freshStartBlockMessage, value);
    }

    public string FreshStartExpected {
        get => _freshStartExpected;
        private set => SetProperty(ref _freshStartExpected, value);
    }

    public string FreshStartCurrentLabel {
        get => _freshStartCurrentLabel;
        private set => SetProperty(ref _freshStartCurrentLabel, value);
    }
}
