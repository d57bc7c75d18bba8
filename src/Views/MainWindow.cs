using System;
using System.Linq;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Controls.Shapes;
using Avalonia.Collections;
using System.Net;
using Melsavio.ViewModels;
using Melsavio.Controls;

namespace Melsavio.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the complete login document as one string. The video and logo URLs are
        /// HTML-encoded before they go into src attributes, but initialStateJson is inserted
        /// unchanged as the script's initial `state` object, so it must already be a valid
        /// JavaScript object literal. LoginCardWidth, CompactLoginSideMargin and
        /// CompactLoginMaxWidth are also inserted into the CSS and script, so changing them moves
        /// both the card layout and the compact breakpoint.
        /// </summary>
        private static string BuildLoginAuthHtml(string videoUrl, string logoUrl, string initialStateJson, bool isDevelopmentBuild)
        {
            var escapedVideoUrl = WebUtility.HtmlEncode(videoUrl);
            var escapedLogoUrl = WebUtility.HtmlEncode(logoUrl);
            // In non-development builds the badge is an empty string, so the brand lockup holds
            // only the logo.
            var devBuildBadge = isDevelopmentBuild
                ? "<span class=\"dev-build-badge\">" + WebUtility.HtmlEncode("DEV BUILD") + "</span>"
                : string.Empty;
            return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <style>
    @font-face {
      font-family: 'Melsavio Korean';
      src: url('Assets/fonts/NotoSansCJKkr-Regular.otf') format('opentype');
      font-weight: 100 900;
    }
    @font-face {
      font-family: 'Manrope';
      src: url('Assets/fonts/Manrope-Regular.ttf') format('truetype');
      font-weight: 400;
    }
    @font-face {
      font-family: 'Manrope';
      src: url('Assets/fonts/Manrope-SemiBold.ttf') format('truetype');
      font-weight: 600;
    }
    @font-face {
      font-family: 'Manrope';
      src: url('Assets/fonts/Manrope-Bold.ttf') format('truetype');
      font-weight: 700;
    }
    :root {
      color-scheme: dark;
      font-family: Manrope, 'Melsavio Korean', 'Malgun Gothic', system-ui, sans-serif;
      background: #05060F;
      color: #D8ECF8;
    }
    * { box-sizing: border-box; }
    html, body {
      margin: 0;
      width: 100%;
      height: 100%;
      overflow: hidden;
      background: #05060F;
    }
    #bg {
      position:fixed;
      inset:0;
      width:100vw;
      height:100vh;
      object-fit:cover;
      background:#05060F;
      filter: brightness(.86) saturate(.94);
    }
    .wash {
      position: fixed;
      inset: 0;
      background: rgba(5, 6, 15, .68);
      pointer-events: none;
    }
    .screen {
      position: relative;
      z-index: 1;
      min-height: 100vh;
      display: grid;
      grid-template-columns: minmax(420px, 1fr) auto;
      column-gap: 0;
    }
    .brand-zone {
      min-height: 100vh;
      display: grid;
      place-items: center;
      padding: 56px 48px 56px 72px;
    }
    .brand-lockup {
      display: grid;
      justify-items: center;
      gap: 12px;
    }
    .brand-zone img {
      width: 360px;
      max-width: min(52vw, 360px);
      height: auto;
      display: block;
    }
    .dev-build-badge {
      display: inline-flex;
      align-items: center;
      min-height: 24px;
      padding: 3px 9px;
      border: 1px solid #7BC4F2;
      border-radius: 5px;
      background: rgba(19, 34, 53, .90);
      color: #7BC4F2;
      font-size: 10px;
      font-weight: 700;
      letter-spacing: .12em;
      line-height: 1;
    }
    .card {
      width: {{LoginCardWidth}}px;
      align-self: center;
      justify-self: end;
      margin: 56px 72px 56px 24px;
      padding: 22px;
      border: 1px solid rgba(90, 115, 151, .98);
      border-radius: 14px;
      background: rgba(5, 6, 15, .25); /* compact: keep in lockstep with the Avalonia hit-overlay heights */
      backdrop-filter: blur(36px) saturate(.9);
      -webkit-backdrop-filter: blur(36px) saturate(.9);
      box-shadow: 0 6px 30px rgba(5, 6, 15, .30), inset 0 1px 0 rgba(199, 211, 234, .08);
    }
    @supports not ((backdrop-filter: blur(1px)) or (-webkit-backdrop-filter: blur(1px))) {
      .card { background: rgba(5, 6, 15, .88); }
    }
    h1 {
      margin: 0 0 6px 0;
      font-size: 24px;
      line-height: 1.2;
      font-weight: 700;
      color: #f5fbff;
    }
    .subtitle {
      margin: 0 0 10px 0;
      color: #9EABC0;
      font-size: 15px;
      line-height: 1.45;
      font-weight: 500;
    }
    .tabs {
      display: grid;
      grid-template-columns: 1fr 1fr;
      gap: 4px;
      padding: 4px;
      margin-bottom: 12px;
      border-radius: 999px;
      background: rgba(7, 10, 17, .62);
    }
    button {
      font: inherit;
      border: 0;
      color: inherit;
      cursor: pointer;
    }
    .tab {
      min-height: 40px;
      border-radius: 999px;
      background: transparent;
      color: #AAB5C8;
      font-size: 15px;
      font-weight: 600;
    }
    .tab.active {
      color: #F5FBFF;
      background: #162235;
      outline: 1px solid rgba(186, 215, 247, .28);
      box-shadow: inset 0 1px 0 rgba(199, 211, 234, .08);
    }
    .fields {
      display: grid;
      gap: 16px;
      margin-bottom: 12px;
    }
    label {
      display: grid;
      gap: 6px;
      color: #9EABC0;
      font-size: 12px;
      line-height: 1;
      font-weight: 700;
      letter-spacing: 0;
      text-transform: uppercase;
    }
    input {
      width: 100%;
      height: 48px;
      border: 1px solid #2A3850;
      border-radius: 8px;
      background: rgba(13, 17, 26, .96);
      color: #EEF6FF;
      padding: 0 12px;
      font: 500 15px/1 Manrope, system-ui, sans-serif;
      outline: none;
      /* Avalonia owns the real input surface, focus ring, selection, and caret. Keep this
         layout placeholder hidden so the two rendering layers can never double-paint. */
      visibility: hidden;
    }
    input::placeholder { color: #8D96A5; }
    input:focus {
      border-color: rgba(182, 217, 252, .62);
      box-shadow: 0 0 0 3px rgba(182, 217, 252, .10);
    }
    .actions {
      display: grid;
      gap: 10px;
    }
    .primary,
    .secondary {
      width: 100%;
      min-height: 48px;
      border-radius: 6px;
      font-size: 15px;
      font-weight: 600;
    }
    .primary {
      background: #333D50;
      color: #FFFFFF;
    }
    .primary:hover:not(:disabled) { background: #3C475D; }
    .secondary {
      background: rgba(7, 10, 17, .20);
      color: #D8ECF8;
      border: 1px solid rgba(186, 215, 247, .24);
    }
    .secondary:hover:not(:disabled) { background: rgba(186, 215, 247, .08); }
    button:disabled {
      cursor: default;
      opacity: .56;
    }
    .forgot {
      justify-self: stretch;
      color: #B6D9FC;
      background: transparent;
      min-height: 30px;
      font-size: 13px;
      font-weight: 500;
    }
    .forgot:hover:not(:disabled) { color: #E1F2FF; }
    .account-links {
      display: grid;
      grid-template-columns: 1fr;
      min-height: 30px;
      align-items: center;
    }
    .status {
      margin: 0;
      height: 64px;
      min-height: 64px;
      overflow: hidden;
      color: #AAB5C8;
      font-size: 14px;
      line-height: 1.45;
      font-weight: 500;
    }
    body.signup .signin-only { display: none; }
    body:not(.signup) .signup-only { display: none; }
    body.compact .screen { grid-template-columns: minmax(0, 1fr); }
    body.compact .brand-zone { display: none; }
    body.compact .card {
      justify-self: center;
      width: min({{LoginCardWidth}}px, calc(100vw - 40px));
      margin: 40px {{CompactLoginSideMargin}}px;
    }
  </style>
</head>
<body>
  <video id="bg" autoplay muted loop playsinline preload="auto" src="{{escapedVideoUrl}}"></video>
  <div class="wash"></div>
  <main class="screen">
    <section class="brand-zone" aria-hidden="true">
      <div class="brand-lockup">
        <img src="{{escapedLogoUrl}}" alt="">
        {{devBuildBadge}}
      </div>
    </section>
    <section class="card" aria-label="Melsavio account">
      <h1 id="title">Welcome back</h1>
      <p id="subtitle" class="subtitle">Sign in to continue your career and live flight session.</p>
      <div class="tabs">
        <button id="tabSignIn" class="tab active" type="button">Sign in</button>
        <button id="tabSignUp" class="tab" type="button">Create account</button>
      </div>
      <div class="fields">
        <label><span id="emailLabel">Email</span>
          <input id="email" autocomplete="email" inputmode="email" placeholder="you@example.com">
        </label>
        <label><span id="passwordLabel">Password</span>
          <input id="password" autocomplete="current-password" type="password" placeholder="Password">
        </label>
        <label class="signup-only"><span id="confirmLabel">Confirm password</span>
          <input id="confirmPassword" autocomplete="new-password" type="password" placeholder="Repeat password">
        </label>
      </div>
      <div class="actions">
        <button id="primary" class="primary" type="button">Sign in</button>
        <button id="google" class="secondary" type="button">Continue with Google</button>
        <div class="account-links signup-only">
          <button id="resend" class="forgot" type="button">Resend verification</button>
        </div>
        <div class="account-links signin-only">
          <button id="forgot" class="forgot" type="button">Reset password</button>
        </div>
        <p id="status" class="status"></p>
      </div>
    </section>
  </main>
  <script>
    let state = {{initialStateJson}};
    // The HTML is written before Avalonia measures the window. Use the first Chromium
    // viewport until the native bridge delivers the measured layout.
    state.isCompact = window.innerWidth <= {{CompactLoginMaxWidth}};

    const els = {
      title: document.getElementById('title'),
      subtitle: document.getElementById('subtitle'),
      tabSignIn: document.getElementById('tabSignIn'),
      tabSignUp: document.getElementById('tabSignUp'),
      email: document.getElementById('email'),
      password: document.getElementById('password'),
      confirmPassword: document.getElementById('confirmPassword'),
      primary: document.getElementById('primary'),
      google: document.getElementById('google'),
      resend: document.getElementById('resend'),
      forgot: document.getElementById('forgot'),
      status: document.getElementById('status')
    };

    function encodePayload(payload) {
      const bytes = new TextEncoder().encode(JSON.stringify(payload || {}));
      let binary = '';
      bytes.forEach(b => binary += String.fromCharCode(b));
      return btoa(binary).replace(/\+/g, '-').replace(/\//g, '_').replace(/=+$/g, '');
    }

    function send(action, payload) {
      window.location.href = `melsavio-auth://${action}/${encodePayload(payload)}`;
    }

    function currentMode() {
      return state.isSignUpMode ? 'signup' : 'signin';
    }

    function setMode(mode, notify) {
      const signUp = mode === 'signup';
      if (state.isSignUpMode !== signUp) {
        els.password.value = '';
        els.confirmPassword.value = '';
      }
      state.isSignUpMode = signUp;
      render();
      if (notify) send('mode', { mode });
    }

    function updateInputFromState(input, value) {
      if (document.activeElement !== input)
        input.value = value || '';
    }

    function render(preserveInputs) {
      document.body.classList.toggle('compact', !!state.isCompact);
      const t = text => (state.labels && state.labels[text]) || text;
      document.documentElement.lang = state.language || 'en';
      document.querySelector('.card').setAttribute('aria-label', t('Melsavio account'));
      els.tabSignIn.textContent = t('Sign in');
      els.tabSignUp.textContent = t('Create account');
      document.getElementById('emailLabel').textContent = t('Email');
      document.getElementById('passwordLabel').textContent = t('Password');
      document.getElementById('confirmLabel').textContent = t('Confirm password');
      els.password.placeholder = t('Password');
      els.confirmPassword.placeholder = t('Repeat password');
      els.forgot.textContent = t('Reset password');
      const signUp = !!state.isSignUpMode;
      document.body.classList.toggle('signup', signUp);
      els.title.textContent = state.authPanelTitle || (signUp ? 'Create your Melsavio account' : 'Welcome back');
      els.subtitle.textContent = state.authPanelSubtitle || (signUp ? 'Start your airline career and join the live map.' : 'Sign in to continue your career and live flight session.');
      els.tabSignIn.classList.toggle('active', !signUp);
      els.tabSignUp.classList.toggle('active', signUp);
      els.primary.textContent = state.authPrimaryButtonText || (signUp ? 'Create account' : 'Sign in');
      els.google.textContent = state.googleAuthButtonText || (signUp ? 'Create account with Google' : 'Continue with Google');
      els.resend.textContent = state.resendVerificationButtonText || 'Resend verification';
      els.status.textContent = state.authStatus || '';
      els.primary.disabled = !state.isAuthReady;
      els.google.disabled = !state.isGoogleAuthButtonEnabled;
      els.resend.disabled = !state.canResendVerification;
      els.forgot.disabled = !state.isAuthReady;
      if (!preserveInputs) {
        updateInputFromState(els.email, state.authEmail);
        updateInputFromState(els.password, state.authPassword);
        updateInputFromState(els.confirmPassword, state.authConfirmPassword);
      }
    }

    window.melsavioSetState = function(next, preserveInputs) {
      state = { ...state, ...(next || {}) };
      render(preserveInputs);
    };

    els.tabSignIn.addEventListener('click', () => setMode('signin', true));
    els.tabSignUp.addEventListener('click', () => setMode('signup', true));
    els.primary.addEventListener('click', () => {
      const payload = {
        email: els.email.value,
        password: els.password.value,
        confirmPassword: els.confirmPassword.value
      };
      send(currentMode(), payload);
    });
    els.google.addEventListener('click', () => send('google', { mode: currentMode() }));
    els.resend.addEventListener('click', () => send('resend', {
      email: els.email.value,
      password: els.password.value
    }));
    els.forgot.addEventListener('click', () => send('forgot', { email: els.email.value }));

    const video = document.getElementById('bg');
    let loginExperienceActive = true;
    function play() {
      if (!loginExperienceActive) return;
      video.muted = true;
      video.volume = 0;
      const attempt = video.play();
      if (attempt && attempt.catch) {
        attempt.catch(() => {
          if (loginExperienceActive) setTimeout(play, 250);
        });
      }
    }
    window.melsavioSetActive = active => {
      loginExperienceActive = !!active;
      if (loginExperienceActive) play();
      else video.pause();
    };
    video.addEventListener('ended', () => { video.currentTime = 0; play(); });
    video.addEventListener('canplay', play);
    window.addEventListener('load', play);
    setTimeout(play, 50);
    render();
  </script>
</body>
</html>
""";
        }

        /// <summary>
        /// Routes window-level keys. Escape closes the milestone reveal only while it is visible.
        /// F8 and F9 open previews only when the view model reports a debug build, and otherwise
        /// fall through unhandled.
        /// </summary>
        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Incremented before any key check, so every key, including Escape and F8, counts as
            // an interaction that invalidates a queued weekly-events preview.
            _weeklyEventsInteractionVersion++;

            if (e.Key == Key.Escape)
            {
                var milestoneVm = DataContext as MainViewModel;
                if (milestoneVm?.IsMilestoneRevealVisible == true)
                {
                    MilestoneOverlay.RequestDismiss();
                    e.Handled = true;
                    return;
                }
            }

            if (e.Key == Key.F8)
            {
                var vm = DataContext as MainViewModel;
                if (vm?.IsDebugBuild == true)
                {
                    // Holding Shift passes 3 instead of 1.
                    vm.ShowWeeklyEventsPreview(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 3 : 1);
                    e.Handled = true;
                    return;
                }
            }

            if (e.Key == Key.F9)
            {
                var vm = DataContext as MainViewModel;
                if (vm?.IsDebugBuild == true)
                {
                    // Unlike the F8 branch, this does not set Handled, so the key keeps routing
                    // after the preview opens.
                    vm.ShowLevelUpPreview();
                }
            }
        }

        /// <summary>
        /// Captures the current interaction version and view model, then defers the work to
        /// Background priority. If any key was pressed in the meantime, the callback exits. The
        /// host is taken at queue time, so a later DataContext change does not redirect it.
        /// </summary>
        private void QueueWeeklyEventsPreview()
        {
            int interaction = _weeklyEventsInteractionVersion;
            MainViewModel? host = DataContext as MainViewModel;
            Dispatcher.UIThread.Post(() =>
            {
                // For example, queued at version 4, then a key press raises the counter to 5: the
                // callback sees 4 != 5 and shows nothing.
                if (interaction != _weeklyEventsInteractionVersion || host is null)
                    return;
                // The returned task is discarded. The lambda lets the async work re-check later
                // whether a key press has made it stale.
                _ = host.TryShowWeeklyEventsAsync(() => interaction == _weeklyEventsInteractionVersion);
                host.ShowWeeklyEventsPreview();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Handles left-button presses on the custom title bar; other buttons are ignored. The
        /// double-click check runs before BeginMoveDrag, so the second click of a double-click
        /// maximizes or restores instead of starting a drag.
        /// </summary>
        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }

            if (e.ClickCount == 2)
            {
                ToggleWindowMaximize();
                e.Handled = true;
                return;
            }

            BeginMoveDrag(e);
        }

        private void OnWindowMinimizeClick(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnWindowMaximizeClick(object? sender, RoutedEventArgs e)
        {
            ToggleWindowMaximize();
        }

        private void OnWindowCloseClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Maximizes from any non-maximized state. From maximized it returns to Normal and
        /// schedules placement passes tagged with this toggle's generation.
        /// </summary>
        private void ToggleWindowMaximize()
        {
            // Incremented on both branches, so maximizing again also invalidates placement passes
            // queued by an earlier restore.
            int generation = ++_windowRestoreGeneration;
            if (WindowState != WindowState.Maximized)
            {
                WindowState = WindowState.Maximized;
                return;
            }

            // A newer toggle cancels a stale placement pass.
            WindowState = WindowState.Normal;
            QueueWindowedPlacement(generation);
        }

        /// <summary>
        /// Schedules two placement attempts for the same generation: one as soon as the dispatcher
        /// reaches Background work, and one about 300 ms later. Both can run for a single restore,
        /// so RestoreOrClampWindow is called twice unless something makes the generation stale.
        /// </summary>
        private void QueueWindowedPlacement(int generation)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                ApplyWindowedPlacement(generation), Avalonia.Threading.DispatcherPriority.Background);

            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
                ApplyWindowedPlacement(generation), TimeSpan.FromMilliseconds(300),
                Avalonia.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Runs a placement pass only if no newer toggle happened and the window is still Normal.
        /// For example, a restore at generation 7 queues two passes; if the user maximizes within
        /// 300 ms the generation becomes 8, and both passes return without moving the window.
        /// </summary>
        private void ApplyWindowedPlacement(int generation)
        {
            if (generation != _windowRestoreGeneration || WindowState != WindowState.Normal)
            {
                return;
            }

            try
            {
                RestoreOrClampWindow();
            }
            catch (Exception)
            {
                // Never let a placement mis-measurement become an exception on the UI thread.
            }
        }

        /// <summary>
        /// Any press on the scrim closes the admin blade. The event is not marked handled.
        /// </summary>
        private void OnAdminScrimPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.IsAdminBladeOpen = false;
            }
        }
        /// <summary>
        /// Stops both animation timers and empties all three confetti canvases and the shared
        /// particle list. The null-conditional calls cover timers never created and canvases
        /// missing from the visual tree, so this can be called at any time.
        /// </summary>
        private void StopCelebration()
        {
            _reelTimer?.Stop();
            _confettiTimer?.Stop();
            var canvas = this.FindControl<Canvas>("ConfettiCanvas");
            canvas?.Children.Clear();
            var hireCanvas = this.FindControl<Canvas>("HireConfettiCanvas");
            hireCanvas?.Children.Clear();
            var globalCanvas = this.FindControl<Canvas>("GlobalConfettiCanvas");
            globalCanvas?.Children.Clear();
            _confetti.Clear();
        }
        /// <summary>
        /// Animates the old rank out and the new one in on one elapsed-time timeline. From 0 to
        /// 1000 ms nothing moves. From 1000 to 1380 ms the old text drops to Y = -50. At 1500 ms a
        /// single confetti burst fires. From 1500 to 2140 ms the new text rises from ReelHeight to
        /// 0 with a slight overshoot. If either TextBlock is missing, nothing is animated.
        /// </summary>
        private void PlayRankReel()
        {
            var oldText = this.FindControl<TextBlock>("OldRankText");
            var newText = this.FindControl<TextBlock>("NewRankText");
            if (oldText is null || newText is null)
            {
                return;
            }

            var ttOld = new TranslateTransform { Y = 0 };
            var ttNew = new TranslateTransform { Y = ReelHeight };
            oldText.RenderTransform = ttOld;
            newText.RenderTransform = ttNew;

            // Stops a reel already running, so two tick handlers never drive the rank texts at
            // once.
            _reelTimer?.Stop();
            // Wall clock — not DispatcherTimer accumulation — decides when the reel is over.
            // DispatcherTimer.Interval only guarantees a MINIMUM.
            var sw = Stopwatch.StartNew();
            bool confettiFired = false;

            // 16 ms aims for about 60 ticks per second; the positions come from the stopwatch, not
            // from a tick count.
            _reelTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _reelTimer.Tick += (_, _) =>
            {
                double ms = sw.Elapsed.TotalMilliseconds;

                if (ms >= 1000)
                {
                    // accelerating drop of the old rank
                    double s = Math.Min(1, (ms - 1000) / 380);
                    // Cubic ease-in: at ms = 1190, s = 0.5 and Y = -50 * 0.125 = -6.25. From 1380
                    // ms on, s stays at 1 and Y stays at -50.
                    ttOld.Y = -50 * (s * s * s);
                }

                if (!confettiFired && ms >= 1500)
                {
                    // Set before bursting so later ticks past 1500 ms never start a second burst.
                    confettiFired = true;
                    BurstConfetti("ConfettiCanvas", "LevelUpCard");
                }

                if (ms >= 1500)
                {
                    double s = Math.Min(1, (ms - 1500) / 640);
                    // At ms = 1820, s = 0.5, and BackEaseOut gives about 1.0877, so Y is about
                    // -0.088 * ReelHeight. The new rank briefly passes its rest position before
                    // settling at 0.
                    ttNew.Y = ReelHeight - ReelHeight * BackEaseOut(s);
                }

                // Pins the exact end positions and stops the timer, so no further ticks recompute
                // the same values.
                if (ms >= 2140)
                {
                    ttOld.Y = -50;
                    ttNew.Y = 0;
                    _reelTimer?.Stop();
                }
            };
            _reelTimer.Start();
        }

        /// <summary>
        /// Back ease-out for x in [0, 1]. It returns 0 at x = 0 (1 - 2.70158 + 1.70158) and 1 at x
        /// = 1, and exceeds 1 in between, which gives the overshoot. The 2.70158 coefficient is
        /// 1.70158 + 1.
        /// </summary>
        private static double BackEaseOut(double x)
        {
            double p = x - 1;
            return 1 + 2.70158 * (p * p * p) + 1.70158 * (p * p);
        }

        /// <summary>
        /// Spawns 90 confetti pieces on the named canvas and runs their physics on _confettiTimer.
        /// The particle list is shared across canvases, so a new burst anywhere discards the
        /// particles of any previous burst.
        /// </summary>
        private void BurstConfetti(string canvasName = "ConfettiCanvas", string cardName = "LevelUpCard")
        {
            var canvas = this.FindControl<Canvas>(canvasName);
            if (canvas is null)
            {
                return;
            }
            canvas.Children.Clear();
            _confetti.Clear();

            // Before the canvas has been laid out, its bounds are zero, so the burst falls back to
            // a nominal 1200 x 800 area.
            double w = canvas.Bounds.Width > 0 ? canvas.Bounds.Width : 1200;
            double h = canvas.Bounds.Height > 0 ? canvas.Bounds.Height : 800;
            var rand = new Random();

            // Localize the burst to the owning card once it has been laid out.
            var card = this.FindControl<Border>(cardName);
            // Without a laid-out card, pieces start within a 360-wide band centered horizontally,
            // between 35% and 60% of the canvas height. With a laid-out card, the band spans the
            // card's width and its 25% to 65% height range, with the card bounds used directly as
            // canvas coordinates.
            double burstX = w / 2, burstWidth = 360, burstYTop = h * 0.35, burstYBottom = h * 0.60;
            if (card is not null && card.Bounds.Width > 0)
            {
                burstX = card.Bounds.X + card.Bounds.Width / 2;
                burstWidth = card.Bounds.Width;
                burstYTop = card.Bounds.Y + card.Bounds.Height * 0.25;
                burstYBottom = card.Bounds.Y + card.Bounds.Height * 0.65;
            }

            const int pieceCount = 90;
            for (int i = 0; i < pieceCount; i++)
            {
                var rotate = new RotateTransform(rand.NextDouble() * 360);
                // Random.Next excludes its upper bound, so pieces are 5 to 10 wide and 9 to 16
                // tall, each with a random color from ConfettiColors and a random starting tilt.
                var visual = new Border
                {
                    Width = rand.Next(5, 11),
                    Height = rand.Next(9, 17),
                    Background = new SolidColorBrush(Color.Parse(ConfettiColors[rand.Next(ConfettiColors.Length)])),
                    CornerRadius = new CornerRadius(1.0),
                    RenderTransformOrigin = RelativePoint.Center,
                    RenderTransform = rotate,
                    Opacity = 0.95,
                };

                double originX = burstX + (rand.NextDouble() - 0.5) * burstWidth;
                double originY = burstYTop + rand.NextDouble() * (burstYBottom - burstYTop);

                // Launch angles run from -150° to -30°. Screen Y grows downward, so this is an
                // upward fan. For example, -90° gives Vx = 0 and Vy = -speed. Speeds run from 760
                // to 1460 units per second.
                double angle = (-150 + rand.NextDouble() * 120) * Math.PI / 180.0;
                double speed = 760 + rand.NextDouble() * 700;

                var particle = new ConfettiParticle
                {
                    Visual = visual,
                    Rotate = rotate,
                    X = originX,
                    Y = originY,
                    Vx = Math.Cos(angle) * speed,
                    Vy = Math.Sin(angle) * speed,
                    VRot = (rand.NextDouble() - 0.5) * 520,
                };

                Canvas.SetLeft(visual, particle.X);
                Canvas.SetTop(visual, particle.Y);
                canvas.Children.Add(visual);
                _confetti.Add(particle);
            }

            // Replaces any running physics timer, so only the newest burst moves.
            _confettiTimer?.Stop();
            var sw = Stopwatch.StartNew();
            double last = 0;
            _confettiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _confettiTimer.Tick += (_, _) =>
            {
                // dt comes from the stopwatch, so motion follows real time even when ticks arrive
                // late or unevenly. The first dt is measured from the timer's creation.
                double now = sw.Elapsed.TotalSeconds;
                double dt = now - last;
                last = now;

                // Gravity pulls down at 1000 units/s², so a piece launched at Vy = -1000 reaches
                // its peak after about one second. Drag acts only on Vx: each tick multiplies it
                // by (1 - 0.6 * dt), about 0.99 at 16 ms.
                const double gravity = 1000;
                const double drag = 0.6;
                bool anyVisible = false;

                foreach (var p in _confetti)
                {
                    p.Vy += gravity * dt;
                    p.Vx *= 1 - drag * dt;
                    p.X += p.Vx * dt;
                    p.Y += p.Vy * dt;

                    Canvas.SetLeft(p.Visual, p.X);
                    Canvas.SetTop(p.Visual, p.Y);
                    p.Rotate.Angle += p.VRot * dt;

                    // Only vertical position counts: a piece stays "visible" until its top passes
                    // 24 units below the canvas height, even if it has drifted off a side.
                    if (p.Y < h + 24)
                    {
                        anyVisible = true;
                    }
                }

                // The burst ends once every piece has fallen out, or after 6.5 seconds at most. It
                // clears the canvas captured when the burst started.
                if (!anyVisible || now > 6.5)
                {
                    _confettiTimer?.Stop();
                    canvas.Children.Clear();
                    _confetti.Clear();
                }
            };
            _confettiTimer.Start();
        }
    }
}
