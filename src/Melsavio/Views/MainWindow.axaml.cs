using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Melsavio.ViewModels;
using Melsavio.Services;

namespace Melsavio.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The view model currently subscribed to, kept so OnDataContextChanged can detach the old one
    /// before attaching the new one.
    /// </summary>
    private INotifyPropertyChanged? _vm;
    private DispatcherTimer? _reelTimer;
    private DispatcherTimer? _confettiTimer;
    private WebViewControl.WebView? _loginWebView;
    public const double LoginCardWidth = 430;
    /// <summary>
    /// Login viewport widths at or below this many units switch the login panel to the compact
    /// layout.
    /// </summary>
    private const int CompactLoginMaxWidth = 980;
    private const int CompactLoginSideMargin = 20;
    /// <summary>
    /// Cached compact state; the panel is laid out again only when this flips, and the value is
    /// also sent to the page in the state JSON.
    /// </summary>
    private bool _isLoginCompact;
    /// <summary>
    /// Makes sure the navigation handlers are attached once, even though StartLoginExperience runs
    /// on every DataContext change.
    /// </summary>
    private bool _loginBridgeAttached;
    /// <summary>
    /// Stays false if the login video is missing, so a later StartLoginExperience call tries to
    /// write and load the page again.
    /// </summary>
    private bool _loginExperienceLoaded;
    private int _windowRestoreGeneration;
    private int _weeklyEventsInteractionVersion;
    private string _loginHtmlAddress = string.Empty;

    private const double ReelHeight = 50;
    private readonly List<ConfettiParticle> _confetti = new();
    /// <summary>
    /// Re-entrancy guard, true while FitCurrentDisplay sets size and position, so those changes
    /// cannot queue or start another fit.
    /// </summary>
    private bool _placingWindow;
    /// <summary>
    /// Key of the display last fitted; an unforced fit for the same key does nothing.
    /// </summary>
    private string _displayLayout = string.Empty;
    private DispatcherTimer? _displayChangeTimer;
    private bool _closeCheckpointInProgress;
    private bool _closeCheckpointComplete;
    /// <summary>
    /// Collects force requests across debounced calls until ApplyDisplayFit reads and clears it.
    /// </summary>
    private bool _forceDisplayFit;

    /// <summary>
    /// A close is cancelled until the checkpoint has finished, and further close requests during
    /// the save are cancelled without starting a second checkpoint. The window size is saved only
    /// on the close that gets through.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel) return;
        if (!_closeCheckpointComplete && DataContext is MainViewModel main)
        {
            e.Cancel = true;
            if (_closeCheckpointInProgress) return;
            _closeCheckpointInProgress = true;
            _ = CheckpointAndCloseAsync(main);
            return;
        }
        // A failed size save is ignored so it cannot stop the window from closing.
        try { SaveWindowSize(); }
        catch { }
    }

    /// <summary>
    /// Shows a saving title, then waits for the checkpoint. On success it closes only if the same
    /// view model is still the DataContext; otherwise it clears the in-progress flag so a later
    /// close starts afresh. On failure it shows a modal dialog and closes only if the user picks
    /// exit. Closing the dialog any other way leaves exitWithoutSaving false, so the window stays
    /// open. The original title always comes back in finally.
    /// </summary>
    private async System.Threading.Tasks.Task CheckpointAndCloseAsync(MainViewModel main)
    {
        var originalTitle = Title;
        Title = LocalizationService.Instance.Translate("Melsavio — Saving flight progress…");
        try
        {
            // The token is cancelled after 10 seconds; if the checkpoint then throws
            // OperationCanceledException, the dialog uses the timed-out wording.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
            await main.CheckpointFlightBeforeExitAsync(timeout.Token);
            Dispatcher.UIThread.Post(() =>
            {
                if (!ReferenceEquals(DataContext, main))
                {
                    _closeCheckpointInProgress = false;
                    return;
                }
                // Setting this before Close is what lets OnClosing pass the second close instead
                // of cancelling it again.
                _closeCheckpointComplete = true;
                Close();
            });
        }
        catch (Exception ex)
        {
            bool exitWithoutSaving = false;
            var dialog = CreateFlightSaveErrorDialog(ex is OperationCanceledException, exit => exitWithoutSaving = exit);
            try { await dialog.ShowDialog(this); }
            catch (Exception) { }
            // Cleared before any close is posted, so if the user keeps the window open, the next
            // close request starts a new checkpoint.
            _closeCheckpointInProgress = false;
            if (exitWithoutSaving)
                Dispatcher.UIThread.Post(() =>
                {
                    _closeCheckpointComplete = true;
                    Close();
                });
        }
        finally { Title = originalTitle; }
    }

    /// <summary>
    /// Builds the modal shown when saving fails. chooseExit gets true from the exit button and
    /// false from the keep-open button, and is not called if the dialog is closed another way. The
    /// English message is picked first and then passed to Translate as the key. The width of 440,
    /// less the 24-unit margin on each side, gives the text block's MaxWidth of 392.
    /// </summary>
    internal static Window CreateFlightSaveErrorDialog(bool timedOut, Action<bool> chooseExit)
    {
        var loc = LocalizationService.Instance;
        var message = timedOut
            ? "Saving flight progress is taking longer than expected. The save can finish while Melsavio stays open. If you exit without saving, your latest progress may be lost."
            : "Flight progress could not be saved. Check available disk space and file access, then try closing again. If you exit without saving, your latest progress may be lost.";
        var keepOpen = new Button { Name = "KeepMelsavioOpen", Content = loc.Translate("Keep Melsavio open") };
        var exit = new Button { Name = "ExitWithoutSaving", Content = loc.Translate("Exit without saving") };
        var dialog = new Window
        {
            Title = loc.Translate("Flight progress is not saved"),
            Width = 440, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(24), Spacing = 20,
                Children =
                {
                    new TextBlock { Text = loc.Translate(message), TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 392 },
                    new StackPanel { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { keepOpen, exit } }
                }
            }
        };
        keepOpen.Click += (_, _) => { chooseExit(false); dialog.Close(); };
        exit.Click += (_, _) => { chooseExit(true); dialog.Close(); };
        return dialog;
    }

    /// <summary>
    /// Moves keyboard focus onto the NativeWebViewFocusSink control; any exception is swallowed.
    /// </summary>
    internal void EvacuateNativeWebViewFocus()
    {
        try { NativeWebViewFocusSink.Focus(); }
        catch (Exception)
        {
            // Never block shell shutdown.
        }
    }

    /// <summary>
    /// Holds the last normal-state width and height as JSON under the application root.
    /// </summary>
    private static string WindowSizePath => Path.Combine(AppPaths.Root, "window.json");

    /// <summary>
    /// Picks the window's screen, falling back to the primary screen and then the first screen, and
    /// returns if there is none. It fits the saved size, or the current size if nothing is saved,
    /// to that screen's working area and scaling. The display key is recorded so a later unforced
    /// fit on the same display does nothing.
    /// </summary>
    private void RestoreOrClampWindow()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary ?? System.Linq.Enumerable.FirstOrDefault(Screens.All);
        if (screen == null) return;
        var saved = TryLoadWindowSize();
        var placement = WindowLayoutPolicy.Fit(screen.WorkingArea, screen.Scaling, new Avalonia.Size(saved?.W ?? Width, saved?.H ?? Height));
        MinWidth = placement.Minimum.Width;
        MinHeight = placement.Minimum.Height;
        Width = placement.Size.Width;
        Height = placement.Size.Height;
        var workingTop = screen.WorkingArea.Y;
        // The horizontal position comes from the policy, but the top is set to the working area's
        // top edge.
        Position = new PixelPoint(placement.Position.X, workingTop);
        _displayLayout = DisplayKey(screen);
    }

    /// <summary>
    /// Combines the working-area rectangle and the scaling factor, so a change in either, such as
    /// scaling going from 1 to 1.5, gives a new key.
    /// </summary>
    private static string DisplayKey(Avalonia.Platform.Screen screen) => $"{screen.WorkingArea}:{screen.Scaling}";

    private void OnScreensChanged(object? sender, EventArgs e) => QueueDisplayFit(force: true);

    /// <summary>
    /// Each call restarts the 150 ms timer, so a burst of calls leads to one ApplyDisplayFit 150 ms
    /// after the last call. Nothing is queued while a placement is in progress.
    /// </summary>
    private void QueueDisplayFit(bool force = false)
    {
        if (_placingWindow) return;
        // The OR keeps an earlier forced request from being lost when a later unforced call
        // restarts the timer.
        _forceDisplayFit |= force;
        _displayChangeTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        // Removing the handler before adding it keeps exactly one Tick handler on the reused
        // timer.
        _displayChangeTimer.Tick -= ApplyDisplayFit;
        _displayChangeTimer.Tick += ApplyDisplayFit;
        _displayChangeTimer.Stop();
        _displayChangeTimer.Start();
    }

    private void ApplyDisplayFit(object? sender, EventArgs e)
    {
        // Stopping the timer makes each debounce fire once; the force flag is read and cleared
        // before fitting.
        _displayChangeTimer?.Stop();
        var force = _forceDisplayFit;
        _forceDisplayFit = false;
        FitCurrentDisplay(force);
    }

    /// <summary>
    /// Returns early when there is no screen, a placement is already running, or the fit is
    /// unforced and the display key has not changed. Minimum sizes are always updated, but size and
    /// position are applied only in the Normal state, so maximized or minimized windows keep their
    /// bounds.
    /// </summary>
    private void FitCurrentDisplay(bool force)
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary ?? System.Linq.Enumerable.FirstOrDefault(Screens.All);
        if (screen == null || _placingWindow || (!force && _displayLayout == DisplayKey(screen))) return;
        // The key is stored before placement, so a maximized window will not refit for the same
        // display later unless forced.
        _displayLayout = DisplayKey(screen);
        _placingWindow = true;
        try
        {
            var placement = WindowLayoutPolicy.Fit(screen.WorkingArea, screen.Scaling, new Avalonia.Size(Width, Height), Position);
            MinWidth = placement.Minimum.Width;
            MinHeight = placement.Minimum.Height;
            if (WindowState == WindowState.Normal)
            {
                Width = placement.Size.Width;
                Height = placement.Size.Height;
                Position = placement.Position;
            }
        }
        finally { _placingWindow = false; }
    }

    /// <summary>
    /// Skipped while Bounds width is still 0, before layout has run; otherwise the compact flag is
    /// true below the policy's navigation width.
    /// </summary>
    private void UpdateResponsiveShell()
    {
        if (DataContext is MainViewModel vm && Bounds.Width > 0)
        {
            vm.IsCompactWindow = Bounds.Width < WindowLayoutPolicy.CompactNavigationWidth;
        }
    }

    /// <summary>
    /// Stores only Normal-state dimensions, so a maximized size is never saved. Exceptions reach
    /// the caller, and OnClosing swallows them.
    /// </summary>
    private void SaveWindowSize()
    {
        if (WindowState != WindowState.Normal) return;
        var dir = Path.GetDirectoryName(WindowSizePath)!;
        Directory.CreateDirectory(dir);
        File.WriteAllText(WindowSizePath, JsonSerializer.Serialize(new WindowSize { W = Width, H = Height }));
    }

    /// <summary>
    /// Returns null when the file is missing, cannot be read or parsed, or holds a dimension of 0
    /// or less. For example, {"W":0,"H":600} gives null, and the caller then uses the current Width
    /// and Height.
    /// </summary>
    private static WindowSize? TryLoadWindowSize()
    {
        try
        {
            if (!File.Exists(WindowSizePath)) return null;
            var s = JsonSerializer.Deserialize<WindowSize>(File.ReadAllText(WindowSizePath));
            return s is { W: > 0, H: > 0 } ? s : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Moves the subscription so only the current view model drives OnVmPropertyChanged, then
    /// refreshes the compact flag and starts the login page, which has its own run-once guards.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = DataContext as INotifyPropertyChanged;
        if (_vm != null) _vm.PropertyChanged += OnVmPropertyChanged;
        UpdateResponsiveShell();
        StartLoginExperience();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Runs on every property change, before the property-specific handling below.
        vm.RespectWeeklyEventsPriority();
        if (e.PropertyName is nameof(MainViewModel.CurrentViewModel)
            or nameof(MainViewModel.IsAuthBusy)
            or nameof(MainViewModel.IsAuthenticated)
            or nameof(MainViewModel.CurrentUser))
            QueueWeeklyEventsPreview();

        if (e.PropertyName == nameof(MainViewModel.IsLevelUpVisible))
        {
            if (vm.IsLevelUpVisible)
            {
                // Posted at Loaded priority so it runs after pending layout work.
                Dispatcher.UIThread.Post(PlayRankReel, DispatcherPriority.Loaded);
            }
            else
            {
                StopCelebration();
            }
        }
        else if (e.PropertyName == nameof(MainViewModel.IsHiredVisible))
        {
            if (vm.IsHiredVisible)
            {
                // Confetti is shown only for a successful hire; hiding either overlay calls
                // StopCelebration.
                if (vm.Hired?.Success ?? false)
                {
                    Dispatcher.UIThread.Post(
                        () => BurstConfetti("HireConfettiCanvas", "HireCard"),
                        DispatcherPriority.Loaded);
                }
            }
            else
            {
                StopCelebration();
            }
        }

        if (e.PropertyName is nameof(MainViewModel.IsAuthenticated)
            or nameof(MainViewModel.IsNotAuthenticated))
        {
            Dispatcher.UIThread.Post(SyncLoginPlayback, DispatcherPriority.Background);
        }

        // Only the properties listed in IsLoginAuthProperty cause a state push to the page.
        if (IsLoginAuthProperty(e.PropertyName))
        {
            PushLoginAuthState();
        }
    }

    /// <summary>
    /// Appends a line with a UTC timestamp in the "u" format to logs/ui.log under the application
    /// root.
    /// </summary>
    private static void LogUiDiagnostic(string message)
    {
        try
        {
            var directory = Path.Combine(AppPaths.Root, "logs");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "ui.log"),
                $"[{DateTime.UtcNow:u}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never interfere with the interface.
        }
    }

    /// <summary>
    /// For example, a width of 1000 gives a right-aligned panel 430 units wide with margins of 0,
    /// 56, 72 and 56. A width of 900 gives a stretched panel with 20-unit side and 40-unit top and
    /// bottom margins. The push keeps the page's typed inputs.
    /// </summary>
    private void OnLoginViewportSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        var compact = e.NewSize.Width <= CompactLoginMaxWidth;
        if (_isLoginCompact == compact)
        {
            return;
        }

        _isLoginCompact = compact;
        LoginInputPanel.Width = compact
            ? double.NaN
            : LoginCardWidth;
        LoginInputPanel.HorizontalAlignment = compact
            ? Avalonia.Layout.HorizontalAlignment.Stretch
            : Avalonia.Layout.HorizontalAlignment.Right;
        LoginInputPanel.Margin = compact
            ? new Thickness(CompactLoginSideMargin, 40)
            : new Thickness(0, 56, 72, 56);
        PushLoginAuthState(true);
    }

    /// <summary>
    /// Looks up the web view once and attaches the navigation handlers once. The first successful
    /// run writes the login HTML and points the web view at it, then every run posts a state push
    /// and a playback sync. The video is looked for under the AppDomain base directory and then the
    /// AppContext base directory. If it is in neither, the method returns before loading or pushing
    /// anything. The logo is optional and becomes an empty URI when missing.
    /// </summary>
    private void StartLoginExperience()
    {
        _loginWebView ??= this.FindControl<WebViewControl.WebView>("LoginBackgroundWebView");
        if (_loginWebView == null)
        {
            return;
        }

        try
        {
            if (!_loginBridgeAttached)
            {
                // The flag is set before subscribing, so a second call cannot attach duplicate
                // handlers.
                _loginBridgeAttached = true;
                _loginWebView.BeforeNavigate += OnLoginBeforeNavigate;
                _loginWebView.Navigated += OnLoginNavigated;
            }

            if (!_loginExperienceLoaded)
            {
                var videoPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Assets", "auth", "login-cutscreen.webm");
                if (!File.Exists(videoPath))
                {
                    videoPath = Path.Combine(
                        AppContext.BaseDirectory,
                        "Assets", "auth", "login-cutscreen.webm");
                }
                if (!File.Exists(videoPath))
                {
                    return;
                }

                var logoPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Assets", "branding", "logo-text.svg");
                if (!File.Exists(logoPath))
                {
                    logoPath = Path.Combine(
                        AppContext.BaseDirectory,
                        "Assets", "branding", "logo-text.svg");
                }

                var htmlPath = Path.Combine(AppPaths.Root, "login-auth.html");
                Directory.CreateDirectory(Path.GetDirectoryName(htmlPath)!);
                var videoUri = new Uri(videoPath).AbsoluteUri;
                var logoUri = File.Exists(logoPath)
                    ? new Uri(logoPath).AbsoluteUri
                    : string.Empty;
                // The current state and the development-build flag are written into the HTML so
                // the page has them before the first script push.
                File.WriteAllText(htmlPath, BuildLoginAuthHtml(
                    videoUri, logoUri, GetLoginAuthStateJson(), (DataContext as MainViewModel)?.IsDevelopmentBuild == true), Encoding.UTF8);
                _loginHtmlAddress = new Uri(htmlPath).AbsoluteUri;
                _loginWebView.Address = _loginHtmlAddress;
                _loginExperienceLoaded = true;
            }

            Dispatcher.UIThread.Post(
                () =>
                {
                    PushLoginAuthState();
                    SyncLoginPlayback();
                },
                DispatcherPriority.Loaded);
        }
        catch
        {
            // The native login form remains usable if the embedded media
            // pipeline cannot start.
        }
    }

    /// <summary>
    /// After every navigation, reloads included, the current state and playback setting are sent
    /// again to the newly loaded page.
    /// </summary>
    private void OnLoginNavigated(string url, string frameName)
    {
        Dispatcher.UIThread.Post(
            () =>
            {
                PushLoginAuthState();
                SyncLoginPlayback();
            },
            DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The page should be active when there is no MainViewModel or the user is not authenticated.
    /// The &amp;&amp; guard makes the script do nothing if the page has not defined the function;
    /// an authenticated user produces melsavioSetActive(false).
    /// </summary>
    private void SyncLoginPlayback()
    {
        if (_loginWebView == null)
        {
            return;
        }

        try
        {
            var shouldPlay = DataContext is not MainViewModel vm || vm.IsNotAuthenticated;
            _loginWebView.ExecuteScript(
                "window.melsavioSetActive && window.melsavioSetActive(" +
                shouldPlay.ToString().ToLowerInvariant() + ");");
        }
        catch
        {
        }
    }

    private void OnLoginBeforeNavigate(object eventArgs)
    {
        var url = GetNavigationUrl(eventArgs);
        const string prefix = "melsavio-auth://";
        if (!url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        TryCancelNavigation(eventArgs);
        Dispatcher.UIThread.Post(() => HandleLoginAuthEvent(url));
    }

    private void HandleLoginAuthEvent(string url)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        try
        {
            var uri = new Uri(url);
            var action = uri.Host.ToLowerInvariant();
            var payload = DecodeLoginPayload(uri);
            string Get(string key) => payload.TryGetValue(key, out var value) ? value : string.Empty;
            void SetCredentials(bool signUp)
            {
                vm.IsSignUpMode = signUp;
                vm.AuthEmail = Get("email");
                vm.AuthPassword = Get("password");
                vm.AuthConfirmPassword = Get("confirmPassword");
            }

            switch (action)
            {
                case "mode":
                    // Only "signup", in any case, selects sign-up mode; any other value, including
                    // a missing key, selects sign-in.
                    vm.IsSignUpMode = string.Equals(
                        Get("mode"), "signup", StringComparison.OrdinalIgnoreCase);
                    break;

                case "signin":
                    SetCredentials(signUp: false);
                    ExecuteCommand(vm.SignInCommand);
                    break;

                case "signup":
                    SetCredentials(signUp: true);
                    ExecuteCommand(vm.SignUpCommand);
                    break;

                case "google":
                    // Sets the mode from the payload but leaves the email and password fields
                    // untouched.
                    vm.IsSignUpMode = string.Equals(
                        Get("mode"), "signup", StringComparison.OrdinalIgnoreCase);
                    ExecuteCommand(vm.GoogleSignInCommand);
                    break;

                case "forgot":
                    vm.AuthEmail = Get("email");
                    ExecuteCommand(vm.ForgotPasswordCommand);
                    break;

                case "resend":
                    vm.AuthEmail = Get("email");
                    vm.AuthPassword = Get("password");
                    ExecuteCommand(vm.ResendVerificationCommand);
                    break;
            }
        }
        catch
        {
            // Never allow an embedded-form event to disturb the desktop shell.
        }
    }

    /// <summary>
    /// Pushes again so translated labels appear without clearing what the user has typed.
    /// </summary>
    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        PushLoginAuthState(true);
    }

    /// <summary>
    /// The state JSON is placed straight into the script as an object literal, and preserveInputs
    /// becomes the second argument. Failures are ignored.
    /// </summary>
    private void PushLoginAuthState(bool preserveInputs = false)
    {
        if (_loginWebView == null)
        {
            return;
        }

        try
        {
            var state = GetLoginAuthStateJson();
            _loginWebView.ExecuteScript(
                $"window.melsavioSetState && window.melsavioSetState({state}, " +
                $"{(preserveInputs ? "true" : "false")});");
        }
        catch
        {
            // The embedded page may be reloading; explicit state pushes recover it.
        }
    }

    /// <summary>
    /// Each English label maps to its translation. When there is no MainViewModel, built-in English
    /// defaults fill the texts, and the readiness flags come out true because a null compared with
    /// != false is true. The current email, password and confirmation are included so the page can
    /// refill its fields.
    /// </summary>
    private string GetLoginAuthStateJson()
    {
        var vm = DataContext as MainViewModel;
        var loc = LocalizationService.Instance;
        var stateText = new[]
        {
            "Sign in", "Create account", "Email", "Password", "Confirm password",
            "Repeat password", "Reset password", "Melsavio account"
        }.ToDictionary(label => label, loc.Translate);

        var objectState = new
        {
            language = loc.Language,
            compact = _isLoginCompact,
            text = stateText,
            signUp = vm?.IsSignUpMode == true,
            title = loc.Translate(vm?.AuthPanelTitle ?? "Welcome back"),
            subtitle = loc.Translate(vm?.AuthPanelSubtitle
                ?? "Sign in to continue your career and live flight session."),
            primaryButton = loc.Translate(vm?.AuthPrimaryButtonText ?? "Sign in"),
            googleButton = loc.Translate(vm?.GoogleAuthButtonText ?? "Continue with Google"),
            resendButton = loc.Translate(
                vm?.VerificationResendButtonText ?? "Resend verification"),
            status = loc.Translate(vm?.AuthStatus ?? string.Empty),
            isReady = vm?.IsAuthReady != false,
            isGoogleReady = vm?.IsGoogleAuthButtonEnabled != false,
            canResendVerification = vm?.CanResendVerification ?? true,
            email = vm?.AuthEmail ?? string.Empty,
            password = vm?.AuthPassword ?? string.Empty,
            confirmPassword = vm?.AuthConfirmPassword ?? string.Empty
        };

        return JsonSerializer.Serialize(objectState);
    }

    /// <summary>
    /// The view model properties whose change should push fresh state to the login page.
    /// </summary>
    private static bool IsLoginAuthProperty(string? propertyName)
    {
        return propertyName is nameof(MainViewModel.IsSignUpMode)
            or nameof(MainViewModel.IsSignInMode)
            or nameof(MainViewModel.AuthEmail)
            or nameof(MainViewModel.AuthPassword)
            or nameof(MainViewModel.AuthConfirmPassword)
            or nameof(MainViewModel.AuthPanelTitle)
            or nameof(MainViewModel.AuthPanelSubtitle)
            or nameof(MainViewModel.AuthPrimaryButtonText)
            or nameof(MainViewModel.AuthSignInButtonText)
            or nameof(MainViewModel.AuthSignUpButtonText)
            or nameof(MainViewModel.GoogleAuthButtonText)
            or nameof(MainViewModel.VerificationResendButtonText)
            or nameof(MainViewModel.AuthStatus)
            or nameof(MainViewModel.IsAuthReady)
            or nameof(MainViewModel.IsGoogleAuthButtonEnabled)
            or nameof(MainViewModel.CanResendVerification);
    }

    /// <summary>
    /// Runs the command only when CanExecute(null) allows it; exceptions are swallowed.
    /// </summary>
    private static void ExecuteCommand(System.Windows.Input.ICommand command)
    {
        try
        {
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }
        catch
        {
            // The native command reports authentication failures in its status line.
        }
    }

    /// <summary>
    /// The path after the host is base64url-encoded JSON. '-' and '_' are mapped back to '+' and
    /// '/', and '=' padding is added up to a multiple of 4: a length of 10 gets (4 - 2) % 4 = 2
    /// characters, and a length of 8 gets none. Any failure gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> DecodeLoginPayload(Uri uri)
    {
        try
        {
            var encoded = uri.AbsolutePath.Trim('/');
            if (string.IsNullOrWhiteSpace(encoded))
            {
                return new Dictionary<string, string>();
            }
            encoded = encoded.Replace('-', '+').Replace('_', '/');
            encoded = encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=');
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                ?? new Dictionary<string, string>();
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Reads the URL by reflection, trying Url, Uri, Address, then Request.Url, and returns the
    /// first non-blank value. If none is found it returns an empty string, which fails the prefix
    /// check, so the navigation continues.
    /// </summary>
    private static string GetNavigationUrl(object eventArgs)
    {
        try
        {
            var type = eventArgs.GetType();
            foreach (var propertyName in new[] { "Url", "Uri", "Address", "Request" })
            {
                var value = type.GetProperty(propertyName)?.GetValue(eventArgs);
                if (value == null)
                {
                    continue;
                }
                if (propertyName == "Request")
                {
                    var requestUrl = value.GetType().GetProperty("Url")?.GetValue(value)?.ToString();
                    if (!string.IsNullOrWhiteSpace(requestUrl))
                    {
                        return requestUrl;
                    }
                    continue;
                }
                var text = value.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }
        catch
        {
            // Different CEF bindings expose only the properties they support.
        }
        return string.Empty;
    }

    /// <summary>
    /// Sets the first writable bool property, Cancel and then Handled, to true, and stops after
    /// one.
    /// </summary>
    private static void TryCancelNavigation(object eventArgs)
    {
        try
        {
            var type = eventArgs.GetType();
            foreach (var propertyName in new[] { "Cancel", "Handled" })
            {
                var property = type.GetProperty(propertyName);
                if (property?.CanWrite == true && property.PropertyType == typeof(bool))
                {
                    property.SetValue(eventArgs, true);
                    break;
                }
            }
        }
        catch
        {
        }
    }
}
