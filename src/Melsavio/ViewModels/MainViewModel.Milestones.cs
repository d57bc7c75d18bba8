/*
 * Collects milestone notices from flight completion, pending-award reconciliation, purchases,
 * accepted rosters, leaderboard standings, world events and passport arrivals, and checks each one
 * against the current authenticated session before it is queued. Queueing and presentation run on
 * the UI dispatcher: notices wait in _milestones, _queuedMilestoneKeys drops duplicates, and a 150
 * ms timer keeps retrying until no competing modal or flow is visible. Dismissing or activating
 * the reveal clears _activeMilestone, may navigate, and then tries the next notice.
 * ResetMilestones clears all of this state for the matching session generation. The weekly events
 * overlay uses a similar gate and yields to the same priority flows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Melsavio.Services;
using Melsavio.Models;
using System.Diagnostics;
using System.Net.Http;
using Velopack;
using Velopack.Sources;
using System.Net.NetworkInformation;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;

namespace Melsavio.ViewModels;

public partial class MainViewModel
{
    private async Task RefreshAfterFlightCompletion(FlightCompletionBoundary completion)
    {
        User? refreshed;
        try
        {
            // The session can change during any await, so the completion boundary is checked again
            // before each step and after each await.
            if (!IsFlightCompletionCurrent(completion)) return;
            if (CurrentViewModel is DashboardViewModel dashboard)
            {
                await dashboard.RefreshAfterFlightCompletionAsync();
                // The dashboard refresh is awaited first; if the user has since navigated away
                // from that dashboard, the user record is not replaced.
                if (!IsFlightCompletionCurrent(completion) || !ReferenceEquals(CurrentViewModel, dashboard))
                    return;
            }
            refreshed = await _userService.GetUserAsync(completion.UserId);
            // The fetched record is applied only if its Id matches the completion's user by
            // ordinal comparison; otherwise a reply for a different account would overwrite the
            // current career.
            if (refreshed is null || !string.Equals(refreshed.Id, completion.UserId, StringComparison.Ordinal)
                || !IsFlightCompletionCurrent(completion))
                return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The session gate makes the final currency check and the three user replacements
                // one step, so a session switch cannot happen between them.
                lock (_authenticatedSessionGate)
                {
                    if (!IsFlightCompletionCurrent(completion)) return;
                    completion.ReplaceUser(refreshed);
                    completion.Map.CurrentUser = refreshed;
                    CurrentUser = refreshed;
                    OnPropertyChanged(nameof(CurrentUser));
                    // Dotted property paths are raised as well so that bindings on nested
                    // CurrentUser values also refresh.
                    OnPropertyChanged("CurrentUser.TotalEarnings");
                    OnPropertyChanged("CurrentUser.CurrentXP");
                    OnPropertyChanged("CurrentUser.CurrentLevel");
                }
            });
        }
        catch (Exception ex) { Console.Error.WriteLine("[Melsavio] post-flight refresh failed: " + ex.Message); }
    }

    private void OnPendingAwardsReconciling(Guid operationId, string userId)
    {
        // Captures a mastery snapshot before reconciliation, keyed by operation id, so
        // OnPendingAwardsReconciled can compare before and after; no entry is stored when the
        // current career belongs to another user.
        if (TryCaptureCurrentAuthenticatedCareer(out var user, out var session, requireVerifiedUsername: true)
            && user.Id == userId)
            _milestoneReconciliations[operationId] = (session, MilestoneMasterySnapshot.Capture(user));
    }

    private async void OnPendingAwardsReconciled(Guid operationId, IReadOnlyList<Flight> flights)
    {
        // TryRemove both fetches and discards the snapshot, so each operation is handled once;
        // with no snapshot, no flights or a stale session nothing is queued.
        if (!_milestoneReconciliations.TryRemove(operationId, out var before)
            || flights.Count == 0 || !IsAuthenticatedSessionCurrent(before.Session)) return;
        try
        {
            var user = await _userService.GetUserAsync(before.Session.Uid);
            if (user is null || !IsAuthenticatedUserOperationCurrent(before.Session, user, true)) return;
            // Each settled flight is compared with the same pre-reconciliation snapshot.
            foreach (var flight in flights)
                await QueueSettlementMilestonesAsync(flight, before.Session, user, before.Snapshot);
        }
        catch { }
    }

    private void OnMilestonePurchaseCompleted(ConfirmedPurchase purchase)
    {
        if (!TryCaptureCurrentAuthenticatedCareer(out var user, out var session, requireVerifiedUsername: true)
            || user.Id != purchase.UserId) return;
        QueueMilestone(MilestoneFactory.Purchase(user, purchase), session);
    }

    private void OnFlightMapRosterAccepted(Schedule roster)
    {
        if (!TryCaptureCurrentAuthenticatedCareer(out var user, out var session, requireVerifiedUsername: true)
            || user.Id != roster.UserId) return;
        QueueMilestone(MilestoneFactory.Roster(user, roster, _flightMapViewModel?.BuildRosterViewModel.CurrentAirline), session);
    }

    private void ObserveLeaderboardPlace(AuthenticatedSessionBoundary session, int place)
    {
        if (!IsAuthenticatedSessionCurrent(session)) return;
        // The place is recorded in history before the career check, so the rise history advances
        // even when no notice can be queued.
        var rises = _milestoneHistory.ObservePlace(session.Uid, place);
        if (!TryGetCurrentAuthenticatedCareer(session, out var user, requireVerifiedUsername: true)) return;
        foreach (var rise in rises) QueueMilestone(MilestoneFactory.TopTen(user, rise.Place, rise.Key), session);
    }

    private async Task CheckLeaderboardMilestoneAsync(AuthenticatedSessionBoundary session)
    {
        // Linked to the session token and cut off after 15 seconds, so a sign-out or a slow server
        // ends the wait and the request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var entered = false;
        try
        {
            // The semaphore lets one leaderboard check run at a time; the entered flag makes sure
            // Release runs only after a successful WaitAsync.
            await _milestoneLeaderboardGate.WaitAsync(timeout.Token);
            entered = true;
            if (!IsAuthenticatedSessionCurrent(session)) return;
            var leaderboard = await _careerAuthority.GetLeaderboardAsync(session.Uid, CareerAuthorityService.LeaderboardMaximumPilots, timeout.Token);
            // Any leaderboard that is not a complete single-page schema 2 activity ranking, or
            // whose entry count differs from TotalPilots, or that has an invalid entry, is ignored
            // without observing a place.
            if (leaderboard is null || leaderboard.SchemaVersion != 2
                || !leaderboard.IsComplete || leaderboard.HasMore || leaderboard.XpIncluded || leaderboard.GradeIncluded
                || leaderboard.CompetitiveEligible || !string.IsNullOrEmpty(leaderboard.NextCursor)
                || leaderboard.CompetitionLabel != "alpha_activity_no_prizes"
                || leaderboard.RankingMetric != "server_timed_qualified_seconds"
                || leaderboard.Entries.Count != leaderboard.TotalPilots
                || leaderboard.Entries.Any(e => e is null || e.Place <= 0
                    || !UsernamePolicy.TryValidateAuthoritativeDisplay(e.Username, out _, out _)))
                return;
            // The current user's row in the list wins over the separate CurrentUser field.
            var entry = leaderboard.Entries.FirstOrDefault(e => e.IsCurrentUser) ?? leaderboard.CurrentUser;
            // Place 0 passes this check, but a negative place or one above TotalPilots does not;
            // for example, place 12 of 10 pilots is rejected.
            if (entry is not null && (entry.Place < 0 || entry.Place > leaderboard.TotalPilots
                || !UsernamePolicy.TryValidateAuthoritativeDisplay(entry.Username, out _, out _))) return;
            // A missing entry is reported as place 0.
            ObserveLeaderboardPlace(session, entry?.Place ?? 0);
        }
        catch { }
        finally { if (entered) _milestoneLeaderboardGate.Release(); }
    }

    private void AttachLeaderboardMilestones(LeaderboardViewModel leaderboard)
    {
        // The session is captured once at attach time; later standings are matched against that
        // session's uid.
        if (!TryCaptureCurrentAuthenticatedCareer(out _, out var session, requireVerifiedUsername: true)) return;
        leaderboard.StandingsLoaded += (uid, place) =>
        {
            if (uid == session.Uid) ObserveLeaderboardPlace(session, place);
        };
    }

    private void AttachWorldEventMilestones(WorldEventsViewModel events)
    {
        // User and session are captured when the handler is attached, and each event is queued
        // only while that pair is still current.
        if (!TryCaptureCurrentAuthenticatedCareer(out var user, out var session, requireVerifiedUsername: true)) return;
        events.EventAdded += (item, result, position) =>
        {
            if (IsAuthenticatedUserOperationCurrent(session, user, true))
                QueueMilestone(MilestoneFactory.Event(user, item, result, position), session);
        };
    }

    private async Task CheckPassportMilestoneAsync(AuthenticatedSessionBoundary session, User user, Flight flight)
    {
        var catalog = CountryPassportCatalog.Current;
        var airport = catalog.FindAirport(flight.ArrivalAirport);
        // Returns early when the arrival airport is unknown, the flight is ineligible, or this
        // country's passport notice was already seen.
        if (airport is null || !CountryPassportViewModel.IsEligibleArrival(flight)
            || _milestoneHistory.HasSeen(session.Uid, "passport:" + airport.CountryCode)) return;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            // Walk the authority's logbook page by page by cursor.
            string? cursor = null;
            // confirmedArrival is this flight's settlement time; earlierArrival is the earliest
            // other eligible arrival in the same country.
            DateTime? confirmedArrival = null, earlierArrival = null;
            var cursors = new HashSet<string>(StringComparer.Ordinal);
            do
            {
                var page = await _careerAuthority.GetLogbookPageAsync(session.Uid, 100, cursor, timeout.Token);
                // A null page or a session change stops the walk without queuing anything.
                if (page is null || !IsAuthenticatedSessionCurrent(session)) return;
                foreach (var entry in page.Entries)
                {
                    var countryFlight = entry.ToFlight(session.Uid);
                    if (!CountryPassportViewModel.IsEligibleArrival(countryFlight)) continue;
                    // Entries are converted with ToFlight so they use the same eligibility rule as
                    // the triggering flight.
                    if (entry.FlightId == flight.Id) confirmedArrival = entry.SettledAtUtc;
                    else if (catalog.FindAirport(entry.ArrivalAirport)?.CountryCode == airport.CountryCode
                        && (earlierArrival is null || entry.SettledAtUtc < earlierArrival))
                        earlierArrival = entry.SettledAtUtc;
                }
                cursor = page.NextCursor;
                // A cursor that was already seen means the pages loop, so the check stops instead
                // of paging forever.
                if (!string.IsNullOrEmpty(cursor) && !cursors.Add(cursor)) return;
            }
            while (!string.IsNullOrEmpty(cursor));
            // Queues only when this flight is the first arrival in the country; ties count. For
            // example, confirmed 10:00 and earlier 09:00 queues nothing, while confirmed 09:00
            // with no earlier arrival queues the passport.
            if (confirmedArrival is not null && (earlierArrival is null || confirmedArrival <= earlierArrival))
                QueueMilestone(MilestoneFactory.Passport(user, airport, confirmedArrival.Value), session);
        }
        catch { }
    }
}

public partial class MainViewModel
{
    public MilestoneRevealData? MilestoneReveal
    {
        get => _milestoneReveal;
        private set
        {
            // Visibility changes whenever the reveal changes, so a notification for it is raised
            // together with the reveal.
            if (SetProperty(ref _milestoneReveal, value)) OnPropertyChanged(nameof(IsMilestoneRevealVisible));
        }
    }

    public bool IsMilestoneRevealVisible => MilestoneReveal is not null;

    public bool IsMilestonePreviewReducedMotion
    {
        get => _isMilestonePreviewReducedMotion;
        set
        {
            if (!SetProperty(ref _isMilestonePreviewReducedMotion, value)) return;
            var current = MilestoneReveal;
            // A preview is reissued with a new Id, so a pending dismiss or activate that still
            // carries the old Id no longer matches in CompleteMilestone.
            if (current?.IsPreview == true) MilestoneReveal = current with { Id = Guid.NewGuid().ToString("N"), ReducedMotion = value };
        }
    }

    /// <summary>
    /// Can execute only in debug builds; the dismiss and activate commands assume the view passes a
    /// non-null reveal id.
    /// </summary>
    public ICommand AdminPreviewMilestoneCommand => _previewMilestoneCommand ??= new RelayCommand<string>(ShowMilestonePreview, _ => IsDebugBuild);
    public ICommand DismissMilestoneCommand => _dismissMilestoneCommand ??= new RelayCommand<string>(id => CompleteMilestone(id!, false));
    public ICommand ActivateMilestoneCommand => _activateMilestoneCommand ??= new RelayCommand<string>(id => CompleteMilestone(id!, true));
    public ICommand NavigateMilestonePreviewCommand => _navigateMilestoneCommand ??= new RelayCommand<string>(direction =>
    {
        // Steps through preview scenes only while a preview is on screen.
        if (!IsDebugBuild || MilestoneReveal is not { IsPreview: true }) return;
        var scenes = MilestonePreviewSamples.Scenes;
        var index = Array.IndexOf(scenes, MilestoneReveal.Scene);
        // Wraps in both directions: with 8 scenes at index 0, "previous" gives (0+7)%8 = 7, and
        // anything else at index 7 gives (7+1)%8 = 0.
        ShowMilestonePreview(scenes[(index + (direction == "previous" ? scenes.Length - 1 : 1)) % scenes.Length]);
    });

    private void ShowMilestonePreview(string? scene)
    {
        // A preview is refused while a real milestone is active, and also for names outside the
        // sample scene list.
        if (!IsDebugBuild || scene is null || _activeMilestone is not null || Array.IndexOf(MilestonePreviewSamples.Scenes, scene) < 0) return;
        IsAdminBladeOpen = false;
        _milestonePreviewDestination = null;
        // Falls back to "SkyPilot" when the current username is blank.
        MilestoneReveal = MilestonePreviewSamples.Create(scene, string.IsNullOrWhiteSpace(CurrentUser?.Username) ? "SkyPilot" : CurrentUser.Username, null, IsMilestonePreviewReducedMotion);
    }

    private void QueueMilestone(MilestoneNotice notice, AuthenticatedSessionBoundary session)
    {
        // Reconciliation and event awards may settle their durable effects on worker threads. Queue,
        // timer and home-screen observations below have UI ownership; keep them all on one dispatcher.
        Dispatcher.UIThread.Post(() =>
        {
            // Checks run again on the dispatcher, since the session or user can change between
            // Post and execution; the dedupe key combines the uid and the notice key.
            if (!IsAuthenticatedSessionCurrent(session) || CurrentUser?.Id != session.Uid
                || _milestoneHistory.IsSupersededLeaderboardRise(session.Uid, notice.Key)
                || _milestoneHistory.HasSeen(session.Uid, notice.Key)
                || !_queuedMilestoneKeys.Add(session.Uid + ":" + notice.Key)) return;
            _milestones.Enqueue((notice, session));
            // The timer is created lazily at background priority and retries presentation every
            // 150 ms while other UI blocks it.
            _milestoneTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(150), DispatcherPriority.Background, (_, _) => TryPresentMilestone());
            _milestoneTimer.Start();
            TryPresentMilestone();
        });
    }

    private void TryPresentMilestone()
    {
        // An empty queue stops the timer, so it does not tick while idle.
        if (_milestones.Count == 0) { _milestoneTimer?.Stop(); return; }
        // Each visible modal, finalizing flight, checkout or roster dialog below defers
        // presentation to a later timer tick; nothing is dequeued while blocked.
        if (IsMilestoneRevealVisible || _milestoneNavigating || !CanNavigateApp || IsAuthBusy || IsFtuxVisible
            || IsUpdateGateVisible || IsCareerNoticeVisible || IsContractGigCompletionVisible || IsPmdgPreflightModalVisible
            || IsSettlementRepairVisible || IsLegalDocVisible || IsHiredVisible
            || IsLevelUpVisible || (_flightMapViewModel?.IsFinalizing ?? false) || (_flightMapViewModel?.IsPerformanceModalVisible ?? false)) return;
        if (StorePage.IsCheckingOut || StorePage.IsPurchaseReceiptVisible) return;
        if (CurrentViewModel is ProfileViewModel { IsMasteryModalVisible: true } ||
            CurrentViewModel is ProfileViewModel { IsLevelingModalVisible: true } ||
            CurrentViewModel is ProfileViewModel { IsFlightHistoryModalVisible: true } ||
            CurrentViewModel is ProfileViewModel { CountryPassport.IsVisible: true }) return;
        if (CurrentViewModel is DashboardViewModel active
            && (active.IsSkipModalVisible || active.IsLevelingModalVisible || active.BuildRosterViewModel.IsVisible
                || active.BuildRosterViewModel.IsAlertModalVisible
                || active.CustomFlightViewModel.IsVisible)) return;

        // Stale entries are dropped here without being marked seen; their dedupe key stays in
        // _queuedMilestoneKeys, since nothing here removes it.
        while (_milestones.TryDequeue(out var next))
        {
            if (!IsAuthenticatedSessionCurrent(next.Session) || CurrentUser?.Id != next.Session.Uid
                || _milestoneHistory.IsSupersededLeaderboardRise(next.Session.Uid, next.Notice.Key)) continue;
            _activeMilestone = next;
            IsAdminBladeOpen = false;
            WeeklyEvents?.CloseCommand.Execute(null);
            // Marked seen at presentation rather than at queueing, so a notice dropped before
            // display can still appear in a later session.
            _milestoneHistory.MarkSeen(next.Session.Uid, next.Notice.Key);
            MilestoneReveal = next.Notice.Data;
            return;
        }
        _milestoneTimer?.Stop();
    }

    private async void CompleteMilestone(string id, bool activate)
    {
        // The id must match the visible reveal, so a late command from a replaced reveal does
        // nothing.
        if (MilestoneReveal is null || MilestoneReveal.Id != id) return;
        var active = _activeMilestone;
        var reveal = MilestoneReveal;
        _activeMilestone = null;
        MilestoneReveal = null;
        // This flag keeps TryPresentMilestone from showing the next notice while navigation is in
        // progress.
        _milestoneNavigating = true;
        try
        {
            // Onboarding notices navigate even when dismissed; other notices navigate only when
            // activated and their session is still current.
            if (active is { } authenticated && IsAuthenticatedSessionCurrent(authenticated.Session) && (activate || authenticated.Notice.Destination == MilestoneDestination.Onboarding))
                await NavigateMilestoneAsync(authenticated.Notice);
            else if (activate && reveal.IsPreview)
                await NavigateMilestoneAsync(new MilestoneNotice("preview", reveal, _milestonePreviewDestination ?? reveal.Scene switch
                {
                    "badge" => MilestoneDestination.Career,
                    "promotion" => MilestoneDestination.Rank,
                    "mastery" => MilestoneDestination.Mastery,
                    "passport" => MilestoneDestination.Passport,
                    "roster" => MilestoneDestination.Roster,
                    "event" => MilestoneDestination.EventRoster,
                    "leaderboard" => MilestoneDestination.Leaderboard,
                    _ => MilestoneDestination.Purchase
                }, ""));
        }
        catch (Exception ex) { LogToFile("Milestone destination: " + ex.Message); }
        finally { _milestoneNavigating = false; TryPresentMilestone(); }
    }

    private async Task NavigateMilestoneAsync(MilestoneNotice notice)
    {
        switch (notice.Destination)
        {
            // Onboarding clears the pending career welcome before returning to the dashboard.
            case MilestoneDestination.Onboarding: _awaitingCareerWelcome = false; ShowDashboard(); break;
            case MilestoneDestination.Career: await ShowCareerAsync(); break;
            case MilestoneDestination.Rank: case MilestoneDestination.Mastery: case MilestoneDestination.Passport:
                // Passport is the only destination that passes true as the first argument to
                // ShowProfileAsync.
                await ShowProfileAsync(notice.Destination == MilestoneDestination.Passport, notice.Destination, notice.Target); break;
            case MilestoneDestination.Roster: ShowDashboard(); break;
            case MilestoneDestination.EventRoster: ShowWorldEvents(notice.Target); break;
            case MilestoneDestination.Leaderboard: ShowLeaderboard(); break;
            case MilestoneDestination.Purchase: ShowStore(); StorePage.ShowPurchaseReceipt(notice.Target); break;
        }
    }

    private void ResetMilestones(long sessionGeneration)
    {
        // Calls from other threads are re-posted at Send priority, so the reset runs ahead of
        // queued normal work.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ResetMilestones(sessionGeneration), DispatcherPriority.Send);
            return;
        }
        // A reset for a session generation that has since changed is ignored, so it cannot wipe
        // the newer session's queue.
        if (sessionGeneration != Volatile.Read(ref _authenticatedSessionGeneration)) return;
        _milestoneTimer?.Stop();
        _milestones.Clear();
        _queuedMilestoneKeys.Clear();
        _activeMilestone = null;
        _milestoneReconciliations.Clear();
        _awaitingCareerWelcome = false;
        _milestonePreviewDestination = null;
        MilestoneReveal = null;
    }
}

public partial class MainViewModel
{
    public WeeklyEventsViewModel? WeeklyEvents
    {
        get => _weeklyEvents;
        private set
        {
            // As with the milestone reveal, visibility follows whether a model is set.
            if (SetProperty(ref _weeklyEvents, value)) OnPropertyChanged(nameof(IsWeeklyEventsVisible));
        }
    }

    public bool IsWeeklyEventsVisible => WeeklyEvents is not null;

    /// <summary>
    /// "multiple" shows three events; any other mode shows one.
    /// </summary>
    public ICommand AdminPreviewWeeklyEventsCommand => _previewWeeklyEventsCommand ??= new RelayCommand<string>(mode =>
        ShowWeeklyEventsPreview(mode == "multiple" ? 3 : 1),
        _ => IsDebugBuild && IsDevelopmentBuild);

    /// <summary>
    /// Lists the flows that take precedence over the weekly events overlay.
    /// </summary>
    internal bool HasWeeklyEventsPriorityFlow =>
        IsMilestoneRevealVisible || IsFtuxVisible || IsUpdateGateVisible || IsLevelUpVisible
        || IsHiredVisible
        || IsCareerNoticeVisible || IsContractGigCompletionVisible
        || IsPmdgPreflightModalVisible || IsSettlementRepairVisible
        || IsLegalDocVisible || (_flightMapViewModel?.IsPerformanceModalVisible ?? false);

    /// <summary>
    /// Marks the account as deferred, so later TryShowWeeklyEventsAsync calls skip it, and then
    /// closes any open overlay.
    /// </summary>
    internal void RespectWeeklyEventsPriority()
    {
        if (!HasWeeklyEventsPriorityFlow) return;
        if (CurrentUser is not null) _weeklyEventsDeferredAccounts.Add(CurrentUser.Id);
        WeeklyEvents?.CloseCommand.Execute(null);
    }

    private bool CanPresentWeeklyEvents(DashboardViewModel dashboard) =>
        CanNavigateApp && !IsAuthBusy && ReferenceEquals(CurrentViewModel, dashboard)
        && !HasWeeklyEventsPriorityFlow && !IsAdminBladeOpen
        && !IsAirlinePickerOpen && !IsUpdatePanelOpen && !IsLiveFlightInProgress
        && !_simConnectService.IsFlightActive
        && !dashboard.IsSwitcherOpen && !dashboard.IsSkipModalVisible
        && !dashboard.IsLevelingModalVisible && !dashboard.BuildRosterViewModel.IsVisible
        && !dashboard.BuildRosterViewModel.IsAlertModalVisible
        && !dashboard.CustomFlightViewModel.IsVisible;

    internal async Task TryShowWeeklyEventsAsync(Func<bool> isHostReady)
    {
        RespectWeeklyEventsPriority();
        // _checkingWeeklyEvents keeps two checks from overlapping.
        if (_checkingWeeklyEvents || IsWeeklyEventsVisible
            || CurrentViewModel is not DashboardViewModel dashboard
            || !CanPresentWeeklyEvents(dashboard) || !isHostReady()
            || !TryCaptureCurrentAuthenticatedCareer(out var owner, out var session, requireVerifiedUsername: true)
            || _weeklyEventsDeferredAccounts.Contains(owner.Id)
            || !WeeklyEventsPolicy.CanAnnounce(owner, DateTimeOffset.UtcNow)) return;
        _checkingWeeklyEvents = true;
        try
        {
            // The three lookups run concurrently; if any one fails, WhenAll throws and the catch
            // logs the deferral.
            var scheduleTask = _flightService.GetCurrentScheduleAsync(owner.Id);
            var completedTask = _flightService.GetCompletedFlightsAsync(owner.Id);
            var activeTask = _flightService.GetActiveFlightAsync(owner.Id);
            await Task.WhenAll(scheduleTask, completedTask, activeTask);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Every gate is checked again on the UI thread after the fetches, because the
                // view, session or host readiness may have changed.
                if (!IsAuthenticatedSessionCurrent(session)
                    || !ReferenceEquals(CurrentViewModel, dashboard)
                    || !CanPresentWeeklyEvents(dashboard) || !isHostReady()
                    || !TryGetCurrentAuthenticatedCareer(session, out var current, requireVerifiedUsername: true)
                    || current.Id != owner.Id
                    || _weeklyEventsDeferredAccounts.Contains(current.Id)
                    || !WeeklyEventsPolicy.CanAnnounce(current, DateTimeOffset.UtcNow)) return;

                var snapshot = EventRosterStateStore.Load(current.EffectiveUsername, current.Id);
                // The tasks passed here have already completed.
                ShowWeeklyEventsIfEligible(session, dashboard, isHostReady,
                    activeTask, scheduleTask, completedTask);
            });
        }
        catch (Exception ex) { LogToFile("Weekly event preview deferred: " + ex.Message); }
        finally { _checkingWeeklyEvents = false; }
    }

    private void OpenWeeklyEvent(WorldEvent selected)
    {
        ShowWorldEvents();
        // Opens the matching event after navigating, matched by AuthorityId; if there is no match,
        // only the list is shown.
        if (CurrentViewModel is WorldEventsViewModel events &&
            events.Events.FirstOrDefault(item => item.Event.AuthorityId == selected.AuthorityId) is { } view)
            events.OpenEventCommand.Execute(view);
    }

    // Debug-only visual validation; it never mutates account state.
    public void ShowWeeklyEventsPreview(int count = 1)
    {
        // Available only in debug development builds, and never during a priority flow or a live
        // flight.
        if (!IsDebugBuild || !IsDevelopmentBuild || !CanNavigateApp || HasWeeklyEventsPriorityFlow
            || IsLiveFlightInProgress) return;
        var now = DateTimeOffset.UtcNow;
        // Keeps events whose venue date for now is not past their flight end, earliest start
        // first; count is clamped, so 0 becomes 1 and 9 becomes 6.
        var events = F1EventCatalog.Events
            .Where(e => e.VenueDate(now) <= e.FlightEnd)
            .OrderBy(e => e.FlightStart).Take(Math.Clamp(count, 1, 6)).ToArray();
        if (events.Length == 0) return;
        IsAdminBladeOpen = false;
        WeeklyEventsViewModel? model = null;
        // model is declared before construction so the close callback can check that this overlay
        // is still the one shown before clearing it.
        model = new WeeklyEventsViewModel(events, now, selected =>
        {
            if (!ReferenceEquals(WeeklyEvents, model)) return;
            WeeklyEvents = null;
            if (selected is not null) OpenWeeklyEvent(selected);
        }, true, null, null);
        WeeklyEvents = model;
    }
}
