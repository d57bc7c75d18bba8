/*
 * Plays a full-screen video in an embedded web view while the view model's IsCutsceneVisible is
 * true, then tells the view model that playback has finished. Data-context and property changes
 * drive StartCutscene and StopCutscene. Starting writes a small HTML page that points at the video
 * file, navigates the web view to it, and starts a one-second fallback timer. The page ends by
 * navigating to a marker URL; the BeforeNavigate handler catches that URL, cancels the navigation
 * and queues CompleteCutscene. The timer also completes the cutscene after 24 seconds.
 * CompleteCutscene runs CompleteCutsceneCommand only while the flag is still true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Melsavio.Services;
using Melsavio.ViewModels;
using WebViewControl;
namespace Melsavio.Views
{
    public class EmailCutsceneView : UserControl
    {
        /// <summary>
        /// Current view model; its PropertyChanged subscription is moved whenever the data context
        /// changes.
        /// </summary>
        private EmailViewerViewModel? _vm;
        private WebView? _cutsceneWebView;
        private DispatcherTimer? _cutsceneFallbackTimer;
        /// <summary>
        /// Ensures the BeforeNavigate handler is attached only once, however many times the
        /// cutscene is restarted.
        /// </summary>
        private bool _cutsceneLoaded;

        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::WebViewControl.WebView CutsceneWebView;

        public EmailCutsceneView()
        {
            // Passing true loads the XAML and fills CutsceneWebView before any data context
            // arrives.
            InitializeComponent(true);
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // The old view model is unsubscribed first, so it can no longer start or stop playback
            // in this view.
            if (_vm != null)
                _vm.PropertyChanged -= OnVmChanged;

            // Any playback or timer left from the previous data context is halted before the new
            // one is read.
            StopCutscene();
            _vm = DataContext as EmailViewerViewModel;
            if (_vm != null)
                _vm.PropertyChanged += OnVmChanged;

            // No property-change event will fire for a flag that is already true, so playback is
            // started here.
            if (_vm?.IsCutsceneVisible == true)
                StartCutscene();
        }

        private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(EmailViewerViewModel.IsCutsceneVisible))
                return;

            if (_vm?.IsCutsceneVisible == true)
                StartCutscene();
            else
                StopCutscene();
        }

        private void StartCutscene()
        {
            // The lookup result is cached; later starts reuse the same web view.
            _cutsceneWebView ??= this.FindControl<WebView>("CutsceneWebView");
            if (_cutsceneWebView == null || _vm == null)
            {
                // Without a web view or view model nothing can play, so the cutscene completes at
                // once and the flow is not left waiting.
                CompleteCutscene();
                return;
            }

            if (!_cutsceneLoaded)
            {
                _cutsceneLoaded = true;
                _cutsceneWebView.BeforeNavigate += e =>
                {
                    var url = GetNavigationUrl(e);
                    if (!url.Contains("melsavio-cutscene-ended", StringComparison.OrdinalIgnoreCase))
                        return;

                    // The marker URL is not a page to load, so the navigation is cancelled before
                    // the cutscene is closed.
                    TryCancelNavigation(e);
                    // Post queues completion onto the UI thread, because CompleteCutscene touches
                    // the timer and the web view.
                    Dispatcher.UIThread.Post(CompleteCutscene);
                };
            }

            try
            {
                // The video is looked for under AppDomain.CurrentDomain.BaseDirectory first and
                // then under AppContext.BaseDirectory.
                var exeVideoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "Assets", "easter-eggs", "air-koryo-cutscene.webm");
                if (!File.Exists(exeVideoPath))
                {
                    exeVideoPath = Path.Combine(AppContext.BaseDirectory,
                        "Assets", "easter-eggs", "air-koryo-cutscene.webm");
                }
                if (!File.Exists(exeVideoPath))
                {
                    // With no video file there is nothing to show, so the cutscene is skipped.
                    CompleteCutscene();
                    return;
                }

                // The page is rewritten on each start, overwriting any earlier copy, and the web
                // view then loads it from its file URI.
                var htmlPath = Path.Combine(AppPaths.Root, "air-koryo-cutscene.html");
                Directory.CreateDirectory(Path.GetDirectoryName(htmlPath)!);
                File.WriteAllText(htmlPath, BuildCutsceneHtml(new Uri(exeVideoPath).AbsoluteUri), Encoding.UTF8);
                _cutsceneWebView.Address = new Uri(htmlPath).AbsoluteUri;

                // Stopping any earlier timer keeps two fallback timers from running at once.
                _cutsceneFallbackTimer?.Stop();
                var started = DateTime.UtcNow;
                _cutsceneFallbackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _cutsceneFallbackTimer.Tick += (_, _) =>
                {
                    // If the flag was cleared without StopCutscene being called, the timer shuts
                    // itself down on its next tick.
                    if (_vm?.IsCutsceneVisible != true)
                    {
                        StopCutscene();
                        return;
                    }
                    // Example: with the start at 0 s, the tick at about 25 s exceeds 24 s and
                    // forces completion if the video never signalled its end.
                    if (DateTime.UtcNow - started > TimeSpan.FromSeconds(24))
                        CompleteCutscene();
                };
                _cutsceneFallbackTimer.Start();
            }
            catch
            {
                // Any failure in file access, URI building or navigation ends the cutscene rather
                // than leaving it hanging.
                CompleteCutscene();
            }
        }

        private void StopCutscene()
        {
            _cutsceneFallbackTimer?.Stop();
            _cutsceneFallbackTimer = null;
            // Navigating to about:blank unloads the page and stops the video; errors from the web
            // view are ignored so stopping never throws.
            try { if (_cutsceneWebView != null) _cutsceneWebView.Address = "about:blank"; }
            catch { }
        }

        private void CompleteCutscene()
        {
            StopCutscene();
            // The flag check means a second completion, from the timer and the page together, has
            // no effect once the view model has cleared it.
            if (_vm?.IsCutsceneVisible == true)
                _vm.CompleteCutsceneCommand.Execute(null);
        }

        /// <summary>
        /// Reads the target URL from the navigation event args by reflection. It tries Url, Uri and
        /// Address in that order, then the Url property of Request, and returns the first non-blank
        /// text it finds. Missing properties or reflection errors yield an empty string, which
        /// never matches the marker, so the navigation proceeds.
        /// </summary>
        private static string GetNavigationUrl(object? eventArgs)
        {
            if (eventArgs == null)
                return string.Empty;

            try
            {
                var type = eventArgs.GetType();
                foreach (var propertyName in new[] { "Url", "Uri", "Address", "Request" })
                {
                    var value = type.GetProperty(propertyName)?.GetValue(eventArgs);
                    if (value == null)
                        continue;

                    if (propertyName == "Request")
                    {
                        var requestUrl = value.GetType().GetProperty("Url")?.GetValue(value)?.ToString();
                        if (!string.IsNullOrWhiteSpace(requestUrl))
                            return requestUrl;
                        continue;
                    }

                    var text = value.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                        return text;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Sets a writable Cancel property to true if the event args have one; otherwise, or on any
        /// reflection error, it does nothing.
        /// </summary>
        private static void TryCancelNavigation(object? eventArgs)
        {
            try
            {
                var cancelProperty = eventArgs?.GetType().GetProperty("Cancel");
                if (cancelProperty != null && cancelProperty.CanWrite)
                    cancelProperty.SetValue(eventArgs, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The raw string uses $$, so single braces in the CSS and script stay literal and only
        /// {{encodedUrl}} is replaced. The page tries to play with sound after 50 ms, on load and
        /// on canplay, retrying a rejected play() up to 20 times at 250 ms intervals. Ending or an
        /// error navigates to the marker URL. If no media has loaded after 8 seconds, it finishes
        /// as well. The done flag makes sure the marker is navigated to only once.
        /// </summary>
        private static string BuildCutsceneHtml(string videoUrl)
        {
            var encodedUrl = WebUtility.HtmlEncode(videoUrl);
            return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <style>
    html, body { margin:0; width:100%; height:100%; overflow:hidden; background:#05060F; }
    body { display:flex; align-items:center; justify-content:center; }
    video { width:100vw; height:100vh; object-fit:cover; background:#05060F; }
  </style>
</head>
<body>
  <video id="cutscene" autoplay playsinline preload="auto" src="{{encodedUrl}}"></video>
  <script>
    const video = document.getElementById('cutscene');
    let done = false;
    let attempts = 0;

    function finish() {
      if (done) return;
      done = true;
      window.location.href = 'https://melsavio.local/melsavio-cutscene-ended';
    }

    function play() {
      video.muted = false;
      video.volume = 1;
      const attempt = video.play();
      if (attempt && attempt.catch) {
        attempt.catch(() => {
          if (++attempts < 20) setTimeout(play, 250);
        });
      }
    }

    video.addEventListener('ended', finish);
    video.addEventListener('error', finish);
    video.addEventListener('canplay', play);
    window.addEventListener('load', play);
    setTimeout(play, 50);
    setTimeout(() => { if (!video.duration && video.readyState === 0) finish(); }, 8000);
  </script>
</body>
</html>
""";
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }

            var nameScope = this.FindNameScope();
            CutsceneWebView = nameScope?.Find<global::WebViewControl.WebView>("CutsceneWebView");
        }
    }
}
