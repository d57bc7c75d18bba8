/*
 * Handles the feedback overlay, opening the dashboard, world events and career pages, and creating
 * the flight map, for the signed-in career. Each entry point first captures the current user and
 * an AuthenticatedSessionBoundary, then does its async work. After every await it checks again
 * that this session and user are still current, and drops stale results instead of writing them
 * into shared state. Writes to CurrentUser and the flight-map fields happen under
 * _authenticatedSessionGate. Flight-map creation is also serialized through the _flightLaunchGate
 * semaphore, so _flightMapViewModel is replaced by only one caller at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private void OnEmailsChanged()
    {
        // Posts to the Avalonia UI thread, so the count notifications and the inbox rebuild run
        // there whatever thread raised the change.
        Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(InboxUnreadCount));
            OnPropertyChanged(nameof(InboxTabLabel));
            // If the inbox page is currently displayed, rebuild it so new
            // messages appear without navigating away and back.
            if (CurrentViewModel is InboxViewModel inbox) inbox.Refresh();
        });
    }

    /// <summary>Opens the Discord feedback/community link from the feedback trigger.</summary>
    private void OpenFeedback()
    {
        // The config is read on every open, and the value is trimmed, so a link made only of
        // spaces counts as not configured and falls through to the in-app overlay.
        var discordUrl = AuthConfig.Load().DiscordFeedbackUrl?.Trim();
        if (string.IsNullOrWhiteSpace(discordUrl))
        {
            // No Discord link configured: the in-app overlay takes the report and says so.
            FeedbackPage = FeedbackPageFromCurrentPage();
            FeedbackStatus = _feedbackService.ConfigurationStatus;
            IsFeedbackOpen = true;
            return;
        }
        try
        {
            // UseShellExecute hands the URL to the OS default handler rather than treating it as
            // an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = discordUrl,
                UseShellExecute = true
            });
            // Analytics is fire-and-forget and recorded only when the launch call did not throw.
            _ = _analyticsService.TrackEventAsync("discordFeedbackClicks", CurrentUser,
                currentPage: CurrentPage);
        }
        catch
        {
            // Browser launch failure shouldn't take the app down.
        }
    }

    private void CloseFeedback()
    {
        // While a submission is in flight the overlay cannot be closed, so the send result still
        // has somewhere to show. Closing keeps the message and attachments and clears only the
        // status.
        if (IsFeedbackSubmitting) return;
        IsFeedbackOpen = false;
        FeedbackStatus = string.Empty;
    }

    public void AddFeedbackAttachment(string path, long expectedDraftGeneration)
    {
        // Stale calls are ignored silently: a picker result from an earlier draft carries an old
        // generation number, and calls arriving after sign-out or after the overlay closed are
        // dropped too. The checks below each report to the user through FeedbackStatus.
        if (!IsAuthenticated || !IsFeedbackOpen || expectedDraftGeneration != _feedbackDraftGeneration)
            return;
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            FeedbackStatus = "Attachment file was not found.";
            return;
        }
        // The cap is three, so with three already attached a fourth is rejected and nothing
        // changes.
        if (FeedbackAttachments.Count >= 3)
        {
            FeedbackStatus = "Feedback can include up to 3 screenshots.";
            return;
        }
        // Duplicates are matched by full path, ignoring case, so "C:\Shot.png" and "c:\shot.png"
        // count as the same file.
        if (FeedbackAttachments.Any(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase)))
        {
            FeedbackStatus = "That screenshot is already attached.";
            return;
        }

        // Name and size are taken once, at selection time; OriginalBytes is the file length on
        // disk at that moment.
        var info = new System.IO.FileInfo(path);
        FeedbackAttachments.Add(new FeedbackAttachmentDraft
        {
            Path = path,
            FileName = info.Name,
            OriginalBytes = info.Length
        });
        // Plural suffix example: a count of 1 gives "1 screenshot selected…", a count of 2 gives
        // "2 screenshots selected…".
        FeedbackStatus = $"{FeedbackAttachments.Count} screenshot{(FeedbackAttachments.Count == 1 ? string.Empty : "s")} selected locally; files are not uploaded.";
    }

    private void RemoveFeedbackAttachment(FeedbackAttachmentDraft? attachment)
    {
        if (attachment == null) return;
        FeedbackAttachments.Remove(attachment);
        // When the last attachment is removed, the status falls back to the service's
        // configuration message instead of a count.
        FeedbackStatus = FeedbackAttachments.Count == 0
            ? _feedbackService.ConfigurationStatus
            : $"{FeedbackAttachments.Count} screenshot{(FeedbackAttachments.Count == 1 ? string.Empty : "s")} attached.";
    }

    private async Task SubmitFeedbackAsync()
    {
        // Submission runs only for a user and session captured now; the rest of the method checks
        // against these captured values, not against live properties that may change while the
        // send is awaited.
        if (!CanSubmitFeedback
            || !TryCaptureCurrentAuthenticatedCareer(
                out User ownerUser,
                out AuthenticatedSessionBoundary ownerSession,
                true))
            return;

        // The page is captured before any await, so the report and analytics name the page where
        // Send was pressed even if the user navigates during the upload.
        string ownerPage = CurrentPage;
        var submission = new FeedbackSubmission
        {
            Page = FeedbackPage,
            Category = "General",
            Severity = FeedbackSeverity,
            Message = FeedbackMessage,
            AppVersion = AppVersionLabel,
            CatalogVersion = CatalogVersionLabel,
            CurrentPage = ownerPage,
            CurrentAirline = ownerUser.CurrentAirline?.Name ?? string.Empty,
            CurrentRoute = string.Empty,
            Attachments = FeedbackAttachments.ToList()
        };

        // Setting this before the first await blocks CloseFeedback for the whole send.
        IsFeedbackSubmitting = true;
        FeedbackStatus = "Sending feedback...";
        try
        {
            var result = await _feedbackService.SubmitFeedbackAsync(
                submission,
                ownerSession.Uid,
                ownerUser.Username,
                ownerSession.Token);
            // The session check and the draft reset happen under one lock, so a sign-out cannot
            // slip in between them. If the session or user changed during the send, the result is
            // discarded and the form is left alone.
            lock (_authenticatedSessionGate)
            {
                if (!IsAuthenticatedUserOperationCurrent(
                        ownerSession,
                        ownerUser,
                        requireVerifiedUsername: true))
                    return;
                FeedbackStatus = result.AttachmentCount > 0
                    ? $"Feedback sent with {result.AttachmentCount} compressed screenshot{(result.AttachmentCount == 1 ? string.Empty : "s")}."
                    : "Feedback sent. Thanks.";
                FeedbackMessage = string.Empty;
                FeedbackAttachments.Clear();
                _ = _analyticsService.TrackEventAsync(
                    "feedbackSubmitted",
                    ownerUser,
                    currentPage: ownerPage);
            }
            // The short pause leaves the success text visible before the overlay closes; the
            // session token cuts it short on sign-out.
            await Task.Delay(750, ownerSession.Token);
            if (IsAuthenticatedUserOperationCurrent(
                    ownerSession,
                    ownerUser,
                    requireVerifiedUsername: true))
                IsFeedbackOpen = false;
        }
        catch (OperationCanceledException) when (!IsAuthenticatedSessionCurrent(ownerSession))
        {
        }
        catch (Exception ex)
        {
            // Reached by any failure, including a cancellation while the session is still current;
            // the error text is shown only if the same user and session are still active.
            if (IsAuthenticatedUserOperationCurrent(
                    ownerSession,
                    ownerUser,
                    requireVerifiedUsername: true))
                FeedbackStatus = $"Feedback failed: {ex.Message}";
        }
        finally
        {
            // The submitting flag is cleared only for the same session and user that started the
            // send.
            if (IsAuthenticatedUserOperationCurrent(
                    ownerSession,
                    ownerUser,
                    requireVerifiedUsername: true))
                IsFeedbackSubmitting = false;
        }
    }

    private string FeedbackPageFromCurrentPage()
    {
        var page = CurrentPage;
        // Maps internal page names to the labels used in the feedback dropdown. For example,
        // "FlightMap" becomes "Inflight Map", and any name not found in FeedbackPageOptions
        // becomes "Other".
        var normalized = page switch
        {
            "FlightMap" => "Inflight Map",
            "WorldEvents" => "World Events",
            "CareerCreation" => "Career",
            _ => FeedbackPageOptions.Contains(page) ? page : "Other"
        };
        return normalized;
    }
    // Version stamped onto feedback reports: tells responders exactly which
    // catalog and build a tester was running.
    private static string AppVersionLabel =>
        System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
    private static string CatalogVersionLabel
    {
        get
        {
            try
            {
                // Reads the catalog stamp from airlines.version under the app root. A missing file
                // or any read error gives an empty string rather than an exception.
                var path = System.IO.Path.Combine(AppPaths.Root, "airlines.version");
                return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path).Trim() : string.Empty;
            }
            catch { return string.Empty; }
        }
    }

    private void RefreshCapturedPage(string page, bool includeFlightMap = false)
    {
        // Only Dashboard and Career are rebuilt unconditionally. FlightMap is rebuilt only when
        // the caller asks for it, and any other page name is ignored.
        switch (page)
        {
            case "Dashboard":
                ShowDashboard();
                break;
            case "Career":
                ShowCareer();
                break;
            case "FlightMap" when includeFlightMap:
                ShowFlightMap();
                break;
        }
    }

    /// <summary>
    /// A new DashboardViewModel is built on every visit. Its event handlers close over the
    /// pageSession captured here, so handlers on an old page ignore anything raised after sign-out
    /// or an account switch. If an exception is thrown while the page is built, a status page is
    /// shown instead, under the page name "DashboardError".
    /// </summary>
    private void ShowDashboard()
    {
        AuthenticatedSessionBoundary pageSession;
        DashboardViewModel dash;
        User pageUser;
        try
        {
            if (!TryCaptureCurrentAuthenticatedCareer(out pageUser, out pageSession))
                return;
            dash = new DashboardViewModel(_userService, _flightService, _simConnectService, _airlineService, _airlineLogoService, _flightPerformanceService, _serviceProvider.GetRequiredService<IAirportImageService>(), _analyticsService, _serviceProvider.GetRequiredService<ICareerAuthorityService>(), _serviceProvider.GetRequiredService<IAirportFavoritesService>());
            dash.UserUpdated += user =>
            {
                lock (_authenticatedSessionGate)
                {
                    // An update is applied only if three things hold: the page's session is still
                    // current, the user id equals the session uid, and
                    // CanApplyAuthenticatedUserUpdate allows it.
                    if (!IsAuthenticatedSessionCurrent(pageSession)
                        || !string.Equals(user.Id, pageSession.Uid, StringComparison.Ordinal)
                        || !CanApplyAuthenticatedUserUpdate(user))
                        return;
                    CurrentUser = user;
                    OnPropertyChanged(nameof(CurrentUser));
                    OnPropertyChanged(nameof(ContractGigCountDisplay));
                }
            };
            dash.SetCurrentUser(pageUser);
            dash.BuildRosterViewModel.RosterAccepted += async roster =>
            {
                // The milestone is queued first; then the user is fetched again, because accepting
                // a roster can change stored totals. The check is repeated after the fetch, and
                // again on the UI thread against the refreshed user, before it replaces
                // CurrentUser.
                if (!TryGetCurrentAuthenticatedCareer(pageSession, out var operationUser))
                    return;
                QueueMilestone(MilestoneFactory.Roster(operationUser, roster, dash.BuildRosterViewModel.CurrentAirline), pageSession);
                var refreshedUser = await _userService.GetUserAsync(operationUser.Id);
                if (refreshedUser == null
                    || !IsAuthenticatedUserOperationCurrent(pageSession, operationUser))
                    return;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    lock (_authenticatedSessionGate)
                    {
                        if (!IsAuthenticatedUserOperationCurrent(pageSession, refreshedUser))
                            return;
                        CurrentUser = refreshedUser;
                        OnPropertyChanged(nameof(CurrentUser));
                        // Notifications are also raised for these dotted sub-property paths,
                        // alongside the notification for CurrentUser itself.
                        OnPropertyChanged("CurrentUser.TotalEarnings");
                        OnPropertyChanged("CurrentUser.CurrentXP");
                        OnPropertyChanged("CurrentUser.CurrentLevel");
                    }
                });
            };
            dash.BuildRosterViewModel.StoreRequested += category =>
            {
                if (IsAuthenticatedUserOperationCurrent(pageSession, pageUser))
                    ShowStore(category);
            };
            dash.CustomFlightViewModel.FlightConfirmed += flight =>
            {
                // Besides the session check, the confirmed flight must belong to the session's uid
                // before a milestone is queued.
                if (!TryGetCurrentAuthenticatedCareer(pageSession, out var operationUser)
                    || !string.Equals(flight.UserId, pageSession.Uid, StringComparison.Ordinal))
                    return;
                QueueMilestone(MilestoneFactory.CustomFlight(operationUser, flight, dash.CustomFlightViewModel.CurrentAirline), pageSession);
            };
            // The page is published only after every handler is attached; the first-run tour and
            // any pending career notice are then offered over the dashboard.
            CurrentViewModel = dash;
            CurrentPage = "Dashboard";
            MaybeShowFtux();
            TryShowPendingCareerNotice();
        }
        catch (Exception ex)
        {
            LogToFile($"Dashboard page failed: {ex}");
            CurrentViewModel = new StatusPageViewModel(
                "Dashboard failed to load",
                "Melsavio signed you in, but the dashboard hit an error while loading. Restart the app and check the local Melsavio logs if this persists.");
            CurrentPage = "DashboardError";
        }
    }

    private void ShowWorldEvents() => ShowWorldEvents(null);

    private void ShowWorldEvents(string? eventId)
    {
        // Navigation can be blocked globally through CanNavigateApp; in that case, and when no
        // career can be captured, nothing changes.
        if (!CanNavigateApp)
            return;
        if (!TryCaptureCurrentAuthenticatedCareer(out var user, out var session))
            return;
        // The roster service gets a predicate rather than a flag, so it can ask at any later
        // moment whether this session and user are still current. Saved events are kept in
        // world-events-saved.json under the app root.
        var viewModel = new WorldEventsViewModel(
            DateTimeOffset.UtcNow,
            new WorldEventSavedStore(System.IO.Path.Combine(AppPaths.Root, "world-events-saved.json")),
            new WorldEventRosterService(
                user.Id,
                _flightService,
                _careerAuthority,
                () => IsAuthenticatedUserOperationCurrent(session, user)),
            user.EmployerTier,
            user.CurrentLevel,
            eventsSource: null,
            recordSignal: (signal, eventId) =>
            {
                // Per-event signals are sent only while the opening session and user are still
                // current.
                if (IsAuthenticatedUserOperationCurrent(session, user))
                    _ = _analyticsService.TrackWorldEventAsync(signal, eventId, source: "events");
            });
        viewModel.PassportRequested += () => ShowProfile(openCountryPassport: true);
        viewModel.RosterRequested += () => ShowDashboard();
        AttachWorldEventMilestones(viewModel);
        // An event is focused only when a non-empty id is passed; the parameterless overload
        // passes null.
        if (!string.IsNullOrEmpty(eventId))
            viewModel.FocusEvent(eventId);
        CurrentViewModel = viewModel;
        CurrentPage = "WorldEvents";
        // Unlike the per-event signals, this browse event is sent on every visit without a session
        // check, using an empty event id.
        _ = _analyticsService.TrackWorldEventAsync("browse", "", "events");
    }

    private Task ShowCareerAsync() => ShowCareerAsync(openHistoricRoles: false);

    /// <summary>Opens Career directly into Historic Roles.</summary>
    private void ShowHistoricRoles() => ShowCareerAsync(openHistoricRoles: true);

    /// <summary>
    /// Resolves CareerViewModel from the service provider and wires its events to the captured
    /// session and user. The shell page is shown immediately, and hydration runs separately so the
    /// page appears before its data loads. Failures are written to stderr and the log file.
    /// </summary>
    private async Task ShowCareerAsync(bool openHistoricRoles)
    {
        AuthenticatedSessionBoundary pageSession;
        User pageUser;
        try
        {
            if (!TryCaptureCurrentAuthenticatedCareer(out pageUser, out pageSession))
                return;
            LogToFile("Career navigation started");

            var careerVm = _serviceProvider.GetRequiredService<CareerViewModel>();
            careerVm.JobAccepted += user =>
            {
                // After a job is accepted, the flight map is retired against the same session that
                // opened this page.
                RetireFlightMapAfterJobChangeAsync(user, pageSession);
            };
            // Offer acceptance is bound to the user and session captured when the page opened, not
            // to whatever is current when the offer is clicked.
            careerVm.AcceptOfferHandler = offerId => AcceptOfferAndCelebrateAsync(offerId, null, pageUser, pageSession);
            careerVm.UserUpdated += user =>
            {
                lock (_authenticatedSessionGate)
                {
                    if (!IsAuthenticatedSessionCurrent(pageSession)
                        || !string.Equals(user.Id, pageSession.Uid, StringComparison.Ordinal)
                        || !CanApplyAuthenticatedUserUpdate(user))
                        return;
                    CurrentUser = user;
                    // Only the networking and gig count labels are notified here; the dashboard
                    // handler raises CurrentUser itself.
                    OnPropertyChanged(nameof(JobNetworkingCountDisplay));
                    OnPropertyChanged(nameof(ContractGigCountDisplay));
                }
            };
            careerVm.CheckInboxRequested += () =>
            {
                if (IsAuthenticatedUserOperationCurrent(pageSession, pageUser))
                    ShowInbox();
            };
            careerVm.StoreRequested += category =>
            {
                if (IsAuthenticatedUserOperationCurrent(pageSession, pageUser))
                    ShowStore(category);
            };

            // CurrentPage is set before CurrentViewModel here, the reverse of the dashboard order.
            CurrentPage = "Career";
            CurrentViewModel = careerVm;
            LogToFile("Career page shell displayed");
            // Not awaited: HydrateCareerAsync catches and logs its own exceptions, so discarding
            // the task is deliberate.
            _ = HydrateCareerAsync(careerVm, pageUser, pageSession, openHistoricRoles);
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Melsavio] Career page failed: {ex}");
            LogToFile($"Career page failed: {ex}");
        }
    }

    private void ShowCareer() => _ = ShowCareerAsync();

    private async Task HydrateCareerAsync(
        CareerViewModel careerViewModel,
        User user,
        AuthenticatedSessionBoundary session,
        bool openHistoricRoles = false)
    {
        try
        {
            // The user is loaded first; the session is checked afterwards, so a page whose session
            // ended during the load neither opens Historic Roles nor logs success.
            await careerViewModel.SetCurrentUserAsync(user);
            if (!IsAuthenticatedUserOperationCurrent(session, user))
                return;
            if (openHistoricRoles)
                careerViewModel.OpenHistoricRoles();
            LogToFile("Career page hydrated");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Melsavio] Career hydration failed: {ex}");
            LogToFile($"Career hydration failed: {ex}");
        }
    }

    /// <summary>
    /// Builds a flight map for an in-progress leg without navigating to it, so tracking resumes in
    /// the background. It does nothing if a map already exists. The launch gate serializes this
    /// with ShowFlightMap; the finally block disposes a candidate that was never committed, and
    /// releases the gate only if it was entered.
    /// </summary>
    private async void EnsureBackgroundFlightTracking()
    {
        if (!TryCaptureFlightMapOperation(out var operation))
            return;

        FlightMapViewModel? candidate = null;
        var enteredLaunchGate = false;
        var committed = false;
        try
        {
            // If the session ends while waiting, the wait is cancelled, the filtered catch
            // swallows it, and enteredLaunchGate stays false, so no Release happens.
            await _flightLaunchGate.WaitAsync(operation.Session.Token);
            enteredLaunchGate = true;
            if (!IsFlightMapOperationCurrent(operation) || _flightMapViewModel != null)
                return;
            var exists = await _flightService.GetActiveFlightAsync(operation.User.Id);
            // Both currentness and map absence are checked again after the fetch, since the await
            // gives other code a chance to run.
            if (!IsFlightMapOperationCurrent(operation) || _flightMapViewModel != null)
                return;
            if (exists == null)
                return;

            // The leg must carry a non-empty id and belong to the session uid; otherwise nothing
            // is built.
            if (!TryBindFlightOwner(operation, exists, out var owner))
                return;
            candidate = CreateFlightMapViewModel();
            candidate.CurrentUser = operation.User;
            await candidate.SetActiveFlightAsync(owner.Flight);
            // After loading, the candidate must still hold exactly this flight object and a user
            // whose id is the session uid; anything else is discarded by the finally block.
            if (!IsFlightMapOperationCurrent(operation)
                || !IsFlightOwnerCurrent(owner)
                || !ReferenceEquals(candidate.ActiveFlight, owner.Flight)
                || !string.Equals(candidate.CurrentUser?.Id, operation.Session.Uid, StringComparison.Ordinal))
                return;
            candidate.CurrentUser = operation.User;
            var launch = new FlightLaunchBoundary(operation, owner);
            // navigate is false, so the map is stored but the visible page stays as it is.
            committed = await TryCommitFlightMapAsync(launch, candidate, requireActiveFlight: true, navigate: false);
            if (!committed)
                return;
            ResumeOwnedFlightTracking(launch, candidate);
            System.Console.WriteLine("[Melsavio] resumed background tracking for in-progress leg " + exists.FlightNumber);
        }
        catch (OperationCanceledException) when (!IsFlightMapOperationCurrent(operation))
        {
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Melsavio] background flight tracking failed to start: {ex}");
        }
        finally
        {
            if (!committed)
                candidate?.Dispose();
            if (enteredLaunchGate)
                _flightLaunchGate.Release();
        }
    }

    /// <summary>
    /// Opens the flight map for the current session. If the existing map belongs to another uid,
    /// nothing happens. A map with a pending completion is republished as is. A map that has
    /// committed service ownership is reloaded and republished. Otherwise a new map is built from
    /// the active leg, or built empty and connected to the sim. The gate and the disposal of
    /// uncommitted maps work as in EnsureBackgroundFlightTracking.
    /// </summary>
    private async void ShowFlightMap()
    {
        if (!TryCaptureFlightMapOperation(out var operation))
            return;

        FlightMapViewModel? candidate = null;
        var enteredLaunchGate = false;
        var committed = false;
        try
        {
            await _flightLaunchGate.WaitAsync(operation.Session.Token);
            enteredLaunchGate = true;
            if (!IsFlightMapOperationCurrent(operation))
                return;

            var activeMap = _flightMapViewModel;
            // Returns without touching anything when either the map's user id or its flight's user
            // id (trimmed) differs from the session uid.
            if (activeMap is not null
                && (!string.Equals(activeMap.CurrentUser?.Id, operation.Session.Uid, StringComparison.Ordinal)
                    || activeMap.ActiveFlight is { } mappedFlight
                    && !string.Equals(mappedFlight.UserId?.Trim(), operation.Session.Uid, StringComparison.Ordinal)))
                return;
            if (activeMap?.HasPendingCompletionPresentation == true)
            {
                // A pending completion result is shown as it is, without reloading. If publishing
                // fails but the same map is still stored, the method goes on to the paths below.
                if (TryPublishExistingFlightMap(operation, activeMap))
                    return;
                if (!IsFlightMapOperationCurrent(operation) || !ReferenceEquals(_flightMapViewModel, activeMap))
                    return;
            }
            // A rebuild is needed when there is no map, or when the map never committed service
            // ownership; only a committed map is reloaded in place.
            var refreshRequired = activeMap is null
                || !activeMap.HasCommittedServiceOwnership;
            if (!refreshRequired)
            {
                await activeMap!.ReloadActiveFlightAsync();
                if (!IsFlightMapOperationCurrent(operation)
                    || !ReferenceEquals(_flightMapViewModel, activeMap)
                    || activeMap.ActiveFlight is { } refreshedMappedFlight
                    && !string.Equals(refreshedMappedFlight.UserId?.Trim(), operation.Session.Uid, StringComparison.Ordinal))
                    return;
                if (TryPublishExistingFlightMap(operation, activeMap))
                {
                    // After a successful republish, the next-flight board is loaded only when the
                    // map is neither showing a completion nor flying a route.
                    if (!activeMap.HasPendingCompletionPresentation
                        && !activeMap.HasActiveRoute)
                        await LoadBoardNextFlightAsync(activeMap, operation);
                    return;
                }
                if (!IsFlightMapOperationCurrent(operation) || !ReferenceEquals(_flightMapViewModel, activeMap))
                    return;
                // The reload succeeded but publishing failed while the same map is still stored,
                // so a fresh map is built instead.
                refreshRequired = true;
            }
            if (refreshRequired)
            {
                var leg = await _flightService.GetActiveFlightAsync(operation.User.Id);
                if (!IsFlightMapOperationCurrent(operation))
                    return;
                FlightOwnerBoundary? activeOwner = null;
                // No active leg is allowed and gives an empty map. A leg that cannot be bound to
                // this session aborts the whole navigation.
                if (leg is not null && !TryBindFlightOwner(operation, leg, out activeOwner))
                    return;

                candidate = CreateFlightMapViewModel();
                candidate.CurrentUser = operation.User;

                if (activeOwner is not null)
                {
                    await candidate.SetActiveFlightAsync(activeOwner.Flight);
                    if (!IsFlightMapOperationCurrent(operation)
                        || !IsFlightOwnerCurrent(activeOwner)
                        || !ReferenceEquals(candidate.ActiveFlight, activeOwner.Flight)
                        || !string.Equals(
                            candidate.CurrentUser?.Id,
                            operation.Session.Uid,
                            StringComparison.Ordinal))
                        return;
                    candidate.CurrentUser = operation.User;
                }

                // With no leg, the commit does not require an active flight. With a leg, the
                // launch boundary ties the commit to that exact flight owner.
                committed = activeOwner is null
                    ? await TryCommitFlightMapAsync(operation, exactFlightOwner: null, candidate, requireActiveFlight: false, navigate: true)
                    : await TryCommitFlightMapAsync(
                        new FlightLaunchBoundary(operation, activeOwner),
                        candidate,
                        requireActiveFlight: true,
                        navigate: true);
                if (!committed)
                    return;
                activeMap = candidate;
                if (activeOwner is not null)
                    ResumeOwnedFlightTracking(
                        new FlightLaunchBoundary(operation, activeOwner),
                        activeMap);
                else
                    await activeMap.ExecuteConnectSimAsync();
                // Any later work stops unless the new map is the stored map, is the visible map,
                // and the page is "FlightMap".
                if (!IsFlightMapDisplayCurrent(operation, activeMap))
                    return;
            }

            // By this point activeMap is either the stored map or the new candidate; the board is
            // loaded only when there is no completion to show and no active route.
            if (activeMap?.HasPendingCompletionPresentation != true
                && activeMap?.HasActiveRoute != true)
                await LoadBoardNextFlightAsync(activeMap!, operation);
        }
        catch (OperationCanceledException) when (!IsFlightMapOperationCurrent(operation))
        {
        }
        catch (Exception ex)
        {
            // Only the exception message is logged here, not the full stack.
            Console.Error.WriteLine($"[Melsavio] in-flight navigation failed: {ex.Message}");
        }
        finally
        {
            if (!committed)
                candidate?.Dispose();
            if (enteredLaunchGate)
                _flightLaunchGate.Release();
        }
    }

    /// <summary>
    /// Binds a flight to the captured session and user. Both ids are trimmed before comparing, so a
    /// flight user id " u1 " matches session uid "u1". An empty flight id, a uid mismatch, or a
    /// stale operation returns false and leaves owner null.
    /// </summary>
    private bool TryBindFlightOwner(
        FlightMapOperationBoundary operation,
        Flight flight,
        out FlightOwnerBoundary owner)
    {
        owner = null!;
        var flightId = flight.Id?.Trim() ?? string.Empty;
        var flightUserId = flight.UserId?.Trim() ?? string.Empty;
        if (!IsFlightMapOperationCurrent(operation)
            || flightId.Length == 0
            || !string.Equals(flightUserId, operation.Session.Uid, StringComparison.Ordinal))
            return false;
        var candidate = new FlightOwnerBoundary(
            operation.Session,
            operation.User,
            flight,
            flightId,
            flightUserId);
        // The freshly built owner is checked again, so a session change during construction is
        // caught before the owner is handed out.
        if (!IsFlightOwnerCurrent(candidate))
            return false;
        owner = candidate;
        return true;
    }

    /// <summary>
    /// Under the session lock, confirms every part of the displayed state at once. The operation
    /// must be current, and the map must be both the stored map and the visible view model. The
    /// page must be "FlightMap", and the map must hold the very User object the operation captured,
    /// with an id equal to the session uid.
    /// </summary>
    private bool IsFlightMapDisplayCurrent(
        FlightMapOperationBoundary operation,
        FlightMapViewModel map)
    {
        lock (_authenticatedSessionGate)
        {
            return IsFlightMapOperationCurrent(operation)
                && ReferenceEquals(_flightMapViewModel, map)
                && ReferenceEquals(CurrentViewModel, map)
                && string.Equals(CurrentPage, "FlightMap", StringComparison.Ordinal)
                && ReferenceEquals(map.CurrentUser, operation.User)
                && string.Equals(
                    map.CurrentUser?.Id,
                    operation.Session.Uid,
                    StringComparison.Ordinal);
        }
    }

    private bool TryPublishExistingFlightMap(
        FlightMapOperationBoundary operation,
        FlightMapViewModel map)
    {
        // Same ownership check as in ShowFlightMap: the map's user id, and the user id of any
        // flight it holds, must equal the session uid.
        if (!string.Equals(
                map.CurrentUser?.Id,
                operation.Session.Uid,
                StringComparison.Ordinal)
            || map.ActiveFlight is { } ownedFlight
            && !string.Equals(
                ownedFlight.UserId?.Trim(),
                operation.Session.Uid,
                StringComparison.Ordinal))
            return false;
        // The operation's User object is assigned so the ReferenceEquals check in
        // IsFlightMapDisplayCurrent can pass.
        map.CurrentUser = operation.User;
        ViewModelBase? displacedVisible = null;
        var currentViewChanged = false;
        var currentPageChanged = false;
        // Makes up to three reconcile attempts. A map with a pending completion is reconciled
        // directly first. Next comes an attempt under committed service ownership. A final direct
        // attempt follows if a completion is still pending. Each attempt reports which view was
        // displaced and which properties changed.
        var committed = map.HasPendingCompletionPresentation
            && TryReconcilePresentedViewModel(
                operation,
                map,
                ref displacedVisible,
                out currentViewChanged,
                out currentPageChanged);
        if (!committed)
            committed = map.TryPublishUnderCommittedServiceOwnership(() =>
                TryReconcilePresentedViewModel(
                    operation,
                    map,
                    ref displacedVisible,
                    out currentViewChanged,
                    out currentPageChanged));
        if (!committed && map.HasPendingCompletionPresentation)
        {
            committed = TryReconcilePresentedViewModel(
                operation,
                map,
                ref displacedVisible,
                out currentViewChanged,
                out currentPageChanged);
        }
        if (!committed)
            return false;
        // The view that was visible before is disposed once it is replaced, unless it is the map
        // itself.
        if (displacedVisible is IDisposable disposable
            && !ReferenceEquals(displacedVisible, map))
            disposable.Dispose();
        // Change notifications are raised only after reconciliation has finished, and only for the
        // parts that actually changed.
        if (currentViewChanged)
        {
            OnPropertyChanged(nameof(CurrentViewModel));
            OnPropertyChanged(nameof(ActiveEmailViewer));
        }
        if (currentPageChanged)
            NotifyCurrentPageChanged(true);
        return IsFlightMapDisplayCurrent(operation, map);
    }

    private void ResumeOwnedFlightTracking(
        FlightLaunchBoundary launch,
        FlightMapViewModel map)
    {
        // Flights marked for authority recovery only are never resumed for tracking.
        if (launch.Owner.Flight.AuthorityRecoveryOnly)
            return;
        lock (_authenticatedSessionGate)
        {
            // The ownership check runs under the lock; the service action below runs after the
            // lock is released.
            if (!IsFlightLaunchCurrent(launch)
                || !ReferenceEquals(_flightMapViewModel, map)
                || !ReferenceEquals(map.ActiveFlight, launch.Owner.Flight)
                || !ReferenceEquals(map.CurrentUser, launch.Owner.User))
                return;
        }
        // Recovery and route setup run only if the map still holds committed service ownership;
        // the returned result is discarded. The stage service receives the leg's airports and
        // effective service type.
        _ = map.TryRunCommittedServiceAction(() =>
        {
            var resumedLeg = launch.Owner.Flight;
            map.BeginSavedFlightRecovery(resumedLeg);
            _serviceProvider.GetRequiredService<IFlightStageService>().SetRoute(
                resumedLeg.DepartureAirport, resumedLeg.ArrivalAirport,
                resumedLeg.EffectiveServiceType);
        });
    }
}
