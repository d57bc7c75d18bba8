/*
 * Hosts an embedded web map page loaded from Assets/leaflet.html and keeps it in step with a
 * FlightMapViewModel by turning the view model's property changes into JavaScript calls. Every
 * script goes through one BoundedMapScriptQueue. It is queued either in order (QueueMapCommand) or
 * under a state key (QueueMapState and flight frames), and the queue runs it through
 * InvokeMapScriptAsync on the UI thread. Readiness rests on two flags: _navCompleted, set by
 * NavigationCompleted, and _webViewInitialized, set by a polling timer that then replays the whole
 * current host state. Nearly every push returns early until _webViewInitialized is true. Route
 * draws first check that the requested airports still belong to the view model's MapRouteFlight,
 * and messages posted by the page come back through OnMapWebMessageReceived.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Melsavio.Models;
using Melsavio.ViewModels;
using Melsavio.Controls;
using Melsavio.Services;

namespace Melsavio.Views
{
    /// <summary>
    /// The loaded XAML is expected to provide a NativeWebView named MapWebView, Borders named
    /// MapLoadMask and MapDisplayNotice, and a Button named FlightMoreButton with a flyout; a
    /// missing control makes the matching lookup null, and that step is skipped.
    /// </summary>
    public class FlightMapView : UserControl
    {
        private Avalonia.Controls.NativeWebView? _webView;
        /// <summary>
        /// Set once by the NavigationCompleted handler and never reset. The ready timer polls it,
        /// and OnNativePointerPressed ignores presses until it is true.
        /// </summary>
        private bool _navCompleted;
        /// <summary>
        /// Counts 400 ms ready-timer ticks that pass without navigation completing. It is never
        /// reset, so the 25-tick limit covers the whole life of this view.
        /// </summary>
        private int _webReadyTicks;
        private FlightMapViewModel? _viewModel;
        /// <summary>
        /// Runs as the queue's onUnblockingChanged callback and posts to the UI thread, so the
        /// queue may raise it from any thread. Before the map is initialized, the posted action
        /// leaves MapDisplayNotice unchanged, so a value reported that early is dropped.
        /// </summary>
        private void ApplyMapOptionsToWebView(bool value)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!_webViewInitialized) return;
                var notice = this.FindControl<Border>("MapDisplayNotice");
                if (notice != null) notice.IsVisible = value;
            });
        }
        /// <summary>
        /// Becomes true on the first ready-timer tick that sees navigation complete, and false
        /// again on detach. Every Push method, every draw and every script invocation checks it.
        /// </summary>
        private bool _webViewInitialized;
        private string? _htmlPath;
        /// <summary>
        /// The single path from this view to the page. It is created once in the constructor and
        /// disposed in OnDetachedFromVisualTree.
        /// </summary>
        private readonly Melsavio.Controls.BoundedMapScriptQueue _mapScripts;
        /// <summary>
        /// Together with _pendingArrival, holds a route requested before the map was ready. The
        /// ready tick draws it and clears it, and ClearRoute also clears it.
        /// </summary>
        private string? _pendingDeparture;
        private string? _pendingArrival;
        /// <summary>
        /// Three timers handle startup: _webReadyTimer polls for readiness, _delayedDrawTimer
        /// retries route drawing after a view model arrives, and _maskFallbackTimer hides the load
        /// mask whatever happens. All three are stopped and nulled on detach.
        /// </summary>
        private DispatcherTimer? _webReadyTimer;
        private DispatcherTimer? _delayedDrawTimer;
        private DispatcherTimer? _maskFallbackTimer;
        /// <summary>
        /// Kept so the exact same delegate can be removed from the old view model when DataContext
        /// changes and on detach.
        /// </summary>
        private PropertyChangedEventHandler? _vmHandler;
        private Border? _mapLoadMask;
        // Pre-extracted waypoint JSON for route drawing (bypasses threading issues)
        private string? _simBriefPointsJson;
        /// <summary>
        /// The Flight that _simBriefPointsJson was taken from. DrawRoute uses the waypoints only
        /// when this reference is the route's current owner; otherwise it draws a two-point route.
        /// </summary>
        private Flight? _simBriefRouteOwner;
        // Dedup key for the port-board: last (origin|dest) we pushed to the map.
        private string? _boardKey;

        /// <summary>
        /// The queue is created before anything else can publish to it. InitializeComponent runs
        /// before InitializeWebView so the named controls can be found, and DataContextChanged is
        /// subscribed before the web view starts loading.
        /// </summary>
        public FlightMapView()
        {
            Func<string, Task> executeScript = InvokeMapScriptAsync;
            // Exceptions the queue reports from script execution are discarded here.
            Action<Exception> reportFailure = _ => { };
            _mapScripts = new Melsavio.Controls.BoundedMapScriptQueue(
                executeScript,
                reportFailure,
                capacity: 64,
                onUnblockingChanged: value => ApplyMapOptionsToWebView(value));
            InitializeComponent();
            // Watch presses in the tunnel phase, including handled ones, so clicks outside the map can close map panels.
            AddHandler(
                InputElement.PointerPressedEvent,
                OnNativePointerPressed,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            // Each attach subscribes to language changes and each detach unsubscribes, so repeated
            // attach cycles keep a single subscription. PushLanguage does nothing until the map is
            // initialized; the ready tick pushes the language itself.
            AttachedToVisualTree += (_, _) =>
            {
                LocalizationService.Instance.PropertyChanged += OnLanguageChanged;
                PushLanguage();
                // Refresh the SimBrief route in case it arrived after the map was loaded.
                if (DataContext is FlightMapViewModel vm2)
                {
                    // The task is discarded, so an exception from the refresh is not observed
                    // here.
                    _ = vm2.RefreshSimBriefRouteOnReturnAsync();
                }
            };
            DataContextChanged += OnDataContextChanged;
            InitializeWebView();
        }

        // Left clicks outside the native map close any open map panel. The event is never marked handled.
        private void OnNativePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Before navigation completes, or after detach has nulled _webView, no map panels can
            // be open, so nothing is sent.
            if (!_navCompleted || _webView == null) return;
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            // Bounds is relative to the parent, so only its size is kept and the rectangle is
            // rebuilt at the origin. That puts it in the same coordinates as the press position
            // taken relative to _webView. Example: on an 800x600 map, a press at (-10, 50) lies
            // outside it, so dismissMapPanels is queued.
            var mapBounds = _webView.Bounds;
            var mapSize = new Rect(mapBounds.Size);
            if (mapSize.Contains(e.GetPosition(_webView))) return;
            QueueMapCommand("if (window.dismissMapPanels) window.dismissMapPanels();");
        }

        /// <summary>
        /// The flyout is hidden from a posted callback, after the current click dispatch has
        /// finished.
        /// </summary>
        private void OnFlightMenuActionClick(object? sender, RoutedEventArgs e)
        {
            // After the button's Command ran: a hidden flyout drops its content's DataContext, and the Command with it.
            Dispatcher.UIThread.Post(() => this.FindControl<Button>("FlightMoreButton")?.Flyout?.Hide());
        }

        /// <summary>
        /// Moves the single handler subscription from the old view model to the new one, seeds the
        /// waypoint cache from the new one, and restarts the delayed-draw timer. A DataContext that
        /// is not a FlightMapViewModel only unsubscribes; _viewModel keeps pointing at the old
        /// instance.
        /// </summary>
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Unsubscribe from old viewmodel
            if (_viewModel != null && _vmHandler != null)
            {
                try { _viewModel.PropertyChanged -= _vmHandler; } catch { }
            }

            if (DataContext is FlightMapViewModel vm)
            {
                _viewModel = vm;
                // Seeds the waypoint cache so a DrawRoute call that happens before any
                // SimBriefRouteJson change can still use the saved waypoints. A blank string is
                // stored as null.
                _simBriefPointsJson = string.IsNullOrWhiteSpace(vm.SimBriefRouteJson) ? null : vm.SimBriefRouteJson;
                _simBriefRouteOwner = vm.ActiveFlight;
                // Gives the view model a reference back to this view.
                _viewModel.SetFlightMapView(this);
                // Each property name is routed to the push that depends on it. Status properties
                // fall through the switch into PushMapStatus; every other branch below returns
                // after handling its own property.
                _vmHandler = (s, args) =>
                {
                    switch (args.PropertyName)
                    {
                        case nameof(FlightMapViewModel.IsConnected):
                        case nameof(FlightMapViewModel.MapConnectionStatus):
                        case nameof(FlightMapViewModel.IsVatsimConnected):
                        case nameof(FlightMapViewModel.FlightTimeElapsed):
                        case nameof(FlightMapViewModel.RadioReadout):
                        case nameof(FlightMapViewModel.ShowLiveFlightFooter):
                        case nameof(FlightMapViewModel.SimBriefGeneratedUtc):
                        case nameof(FlightMapViewModel.FlightBannerStatus):
                        case nameof(FlightMapViewModel.IsUsingExistingSimBriefPlan):
                        case nameof(FlightMapViewModel.IsPaused):
                            PushMapStatus();
                            break;
                    }
                    // Frames are dropped, not buffered, while there is no live telemetry. Only the
                    // newest frame is sent once telemetry resumes.
                    if (args.PropertyName == nameof(FlightMapViewModel.FlightMapFrame))
                    {
                        // Only push frames to the map while live telemetry is available.
                        if (_viewModel.HasLiveTelemetry)
                        {
                            var frame = _viewModel.FlightMapFrame;
                            if (frame != null) QueueFlightMapFrame(frame);
                        }
                        return;
                    }

                    if (args.PropertyName == nameof(FlightMapViewModel.ActiveFlight))
                    {
                        // New flight changes the route – re-draw.
                        var af = _viewModel.ActiveFlight;
                        // The cache is refreshed before drawing so that DrawRoute can find the new
                        // flight's waypoints. DrawFlightRoute then compares the request with
                        // MapRouteFlight, so the draw is dropped if that is a different flight
                        // than ActiveFlight.
                        _simBriefPointsJson = string.IsNullOrWhiteSpace(af?.SimBriefRouteJson) ? null : af.SimBriefRouteJson;
                        _simBriefRouteOwner = af;
                        if (af != null && _viewModel.HasActiveRoute)
                        {
                            DrawFlightRoute(af.DepartureAirport, af.ArrivalAirport);
                            try
                            {
                                var ttd = _viewModel?.TimeToDestinationDisplay ?? "--:--";
                                QueueMapCommand($"updateOverlayFlightData('{JsEscape(af.FlightNumber)}','{JsEscape(ttd)}',0,0,0);");
                            }
                            catch { }
                        }
                        // The board is re-evaluated even when there is no route to draw, because
                        // PushBoard hides or shows it depending on HasMapRoute.
                        PushBoard();
                        return;
                    }

                    if (args.PropertyName == nameof(FlightMapViewModel.IsPreflightMapOpen)
                        || args.PropertyName == nameof(FlightMapViewModel.HasMapRoute)
                        || args.PropertyName == nameof(FlightMapViewModel.MapRouteFlight))
                    {
                        // A missing map route clears the drawn route only when there is no active
                        // route either, so an in-progress flight's route stays on the map.
                        var route = _viewModel.MapRouteFlight;
                        if (route != null && _viewModel.HasMapRoute)
                        {
                            DrawFlightRoute(route.DepartureAirport, route.ArrivalAirport);
                            try
                            {
                                var ttd = _viewModel.TimeToDestinationDisplay;
                                QueueMapCommand($"updateOverlayFlightData('{JsEscape(route.FlightNumber)}','{JsEscape(ttd)}',0,0,0);");
                            }
                            catch { }
                        }
                        else if (!_viewModel.HasActiveRoute)
                        {
                            ClearRoute();
                        }
                        PushBoard();
                        return;
                    }

                    // Forwarded to PushLiveFlights without restoring the selection; only the ready
                    // tick restores it.
                    if (args.PropertyName == nameof(FlightMapViewModel.LiveFlightsJson))
                    {
                        PushLiveFlights(_viewModel.LiveFlightsJson);
                        return;
                    }

                    if (args.PropertyName == nameof(FlightMapViewModel.GradingHudJson))
                    {
                        PushGradingHud();
                        return;
                    }

                    // These properties only change which board is shown. PushBoard skips the push
                    // when the origin|destination key is unchanged.
                    if (args.PropertyName == nameof(FlightMapViewModel.IsFlightActive)
                        || args.PropertyName == nameof(FlightMapViewModel.BoardRevision)
                        || args.PropertyName == nameof(FlightMapViewModel.HasActiveRoute))
                    {
                        PushBoard();
                        return;
                    }

                    // The cache is always refreshed, but a draw happens here only with an active
                    // route. Otherwise the next DrawRoute for the same owner picks the new
                    // waypoints up from the cache.
                    if (args.PropertyName == nameof(FlightMapViewModel.SimBriefRouteJson))
                    {
                        var routeJson = _viewModel.SimBriefRouteJson;
                        var owner = _viewModel.ActiveFlight;
                        _simBriefPointsJson = string.IsNullOrWhiteSpace(routeJson) ? null : routeJson;
                        _simBriefRouteOwner = owner;
                        if (!string.IsNullOrWhiteSpace(routeJson) && owner != null
                            && _viewModel.HasActiveRoute)
                            DrawRouteWaypoints(routeJson, owner.DepartureAirport, owner.ArrivalAirport);
                    }
                };
                _viewModel.PropertyChanged += _vmHandler;

                // Retry drawing the map route for a while after the view model is attached.
                _delayedDrawTimer?.Stop();
                int drawAttempts = 0;
                _delayedDrawTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                _delayedDrawTimer.Tick += (s, e) =>
                {
                    try
                    {
                        drawAttempts++;
                        // Give up after 12 attempts or once the simulator is connected.
                        if (drawAttempts > 12 || (_viewModel?.IsConnected ?? false)) _delayedDrawTimer?.Stop();
                        if (_viewModel?.HasMapRoute ?? false)
                        {
                            var dep = _viewModel.MapRouteFlight?.DepartureAirport;
                            var arr = _viewModel.MapRouteFlight?.ArrivalAirport;
                            if (!string.IsNullOrWhiteSpace(dep) && !string.IsNullOrWhiteSpace(arr))
                            {
                                if (_webViewInitialized)
                                {
                                    // DrawRoute is called directly; it repeats the MapRouteFlight
                                    // ownership check itself. When the map is not ready, the
                                    // airports are kept for the ready tick instead.
                                    DrawRoute(dep, arr);
                                }
                                else
                                {
                                    _pendingDeparture = dep;
                                    _pendingArrival = arr;
                                }
                            }
                        }
                        // Re-push the port-board when the map becomes ready.
                        if (_webViewInitialized)
                        {
                            // Repeating this every tick is cheap, because PushBoard skips an
                            // unchanged board key and the HUD is queued under one state key.
                            PushBoard();
                            PushGradingHud();
                        }
                    }
                    catch { }
                };
                _delayedDrawTimer.Start();

                // Seed the map status banner.
                PushMapStatus();
            }
        }

        // Re-localise the map's internal (JavaScript) UI whenever the app language changes.
        private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e) { PushLanguage(); PushGradingHud(); PushMapStatus(); }

        /// <summary>
        /// WebLocalization.MapScript is queued in order, so it runs after every earlier command.
        /// </summary>
        private void PushLanguage()
        {
            if (!_webViewInitialized || _webView == null) return;
            QueueMapCommand(WebLocalization.MapScript);
        }

        /// <summary>
        /// Undoes what attach and InitializeWebView set up. Timers are stopped and nulled so no
        /// further ticks touch the map. The script queue is disposed. _webView is nulled last,
        /// after its message handler is removed, so any later push returns early.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            LocalizationService.Instance.PropertyChanged -= OnLanguageChanged;
            // Main window focus handling runs before the base detach processing.
            try { (TopLevel.GetTopLevel(this) as MainWindow)?.EvacuateNativeWebViewFocus(); } catch { }
            base.OnDetachedFromVisualTree(e);
            try { _webReadyTimer?.Stop(); } catch { }
            try { _delayedDrawTimer?.Stop(); } catch { }
            try { _maskFallbackTimer?.Stop(); } catch { }
            _webReadyTimer = null;
            _delayedDrawTimer = null;
            _maskFallbackTimer = null;
            _mapLoadMask = null;
            _webViewInitialized = false;
            _mapScripts.Dispose();

            // Unsubscribe from viewmodel if possible
            if (_viewModel != null && _vmHandler != null)
            {
                try { _viewModel.PropertyChanged -= _vmHandler; } catch { }
            }
            _vmHandler = null;

            try
            {
                if (_webView != null)
                {
                    _webView.WebMessageReceived -= OnMapWebMessageReceived;
                }
            }
            catch { }

            _webView = null;
        }
        
        /// <summary>
        /// Finds the named controls, starts the 3.5 s mask fallback, and, if the HTML asset exists,
        /// wires the web view events, navigates, and starts the 400 ms readiness poll that performs
        /// the first full state replay. Any exception leaves the view without a map, and the
        /// failure is not reported.
        /// </summary>
        private void InitializeWebView()
        {
            try
            {
                _webView = this.FindControl<Avalonia.Controls.NativeWebView>("MapWebView");
                _mapLoadMask = this.FindControl<Border>("MapLoadMask");
                // Hide the mask after 3.5 seconds at the latest.
                _maskFallbackTimer?.Stop();
                _maskFallbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(3500) };
                _maskFallbackTimer.Tick += (_, _) => { _maskFallbackTimer?.Stop(); HideMapMask(); };
                _maskFallbackTimer.Start();
                
                if (_webView != null)
                {
                    // Load the HTML file from the application directory
                    var appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    // The page is read from the Assets folder under the application's base
                    // directory. If the file is missing, nothing navigates and no ready timer
                    // starts, so _webViewInitialized stays false and all pushes do nothing; the
                    // fallback timer still clears the mask.
                    _htmlPath = Path.Combine(appDirectory, "Assets", "leaflet.html");
                    
                    if (File.Exists(_htmlPath))
                    {
                        // The handlers are attached before Navigate so that events raised during
                        // the first load are not missed.
                        _webView.EnvironmentRequested += MelsavioWebViewEnvironment.Configure;
                        _webView.NavigationCompleted += (s, args) => _navCompleted = true;
                        _webView.WebMessageReceived += OnMapWebMessageReceived;
                        var uri = new Uri(_htmlPath);
                        _webView.Navigate(uri);

                        // Initialize components after WebView is ready.
                        _webReadyTimer?.Stop();
                        _webReadyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                        _webReadyTimer.Tick += (s, e) =>
                        {
                            try
                            {
                                // With 400 ms ticks, the limit of 25 ticks is about 10 s.
                                if (!_navCompleted)
                                {
                                    // ~10 s without NavigationCompleted (WebView2 runtime missing on a minimal install):
                                    // clear the mask so the user sees a message instead of a forever-opaque overlay.
                                    if (++_webReadyTicks >= 25)
                                    {
                                        _webReadyTimer?.Stop();
                                        HideMapMask();
                                        try
                                        {
                                            if (_viewModel != null)
                                                _viewModel.FlightStatus = "In-flight map unavailable (the WebView2 runtime may be missing). Flight tracking and grading still work normally.";
                                        }
                                        catch { }
                                    }
                                    return;
                                }
                                // Set before the replay below, because each Push method and
                                // InvokeMapScriptOnUiThreadAsync return early while it is false.
                                _webViewInitialized = true;

                                // The replay order matters because commands run in queue order.
                                // Flight context and language go first, then the airport list, the
                                // header, HUD and status, live flights, the board, the route, the
                                // trail and the latest frame.
                                PushMapFlightContext();
                                PushLanguage();

                                try
                                {
                                    // Builds one object keyed by ICAO code, holding lat, lng and a
                                    // name like "Name (ICAO)". ToDictionary throws on a repeated
                                    // code; that exception is caught and the airport list is
                                    // skipped.
                                    string airportJson = JsonSerializer.Serialize(Airport.GetMajorAirports().ToDictionary(a => a.IcaoCode, a => new { lat = a.Latitude, lng = a.Longitude, name = a.Name + " (" + a.IcaoCode + ")" }));
                                    // The JSON is passed as a single-quoted JS string, so
                                    // backslashes are doubled first and quotes escaped second.
                                    // Doing the quotes first would double the backslashes that
                                    // escape them.
                                    string airportScript = "if (typeof setAirportsFromHost === 'function') setAirportsFromHost('" + airportJson.Replace("\\", "\\\\").Replace("'", "\\'") + "');";
                                    QueueMapCommand(airportScript);
                                }
                                catch { }

                                // Install a small JS hook function that JS can call to request airports from host
                                try
                                {
                                    QueueMapCommand("window.requestAirportsFromHost = function(dep, arr) { console.log('Host airport request for ' + dep + ' and ' + arr); }; ");
                                }
                                catch { }

                                // Seed the header with the current flight number and time to go right away.
                                try
                                {
                            // Prefers the map route's flight number and falls back to
                            // DisplayFlightNumber. If both are blank, no header update is queued.
                            var initialFlightNumber = _viewModel?.MapRouteFlight?.FlightNumber
                                ?? _viewModel?.DisplayFlightNumber
                                ?? "";
                            if (!string.IsNullOrWhiteSpace(initialFlightNumber))
                                    {
                                        var ttd = _viewModel?.TimeToDestinationDisplay ?? "--:--";
                                        QueueMapCommand($"updateOverlayFlightData('{JsEscape(initialFlightNumber)}','{JsEscape(ttd)}',0,0,0);");
                                    }
                                }
                                catch { }

                                // Replay the latest host state.
                                PushGradingHud();
                                PushMapStatus();
                                // An empty array is sent when there is no view model. Passing true
                                // also re-sends the view model's selected live flight id, so the
                                // page's selection survives a reload.
                                PushLiveFlights(_viewModel?.LiveFlightsJson ?? "[]", true);
                                PushBoard();
                                // Draw a route that was requested before the map was ready, or the current map route.
                                if (!string.IsNullOrEmpty(_pendingDeparture) && !string.IsNullOrEmpty(_pendingArrival))
                                {
                                    TryInjectAirportIfMissing(_pendingDeparture);
                                    TryInjectAirportIfMissing(_pendingArrival);
                                    // Clear any previous route before drawing.
                                    try { QueueMapCommand("if (typeof clearRoute==='function'){ clearRoute(); }"); } catch { }
                                    DrawRoute(_pendingDeparture, _pendingArrival);
                                    _pendingDeparture = null;
                                    _pendingArrival = null;
                                }
                                else if (_viewModel?.HasMapRoute == true && _viewModel.MapRouteFlight != null)
                                {
                                    TryInjectAirportIfMissing(_viewModel.MapRouteFlight.DepartureAirport);
                                    TryInjectAirportIfMissing(_viewModel.MapRouteFlight.ArrivalAirport);
                                    try { QueueMapCommand("if (typeof clearRoute==='function'){ clearRoute(); }"); } catch { }
                                    DrawRoute(_viewModel.MapRouteFlight.DepartureAirport, _viewModel.MapRouteFlight.ArrivalAirport);
                                }
                                // The recorded trail is replayed only while a route is active.
                                if (_viewModel?.HasActiveRoute == true)
                                {
                                    try { PushTrailToWebView(); } catch { }
                                }

                                // Push the current frame only while live telemetry is available.
                                try
                                {
                            if (_viewModel?.HasLiveTelemetry ?? false)
                                    {
                            if (_viewModel?.FlightMapFrame is { } frame) QueueFlightMapFrame(frame);
                                    }
                                }
                                catch { }

                                // Hide the load mask shortly after the initial state has been queued.
                                ScheduleMaskHide(700);
                                _webReadyTimer?.Stop();
                            }
                            catch
                            {
                            }
                        };
                        _webReadyTimer.Start();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Hide the load mask after a short delay.
        private void ScheduleMaskHide(int delayMs)
        {
            try
            {
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs) };
                t.Tick += (s, e) =>
                {
                    t.Stop();
                    HideMapMask();
                };
                t.Start();
            }
            catch { }
        }

        // Called once a route draw has been queued.
        private void OnRouteDrawn()
        {
            ScheduleMaskHide(300);
        }

        private void HideMapMask()
        {
            try
            {
                // Only the opacity changes, and nothing in this view sets it back, so the mask
                // hides once per view. Posting makes the call work from any thread.
                Dispatcher.UIThread.Post(() => { if (_mapLoadMask != null) _mapLoadMask.Opacity = 0.0; });
            }
            catch { }
        }

        /// <summary>
        /// A route request still counts only if its owner is the same Flight object as
        /// MapRouteFlight and both codes match, ignoring case. Example: a draw captured for flight
        /// A and posted to the UI thread is dropped if the user has moved to flight B in the
        /// meantime.
        /// </summary>
        private bool IsCurrentMapRoute(Flight? owner, string departure, string arrival)
        {
            return owner is not null
                && ReferenceEquals(owner, _viewModel?.MapRouteFlight)
                && string.Equals(owner.DepartureAirport, departure, StringComparison.OrdinalIgnoreCase)
                && string.Equals(owner.ArrivalAirport, arrival, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The owner is captured on the calling thread before marshalling. The posted retry then
        /// checks that it is still current, so a draw that was overtaken by a route change does
        /// nothing.
        /// </summary>
        private void DrawRoute(string departureAirport, string arrivalAirport)
        {
            var owner = _viewModel?.MapRouteFlight;
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (IsCurrentMapRoute(owner, departureAirport, arrivalAirport))
                        DrawRoute(departureAirport, arrivalAirport);
                });
                return;
            }
            if (!IsCurrentMapRoute(owner, departureAirport, arrivalAirport)) return;
            if (_webView == null || !_webViewInitialized) return;

            PushMapFlightContext();
            // Saved waypoints for this exact owner take priority. Otherwise the route is drawn as
            // two endpoints.
            if (ReferenceEquals(_simBriefRouteOwner, owner) && !string.IsNullOrEmpty(_simBriefPointsJson))
            {
                DrawRouteWaypoints(_simBriefPointsJson, departureAirport, arrivalAirport);
                return;
            }

            try
            {
                // Both airports must resolve to coordinates. If either is unknown, no script is
                // queued and the mask is not scheduled to hide here.
                var fromCoords = ResolveAirportCoords(departureAirport);
                var toCoords = ResolveAirportCoords(arrivalAirport);

                if (fromCoords.HasValue && toCoords.HasValue)
                {
                    // 2-letter ISO codes and airport names for the header.
                    string cc1 = CountryCode2(departureAirport);
                    string cc2 = CountryCode2(arrivalAirport);
                    string fromName = JsEscape(Airport.GetByIcao(departureAirport)?.Name ?? "");
                    string toName = JsEscape(Airport.GetByIcao(arrivalAirport)?.Name ?? "");

                    // FormattableString.Invariant keeps a '.' decimal separator whatever the
                    // culture. Example: 51.47 is written as 51.47, not 51,47, so the JS argument
                    // list is not broken.
                    string script = FormattableString.Invariant($"drawRouteCoords({fromCoords.Value.lat},{fromCoords.Value.lng},{toCoords.Value.lat},{toCoords.Value.lng},'{JsEscape(departureAirport)}','{JsEscape(arrivalAirport)}','{cc1}','{cc2}','{fromName}','{toName}');");
                    QueueMapCommand(script);
                    OnRouteDrawn();
                }
            }
            catch
            {
                // ignored
            }
        }

        // Draws the SimBrief waypoint path from pre-extracted waypoint JSON.
        private void DrawRouteWaypoints(string pointsJson, string depCode, string arrCode)
        {
            var owner = _viewModel?.MapRouteFlight;
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (IsCurrentMapRoute(owner, depCode, arrCode))
                        DrawRouteWaypoints(pointsJson, depCode, arrCode);
                });
                return;
            }
            if (!IsCurrentMapRoute(owner, depCode, arrCode)
                || !string.Equals(_viewModel?.SimBriefRouteJson, pointsJson, StringComparison.Ordinal)) return;

            // The cache is updated before the readiness check, so a call made before the map is
            // ready still lets the ready tick draw these waypoints through DrawRoute.
            _simBriefPointsJson = pointsJson;
            _simBriefRouteOwner = owner;
            if (_webView == null || !_webViewInitialized) return;

            PushMapFlightContext();
            try
            {
                // 2-letter codes for the header flags and airport names.
                string cc1 = CountryCode2(depCode);
                string cc2 = CountryCode2(arrCode);
                string fromName = JsEscape(Airport.GetByIcao(depCode)?.Name ?? "");
                string toName = JsEscape(Airport.GetByIcao(arrCode)?.Name ?? "");
                var fromCoords = ResolveAirportCoords(depCode);
                var toCoords = ResolveAirportCoords(arrCode);
                // An endpoint that cannot be resolved is sent as 0,0, while the waypoint list is
                // still drawn.
                double dLat = fromCoords?.lat ?? 0, dLng = fromCoords?.lng ?? 0, aLat = toCoords?.lat ?? 0, aLng = toCoords?.lng ?? 0;
                // Parsing checks that the text is JSON (invalid text throws and is caught, so
                // nothing is queued). Re-serializing writes it compactly, and the result is
                // embedded as a JS literal, not a quoted string.
                using var pointsDoc = JsonDocument.Parse(pointsJson);
                string points = JsonSerializer.Serialize(pointsDoc.RootElement);
                string script = $"drawRouteWaypoints({points},'{JsEscape(depCode)}','{JsEscape(arrCode)}','{cc1}','{cc2}','{fromName}','{toName}',{dLat.ToString(System.Globalization.CultureInfo.InvariantCulture)},{dLng.ToString(System.Globalization.CultureInfo.InvariantCulture)},{aLat.ToString(System.Globalization.CultureInfo.InvariantCulture)},{aLng.ToString(System.Globalization.CultureInfo.InvariantCulture)});";
                QueueMapCommand(script);
                OnRouteDrawn();
                Services.SimBriefDiagnostics.Write("view", $"drawRouteWaypoints called, len={pointsJson.Length}, webInit={_webViewInitialized}");
            }
            catch { }
        }

        // ---- Port-board push ----
        private void PushBoard()
        {
            if (_webView == null || !_webViewInitialized || _viewModel == null) return;
            try
            {
                if (_viewModel.HasMapRoute || _viewModel.ShowRosterEmptyState) { QueueMapState("board", "if (typeof hideBoard==='function') hideBoard();"); _boardKey = null; return; }
                var key = _viewModel.BoardOrigin + "|" + _viewModel.BoardDest;
                if (key == _boardKey) return;           // no change – avoid churn / flicker
                _boardKey = key;
                QueueMapState("board", "if (typeof showBoard==='function') showBoard('" + JsEscape(_viewModel.BoardJson) + "');");
            }
            catch { }
        }

        /// <summary>
        /// Collects the banner fields into one JSON object and queues it under the "status" key.
        /// The connection text is empty unless the preflight map is open, and generatedUtc is an
        /// ISO 8601 round-trip string, or null when there is no generation time.
        /// </summary>
        private void PushMapStatus()
        {
            if (_webView == null || !_webViewInitialized || _viewModel == null) return;
            try
            {
                var showFooter = _viewModel.ShowLiveFlightFooter;
                string json = JsonSerializer.Serialize(new {
                    showFooter,
                    generatedUtc = _viewModel.SimBriefGeneratedUtc?.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    usingExisting = _viewModel.IsUsingExistingSimBriefPlan,
                    status = LocalizationService.Instance.Translate(_viewModel.FlightBannerStatus),
                    flightTime = _viewModel.FlightTimeElapsed,
                    connected = _viewModel.IsConnected,
                    mapConnectionStatus = _viewModel.IsPreflightMapOpen ? LocalizationService.Instance.Translate(_viewModel.MapConnectionStatus) : "",
                    vatsim = _viewModel.IsVatsimConnected,
                    com1 = _viewModel.RadioReadout.Com1,
                    com2 = _viewModel.RadioReadout.Com2,
                    squawk = _viewModel.RadioReadout.Squawk,
                    paused = _viewModel.IsPaused
                });
                // The JSON is embedded directly as a JS object literal, not as a string, so it
                // needs no quote escaping.
                QueueMapState("status", "if (typeof updateMapStatus === 'function') updateMapStatus(" + json + ");");
            }
            catch { }
        }

        /// <summary>
        /// An empty or null HUD string clears the HUD. Otherwise the grading text is translated,
        /// escaped and sent under the "hud" key.
        /// </summary>
        private void PushGradingHud()
        {
            if (_webView == null || !_webViewInitialized || _viewModel == null) return;
            try
            {
                string hud = _viewModel.GradingHudJson;
                QueueMapState("hud", string.IsNullOrEmpty(hud)
                    ? "if (typeof clearGradingHud==='function') clearGradingHud();"
                    : "if (typeof setGradingHud==='function') setGradingHud('" + JsEscape(WebLocalization.TranslateGrading(hud)) + "');");
            }
            catch { }
        }

        /// <summary>
        /// Unlike the other pushes, this one does not need a view model. The live flights always go
        /// under the "live" key, while the selection restore is an ordered command.
        /// </summary>
        private void PushLiveFlights(string json, bool restoreSelection = false)
        {
            if (_webView == null || !_webViewInitialized) return;
            try
            {
                string safe = JsEscape(json);
                QueueMapState("live", "if (typeof setLiveFlights==='function') setLiveFlights('" + safe + "');");
                if (restoreSelection)
                {
                    QueueMapCommand("if (typeof setSelectedLiveFlightFromHost==='function') setSelectedLiveFlightFromHost('" + JsEscape(_viewModel?.SelectedLiveFlightId ?? string.Empty) + "');");
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts only a JSON object, at most 512 characters long, whose string "type" is either
        /// selectLiveFlight with a string id or openPilotProfile with a non-blank string username.
        /// Anything else is ignored, and the matching view model call is posted to the UI thread.
        /// </summary>
        private void OnMapWebMessageReceived(object? sender, Avalonia.Controls.WebMessageReceivedEventArgs e)
        {
            try
            {
                var json = e?.Body;
                if (string.IsNullOrWhiteSpace(json) || json.Length > 512)
                {
                    return;
                }

                // Malformed JSON throws here and is swallowed by the outer catch.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("type", out var typeElement)
                    || typeElement.ValueKind != JsonValueKind.String)
                {
                    return;
                }

                if (string.Equals(typeElement.GetString(), "selectLiveFlight", StringComparison.Ordinal))
                {
                    if (!root.TryGetProperty("id", out var idElement)
                        || idElement.ValueKind != JsonValueKind.String) return;
                    // An empty id is still passed on to the view model.
                    var markerId = idElement.GetString() ?? string.Empty;
                    Dispatcher.UIThread.Post(() => _viewModel?.SetSelectedLiveFlightId(markerId));
                    return;
                }

                if (!string.Equals(typeElement.GetString(), "openPilotProfile", StringComparison.Ordinal))
                {
                    return;
                }

                if (!root.TryGetProperty("username", out var usernameElement)
                    || usernameElement.ValueKind != JsonValueKind.String)
                {
                    return;
                }

                var username = usernameElement.GetString();
                if (string.IsNullOrWhiteSpace(username)) return;
                Dispatcher.UIThread.Post(() => _viewModel?.RequestPilotProfile(username));
            }
            catch
            {
            }
        }
        
        // Escape a host string for embedding inside a single-quoted JS literal.
        private static string JsEscape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", " ");

        // The 2-letter ISO 3166-1 alpha-2 code for an airport's country, read from the
        // regional-indicator glyphs of its flag.
        private static string CountryCode2(string? icao)
        {
            var flag = Airport.GetByIcao(icao)?.CountryFlag;
            if (string.IsNullOrWhiteSpace(flag)) return "";
            var code = "";
            for (int i = 0; i + 1 < flag.Length; i++)
            {
                if (flag[i] == '\uD83C' && flag[i + 1] >= '\uDDE6' && flag[i + 1] <= '\uDDFF')
                {
                    code += (char)('a' + (flag[i + 1] - '\uDDE6'));
                    i++;
                }
            }
            // Exactly two letters are required. A missing flag, an empty one, or a flag with
            // another count of indicators gives "".
            return code.Length == 2 ? code : "";
        }

        /// <summary>
        /// Resolves in this order: coordinates saved on the map route flight, then RouteDataLoader,
        /// then the built-in Airport list. A blank code, or a code none of them knows, gives null.
        /// </summary>
        private (double lat, double lng)? ResolveAirportCoords(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;

            if (_viewModel?.MapRouteFlight?.TryGetSavedAirportCoordinates(code, out var savedLat, out var savedLng) == true)
                return (savedLat, savedLng);

            // Fall back to the route data, then to the built-in airport list.
            var mergedCoords = RouteDataLoader.Instance.TryGetAirportCoordinates(code);
            if (mergedCoords == null)
            {
                var hostAirport = Airport.GetByIcao(code);
                if (hostAirport != null)
                    mergedCoords = (hostAirport.Latitude, hostAirport.Longitude);
            }

            return mergedCoords;
        }

        // Try to inject a single airport into the WebView using the coordinates from the
        // flight's saved airports, the route data or the built-in airport list.
        private void TryInjectAirportIfMissing(string icaoOrIata)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(icaoOrIata) || _webView == null) return;

                var merged = ResolveAirportCoords(icaoOrIata);
                if (merged.HasValue)
                {
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    string lat = merged.Value.lat.ToString(inv);
                    string lng = merged.Value.lng.ToString(inv);
                    // Inline a JS object that merges the new airport into window._hostAirports and
                    // calls setAirportsFromHost so subsequent drawRoute calls can find it.
                    string safe = icaoOrIata.Replace("\\", "\\\\").Replace("'", "\\'");
                    // The airport is merged into window._hostAirports under its code, with the
                    // code also used as its name, and the whole map is handed to
                    // setAirportsFromHost again.
                    string js = "(function(){" +
                                    "var a=window._hostAirports||{};" +
                                    "a['" + safe + "']={lat:" + lat + ",lng:" + lng + ",name:'" + safe + "'};" +
                                    "window._hostAirports=a;" +
                                    "if(typeof setAirportsFromHost==='function') setAirportsFromHost(JSON.stringify(a));" +
                                "})();";
                    QueueMapCommand(js);
                }
            }
            catch { }
        }

        /// <summary>
        /// Frames are queued under the single "frame" key, and the options use web defaults, so
        /// properties are camelCase.
        /// </summary>
        private void QueueFlightMapFrame(FlightMapRenderFrame frame)
        {
            if (_webView == null || !_webViewInitialized) return;
            // Never feed 0,0 into the JS interpolator.
            if (Math.Abs(frame.Latitude) < 0.001 && Math.Abs(frame.Longitude) < 0.001) return;
            var json = JsonSerializer.Serialize(frame, FlightFrameJsonOptions);
            _mapScripts.PublishLatest("frame", "if (typeof window.applyFlightFrame === 'function') window.applyFlightFrame(" + json + ");");
        }

        /// <summary>
        /// Commands are queued in order without a key; map state uses a key so each kind of state
        /// is queued under its own name.
        /// </summary>
        private void QueueMapCommand(string script) => _mapScripts.PublishOrdered(script);
        private void QueueMapState(string key, string script) => _mapScripts.PublishLatest(key, script);

        /// <summary>
        /// Called by the queue for each script. On the UI thread it runs directly; otherwise it
        /// posts the work and returns a task that completes with the script's outcome.
        /// RunContinuationsAsynchronously keeps the awaiting code from running inline inside
        /// TrySetResult.
        /// </summary>
        private Task InvokeMapScriptAsync(string script)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                return InvokeMapScriptOnUiThreadAsync(script);
            }

            var completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    await InvokeMapScriptOnUiThreadAsync(script);
                    completion.TrySetResult(null);
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            });
            return completion.Task;
        }

        /// <summary>
        /// Checked again at run time because detach may null the view or reset the flag after a
        /// script was queued. Scripts that arrive in that state are dropped and count as completed.
        /// </summary>
        private async Task InvokeMapScriptOnUiThreadAsync(string script)
        {
            var webView = _webView;
            if (webView == null || !_webViewInitialized) return;
            await webView.InvokeScript(script);
        }

        /// <summary>
        /// Sends the view model's flight path snapshot as lat, lng and gap points, where gap marks
        /// a break before a point. The JSON goes in as an escaped single-quoted string, with a flag
        /// saying whether the route stays hidden until the next frame.
        /// </summary>
        internal void PushTrailToWebView()
        {
            if (_webView == null || !_webViewInitialized || _viewModel == null) return;
            try
            {
                var proceduralTrailPoints = _viewModel.GetFlightPathSnapshot(out var suppressedRouteUntilFrame);
                var trailPoints = proceduralTrailPoints
                    .Select(p => new { lat = p.Latitude, lng = p.Longitude, gap = p.BreakBefore })
                    .ToList();

                var pointsJson = JsonSerializer.Serialize(trailPoints, new JsonSerializerOptions { WriteIndented = false });
                pointsJson = pointsJson.Replace("\\", "\\\\").Replace("'", "\\'");

                QueueMapCommand($"if (typeof setTrailFromHost==='function') setTrailFromHost('{pointsJson}', {(suppressedRouteUntilFrame ? "true" : "false")});");
            }
            catch { }
        }

        // Tells the map which active flight owns the drawn route and whether the map route is an event flight.
        private void PushMapFlightContext()
        {
            if (_webView == null || !_webViewInitialized) return;
            try
            {
                var id = JsEscape(_viewModel?.ActiveFlight?.Id ?? "");
                QueueMapCommand("if (typeof setFlightContext==='function') setFlightContext('" + id + "');");
                var evBrand = _viewModel?.MapRouteFlight?.IsFormula1Event == true ? "true" : "false";
                QueueMapCommand("if (typeof setFlightEventBrand==='function') setFlightEventBrand(" + evBrand + ");");
            }
            catch { }
        }

        // Clear aircraft position marker and trail dots from the map
        public void ClearAircraftMarker()
        {
            QueueMapCommand("if (typeof clearAircraft === 'function') { clearAircraft(); } if (typeof clearTrail === 'function') { clearTrail(); }");
        }

        public void ClearTrail()
        {
            QueueMapCommand("if (typeof clearTrail === 'function') { clearTrail(); }");
        }

        // Clear the route, the flight context and the event brand off the map, and forget any pending route.
        public void ClearRoute()
        {
            _simBriefPointsJson = null;
            _simBriefRouteOwner = null;
            _pendingDeparture = null;
            _pendingArrival = null;
            try
            {
                if (_webView != null && _webViewInitialized)
                {
                    QueueMapCommand("if (typeof setFlightContext === 'function') { setFlightContext(''); } if (typeof setFlightEventBrand === 'function') { setFlightEventBrand(false); } if (typeof clearRoute === 'function') { clearRoute(); }");
                }
            }
            catch { }
        }

        // Draw flight route on map
        public void DrawFlightRoute(string departureAirport, string arrivalAirport)
        {
            var owner = _viewModel?.MapRouteFlight;
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (IsCurrentMapRoute(owner, departureAirport, arrivalAirport))
                        DrawFlightRoute(departureAirport, arrivalAirport);
                });
                return;
            }
            if (!IsCurrentMapRoute(owner, departureAirport, arrivalAirport)) return;
            if (_webViewInitialized)
            {
                DrawRoute(departureAirport, arrivalAirport);
            }
            else
            {
                _pendingDeparture = departureAirport;
                _pendingArrival = arrivalAirport;
            }
        }

        /// <summary>
        /// Updates only the header flight number and time to go, with "--:--" when no time is
        /// known. Nothing is sent before the map is ready.
        /// </summary>
        public void SetInitialOverlay(string flightNumber)
        {
            try
            {
                if (_webView != null && _webViewInitialized)
                {
                    var ttd = _viewModel?.TimeToDestinationDisplay ?? "--:--";
                    QueueMapCommand($"updateOverlayFlightData('{JsEscape(flightNumber)}','{JsEscape(ttd)}',0,0,0);");
                }
            }
            catch { }
        }

        // Method to test if JavaScript injection is working
        public void TestJavaScriptBridge()
        {
            if (_webView != null && _webViewInitialized)
            {
                try
                {
                    // Test 1: Basic JavaScript execution
                    QueueMapCommand("console.log('Math test: ' + (2 + 2));");
                    
                    // Test 2: Check if our functions exist
                    QueueMapCommand("console.log('Function exists: ' + (typeof updateAircraftPosition === 'function'));");
                    
                    // Test 3: Try direct aircraft update
                    QueueMapCommand("updateAircraftPosition(40.7128, -74.0060, 1000, 200, 90, 'TEST');");
                    
                    // Test 4: Visual confirmation - this should show an alert
                    QueueMapCommand("alert('JavaScript bridge working!');");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Runs the performance view model's finish command. Nothing happens when that view model
        /// or this view's view model is missing.
        /// </summary>
        private void OnFinishFlightClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                if (_viewModel?.PerformanceViewModel != null)
                {
                    _viewModel.PerformanceViewModel.FinishFlightCommand.Execute(null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies the button's string CommandParameter to the clipboard. If the content is a
        /// TextBlock, it shows a translated confirmation for 1.2 s and then puts the previous text
        /// back. A blank parameter or a missing clipboard does nothing.
        /// </summary>
        private async void OnCopyText(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                if (sender is not Button btn) return;
                if (btn.CommandParameter is not string text || string.IsNullOrWhiteSpace(text)) return;

                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard == null) return;

                await clipboard.SetTextAsync(text);

                // Show brief toast-style visual feedback by swapping overlay text then restoring it
                if (btn.Content is TextBlock tb)
                {
                    var original = tb.Text;
                    tb.Text = LocalizationService.Instance.Translate("Copied ✓");
                    await System.Threading.Tasks.Task.Delay(1200);
                    tb.Text = original;
                }
            }
            catch { }
        }

        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

        /// <summary>
        /// Web defaults give camelCase property names for flight frames. The options are static, so
        /// one instance is shared by all views.
        /// </summary>
        private static readonly JsonSerializerOptions FlightFrameJsonOptions =
            new(JsonSerializerDefaults.Web);
    }
}
