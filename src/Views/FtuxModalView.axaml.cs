/*
 * Hosts a first-run guide in an embedded web view that loads a bundled local HTML page once the
 * control is attached and its DataContext is a FtuxViewModel. The page reports "ready" through a
 * web message, and a 15-second timer switches to the fallback panel if that message never arrives.
 * After that, model, integration-list and localization changes raise a revision counter, and a
 * single publish loop pushes bridge snapshots into the page by script until it catches up. A 250
 * ms timer also sends preview playback progress. Detaching, a DataContext change or a retry tears
 * everything down through Disconnect before reconnecting.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Melsavio.Services;
using Melsavio.ViewModels;

namespace Melsavio.Views
{
    public partial class FtuxModalView : UserControl
    {
        private FtuxViewModel? _observed;
        private FtuxWebBridge? _bridge;
        private NativeWebView? _web;
        private DispatcherTimer? _loadTimeout;
        private DispatcherTimer? _playbackTimer;
        /// <summary>
        /// _ready is set only by the page's ready message and cleared by Disconnect, and
        /// _publishing keeps at most one PublishSnapshot loop running.
        /// </summary>
        private bool _attached, _ready, _publishing;
        /// <summary>
        /// Raised on every snapshot request, even before ready, so a running publish loop can tell
        /// that state changed after it sent.
        /// </summary>
        private int _revision;
        private readonly Uri _document = new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "ftux", "index.html"));
        private readonly Func<NativeWebView> _createRenderer;

        public FtuxModalView() : this(() => new FtuxNativeWebView())
        {
        }

        /// <summary>
        /// The public constructor passes the focus-tolerant nested subclass here.
        /// </summary>
        internal FtuxModalView(Func<NativeWebView> createRenderer)
        {
            _createRenderer = createRenderer;
            InitializeComponent();
            LocalizeFallback();
            SizeChanged += (_, _) => ResizeRenderer();
            DataContextChanged += (_, _) => Observe();
            // Observe is wired to both events but only proceeds once attached.
            AttachedToVisualTree += (_, _) => { _attached = true; Observe(); };
            DetachedFromVisualTree += (_, _) => { _attached = false; Disconnect(); };
        }

        private void ResizeRenderer()
        {
            // For example, Bounds of 700x600 give a viewport of 724x670 and a margin of 34, so the
            // frame becomes 666 wide and min(682, 546) = 546 high; the 700 cap applies only to
            // viewports of at least 1600x900.
            double width = Bounds.Width + 24, height = Bounds.Height + 70;
            int margin = width <= 620 ? 24 : width <= 800 ? 34 : 64;
            WebViewFrame.Width = Math.Max(1, Math.Min(880, Bounds.Width - margin));
            WebViewFrame.Height = Math.Max(1, Math.Min(width >= 1600 && height >= 900 ? 700 : 682, Bounds.Height - 54));
            if (_bridge != null) { _bridge.ViewportWidth = width; _bridge.ViewportHeight = height; }
            QueueSnapshot();
        }

        private void Observe()
        {
            if (!_attached) return;
            // The same model is skipped only while its renderer exists, so a torn-down model can
            // reconnect.
            if (ReferenceEquals(_observed, DataContext) && _web != null) return;
            // Disconnecting first detaches the previous model's handlers so they are never
            // attached twice.
            Disconnect();
            if (DataContext is not FtuxViewModel model) return;
            _observed = model;
            _bridge = new FtuxWebBridge(model);
            // The bridge gets its viewport size before any snapshot; the snapshot queued here only
            // bumps the revision because _ready is still false.
            ResizeRenderer();
            model.PropertyChanged += OnStateChanged;
            model.PmdgIntegrations.CollectionChanged += OnIntegrationsChanged;
            LocalizationService.Instance.PropertyChanged += OnStateChanged;
            StartRenderer();
        }

        private void StartRenderer()
        {
            try { StartRendererCore(); }
            catch (Exception) { ShowFallback(); }
        }

        private void StartRendererCore()
        {
            RendererFallback.IsVisible = false;
            if (!File.Exists(_document.LocalPath)) { RendererFallback.IsVisible = true; return; }
            var web = _createRenderer(); web.Background = Avalonia.Media.Brushes.Transparent; _web = web;
            web.EnvironmentRequested += MelsavioWebViewEnvironment.Configure;
            // Only the exact bundled file URI may load; every other navigation is cancelled and
            // popups are swallowed.
            web.NavigationStarted += (_, args) => { if (args.Request != _document) args.Cancel = true; };
            web.NewWindowRequested += (_, args) => args.Handled = true;
            web.WebMessageReceived += OnMessage;
            WebViewSlot.Children.Add(web);
            // If Navigate throws, it returns before any timer is created.
            try { web.Navigate(_document); }
            catch { ShowFallback(); return; }
            _loadTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            // The timer fires once and shows the fallback only if ready never arrived.
            _loadTimeout.Tick += (_, _) => { _loadTimeout?.Stop(); if (!_ready) ShowFallback(); };
            _loadTimeout.Start();
            _playbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _playbackTimer.Tick += async (_, _) => {
                // Progress is sent as {position, duration} only while ready and playing, and
                // script errors are ignored.
                if (!_ready || _web == null) return; var model = _observed; if (model == null || !model.IsPreviewPlaying) return;
                try { await _web.InvokeScript("window.melsavioPlayback(" + JsonSerializer.Serialize(new { position = model.PreviewPositionSeconds, duration = model.PreviewDurationSeconds }) + ");"); } catch { }
            };
            _playbackTimer.Start();
        }

        private void ShowFallback()
        {
            if (_web != null) _web.IsVisible = false;
            RendererFallback.IsVisible = true;
        }

        private void RetryRenderer(object? sender, RoutedEventArgs e)
        {
            // Disconnect nulls _web, so Observe's same-model shortcut cannot skip the
            // reconnection.
            Disconnect();
            Observe();
        }

        private async void OnMessage(object? sender, WebMessageReceivedEventArgs e)
        {
            // Messages from a replaced renderer, and messages that are empty or longer than 512
            // characters, are dropped.
            if (!ReferenceEquals(sender, _web) || _bridge == null || string.IsNullOrEmpty(e.Body) || e.Body.Length > 512) return;
            try
            {
                using var document = JsonDocument.Parse(e.Body);
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("type", out var m) && m.ValueKind == JsonValueKind.String && m.GetString() == "ready")
                {
                    _ready = true; _loadTimeout?.Stop(); RendererFallback.IsVisible = false; if (_web != null) { _web.IsVisible = true; _web.Focus(); }
                }
                else if (_ready) await _bridge.HandleAsync(e.Body);
                // This queues a snapshot after every handled message so the page reflects whatever
                // the bridge changed.
                QueueSnapshot();
            }
            catch (JsonException) { }
            catch (Exception) { QueueSnapshot(); }
        }

        private void LocalizeFallback()
        {
            var localization = LocalizationService.Instance;
            FallbackTitle.Text = localization.Translate("Getting started could not load.");
            FallbackDescription.Text = localization.Translate("Try again, or reopen the guide from Settings.");
            FallbackClose.Content = localization.Translate("Close");
            FallbackRetry.Content = localization.Translate("Try again");
        }

        private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A language change also retranslates the fallback texts.
            if (sender is LocalizationService) LocalizeFallback();
            QueueSnapshot();
        }
        private void OnIntegrationsChanged(object? sender, NotifyCollectionChangedEventArgs e) => QueueSnapshot();
        private void QueueSnapshot()
        {
            _revision++;
            if (!_ready || _publishing) return;
            // Posting defers publishing to the UI thread.
            Dispatcher.UIThread.Post(async () => await PublishSnapshot());
        }
        private async Task PublishSnapshot()
        {
            if (!_ready || _publishing || _web == null || _bridge == null) return;
            _publishing = true;
            var web = _web;
            try
            {
                int sent;
                do
                {
                    sent = _revision;
                    await web.InvokeScript("window.melsavioUpdate(" + _bridge.Snapshot() + ");");
                } while (ReferenceEquals(web, _web) && _ready && sent != _revision);
            }
            catch (Exception) { if (ReferenceEquals(web, _web)) ShowFallback(); }
            finally { _publishing = false; }
        }
        private void Disconnect()
        {
            _ready = false; _loadTimeout?.Stop(); _loadTimeout = null; _playbackTimer?.Stop(); _playbackTimer = null;
            // Any running preview is stopped when the guide disconnects.
            if (_observed != null) { _observed.PropertyChanged -= OnStateChanged; _observed.PmdgIntegrations.CollectionChanged -= OnIntegrationsChanged; _observed.StopPreview(); }
            LocalizationService.Instance.PropertyChanged -= OnStateChanged;
            if (_web != null) _web.WebMessageReceived -= OnMessage;
            // Clearing the slot removes the web view from the layout, so the next
            // StartRendererCore adds a fresh one.
            _web = null; _bridge = null; _observed = null; WebViewSlot.Children.Clear();
        }

        private sealed class FtuxNativeWebView : NativeWebView
        {
            protected override void OnGotFocus(GotFocusEventArgs e)
            {
                // Only these two exception types with these specific HResults are marked handled;
                // any other exception propagates.
                try { base.OnGotFocus(e); }
                catch (COMException ex) when (ex.HResult == -2147467259) { e.Handled = true; }
                catch (ArgumentException ex) when (ex.HResult == -2147024809) { e.Handled = true; }
            }
        }
    }
}
