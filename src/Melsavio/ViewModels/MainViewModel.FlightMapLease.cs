/*
 * Handles session-gated career restore, the onboarding preview, weekly event previews, the PMDG
 * preflight modal, flight map display and leasing, and milestone queueing after a flight settles.
 * Async methods call EnsureAuthenticatedSessionCurrent after each await, so a session replaced
 * during the await is caught before its results are used. Flight map state (_flightMapViewModel,
 * _flightMapLeaseReservation, _currentViewModel, _currentPage) and the PMDG preflight fields are
 * read and written under _authenticatedSessionGate. A lease is taken in two steps:
 * TryReserveFlightMapLease records a candidate, and IsFlightMapLeaseStillReserved later confirms
 * that the same candidate is still reserved and still valid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// There are three outcomes: a blank username is returned as is; a username with a blank
        /// home country is stored in claimedUsernameWithoutCountry and null is returned; otherwise
        /// the username is returned.
        /// </summary>
        private async Task<string?> GetClaimedUsernameForReplayAsync(AuthenticatedSessionBoundary session)
        {
            string username = await ResolveUsernameAsync(session.Uid, session.Token);
            EnsureAuthenticatedSessionCurrent(session);
            if (string.IsNullOrWhiteSpace(username))
            {
                return username;
            }

            string confirmedCountry = await ResolveHomeCountryAsync(session.Token);
            confirmedHomeCountryCode = confirmedCountry;
            EnsureAuthenticatedSessionCurrent(session);
            if (string.IsNullOrWhiteSpace(confirmedHomeCountryCode))
            {
                claimedUsernameWithoutCountry = username;
                return null;
            }

            return username;
        }

        /// <summary>
        /// The career id is also the uid the fetched user must match. The result is built from
        /// restore.User, not from acceptedUser.
        /// </summary>
        private async Task<UsernameGatedCareerState> RestoreUsernameGatedCareerAsync(AuthenticatedSessionBoundary session, string careerId)
        {
            string expectedUid = careerId;
            User fetchedUser = await _userService.GetUserAsync(careerId);
            User acceptedUser = AcceptUidBoundCareer(expectedUid, fetchedUser);
            EnsureAuthenticatedSessionCurrent(session);

            CareerRestoreResult restore = await RestoreCareerFromCloudAsync(careerId, acceptedUser, session.Token);
            EnsureAuthenticatedSessionCurrent(session);
            return new UsernameGatedCareerState(restore.User, restore);
        }

        /// <summary>
        /// Builds a throwaway User from the onboarding username and the current member number, or 0
        /// when no user is loaded, so the first-career milestone can be shown without saving
        /// anything.
        /// </summary>
        private void ShowOnboardingPreviewResult(CareerCreationViewModel vm)
        {
            FtuxDevStatus = "Onboarding preview finished. No career was created or changed.";
            ShowDashboard();
            _milestonePreviewDestination = MilestoneDestination.Roster;

            User previewUser = new User
            {
                Username = vm.Username,
                MemberNumber = CurrentUser?.MemberNumber ?? 0
            };
            // The reveal is flagged IsPreview and takes its reduced-motion setting from the
            // preview toggle, not from the real milestone flow.
            MilestoneReveal = MilestoneFactory.FirstCareer(previewUser, vm.SelectedAirline.Airline).Data with
            {
                IsPreview = true,
                ReducedMotion = IsMilestonePreviewReducedMotion
            };
        }

        /// <summary>
        /// Captures the generation now, so the reset targets the session generation that existed
        /// when the callback was created.
        /// </summary>
        private Action CreateMilestoneReset(long sessionGeneration)
        {
            return () => ResetMilestones(sessionGeneration);
        }

        /// <summary>
        /// Reads the tasks' results with .Result, which blocks until each task finishes, so callers
        /// should pass tasks that are already complete.
        /// </summary>
        private void ShowWeeklyEventsIfEligible(
            AuthenticatedSessionBoundary session,
            DashboardViewModel dashboard,
            Func<bool> isHostReady,
            Task<Flight> activeTask,
            Task<Schedule> scheduleTask,
            Task<List<Flight>> completedTask)
        {
            // Assigned at the eligibility check below, before the view model exists, so no
            // callback can see the null placeholder.
            User owner = null!;

            // Reloads the current career, merges owner's weekly-event state into it and saves.
            // Errors are logged and swallowed because every caller discards the returned task.
            async Task SaveWeeklyEventPreferencesAsync()
            {
                try
                {
                    if (!TryGetCurrentAuthenticatedCareer(session, out User current, true))
                    {
                        return;
                    }

                    WeeklyEventsPolicy.Merge(current, owner);
                    await _userService.UpdateUserAsync(current);
                }
                catch (Exception ex)
                {
                    LogToFile("Weekly event preference save failed: " + ex.Message);
                }
            }

            // Skips when there is no current career, the dashboard or host can't show the panel, a
            // flight is active, the panel is already visible, or this account deferred it.
            if (!TryGetCurrentAuthenticatedCareer(session, out User career, true)
                || !CanPresentWeeklyEvents(dashboard)
                || !isHostReady()
                || activeTask.Result != null
                || IsWeeklyEventsVisible
                || _weeklyEventsDeferredAccounts.Contains(career.Id))
            {
                return;
            }

            owner = career;
            // A null schedule counts as having no flights. Cancelled flights and flights with no
            // world event are dropped before the ids are passed to event selection.
            IEnumerable<string> bookedEventIds = (scheduleTask.Result?.Flights ?? new List<Flight>())
                .Concat(completedTask.Result)
                .Where(f => f.Status != FlightStatus.Cancelled && !string.IsNullOrWhiteSpace(f.WorldEventId))
                .Select(f => f.WorldEventId);
            // One timestamp is shared by selection and the view model so both use the same "now".
            DateTimeOffset now = DateTimeOffset.UtcNow;
            IReadOnlyList<WorldEvent> events = WeeklyEventsPolicy.SelectEvents(owner, now, F1EventCatalog.Events, bookedEventIds);
            if (events.Count == 0)
            {
                return;
            }

            // Declared before construction so each callback can compare WeeklyEvents with this
            // exact instance. After the panel is replaced, the old callbacks do nothing.
            WeeklyEventsViewModel? model = null;
            model = new WeeklyEventsViewModel(
                events,
                now,
                selected =>
                {
                    if (!ReferenceEquals(WeeklyEvents, model))
                    {
                        return;
                    }

                    // Cleared before the session check, so the panel closes even when the session
                    // has gone stale.
                    WeeklyEvents = null;
                    if (!IsAuthenticatedUserOperationCurrent(session, owner, true))
                    {
                        return;
                    }

                    // Picking an event tracks previewOpened for that event. A plain dismissal
                    // tracks previewDismissed for every listed event unless
                    // HasWeeklyEventsPriorityFlow is set.
                    if (selected != null)
                    {
                        _ = _analyticsService.TrackWorldEventAsync("previewOpened", selected.AuthorityId, "weekly");
                    }
                    else if (!HasWeeklyEventsPriorityFlow)
                    {
                        foreach (WorldEvent worldEvent in events)
                        {
                            _ = _analyticsService.TrackWorldEventAsync("previewDismissed", worldEvent.AuthorityId, "weekly");
                        }
                    }

                    // The preference is written to owner, and the save then merges owner into a
                    // freshly loaded career.
                    WeeklyEventsPolicy.SetPreference(owner, model.ShowWeeklyPreviews, DateTimeOffset.UtcNow);
                    _ = SaveWeeklyEventPreferencesAsync();
                    if (selected != null)
                    {
                        OpenWeeklyEvent(selected);
                    }
                },
                false,
                enabled =>
                {
                    // Toggle callback: it writes the preference to the current career, then calls
                    // Merge(owner, current), which reverses the argument order used in the save's
                    // Merge(current, owner).
                    if (!ReferenceEquals(WeeklyEvents, model)
                        || !TryGetCurrentAuthenticatedCareer(session, out User current, true))
                    {
                        return;
                    }

                    WeeklyEventsPolicy.SetPreference(current, enabled, DateTimeOffset.UtcNow);
                    _ = _analyticsService.TrackWorldEventAsync(enabled ? "previewEnabled" : "previewDisabled", "", "weekly");
                    WeeklyEventsPolicy.Merge(owner, current);
                    _ = SaveWeeklyEventPreferencesAsync();
                },
                () =>
                {
                    // Presented callback: it also needs the host to be ready. It records the
                    // presentation on the current career, copies that into owner, tracks
                    // previewShown per event, and saves.
                    if (!ReferenceEquals(WeeklyEvents, model)
                        || !isHostReady()
                        || !TryGetCurrentAuthenticatedCareer(session, out User current, true))
                    {
                        return;
                    }

                    WeeklyEventsPolicy.RecordPresented(current, DateTimeOffset.UtcNow, events);
                    WeeklyEventsPolicy.Merge(owner, current);
                    foreach (WorldEvent worldEvent in events)
                    {
                        _ = _analyticsService.TrackWorldEventAsync("previewShown", worldEvent.AuthorityId, "weekly");
                    }

                    _ = SaveWeeklyEventPreferencesAsync();
                });
            // Published only after all callbacks are wired. The ReferenceEquals checks above
            // compare against this assignment.
            WeeklyEvents = model;
        }

        /// <summary>
        /// Calls from an older UI generation are ignored. CanApplyPmdgPreflightUiClear decides
        /// using the expected generation, the current generation and whether a preflight completion
        /// is pending.
        /// </summary>
        private void ClearPmdgPreflightUi(long expectedUiGeneration)
        {
            lock (_authenticatedSessionGate)
            {
                if (!CanApplyPmdgPreflightUiClear(expectedUiGeneration, _pmdgPreflightUiGeneration, _pmdgPreflightCompletion != null))
                {
                    return;
                }

                IsPmdgPreflightModalVisible = false;
                IsPmdgPreflightBusy = false;
                PmdgPreflightStatus = string.Empty;
                // Raised by name because no setter here changes PmdgPreflightTitle directly.
                OnPropertyChanged("PmdgPreflightTitle");
            }
        }

        /// <summary>
        /// Rejected when the map is no longer the displayed one, or when it is busy with a
        /// completion presentation or an active route. On rejection openPreparedMap keeps the
        /// caller's value; otherwise it becomes true only when next is non-null.
        /// </summary>
        private void BoardFlightOnPreparedMap(FlightMapOperationBoundary operation, FlightMapViewModel vm, Flight next, ref bool openPreparedMap)
        {
            lock (_authenticatedSessionGate)
            {
                if (!IsFlightMapDisplayCurrent(operation, vm) || vm.HasPendingCompletionPresentation || vm.HasActiveRoute)
                {
                    return;
                }

                vm.SetBoardFlight(next);
                openPreparedMap = next != null;
            }
        }

        /// <summary>
        /// Backing fields are set directly under the lock, and no change notification is raised
        /// here. The ref flags report which of the view and page actually changed.
        /// </summary>
        private bool TryShowFlightMapPage(
            FlightMapOperationBoundary operation,
            FlightMapViewModel map,
            bool requirePendingPresentation,
            ref ViewModelBase displacedVisible,
            ref bool currentViewChanged,
            ref bool currentPageChanged)
        {
            lock (_authenticatedSessionGate)
            {
                // The map must still be the current one, bound to the operation's user, with any
                // active flight owned by the session uid after trimming and ordinal comparison.
                if (!IsFlightMapOperationCurrent(operation)
                    || !ReferenceEquals(_flightMapViewModel, map)
                    || !ReferenceEquals(map.CurrentUser, operation.User)
                    || (requirePendingPresentation && !map.HasPendingCompletionPresentation)
                    || (map.ActiveFlight != null
                        && !string.Equals(map.ActiveFlight.UserId?.Trim(), operation.Session.Uid, StringComparison.Ordinal)))
                {
                    return false;
                }

                // Set on every success, even when the map was already the visible view.
                displacedVisible = _currentViewModel;
                if (!ReferenceEquals(_currentViewModel, map))
                {
                    _currentViewModel = map;
                    currentViewChanged = true;
                }

                if (!string.Equals(_currentPage, "FlightMap", StringComparison.Ordinal))
                {
                    _currentPage = "FlightMap";
                    currentPageChanged = true;
                }

                return true;
            }
        }

        /// <summary>
        /// Takes no lock itself. Both callers shown hold _authenticatedSessionGate while calling
        /// it.
        /// </summary>
        private bool IsFlightMapLeaseCandidateValid(
            FlightMapViewModel candidate,
            FlightMapOperationBoundary operation,
            FlightOwnerBoundary? exactFlightOwner,
            bool requireActiveFlight)
        {
            Flight activeFlight = candidate.ActiveFlight;
            if (!IsFlightMapOperationCurrent(operation) || !ReferenceEquals(candidate.CurrentUser, operation.User))
            {
                return false;
            }

            // A different map that is still showing a completion presentation blocks replacement.
            if (_flightMapViewModel != null
                && !ReferenceEquals(_flightMapViewModel, candidate)
                && _flightMapViewModel.HasPendingCompletionPresentation)
            {
                return false;
            }

            // An exact owner must belong to the same session and user objects as the operation and
            // must still be current.
            if (exactFlightOwner != null
                && (!ReferenceEquals(exactFlightOwner.Session, operation.Session)
                    || !ReferenceEquals(exactFlightOwner.User, operation.User)
                    || !IsFlightOwnerCurrent(exactFlightOwner)))
            {
                return false;
            }

            // An active flight needs a non-blank id and a UserId that matches the session uid
            // after trimming.
            if (activeFlight != null
                && (string.IsNullOrWhiteSpace(activeFlight.Id)
                    || !string.Equals(activeFlight.UserId?.Trim(), operation.Session.Uid, StringComparison.Ordinal)))
            {
                return false;
            }

            if (!requireActiveFlight)
            {
                return true;
            }

            // For example, when requireActiveFlight is true and exactFlightOwner is null, the
            // result is false. When an owner is given, its flight must be the same reference as
            // the active flight, and that flight must be IsActive.
            return exactFlightOwner != null
                && ReferenceEquals(activeFlight, exactFlightOwner.Flight)
                && (activeFlight?.IsActive ?? false);
        }

        /// <summary>
        /// Only marks the candidate as reserved and reports the map it would replace; it doesn't
        /// install the candidate. A later reservation overwrites this one, so the earlier one then
        /// fails IsFlightMapLeaseStillReserved.
        /// </summary>
        private bool TryReserveFlightMapLease(
            FlightMapViewModel candidate,
            FlightMapOperationBoundary operation,
            FlightOwnerBoundary? exactFlightOwner,
            bool requireActiveFlight,
            ref FlightMapViewModel reservedPrevious)
        {
            lock (_authenticatedSessionGate)
            {
                if (!IsFlightMapLeaseCandidateValid(candidate, operation, exactFlightOwner, requireActiveFlight))
                {
                    return false;
                }

                reservedPrevious = _flightMapViewModel;
                _flightMapLeaseReservation = candidate;
                return true;
            }
        }

        private bool IsFlightMapLeaseStillReserved(
            FlightMapViewModel candidate,
            FlightMapOperationBoundary operation,
            FlightOwnerBoundary? exactFlightOwner,
            bool requireActiveFlight)
        {
            lock (_authenticatedSessionGate)
            {
                return ReferenceEquals(_flightMapLeaseReservation, candidate)
                    && IsFlightMapLeaseCandidateValid(candidate, operation, exactFlightOwner, requireActiveFlight);
            }
        }

        /// <summary>
        /// Forwards flight map property changes to the header properties that depend on them. A
        /// null PropertyName matches neither branch.
        /// </summary>
        private void RaiseLiveFlightPropertiesChanged(PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsFlightActive")
            {
                OnPropertyChanged("IsLiveFlightInProgress");
                OnPropertyChanged("ShowLiveFlightTrackingInHeader");
                OnPropertyChanged("LiveFlightRouteDisplay");
            }

            if (e.PropertyName is "DepartureAirport" or "ArrivalAirport" or "ActiveFlight" or "FlightNumber" or "RouteDisplay")
            {
                OnPropertyChanged("LiveFlightRouteDisplay");
            }
        }

        /// <summary>
        /// Runs only for a flight that is awarded, completed, free of pending credit or settlement,
        /// and owned by the session uid, as is the user.
        /// </summary>
        private async Task QueueSettlementMilestonesAsync(
            Flight settledFlight,
            AuthenticatedSessionBoundary session,
            User user,
            MilestoneMasterySnapshot before)
        {
            if (!settledFlight.IsAwarded
                || settledFlight.RewardCreditPending
                || settledFlight.CareerSettlementPending
                || !settledFlight.IsCompleted
                || settledFlight.UserId != session.Uid
                || user.Id != session.Uid)
            {
                return;
            }

            // Taken before the session check, so it captures the user as it was when the method
            // was entered.
            MilestoneMasterySnapshot after = MilestoneMasterySnapshot.Capture(user);
            try
            {
                // A stale session returns from the whole method, so the passport and leaderboard
                // checks are skipped as well.
                if (!IsAuthenticatedSessionCurrent(session))
                {
                    return;
                }

                // Mastery is compared only when both snapshots are authoritative. A key missing
                // from before counts as 0, so a new entry is compared against MasteryTier(0).
                if (before.IsAuthoritative && after.IsAuthoritative)
                {
                    foreach (KeyValuePair<string, int> entry in after.Airlines)
                    {
                        if (MilestoneFactory.MasteryTier(entry.Value) <= MilestoneFactory.MasteryTier(before.Airlines.GetValueOrDefault(entry.Key)))
                        {
                            continue;
                        }

                        // An airline the service can't find queues no milestone.
                        Airline airline = await _airlineService.GetAirlineByIdAsync(entry.Key);
                        if (airline != null)
                        {
                            QueueMilestone(MilestoneFactory.Mastery(user, entry.Key, airline.Name, airline.LogoCode, entry.Value), session);
                        }
                    }

                    foreach (KeyValuePair<string, int> entry in after.Archives)
                    {
                        if (MilestoneFactory.MasteryTier(entry.Value) <= MilestoneFactory.MasteryTier(before.Archives.GetValueOrDefault(entry.Key)))
                        {
                            continue;
                        }

                        (string Name, string LogoCode) archive = entry.Key switch
                        {
                            "archive_concorde" => ("Concorde Archive", "BA"),
                            "archive_pan_am_clipper" => ("Pan Am Archive", "PA"),
                            "archive_twa_jet_age" => ("TWA Archive", "TW"),
                            "archive_us_airways" => ("US Airways Archive", "US"),
                            _ => ("", "")
                        };
                        // Archive ids not listed in the switch map to an empty name and are
                        // skipped.
                        if (archive.Name.Length > 0)
                        {
                            QueueMilestone(MilestoneFactory.Mastery(user, entry.Key, archive.Name, archive.LogoCode, entry.Value), session);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached after normal completion or after an exception in the mastery block, which
            // the empty catch swallows. Both checks run concurrently.
            await Task.WhenAll(
                CheckPassportMilestoneAsync(session, user, settledFlight),
                CheckLeaderboardMilestoneAsync(session));
        }
    }
}
