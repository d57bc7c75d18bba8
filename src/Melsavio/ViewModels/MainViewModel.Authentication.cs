/*
 * Runs sign-in, sign-out and session restore for the main view model, and guards asynchronous
 * flight, map and completion work against account changes. Each session start or invalidation
 * swaps the session CancellationTokenSource and bumps generation counters under
 * _authenticatedSessionGate, so any boundary record captured earlier stops matching. The
 * TryCapture methods snapshot session, user, flight and generation together, and each matching
 * Is...Current method later rechecks that snapshot by reference and generation before work commits
 * its results. Every successful sign-in path ends in CompleteAuthenticatedSessionAsync, and every
 * path back to the logged-out shell ends in ResetSignedOutState, which invalidates the session and
 * clears per-account state. Route and app update commands recheck the captured owner before they
 * write status.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Melsavio.Models;
using Melsavio.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.Input;

namespace Melsavio.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Pure static check. It returns true only when the session is current, the owner user is
        /// the same instance as the visible user, the owner flight is the same instance as the
        /// expected flight, and the non-blank uid equals the owner's Id exactly. The captured
        /// flight id must also be non-blank, and the flight's live trimmed Id and UserId must still
        /// equal the captured values. Only the flight fields are trimmed: a flight UserId of " abc
        /// " passes for uid "abc", but a user Id of "abc " fails.
        /// </summary>
        internal static bool IsExactFlightOwnership(
            string boundaryUid,
            User ownerUser,
            User? visibleUser,
            Flight ownerFlight,
            Flight? expectedFlight,
            string capturedFlightId,
            string capturedFlightUserId,
            bool sessionCurrent)
        {
            // The cheap identity and emptiness tests run first, so flight fields are never read
            // for a stale or blank owner.
            if (!sessionCurrent
                || !object.ReferenceEquals(ownerUser, visibleUser)
                || !object.ReferenceEquals(ownerFlight, expectedFlight)
                || string.IsNullOrWhiteSpace(boundaryUid)
                || !boundaryUid.Equals(ownerUser.Id, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(capturedFlightId))
            {
                return false;
            }

            // The flight fields are re-read here rather than taken from the capture, so a flight
            // whose Id or UserId changed after capture no longer matches the trimmed values stored
            // in the boundary.
            return string.Equals(ownerFlight.Id?.Trim(), capturedFlightId, StringComparison.Ordinal)
                   && boundaryUid.Equals(capturedFlightUserId, StringComparison.Ordinal)
                   && string.Equals(ownerFlight.UserId?.Trim(), boundaryUid, StringComparison.Ordinal);
        }

        /// <summary>
        /// Requires a current career with a verified username. The flight's trimmed id must be
        /// non-empty and its trimmed UserId must equal the session uid. The new boundary is
        /// validated at once, which also requires CurrentUser to still be the captured career
        /// instance. On false, owner is left null, so callers must check the return value.
        /// </summary>
        private bool TryCaptureFlightOwner(Flight flight, out FlightOwnerBoundary owner)
        {
            owner = null!;
            if (flight == null || !TryCaptureCurrentAuthenticatedCareer(out var careerUser, out var session, requireVerifiedUsername: true))
                return false;
            var flightId = flight.Id?.Trim() ?? string.Empty;
            var flightUid = flight.UserId?.Trim() ?? string.Empty;
            if (flightId.Length == 0 || !flightUid.Equals(session.Uid, StringComparison.Ordinal))
                return false;
            var captured = new FlightOwnerBoundary(session, careerUser, flight, flightId, flightUid);
            if (!IsFlightOwnerCurrent(captured)) return false;
            owner = captured;
            return true;
        }

        /// <summary>
        /// Passes the captured flight as both owner and expected flight, so that reference test
        /// always holds here. What actually decides the result is whether CurrentUser is still the
        /// captured user, whether the session is current, and whether the flight's live Id and
        /// UserId still match.
        /// </summary>
        private bool IsFlightOwnerCurrent(FlightOwnerBoundary owner)
            => IsExactFlightOwnership(
                owner.Session.Uid,
                owner.User,
                CurrentUser,
                owner.Flight,
                owner.Flight,
                owner.FlightId,
                owner.UserId,
                IsAuthenticatedSessionCurrent(owner.Session));

        /// <summary>
        /// The owner is captured outside the gate and then re-verified inside it, together with the
        /// auth service generation. The launch generation therefore only advances when session,
        /// user, flight and auth state all agree at one moment under the lock.
        /// </summary>
        private bool TryCaptureFlightLaunch(Flight flight, out FlightLaunchBoundary launch)
        {
            launch = null!;
            if (!TryCaptureFlightOwner(flight, out var owner)) return false;
            lock (_authenticatedSessionGate)
            {
                if (!IsFlightOwnerCurrent(owner) || !TryCaptureAuthSessionGeneration(owner.Session.Uid, out var authSession)) return false;
                var mapOperation = new FlightMapOperationBoundary(
                    ++_flightLaunchGeneration, owner.Session, owner.User, authSession);
                launch = new FlightLaunchBoundary(mapOperation, owner);
                return true;
            }
        }

        private bool IsFlightLaunchCurrent(FlightLaunchBoundary launch)
        {
            // IsFlightMapOperationCurrent takes the same gate again. Monitor-based locks are
            // reentrant on one thread, so this nested lock does not deadlock.
            lock (_authenticatedSessionGate)
                return IsFlightMapOperationCurrent(launch.MapOperation) && IsFlightOwnerCurrent(launch.Owner);
        }

        /// <summary>
        /// Same capture as a flight launch but with no flight attached. The career must still be
        /// the visible CurrentUser and its operation must be current. It shares
        /// _flightLaunchGeneration with launches, so capturing either kind supersedes the other.
        /// </summary>
        private bool TryCaptureFlightMapOperation(out FlightMapOperationBoundary operation)
        {
            operation = null!;
            if (!TryCaptureCurrentAuthenticatedCareer(out var careerUser, out var session, requireVerifiedUsername: true)) return false;
            lock (_authenticatedSessionGate)
            {
                if (!ReferenceEquals(CurrentUser, careerUser) || !IsAuthenticatedUserOperationCurrent(session, careerUser))
                    return false;
                if (!TryCaptureAuthSessionGeneration(session.Uid, out var authSession))
                    return false;
                operation = new FlightMapOperationBoundary(
                    ++_flightLaunchGeneration,
                    session,
                    careerUser,
                    authSession);
                return true;
            }
        }

        private bool IsFlightMapOperationCurrent(FlightMapOperationBoundary operation)
        {
            lock (_authenticatedSessionGate)
            {
                // All four conditions must hold: no newer launch or map operation was captured,
                // the same user instance is visible, the auth service has not started a new
                // session, and the user operation is still current.
                return _flightLaunchGeneration == operation.Generation
                    && ReferenceEquals(CurrentUser, operation.User)
                    && _authService.SessionGeneration == operation.AuthSessionGeneration
                    && IsAuthenticatedUserOperationCurrent(operation.Session, operation.User);
            }
        }

        /// <summary>
        /// Reads the auth service generation twice around the CurrentUser read. If a change lands
        /// between the reads, for example first is 7 and second is 8, the method returns false even
        /// though generation is set to 8, so callers must ignore the out value on false. A
        /// generation of 0 is never accepted.
        /// </summary>
        private bool TryCaptureAuthSessionGeneration(string expectedUid, out long generation)
        {
            var first = _authService.SessionGeneration;
            var authUser = _authService.CurrentUser;
            var second = _authService.SessionGeneration;
            generation = second;
            return first == second
                   && second > 0
                   && string.Equals(authUser?.Uid?.Trim(), expectedUid, StringComparison.Ordinal);
        }

        /// <summary>
        /// Evaluates tier, level, route-pack ownership and the XP multiplier for the flight's
        /// departure time now, so the completion boundary carries the values as they were when the
        /// receipt was accepted.
        /// </summary>
        private FlightRewardContext CaptureFlightRewardContext(User user, Flight flight)
            => new(
                user.EmployerTier,
                user.CurrentLevel,
                user.OwnsArchiveRoutePack(flight.ArchiveRoutePackId),
                user.XpMultiplierForFlightStartedAt(flight.ActualDeparture));

        /// <summary>
        /// The sender must be the map view model that is currently attached, and its active flight
        /// becomes the captured owner. The receipt must match that owner: flight ids are compared
        /// case-insensitively, user ids exactly, and the lifecycle token and revision must match
        /// the flight. The cheap checks run before the lock, and the attached map, its active
        /// flight and the owner are checked again under it.
        /// </summary>
        private bool TryCaptureFlightCompletion(
            object? sender,
            FlightCompletionReceipt receipt,
            out FlightCompletionBoundary completion)
        {
            completion = null!;
            if (!receipt.IsValid
                || sender is not FlightMapViewModel map
                || !ReferenceEquals(_flightMapViewModel, map)
                || map.ActiveFlight is not { } flight
                || !TryCaptureFlightOwner(flight, out var owner)
                || !string.Equals(map.CurrentUser?.Id, owner.UserId, StringComparison.Ordinal)
                || !string.Equals(receipt.FlightId, owner.FlightId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(receipt.UserId, owner.UserId, StringComparison.Ordinal)
                || !FlightService.IsExactFlightLifecycleOwner(
                    flight,
                    receipt.LifecycleOwnerToken,
                    receipt.LifecycleRevision))
                return false;
            lock (_authenticatedSessionGate)
            {
                if (!ReferenceEquals(_flightMapViewModel, map)
                    || !ReferenceEquals(map.ActiveFlight, flight)
                    || !IsFlightOwnerCurrent(owner))
                    return false;
                // Pins the map's user to the exact verified instance. IsFlightCompletionCurrent
                // later requires that same reference, whereas the check before the lock only
                // compared Id strings.
                map.CurrentUser = owner.User;
                // Bumping the completion generation makes any earlier, unfinished completion
                // boundary stale, so only the newest accepted receipt can commit.
                completion = new FlightCompletionBoundary(
                    ++_flightCompletionGeneration,
                    owner,
                    map,
                    CurrentPage,
                    CaptureFlightRewardContext(owner.User, owner.Flight),
                    receipt);
                return true;
            }
        }

        private bool IsFlightCompletionCurrent(FlightCompletionBoundary completion)
        {
            lock (_authenticatedSessionGate)
            {
                // The map may clear its active flight after finishing. A null flight is therefore
                // tolerated, but a different flight instance makes the completion stale.
                var flight = completion.Map.ActiveFlight;
                return _flightCompletionGeneration == completion.Generation
                    && ReferenceEquals(_flightMapViewModel, completion.Map)
                    && ReferenceEquals(completion.Map.CurrentUser, completion.User)
                    && string.Equals(
                        completion.Map.CurrentUser?.Id,
                        completion.UserId,
                        StringComparison.Ordinal)
                    && (flight == null || ReferenceEquals(flight, completion.Flight))
                    && IsExactFlightOwnership(
                        completion.Session.Uid,
                        completion.User,
                        CurrentUser,
                        completion.Flight,
                        completion.Flight,
                        completion.FlightId,
                        completion.UserId,
                        IsAuthenticatedSessionCurrent(completion.Session));
            }
        }

        /// <summary>
        /// A blank uid throws before any state changes. Under the gate, it detaches the old token
        /// source, cancels the pending PMDG preflight, bumps the launch, completion and session
        /// generations, and installs a new token source and uid. Cancelling, completing the
        /// preflight and clearing its UI happen after the lock is released, so token callbacks and
        /// task continuations do not run while the gate is held.
        /// </summary>
        private AuthenticatedSessionBoundary BeginAuthenticatedSession(AuthUser account)
        {
            var uid = account.Uid?.Trim() ?? string.Empty;
            if (uid.Length == 0)
                throw new InvalidOperationException("Firebase did not return a user id.");
            CancellationTokenSource? previousCts;
            CanceledPmdgPreflight canceledPmdgPreflight;
            AuthenticatedSessionBoundary boundary;
            lock (_authenticatedSessionGate)
            {
                previousCts = _authenticatedSessionCts;
                canceledPmdgPreflight = CancelPmdgPreflightForSessionChangeLocked();
                _flightLaunchGeneration++;
                _flightCompletionGeneration++;
                var nextCts = new System.Threading.CancellationTokenSource();
                // Pre-increment means every boundary built for an earlier generation fails
                // IsAuthenticatedSessionCurrent from this point.
                var generation = ++_authenticatedSessionGeneration;
                _authenticatedSessionUid = uid;
                _authenticatedSessionCts = nextCts;
                boundary = new AuthenticatedSessionBoundary(generation, uid, nextCts.Token);
            }
            CancelAndDispose(previousCts);
            canceledPmdgPreflight.Completion?.TrySetResult(false);
            ClearPmdgPreflightUi(canceledPmdgPreflight.UiGeneration);
            ResetMilestones(boundary.Generation);
            // Both checks are started without awaiting and receive the new boundary, so they can
            // detect a later account change on their own.
            _ = CheckLeaderboardMilestoneAsync(boundary);
            _ = RunRecruitingChecksAsync(boundary);
            return boundary;
        }

        /// <summary>
        /// Same teardown as BeginAuthenticatedSession but with no replacement session. A null token
        /// source and an empty uid make TryCaptureAuthenticatedSession fail and every existing
        /// boundary stale. Repeated calls are harmless: each one just bumps the counters again, and
        /// CancelAndDispose ignores null.
        /// </summary>
        private void InvalidateAuthenticatedSession()
        {
            CancellationTokenSource? previousCts;
            CanceledPmdgPreflight canceledPmdgPreflight;
            long generation;
            lock (_authenticatedSessionGate)
            {
                previousCts = _authenticatedSessionCts;
                canceledPmdgPreflight = CancelPmdgPreflightForSessionChangeLocked();
                _authenticatedSessionCts = null;
                _authenticatedSessionUid = string.Empty;
                generation = ++_authenticatedSessionGeneration;
                _flightLaunchGeneration++;
                _flightCompletionGeneration++;
            }

            CancelAndDispose(previousCts);
            canceledPmdgPreflight.Completion?.TrySetResult(false);
            ClearPmdgPreflightUi(canceledPmdgPreflight.UiGeneration);
            ResetMilestones(generation);
        }

        /// <summary>
        /// Must be called with _authenticatedSessionGate held, as both callers do. It clears the
        /// preflight owner, completion and integration fields, and returns the completion source
        /// and UI generation so the caller can finish them outside the lock.
        /// </summary>
        private CanceledPmdgPreflight CancelPmdgPreflightForSessionChangeLocked()
        {
            var canceled = _pmdgPreflightCompletion;
            var uiGeneration = _pmdgPreflightUiGeneration;
            _pmdgPreflightOwner = null;
            _pmdgPreflightCompletion = null;
            _pmdgPreflightIntegration = null;
            return new CanceledPmdgPreflight(canceled, uiGeneration);
        }

        /// <summary>
        /// Checks in three stages: the token without the lock as a fast exit, then the generation,
        /// uid and token source under the gate, then the auth service outside it. The token is
        /// tested again at the end because the session may have been cancelled while the auth
        /// service was being read.
        /// </summary>
        private bool IsAuthenticatedSessionCurrent(AuthenticatedSessionBoundary boundary)
        {
            if (boundary.Token.IsCancellationRequested)
                return false;
            lock (_authenticatedSessionGate)
            {
                if (_authenticatedSessionCts == null
                    || _authenticatedSessionCts.IsCancellationRequested
                    || _authenticatedSessionGeneration != boundary.Generation
                    || !string.Equals(_authenticatedSessionUid, boundary.Uid, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            var authUser = _authService.CurrentUser;
            return !boundary.Token.IsCancellationRequested
                   && _authService.IsSignedIn
                   && authUser != null
                   && string.Equals(authUser.Uid?.Trim(), boundary.Uid, StringComparison.Ordinal);
        }

        /// <summary>
        /// Turns a stale session into an OperationCanceledException tied to the session token,
        /// which aborts the caller's load sequence.
        /// </summary>
        private void EnsureAuthenticatedSessionCurrent(AuthenticatedSessionBoundary boundary)
        {
            if (!IsAuthenticatedSessionCurrent(boundary))
                throw new OperationCanceledException(
                    "The authenticated account changed while Melsavio was loading it.",
                    boundary.Token);
        }

        /// <summary>
        /// Builds a boundary from the session that is already running instead of starting a new
        /// one. It succeeds only if the account's trimmed uid equals the session uid and that
        /// session is still current. On failure boundary is null.
        /// </summary>
        private bool TryCaptureAuthenticatedSession(
            AuthUser account,
            out AuthenticatedSessionBoundary boundary)
        {
            lock (_authenticatedSessionGate)
            {
                if (_authenticatedSessionCts == null)
                {
                    boundary = null!;
                    return false;
                }
                boundary = new AuthenticatedSessionBoundary(
                    _authenticatedSessionGeneration,
                    _authenticatedSessionUid,
                    _authenticatedSessionCts.Token);
            }
            if (string.Equals(account.Uid?.Trim(), boundary.Uid, StringComparison.Ordinal)
                && IsAuthenticatedSessionCurrent(boundary))
                return true;
            boundary = null!;
            return false;
        }

        /// <summary>
        /// Cancel can throw from registered callbacks or on an already-disposed source. Each call
        /// is wrapped separately so Dispose still runs and a session switch is never interrupted.
        /// </summary>
        private static void CancelAndDispose(CancellationTokenSource? source)
        {
            if (source == null)
                return;
            try { source.Cancel(); } catch { }
            try { source.Dispose(); } catch { }
        }
        
        /// <summary>
        /// When no saved session exists, it only invalidates the session and shows the auth page.
        /// When restore throws, including an OperationCanceledException from the session check,
        /// only the visible auth state is changed and the message is shown.
        /// </summary>
        private async Task RestoreAuthSessionAsync()
        {
            IsAuthBusy = true;
            AuthStatus = "Checking saved session...";

            try
            {
                var user = await _authService.TryRestoreSessionAsync();
                if (user == null)
                {
                    InvalidateAuthenticatedSession();
                    IsAuthenticated = false;
                    CurrentUser = null;
                    CurrentViewModel = null;
                    CurrentPage = "Auth";
                    AuthStatus = "";
                    return;
                }

                await CompleteAuthenticatedSessionAsync(user, "Signed in.");
            }
            catch (Exception exception)
            {
                IsAuthenticated = false;
                CurrentPage = "Auth";
                AuthStatus = "Session restore failed: " + exception.Message;
            }
            finally
            {
                IsAuthBusy = false;
                // Raised explicitly after the busy flag clears, so the logged-out app-update
                // affordance is re-evaluated.
                OnPropertyChanged(nameof(IsLoggedOutAppUpdateVisible));
            }
        }
        
        private async Task SignInWithEmailAsync()
        {
            // IsAuthBusy serialises the auth commands; a second click while any auth call is
            // running is ignored.
            if (IsAuthBusy)
                return;
            IsAuthBusy = true;
            AuthStatus = "Signing in...";

            try
            {
                var user = await _authService.SignInWithEmailPasswordAsync(AuthEmail, AuthPassword);
                if (user != null)
                    await CompleteAuthenticatedSessionAsync(user, "Signed in.");
            }
            catch (Exception exception)
            {
                AuthStatus = exception.Message;
            }
            finally
            {
                IsAuthBusy = false;
            }
        }

        private async Task SignUpWithEmailAsync()
        {
            if (IsAuthBusy) return;
            // The mismatch is rejected before the busy flag is set, so no service call is made and
            // the form stays editable.
            if (AuthPassword != AuthConfirmPassword)
            {
                AuthStatus = "Passwords do not match.";
                return;
            }

            IsAuthBusy = true;
            AuthStatus = "Creating account...";

            try
            {
                var user = await _authService.SignUpWithEmailPasswordAsync(AuthEmail, AuthPassword);
                // A non-null user means the account can be used immediately; a null user means it
                // is waiting for verification.
                if (user != null)
                {
                    await CompleteAuthenticatedSessionAsync(user, "Account created.");
                    return;
                }

                // Password accounts wait for explicit inbox/spam verification before use.
                AuthPassword = string.Empty;
                AuthConfirmPassword = string.Empty;
                IsAuthPasswordVisible = false;
                IsAuthConfirmPasswordVisible = false;
                AuthStatus = "Account created. Check your inbox and Spam folder for the verification email, then switch to Sign in after verifying. " +
                             "Didn't get it? Enter your password and choose Resend verification below.";
            }
            catch (Exception exception)
            {
                AuthStatus = exception.Message;
            }
            finally
            {
                IsAuthBusy = false;
            }
        }

        // Opens the default browser for Google sign-in
        private async Task SignInWithGoogleAsync()
        {
            if (IsAuthBusy)
                return;

            // The token source is published so CancelGoogleSignIn can reach it. The using
            // declaration disposes it when this method ends, and the finally block clears the
            // field only if it still holds this same source.
            using var cts = new System.Threading.CancellationTokenSource();
            _googleSignInCts = cts;
            IsAuthBusy = true;
            IsGoogleAuthBusy = true;
            AuthStatus = "Opening browser...";

            try
            {
                var user = await _authService.SignInWithGoogleAsync(cts.Token);
                if (user != null)
                    await CompleteAuthenticatedSessionAsync(user, "Signed in with Google.");
                else
                    AuthStatus = "Google sign-in was canceled.";
            }
            catch (OperationCanceledException)
            {
                // User cancellation, through either the token or a null result, produces the same
                // status text.
                AuthStatus = "Google sign-in was canceled.";
            }
            catch (Exception exception)
            {
                AuthStatus = exception.Message;
            }
            finally
            {
                if (_googleSignInCts == cts)
                    _googleSignInCts = null;
                IsGoogleAuthBusy = false;
                IsAuthBusy = false;
            }
        }

        /// <summary>
        /// Sets the status immediately. Cancel on a null field does nothing, and exceptions, such
        /// as from a source that was already disposed, are swallowed.
        /// </summary>
        private void CancelGoogleSignIn()
        {
            AuthStatus = "Google sign-in was canceled.";
            try { _googleSignInCts?.Cancel(); } catch { /* best effort */ }
        }

        /// <summary>
        /// The outgoing account, career and uid are captured before invalidation so the failure
        /// path can decide whether to restore them. The session is invalidated before any await, so
        /// in-flight work stops before the network calls. The cloud flush is best-effort, and
        /// Firebase sign-out runs after the cloud session reset.
        /// </summary>
        private async Task SignOutAsync()
        {
            if (IsAuthBusy)
                return;
            var signingOutAccount = _authService.CurrentUser;
            var signingOutCareer = CurrentUser;
            var signingOutUid = signingOutCareer?.Id?.Trim() ?? string.Empty;
            InvalidateAuthenticatedSession();
            StorePage.ResetSession();
            IsAuthBusy = true;

            try
            {
                ICloudCareerService? careerCloud = null;
                // CurrentUser is still set at this point, because InvalidateAuthenticatedSession
                // does not clear it.
                if (CurrentUser != null && _serviceProvider.GetService(typeof(ICloudCareerService)) is ICloudCareerService cloud && cloud.IsConfigured)
                {
                    careerCloud = cloud;
                    try
                    {
                        // Caps the flush at three seconds; timeouts and other flush errors are
                        // swallowed so sign-out still proceeds.
                        using var flushCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                        await cloud.FlushAsync(CurrentUser, flushCts.Token);
                    }
                    catch { }
                }

                if (careerCloud != null && !string.IsNullOrWhiteSpace(signingOutUid))
                    careerCloud.ResetSession(signingOutUid);
                await _authService.SignOutAsync();
                ResetSignedOutState("Signed out.");
            }
            catch
            {
                var retainedAccount = _authService.CurrentUser;
                var retainedCareer = CurrentUser;
                if (CanRestoreSessionAfterSignOutFailure(
                    signingOutAccount,
                    retainedAccount,
                    signingOutCareer,
                    retainedCareer,
                    signingOutUid,
                    IsAuthenticated))
                {
                    // Restoring starts a fresh session generation rather than reviving the old
                    // one. Work captured before the sign-out attempt stays stale, while the
                    // leaderboard and recruiting checks start again.
                    BeginAuthenticatedSession(retainedAccount!);
                    StorePage.SetCurrentUser(retainedCareer!);
                    AuthEmail = retainedAccount!.Email;
                    AuthStatus = "Couldn't safely sign out. You're still signed in. Please try again.";
                }
                else
                {
                    ResetSignedOutState("Sign out failed. Please sign in again.");
                }
            }
            finally
            {
                IsAuthBusy = false;
            }
        }

        /// <summary>
        /// Restore is allowed only when still authenticated, with all four objects present, the
        /// same career instance before and after, and every account uid and career Id equal to the
        /// trimmed outgoing uid. Account Uids are not trimmed here, so an account uid of " abc"
        /// fails against "abc".
        /// </summary>
        internal static bool CanRestoreSessionAfterSignOutFailure(
            AuthUser? signingOutAccount,
            AuthUser? retainedAccount,
            User? signingOutCareer,
            User? retainedCareer,
            string signingOutUid,
            bool isAuthenticated)
            => isAuthenticated
                && signingOutAccount != null
                && retainedAccount != null
                && signingOutCareer != null
                && retainedCareer != null
                && !string.IsNullOrWhiteSpace(signingOutUid)
                && ReferenceEquals(signingOutCareer, retainedCareer)
                && string.Equals(signingOutAccount.Uid, signingOutUid, StringComparison.Ordinal)
                && string.Equals(retainedAccount.Uid, signingOutUid, StringComparison.Ordinal)
                && string.Equals(signingOutCareer.Id, signingOutUid, StringComparison.Ordinal)
                && string.Equals(retainedCareer.Id, signingOutUid, StringComparison.Ordinal);

        /// <summary>
        /// The success text does not say whether an account exists for the email.
        /// </summary>
        private async Task SendPasswordResetAsync()
        {
            if (IsAuthBusy)
                return;
            IsAuthBusy = true;
            AuthStatus = "Sending reset email...";

            try
            {
                await _authService.SendPasswordResetEmailAsync(AuthEmail);
                AuthStatus = "If an email/password account exists, a password-reset link was sent. Resetting your password does not verify your email.";
            }
            catch (Exception exception)
            {
                AuthStatus = exception.Message;
            }
            finally
            {
                IsAuthBusy = false;
            }
        }

        /// <summary>
        /// The cooldown loop starts only after a successful send and after the busy flag clears.
        /// Starting from 30, it waits one second per step, so it runs 30 times unless something
        /// else lowers the value sooner.
        /// </summary>
        private async Task ResendVerificationAsync()
        {
            if (!CanResendVerification)
                return;

            var shouldStartCooldown = false;
            IsAuthBusy = true;
            AuthStatus = "Sending verification email...";
            try
            {
                await _authService.SendEmailVerificationEmailAsync(AuthEmail, AuthPassword);
                VerificationResendCooldownSeconds = 30;
                shouldStartCooldown = true;
                AuthStatus = "Verification email sent. Check your inbox and Spam folder, and use the newest email; the link expires and can only be used once.";
            }
            catch (Exception exception)
            {
                AuthStatus = exception.Message;
            }
            finally
            {
                IsAuthBusy = false;
            }

            if (!shouldStartCooldown)
                return;

            while (VerificationResendCooldownSeconds > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                VerificationResendCooldownSeconds--;
            }
        }

        /// <summary>
        /// A blank uid throws before anything changes. Leftover signed-in state from an earlier
        /// session is fully reset first, and then a new session is started and checked immediately.
        /// </summary>
        private async Task CompleteAuthenticatedSessionAsync(AuthUser user, string status)
        {
            if (string.IsNullOrWhiteSpace(user.Uid))
                throw new InvalidOperationException("Firebase did not return a user id.");

            if (IsAuthenticated || CurrentUser != null || CurrentViewModel != null || _flightMapViewModel != null)
                ResetSignedOutState(string.Empty);

            var sessionBoundary = BeginAuthenticatedSession(user);
            EnsureAuthenticatedSessionCurrent(sessionBoundary);
            AuthEmail = user.Email;
            AuthPassword = string.Empty;
            AuthConfirmPassword = string.Empty;
            IsAuthenticated = true;
            AuthStatus = status;
            CurrentViewModel = new StatusPageViewModel("Loading your pilot",
                "Melsavio is verifying your identity and loading your career.");
            CurrentPage = "AccountLoading";

            // LoadCurrentUser receives the boundary, so it can abandon loading if the account
            // changes mid-load.
            await LoadCurrentUser(user, sessionBoundary);
            // After the await, a stale session skips analytics and route-update start-up, so a
            // superseded sign-in cannot start services for the wrong account.
            if (!IsAuthenticatedSessionCurrent(sessionBoundary))
                return;

            if (!IsOfflineSession &&
                CurrentUser != null &&
                UsernamePolicy.TryValidateCanonical(
                    CurrentUser.Username,
                    CurrentUser.Id,
                    out _,
                    out _))
            {
                // Analytics are sent only for an online session whose username passes the
                // canonical check against its Id.
                _ = _analyticsService.TrackSessionAsync(user, CurrentUser, CurrentPage);
            }
            if (!IsOfflineSession)
            {
                _routeUpdateService.Start();
                _ = _routeUpdateService.CheckNowAsync();
            }
        }

        private void OnFirebaseAuthChanged()
        {
            // Invalidation runs on the calling thread at once, so boundaries go stale before the
            // UI reset is dispatched. The posted reset checks IsSignedIn again, so a sign-in that
            // lands before it runs is not wiped.
            if (!_authService.IsSignedIn) InvalidateAuthenticatedSession();
            Dispatcher.UIThread.Post(() =>
            {
                if (!_authService.IsSignedIn && (IsAuthenticated || CurrentUser != null || CurrentViewModel != null))
                    ResetSignedOutState("Your session ended. Sign in again.");
            });
        }

        private void ResetSignedOutState(string status)
        {
            // Invalidation comes first so background work stops before the per-account state it
            // may touch is cleared.
            InvalidateAuthenticatedSession();
            StorePage.ResetSession();
            // Feedback belongs to the signed-out account; a logout or an expired
            // session must not leave the modal and a half-typed message alive to
            // ride into the next sign-in's payload.
            IsFeedbackOpen = false;
            IsFeedbackSubmitting = false;
            // The draft counter is a backing field, so its property change is raised by hand.
            _feedbackDraftGeneration++;
            OnPropertyChanged(nameof(FeedbackDraftGeneration));
            FeedbackPage = "Auth";
            FeedbackSeverity = "Annoying";
            FeedbackMessage = string.Empty;
            FeedbackStatus = string.Empty;
            FeedbackAttachments.Clear();
            IsFtuxVisible = false;
            Ftux = null;
            IsHiredVisible = false;
            Hired = null;
            IsLevelUpVisible = false;
            LevelUp = null;
            IsCareerNoticeVisible = false; IsCareerNoticeBusy = false; CareerNoticeStatus = string.Empty;
            // All pending career-notice fields are cleared together before the single presentation
            // notification.
            _pendingCareerNotice = null; _pendingCareerNoticeOwnerUid = string.Empty; _pendingCareerNoticeAirlineName = string.Empty; _deferredCareerNoticeKey = string.Empty;
            NotifyCareerNoticePresentationChanged();
            _pendingSettlementRepair = null;
            SettlementRepairStatus = string.Empty;
            OnPropertyChanged(nameof(IsSettlementRepairVisible));
            OnPropertyChanged(nameof(SettlementRepairTitle));
            IsContractGigCompletionVisible = false;
            ContractGigCompletionTitle = "Contract complete";
            ContractGigCompletionMessage = string.Empty;
            ContractGigCompletionStatus = string.Empty;
            _contractGigCompletionBusy = false;
            // The extension count is reset through its backing field to 1, so both dependent
            // properties are notified by hand.
            _contractGigExtensionLegs = 1;
            OnPropertyChanged(nameof(ContractGigExtensionLegs));
            OnPropertyChanged(nameof(ContractGigExtensionLegsLabel));
            IsAdminBladeOpen = false;
            IsAirlinePickerOpen = false;
            SelectedAdminAirline = null;
            AdminAirlineFilter = string.Empty;
            FtuxDevStatus = string.Empty;
            DevGrantStatus = string.Empty;
            var previousPage = CurrentViewModel;
            CurrentViewModel = null;
            // The live flight map is skipped here because it is detached and disposed below; this
            // keeps it from being disposed twice.
            if (previousPage is IDisposable disposablePage && !ReferenceEquals(previousPage, _flightMapViewModel))
            {
                try { disposablePage.Dispose(); } catch { /* page is already leaving the shell */ }
            }
            if (_flightMapViewModel is { } liveFlight)
            {
                // Each teardown step has its own try, so a failure in one step does not skip the
                // rest of the reset.
                try { DetachFlightMapViewModel(liveFlight); } catch { }
                try { liveFlight.Dispose(); } catch { }
                _flightMapViewModel = null;
                OnPropertyChanged(nameof(IsLiveFlightInProgress));
                OnPropertyChanged(nameof(ShowLiveFlightTrackingInHeader));
                OnPropertyChanged(nameof(LiveFlightRouteDisplay));
            }
            // The career is captured before CurrentUser is cleared, so the cloud reset and
            // route-pack clearing apply to the outgoing account.
            var user = CurrentUser;
            var careerUid = user?.Id;
            if (!string.IsNullOrWhiteSpace(careerUid) && _serviceProvider.GetService(typeof(ICloudCareerService)) is ICloudCareerService careerCloud)
            {
                try { careerCloud.ResetSession(careerUid); } catch { }
            }
            try { _emailService.SetActiveUser(null); } catch { }
            try { _routeUpdateService.Stop(); } catch { }
            try { user?.ClearVerifiedArchiveRoutePacks(); } catch { }
            CurrentUser = null;
            IsOfflineSession = false;
            _careerRecoveryBlocked = false;
            // These navigation properties depend on the auth and user state just changed, so each
            // is raised by hand.
            OnPropertyChanged(nameof(ShowAuthKitNav));
            OnPropertyChanged(nameof(ShowClassicNav));
            OnPropertyChanged(nameof(ShowSidebarNav));
            OnPropertyChanged(nameof(ShowSidebarPageHeader));
            OnPropertyChanged(nameof(ShowExpandedSidebarNav));
            OnPropertyChanged(nameof(ShowCollapsedSidebarNav));
            IsAuthenticated = false;
            CurrentPage = "Auth";
            IsSignUpMode = false;
            IsAuthPasswordVisible = false;
            IsAuthConfirmPasswordVisible = false;
            AuthEmail = string.Empty;
            AuthPassword = string.Empty;
            AuthConfirmPassword = string.Empty;
            AuthStatus = status;
            PendingRouteUpdate = null;
            RouteUpdateStatus = string.Empty;
        }

        private void OnRouteUpdateAvailable(RouteCatalogUpdate update)
        {
            // Runs on the UI thread. A real catalog update replaces any preview toast.
            Dispatcher.UIThread.Post(() => {
                _isRouteUpdatePreviewToast = false;
                PendingRouteUpdate = update;
                RouteUpdateStatus = string.Empty;
                // HashSet.Add returns false for a version already seen, so each version string is
                // tracked at most once per run, and a blank version is never tracked.
                if (!string.IsNullOrWhiteSpace(update.Version) && _seenRouteUpdateVersions.Add(update.Version))
                    _ = _analyticsService.TrackEventAsync("routeUpdateSeen", CurrentUser, currentPage: CurrentPage);
            });
        }
        /// <summary>
        /// Only marshals the sync onto the UI thread.
        /// </summary>
        private void OnAppUpdateChanged() => Dispatcher.UIThread.Post(SyncAppUpdateState);
        /// <summary>
        /// Needs a verified career owner. A preview toast only waits and reports, and applies
        /// nothing.
        /// </summary>
        private async Task ApplyRouteUpdateAsync()
        {
            var update = PendingRouteUpdate;
            if (IsRouteUpdateBusy || update == null ||
                !TryCaptureCurrentAuthenticatedCareer(out var ownerUser, out var ownerSession, requireVerifiedUsername: true))
            {
                return;
            }
            IsRouteUpdateBusy = true;
            RouteUpdateStatus = "Applying route update...";
            try
            {
                if (_isRouteUpdatePreviewToast)
                {
                    await Task.Delay(450);
                    if (IsAuthenticatedUserOperationCurrent(ownerSession, ownerUser))
                        RouteUpdateStatus = "Preview only. No route package was applied.";
                    return;
                }

                await _routeUpdateService.ApplyPendingUpdateAsync(update);
                // After the apply awaits, status is written only if the same user and session are
                // still current.
                if (!IsAuthenticatedUserOperationCurrent(ownerSession, ownerUser))
                    return;
                PendingRouteUpdate = _routeUpdateService.PendingUpdate;
                RouteUpdateStatus = PendingRouteUpdate == null ? "Route update applied." : "Route update applied. A newer update is ready to review.";
                _ = _analyticsService.TrackEventAsync("routeUpdateApplied", ownerUser, currentPage: CurrentPage);
                await RefreshCurrentPageAfterCatalogUpdateAsync();
            }
            catch (FlightUpdateDeferredException exception)
            {
                RouteUpdateStatus = exception.Message;
            }
            catch (Exception exception)
            {
                if (IsAuthenticatedUserOperationCurrent(ownerSession, ownerUser))
                {
                    // Keeps the update the user tried to apply when the service no longer reports
                    // a pending one, so the banner stays actionable.
                    PendingRouteUpdate = _routeUpdateService.PendingUpdate ?? PendingRouteUpdate;
                    RouteUpdateStatus = "Update failed: " + exception.Message;
                }
            }
            finally { IsRouteUpdateBusy = false; }
        }
        private async Task ApplyAppUpdateAsync()
        {
            if (IsAppUpdateBusy || !HasAvailableAppUpdates) return;

            // With no real pending update but an active preview, it only clears the preview and
            // closes the panel.
            if (_appUpdateService.PendingUpdate == null
                && _appUpdatePreview != null)
            {
                _appUpdatePreview = null;
                IsUpdateReadyBannerVisible = false;
                AppUpdateStatus = "Preview cleared. No app changes were made.";
                AppUpdateDevStatus = AppUpdateStatus;
                RefreshAvailableAppUpdates();
                IsUpdatePanelOpen = false;
                return;
            }

            IsAppUpdateBusy = true;
            AppUpdateStatus = "Preparing app update...";
            var failed = false;
            try { await _appUpdateService.DownloadAndRestartAsync(); }
            catch (FlightUpdateDeferredException exception)
            {
                failed = true;
                AppUpdateStatus = exception.Message;
            }
            catch (Exception exception)
            {
                failed = true;
                AppUpdateStatus = "App update failed: " + exception.Message;
            }
            finally
            {
                IsAppUpdateBusy = false;
                // On failure the update list is refreshed; on normal return the app update state
                // is synced instead.
                if (failed) RefreshAvailableAppUpdates();
                else SyncAppUpdateState();
            }
        }
    }
}
