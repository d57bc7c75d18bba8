/*
 * Accepts job offers, shows and settles contract gig completion receipts, opens the settings,
 * store and leaderboard pages, applies debug grants, and wires the flight map view model into the
 * main shell. Most async paths first capture a User and an AuthenticatedSessionBoundary with
 * TryCaptureCurrentAuthenticatedCareer. They re-check IsAuthenticatedUserOperationCurrent after
 * each await and publish results to CurrentUser inside _authenticatedSessionGate, so work that
 * outlives a sign-out or account switch is dropped instead of applied. User mutations snapshot the
 * fields they change, restore them and make a best-effort write-back when UpdateUserAsync fails,
 * then rethrow. Flight map events are subscribed and unsubscribed as matching sets, and header
 * notifications are raised on the UI thread.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Melsavio.Models;
using Melsavio.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Melsavio.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Checks the offer against the captured user's offer list, looks up its airline, accepts
        /// through the career service, retires the old flight map, refreshes and publishes the
        /// user, then shows the hire overlay, the dashboard and a milestone. When sourceViewer is
        /// given, failures are reported back to that viewer; when it is null, they go to the hire
        /// overlay instead.
        /// </summary>
        private async Task AcceptOfferAndCelebrateAsync(
            string offerId,
            EmailViewerViewModel? sourceViewer,
            User operationUser,
            AuthenticatedSessionBoundary session)
        {
            // An empty id or a stale session returns with no feedback to either the viewer or the
            // overlay.
            if (string.IsNullOrEmpty(offerId) || !IsAuthenticatedUserOperationCurrent(session, operationUser)) return;

            bool hirePersisted = false;
            try
            {
                // The offer is read from the in-memory user passed in, not from a fresh server
                // read.
                var offer = operationUser.Offers.FirstOrDefault(o => o.Id == offerId);
                Airline? airline = null;
                if (offer is not null)
                {
                    // Lookup errors are swallowed, and a null airline is then classified below as
                    // an airline that is no longer hiring.
                    try { airline = await _airlineService.GetAirlineByIdAsync(offer.AirlineId); } catch { }
                }
                // The await above can span a sign-out, so the session is checked again before
                // anything is shown.
                if (!IsAuthenticatedUserOperationCurrent(session, operationUser)) return;

                // Guard against expired or withdrawn offers. string.Empty until classified.
                string failureReason = "";
                // Classification order decides the message: a missing offer wins, then expiry
                // against UTC now, then a missing airline. For example, an expired offer whose
                // airline lookup also failed reports "This offer has expired."
                if (offer is null)
                    failureReason = "This offer is no longer available.";
                else if (offer.IsExpired(DateTime.UtcNow))
                    failureReason = "This offer has expired.";
                else if (airline is null)
                    failureReason = "That airline is no longer hiring.";
                if (!IsAuthenticatedUserOperationCurrent(session, operationUser)) return;

                // Any non-empty reason stops the flow before the career service is called, so
                // nothing is persisted for a blocked offer.
                if (failureReason.Length > 0)
                {
                    sourceViewer?.ResetOfferAcceptance(failureReason);
                    Console.WriteLine($"[hire] blocked: {offer?.AirlineName ?? offerId} — {failureReason}");
                    // With a viewer present, only the viewer is reset; the overlay is used only
                    // when no viewer exists.
                    if (sourceViewer is null)
                        ShowHired(
                            session,
                            operationUser,
                            HireInfo.ForFailure(offer?.AirlineName ?? "This airline", failureReason));
                    return;
                }

                // The career service is resolved from the container on each call rather than held
                // in a field.
                bool hired = await _serviceProvider.GetRequiredService<ICareerService>()
                    .AcceptOfferAsync(operationUser, offerId);
                if (!IsAuthenticatedUserOperationCurrent(session, operationUser)) return;
                // The airline is non-null here because an empty failure reason requires it.
                Console.WriteLine($"[hire] {airline!.Name}: {(hired ? "HIRED" : "failed at accept")}");

                // A false result from the career service is reported as an unavailable offer, with
                // the same text on both the viewer and the overlay paths.
                if (!hired)
                {
                    sourceViewer?.ResetOfferAcceptance("This offer is no longer available. Refresh your inbox and choose another offer.");
                    if (sourceViewer is null)
                        ShowHired(
                            session,
                            operationUser,
                            HireInfo.ForFailure(
                                airline!.Name,
                                "This offer is no longer available. Refresh your inbox and choose another offer."));
                    return;
                }

                // This is set before any later step can throw, so the catch block does not report
                // a failure for a hire the career service has already accepted.
                hirePersisted = true;
                sourceViewer?.ConfirmOfferAccepted();
                // The old flight map is retired before the inbox closes and before the user is
                // refreshed, so the shell never shows a map from the previous job next to the new
                // career.
                await RetireFlightMapAfterJobChangeAsync(operationUser, session);
                // Close the inbox so the shell (and its toast) is visible.
                if (IsAuthenticatedUserOperationCurrent(session, operationUser))
                    sourceViewer?.CloseCommand.Execute(null);

                // Refine from the user service, but never let a sync failure hide a
                // persisted career. Confirmed hire updates are monotonic: keep
                // the newer server result only when it preserved/advanced the
                // roster-reset fence; never let a stale read resurrect ownership.
                User refreshedUser = operationUser;
                // Example of the fence: if the operation user has RosterResetVersion 4, a
                // refreshed copy with 4 or 5 replaces it, and a copy with 3 is ignored, so the
                // in-memory user is published instead.
                try
                {
                    var refreshed = await _userService.GetUserAsync(operationUser.Id);
                    if (refreshed is not null && refreshed.RosterResetVersion >= operationUser.RosterResetVersion)
                    {
                        refreshedUser = refreshed;
                    }
                }
                catch (Exception refreshEx)
                {
                    // A refresh failure is only logged, and the unrefreshed operation user goes on
                    // to be published.
                    Console.Error.WriteLine(
                        $"[hire] career refresh deferred: {refreshEx.Message}");
                }

                // Atomic publication: the user exposed to navigation and the
                // scheduled dashboard must be committed as one verified value.
                // A superseded refresh cannot partially overwrite the current
                // session between these assignments.
                lock (_authenticatedSessionGate)
                {
                    // The check runs against refreshedUser, whose Id comes from the same operation
                    // user, and it runs inside the same lock as the assignment, so a sign-out
                    // cannot slip between the check and the write.
                    if (!IsAuthenticatedUserOperationCurrent(session, refreshedUser)) return;
                    CurrentUser = refreshedUser;
                    OnPropertyChanged(nameof(CurrentUser));
                }
                // Checked again outside the lock because the overlay, dashboard and milestone
                // calls below run without holding it.
                if (!IsAuthenticatedUserOperationCurrent(session, refreshedUser)) return;
                // The offer is non-null here because a null offer would have produced a failure
                // reason above.
                ShowHired(session, refreshedUser, HireInfo.ForSuccess(airline!, offer!, _airlineLogoService));
                ShowDashboard();
                // The milestone is queued with the session so that it can be tied to the session
                // that earned it.
                QueueMilestone(
                    MilestoneFactory.Offer(refreshedUser, airline!, offerId),
                    session);
            }
            catch (Exception ex)
            {
                // Only failures before the hire was persisted are shown to the user, and only
                // while the same session is current. Backend exceptions show their own message,
                // and any other exception shows the generic retry text. Every exception is logged.
                if (!hirePersisted && IsAuthenticatedUserOperationCurrent(session, operationUser))
                {
                    string failureMessage = ex is MelsavioBackendException
                        ? ex.Message
                        : "The job could not be confirmed. Please try again.";
                    if (sourceViewer is not null)
                        sourceViewer.ResetOfferAcceptance(failureMessage);
                    else
                        ShowHired(
                            session,
                            operationUser,
                            HireInfo.ForFailure(
                                operationUser.Offers.FirstOrDefault(o => o.Id == offerId)?.AirlineName ?? "This airline",
                                failureMessage));
                }
                Console.Error.WriteLine($"[hire] exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Skips the reset when there is no map, the session is stale, the map belongs to another
        /// user, or an active flight already carries the user's roster-reset version or a newer
        /// one. Example: an active flight at version 5 with the user at 5 is kept, but with the
        /// user at 6 the map is reset.
        /// </summary>
        private async Task RetireFlightMapAfterJobChangeAsync(
            User user,
            AuthenticatedSessionBoundary session)
        {
            var map = _flightMapViewModel;
            if (map is null || !IsAuthenticatedUserOperationCurrent(session, user)
                || !string.Equals(map.CurrentUser?.Id, user.Id, StringComparison.Ordinal)
                || (map.ActiveFlight is { IsActive: true } activeFlight
                    && activeFlight.RosterResetVersion >= user.RosterResetVersion))
            {
                return;
            }

            try
            {
                // A reset failure is logged and the map is still detached and disposed below.
                await map.ResetAfterJobChangeAsync(user);
            }
            catch (Exception retireEx)
            {
                Console.Error.WriteLine(
                    $"[hire] flight tracker cleanup: {retireEx.Message}");
            }

            // The field is cleared only if it still holds this same map instance, so a map
            // attached while the reset was awaited is not torn down. The generation counter is
            // bumped in the same locked step.
            lock (_authenticatedSessionGate)
            {
                if (!IsAuthenticatedUserOperationCurrent(session, user)
                    || !ReferenceEquals(_flightMapViewModel, map))
                {
                    return;
                }

                _flightMapViewModel = null;
                _flightCompletionGeneration++;
            }

            // Unsubscribing and disposing happen outside the lock, after the field no longer
            // points at the map.
            DetachFlightMapViewModelEvents(map);
            map.Dispose();
            NotifyFlightMapViewModelChanged();
        }

        /// <summary>
        /// Posts to the UI thread and repeats the session check when the post runs, because the
        /// session can end between queueing and execution. Hired and IsHiredVisible are set
        /// together under the lock.
        /// </summary>
        private void ShowHired(
            AuthenticatedSessionBoundary session,
            User operationUser,
            HireInfo info)
        {
            Dispatcher.UIThread.Post(() =>
            {
                lock (_authenticatedSessionGate)
                {
                    if (!IsAuthenticatedUserOperationCurrent(session, operationUser)) return;
                    Hired = info;
                    IsHiredVisible = true;
                }
            });
        }

        /// <summary>
        /// Builds a fresh settings view model for the captured user. Its tutorial and sign-out
        /// handlers check the captured session each time, so a settings page that outlives its
        /// session does nothing. Any exception is swallowed.
        /// </summary>
        private void ShowSettings()
        {
            try
            {
                if (!TryCaptureCurrentAuthenticatedCareer(
                        out var pageUser,
                        out var pageSession))
                {
                    return;
                }
                var vm = _serviceProvider.GetRequiredService<SettingsViewModel>();
                vm.SetCurrentUser(pageUser);
                // The tutorial opened from settings passes persistOnDismiss false to ShowFtuxCore.
                vm.TutorialRequested += () =>
                {
                    if (IsAuthenticatedUserOperationCurrent(pageSession, pageUser))
                        ShowFtuxCore(persistOnDismiss: false);
                };
                // When the session is stale, sign-out is skipped and a completed task is returned,
                // so the caller still has something to await.
                vm.SignOutRequested += () =>
                    IsAuthenticatedUserOperationCurrent(pageSession, pageUser)
                        ? SignOutAsync()
                        : Task.CompletedTask;
                CurrentViewModel = vm;
                CurrentPage = "Settings";
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Opens the store with no category preselected.
        /// </summary>
        private void ShowStore() => ShowStore(null);

        private void ShowStore(string? category)
        {
            try
            {
                // CanOpenStore gates both overloads; when it is false, the page and the current
                // view stay unchanged.
                if (!CanOpenStore)
                    return;

                // Outside preview mode the store is set to non-preview again and given the current
                // user. In preview mode its user is left untouched.
                if (!StorePage.IsPreviewMode)
                {
                    StorePage.SetPreviewMode(false);
                    if (CurrentUser is not null)
                        StorePage.SetCurrentUser(CurrentUser);
                }

                StorePage.Open(category);
                CurrentViewModel = StorePage;
                CurrentPage = "Store";
            }
            catch (Exception ex)
            {
                // Store failures are logged with the full exception, and the current page is not
                // changed.
                Console.Error.WriteLine($"[Melsavio] Store page failed: {ex}");
            }
        }

        /// <summary>
        /// Raises change notifications for the inventory-derived properties, then clamps the chosen
        /// extension legs into the range from 1 to the larger of 1 and the maximum. Examples: legs
        /// 0 with max 5 becomes 1, legs 8 with max 5 becomes 5, and legs 3 with max 0 becomes 1.
        /// </summary>
        private void RefreshContractGigCompletionInventory()
        {
            OnPropertyChanged(nameof(ContractGigExtensionMaxLegs));
            OnPropertyChanged(nameof(CanSpendMoreContractGig));
            OnPropertyChanged(nameof(HasNoContractGigInventory));
            OnPropertyChanged(nameof(ContractGigCompletionInventoryDisplay));
            ContractGigExtensionLegs = Math.Min(
                Math.Max(1, ContractGigExtensionLegs),
                Math.Max(1, ContractGigExtensionMaxLegs));
        }

        /// <summary>
        /// Shows the completion receipt for the current captured career, and only when that user
        /// has a pending completion.
        /// </summary>
        private async Task ShowPendingContractGigCompletionAsync()
        {
            if (!TryCaptureCurrentAuthenticatedCareer(
                    out var user,
                    out var session) || !user.HasPendingContractGigCompletion)
            {
                return;
            }

            // The airline id is treated as non-null whenever HasPendingContractGigCompletion is
            // true.
            string airlineId = user.PendingContractGigCompletionAirlineId!;
            Airline? airline = null;
            // Lookup errors are swallowed, and the raw airline id then stands in for the name in
            // the title and message.
            try { airline = await _airlineService.GetAirlineWithRoutesAsync(airlineId); }
            catch { }
            if (!IsAuthenticatedUserOperationCurrent(session, user))
                return;

            string airlineName = airline?.Name ?? airlineId;
            // Clamped so the message never reads 0/0: a stored count of 0 displays as "1/1". The
            // N0 format adds digit grouping to large counts.
            int completedLegs = Math.Max(1, user.PendingContractGigCompletionLegs);
            // The dialog state is written on the UI thread under the session lock, after one more
            // session check.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                lock (_authenticatedSessionGate)
                {
                    if (!IsAuthenticatedUserOperationCurrent(session, user)) return;
                    ContractGigCompletionTitle = $"{airlineName} contract complete";
                    ContractGigCompletionMessage =
                        $"You completed {completedLegs:N0}/{completedLegs:N0} contract legs with {airlineName}. " +
                        "This contract gig is now over.";
                    ContractGigCompletionStatus = "";
                    // The backing field is reset to 1 and both notifications are raised by hand
                    // before the inventory refresh, so the clamp there starts from 1.
                    _contractGigExtensionLegs = 1;
                    OnPropertyChanged(nameof(ContractGigExtensionLegs));
                    OnPropertyChanged(nameof(ContractGigExtensionLegsLabel));
                    RefreshContractGigCompletionInventory();
                    IsContractGigCompletionVisible = true;
                }
            });
        }

        /// <summary>
        /// Same receipt as the overload above, but keyed to a flight completion boundary instead of
        /// the current session. The user and leg count are read from the completion before the
        /// airline lookup.
        /// </summary>
        private async Task ShowPendingContractGigCompletionAsync(FlightCompletionBoundary completion)
        {
            if (!IsFlightCompletionCurrent(completion) || !completion.User.HasPendingContractGigCompletion)
                return;
            string airlineId = completion.User.PendingContractGigCompletionAirlineId!;
            int completedLegs = Math.Max(1, completion.User.PendingContractGigCompletionLegs);
            Airline? airline = null;
            try { airline = await _airlineService.GetAirlineWithRoutesAsync(airlineId); }
            catch { }
            if (!IsFlightCompletionCurrent(completion)) return;
            string airlineName = airline?.Name ?? airlineId;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                lock (_authenticatedSessionGate)
                {
                    if (!IsFlightCompletionCurrent(completion)) return;
                    ContractGigCompletionTitle = $"{airlineName} contract complete";
                    ContractGigCompletionMessage =
                        $"You completed {completedLegs:N0}/{completedLegs:N0} contract legs with {airlineName}. " +
                        "This contract gig is now over.";
                    ContractGigCompletionStatus = "";
                    _contractGigExtensionLegs = 1;
                    OnPropertyChanged(nameof(ContractGigExtensionLegs));
                    OnPropertyChanged(nameof(ContractGigExtensionLegsLabel));
                    RefreshContractGigCompletionInventory();
                    IsContractGigCompletionVisible = true;
                }
            });
        }

        /// <summary>
        /// Spends contract legs to extend the pending gig with the same airline.
        /// _contractGigCompletionBusy makes this method and DismissContractGigCompletionAsync
        /// exclusive, because both modify the same pending completion.
        /// </summary>
        private async Task SpendMoreContractGigAsync()
        {
            if (_contractGigCompletionBusy || !CanSpendMoreContractGig)
                return;
            if (!TryCaptureCurrentAuthenticatedCareer(out var operationUser, out var session))
                return;
            // The requested leg count is captured before any await, so changes made in the UI
            // while the request runs do not affect this extension.
            int requestedLegs = ContractGigExtensionLegs;
            _contractGigCompletionBusy = true;
            ContractGigCompletionStatus = "Extending contract...";
            try
            {
                // The server copy is used when available, and the captured user is the fallback
                // when it returns null.
                var freshUser = await _userService.GetUserAsync(operationUser.Id) ?? operationUser;
                if (!IsAuthenticatedUserOperationCurrent(session, freshUser))
                    return;
                if (!freshUser.HasPendingContractGigCompletion)
                {
                    // If the pending completion was already cleared elsewhere, the dialog is just
                    // hidden and nothing is spent.
                    IsContractGigCompletionVisible = false;
                    return;
                }
                string airlineId = freshUser.PendingContractGigCompletionAirlineId!;
                // Unlike the display paths, a lookup exception here is not swallowed; it reaches
                // the catch below and shows in the status line.
                var airline = await _airlineService.GetAirlineWithRoutesAsync(airlineId);
                if (!IsAuthenticatedUserOperationCurrent(session, freshUser))
                    return;
                if (airline is null)
                {
                    ContractGigCompletionStatus = "That airline is no longer available. No contract legs were spent.";
                    return;
                }

                // These twelve fields are restored if persisting the activation fails.
                var before = (
                    freshUser.ContractGigLegBalance,
                    freshUser.FiveStarGuestOneFlightCount,
                    freshUser.FiveStarGuestThreeFlightCount,
                    freshUser.ContractGigFiveLegCount,
                    freshUser.FiveStarGuestSevenFlightCount,
                    freshUser.ContractGigTenLegCount,
                    freshUser.ActiveFiveStarGuestAirlineId,
                    freshUser.ActiveFiveStarGuestFlightsRemaining,
                    freshUser.ActiveContractGigLegsCommitted,
                    freshUser.PendingContractGigCompletionAirlineId,
                    freshUser.PendingContractGigCompletionLegs,
                    freshUser.SelectedFlyingAirlineKey);
                // The request is capped at the user's total legs: asking for 10 with 6 available
                // activates 6. TryActivateContractGig decides whether the resulting count is
                // acceptable and supplies the reason shown when it is not.
                int legs = Math.Min(requestedLegs, freshUser.TotalContractGigLegs);
                if (!freshUser.TryActivateContractGig(airline, legs, out string reason))
                {
                    ContractGigCompletionStatus = reason;
                    return;
                }

                // The flying airline key is the airline's stable key with a "#gig" suffix.
                freshUser.SelectedFlyingAirlineKey = airline.StableKey + "#gig";
                try
                {
                    // A session change throws OperationCanceledException here, which goes through
                    // the same rollback as a failed write.
                    EnsureAuthenticatedUserOperationCurrent(session, freshUser);
                    await _userService.UpdateUserAsync(freshUser);
                }
                catch
                {
                    // Restores the snapshot and attempts a write-back whose own failure is
                    // ignored, then rethrows the original exception to the outer catch.
                    freshUser.ContractGigLegBalance = before.ContractGigLegBalance;
                    freshUser.FiveStarGuestOneFlightCount = before.FiveStarGuestOneFlightCount;
                    freshUser.FiveStarGuestThreeFlightCount = before.FiveStarGuestThreeFlightCount;
                    freshUser.ContractGigFiveLegCount = before.ContractGigFiveLegCount;
                    freshUser.FiveStarGuestSevenFlightCount = before.FiveStarGuestSevenFlightCount;
                    freshUser.ContractGigTenLegCount = before.ContractGigTenLegCount;
                    freshUser.ActiveFiveStarGuestAirlineId = before.ActiveFiveStarGuestAirlineId;
                    freshUser.ActiveFiveStarGuestFlightsRemaining = before.ActiveFiveStarGuestFlightsRemaining;
                    freshUser.ActiveContractGigLegsCommitted = before.ActiveContractGigLegsCommitted;
                    freshUser.PendingContractGigCompletionAirlineId = before.PendingContractGigCompletionAirlineId;
                    freshUser.PendingContractGigCompletionLegs = before.PendingContractGigCompletionLegs;
                    freshUser.SelectedFlyingAirlineKey = before.SelectedFlyingAirlineKey;
                    try { await _userService.UpdateUserAsync(freshUser); } catch { }
                    throw;
                }
                // The extended user is published to the shell and the store, and the gig count
                // display is refreshed, inside one locked session check.
                lock (_authenticatedSessionGate)
                {
                    if (!IsAuthenticatedUserOperationCurrent(session, freshUser))
                        return;
                    CurrentUser = freshUser;
                    StorePage.SetCurrentUser(freshUser);
                    OnPropertyChanged(nameof(ContractGigCountDisplay));
                    IsContractGigCompletionVisible = false;
                }
                ShowDashboard();
            }
            catch (Exception ex)
            {
                // The status line is written only while the original session is current.
                if (IsAuthenticatedUserOperationCurrent(session, operationUser))
                    ContractGigCompletionStatus = "Could not extend the contract: " + ex.Message;
            }
            finally
            {
                // Reached on every path, early returns included, so the busy flag never stays set.
                _contractGigCompletionBusy = false;
            }
        }

        /// <summary>
        /// Closes the receipt without extending: it clears the pending completion and the flying
        /// airline key, persists the change, and rolls back those three values if the write fails.
        /// Unlike the extend path, it does not check CanSpendMoreContractGig.
        /// </summary>
        private async Task DismissContractGigCompletionAsync()
        {
            if (_contractGigCompletionBusy)
                return;
            if (!TryCaptureCurrentAuthenticatedCareer(out var operationUser, out var session))
                return;
            _contractGigCompletionBusy = true;
            try
            {
                var freshUser = await _userService.GetUserAsync(operationUser.Id) ?? operationUser;
                if (!IsAuthenticatedUserOperationCurrent(session, freshUser))
                    return;
                // Only these three values are captured, so a failed write restores just the
                // pending airline, the leg count and the flying key.
                string? priorAirlineId = freshUser.PendingContractGigCompletionAirlineId;
                int priorLegs = freshUser.PendingContractGigCompletionLegs;
                string? priorFlyingKey = freshUser.SelectedFlyingAirlineKey;
                freshUser.ClearPendingContractGigCompletion();
                freshUser.SelectedFlyingAirlineKey = null;
                try
                {
                    EnsureAuthenticatedUserOperationCurrent(session, freshUser);
                    await _userService.UpdateUserAsync(freshUser);
                }
                catch
                {
                    freshUser.PendingContractGigCompletionAirlineId = priorAirlineId;
                    freshUser.PendingContractGigCompletionLegs = priorLegs;
                    freshUser.SelectedFlyingAirlineKey = priorFlyingKey;
                    try { await _userService.UpdateUserAsync(freshUser); } catch { }
                    throw;
                }
                lock (_authenticatedSessionGate)
                {
                    if (!IsAuthenticatedUserOperationCurrent(session, freshUser))
                        return;
                    CurrentUser = freshUser;
                    IsContractGigCompletionVisible = false;
                }
                ShowDashboard();
            }
            catch (Exception ex)
            {
                if (IsAuthenticatedUserOperationCurrent(session, operationUser))
                    ContractGigCompletionStatus = "Could not close this contract receipt: " + ex.Message;
            }
            finally { _contractGigCompletionBusy = false; }
        }

        /// <summary>
        /// DEBUG-only — grants test inventory through the server-authoritative authority path.
        /// </summary>
        private async Task DevGrantAsync(string what)
        {
            // Does nothing outside debug builds, for a blank key, or when no verified career and
            // session can be captured.
            if (!IsDebugBuild || string.IsNullOrWhiteSpace(what) ||
                !TryCaptureCurrentAuthenticatedCareer(out var operationUser, out var session))
                return;

            DevGrantStatus = "Applying on server...";
            try
            {
                // Each call sends a new operation id, and a null result from the server becomes an
                // exception.
                var result = await _careerAuthority.DevMutateAsync(
                        operationUser.Id,
                        what,
                        NewDevOperationId())
                    ?? throw new InvalidOperationException("The server did not confirm this DEV grant.");
                await ApplyDevAuthorityResultAsync(result, operationUser, session);
                if (IsAuthenticatedUserOperationCurrent(session, operationUser))
                {
                    // Unknown keys fall back to a generic confirmation message.
                    DevGrantStatus = what switch
                    {
                        "credits" => "$50,000 credits added on the server.",
                        "xp" => "10,000 XP added on the server.",
                        "gig" => "Five contract legs added on the server.",
                        "boost" => "One 7-day XP boost token added on the server.",
                        "networking" => "Three networking credits added on the server.",
                        "reset_archives" => "DEV archive grants cleared. Paid ownership is untouched.",
                        _ => "DEV entitlement updated on the server.",
                    };
                }
            }
            catch (Exception ex)
            {
                // A failure message is shown only while the original session is still current.
                if (IsAuthenticatedUserOperationCurrent(session, operationUser))
                    DevGrantStatus = "DEV action failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Subscribes the map's events and refreshes the header properties that depend on it.
        /// </summary>
        private void AttachFlightMapViewModel(FlightMapViewModel vm)
        {
            AttachFlightMapViewModelEvents(vm);
            NotifyFlightMapViewModelChanged();
        }

        /// <summary>
        /// These subscriptions must match DetachFlightMapViewModelEvents one for one. A handler
        /// left attached would keep a disposed map calling into this view model.
        /// </summary>
        private void AttachFlightMapViewModelEvents(FlightMapViewModel vm)
        {
            vm.FlightCompleted += OnFlightCompleted;
            vm.BuildRosterViewModel.StoreRequested += ShowStore;
            vm.BuildRosterViewModel.RosterAccepted += OnFlightMapRosterAccepted;
            vm.PilotProfileRequested += OnPilotProfileRequested;
            vm.PropertyChanged += OnFlightMapViewModelPropertyChanged;
        }

        /// <summary>
        /// Forwards the map's profile request to ShowPilotProfile.
        /// </summary>
        private void OnPilotProfileRequested(object? sender, string? username)
        {
            ShowPilotProfile(username);
        }

        /// <summary>
        /// A blank name, or no current user, does nothing. The user's own name, compared without
        /// case, opens the own profile page. Any other name opens the leaderboard page, if it is
        /// accessible, and loads that pilot's profile.
        /// </summary>
        private void ShowPilotProfile(string? username)
        {
            string target = (username ?? string.Empty).Trim();
            if (target.Length == 0 || CurrentUser is null)
                return;
            if (string.Equals(target, CurrentUser.Username, StringComparison.OrdinalIgnoreCase))
            {
                ShowProfile();
                return;
            }
            if (!CanAccessLeaderboard)
                return;

            var leaderboard = _serviceProvider.GetRequiredService<LeaderboardViewModel>();
            AttachLeaderboardMilestones(leaderboard);
            CurrentViewModel = leaderboard;
            CurrentPage = "Leaderboard";
            // The profile load is not awaited, so the page switches at once and any exception from
            // the load is not observed here.
            _ = leaderboard.ShowProfileForUsernameAsync(CurrentUser, target);
        }

        /// <summary>
        /// Raises the three header properties that depend on the flight map.
        /// </summary>
        private void NotifyFlightMapViewModelChanged()
        {
            OnPropertyChanged(nameof(IsLiveFlightInProgress));
            OnPropertyChanged(nameof(ShowLiveFlightTrackingInHeader));
            OnPropertyChanged(nameof(LiveFlightRouteDisplay));
        }

        /// <summary>
        /// When the leaderboard is unavailable, an authenticated user is sent to the dashboard;
        /// otherwise the current page stays as it is.
        /// </summary>
        private void ShowLeaderboard()
        {
            if (!CanAccessLeaderboard || CurrentUser is null)
            {
                if (IsAuthenticated)
                    ShowDashboard();
                return;
            }

            var vm = _serviceProvider.GetRequiredService<LeaderboardViewModel>();
            AttachLeaderboardMilestones(vm);
            CurrentViewModel = vm;
            CurrentPage = "Leaderboard";
            // The load is started without awaiting, so the leaderboard page is shown before its
            // data arrives.
            _ = vm.LoadAsync(CurrentUser);
        }

        /// <summary>
        /// Unsubscribes the map's events and refreshes the header properties, which are raised
        /// after the handlers are removed.
        /// </summary>
        private void DetachFlightMapViewModel(FlightMapViewModel vm)
        {
            DetachFlightMapViewModelEvents(vm);
            NotifyFlightMapViewModelChanged();
        }

        private void DetachFlightMapViewModelEvents(FlightMapViewModel vm)
        {
            vm.FlightCompleted -= OnFlightCompleted;
            vm.BuildRosterViewModel.StoreRequested -= ShowStore;
            vm.BuildRosterViewModel.RosterAccepted -= OnFlightMapRosterAccepted;
            vm.PilotProfileRequested -= OnPilotProfileRequested;
            vm.PropertyChanged -= OnFlightMapViewModelPropertyChanged;
        }

        /// <summary>
        /// The map can raise PropertyChanged off the UI thread, so the header notifications are
        /// marshalled to it. Any property change re-raises all three header properties.
        /// </summary>
        private void OnFlightMapViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Dispatcher.UIThread.CheckAccess())
                NotifyFlightMapViewModelChanged();
            else
                Dispatcher.UIThread.Post(NotifyFlightMapViewModelChanged);
        }

        /// <summary>
        /// The N format yields "dev_" followed by 32 hex digits with no hyphens.
        /// </summary>
        private static string NewDevOperationId() => $"dev_{Guid.NewGuid():N}";

        /// <summary>
        /// Rejects results that are missing authority data, were not applied, or belong to a user
        /// other than the session's. It then replaces the archive entitlements, applies the
        /// authority data, resolves the current airline, persists the user, and publishes it under
        /// a session check.
        /// </summary>
        private async Task ApplyDevAuthorityResultAsync(
            CareerAuthorityDevResult result,
            User operationUser,
            AuthenticatedSessionBoundary session)
        {
            if (result.Authority is null || !result.Applied ||
                !string.Equals(operationUser.Id, session.Uid, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The authoritative DEV mutation was incomplete.");
            }

            // The archive packs are cleared and then replaced, so a null entitlement list leaves
            // the user with none.
            operationUser.ClearVerifiedArchiveRoutePacks();
            operationUser.ReplaceVerifiedArchiveRoutePacks(result.ArchiveEntitlements ?? Array.Empty<string>());
            result.Authority.ApplyTo(operationUser, 0);
            // A blank CurrentAirlineId clears CurrentAirline without a lookup.
            operationUser.CurrentAirline = string.IsNullOrWhiteSpace(operationUser.CurrentAirlineId)
                ? null
                : await _airlineService.GetAirlineByIdAsync(operationUser.CurrentAirlineId);
            await _userService.UpdateUserAsync(operationUser);

            lock (_authenticatedSessionGate)
            {
                if (!IsAuthenticatedUserOperationCurrent(session, operationUser))
                    return;
                CurrentUser = operationUser;
                StorePage.SetCurrentUser(operationUser);
                OnPropertyChanged(nameof(JobNetworkingCountDisplay));
                OnPropertyChanged(nameof(ContractGigCountDisplay));

                // Only a dashboard or career page currently on screen receives the updated user;
                // other pages are left as they are.
                if (CurrentViewModel is DashboardViewModel dashboardViewModel)
                    dashboardViewModel.SetCurrentUser(operationUser);
                else if (CurrentViewModel is CareerViewModel careerViewModel)
                    careerViewModel.SetCurrentUser(operationUser);
            }
        }

        private async Task ExecuteConnectSimAsync()
        {
            // Connection failures are swallowed without logging.
            try { await _simConnectService.ConnectAsync(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs award reconciliation on the server, reloads the user, publishes it, and only then
        /// runs settlement repair and the receipt check. ShowPendingContractGigCompletionAsync
        /// reads CurrentUser, so the reconciled copy must be published first.
        /// </summary>
        private async Task ReconcilePendingAwardsAndContractCompletionAsync(
            User ownerUser,
            AuthenticatedSessionBoundary ownerSession)
        {
            try
            {
                await _flightService.ReconcilePendingAwardsAsync(ownerUser.Id);
                if (!IsAuthenticatedUserOperationCurrent(ownerSession, ownerUser)) return;
                var fresh = await _userService.GetUserAsync(ownerUser.Id);
                // If the reload returns null, the flow stops and nothing is published.
                if (fresh is null) return;
                // Commit the reconciled owner snapshot before page refreshes can
                // observe pending/completed state. Owner identity is checked under
                // the same lock used by logout/generation cancellation.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    lock (_authenticatedSessionGate)
                    {
                        if (!IsAuthenticatedUserOperationCurrent(ownerSession, fresh))
                            return;
                        CurrentUser = fresh;
                    }
                });
                if (!IsAuthenticatedUserOperationCurrent(ownerSession, fresh))
                    return;
                await RefreshSettlementRepairAsync(fresh);
                await ShowPendingContractGigCompletionAsync();
            }
            catch (Exception ex)
            {
                // Every failure in this chain is logged, and the remaining steps are skipped.
                Console.Error.WriteLine($"[Melsavio] startup award/contract reconciliation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// True only when the shell is authenticated, the auth service is signed in, its trimmed
        /// uid equals the user's Id, the session token source exists and is not cancelled, and the
        /// session is bound to that same Id. When requireVerifiedUsername is set, the username must
        /// also pass the canonical check.
        /// </summary>
        private bool IsCurrentAuthenticatedCareer(User user, bool requireVerifiedUsername = true)
        {
            if (!IsAuthenticated || user is null ||
                string.IsNullOrWhiteSpace(user.Id) ||
                !_authService.IsSignedIn)
            {
                return false;
            }

            // A career record can never cross profile identities. Validate the
            // canonical username once and bind every response to the current
            // signed-in account and active shell session.
            string signedInUid = _authService.CurrentUser?.Uid?.Trim() ?? "";
            if (signedInUid.Length == 0 || !string.Equals(signedInUid, user.Id, StringComparison.Ordinal))
                return false;

            // Only the session fields are read under the lock; the cheaper checks above run
            // without it.
            lock (_authenticatedSessionGate)
            {
                if (_authenticatedSessionCts is null
                    || _authenticatedSessionCts.IsCancellationRequested
                    || !string.Equals(_authenticatedSessionUid, user.Id, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            if (requireVerifiedUsername)
            {
                // Both outputs of the policy check are discarded; only its boolean result decides.
                return UsernamePolicy.TryValidateCanonical(user.Username, user.Id,
                    out _,
                    out _);
            }

            return true;
        }

        /// <summary>
        /// Store updates follow the same acceptance rule as other authenticated user updates.
        /// </summary>
        private bool CanApplyStoreUserUpdate(User user) =>
            CanApplyAuthenticatedUserUpdate(user);

        /// <summary>
        /// Both the current user and the incoming user must share one Id, and both must pass the
        /// full verified check, username included.
        /// </summary>
        private bool CanApplyAuthenticatedUserUpdate(User user)
        {
            var current = CurrentUser;
            return current is not null
                && string.Equals(current.Id, user.Id, StringComparison.Ordinal)
                && IsCurrentAuthenticatedCareer(current, requireVerifiedUsername: true)
                && IsCurrentAuthenticatedCareer(user, requireVerifiedUsername: true);
        }

        /// <summary>
        /// On failure both outputs are set to null behind the null-forgiving operator, so callers
        /// must test the return value before using them.
        /// </summary>
        private bool TryCaptureCurrentAuthenticatedCareer(
            out User user,
            out AuthenticatedSessionBoundary boundary,
            bool requireVerifiedUsername = true)
        {
            // CurrentUser is read once, so the instance that is checked is also the one returned.
            user = CurrentUser!;
            var authenticatedUser = _authService.CurrentUser;
            if (user is null || authenticatedUser is null ||
                !IsCurrentAuthenticatedCareer(user, requireVerifiedUsername) ||
                !TryCaptureAuthenticatedSession(authenticatedUser, out boundary) ||
                !string.Equals(user.Id, boundary.Uid, StringComparison.Ordinal))
            {
                user = null!;
                boundary = null!;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Re-reads CurrentUser against a boundary captured earlier and returns it only if it still
        /// matches that boundary's uid and passes the operation check.
        /// </summary>
        private bool TryGetCurrentAuthenticatedCareer(
            AuthenticatedSessionBoundary boundary,
            out User user,
            bool requireVerifiedUsername = true)
        {
            user = CurrentUser!;
            if (user is null ||
                !string.Equals(user.Id, boundary.Uid, StringComparison.Ordinal) ||
                !IsAuthenticatedUserOperationCurrent(boundary, user, requireVerifiedUsername))
            {
                user = null!;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the operation user's Id against the boundary, but checks verification on
        /// CurrentUser. A refreshed copy that is not yet published therefore passes as long as its
        /// Id matches, which lets it be published under the lock.
        /// </summary>
        private bool IsAuthenticatedUserOperationCurrent(
            AuthenticatedSessionBoundary boundary,
            User operationUser,
            bool requireVerifiedUsername = true)
        {
            var current = CurrentUser;
            return string.Equals(operationUser.Id, boundary.Uid, StringComparison.Ordinal) &&
                current is not null &&
                string.Equals(current.Id, boundary.Uid, StringComparison.Ordinal) &&
                IsAuthenticatedSessionCurrent(boundary) &&
                IsCurrentAuthenticatedCareer(current, requireVerifiedUsername);
        }

        /// <summary>
        /// Throws OperationCanceledException carrying the boundary's token, so callers in this file
        /// route a session change through their rollback catch blocks.
        /// </summary>
        private void EnsureAuthenticatedUserOperationCurrent(
            AuthenticatedSessionBoundary boundary,
            User operationUser,
            bool requireVerifiedUsername = true)
        {
            if (!IsAuthenticatedUserOperationCurrent(
                    boundary, operationUser, requireVerifiedUsername))
            {
                throw new OperationCanceledException(
                    "The authenticated account changed while the operation was running.",
                    boundary.Token);
            }
        }
    }
}
