using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Melsavio.Models;
using Melsavio.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Melsavio.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Dismisses the route-update toast. A preview toast is only cleared locally, while a real
        /// pending update is recorded as dismissed through the route update service. Afterwards
        /// PendingRouteUpdate is read again from the service, so any update the service still holds
        /// replaces the dismissed one. If recording the dismissal throws, the toast stays (the
        /// service's pending value wins when present) and the status line shows the error message.
        /// </summary>
        private void DismissRouteUpdate()
        {
            var pending = PendingRouteUpdate;
            if (pending is null)
                return;

            try
            {
                if (!_isRouteUpdatePreviewToast)
                    _routeUpdateService.DismissPendingUpdate(pending);
                // The preview flag is reset on every successful dismissal, so the next toast
                // starts as a real update unless something sets the flag again.
                _isRouteUpdatePreviewToast = false;
                PendingRouteUpdate = _routeUpdateService.PendingUpdate;
                RouteUpdateStatus = string.Empty;
            }
            catch (Exception ex)
            {
                PendingRouteUpdate = _routeUpdateService.PendingUpdate ?? PendingRouteUpdate;
                RouteUpdateStatus = $"Could not save dismissal: {ex.Message}";
            }
        }

        /// <summary>
        /// Reloads the current airline with its routes after a catalog update and re-renders the
        /// page the user is on. The career and session are captured before the await and checked
        /// again under _authenticatedSessionGate afterwards, so an airline fetched for one pilot is
        /// not attached after a sign-out or an account switch. Any exception leaves the page as it
        /// was.
        /// </summary>
        private async Task RefreshCurrentPageAfterCatalogUpdateAsync()
        {
            if (!TryCaptureCurrentAuthenticatedCareer(
                out var ownerUser,
                out var ownerSession,
                requireVerifiedUsername: true))
            {
                return;
            }

            try
            {
                // A blank CurrentAirlineId skips the fetch, and the airline is then cleared to
                // null.
                Airline? airline = string.IsNullOrWhiteSpace(ownerUser.CurrentAirlineId)
                    ? null
                    : await _airlineService.GetAirlineWithRoutesAsync(ownerUser.CurrentAirlineId);
                string? page;
                // The career check, the airline assignment and the page read happen under one
                // lock, so all three describe the same authenticated state. The notification and
                // the redraw run outside the lock.
                lock (_authenticatedSessionGate)
                {
                    if (!IsAuthenticatedUserOperationCurrent(
                        ownerSession,
                        ownerUser,
                        requireVerifiedUsername: true))
                    {
                        return;
                    }

                    ownerUser.CurrentAirline = airline;
                    page = _currentPage;
                }
                // CurrentUser is raised explicitly because the existing user object was changed,
                // not replaced.
                OnPropertyChanged(nameof(CurrentUser));
                RefreshCapturedPage(page, includeFlightMap: true);
            }
            catch
            {
                // Keep the page untouched if the local career vanished while the
                // catalog update was finishing.
            }
        }

        /// <summary>
        /// Debug-only tool. It asks the career authority to seed mastery counts on the server,
        /// applies that result, and then writes a local history of completed flights for the map
        /// views. The server step must succeed first, and a null result counts as failure. The
        /// local seed is skipped when the first planned flight already exists with its expected
        /// arrival, so running it again does not write a second batch. Status text is written only
        /// while the same session and career are still current.
        /// </summary>
        private async Task SeedDummyMasteryFlightsAsync()
        {
            if (!IsDebugBuild
                || !TryCaptureCurrentAuthenticatedCareer(
                    out var operationUser,
                    out var session,
                    requireVerifiedUsername: true))
            {
                return;
            }

            try
            {
                var userId = operationUser.Id;
                var devResult = await _careerAuthority.DevMutateAsync(
                    userId,
                    "seed_mastery",
                    NewDevOperationId()).ConfigureAwait(true);
                if (devResult is null)
                    throw new InvalidOperationException("The server did not confirm the mastery seed.");
                await ApplyDevAuthorityResultAsync(
                    devResult,
                    operationUser,
                    session).ConfigureAwait(true);

                // Idempotent local cosmetic history for Areas and Airports maps.
                // It contains no user-supplied SimBrief/VATSIM route data.
                var masteryFlightsSeeded = $"devseed-{userId}-KE-0";
                // The probe id equals the id the loop below gives the first KE flight (k = 0),
                // which flies outbound from RKSI to KLAX. Finding that flight with arrival KLAX
                // means an earlier run already seeded the history.
                var flightsMapSeed = await _flightService
                    .GetFlightAsync(masteryFlightsSeeded).ConfigureAwait(true);
                if (flightsMapSeed != null && flightsMapSeed.ArrivalAirport == "KLAX")
                {
                    if (IsAuthenticatedUserOperationCurrent(
                        session,
                        operationUser,
                        requireVerifiedUsername: true))
                    {
                        DevGrantStatus = "Mastery counts confirmed on the server; local map seed already exists.";
                    }
                    return;
                }

                (string AirlineCode, int Qty, string Anchor, string[] Dests, string[] Types)[] masteryPlan = new[]
                {
                    ("KE", 250, "RKSI", new[] { "KLAX","RJTT","RJAA","ZBAA","ZSPD","VHHH","RCTP","VTBS","WSSS","WMKK","VVTS","KJFK","KSFO","KSEA","YSSY","EGLL","LFPG","EDDF","PHNL","RJOO" }, new[] { "B77W","A388","B789","A333","B738" }),
                    ("YP", 120, "RKSI", new[] { "KLAX","KEWR","KSFO","RJAA","VTBS","VVTS","PHNL","WSSS" }, new[] { "B789" }),
                    ("EY",  45, "OMAA", new[] { "EGLL","LFPG","EDDF","LIRF","VIDP","VABB","WSSS","RJAA","YSSY","KJFK" }, new[] { "B789","A388","B77W" }),
                    ("DL",  16, "KATL", new[] { "KLAX","KJFK","KSEA","KMSP","KDTW","KSLC","KMIA","KBOS","EGLL","EHAM" }, new[] { "B739","A333","B764","A321" }),
                };

                // Each tuple in the plan is one airline. Its Qty flights alternate between leaving
                // and returning to Anchor, and they cycle through Dests and Types. The totals are
                // 250 + 120 + 45 + 16 = 431 flights. seq counts across all airlines, so flight n
                // is dated n days before now and no two seeded flights share a departure day.
                var seedNow = DateTime.UtcNow;
                var seedFlights = new List<Flight>();
                var seq = 0;
                foreach (var (AirlineCode, Qty, Anchor, Dests, Types) in masteryPlan)
                {
                    for (var k = 0; k < Qty; k++)
                    {
                        seq++;
                        // The destination changes only every second flight, so each destination
                        // gets an out-and-back pair. For KE, k = 0 is RKSI to KLAX, k = 1 is KLAX
                        // to RKSI and k = 2 is RKSI to RJTT. At k = 40 the 20-entry list wraps
                        // back to KLAX.
                        var dest = Dests[(k / 2) % Dests.Length];
                        var outbound = k % 2 == 0;
                        var origin = outbound ? Anchor : dest;
                        var other = outbound ? dest : Anchor;

                        // A great-circle result of zero or less falls back to a fixed 758 nm, so
                        // Distance and the block-time estimate stay positive.
                        var nm = RouteDataLoader.GreatCircleNm(origin, other);
                        if (nm <= 0) nm = 758;
                        var ete = RouteDataLoader.EstimateBlockTime(nm);
                        var when = seedNow.AddDays(-seq);

                        // Ids are fixed per user, airline and index, which is what the existence
                        // probe above relies on. Flight numbers use 1000 + k, so KE starts at
                        // KE1000. XP and grade are spread with modular arithmetic: k = 0 gives 300
                        // XP and 72 %, and k = 1 gives 337 XP and 79 %. XP stays within 300–799
                        // and the grade within 72–97 %.
                        seedFlights.Add(new Flight
                        {
                            Id = $"devseed-{userId}-{AirlineCode}-{k}",
                            FlightNumber = CallsignService.Build(
                                RouteDataLoader.Instance.ResolveAirlineIcao(AirlineCode),
                                AirlineCode,
                                $"{AirlineCode}{1000 + k}",
                                1000 + k),
                            DepartureAirport = origin,
                            ArrivalAirport = other,
                            Distance = nm,
                            AircraftType = Types[k % Types.Length],
                            ScheduledDeparture = when,
                            ScheduledArrival = when.Add(ete),
                            ScheduledDuration = ete,
                            ActualDeparture = when,
                            ActualArrival = when.Add(ete),
                            UserId = userId,
                            AirlineId = AirlineCode,
                            IsCustomFlight = false,
                            Status = FlightStatus.Completed,
                            FailureTier = FlightFailureTier.Clean,
                            IsAwarded = true,
                            AwardedXP = 300 + (k * 37) % 500,
                            AwardedGradePercent = 72 + (k * 7) % 26,
                        });
                    }
                }

                // All seeded flights are written in one call. The success message is set only if
                // the same career and session are still active.
                await _flightService.SeedFlightsAsync(seedFlights).ConfigureAwait(true);
                if (IsAuthenticatedUserOperationCurrent(
                    session,
                    operationUser,
                    requireVerifiedUsername: true))
                {
                    DevGrantStatus = "Mastery counts confirmed on the server and local map history seeded.";
                }
            }
            catch (Exception ex)
            {
                // A failure in the server step or in the local seed is reported through
                // DevGrantStatus, again only while the career is still current.
                if (IsAuthenticatedUserOperationCurrent(
                    session,
                    operationUser,
                    requireVerifiedUsername: true))
                {
                    DevGrantStatus = "Mastery seed failed: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Runs two dependent steps: it resolves a username, then builds state for that name. A
        /// null, empty or whitespace username returns (false, null, default) without calling
        /// initializeBusinessState. Otherwise the value comes back with Success set to true.
        /// Exceptions from either delegate propagate. ConfigureAwait(false) means the continuations
        /// do not return to the caller's synchronization context.
        /// </summary>
        internal static async Task<(bool Success, string? Username, T? Value)>
            InitializeAfterClaimedUsernameAsync<T>(
                Func<Task<string?>> resolveUsername,
                Func<string, Task<T>> initializeBusinessState)
        {
            if (resolveUsername == null)
                throw new ArgumentNullException(nameof(resolveUsername));
            if (initializeBusinessState == null)
                throw new ArgumentNullException(nameof(initializeBusinessState));

            var username = await resolveUsername().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(username))
                return (false, null, default);

            var value = await initializeBusinessState(username).ConfigureAwait(false);
            return (true, username, value);
        }

        /// <summary>
        /// True only when the authenticated UID is not blank and equals the owner UID under an
        /// ordinal, case-sensitive comparison. A blank authenticated UID never matches, not even an
        /// identical blank owner, and "abc" against "ABC" does not match.
        /// </summary>
        internal static bool IsExactAuthenticatedUid(
            string? authenticatedUid,
            string? ownerUid)
        {
            return !string.IsNullOrWhiteSpace(authenticatedUid)
                && string.Equals(ownerUid, authenticatedUid, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the candidate only when its Id is exactly the authenticated UID, and null
        /// otherwise. Callers can therefore treat a career stored for another account the same as a
        /// missing one.
        /// </summary>
        internal static User? AcceptUidBoundCareer(
            string? authenticatedUid,
            User? candidate)
        {
            return candidate is not null
                && IsExactAuthenticatedUid(authenticatedUid, candidate.Id)
                    ? candidate
                    : null;
        }

        /// <summary>
        /// Decides whether a startup failure is temporary, so that a retry or the offline career
        /// may be used. Backend errors count as transient for 408, 429 and any status of 500 or
        /// above, but the two account-privacy codes are checked first and are always definitive. An
        /// HttpRequestException without a status code, which is a failure below HTTP, is transient;
        /// with a code, the same 408/429/5xx rule applies. Cancellation and timeouts are transient,
        /// and every other exception, such as a backend 401 or 404, is not.
        /// </summary>
        internal static bool IsTransientAuthenticatedStartupFailure(Exception exception)
        {
            ArgumentNullException.ThrowIfNull(exception);

            if (exception is MelsavioBackendException backend)
            {
                if (IsDefinitiveAccountPrivacyFailure(backend))
                    return false;
                var statusCode = (int)backend.StatusCode;
                return backend.StatusCode == System.Net.HttpStatusCode.RequestTimeout
                    || backend.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                    || statusCode >= 500;
            }

            if (exception is System.Net.Http.HttpRequestException http)
            {
                if (http.StatusCode is null)
                    return true;
                var statusCode = (int)http.StatusCode.Value;
                return http.StatusCode == System.Net.HttpStatusCode.RequestTimeout
                    || http.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                    || statusCode >= 500;
            }

            return exception is OperationCanceledException or TimeoutException;
        }

        /// <summary>
        /// True only for a backend exception that carries one of the two privacy codes. Any other
        /// exception type returns false.
        /// </summary>
        internal static bool IsDefinitiveAccountPrivacyFailure(Exception exception)
        {
            return exception is MelsavioBackendException melsavio
                && (melsavio.HasCode("account_privacy_migration_required")
                    || melsavio.HasCode("account_privacy_verification_failed"));
        }

        /// <summary>
        /// Airport, country and newly bought routes come exclusively from the
        /// server. A known row for the exact same Firebase UID may be opened
        /// temporarily when that server cannot be reached, without inventing or
        /// unlocking anything.
        /// </summary>
        internal static bool CanUsePreviouslyVerifiedLocalCareerOffline(
            string authenticatedUid,
            User? candidate)
        {
            // Every condition must hold. The UID must match exactly. The offline verification
            // stamp must have Kind Utc or Local; Unspecified is rejected because converting it to
            // UTC would have to assume local time. The stamp may be at most five minutes in the
            // future, which allows for clock drift. It must have been recorded for this same UID,
            // and the username must validate as canonical for the UID. There is no lower age
            // limit, so an old stamp still qualifies.
            if (candidate is not null
                && IsExactAuthenticatedUid(authenticatedUid, candidate.Id)
                && candidate.OfflineStartupVerifiedAtUtc is { } verifiedUtc
                && verifiedUtc.Kind != DateTimeKind.Unspecified
                && verifiedUtc.ToUniversalTime() <= DateTime.UtcNow.AddMinutes(5)
                && string.Equals(
                    candidate.OfflineStartupVerifiedUid,
                    authenticatedUid,
                    StringComparison.Ordinal)
                && UsernamePolicy.TryValidateCanonical(
                    candidate.Username,
                    authenticatedUid,
                    out _,
                    out _))
            {
                try
                {
                    // The stored home country must already be in its supported, normalized form.
                    // If normalizing would turn it into a different code (case and surrounding
                    // whitespace aside), or if normalizing throws, the career is refused.
                    return string.Equals(
                        PilotProfileService.NormalizeSupportedCountry(
                            candidate.HomeCountryCode),
                        candidate.HomeCountryCode?.Trim(),
                        StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Opens the local career in offline mode after a startup failure and returns true only
        /// when the offline session is fully installed. The failure must be transient, the stored
        /// user must load and be bound to careerId, and CanUsePreviouslyVerifiedLocalCareerOffline
        /// must accept it. Before CurrentUser is published, installation clears route packs, the
        /// store session and route updates. If any step throws, the partly applied user, the email
        /// binding and the store session are rolled back, and false lets the caller go on to its
        /// normal error handling.
        /// </summary>
        private async Task<bool> TryActivatePreviouslyVerifiedOfflineCareerAsync(
            string careerId,
            AuthenticatedSessionBoundary session,
            Exception failure)
        {
            // Non-transient failures, such as privacy verdicts or 4xx errors other than 408 and
            // 429, never lead to offline mode.
            if (!IsTransientAuthenticatedStartupFailure(failure))
                return false;

            User? candidate;
            try
            {
                var expectedUid = careerId;
                var loaded = await _userService.GetUserAsync(careerId).ConfigureAwait(true);
                candidate = AcceptUidBoundCareer(expectedUid, loaded);
                // A session change during the local read throws here. The catch absorbs it, so a
                // sign-in that has gone stale does not activate offline mode.
                EnsureAuthenticatedSessionCurrent(session);
            }
            catch
            {
                return false;
            }

            if (!CanUsePreviouslyVerifiedLocalCareerOffline(
                careerId,
                candidate) || candidate is null)
            {
                return false;
            }

            try
            {
                // Archive route packs from the last verification are cleared on the offline copy
                // before it is shown.
                candidate.ClearVerifiedArchiveRoutePacks();
                StorePage.ResetSession();
                _routeUpdateService.Stop();
                PendingRouteUpdate = null;
                RouteUpdateStatus = string.Empty;
                _emailService.SetActiveUser(candidate.Id);
                // The session is checked again after the side effects but before CurrentUser and
                // IsOfflineSession are set. A sign-out during setup therefore leaves no offline
                // user published, and the catch unwinds the rest.
                EnsureAuthenticatedSessionCurrent(session);
                _careerRecoveryBlocked = false;
                IsOfflineSession = true;
                CurrentUser = candidate;
                AuthStatus =
                    "Offline mode — using your last server-verified local career.";
                // The retry command is disabled while IsAuthBusy is set, and
                // RetryCareerRecoveryAsync itself also returns early when busy.
                CurrentViewModel = new StatusPageViewModel(
                    "You're offline",
                    "Melsavio loaded the last server-verified career for this Firebase account. Purchases, leaderboards, route updates, and server-owned route entitlements stay disabled until online verification succeeds.",
                    "Open dashboard",
                    ShowDashboardCommand,
                    "Retry online",
                    new AsyncRelayCommand(
                        RetryCareerRecoveryAsync,
                        () => !IsAuthBusy));
                CurrentPage = "Offline";
                return true;
            }
            catch
            {
                try { _emailService.SetActiveUser(null); } catch { }
                StorePage.ResetSession();
                CurrentUser = null;
                IsOfflineSession = false;
                return false;
            }
        }

        /// <summary>
        /// Undoes an offline session. It clears route packs on the offline user, unbinds the email
        /// service, stops route updates, resets the store and then drops CurrentUser. Each external
        /// call sits in its own try, so one failing teardown step does not leave the user
        /// published. When no offline session is active it does nothing.
        /// </summary>
        private void ClearOfflineCareerExposure()
        {
            if (!IsOfflineSession)
                return;

            try { CurrentUser?.ClearVerifiedArchiveRoutePacks(); }
            catch { }
            try { _emailService.SetActiveUser(null); } catch { }
            try { _routeUpdateService.Stop(); } catch { }
            StorePage.ResetSession();
            CurrentUser = null;
            IsOfflineSession = false;
        }

        /// <summary>
        /// Main pipeline for loading the career of an authenticated account. It also runs after
        /// username setup and on recovery retries. The order of steps matters: token, email and
        /// push binding, username claim, home country, two career establishments, then checks on
        /// the username and the sealed archive state before anything is published. Each branch ends
        /// in username setup, career creation, an offline session, an error handler, a thrown
        /// exception, or a published CurrentUser.
        /// </summary>
        private async Task LoadCurrentUser(
            AuthUser account,
            AuthenticatedSessionBoundary session)
        {
            var careerId = account.Uid;
            // The token is read without forcing a refresh. The session check that follows stops
            // the load if the sign-in changed during the read.
            AuthenticationToken = await _authService.GetAuthenticationTokenAsync(
                forceRefresh: false).ConfigureAwait(true);
            EnsureAuthenticatedSessionCurrent(session);

            var normalizedFirebaseEmail =
                Melsavio.Services.AuthEmail.NormalizeForIdentity(account.Email);
            if (normalizedFirebaseEmail is null)
            {
                // Firebase email/password creation normally requires an email.
                // A no-email token is therefore not a valid Melsavio career owner.
                StatusMessageService.Instance.Error(
                    "Melsavio could not prove this account owns an email address, so your career was not opened on this device.",
                    duration: TimeSpan.FromSeconds(9));
                ResetSignedOutState("This account's email could not be verified. Sign in again or subscribe for email changes.");
                await _authService.SignOutAsync().ConfigureAwait(true);
                return;
            }

            // The career is intentionally stored under the immutable Firebase UID.
            // Preserve the legacy path-style ID for compatibility, but never allow
            // it to make one signed-out/signed-in account's cloud workspace block
            // another account.
            _emailService.SetActiveUser(careerId);
            // AuthService has already stored and serialized the exact same usable
            // token. Calling the token service again only locks/runs the factory;
            // it cannot create a second FCM upload.
            await _emailService.ReconcileStoredPushTokenAsync(default, careerId)
                .ConfigureAwait(true);
            // Binding and push reconciliation are done for the UID before any username or career
            // read, so later steps act for this account.
            EnsureAuthenticatedSessionCurrent(session);

            // Null when the account has not claimed a name; otherwise the canonical form returned
            // by ResolveUsernameAsync.
            string? claimedUsername;
            try
            {
                claimedUsername = await ResolveUsernameAsync(
                    careerId,
                    session.Token).ConfigureAwait(true);
                EnsureAuthenticatedSessionCurrent(session);
            }
            catch (OperationCanceledException)
                when (!IsAuthenticatedSessionCurrent(session))
            {
                // Cancellation becomes a session-invalidated signal only when the session really
                // ended. A cancellation from the 12-second username limit while the session is
                // still current falls through to the general handler below.
                throw new AuthenticatedSessionInvalidatedException();
            }
            catch (Exception ex)
            {
                // A transient failure may fall back to the verified offline career.
                // ShouldUseVerifiedOfflineCareerAfterFailure gates the attempt, and the activation
                // method checks transience again. If neither opens a career,
                // HandleUsernameResolutionFailureAsync decides what the user sees.
                if (ShouldUseVerifiedOfflineCareerAfterFailure(careerId, ex)
                    && await TryActivatePreviouslyVerifiedOfflineCareerAsync(
                        careerId,
                        session,
                        ex).ConfigureAwait(true))
                {
                    return;
                }

                await HandleUsernameResolutionFailureAsync(ex).ConfigureAwait(true);
                return;
            }

            // No claim yet, so the user picks a username before any career is read.
            if (string.IsNullOrWhiteSpace(claimedUsername))
            {
                ShowUsernameSetup(account, session);
                return;
            }

            string? firstPartyCountryCode;
            try
            {
                firstPartyCountryCode = await ResolveHomeCountryAsync(
                    session.Token).ConfigureAwait(true);
                EnsureAuthenticatedSessionCurrent(session);
            }
            catch (OperationCanceledException)
                when (!IsAuthenticatedSessionCurrent(session))
            {
                throw new AuthenticatedSessionInvalidatedException();
            }
            catch (Exception ex)
            {
                // Unlike username failures, country failures have no offline fallback here and go
                // straight to the career-initialization handler.
                await HandleCareerInitializationFailureAsync(ex).ConfigureAwait(true);
                return;
            }

            // Without a server-side country, career creation is offered with the device's country
            // code as the starting value.
            if (string.IsNullOrWhiteSpace(firstPartyCountryCode))
            {
                ShowCareerCreation(
                    claimedUsername,
                    PilotProfileService.LocalDeviceHomeCountryCode(),
                    account,
                    session);
                return;
            }

            // The first establishment publishes the page (its last argument is publishPage). If
            // the result carries a career allowance that TryConsumeCareerAllowance accepts, the
            // pilot goes to career creation with the server country instead.
            var firstLoad =
                await EstablishCurrentCareerAsync(
                    null,
                    session,
                    account.Email,
                    true).ConfigureAwait(true);
            if (TryConsumeCareerAllowance(firstLoad.CareerAllowance))
            {
                ShowCareerCreation(
                    claimedUsername,
                    firstPartyCountryCode,
                    account,
                    session);
                return;
            }

            // The code treats the first load as having returned a user here. If the career id it
            // reports differs from the Firebase UID, email and push bindings are pointed at the
            // UID again before the second read.
            var authoritativeCareerId = firstLoad.User!.Id;
            var expectedUid = careerId;
            if (!string.Equals(authoritativeCareerId, expectedUid, StringComparison.Ordinal))
            {
                _emailService.SetActiveUser(expectedUid);
                await _emailService.ReconcileStoredPushTokenAsync(
                    default,
                    expectedUid).ConfigureAwait(true);
                EnsureAuthenticatedSessionCurrent(session);
            }

            User resolvedUser;
            try
            {
                // A second establishment, this time without publishing, yields the user that is
                // checked and saved below. Its allowance is checked again in the same way.
                var secondLoad =
                    await EstablishCurrentCareerAsync(
                        null,
                        session,
                        account.Email,
                        false).ConfigureAwait(true);
                resolvedUser = secondLoad.User!;
                if (TryConsumeCareerAllowance(secondLoad.CareerAllowance))
                {
                    ShowCareerCreation(
                        claimedUsername,
                        firstPartyCountryCode,
                        account,
                        session);
                    return;
                }
            }
            catch (OperationCanceledException)
                when (!IsAuthenticatedSessionCurrent(session))
            {
                throw new AuthenticatedSessionInvalidatedException();
            }
            catch
            {
                // A local persistence race after a successful sealed round trip is
                // not by itself a definitive career denial. Never advance without
                // a user bound to the exact Firebase UID, but retain a strict,
                // clearly marked last-verified UID->user offline path.
                if (ShouldUseVerifiedOfflineCareerAfterFailure(expectedUid,
                        new InvalidOperationException(
                            "This Melsavio API build predates first-party identity " +
                            "and sealed career reads.")))
                {
                    // Offline fallback after the second read fails. Only a local user bound to the
                    // exact UID is opened, marked offline and shown on the dashboard. Without such
                    // a user, the failure is reported as an exception that asks the pilot to sign
                    // in again.
                    var local = await _userService.GetUserAsync(
                        expectedUid).ConfigureAwait(true);
                    var bound = AcceptUidBoundCareer(expectedUid, local);
                    EnsureAuthenticatedSessionCurrent(session);
                    if (bound is not null)
                    {
                        CurrentUser = bound;
                        IsOfflineSession = true;
                        AuthStatus = "Offline mode — Melsavio loaded this device's local career for this Firebase account. Airport, country, and route changes are disabled until the server is reachable.";
                        ShowDashboard();
                        _ = _analyticsService.TrackSessionAsync(account, CurrentUser, CurrentPage);
                        return;
                    }
                }
                throw new InvalidOperationException(
                    "Melsavio created your career but could not open it reliably. Please sign out and sign in again.");
            }

            // Captured before CurrentUser changes, so ClassifyUserLoad can tell a refresh of the
            // same career from a switch to another one.
            var previousCareerId = CurrentUser?.Id;

            // The stored profile name counts only when it is canonical for this UID; otherwise
            // normalizedProfileName is null.
            var normalizedProfileName = UsernamePolicy.TryValidateCanonical(
                resolvedUser.Username,
                expectedUid,
                out var cachedProfileName,
                out _)
                    ? cachedProfileName
                    : null;

            var authoritativeUsername = normalizedProfileName ?? string.Empty;
            // The pilot goes on only if the stored name and the claimed name are identical. For
            // example, a claim of "Pilot_1" against a stored "Pilot_2", or an invalid stored name,
            // returns to username setup with the claim filled in and nothing overwritten.
            var usernameAgreesWithAuthority = normalizedProfileName is not null
                && string.Equals(
                    normalizedProfileName,
                    claimedUsername,
                    StringComparison.Ordinal);

            if (!usernameAgreesWithAuthority)
            {
                StatusMessageService.Instance.Error(
                    normalizedProfileName is null
                        ? "Melsavio could not verify this username claim, so it stayed on setup instead of opening a cached profile."
                        : "Melsavio already has a different profile name for this account, so it stayed on setup instead of overwriting the claim.",
                    duration: TimeSpan.FromSeconds(7));
                ShowUsernameSetup(account, session, claimedUsername);
                return;
            }

            // Writes the verified identity fields back before the final checks. Normalize produces
            // the lookup form, the UID records which account verified the name, and a missing
            // change count starts at 0.
            resolvedUser.Username = authoritativeUsername;
            resolvedUser.UsernameNormalized =
                UsernamePolicy.Normalize(authoritativeUsername);
            resolvedUser.UsernameVerificationFirebaseUid = expectedUid;
            resolvedUser.UsernameVerifiedChangeCount ??= 0;
            await _userService.UpdateUserAsync(resolvedUser).ConfigureAwait(true);
            EnsureAuthenticatedSessionCurrent(session);

            var finalSameCareer =
                AcceptUidBoundCareer(expectedUid, resolvedUser);
            // Final gate before publishing. The saved career must still be bound to the UID and
            // all four archive collections must be present. The ranking country must equal both
            // the normalized home country and the device's home country code, and the username
            // fields must match what was just written. Any mismatch throws instead of creating a
            // replacement career.
            if (finalSameCareer is null
                || finalSameCareer.VerifiedArchiveCountries is null
                || finalSameCareer.VerifiedArchiveAirports is null
                || finalSameCareer.UnlockedLondonRouteIds is null
                || finalSameCareer.UnlockedChileRouteIds is null
                || !string.Equals(
                    finalSameCareer.CountryRanksCountryCode,
                    PilotProfileService.NormalizeSupportedCountry(
                        finalSameCareer.HomeCountryCode),
                    StringComparison.Ordinal)
                || !string.Equals(
                    finalSameCareer.CountryRanksCountryCode,
                    PilotProfileService.LocalDeviceHomeCountryCode(),
                    StringComparison.Ordinal)
                || !string.Equals(
                    finalSameCareer.Username,
                    authoritativeUsername,
                    StringComparison.Ordinal)
                || !string.Equals(
                    finalSameCareer.UsernameVerificationFirebaseUid,
                    expectedUid,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Melsavio loaded your career player but not its same-career sealed archive state. " +
                    "No replacement career was created and the existing archive was preserved; retry until both reads agree.");
            }
            // Classification uses the expected UID, the career id returned by the first load, the
            // career id shown before, and whether a user was already shown.
            var context = AuthGateViewModel.ClassifyUserLoad(
                expectedUid,
                authoritativeCareerId,
                previousCareerId,
                CurrentUser is not null);

            switch (context)
            {
                // Same career: only the user object and the navigation visibility are refreshed.
                // The current page, the store session and route updates are left as they are.
                case AuthLoadContext.SameUser:
                    _careerRecoveryBlocked = false;
                    CurrentUser = finalSameCareer;
                    OnPropertyChanged(nameof(ShowAuthKitNav));
                    OnPropertyChanged(nameof(ShowClassicNav));
                    OnPropertyChanged(nameof(ShowSidebarNav));
                    OnPropertyChanged(nameof(ShowSidebarPageHeader));
                    OnPropertyChanged(nameof(ShowExpandedSidebarNav));
                    OnPropertyChanged(nameof(ShowCollapsedSidebarNav));
                    break;

                default:
                    // Reset ALL per-user UI state before repointing at a new user.
                    // Anything left over from the previous pilot (active-flight banner,
                    // simbrief dispatch, picked charter, pending route-update toast)
                    // would otherwise leak into the next pilot's sidebar/remembered-flights.
                    StorePage.ResetSession();
                    _routeUpdateService.Stop();
                    PendingRouteUpdate = null;
                    RouteUpdateStatus = string.Empty;
                    _careerRecoveryBlocked = false;
                    IsOfflineSession = false;

                    CurrentUser = finalSameCareer;
                    OnPropertyChanged(nameof(ShowAuthKitNav));
                    OnPropertyChanged(nameof(ShowClassicNav));
                    OnPropertyChanged(nameof(ShowSidebarNav));
                    OnPropertyChanged(nameof(ShowSidebarPageHeader));
                    OnPropertyChanged(nameof(ShowExpandedSidebarNav));
                    OnPropertyChanged(nameof(ShowCollapsedSidebarNav));

                    // Analytics and the release notice start without being awaited, so their
                    // outcome does not hold up the dashboard.
                    ShowDashboard();
                    AuthStatus = null;
                    _ = _analyticsService.TrackSessionAsync(account, CurrentUser, CurrentPage);
                    _ = QueueLaunchReleaseNoticeAsync(
                        CurrentUser,
                        session.Token);
                    break;
            }
        }

        /// <summary>
        /// Reads the username claim under a 12-second limit that also ends when the session token
        /// is cancelled. It returns null when nothing is claimed or the name is blank. A claimed
        /// name that fails canonical validation for this UID throws instead of being treated as
        /// unclaimed. An unconfigured username service throws before any request is made.
        /// </summary>
        private async Task<string?> ResolveUsernameAsync(
            string expectedUid,
            CancellationToken sessionToken)
        {
            if (!_usernameService.IsConfigured)
                throw new InvalidOperationException(
                    "Melsavio username verification is not configured in this build.");

            // Because the sources are linked, either the end of the session or the 12-second limit
            // cancels the read. The timeout source is disposed when the method exits.
            using var attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
            attemptCancellation.CancelAfter(TimeSpan.FromSeconds(12));
            var profile = await _usernameService
                .ReadAsync(attemptCancellation.Token);
            if (!profile.Claimed || string.IsNullOrWhiteSpace(profile.Username))
                return null;

            if (!UsernamePolicy.TryValidateCanonical(
                profile.Username,
                expectedUid,
                out var canonical,
                out _))
            {
                throw new InvalidOperationException(
                    "Melsavio returned an invalid username profile.");
            }

            return canonical;

        }

        /// <summary>
        /// Reads the server-side home country under the same 12-second linked limit. A blank value
        /// returns null, which LoadCurrentUser treats as no country yet. Any other value is
        /// returned through NormalizeSupportedCountry.
        /// </summary>
        private async Task<string?> ResolveHomeCountryAsync(
            CancellationToken sessionToken)
        {
            if (!_pilotProfileService.IsConfigured)
                throw new InvalidOperationException(
                    "Melsavio country verification is not configured in this build.");

            using var attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
            attemptCancellation.CancelAfter(TimeSpan.FromSeconds(12));
            var profile = await _pilotProfileService
                .ReadCountryAsync(attemptCancellation.Token);
            return string.IsNullOrWhiteSpace(profile.HomeCountryCode)
                ? null
                : PilotProfileService.NormalizeSupportedCountry(
                    profile.HomeCountryCode);
        }

        /// <summary>
        /// Shows the username setup page for this session, with an already-claimed name filled in
        /// when one is given. After a successful claim, PostClaimAsync runs the full
        /// LoadCurrentUser pipeline again and tracks analytics only if a valid canonical username
        /// ended up on the current user. Sign-out from the page acts only while the session is
        /// still current. The session is checked both before the view model is built and before it
        /// is published.
        /// </summary>
        private void ShowUsernameSetup(
            AuthUser account,
            AuthenticatedSessionBoundary session,
            string? claimedUsername = null)
        {
            EnsureAuthenticatedSessionCurrent(session);

            _careerRecoveryBlocked = false;
            OnPropertyChanged(nameof(ShowAuthKitNav));
            OnPropertyChanged(nameof(ShowClassicNav));
            OnPropertyChanged(nameof(ShowSidebarNav));
            OnPropertyChanged(nameof(ShowSidebarPageHeader));
            OnPropertyChanged(nameof(ShowExpandedSidebarNav));
            OnPropertyChanged(nameof(ShowCollapsedSidebarNav));

            var setup = new UsernameSetupViewModel(
                _usernameService,
                _pilotProfileService,
                isPreview: false,
                claimedUsername)
            {
                PostClaimAsync = async claimedProfile =>
                {
                    EnsureAuthenticatedSessionCurrent(session);
                    await LoadCurrentUser(account, session);
                    if (IsAuthenticatedSessionCurrent(session)
                        && CurrentUser is not null
                        && UsernamePolicy.TryValidateCanonical(
                            CurrentUser.Username,
                            CurrentUser.Id,
                            out _,
                            out _))
                    {
                        _ = _analyticsService.TrackSessionAsync(account, CurrentUser, CurrentPage);
                    }
                }
            };
            setup.SignOutRequested += async (_, _) =>
            {
                if (IsAuthenticatedSessionCurrent(session))
                    await SignOutAsync();
            };

            EnsureAuthenticatedSessionCurrent(session);
            CurrentViewModel = setup;
            CurrentPage = "UsernameSetup";
        }

        /// <summary>
        /// Synchronizes a career with the career authority and saves the verified state. Archive
        /// route packs are cleared first, so a failed or cancelled sync leaves none of the previous
        /// packs on the user. The call has a 15-second limit linked to the caller's token, and a
        /// null state throws. The state is applied with markOfflineStartupVerified set to true.
        /// Notices are queued only after a final cancellation check.
        /// </summary>
        private async Task SynchronizeCareerAuthorityAsync(
            User user,
            CancellationToken cancellationToken = default)
        {
            if (user is null || string.IsNullOrWhiteSpace(user.Id))
                throw new InvalidOperationException("No authenticated career is available.");
            user.ClearVerifiedArchiveRoutePacks();
            if (!_careerAuthority.IsConfigured)
                throw new InvalidOperationException(
                    "Melsavio career verification is not configured in this build.");

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            var state = await _careerAuthority.SynchronizeAsync(user, cts.Token)
                ?? throw new InvalidOperationException(
                    "Melsavio could not verify this career.");
            var preparedNotices = await ApplyPersistAndPrepareCareerNoticesAsync(
                user,
                state,
                markOfflineStartupVerified: true,
                cts.Token);
            cts.Token.ThrowIfCancellationRequested();
            QueueCareerNotices(
                user,
                preparedNotices.Notices,
                preparedNotices.AlphaAirlineNames);
        }

        /// <summary>
        /// Blocks entry into the career after a recovery that could not be confirmed. It sets
        /// _careerRecoveryBlocked, closes the update panel if the sidebar is no longer shown,
        /// raises the navigation visibility properties, and shows a status page with retry and
        /// sign-out.
        /// </summary>
        private void ShowCareerRecoveryBlocked()
        {
            _careerRecoveryBlocked = true;
            CloseUpdatePanelWhenSidebarUnavailable();
            OnPropertyChanged(nameof(ShowAuthKitNav));
            OnPropertyChanged(nameof(ShowClassicNav));
            OnPropertyChanged(nameof(ShowSidebarNav));
            OnPropertyChanged(nameof(ShowSidebarPageHeader));
            OnPropertyChanged(nameof(ShowExpandedSidebarNav));
            OnPropertyChanged(nameof(ShowCollapsedSidebarNav));
            CurrentViewModel = new StatusPageViewModel(
                "Career recovery paused",
                "Melsavio could not safely confirm your saved career. Your local recovery copy and cloud backup were left untouched. Reconnect and retry; do not create a replacement career on this device.",
                "Retry recovery",
                new AsyncRelayCommand(RetryCareerRecoveryAsync),
                "Sign out",
                SignOutCommand);
            CurrentPage = "CareerRecovery";
        }

        /// <summary>
        /// Same blocked layout as career recovery, but for the definitive privacy failures. The
        /// only actions are contacting support and signing out; no retry is offered.
        /// </summary>
        private void ShowAccountPrivacyRecoveryBlocked()
        {
            _careerRecoveryBlocked = true;
            CloseUpdatePanelWhenSidebarUnavailable();
            OnPropertyChanged(nameof(ShowAuthKitNav));
            OnPropertyChanged(nameof(ShowClassicNav));
            OnPropertyChanged(nameof(ShowSidebarNav));
            OnPropertyChanged(nameof(ShowSidebarPageHeader));
            OnPropertyChanged(nameof(ShowExpandedSidebarNav));
            OnPropertyChanged(nameof(ShowCollapsedSidebarNav));
            CurrentViewModel = new StatusPageViewModel(
                "Account privacy setup required",
                "Melsavio blocked this sign-in because the linked authentication profile still contains legacy name or photo data. Your career is safe. Contact support so the account can be migrated; retrying or reinstalling will not fix it.",
                "Contact support",
                OpenFeedbackCommand,
                "Sign out",
                SignOutCommand);
            CurrentPage = "AccountPrivacyRecovery";
        }

        /// <summary>
        /// The update panel is closed only when the sidebar that hosts it is hidden. Otherwise its
        /// open state is kept.
        /// </summary>
        private void CloseUpdatePanelWhenSidebarUnavailable()
        {
            if (!ShowSidebarNav)
                IsUpdatePanelOpen = false;
        }

        /// <summary>
        /// Runs LoadCurrentUser again for the current auth account. It is ignored while another
        /// auth operation runs. A missing account, or a session that cannot be captured, resets to
        /// the signed-out state. IsAuthBusy is cleared in finally even if loading throws, and
        /// exceptions reach the command.
        /// </summary>
        private async Task RetryCareerRecoveryAsync()
        {
            if (IsAuthBusy)
                return;

            var account = _authService.CurrentUser;
            if (account is null || string.IsNullOrWhiteSpace(account.Uid))
            {
                ResetSignedOutState("Your session ended. Sign in again.");
                return;
            }

            IsAuthBusy = true;
            try
            {
                if (!TryCaptureAuthenticatedSession(account, out var session))
                {
                    ResetSignedOutState("Your session ended. Sign in again.");
                    return;
                }
                await LoadCurrentUser(account, session);
            }
            finally
            {
                IsAuthBusy = false;
            }
        }

        /// <summary>
        /// Chooses between the local career and a cloud copy. The result's second value is true
        /// only when no career exists anywhere: no configured cloud service, a cloud NotFound, or a
        /// failure before the cloud service was resolved, each with no local career. Remote wins
        /// when there is no local career, or when it has at least as much XP and is more than one
        /// second newer, or when local has no timestamp and remote has more XP. Example: local at
        /// 1000 XP and 10:00:00 loses to remote at 1000 XP and 10:00:02, but not to remote at
        /// 10:00:01.
        /// </summary>
        private async Task<CareerRestoreResult> RestoreCareerFromCloudAsync(
            string careerId,
            User? local,
            CancellationToken cancellationToken = default)
        {
            ICloudCareerService? cloud = null;
            try
            {
                if (_serviceProvider.GetService(typeof(ICloudCareerService)) is not ICloudCareerService cloudService
                    || !cloudService.IsConfigured)
                {
                    return new CareerRestoreResult(local, local is null);
                }

                cloud = cloudService;
                using var attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken);
                // Cold SimBrief/airline/flight/update startup host work can
                // briefly saturate the process. A healthy Cloud Run read is
                // small and sub-second; a longer stall is less destructive than
                // leaking an independent five-minute SDK operation.
                attemptCancellation.CancelAfter(TimeSpan.FromSeconds(6));
                var result = await cloud.FetchResultAsync(
                    careerId,
                    attemptCancellation.Token);
                if (result.Status == CloudCareerFetchStatus.Unavailable)
                    return new CareerRestoreResult(local, false);
                if (result.Status == CloudCareerFetchStatus.NotFound)
                    return new CareerRestoreResult(local, local is null);

                var remote = result.Value;
                if (remote is null)
                    return new CareerRestoreResult(local, false);
                // Unavailable, empty or foreign-UID cloud data keeps the local career and never
                // reports that no career exists.
                var remoteCareer = AcceptUidBoundCareer(careerId, remote.Career);
                if (remoteCareer is null)
                    return new CareerRestoreResult(local, false);

                if (local is null && _userService.LocalCareerLoadFailed)
                    Console.Error.WriteLine($"[Melsavio] local career store for {careerId} failed to load (preserved as .corrupt); restoring from cloud instead.");

                var remoteWins = local is null
                    || ((remoteCareer.CurrentXP >= local.CurrentXP
                            && local.LastUpdatedUtc is { } localUpdated
                            && remoteCareer.LastUpdatedUtc is { } remoteUpdated
                            && remoteUpdated > localUpdated.AddSeconds(1))
                        || (local.LastUpdatedUtc is null
                            && remoteCareer.CurrentXP > local.CurrentXP));

                // Weekly event data is merged in both directions before the winner is chosen, so
                // whichever copy is kept carries the events of both sides.
                if (local is not null)
                {
                    Services.WeeklyEventsPolicy.Merge(local, remoteCareer);
                    Services.WeeklyEventsPolicy.Merge(remoteCareer, local);
                }

                if (!remoteWins)
                    return new CareerRestoreResult(local, false);

                // The restored career keeps this device's profile photo, alias and CID. With no
                // local career these become null or empty.
                remoteCareer.ProfilePhotoUrl = local?.ProfilePhotoUrl;
                remoteCareer.SimBriefAlias = local?.SimBriefAlias ?? string.Empty;
                remoteCareer.VatsimCid = local?.VatsimCid ?? string.Empty;
                // Cloud flights are written before the career. A missing flight store throws into
                // the catch, which keeps the local career.
                if (remote.Flights.Count > 0)
                {
                    if (_serviceProvider.GetService(typeof(IFlightService)) is not IFlightService flightService)
                        throw new InvalidOperationException(
                            "Flight history storage is unavailable during cloud recovery.");
                    await flightService.SeedFlightsAsync(remote.Flights);
                }

                await _userService.UpdateUserAsync(remoteCareer);
                Console.WriteLine($"[Melsavio] restored cloud career for {careerId} ({remote.Flights.Count} flights; local was {(local is null ? "absent" : "older")})");
                return new CareerRestoreResult(remoteCareer, false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // A retiring initializer owns its result, including its remote
                // career. Its restored remote career is already handed to that
                // provider; discarding the stale await cannot leak touched files.
                try { cloud?.ResetSession(careerId); } catch { }
                // When the caller cancelled, the cloud session for this career is reset and the
                // cancellation is rethrown. Other failures also reset it, but they return the
                // local career.
                throw;
            }
            catch
            {
                try { cloud?.ResetSession(careerId); } catch { }
                return new CareerRestoreResult(local, cloud is null && local is null);
            }
        }

        /// <summary>
        /// Shows career creation for a claimed username and a chosen country. The CareerCreated
        /// handler starts OnCareerCreatedAsync without awaiting it and passes the same session, so
        /// the result is dropped if the sign-in has changed.
        /// </summary>
        private void ShowCareerCreation(
            string username,
            string homeCountryCode,
            AuthUser account,
            AuthenticatedSessionBoundary session)
        {
            EnsureAuthenticatedSessionCurrent(session);

            _careerRecoveryBlocked = false;
            OnPropertyChanged(nameof(ShowAuthKitNav));
            OnPropertyChanged(nameof(ShowClassicNav));
            OnPropertyChanged(nameof(ShowSidebarNav));
            OnPropertyChanged(nameof(ShowSidebarPageHeader));
            OnPropertyChanged(nameof(ShowExpandedSidebarNav));
            OnPropertyChanged(nameof(ShowCollapsedSidebarNav));

            var creation = new CareerCreationViewModel(
                username,
                account.Uid,
                _airlineService);
            creation.CareerCreated += (_, result) =>
                _ = OnCareerCreatedAsync(
                    result,
                    homeCountryCode,
                    account,
                    session);
            EnsureAuthenticatedSessionCurrent(session);
            CurrentViewModel = creation;
            CurrentPage = "CareerCreation";
        }

        /// <summary>
        /// Debug-only preview of the creation flow for the current user. Finishing it only changes
        /// the in-memory CurrentAirlineId, with no save or server call, and then returns to the
        /// dashboard.
        /// </summary>
        private void AdminPreviewOnboarding()
        {
            if (!IsDebugBuild) return;

            IsAdminBladeOpen = false;

            var creation = new CareerCreationViewModel(
                CurrentUser?.Username ?? "PreviewPilot",
                CurrentUser?.Id ?? string.Empty,
                _airlineService);

            creation.CareerCreated += (_, result) =>
            {
                // Refresh the current user object so dashboard reflects the new career
                if (CurrentUser is not null && !string.IsNullOrWhiteSpace(result.AirlineId))
                {
                    CurrentUser.CurrentAirlineId = result.AirlineId;
                }
                ShowDashboard();
            };

            CurrentViewModel = creation;
            CurrentPage = "CareerCreation";
        }

        /// <summary>
        /// Debug-only preview of username setup in preview mode. Its sign-out action just returns
        /// to the dashboard.
        /// </summary>
        private void AdminPreviewUsernameSetup()
        {
            if (!IsDebugBuild) return;

            IsAdminBladeOpen = false;

            var setup = new UsernameSetupViewModel(
                _usernameService,
                _pilotProfileService,
                isPreview: true)
            {
                Username = CurrentUser?.Username ?? "SkyCaptain_7"
            };
            setup.SignOutRequested += (_, _) => ShowDashboard();

            CurrentViewModel = setup;
            CurrentPage = "UsernameSetupPreview";
        }

        /// <summary>
        /// Completes a career the user created. The pilot must be a managed email subscriber,
        /// otherwise the creation page is shown again, and the username must validate as canonical
        /// for this UID. The career is then established from the creation result without
        /// publishing, checked to be bound to its UID, given the username and country, saved and
        /// published; after that the airline is loaded on a best-effort basis. Cancellations caused
        /// by an ended session are swallowed, and other failures go to
        /// HandleCareerInitializationFailureAsync.
        /// </summary>
        private async Task OnCareerCreatedAsync(
            CareerCreationResult result,
            string homeCountryCode,
            AuthUser account,
            AuthenticatedSessionBoundary session)
        {
            try
            {
                bool managedEmail;
                try
                {
                    managedEmail = await _emailService
                        .IsManagedEmailSubscriberAsync()
                        .ConfigureAwait(true);
                    EnsureAuthenticatedSessionCurrent(session);
                }
                catch (OperationCanceledException)
                    when (!IsAuthenticatedSessionCurrent(session))
                {
                    throw new AuthenticatedSessionInvalidatedException();
                }
                // Non-managed subscribers return to the creation page before any career is
                // established.
                if (!managedEmail)
                {
                    ShowCareerCreation(
                        result.Username,
                        homeCountryCode,
                        account,
                        session);
                    return;
                }

                var username = result.Username;
                var expectedUid = account.Uid;
                string? usernameError = null;
                if (!_usernameService.IsConfigured
                    || !UsernamePolicy.TryValidateCanonical(
                        username,
                        expectedUid,
                        out var canonicalUsername,
                        out usernameError))
                {
                    throw new UsernameVerificationException(
                        usernameError
                        ?? "This build cannot verify the claimed Melsavio username.");
                }

                var loadResult = await EstablishCurrentCareerAsync(
                    result,
                    session,
                    account.Email,
                    publishPage: false).ConfigureAwait(true);
                EnsureAuthenticatedSessionCurrent(session);
                // An accepted career allowance sends the pilot back to creation, just as in
                // LoadCurrentUser.
                if (TryConsumeCareerAllowance(loadResult.CareerAllowance))
                {
                    ShowCareerCreation(
                        username,
                        homeCountryCode,
                        account,
                        session);
                    return;
                }

                var user = loadResult.User
                    ?? throw new InvalidOperationException(
                        "Career creation verification did not return a career.");
                var activeUid = user.Id;
                // The established career must carry a verification UID equal to its own id.
                if (!string.Equals(
                    user.UsernameVerificationFirebaseUid,
                    activeUid,
                    StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "The created career was not bound to this Firebase account.");
                }

                user.Username = canonicalUsername!;
                user.UsernameNormalized =
                    UsernamePolicy.Normalize(canonicalUsername!);
                user.HomeCountryCode = homeCountryCode;
                user.CountryRanksCountryCode = homeCountryCode;

                // If the career id is not the signed-in UID, the fields set above are not saved
                // and the pilot returns to career creation.
                if (!string.Equals(activeUid, expectedUid, StringComparison.Ordinal))
                {
                    StatusMessageService.Instance.Error(
                        "Your account changed while creating the career, so Melsavio stayed on setup instead of applying the username to another career.",
                        duration: TimeSpan.FromSeconds(8));
                    ShowCareerCreation(
                        username,
                        homeCountryCode,
                        account,
                        session);
                    return;
                }

                // A null or unresolved airline ICAO falls back to the literal "Airline".
                var authoritativeAirlineIcao = RouteDataLoader.Instance.ResolveAirlineIcao(
                    result.AirlineIcao ?? "Airline") ?? "Airline";
                user.CurrentAirlineId = result.AirlineId;
                user.CurrentAirline = null;
                // The simulator is stored in its string form, or as empty when none was chosen.
                user.MainSimulator = result.Simulator is { } simulator
                    ? simulator.ToString()
                    : string.Empty;
                await _userService.UpdateUserAsync(user).ConfigureAwait(true);
                EnsureAuthenticatedSessionCurrent(session);
                // Publishing follows the save only while the session is current and the user still
                // counts as the authenticated career with a verified username. Otherwise the
                // method returns quietly with the career already saved.
                if (!IsAuthenticatedSessionCurrent(session)
                    || !IsCurrentAuthenticatedCareer(
                    user,
                    requireVerifiedUsername: true))
                {
                    return;
                }

                CurrentUser = user;
                OnPropertyChanged(nameof(CurrentUser));
                OnPropertyChanged(nameof(ShowAuthKitNav));
                OnPropertyChanged(nameof(ShowClassicNav));
                OnPropertyChanged(nameof(ShowSidebarNav));
                OnPropertyChanged(nameof(ShowSidebarPageHeader));
                OnPropertyChanged(nameof(ShowExpandedSidebarNav));
                OnPropertyChanged(nameof(ShowCollapsedSidebarNav));

                try
                {
                    // `airlines_v3/{icao}` remains the OS router's canonical
                    // airline topic for every career path, including career
                    // creation and V2/local migrations.
                    var operativeAirline = await _airlineService
                        .GetAirlineWithRoutesAsync(authoritativeAirlineIcao)
                        .ConfigureAwait(true);
                    EnsureAuthenticatedSessionCurrent(session);
                    // A null airline leaves CurrentAirline null. Other airline errors are logged
                    // and do not stop the dashboard from opening.
                    if (operativeAirline is not null)
                    {
                        user.CurrentAirline = operativeAirline;
                        OnPropertyChanged(nameof(CurrentUser));
                    }
                }
                catch (OperationCanceledException)
                    when (!IsAuthenticatedSessionCurrent(session))
                {
                    throw new AuthenticatedSessionInvalidatedException();
                }
                catch (Exception airlineSyncError)
                {
                    Console.WriteLine(
                        $"[Melsavio] admin operative airline refresh failed: {airlineSyncError.Message}");
                }

                ShowDashboard();
                _ = _analyticsService.TrackSessionAsync(
                    account,
                    user,
                    CurrentPage);
                _ = QueueLaunchReleaseNoticeAsync(
                    user,
                    session.Token);
            }
            catch (OperationCanceledException)
                when (!IsAuthenticatedSessionCurrent(session))
            {
            }
            catch (Exception ex)
            {
                await HandleCareerInitializationFailureAsync(ex).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Separates transient failures of sealed flight completion from verdicts. The two
        /// flight-state exceptions are never retried. Backend errors retry on 408, 429 and 500–599.
        /// HttpRequestException, TimeoutException, OperationCanceledException and IOException
        /// retry, and everything else does not. Unlike IsTransientAuthenticatedStartupFailure, any
        /// HttpRequestException retries whatever its status code.
        /// </summary>
        internal static bool IsRetryableSealedFlightCompletionFailure(Exception exception)
        {
            ArgumentNullException.ThrowIfNull(exception);

            // Gate/movement, already-open/completed, password, terminal VAA
            // lifecycle, invalid-state and unsupported-client outcomes are
            // verdicts, even when an older backend serializes them as HTTP 409/403.
            if (exception is FlightStartRequiresDepartureGroundException
                or FlightCompletionNotReadyException)
            {
                return false;
            }

            if (exception is MelsavioBackendException backend)
            {
                var code = (int)backend.StatusCode;
                return backend.StatusCode == System.Net.HttpStatusCode.RequestTimeout
                    || code == 429
                    || code >= 500 && code <= 599;
            }

            return exception is System.Net.Http.HttpRequestException
                or TimeoutException
                or OperationCanceledException
                or IOException;
        }

        /// <summary>
        /// Runs operation up to three times. A retryable failure on attempt 1 waits 750 ms and one
        /// on attempt 2 waits 2 s. The third failure, or any failure that is not retryable,
        /// propagates unchanged because the filter is false. onRetry receives the number of the
        /// attempt that failed. The delay delegate defaults to Task.Delay and can be replaced, for
        /// example to skip real waiting.
        /// </summary>
        internal static async Task<T> RetrySealedFlightCompletionAsync<T>(
            Func<Task<T>> operation,
            Func<TimeSpan, Task>? delay = null,
            Action<int, Exception>? onRetry = null)
        {
            ArgumentNullException.ThrowIfNull(operation);
            delay ??= Task.Delay;

            const int maxAttempts = 3;
            // The loop has no exit condition. It ends only by returning a result or by an
            // exception that escapes the filter.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await operation().ConfigureAwait(false);
                }
                catch (Exception exception) when (
                    attempt < maxAttempts
                    && IsRetryableSealedFlightCompletionFailure(exception))
                {
                    onRetry?.Invoke(attempt, exception);
                    var backoff = attempt == 1
                        ? TimeSpan.FromMilliseconds(750)
                        : TimeSpan.FromSeconds(2);
                    await delay(backoff).ConfigureAwait(false);
                }
            }
        }
    }
}
