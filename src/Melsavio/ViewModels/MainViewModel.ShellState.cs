using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Melsavio.Models;
using Melsavio.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Melsavio.ViewModels;

/// <summary>Shell state: services, session fences, navigation, commands and overlay fields.</summary>
public partial class MainViewModel : ViewModelBase
{
    // ── Services ────────────────────────────────────────────────────────
    private readonly IUserService _userService;
    private readonly IAirlineService _airlineService;
    private readonly IFlightService _flightService;
    private readonly ISimConnectService _simConnectService;
    private readonly IEmailService _emailService;
    private readonly IAirlineLogoService _airlineLogoService;
    private readonly IFlightPerformanceService _flightPerformanceService;
    private readonly IAuthService _authService;
    private readonly IRouteUpdateService _routeUpdateService;
    private readonly IAppUpdateService _appUpdateService;
    private readonly IFeedbackService _feedbackService;
    private readonly IAnalyticsService _analyticsService;
    private readonly IUsernameService _usernameService;
    private readonly IPilotProfileService _pilotProfileService;
    private readonly ICareerAuthorityService _careerAuthority;
    private readonly IPmdgIntegrationService _pmdgIntegration;
    private readonly IServiceProvider _serviceProvider;

    public MainViewModel(
        IUserService userService,
        IAirlineService airlineService,
        IFlightService flightService,
        ISimConnectService simConnectService,
        IEmailService emailService,
        IAirlineLogoService airlineLogoService,
        IFlightPerformanceService flightPerformanceService,
        IAuthService authService,
        IRouteUpdateService routeUpdateService,
        IAppUpdateService appUpdateService,
        IFeedbackService feedbackService,
        IAnalyticsService analyticsService,
        IUsernameService usernameService,
        IPilotProfileService pilotProfileService,
        IMembershipService membershipService,
        ICareerAuthorityService careerAuthority,
        IPmdgIntegrationService pmdgIntegration,
        IServiceProvider serviceProvider)
    {
        _userService = userService;
        _airlineService = airlineService;
        _flightService = flightService;
        _simConnectService = simConnectService;
        _emailService = emailService;
        _airlineLogoService = airlineLogoService;
        _flightPerformanceService = flightPerformanceService;
        _authService = authService;
        _routeUpdateService = routeUpdateService;
        _appUpdateService = appUpdateService;
        _feedbackService = feedbackService;
        _analyticsService = analyticsService;
        _usernameService = usernameService;
        _pilotProfileService = pilotProfileService;
        _careerAuthority = careerAuthority;
        _pmdgIntegration = pmdgIntegration;
        _serviceProvider = serviceProvider;
        _milestoneHistory = new MilestoneHistory(Path.Combine(AppPaths.Root, "milestones"));

        StorePage = new StoreViewModel(
            serviceProvider.GetRequiredService<IStoreService>(),
            userService,
            serviceProvider.GetRequiredService<IPaymentService>(),
            careerAuthority);
        StorePage.PurchaseCompleted += OnMilestonePurchaseCompleted;
        StorePage.UserUpdated += user =>
        {
            lock (_authenticatedSessionGate)
            {
                if (!CanApplyStoreUserUpdate(user)) return;
                CurrentUser = user;
                OnPropertyChanged(nameof(JobNetworkingCountDisplay));
                OnPropertyChanged(nameof(ContractGigCountDisplay));
                // The same career object comes back, so the setter above skips this refresh.
                if (IsContractGigCompletionVisible)
                    RefreshContractGigCompletionInventory();
            }
        };
        StorePage.ViewHistoricRolesRequested += ShowHistoricRoles;
        StorePage.IsFlightInProgress = () => IsLiveFlightInProgress;

        // Navigation
        ShowDashboardCommand = new RelayCommand(ShowDashboard, () => CanNavigateApp);
        ShowAirlinesCommand = new AsyncRelayCommand(ShowCareerAsync, () => CanNavigateApp);
        ShowFlightMapCommand = new RelayCommand(ShowFlightMap, () => CanNavigateApp);
        ShowWorldEventsCommand = new RelayCommand(ShowWorldEvents, () => CanNavigateApp);
        ShowScheduleCommand = new RelayCommand(NavigateToSchedule, () => CanNavigateApp);
        ShowProfileCommand = new RelayCommand(ShowProfile, () => CanNavigateApp);
        ShowInboxCommand = new RelayCommand(ShowInbox, () => CanNavigateApp);
        ShowSettingsCommand = new RelayCommand(ShowSettings, () => CanNavigateApp);
        ShowStoreCommand = new RelayCommand(ShowStore, () => CanOpenStore);
        ShowLeaderboardCommand = new RelayCommand(ShowLeaderboard, () => CanAccessLeaderboard);
        ToggleSidebarNavigationCommand = new RelayCommand(
            () => IsSidebarNavigationExpanded = !IsSidebarNavigationExpanded,
            () => !IsCompactWindow);

        // Auth
        SignInCommand = new AsyncRelayCommand(SignInWithEmailAsync);
        SignUpCommand = new AsyncRelayCommand(SignUpWithEmailAsync);
        GoogleSignInCommand = new AsyncRelayCommand(SignInWithGoogleAsync);
        CancelGoogleSignInCommand = new RelayCommand(CancelGoogleSignIn);
        ForgotPasswordCommand = new AsyncRelayCommand(SendPasswordResetAsync);
        ResendVerificationCommand = new AsyncRelayCommand(ResendVerificationAsync);
        SignOutCommand = new AsyncRelayCommand(SignOutAsync);

        // Updates
        ApplyAppUpdateCommand = new AsyncRelayCommand(ApplyAppUpdateAsync, () => !IsAppUpdateBusy && HasAvailableAppUpdates);
        ApplyRouteUpdateCommand = new AsyncRelayCommand(ApplyRouteUpdateAsync, () => !IsRouteUpdateBusy);
        DismissRouteUpdateCommand = new RelayCommand(DismissRouteUpdate);
        ToggleUpdatePanelCommand = new AsyncRelayCommand(ToggleUpdatePanelAsync);

        // Overlays
        DismissLevelUpCommand = new RelayCommand(() =>
        {
            IsLevelUpVisible = false;
            LevelUp = null;
        });
        DeferCareerNoticeCommand = new RelayCommand(DeferCareerNotice);
        AcknowledgeCareerNoticeCommand = new AsyncRelayCommand(AcknowledgeCareerNoticeAsync);
        DismissSettlementRepairCommand = new RelayCommand(DismissSettlementRepair);
        RetrySettlementRepairCommand = new AsyncRelayCommand(
            RetrySettlementRepairAsync,
            () => !IsSettlementRepairBusy && CanRetrySettlementRepair);
        DismissHiredCommand = new RelayCommand(() =>
        {
            IsHiredVisible = false;
            Hired = null;
        });
        IncrementContractGigExtensionCommand = new RelayCommand(() => ContractGigExtensionLegs++);
        DecrementContractGigExtensionCommand = new RelayCommand(() => ContractGigExtensionLegs--);
        SpendMoreContractGigCommand = new AsyncRelayCommand(SpendMoreContractGigAsync);
        PurchaseMoreContractGigCommand = new RelayCommand(() => ShowStore(StoreViewModel.CategoryContracts));
        DismissContractGigCompletionCommand = new AsyncRelayCommand(DismissContractGigCompletionAsync);
        OpenFeedbackCommand = new RelayCommand(OpenFeedback);
        CloseFeedbackCommand = new RelayCommand(CloseFeedback);
        SubmitFeedbackCommand = new AsyncRelayCommand(SubmitFeedbackAsync, () => CanSubmitFeedback);
        RemoveFeedbackAttachmentCommand = new RelayCommand<FeedbackAttachmentDraft?>(RemoveFeedbackAttachment);
        OpenTermsCommand = new RelayCommand(() => ShowLegalDoc("TERMS.md", "Terms of Service"));
        OpenPrivacyCommand = new RelayCommand(() => ShowLegalDoc("PRIVACY.md", "Privacy Policy"));
        CloseLegalDocCommand = new RelayCommand(() => IsLegalDocVisible = false);

        // Debug admin blade
        ToggleAdminBladeCommand = new RelayCommand(() => IsAdminBladeOpen = !IsAdminBladeOpen, () => IsDebugBuild);
        CloseAdminBladeCommand = new RelayCommand(() => IsAdminBladeOpen = false);
        AdminPreviewPromotionCommand = new RelayCommand<string>(AdminPreviewPromotion, _ => IsDebugBuild);
        DevGrantCommand = new AsyncRelayCommand<string>(DevGrantAsync, _ => IsDebugBuild);
        TriggerRouteUpdateToastCommand = new AsyncRelayCommand(TriggerRouteUpdateToastAsync, () => IsDebugBuild);
        TriggerAppUpdatePreviewCommand = new RelayCommand(ShowAppUpdatePreview, () => IsDebugBuild);
        AdminSetMyAirlineCommand = new AsyncRelayCommand(AdminSetMyAirlineAsync, () => IsDebugBuild);
        AdminSendOfferCommand = new AsyncRelayCommand(AdminSendOfferAsync, () => IsDebugBuild);
        AdminSendExpiredOfferCommand = new AsyncRelayCommand(AdminSendExpiredOfferAsync, () => IsDebugBuild);
        AdminResendWarningCommand = new AsyncRelayCommand(AdminResendWarningAsync, () => IsDebugBuild);
        AdminPreviewFtuxCommand = new RelayCommand(AdminPreviewFtux, () => IsDebugBuild);
        AdminResetFtuxCommand = new AsyncRelayCommand(AdminResetFtuxAsync, () => IsDebugBuild);
        AdminSeedMasteryFlightsCommand = new AsyncRelayCommand(SeedDummyMasteryFlightsAsync, () => IsDebugBuild);
        AdminPreviewOnboardingCommand = new RelayCommand(AdminPreviewOnboarding, () => IsDebugBuild);
        AdminPreviewUsernameSetupCommand = new RelayCommand(AdminPreviewUsernameSetup, () => IsDebugBuild);
        SetLogoModeCommand = new RelayCommand<string>(mode =>
        {
            if (IsDebugBuild && !string.IsNullOrEmpty(mode)) LogoMode = mode;
        }, _ => IsDebugBuild);
        SetFontModeCommand = new RelayCommand<string>(SetFontMode, _ => IsDebugBuild);
        SetShimmerModeCommand = new RelayCommand<string>(SetShimmerMode, _ => IsDebugBuild);
        SetSplitFlapModeCommand = new RelayCommand<string>(mode =>
        {
            if (IsDebugBuild) IsSplitFlap = string.Equals(mode, "SplitFlap", StringComparison.OrdinalIgnoreCase);
        }, _ => IsDebugBuild);
        SetDashboardSkinCommand = new RelayCommand<string>(skin =>
        {
            if (IsDebugBuild) UseAuthKitDashboard = string.Equals(skin, "AuthKit", StringComparison.OrdinalIgnoreCase);
        }, _ => IsDebugBuild);

        // PMDG preflight
        EnablePmdgAndContinueCommand = new RelayCommand(EnablePmdgAndContinue, () => !IsPmdgPreflightBusy);
        ContinueWithoutPmdgCommand = new RelayCommand(() => CompletePmdgPreflight(true));
        CancelPmdgPreflightCommand = new RelayCommand(() => CompletePmdgPreflight(false));

        _emailService.EmailsChanged += OnEmailsChanged;
        _authService.AuthChanged += OnFirebaseAuthChanged;
        _routeUpdateService.UpdateAvailable += OnRouteUpdateAvailable;
        _appUpdateService.UpdateChanged += OnAppUpdateChanged;
        _userService.LeveledUp += OnLeveledUp;
        _flightService.PendingAwardsReconciling += OnPendingAwardsReconciling;
        _flightService.PendingAwardsReconciled += OnPendingAwardsReconciled;
        _airlineService.CatalogChanged += OnAirlineCatalogChanged;

        _ = RestoreAuthSessionAsync();
        _ = StartAppUpdateAtLaunchAsync();
        if (IsDebugBuild)
        {
            _ = LoadMasteryPreviewBadgesAsync();
            _ = LoadAdminAirlinesAsync();
        }
    }

    private async Task StartAppUpdateAtLaunchAsync()
    {
        var requiredAtLaunch = await IsUpdateRequiredAtLaunchByPolicyAsync(CancellationToken.None);
        if (requiredAtLaunch) IsUpdateGateVisible = true;
        await StageStartupAppUpdateAsync(requiredAtLaunch);
    }

    // ── Session / concurrency ───────────────────────────────────────────
    private readonly object _authenticatedSessionGate = new();
    private CancellationTokenSource? _authenticatedSessionCts;
    private long _authenticatedSessionGeneration;
    private string _authenticatedSessionUid = string.Empty;
    private readonly SemaphoreSlim _flightLaunchGate = new(1, 1);
    private long _flightLaunchGeneration;
    private long _flightCompletionGeneration;
    private readonly SemaphoreSlim _milestoneLeaderboardGate = new(1, 1);
    private FlightMapViewModel? _flightMapViewModel;
    private FlightMapViewModel? _flightMapLeaseReservation;
    private string? confirmedHomeCountryCode;
    private string? claimedUsernameWithoutCountry;

    // ── Navigation ──────────────────────────────────────────────────────
    private ViewModelBase? _currentViewModel;
    private string _currentPage = "Auth";
    private User? _currentUser;
    private bool _isAuthenticated;
    private bool _isOfflineSession;
    private bool _careerRecoveryBlocked;
    private bool _isFinalizing;

    public string CurrentPage
    {
        get => _currentPage;
        set
        {
            if (SetProperty(ref _currentPage, value)) NotifyCurrentPageChanged(false);
        }
    }

    /// <summary>Raises what depends on the page; <paramref name="force"/> also raises CurrentPage after a direct field write.</summary>
    private void NotifyCurrentPageChanged(bool force)
    {
        if (force) OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(IsLeaderboardActive));
        OnPropertyChanged(nameof(ShowSidebarPageHeader));
        OnPropertyChanged(nameof(ShowLiveFlightTrackingInHeader));
    }

    public bool IsLeaderboardActive => string.Equals(CurrentPage, "Leaderboard", StringComparison.Ordinal);

#if DEBUG
    private const bool DebugBuildConfiguration = true;
#else
    private const bool DebugBuildConfiguration = false;
#endif

    public bool IsDebugBuild => DebugBuildConfiguration;
    public bool IsDevelopmentBuild => BuildFlavor.IsDevelopment;
    public bool CanAccessLeaderboard => CanUseOnlineFeatures;

    public bool IsLiveFlightInProgress => _flightMapViewModel?.IsFlightActive == true;
    public bool ShowLiveFlightTrackingInHeader => IsLiveFlightInProgress &&
        !string.Equals(CurrentPage, "FlightMap", StringComparison.Ordinal);
    public string LiveFlightRouteDisplay => _flightMapViewModel?.RouteDisplay ?? string.Empty;

    // ── Commands ────────────────────────────────────────────────────────
    public ICommand ShowDashboardCommand { get; }
    public ICommand ShowAirlinesCommand { get; }
    public ICommand ShowFlightMapCommand { get; }
    public ICommand ShowWorldEventsCommand { get; }
    public ICommand ShowScheduleCommand { get; }
    public ICommand ShowProfileCommand { get; }
    public ICommand ShowInboxCommand { get; }
    public ICommand ShowSettingsCommand { get; }
    public ICommand ShowStoreCommand { get; }
    public ICommand ShowLeaderboardCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand ApplyAppUpdateCommand { get; }
    public ICommand ApplyRouteUpdateCommand { get; }
    public ICommand DismissRouteUpdateCommand { get; }
    private ICommand? _dismissUpdateBannerCommand;
    private ICommand? _previewMilestoneCommand;
    private ICommand? _dismissMilestoneCommand;
    private ICommand? _activateMilestoneCommand;
    private ICommand? _navigateMilestoneCommand;
    private ICommand? _previewWeeklyEventsCommand;

    // ── Auth ────────────────────────────────────────────────────────────
    private string? _authStatus = string.Empty;
    private bool _isAuthBusy;
    private string _authEmail = string.Empty;
    private string _authPassword = string.Empty;
    private string _authConfirmPassword = string.Empty;
    private bool _isAuthPasswordVisible;
    private bool _isAuthConfirmPasswordVisible;
    private bool _isSignUpMode;
    private bool _isGoogleAuthBusy;
    private int _verificationResendCooldownSeconds;
    private CancellationTokenSource? _googleSignInCts;

    public ICommand SignInCommand { get; }
    public ICommand SignUpCommand { get; }
    public ICommand GoogleSignInCommand { get; }
    public ICommand CancelGoogleSignInCommand { get; }
    public ICommand ForgotPasswordCommand { get; }
    public ICommand ResendVerificationCommand { get; }

    /// <summary>Firebase ID token of the signed-in account, read when its career loads.</summary>
    private string? AuthenticationToken { get; set; }

    public string? AuthStatus
    {
        get => _authStatus;
        set => SetProperty(ref _authStatus, value);
    }

    public bool IsAuthBusy
    {
        get => _isAuthBusy;
        set
        {
            if (!SetProperty(ref _isAuthBusy, value)) return;
            OnPropertyChanged(nameof(IsAuthReady));
            OnPropertyChanged(nameof(IsGoogleAuthButtonEnabled));
            OnPropertyChanged(nameof(CanResendVerification));
            OnPropertyChanged(nameof(AuthSignInButtonText));
            OnPropertyChanged(nameof(AuthSignUpButtonText));
            OnPropertyChanged(nameof(AuthPrimaryButtonText));
        }
    }

    public string AuthEmail
    {
        get => _authEmail;
        set => SetProperty(ref _authEmail, value ?? string.Empty);
    }

    public string AuthPassword
    {
        get => _authPassword;
        set => SetProperty(ref _authPassword, value ?? string.Empty);
    }

    public string AuthConfirmPassword
    {
        get => _authConfirmPassword;
        set => SetProperty(ref _authConfirmPassword, value ?? string.Empty);
    }

    public bool IsAuthPasswordVisible
    {
        get => _isAuthPasswordVisible;
        set => SetProperty(ref _isAuthPasswordVisible, value);
    }

    public bool IsAuthConfirmPasswordVisible
    {
        get => _isAuthConfirmPasswordVisible;
        set => SetProperty(ref _isAuthConfirmPasswordVisible, value);
    }

    public bool IsSignUpMode
    {
        get => _isSignUpMode;
        set
        {
            if (!SetProperty(ref _isSignUpMode, value)) return;
            OnPropertyChanged(nameof(IsSignInMode));
            OnPropertyChanged(nameof(AuthPanelTitle));
            OnPropertyChanged(nameof(AuthPanelSubtitle));
            OnPropertyChanged(nameof(AuthPrimaryButtonText));
            OnPropertyChanged(nameof(GoogleAuthButtonText));
        }
    }

    public bool IsSignInMode => !IsSignUpMode;

    public bool IsGoogleAuthBusy
    {
        get => _isGoogleAuthBusy;
        set
        {
            if (!SetProperty(ref _isGoogleAuthBusy, value)) return;
            OnPropertyChanged(nameof(GoogleAuthButtonText));
            OnPropertyChanged(nameof(IsGoogleAuthButtonEnabled));
        }
    }

    public bool IsAuthReady => !IsAuthBusy;
    public bool IsGoogleAuthButtonEnabled => !IsAuthBusy;

    public int VerificationResendCooldownSeconds
    {
        get => _verificationResendCooldownSeconds;
        set
        {
            if (!SetProperty(ref _verificationResendCooldownSeconds, Math.Max(0, value))) return;
            OnPropertyChanged(nameof(CanResendVerification));
            OnPropertyChanged(nameof(VerificationResendButtonText));
        }
    }

    public bool CanResendVerification => !IsAuthBusy && VerificationResendCooldownSeconds <= 0;

    public string AuthPanelTitle => IsAuthenticated
        ? "Signed in"
        : IsSignUpMode ? "Create account" : "Welcome back";

    public string AuthPanelSubtitle => IsAuthenticated
        ? "Melsavio is loading your career."
        : IsSignUpMode
            ? "Create your Melsavio account to start your pilot career."
            : "Sign in to continue your career and live flight session.";

    public string AuthPrimaryButtonText => IsSignUpMode ? AuthSignUpButtonText : AuthSignInButtonText;
    public string AuthSignInButtonText => IsAuthBusy && !IsSignUpMode ? "Signing in..." : "Sign in";
    public string AuthSignUpButtonText => IsAuthBusy && IsSignUpMode ? "Creating account..." : "Create account";

    public string GoogleAuthButtonText => IsGoogleAuthBusy
        ? "Waiting for Google..."
        : IsSignUpMode ? "Sign up with Google" : "Continue with Google";

    public string VerificationResendButtonText => VerificationResendCooldownSeconds > 0
        ? $"Resend verification ({VerificationResendCooldownSeconds}s)"
        : "Resend verification";

    // ── Updates ─────────────────────────────────────────────────────────
    private AppPackageUpdate? _appUpdatePreview;
    private bool _isUpdateGateVisible;
    private bool _isUpdateReadyBannerVisible;
    private bool _isUpdatePanelOpen;
    private bool _isAppUpdateBusy;
    private bool _isRouteUpdatePreviewToast;
    private string _updatePanelStatus = string.Empty;
    private string _appUpdateStatus = string.Empty;
    private string _appUpdateDevStatus = string.Empty;
    private string _routeUpdateDevStatus = string.Empty;
    private int _appUpdateProgress;
    private RouteCatalogUpdate? _pendingRouteUpdate;
    private string _routeUpdateStatus = string.Empty;
    private bool _isRouteUpdateBusy;
    private readonly HashSet<string> _seenRouteUpdateVersions = new(StringComparer.Ordinal);

    public ObservableCollection<AppPackageUpdate> AvailableAppUpdates { get; } = new();
    public ObservableCollection<RouteCatalogUpdate> AvailableRouteUpdates { get; } = new();

    public RouteCatalogUpdate? PendingRouteUpdate
    {
        get => _pendingRouteUpdate;
        set
        {
            if (!SetProperty(ref _pendingRouteUpdate, value)) return;
            AvailableRouteUpdates.Clear();
            if (value is not null) AvailableRouteUpdates.Add(value);
            OnPropertyChanged(nameof(IsRouteUpdateToastVisible));
            NotifyAvailableUpdatesChanged();
        }
    }

    public string RouteUpdateStatus
    {
        get => _routeUpdateStatus;
        set => SetProperty(ref _routeUpdateStatus, value ?? string.Empty);
    }

    public bool IsRouteUpdateBusy
    {
        get => _isRouteUpdateBusy;
        private set
        {
            if (SetProperty(ref _isRouteUpdateBusy, value))
                (ApplyRouteUpdateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public bool IsRouteUpdateToastVisible => IsAuthenticated && PendingRouteUpdate is not null;

    /// <summary>Copies the update service's state (status, progress, pending package) into the shell.</summary>
    private void SyncAppUpdateState()
    {
        AppUpdateStatus = _appUpdateService.Status ?? string.Empty;
        AppUpdateProgress = _appUpdateService.DownloadProgress;
        if (_appUpdateService.PendingUpdate is not null) _appUpdatePreview = null;
        RefreshAvailableAppUpdates();
        OnPropertyChanged(nameof(UpdateReadyLabel));
    }

    private void RefreshAvailableAppUpdates()
    {
        AvailableAppUpdates.Clear();
        var update = _appUpdateService.PendingUpdate ?? _appUpdatePreview;
        if (update is not null) AvailableAppUpdates.Add(update);
        NotifyAvailableUpdatesChanged();
        (ApplyAppUpdateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private void NotifyAvailableUpdatesChanged()
    {
        OnPropertyChanged(nameof(HasAvailableAppUpdates));
        OnPropertyChanged(nameof(HasAvailableRouteUpdates));
        OnPropertyChanged(nameof(HasAvailableUpdates));
        OnPropertyChanged(nameof(HasNoAvailableUpdates));
        OnPropertyChanged(nameof(UpdatePanelCountLabel));
        OnPropertyChanged(nameof(IsLoggedOutAppUpdateVisible));
    }

    // ── Overlays / state ────────────────────────────────────────────────
    private CareerAuthorityNotice? _pendingCareerNotice;
    private string _pendingCareerNoticeOwnerUid = string.Empty;
    private string _pendingCareerNoticeAirlineName = string.Empty;
    private string _deferredCareerNoticeKey = string.Empty;
    private bool _isCareerNoticeVisible;
    private bool _isCareerNoticeBusy;
    private string? _careerNoticeStatus = string.Empty;
    private bool _isSettlementRepairBusy;
    private string? _settlementRepairStatus = string.Empty;
    private Flight? _pendingSettlementRepair;
    private bool _isLevelUpVisible;
    private LevelUpInfo? _levelUp;
    private bool _isHiredVisible;
    private HireInfo? _hired;
    private bool _isFtuxVisible;
    private FtuxViewModel? _ftux;
    private bool _awaitingCareerWelcome;
    private bool _isContractGigCompletionVisible;
    private bool _contractGigCompletionBusy;
    private string _contractGigCompletionTitle = "Contract complete";
    private string _contractGigCompletionMessage = string.Empty;
    private string _contractGigCompletionStatus = string.Empty;
    private int _contractGigExtensionLegs = 1;
    private long _feedbackDraftGeneration;

    public ObservableCollection<FeedbackAttachmentDraft> FeedbackAttachments { get; } = new();

    public IReadOnlyList<string> FeedbackPageOptions { get; } = new[]
    {
        "Auth", "Dashboard", "Career", "Inflight Map", "Schedule", "Profile", "Inbox",
        "Store", "Leaderboard", "World Events", "Settings", "Other"
    };

    public ObservableCollection<PrivacyBlock> LegalDocBlocks { get; } = new();

    public int InboxUnreadCount
    {
        get
        {
            try { return _emailService.GetAllEmails().Count(message => message.IsUnread); }
            catch { return 0; }
        }
    }

    public string InboxTabLabel => InboxUnreadCount > 0 ? $"Inbox ({InboxUnreadCount})" : "Inbox";

    // ── Admin / debug ───────────────────────────────────────────────────
    private Airline? _selectedAdminAirline;
    private bool _isAirlinePickerOpen;
    private string _adminAirlineFilter = string.Empty;
    private List<Airline> _allAirlinesSorted = new();
    private string _ftuxDevStatus = string.Empty;
    private string _devGrantStatus = string.Empty;
    private string _logoMode = "Text";
    private string _fontMode = "Manrope";
    private string _shimmerModeName = "Pixels";
    private bool _isSplitFlap;
    private bool _useAuthKitDashboard;
    private bool _isCompactWindow;
    private bool _isSidebarNavigationExpanded = true;
    private string _selectedMasteryGlowOption = "Bronze+";
    private string _selectedMasteryGlowStyle = "Beam";
    private string _selectedMasteryPreviewBadge = "No override";
    private string _selectedMasteryPreviewTier = "Bronze";
    private readonly Dictionary<string, string> _masteryPreviewBadgeIds = new(StringComparer.Ordinal);

    public ObservableCollection<Airline> AdminAirlines { get; } = new();
    public ObservableCollection<string> MasteryPreviewBadgeOptions { get; } = new();

    // ── Milestones / weekly events ──────────────────────────────────────
    private readonly Queue<(MilestoneNotice Notice, AuthenticatedSessionBoundary Session)> _milestones = new();
    private (MilestoneNotice Notice, AuthenticatedSessionBoundary Session)? _activeMilestone;
    private readonly HashSet<string> _queuedMilestoneKeys = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Guid, (AuthenticatedSessionBoundary Session, MilestoneMasterySnapshot Snapshot)> _milestoneReconciliations = new();
    private readonly MilestoneHistory _milestoneHistory;
    private DispatcherTimer? _milestoneTimer;
    private bool _milestoneNavigating;
    private bool _isMilestonePreviewReducedMotion;
    private MilestoneDestination? _milestonePreviewDestination;
    private MilestoneRevealData? _milestoneReveal;
    private WeeklyEventsViewModel? _weeklyEvents;
    private readonly HashSet<string> _weeklyEventsDeferredAccounts = new(StringComparer.Ordinal);
    private bool _checkingWeeklyEvents;

    // ── PMDG preflight ──────────────────────────────────────────────────
    private TaskCompletionSource<bool>? _pmdgPreflightCompletion;
    private long _pmdgPreflightUiGeneration;
    private FlightOwnerBoundary? _pmdgPreflightOwner;
    private PmdgIntegrationInfo? _pmdgPreflightIntegration;
    private bool _isPmdgPreflightModalVisible;
    private bool _isPmdgPreflightBusy;
    private string _pmdgPreflightStatus = string.Empty;

    public ICommand EnablePmdgAndContinueCommand { get; }
    public ICommand ContinueWithoutPmdgCommand { get; }
    public ICommand CancelPmdgPreflightCommand { get; }

    public bool IsPmdgPreflightModalVisible
    {
        get => _isPmdgPreflightModalVisible;
        private set => SetProperty(ref _isPmdgPreflightModalVisible, value);
    }

    public bool IsPmdgPreflightBusy
    {
        get => _isPmdgPreflightBusy;
        private set
        {
            if (SetProperty(ref _isPmdgPreflightBusy, value))
                (EnablePmdgAndContinueCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public string PmdgPreflightStatus
    {
        get => _pmdgPreflightStatus;
        private set => SetProperty(ref _pmdgPreflightStatus, value ?? string.Empty);
    }

    public string PmdgPreflightTitle => _pmdgPreflightIntegration is { } integration
        ? $"Set up {integration.DisplayName} before you fly"
        : "PMDG setup";

    public bool IsPmdgSetupToastVisible
    {
        get
        {
            if (!IsAuthenticated) return false;
            try { return _pmdgIntegration.Integrations.Any(item => item.NeedsSetup && !item.IsPromptSuppressed); }
            catch { return false; }
        }
    }

    /// <summary>A UI clear is still wanted when no newer preflight opened and none is pending.</summary>
    internal static bool CanApplyPmdgPreflightUiClear(long expectedUiGeneration, long currentUiGeneration, bool hasCompletion)
        => expectedUiGeneration == currentUiGeneration && !hasCompletion;

    /// <summary>
    /// Before a scheduled flight starts, asks to enable the PMDG data broadcast the flight needs.
    /// True lets the flight open; false keeps the pilot on the dashboard.
    /// </summary>
    public async Task<bool> ConfirmPmdgSetupBeforeFlightAsync(Flight flight)
    {
        PmdgIntegrationInfo? integration;
        try
        {
            integration = _pmdgIntegration.SetupRequiredForAircraft(flight.AircraftType);
        }
        catch
        {
            return true;
        }
        if (integration is null || !integration.NeedsSetup) return true;
        if (!TryCaptureFlightOwner(flight, out var owner)) return false;

        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource<bool>? previous;
        lock (_authenticatedSessionGate)
        {
            if (!IsFlightOwnerCurrent(owner)) return false;
            previous = _pmdgPreflightCompletion;
            _pmdgPreflightOwner = owner;
            _pmdgPreflightIntegration = integration;
            _pmdgPreflightCompletion = completion;
            _pmdgPreflightUiGeneration++;
            IsPmdgPreflightBusy = false;
            PmdgPreflightStatus = integration.Status;
            IsPmdgPreflightModalVisible = true;
            OnPropertyChanged(nameof(PmdgPreflightTitle));
        }
        previous?.TrySetResult(false);
        return await completion.Task;
    }

    private void EnablePmdgAndContinue()
    {
        var integration = _pmdgPreflightIntegration;
        if (integration is null) return;
        IsPmdgPreflightBusy = true;
        var result = _pmdgIntegration.Enable(integration.FamilyId);
        IsPmdgPreflightBusy = false;
        if (!result.Success)
        {
            PmdgPreflightStatus = result.Message;
            return;
        }
        CompletePmdgPreflight(true);
    }

    /// <summary>Answers the open preflight: true starts the leg, false sets it up first.</summary>
    private void CompletePmdgPreflight(bool proceed)
    {
        TaskCompletionSource<bool>? completion;
        long uiGeneration;
        lock (_authenticatedSessionGate)
        {
            completion = _pmdgPreflightCompletion;
            var owner = _pmdgPreflightOwner;
            uiGeneration = _pmdgPreflightUiGeneration;
            _pmdgPreflightCompletion = null;
            _pmdgPreflightOwner = null;
            _pmdgPreflightIntegration = null;
            proceed = proceed && owner is not null && IsFlightOwnerCurrent(owner);
        }
        completion?.TrySetResult(proceed);
        ClearPmdgPreflightUi(uiGeneration);
        TryShowPendingCareerNotice();
    }
}
