/*
 * Career-notice confirmation, the first-run tour, and the bindable state for the app's overlays:
 * hire and contract-leg completion dialogs, feedback, legal documents, the update panel, the debug
 * admin blade, branding toggles and sidebar navigation. Async work first captures the current user
 * and authenticated session, then checks again after each await, so results from a session that
 * ended or switched accounts are dropped. A notice whose generation changed on the server is
 * re-synchronized, persisted, queued and shown again. Many setters also raise change notifications
 * for the computed properties and command states that depend on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Melsavio.Models;
using Melsavio.Services;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Velopack;
using Velopack.Sources;

namespace Melsavio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Hides the pending notice without acknowledging it. The delivery key (owner uid plus notice)
    /// is stored in _deferredCareerNoticeKey first, because the fields it reads are cleared on the
    /// following lines.
    /// </summary>
    private void DeferCareerNotice()
    {
        if (_pendingCareerNotice != null)
            _deferredCareerNoticeKey = CareerNoticeDeliveryKey(_pendingCareerNoticeOwnerUid, _pendingCareerNotice);
        _pendingCareerNotice = null;
        _pendingCareerNoticeOwnerUid = string.Empty;
        _pendingCareerNoticeAirlineName = string.Empty;
        CareerNoticeStatus = string.Empty;
        IsCareerNoticeVisible = false;
        NotifyCareerNoticePresentationChanged();
    }
    /// <summary>
    /// Confirms the displayed notice with the career authority. The pending fields are cleared only
    /// after the server returns true and the captured session and user are still current.
    /// </summary>
    private async Task AcknowledgeCareerNoticeAsync()
    {
        var notice = _pendingCareerNotice;
        User? ownerUser; AuthenticatedSessionBoundary? ownerSession;
        // Returns without changes if nothing is pending, a confirmation is already running, there
        // is no current career with a verified username, or the notice belongs to a different
        // account.
        if (notice == null || IsCareerNoticeBusy ||
            !TryCaptureCurrentAuthenticatedCareer(out ownerUser, out ownerSession, requireVerifiedUsername: true) ||
            !string.Equals(ownerUser!.Id, _pendingCareerNoticeOwnerUid, StringComparison.Ordinal)) return;
        IsCareerNoticeBusy = true; CareerNoticeStatus = string.Empty;
        try
        {
            // The linked token cancels when the session's token does or after 15 seconds,
            // whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ownerSession!.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            var acknowledged = await _careerAuthority.AcknowledgeNoticeAsync(
                ownerUser!.Id, notice.Id, notice.Generation, cts.Token);
            // Checked again after the await so a sign-out or account switch during the call cannot
            // clear notice state for a different user.
            EnsureAuthenticatedUserOperationCurrent(ownerSession!, ownerUser!);
            // A false reply is thrown as an error, so it reaches the general catch and shows
            // "Couldn't confirm. Try again."
            if (!acknowledged)
                throw new InvalidOperationException("Melsavio could not confirm this notice.");
            _pendingCareerNotice = null;
            _pendingCareerNoticeOwnerUid = string.Empty;
            _pendingCareerNoticeAirlineName = string.Empty;
            IsCareerNoticeVisible = false;
            NotifyCareerNoticePresentationChanged();
        }
        catch (MelsavioBackendException e) when (e.HasCode("career_notice_generation_changed"))
        {
            var current = IsAuthenticatedUserOperationCurrent(ownerSession!, ownerUser!);
            if (current) current = !await RefreshChangedCareerNoticeAsync(ownerUser!, ownerSession!, notice);
            if (current) CareerNoticeStatus = "Notice updated. Try again.";
        }
        catch (OperationCanceledException) when (!IsAuthenticatedSessionCurrent(ownerSession!)) { }
        catch (Exception)
        {
            if (IsAuthenticatedUserOperationCurrent(ownerSession!, ownerUser!)) CareerNoticeStatus = "Couldn't confirm. Try again.";
        }
        finally { if (IsAuthenticatedSessionCurrent(ownerSession!)) IsCareerNoticeBusy = false; }
    }
    /// <summary>
    /// Returns the first pending notice with the same Id and Kind and a positive generation that
    /// differs from the displayed one. For example, if generation 3 is displayed and the pending
    /// list holds A gen 3 and A gen 4, it returns A gen 4. A null list or no match gives null.
    /// </summary>
    internal static CareerAuthorityNotice? SelectChangedCareerNotice(
        CareerAuthorityNotice displayed, IEnumerable<CareerAuthorityNotice>? pending)
    {
        // The replacement generation is preserved by persistence and delivery; it becomes
        // actionable only after fresh server confirmation.
        return pending?.FirstOrDefault(candidate =>
            candidate != null &&
            string.Equals(candidate.Id, displayed.Id, StringComparison.Ordinal) &&
            string.Equals(candidate.Kind, displayed.Kind, StringComparison.Ordinal) &&
            candidate.Generation > 0 && candidate.Generation != displayed.Generation);
    }
    /// <summary>
    /// Returns true only when a replacement generation was queued and shown. Every failure,
    /// including cancellation, returns false, so the caller then shows its retry message.
    /// </summary>
    private async Task<bool> RefreshChangedCareerNoticeAsync(
        User ownerUser, AuthenticatedSessionBoundary ownerSession, CareerAuthorityNotice displayed)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ownerSession.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            var authority = await _careerAuthority.SynchronizeAsync(ownerUser, cts.Token);
            EnsureAuthenticatedUserOperationCurrent(ownerSession, ownerUser);
            // The first match is checked against the raw server result, so nothing is persisted
            // when the server has no replacement for this notice.
            var replacement = authority == null ? null :
                SelectChangedCareerNotice(displayed, authority.PendingNotices);
            if (authority == null || replacement == null) return false;

            // This step uses only the session token, not the 15-second token. The match is then
            // made again on the prepared list, because only a notice that survived preparation is
            // queued.
            var prepared = await ApplyPersistAndPrepareCareerNoticesAsync(
                ownerUser, authority, markOfflineStartupVerified: false, ownerSession.Token);
            EnsureAuthenticatedUserOperationCurrent(ownerSession, ownerUser);
            replacement = SelectChangedCareerNotice(displayed, prepared.Notices);
            if (replacement == null) return false;
            QueueCareerNotices(ownerUser, [replacement], prepared.AlphaAirlineNames);
            TryShowPendingCareerNotice();
            return true;
        }
        catch (OperationCanceledException) when (!IsAuthenticatedSessionCurrent(ownerSession)) { return false; }
        catch { return false; }
    }
    public bool IsFtuxVisible
    {
        get => _isFtuxVisible;
        set => SetProperty(ref _isFtuxVisible, value);
    }

    // Created when the tour shows.
    public FtuxViewModel? Ftux
    {
        get => _ftux;
        set
        {
            // The old tour view model is disposed when it is replaced or set to null. Assigning
            // the same instance again does not dispose it.
            if (!ReferenceEquals(_ftux, value)) _ftux?.Dispose();
            SetProperty(ref _ftux, value);
        }
    }

    // Accounts that haven't seen the tour get it once; deferred while the career welcome is pending.
    private void MaybeShowFtux()
    {
        if (CurrentUser == null || CurrentUser.HasSeenFtux || IsFtuxVisible || _awaitingCareerWelcome) return;
        ShowFtuxCore(persistOnDismiss: true);
    }

    /// <summary>
    /// Builds and shows the tour for the current verified career. When persistOnDismiss is false
    /// the tour runs as a replay and the seen flag is never written.
    /// </summary>
    private void ShowFtuxCore(bool persistOnDismiss)
    {
        AuthenticatedSessionBoundary session; User? operationUser;
        try
        {
            if (!TryCaptureCurrentAuthenticatedCareer(out operationUser, out session, requireVerifiedUsername: true)) return;
            var user = operationUser!;
            // The callback saves the SimBrief pilot ID entered in the tour. It reloads the stored
            // user, checks the session around each await, and copies the ID onto the in-memory
            // user only after the save succeeds.
            var vm = new FtuxViewModel(user, user.CurrentAirline, async pilotId =>
            {
                EnsureAuthenticatedUserOperationCurrent(session, user);
                var stored = await _userService.GetUserAsync(user.Id)
                    ?? throw new InvalidOperationException("The current career is unavailable.");
                EnsureAuthenticatedUserOperationCurrent(session, user);
                var previousId = stored.SimBriefAlias;
                stored.SimBriefAlias = pilotId;
                try { await _userService.UpdateUserAsync(stored); }
                catch { stored.SimBriefAlias = previousId; throw; }
                EnsureAuthenticatedUserOperationCurrent(session, user);
                user.SimBriefAlias = pilotId;
            }, simulator: _simConnectService, integrations: _pmdgIntegration, isReplay: !persistOnDismiss);
            // Completion work runs on the UI thread. The tour instance and session are checked
            // under _authenticatedSessionGate before and after ShowDashboard, because that call
            // runs outside the lock and can change both.
            vm.Completed += async requestRoster =>
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    lock (_authenticatedSessionGate)
                    {
                        if (!ReferenceEquals(Ftux, vm) ||
                            !IsAuthenticatedUserOperationCurrent(session, user)) return;
                    }
                    // In replay mode, a roster request navigates to the dashboard. In normal mode,
                    // the request runs RequestRosterCommand on a dashboard that is already shown;
                    // if no dashboard is shown, nothing happens.
                    if (requestRoster && !persistOnDismiss && CurrentViewModel is not DashboardViewModel) ShowDashboard();
                    lock (_authenticatedSessionGate)
                    {
                        if (!ReferenceEquals(Ftux, vm) ||
                            !IsAuthenticatedUserOperationCurrent(session, user)) return;
                        IsFtuxVisible = false;
                        Ftux = null;
                        if (requestRoster && persistOnDismiss && CurrentViewModel is DashboardViewModel dash)
                            dash.RequestRosterCommand.Execute(null);
                        // Runs after the tour is closed, so a queued career notice can appear now.
                        TryShowPendingCareerNotice();
                    }
                });
                // Replay mode stops here, so the account's seen flag is never saved.
                if (!persistOnDismiss) return;
                try
                {
                    EnsureAuthenticatedUserOperationCurrent(session, user);
                    // The flag is set on the in-memory user before saving. If the save fails, the
                    // flag stays set and the error is only logged.
                    user.HasSeenFtux = true;
                    await _userService.UpdateUserAsync(user);
                    if (IsAuthenticatedUserOperationCurrent(session, user))
                        _ = _analyticsService.TrackEventAsync("ftuxCompleted", user, null, CurrentPage);
                }
                catch (OperationCanceledException) when (!IsAuthenticatedSessionCurrent(session)) { }
                catch (Exception ex) { Console.Error.WriteLine($"[Melsavio] persisting HasSeenFtux failed: {ex}"); }
            };
            Ftux = vm;
            IsFtuxVisible = true;
        }
        catch (Exception ex)
        {
            // A failure while building or wiring the tour is logged and the overlay is hidden. The
            // Ftux property is not reset here.
            Console.Error.WriteLine($"[Melsavio] FTUX failed to open: {ex}");
            IsFtuxVisible = false;
        }
    }

    // Debug-only: replays the tour without marking the account as seen.
    private void AdminPreviewFtux()
    {
        if (!IsDebugBuild || CurrentUser == null) return;
        IsAdminBladeOpen = false;
        ShowFtuxCore(persistOnDismiss: false);
        FtuxDevStatus = "Previewing: dismissal does not mark it as seen.";
    }

    // Debug-only: clears and persists the seen flag so the tour runs on the next Dashboard load.
    private async Task AdminResetFtuxAsync()
    {
        // Release builds and sessions without a current verified career do nothing. Status text is
        // written only if the captured session is still current after the save.
        if (!IsDebugBuild || !TryCaptureCurrentAuthenticatedCareer(out var operationUser, out var session, requireVerifiedUsername: true)) return;
        try
        {
            operationUser!.HasSeenFtux = false;
            await _userService.UpdateUserAsync(operationUser);
            if (IsAuthenticatedUserOperationCurrent(session, operationUser!))
                FtuxDevStatus = "HasSeenFtux cleared. The tour will run on the next Dashboard load.";
        }
        catch (Exception ex)
        {
            if (IsAuthenticatedUserOperationCurrent(session, operationUser!)) FtuxDevStatus = $"Reset failed: {ex.Message}";
        }
    }

    public bool IsHiredVisible
    {
        get => _isHiredVisible;
        set => SetProperty(ref _isHiredVisible, value);
    }

    public HireInfo? Hired
    {
        get => _hired;
        set => SetProperty(ref _hired, value);
    }

    public ICommand DismissHiredCommand { get; }

    public bool IsContractGigCompletionVisible
    {
        get => _isContractGigCompletionVisible;
        set => SetProperty(ref _isContractGigCompletionVisible, value);
    }

    public string ContractGigCompletionTitle
    {
        get => _contractGigCompletionTitle;
        set => SetProperty(ref _contractGigCompletionTitle, value);
    }

    public string ContractGigCompletionMessage
    {
        get => _contractGigCompletionMessage;
        set => SetProperty(ref _contractGigCompletionMessage, value);
    }

    public string ContractGigCompletionStatus
    {
        get => _contractGigCompletionStatus;
        set => SetProperty(ref _contractGigCompletionStatus, value);
    }

    public int ContractGigExtensionLegs
    {
        get => _contractGigExtensionLegs;
        set
        {
            // The value is clamped to between 1 and max(1, available legs). For example, with 5
            // available, 8 becomes 5 and 0 becomes 1. With none available, every value becomes 1.
            var max = Math.Max(1, ContractGigExtensionMaxLegs);
            var next = Math.Max(1, Math.Min(value, max));
            // The label is refreshed only when the stored value actually changes.
            if (!SetProperty(ref _contractGigExtensionLegs, next)) return;
            OnPropertyChanged(nameof(ContractGigExtensionLegsLabel));
        }
    }

    /// <summary>
    /// 0 when no user is signed in, which makes CanSpendMoreContractGig false.
    /// </summary>
    public int ContractGigExtensionMaxLegs => CurrentUser?.TotalContractGigLegs ?? 0;

    public bool CanSpendMoreContractGig => ContractGigExtensionMaxLegs > 0;

    public bool HasNoContractGigInventory => !CanSpendMoreContractGig;

    public string ContractGigExtensionLegsLabel =>
        $"{ContractGigExtensionLegs} leg{(ContractGigExtensionLegs == 1 ? "" : "s")}";

    /// <summary>
    /// Uses singular text only for exactly 1. Otherwise the N0 format adds digit grouping for the
    /// current culture, so 1200 shows as "1,200 contract legs available", and 0 shows as "0
    /// contract legs available".
    /// </summary>
    public string ContractGigCompletionInventoryDisplay =>
        ContractGigExtensionMaxLegs == 1
            ? "1 contract leg available"
            : $"{ContractGigExtensionMaxLegs:N0} contract legs available";

    public ICommand IncrementContractGigExtensionCommand { get; }
    public ICommand DecrementContractGigExtensionCommand { get; }
    public ICommand SpendMoreContractGigCommand { get; }
    public ICommand PurchaseMoreContractGigCommand { get; }
    public ICommand DismissContractGigCompletionCommand { get; }

    public StoreViewModel StorePage { get; }
    public long FeedbackDraftGeneration => _feedbackDraftGeneration;

    private bool _isFeedbackOpen;
    public bool IsFeedbackOpen
    {
        get => _isFeedbackOpen;
        set => SetProperty(ref _isFeedbackOpen, value);
    }

    private bool _isFeedbackSubmitting;
    public bool IsFeedbackSubmitting
    {
        get => _isFeedbackSubmitting;
        set
        {
            // CanSubmitFeedback depends on this flag, so the property and the submit command's
            // can-execute state are refreshed together.
            if (!SetProperty(ref _isFeedbackSubmitting, value)) return;
            OnPropertyChanged(nameof(CanSubmitFeedback));
            (SubmitFeedbackCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    private string _feedbackPage = "";
    public string FeedbackPage
    {
        get => _feedbackPage;
        set => SetProperty(ref _feedbackPage, value);
    }

    private string _feedbackSeverity = "";
    public string FeedbackSeverity
    {
        get => _feedbackSeverity;
        set => SetProperty(ref _feedbackSeverity, value);
    }

    private string _feedbackMessage = "";
    public string FeedbackMessage
    {
        get => _feedbackMessage;
        set
        {
            // Refreshes the submit state on each edit, because a message that is empty or only
            // whitespace blocks submission.
            if (!SetProperty(ref _feedbackMessage, value)) return;
            OnPropertyChanged(nameof(CanSubmitFeedback));
            (SubmitFeedbackCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    private string _feedbackStatus = "";
    public string FeedbackStatus
    {
        get => _feedbackStatus;
        private set => SetProperty(ref _feedbackStatus, value);
    }

    public bool CanSubmitFeedback => !IsFeedbackSubmitting && IsAuthenticated &&
        !string.IsNullOrWhiteSpace(FeedbackMessage);

    public ICommand OpenFeedbackCommand { get; }
    public ICommand CloseFeedbackCommand { get; }
    public ICommand SubmitFeedbackCommand { get; }
    public ICommand RemoveFeedbackAttachmentCommand { get; }

    // Debug builds only.
    private bool _isAdminBladeOpen;
    public bool IsAdminBladeOpen
    {
        get => _isAdminBladeOpen;
        // Outside debug builds, any assignment stores false, so the blade can never open.
        set => SetProperty(ref _isAdminBladeOpen, value && IsDebugBuild);
    }

    public ICommand ToggleAdminBladeCommand { get; }
    public ICommand CloseAdminBladeCommand { get; }
    public ICommand AdminPreviewPromotionCommand { get; }

    // Group 1 - Dev Grant
    public ICommand DevGrantCommand { get; }
    public ICommand TriggerRouteUpdateToastCommand { get; }
    public ICommand TriggerAppUpdatePreviewCommand { get; }
    public ICommand ToggleUpdatePanelCommand { get; }

    public string RouteUpdateDevStatus
    {
        get => _routeUpdateDevStatus;
        private set => SetProperty(ref _routeUpdateDevStatus, value);
    }

    public string AppUpdateDevStatus
    {
        get => _appUpdateDevStatus;
        private set => SetProperty(ref _appUpdateDevStatus, value);
    }

    /// <summary>
    /// One flag backs all four navigation-specific panel properties, so each one is notified when
    /// it changes.
    /// </summary>
    public bool IsUpdatePanelOpen
    {
        get => _isUpdatePanelOpen;
        set
        {
            if (SetProperty(ref _isUpdatePanelOpen, value))
            {
                OnPropertyChanged(nameof(IsClassicUpdatePanelOpen));
                OnPropertyChanged(nameof(IsAuthKitUpdatePanelOpen));
                OnPropertyChanged(nameof(IsExpandedSidebarUpdatePanelOpen));
                OnPropertyChanged(nameof(IsCollapsedSidebarUpdatePanelOpen));
            }
        }
    }

    public bool IsClassicUpdatePanelOpen
    {
        get => IsUpdatePanelOpen && ShowClassicNav;
        // Only closing is honored, and only while the matching navigation is shown. Setting true
        // does nothing. The same rule applies to the three properties below.
        set
        {
            if (!value && ShowClassicNav)
                IsUpdatePanelOpen = false;
        }
    }

    public bool IsAuthKitUpdatePanelOpen
    {
        get => IsUpdatePanelOpen && ShowAuthKitNav;
        set
        {
            if (!value && ShowAuthKitNav)
                IsUpdatePanelOpen = false;
        }
    }

    public bool IsExpandedSidebarUpdatePanelOpen
    {
        get => IsUpdatePanelOpen && ShowExpandedSidebarNav;
        set
        {
            if (!value && ShowExpandedSidebarNav)
                IsUpdatePanelOpen = false;
        }
    }

    public bool IsCollapsedSidebarUpdatePanelOpen
    {
        get => IsUpdatePanelOpen && ShowCollapsedSidebarNav;
        set
        {
            if (!value && ShowCollapsedSidebarNav)
                IsUpdatePanelOpen = false;
        }
    }

    public string UpdatePanelStatus
    {
        get => _updatePanelStatus;
        private set => SetProperty(ref _updatePanelStatus, value);
    }

    public bool HasAvailableAppUpdates => AvailableAppUpdates.Count > 0;
    public bool HasAvailableRouteUpdates => AvailableRouteUpdates.Count > 0;
    public bool HasAvailableUpdates => HasAvailableAppUpdates || HasAvailableRouteUpdates;
    public bool HasNoAvailableUpdates => !HasAvailableUpdates;

    /// <summary>
    /// Counts app and route updates together. For example, 1 app update and 2 route updates give "3
    /// available".
    /// </summary>
    public string UpdatePanelCountLabel => AvailableUpdateCount <= 0
        ? "Up to date"
        : $"{AvailableUpdateCount} available";

    public string InstalledAppVersion => AppVersionInfo.Current;

    private int AvailableUpdateCount => AvailableAppUpdates.Count + AvailableRouteUpdates.Count;

    public string AppUpdateStatus
    {
        get => _appUpdateStatus;
        private set => SetProperty(ref _appUpdateStatus, value);
    }

    public int AppUpdateProgress
    {
        get => _appUpdateProgress;
        private set
        {
            if (SetProperty(ref _appUpdateProgress, value))
                OnPropertyChanged(nameof(IsAppUpdateProgressVisible));
        }
    }

    public bool IsAppUpdateBusy
    {
        get => _isAppUpdateBusy;
        private set
        {
            if (SetProperty(ref _isAppUpdateBusy, value))
            {
                OnPropertyChanged(nameof(AppUpdateButtonText));
                OnPropertyChanged(nameof(IsAppUpdateProgressVisible));
                (ApplyAppUpdateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Visible only strictly between 0 and 100, so the bar hides both before progress starts and
    /// once it reaches 100.
    /// </summary>
    public bool IsAppUpdateProgressVisible => AppUpdateProgress > 0 && AppUpdateProgress < 100;
    public string AppUpdateButtonText => IsAppUpdateBusy ? "Updating..." : "Update now";

    // ------------------------------------------------------------------
    // Group 2 — Set My Airline (with searchable picker)
    // ------------------------------------------------------------------
    public Melsavio.Models.Airline? SelectedAdminAirline
    {
        get => _selectedAdminAirline;
        set
        {
            // Picking an airline closes the picker. Clearing the selection to null leaves the
            // picker as it is.
            if (SetProperty(ref _selectedAdminAirline, value))
            {
                OnPropertyChanged(nameof(SelectedAirlineDisplay));
                if (value != null) IsAirlinePickerOpen = false;
            }
        }
    }

    // Shown on the collapsed picker trigger.
    public string SelectedAirlineDisplay => SelectedAdminAirline == null
        ? "Select an airline…"
        : $"{SelectedAdminAirline.CountryFlag} {SelectedAdminAirline.Name}  {SelectedAdminAirline.StarDisplay}".Trim();

    public bool IsAirlinePickerOpen
    {
        get => _isAirlinePickerOpen;
        set
        {
            if (SetProperty(ref _isAirlinePickerOpen, value) && value)
                AdminAirlineFilter = ""; // reveal the whole list each time the picker opens
        }
    }

    public string AdminAirlineFilter
    {
        get => _adminAirlineFilter;
        set
        {
            // The list is re-filtered only when the filter text actually changes.
            if (SetProperty(ref _adminAirlineFilter, value))
                RefilterAdminAirlines();
        }
    }

    public ICommand AdminSetMyAirlineCommand { get; }

    // ------------------------------------------------------------------
    // Group 3 — Career
    // ------------------------------------------------------------------
    public ICommand AdminSendOfferCommand { get; }
    public ICommand AdminSendExpiredOfferCommand { get; }
    public ICommand AdminResendWarningCommand { get; }

    // ------------------------------------------------------------------
    // Group 4 — First-Time User Experience
    // ------------------------------------------------------------------
    public ICommand AdminPreviewFtuxCommand { get; }

    // ------------------------------------------------------------------
    // Group 5 — Mission Dev Tools
    // ------------------------------------------------------------------
    public ICommand AdminSeedMasteryFlightsCommand { get; }

    public ICommand OpenTermsCommand { get; }
    public ICommand OpenPrivacyCommand { get; }
    public ICommand CloseLegalDocCommand { get; }

    private bool _isLegalDocVisible;
    public bool IsLegalDocVisible { get => _isLegalDocVisible; set => SetProperty(ref _isLegalDocVisible, value); }

    private string _legalDocTitle = "";
    public string LegalDocTitle { get => _legalDocTitle; set => SetProperty(ref _legalDocTitle, value); }

    /// <summary>
    /// Restores purchases in the background and refreshes the current user
    /// when the restore reports a change.
    /// </summary>
    private async Task RestorePurchasesInBackgroundAsync(string userId)
    {
        try
        {
            // The payment service is resolved at call time. The 30-second timeout does not depend
            // on the session token.
            var payments = _serviceProvider.GetRequiredService<IPaymentService>();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var converted = await payments.RestorePurchasesAsync(userId, cts.Token);
            // Continues only on success with a non-empty message, which is taken as the sign that
            // the restore changed something.
            if (!converted.Success || string.IsNullOrWhiteSpace(converted.Message)) return;

            var fresh = await _userService.GetUserAsync(userId);
            // The user is replaced on the UI thread, and only if the same account is still signed
            // in when the posted work runs.
            Dispatcher.UIThread.Post(() =>
            {
                if (fresh is not null && string.Equals(CurrentUser?.Id, userId, StringComparison.Ordinal))
                {
                    CurrentUser = fresh;
                    OnPropertyChanged(nameof(CurrentUser));
                }
            });
        }
        catch
        {
            // Best-effort.
        }
    }

    /// <summary>
    /// Replaces the blocks of the previous document before rendering. Render also receives a
    /// fallback message that names the title.
    /// </summary>
    private void ShowLegalDoc(string fileName, string title)
    {
        LegalDocTitle = title;
        // Cleared first so blocks from a previously opened document never mix with the new one.
        LegalDocBlocks.Clear();
        foreach (var b in LegalDocRenderer.Render(fileName, title + " could not be found in this build."))
            LegalDocBlocks.Add(b);
        IsLegalDocVisible = true;
    }
    public ICommand AdminResetFtuxCommand { get; }

    public ICommand AdminPreviewOnboardingCommand { get; }
    public ICommand AdminPreviewUsernameSetupCommand { get; }

    public string FtuxDevStatus { get => _ftuxDevStatus; set => SetProperty(ref _ftuxDevStatus, value); }

    public string DevGrantStatus
    {
        get => _devGrantStatus;
        set => SetProperty(ref _devGrantStatus, value);
    }

    // "Icon" (mark only) or "Text" (full wordmark).
    public string LogoMode
    {
        get => _logoMode;
        // Only "Icon" and "Text" set a flag; any other value leaves both IsIconLogo and IsTextLogo
        // false.
        set { if (SetProperty(ref _logoMode, value)) { OnPropertyChanged(nameof(IsIconLogo)); OnPropertyChanged(nameof(IsTextLogo)); } }
    }
    public bool IsIconLogo => LogoMode == "Icon";
    public bool IsTextLogo => LogoMode == "Text";
    public ICommand SetLogoModeCommand { get; }

    public string LogoIconPath => "avares://Melsavio/Assets/branding/logo-icon.png";
    public string LogoTextPath => "avares://Melsavio/Assets/branding/logo-text.png";

    public string FontMode
    {
        get => _fontMode;
        // Only "Manrope" and "Jakarta" are recognized; any other value clears both flags.
        set { if (SetProperty(ref _fontMode, value)) { OnPropertyChanged(nameof(IsManropeFont)); OnPropertyChanged(nameof(IsJakartaFont)); } }
    }

    public bool IsManropeFont => FontMode == "Manrope";
    public bool IsJakartaFont => FontMode == "Jakarta";
    public ICommand SetFontModeCommand { get; }

    public string ShimmerModeName
    {
        get => _shimmerModeName;
        // Each flag matches one exact name; an unknown name leaves all four false.
        set { if (SetProperty(ref _shimmerModeName, value)) { OnPropertyChanged(nameof(IsShimmerPixels)); OnPropertyChanged(nameof(IsShimmerFume)); OnPropertyChanged(nameof(IsShimmerSlipstream)); OnPropertyChanged(nameof(IsShimmerAfterburner)); } }
    }

    public bool IsShimmerPixels => ShimmerModeName == "Pixels";
    public bool IsShimmerFume => ShimmerModeName == "Fume";
    public bool IsShimmerSlipstream => ShimmerModeName == "Slipstream";
    public bool IsShimmerAfterburner => ShimmerModeName == "Afterburner";
    public ICommand SetShimmerModeCommand { get; }

    public bool IsSplitFlap
    {
        get => _isSplitFlap;
        set => SetProperty(ref _isSplitFlap, value);
    }

    public ICommand SetSplitFlapModeCommand { get; }

    public bool UseAuthKitDashboard
    {
        get => _useAuthKitDashboard;
        set
        {
            // The dashboard choice changes which update-panel view applies, so both derived panel
            // properties are notified.
            if (SetProperty(ref _useAuthKitDashboard, value))
            {
                OnPropertyChanged(nameof(UseClassicDashboard));
                OnPropertyChanged(nameof(IsClassicUpdatePanelOpen));
                OnPropertyChanged(nameof(IsAuthKitUpdatePanelOpen));
            }
        }
    }

    public bool UseClassicDashboard => !_useAuthKitDashboard;

    public bool IsCompactWindow
    {
        get => _isCompactWindow;
        set
        {
            // Compact mode forces the collapsed sidebar, so both sidebar variants and their panel
            // properties are notified, and the sidebar toggle command's can-execute state is
            // refreshed.
            if (!SetProperty(ref _isCompactWindow, value))
                return;

            OnPropertyChanged(nameof(ShowExpandedSidebarNav));
            OnPropertyChanged(nameof(ShowCollapsedSidebarNav));
            OnPropertyChanged(nameof(IsExpandedSidebarUpdatePanelOpen));
            OnPropertyChanged(nameof(IsCollapsedSidebarUpdatePanelOpen));
            (ToggleSidebarNavigationCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public bool IsSidebarNavigationExpanded
    {
        get => _isSidebarNavigationExpanded;
        private set
        {
            if (SetProperty(ref _isSidebarNavigationExpanded, value))
            {
                OnPropertyChanged(nameof(ShowExpandedSidebarNav));
                OnPropertyChanged(nameof(ShowCollapsedSidebarNav));
                OnPropertyChanged(nameof(IsExpandedSidebarUpdatePanelOpen));
                OnPropertyChanged(nameof(IsCollapsedSidebarUpdatePanelOpen));
            }
        }
    }

    /// <summary>
    /// False while career recovery blocks the app or the current user is not the authenticated
    /// career.
    /// </summary>
    public bool CanNavigateApp => !_careerRecoveryBlocked &&
        IsCurrentAuthenticatedCareer(CurrentUser);
    public bool CanUseOnlineFeatures => CanNavigateApp && !IsOfflineSession;
    /// <summary>
    /// The store can also open offline when StorePage is in preview mode, as long as navigation is
    /// allowed.
    /// </summary>
    private bool CanOpenStore => CanUseOnlineFeatures ||
        (CanNavigateApp && StorePage.IsPreviewMode);
    /// <summary>
    /// Both are constant false, so IsAuthKitUpdatePanelOpen and IsClassicUpdatePanelOpen always
    /// read false.
    /// </summary>
    public bool ShowAuthKitNav => false;
    public bool ShowClassicNav => false;
    public bool ShowSidebarNav => CanNavigateApp;
    public bool ShowSidebarPageHeader => ShowSidebarNav && !IsLeaderboardActive;
    /// <summary>
    /// Whenever the sidebar is shown, exactly one variant applies. For example, expanded in a
    /// compact window shows the collapsed sidebar, and expanded in a wide window shows the expanded
    /// one.
    /// </summary>
    public bool ShowExpandedSidebarNav => ShowSidebarNav && IsSidebarNavigationExpanded && !IsCompactWindow;
    public bool ShowCollapsedSidebarNav => ShowSidebarNav && (!IsSidebarNavigationExpanded || IsCompactWindow);
}
