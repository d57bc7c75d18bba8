// Career nav destination: the airline's job board card with a routes map fed
// the route-network overlay of the career data.
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Melsavio.ViewModels;

namespace Melsavio.Views
{
    // The map is built lazily once the view is attached, and released on detach.
    public partial class CareerView : UserControl
    {
        // Routes map — a WebView hosting leaflet.html, fed its data through drawRoster.
        private WebViewControl.WebView? _historyMap;

        private Panel? _historyMapHost; // JobBoardCard's MapHost panel (cached), null if not resolved
        private CareerViewModel? _vm;

        public CareerView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            AttachedToVisualTree += (_, _) =>
            {
                if (_initScheduled) { return; }
                _initScheduled = true;
                // Background priority defers the lookup of MapHost until pending dispatcher work
                // has run. The flag stops repeated attaches from queuing a second build before
                // this one runs.
                Dispatcher.UIThread.Post(InitHistoryMap, DispatcherPriority.Background);
            };
            DetachedFromVisualTree += OnDetachedFromVisualTree;
        }

        private bool _initScheduled;

        // Re-subscribe to the new view model and push its routes to the map.
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Unhook the old view model so it no longer drives this view.
            if (_vm != null) { _vm.PropertyChanged -= OnVmPropertyChanged; }
            _vm = DataContext as CareerViewModel;
            if (_vm != null) { _vm.PropertyChanged += OnVmPropertyChanged; }
            PushRoutes();
        }

        private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CareerViewModel.AirlineRoutesMapJson)) { PushRoutes(); }
        }

        private void InitHistoryMap()
        {
            if (_historyMap != null) { return; }

            Panel? host = this.FindControl<Panel>("MapHost");
            if (host == null) { return; }

            try
            {
                // leaflet.html, the history variant.
                string page = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "leaflet.html");
                // Without the page no map is built, and no retry happens until a detach and
                // re-attach.
                if (!System.IO.File.Exists(page)) { return; }

                _historyMapHost = host;
                _historyMap = new WebViewControl.WebView();
                Services.WebLocalization.AttachMap(_historyMap);
                // Index 0 places the map before the host's other children, so they draw over it.
                host.Children.Insert(0, _historyMap);
                // Push the routes once the main frame has navigated.
                _historyMap.Navigated += (_, frameName) =>
                {
                    if (string.IsNullOrEmpty(frameName)) { PushRoutes(); }
                };
                _historyMap.Address = new Uri(page).AbsoluteUri + "#history";
            }
            catch { }
        }

        // Hands the current routes JSON to the map page's drawRoster.
        private void PushRoutes() => PushRoutesAsync();

        /// <summary>
        /// Called without awaiting; all failures are swallowed here, since nothing observes the
        /// task.
        /// </summary>
        private async Task PushRoutesAsync()
        {
            // Local copy, so a detach that nulls the field during the await doesn't affect this
            // call.
            var wv = _historyMap;
            if (wv == null) { return; }
            try
            {
                // With no view model or no JSON, an empty array is drawn.
                string json = _vm?.AirlineRoutesMapJson ?? "[]";
                await wv.EvaluateScriptFunction<bool>("drawRoster", new[] { json });
            }
            catch { }
        }

        private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Release the map WebView; a later attach builds a fresh one.
            var wv = _historyMap;
            // Cleared before disposal so later route pushes return early instead of scripting a
            // disposed WebView.
            _historyMap = null;
            if (wv != null && (_historyMapHost?.Children.Contains(wv) ?? false))
            {
                _historyMapHost.Children.Remove(wv);
            }
            try { wv?.Dispose(); } catch { }
            _historyMapHost = null;
            // Cleared so the next attach schedules a fresh map.
            _initScheduled = false;
        }
    }
}
