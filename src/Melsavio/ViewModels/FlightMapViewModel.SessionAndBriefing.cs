/*
 * Ties the flight map view model to the simulator link, its committed live session and the
 * pre-flight briefing panels. Committed activation points the simulator, stage detection and
 * grading at the active flight. It then starts the live broadcast and, when needed, a lifecycle
 * claim, and each of these steps runs only while this map still owns the services or the live
 * lease. Weather and SimBrief briefings load side by side, each with its own cancellation source.
 * A shared presentation revision and the auth session generation decide whether a finished request
 * may still write to the view.
 */
using System.Diagnostics;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels
{
    public partial class FlightMapViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// The setters are private, so only this class can give these commands their instances. The
        /// null! initialisers only suppress nullable warnings.
        /// </summary>
        public ICommand ConnectSimCommand { get; private set; } = null!;
        public ICommand DisconnectSimCommand { get; private set; } = null!;
        public ICommand GenerateSimBriefCommand { get; private set; } = null!;
        public ICommand TestFlightGradingCommand { get; private set; } = null!;
        public ICommand RefreshBriefingCommand { get; private set; } = null!;
        public ICommand ShowBriefingCommand { get; private set; } = null!;
        public ICommand SaveSimBriefIdCommand { get; private set; } = null!;
        public ICommand OpenSimBriefAccountCommand { get; private set; } = null!;
        public ICommand CloseBriefingCommand { get; private set; } = null!;

        // Set once the aircraft has been seen airborne during the tracked leg.
        private bool _groundTrackingArmed;

        /* ---------------- Simulator connection ---------------- */

        public async Task ExecuteConnectSimAsync()
        {
            // A disposed map ignores the request and leaves the shared simulator service alone.
            if (_disposed) return;
            try
            {
                await _simConnectService.ConnectAsync();
                // A simulator that connected before this map owned the services raised its
                // ConnectionChanged while the map was not listening: take its state now.
                if (_simConnectService.IsConnected != IsConnected)
                    OnConnectionChanged(_simConnectService, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // A failed connect is shown in the status line and does not propagate to the
                // command caller.
                ConnectionStatus = $"MSFS connection failed: {ex.Message}";
            }
        }

        private async Task ExecuteDisconnectSimAsync()
        {
            try
            {
                await _simConnectService.DisconnectAsync();
            }
            catch (Exception ex)
            {
                // A failed disconnect is reported the same way as a failed connect.
                ConnectionStatus = $"MSFS disconnect failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Maps the career level to the grading rank. With no user, or with any level not listed
        /// (junior first officer included), grading uses the junior first officer rank.
        /// </summary>
        private PilotRank CurrentPilotRank() => (CurrentUser?.CurrentLevel ?? PilotLevel.JuniorFirstOfficer) switch
        {
            PilotLevel.FirstOfficer => PilotRank.FirstOfficer,
            PilotLevel.SeniorFirstOfficer => PilotRank.SeniorFirstOfficer,
            PilotLevel.Captain => PilotRank.Captain,
            PilotLevel.Chief => PilotRank.Chief,
            _ => PilotRank.JuniorFirstOfficer
        };

        /// <summary>
        /// Packs the two coordinate pairs into tuples for the shared distance helper.
        /// </summary>
        private double CalculateSimpleDistance(double lat1, double lon1, double lat2, double lon2)
            => CalculateDistanceBetweenPoints((lat1, lon1), (lat2, lon2));

        /* ---------------- Flight lifecycle ---------------- */

        /// <summary>Makes an authoritative flight the active leg of this map.</summary>
        public Task SetActiveFlightAsync(Flight flight) => HandleFlightStartedAsync(flight);

        /// <summary>
        /// Forwards its arguments unchanged to the handler. Committed ownership is required unless
        /// the caller passes false.
        /// </summary>
        public Task PresentFreshStartGroundRejectionAsync(
            string userId,
            string localFlightId,
            string flightAttemptId,
            string telemetryGeneration,
            string expectedDeparture,
            string message,
            bool requireCommittedOwnership = true)
            => HandleFreshStartGroundRejectionAsync(
                userId, localFlightId, flightAttemptId, telemetryGeneration,
                expectedDeparture, message, requireCommittedOwnership);

        /// <summary>Releases tracking, grading and presence of a leg the pilot skipped.</summary>
        internal Task ReleaseSkippedFlightAsync(string flightId) => SkipFlightAsync(flightId);

        /// <summary>
        /// Stops tracking and grading that this map still holds for a flight the
        /// authority no longer confirms, before the map state is reconciled.
        /// </summary>
        private async Task QuiesceRetainedFlightServicesForReconciliationAsync(
            bool stageControllerAlreadyResetForCurrentStartedFlight)
        {
            // The id is read before anything is paused, so grading is abandoned for the flight
            // that was active when reconciliation began.
            var flightId = ActiveFlight?.Id;
            // A deferred tracking start is cancelled first so it cannot start tracking again after
            // the pause below.
            CancelDeferredAuthoritativeTrackingStart();
            // The returned flag records whether the guarded action ran, and the grading flush
            // below happens only in that case.
            var quiesced = TryRunCommittedServiceAction(() =>
            {
                _simConnectService.PauseFlightTrackingForRestart();
                _flightPerformanceService.AbandonGrading(flightId);
                // The caller passes true when the stage controller was already reset for the
                // flight it just started, which avoids a second restart.
                if (!stageControllerAlreadyResetForCurrentStartedFlight)
                    _flightStageService.Restart();
            });
            // These flags are cleared even when the services could not be quiesced, so the map
            // stops treating the leg as active either way.
            IsFlightActive = false;
            // Ground tracking stays disarmed until the aircraft is seen airborne again.
            _groundTrackingArmed = false;
            if (quiesced)
                await FlushGradingTransitionAsync("Flight state refreshed.");
        }

        /// <summary>
        /// Points the simulator, stage detection, grading and the live broadcast at the
        /// committed active flight. False when this map no longer owns the services.
        /// </summary>
        internal bool ActivateCommittedFlightServices()
        {
            var flight = ActiveFlight;
            // With no flight, or a recovery-only flight, nothing is activated and the result only
            // reports whether this map owns the services.
            if (flight == null || flight.AuthorityRecoveryOnly)
                return HasCommittedServiceOwnership;
            // The route, the stage setup and grading all run inside the same ownership-guarded
            // action.
            var activated = TryRunCommittedServiceAction(() =>
            {
                _simConnectService.SetFlightRoute(flight);
                _flightStageService.SetRoute(
                    flight.DepartureAirport,
                    flight.ArrivalAirport,
                    flight.EffectiveServiceType);
                // Grading starts only when it is not already running, so activating again
                // mid-flight does not start a second grading session.
                if (!_flightPerformanceService.IsGradingActive)
                    _flightPerformanceService.StartGrading(CurrentPilotRank(), flight.Id);
            });
            if (activated)
            {
                // The broadcast starts only after the services point at the flight, and it still
                // needs the live lease held by this map.
                ActivatePreparedLiveBroadcast();
                // A map handed its flight before it owned the services (the app restarted
                // mid-flight) claims the flight's tracking session and takes the simulator
                // state it could not hear before the commit.
                if (_activeFlightLifecycleRevision <= 0
                    || !string.Equals(_activeFlightLifecycleId, flight.Id, StringComparison.OrdinalIgnoreCase))
                    _ = ClaimCommittedFlightLifecycleAsync(flight, _liveLease);
                // An owned flight's recovery is begun by whoever resumed it: only take the link state.
                if (HasOwnedAuthoritativeActiveFlight)
                    IsConnected = _simConnectService.IsConnected;
                else if (_simConnectService.IsConnected != IsConnected)
                    OnConnectionChanged(_simConnectService, EventArgs.Empty);
            }
            return activated;
        }

        /// <summary>
        /// Runs fire-and-forget. A failed call or a null revision is ignored, and the result is
        /// stored only when the lease and the exact flight object are both still current.
        /// </summary>
        private async Task ClaimCommittedFlightLifecycleAsync(Flight flight, LiveFlightLease lease)
        {
            var user = CurrentUser;
            // Without a user or an owner token there is nothing to claim. The token is created
            // when a live session begins.
            if (user == null || string.IsNullOrWhiteSpace(_lifecycleOwnerToken)) return;
            long? revision;
            try
            {
                revision = await _flightService.ClaimFlightLifecycleAsync(user.Id, flight.Id, _lifecycleOwnerToken);
            }
            catch
            {
                return;
            }
            // The await can outlive a flight switch or the loss of the lease. The reference check
            // rejects a flight object that has since been replaced, even one with the same id.
            if (!revision.HasValue || !OwnsLiveLease(lease) || !ReferenceEquals(ActiveFlight, flight)) return;
            // The revision and id are stored together. Activation claims again whenever the
            // revision is zero or below, or the stored id differs from the active flight's id.
            _activeFlightLifecycleRevision = revision.Value;
            _activeFlightLifecycleId = flight.Id;
        }

        /// <summary>
        /// Starts this map's live session: the owner check runs when the session is
        /// reserved, the proof when it is committed. After a successful owner check the
        /// previous map has yielded, so a later failure is reported as after the claim.
        /// </summary>
        internal Task<CommittedLiveSessionStartResult> BeginCommittedLiveSessionAsync(
            string uid,
            long authSessionGeneration,
            Func<bool> tryReserveOwner,
            Func<bool> proveReservedOwner)
        {
            // A disposed map fails before any reservation, so no owner change is attempted.
            if (_disposed)
                return Task.FromResult(CommittedLiveSessionStartResult.FailedBeforeLifecycleClaim);

            // The reservation callback sets this flag. Afterwards it tells whether the owner check
            // ran and returned true.
            var ownerClaimed = false;
            var reservation = _liveService.ReserveSession(uid, authSessionGeneration, () => ownerClaimed = tryReserveOwner());
            // An invalid reservation counts as a failure after the claim if the owner check had
            // already succeeded, because the previous map has yielded by then.
            if (!reservation.IsValid)
                return Task.FromResult(ownerClaimed
                    ? CommittedLiveSessionStartResult.FailedAfterLifecycleClaim
                    : CommittedLiveSessionStartResult.FailedBeforeLifecycleClaim);

            // A map disposed between reservation and commit does not commit. Otherwise the
            // reservation is committed together with the ownership proof.
            var lease = _disposed ? default : _liveService.CommitReservedSession(reservation, proveReservedOwner);
            if (!lease.IsValid)
            {
                // A failed commit releases the reservation and is always reported as after the
                // claim.
                _liveService.CancelReservedSession(reservation);
                return Task.FromResult(CommittedLiveSessionStartResult.FailedAfterLifecycleClaim);
            }

            // The lease is stored before listening starts, because the broadcast and the lifecycle
            // claim both check ownership against this value.
            _liveLease = lease;
            // The owner token is created only once and is kept for the later sessions of this map.
            if (string.IsNullOrWhiteSpace(_lifecycleOwnerToken))
                _lifecycleOwnerToken = Guid.NewGuid().ToString("N");
            // A listening failure is swallowed, and the session still counts as started.
            try { _liveService.StartListening(lease); } catch { /* Live traffic is optional. */ }
            return Task.FromResult(CommittedLiveSessionStartResult.Succeeded);
        }

        /// <summary>
        /// True when this (previous) map refuses to be replaced: it still presents a
        /// completion that the pilot has to finish.
        /// </summary>
        internal bool AcceptCommittedReplacementBoundary() => !_disposed && HasPendingCompletionPresentation;

        private void ActivatePreparedLiveBroadcast()
        {
            var flight = ActiveFlight;
            var user = CurrentUser;
            var lease = _liveLease;
            // A broadcast needs a flight, a user, a flight that is not recovery-only and a lease
            // this map still owns.
            if (flight == null || user == null || flight.AuthorityRecoveryOnly || !OwnsLiveLease(lease))
                return;
            // Before any telemetry arrives, latitude, longitude and heading go out as zero.
            var data = CurrentFlightData;
            try
            {
                // T is the current time in Unix milliseconds. The country codes are looked up from
                // the departure and arrival airports.
                _liveService.StartBroadcast(lease, new LiveFlight
                {
                    Uid = lease.Uid,
                    Username = user.EffectiveUsername,
                    Callsign = flight.FlightNumber,
                    Dep = flight.DepartureAirport,
                    Arr = flight.ArrivalAirport,
                    Aircraft = flight.AircraftType,
                    Rank = user.CurrentLevel.DisplayName(),
                    MemberNumber = user.MemberNumber,
                    MemberCohort = user.MemberCohort,
                    DepCc = FirebaseLiveFlightService.CountryCodeForAirport(flight.DepartureAirport),
                    ArrCc = FirebaseLiveFlightService.CountryCodeForAirport(flight.ArrivalAirport),
                    Lat = data?.Latitude ?? 0,
                    Lon = data?.Longitude ?? 0,
                    Hdg = data?.Heading ?? 0,
                    T = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
            }
            catch
            {
                // The live map is optional; tracking continues without it.
            }
        }

        private void DrawActiveFlightRoute(Flight flight)
        {
            // Without an attached view, or when drawing throws, _routeDrawn keeps its previous
            // value.
            if (_flightMapView == null) return;
            try
            {
                _flightMapView.DrawFlightRoute(flight.DepartureAirport, flight.ArrivalAirport);
                _routeDrawn = true;
            }
            catch { }
        }

        /* ---------------- Performance modal ---------------- */

        public void ShowPerformanceModal(
            RankConfig gradingConfig,
            double xpBonus,
            double moneyBonus,
            int completedFlights,
            Flight? flight,
            bool rewardConfirmed,
            CareerProgressSnapshot? progressBefore,
            CareerProgressSnapshot? progressAfter)
        {
            // Reward progress is built only when a flight and both career snapshots are supplied.
            // Otherwise the modal gets null progress.
            var progress = flight != null && progressBefore != null && progressAfter != null
                ? FlightRewardProgressViewModel.Create(progressBefore, progressAfter, flight, rewardConfirmed)
                : null;
            // Only a modal backed by a flight requires the pilot to finish it.
            _performanceModalRequiresFinish = flight != null;
            PerformanceViewModel = new FlightPerformanceViewModel(
                gradingConfig, xpBonus, moneyBonus, flight, rewardConfirmed, progress);
            IsPerformanceModalVisible = true;
        }

        /* ---------------- Briefing (weather + SimBrief) ---------------- */

        private SimBriefDisplayedRoute DisplayedSimBriefRoute() =>
            new(!string.IsNullOrWhiteSpace(SimBriefRouteJson), SimBriefGeneratedUtc);

        /// <summary>
        /// Both times are normalised before comparing, so two values that normalise alike count as
        /// the same generation.
        /// </summary>
        private static bool SameGenerationVersion(DateTime? first, DateTime? second) =>
            SimBriefRouteSync.NormalizeGeneratedUtc(first) == SimBriefRouteSync.NormalizeGeneratedUtc(second);

        /// <summary>
        /// A result may be applied only while the map is alive, the same user object is shown and
        /// the auth session generation is unchanged.
        /// </summary>
        private bool IsBriefingAccountCurrent(User owner, long authSession) =>
            !_disposed
            && ReferenceEquals(CurrentUser, owner)
            && _auth.SessionGeneration == authSession;

        private void ExecuteShowBriefing()
        {
            // The modal opens at once, and both loads start without being awaited, so weather and
            // SimBrief fill in independently.
            IsBriefingModalVisible = true;
            _ = LoadBriefingAsync();
            _ = LoadSimBriefBriefingAsync();
        }

        private async Task LoadBriefingAsync()
        {
            // The route flight is preferred over the active flight. The plain airport fields are
            // the last fallback.
            var flight = MapRouteFlight ?? ActiveFlight;
            var departure = flight?.DepartureAirport ?? DepartureAirport;
            var arrival = flight?.ArrivalAirport ?? ArrivalAirport;
            // Codes are trimmed, upper-cased and de-duplicated, so a leg whose departure and
            // arrival share a code requests a single airport.
            var icaos = new[] { departure, arrival }
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Select(code => code.Trim().ToUpperInvariant())
                .Distinct()
                .ToList();
            // When both codes are blank, a prompt is shown and no request is sent.
            if (icaos.Count == 0)
            {
                BriefingMessage = "Select a flight to load its airport weather.";
                return;
            }

            var cts = new CancellationTokenSource();
            // The new source is swapped in atomically and the previous one cancelled, so only the
            // latest weather load stays live.
            var previous = Interlocked.Exchange(ref _briefingCts, cts);
            try { previous?.Cancel(); } catch { }
            // The revision is captured before the await. An invalidation increments it, and the
            // result is then dropped.
            var revision = Interlocked.Read(ref _briefingPresentationRevision);
            IsBriefingLoading = true;
            BriefingMessage = "";
            try
            {
                var briefings = await _weatherService.GetBriefingsAsync(icaos, cts.Token);
                // The result is dropped after cancellation, after disposal, or when the
                // presentation revision has moved on.
                if (cts.IsCancellationRequested || _disposed ||
                    revision != Interlocked.Read(ref _briefingPresentationRevision))
                    return;
                // The lookup matches trimmed codes without regard to case. When no key matches it
                // yields the default value.
                AirportBriefing? Find(string? code) => string.IsNullOrWhiteSpace(code)
                    ? null
                    : briefings.FirstOrDefault(pair => string.Equals(pair.Key, code.Trim(), StringComparison.OrdinalIgnoreCase)).Value;
                DepartureBriefing = Find(departure);
                ArrivalBriefing = Find(arrival);
                BriefingUpdated = $"Updated {DateTime.Now:HH:mm}";
                if (!HasBriefing)
                    BriefingMessage = "Weather is unavailable for these airports.";
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // An error is shown only if the presentation revision is still the one this load
                // started with.
                if (!_disposed && revision == Interlocked.Read(ref _briefingPresentationRevision))
                    BriefingMessage = $"Weather unavailable: {ex.Message}";
            }
            finally
            {
                // Only a load whose source is still installed clears the spinner, so a newer load
                // that replaced it keeps the spinner on.
                if (ReferenceEquals(Interlocked.CompareExchange(ref _briefingCts, null, cts), cts))
                    IsBriefingLoading = false;
                // Each load disposes its own source, which is why CancelBriefingRequests only
                // cancels.
                cts.Dispose();
            }
        }

        private async Task LoadSimBriefBriefingAsync()
        {
            var user = CurrentUser;
            // The alias is trimmed. A missing user or a blank alias clears the briefing and asks
            // for a Pilot ID instead of fetching.
            var alias = user?.SimBriefAlias?.Trim();
            if (user == null || string.IsNullOrWhiteSpace(alias))
            {
                SimBriefBriefing = null;
                SimBriefMessage = "Add your SimBrief Pilot ID to load your flight plan briefing.";
                return;
            }

            var cts = new CancellationTokenSource();
            var previous = Interlocked.Exchange(ref _simBriefBriefingCts, cts);
            try { previous?.Cancel(); } catch { }
            var authSession = _auth.SessionGeneration;
            var revision = Interlocked.Read(ref _briefingPresentationRevision);
            // Checked after the await and on failure. Cancellation, a different user or auth
            // session, an alias changed meanwhile, or a newer presentation revision each discard
            // the result.
            bool Current() => !cts.IsCancellationRequested
                && IsBriefingAccountCurrent(user, authSession)
                && string.Equals(user.SimBriefAlias?.Trim(), alias, StringComparison.Ordinal)
                && revision == Interlocked.Read(ref _briefingPresentationRevision);
            IsSimBriefLoading = true;
            SimBriefMessage = "";
            try
            {
                var briefing = await _simBrief.FetchBriefingAsync(alias, cts.Token);
                if (!Current()) return;
                SimBriefBriefing = briefing;
                // A null briefing is stored as well, together with a hint to generate a plan
                // first.
                if (briefing == null)
                    SimBriefMessage = "No SimBrief flight plan found. Generate one on SimBrief first.";
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (Current())
                    SimBriefMessage = $"SimBrief briefing unavailable: {ex.Message}";
            }
            finally
            {
                if (ReferenceEquals(Interlocked.CompareExchange(ref _simBriefBriefingCts, null, cts), cts))
                    IsSimBriefLoading = false;
                cts.Dispose();
            }
        }

        /// <summary>
        /// Cancels both loads and clears both spinners at once. The sources are not disposed here,
        /// because each load disposes its own.
        /// </summary>
        private void CancelBriefingRequests()
        {
            var weather = Interlocked.Exchange(ref _briefingCts, null);
            var simBrief = Interlocked.Exchange(ref _simBriefBriefingCts, null);
            try { weather?.Cancel(); } catch { }
            try { simBrief?.Cancel(); } catch { }
            IsBriefingLoading = false;
            IsSimBriefLoading = false;
        }

        /// <summary>Running briefing requests no longer belong to what is shown.</summary>
        private void InvalidateBriefingPresentation()
        {
            // The revision is incremented before cancelling, so a load that is already past its
            // await also drops its result.
            Interlocked.Increment(ref _briefingPresentationRevision);
            CancelBriefingRequests();
        }

        private void OnBriefingAuthChanged()
        {
            // The work is posted to the UI thread before any view state is touched.
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed) return;
                var generation = _auth.SessionGeneration;
                // Exchange records the new generation and stops when it equals the last one
                // handled, so repeated notifications for one session do nothing.
                if (Interlocked.Exchange(ref _briefingAuthSessionGeneration, generation) == generation) return;
                InvalidateBriefingPresentation();
                SimBriefBriefing = null;
                SimBriefMessage = "";
                ResetSimBriefSetupInput();
            });
        }

        private void ResetSimBriefSetupInput()
        {
            SimBriefPilotIdInput = "";
            SimBriefSetupError = "";
        }

        private async Task SaveSimBriefIdAsync()
        {
            // The flag lets only one save run at a time. A second attempt returns before the try,
            // so it does not reset the flag held by the running save.
            if (Interlocked.Exchange(ref _simBriefIdSaveInProgress, 1) != 0) return;
            var user = CurrentUser;
            // Captured before any await, so the later account checks compare against the session
            // that started the save.
            var authSession = _auth.SessionGeneration;
            try
            {
                if (user == null) return;
                var pilotId = (SimBriefPilotIdInput ?? "").Trim();
                if (!FtuxViewModel.IsValidSimBriefPilotId(pilotId))
                {
                    SimBriefSetupError = "Enter the 1–7 digit Pilot ID from your SimBrief account.";
                    return;
                }
                IsSavingSimBriefId = true;
                // The edit is made on a freshly fetched copy, not on the shown user. A missing
                // career becomes an error message in the catch below.
                var stored = await _userService.GetUserAsync(user.Id)
                    ?? throw new InvalidOperationException("The current career is unavailable.");
                if (!IsBriefingAccountCurrent(user, authSession)) return;
                var previousId = stored.SimBriefAlias;
                stored.SimBriefAlias = pilotId;
                // If the update fails, the fetched copy gets its old alias back before the error
                // is rethrown into the catch below.
                try { await _userService.UpdateUserAsync(stored); }
                catch { stored.SimBriefAlias = previousId; throw; }
                // The in-memory user is updated and the briefing reloaded only while the same
                // account is still shown.
                if (!IsBriefingAccountCurrent(user, authSession)) return;
                user.SimBriefAlias = pilotId;
                ResetSimBriefSetupInput();
                IsSavingSimBriefId = false;
                // The alias was changed directly on the user, so NeedsSimBriefSetup has to be
                // raised by hand.
                OnPropertyChanged(nameof(NeedsSimBriefSetup));
                // The briefing reloads with the new alias while the save flag is still held, so
                // another save cannot start during the fetch.
                await LoadSimBriefBriefingAsync();
            }
            catch (Exception ex)
            {
                // A failure is reported only to the account that started the save.
                if (IsBriefingAccountCurrent(user!, authSession))
                    SimBriefSetupError = $"Couldn't save your SimBrief Pilot ID: {ex.Message}";
            }
            finally
            {
                // Cleared here as well, so early returns and failures also drop the saving state.
                IsSavingSimBriefId = false;
                Interlocked.Exchange(ref _simBriefIdSaveInProgress, 0);
            }
        }

        private void ExecuteOpenSimBriefAccount()
        {
            try
            {
                // Opens the SimBrief account page in the default browser through shell execution.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://dispatch.simbrief.com/account",
                    UseShellExecute = true
                });
            }
            catch
            {
                SimBriefSetupError = "Couldn't open SimBrief. Visit dispatch.simbrief.com/account.";
            }
        }

        /// <summary>
        /// Opens SimBrief dispatch prefilled with the flight. An approximate aircraft
        /// profile is disclosed first; generating then needs the modal's confirmation key.
        /// </summary>
        private void ExecuteGenerateSimBrief(string? confirmationKey = null)
        {
            var alias = CurrentUser?.SimBriefAlias?.Trim();
            if (string.IsNullOrWhiteSpace(alias))
            {
                // Without an alias, the connect form of the SimBrief modal is shown instead of
                // dispatch.
                ShowSimBriefModal(connect: true);
                return;
            }

            var flight = MapRouteFlight;
            // With no route flight, the aircraft falls back to the title the simulator reports.
            var aircraft = flight?.AircraftType ?? CurrentFlightData?.AircraftTitle;
            var disclosure = SimBriefProxyDisclosure(aircraft);
            // The key ties consent to a flight id and an aircraft. For flight 42 flying an A320 it
            // is "42|A320", so changing either one asks for confirmation again.
            var key = $"{flight?.Id}|{aircraft}";
            // When a disclosure applies and the key does not match, the modal shows it and stores
            // the key, and the confirmation later passes that key back.
            if (disclosure != null && !string.Equals(confirmationKey, key, StringComparison.Ordinal))
            {
                ShowSimBriefModal(connect: false);
                SimBriefModalTitle = "Approximate SimBrief profile";
                SimBriefModalBody = disclosure;
                _simBriefProxyConfirmationKey = key;
                return;
            }

            var url = BuildSimBriefUrl(flight, CurrentFlightData, FlightNumber, DepartureAirport, ArrivalAirport, alias, DateTime.UtcNow);
            // An empty URL means no plan can be built for this aircraft and route, and only a
            // status message is shown.
            if (string.IsNullOrEmpty(url))
            {
                FlightStatus = "SimBrief can't plan this aircraft on this route.";
                return;
            }

            // Route sync learns that dispatch opened before the browser starts, even if the launch
            // then fails.
            _simBriefRouteSync.DispatchOpened(flight?.Id);
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch
            {
                // A failed launch shows a status message.
                FlightStatus = "Couldn't open SimBrief in your browser.";
            }
        }
    }
}
