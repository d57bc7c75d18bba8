/*
 * Shows a web-view history map for the selected leaderboard profile and keeps it in step with
 * view-model changes. A data-context change subscribes to the view model, and each change of
 * selected profile moves the subscription to the new profile and tears down any existing map. If
 * that profile is expanded, a timer polls until the named host panel exists, then creates the web
 * view. The profile's route JSON is passed to the page's drawHistory function after each
 * main-frame load and on every change of that JSON. Detaching disposes the map and the timer, and
 * reattaching rebuilds them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melsavio.ViewModels;
using WebViewControl;

namespace Melsavio.Views;

public partial class LeaderboardView : UserControl
{
    private LeaderboardViewModel? _viewModel;
    /// <summary>
    /// Only one profile handler is attached at a time, because ObserveSelectedProfile removes it
    /// from the old profile before taking the new one.
    /// </summary>
    private LeaderboardEntryViewModel? _profile;
    private WebView? _historyMap;
    private Panel? _historyMapHost;
    /// <summary>
    /// Non-null while a host search is running, which also stops a second search from being
    /// scheduled.
    /// </summary>
    private DispatcherTimer? _hostTimer;
    private int _hostAttempts;

    public LeaderboardView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Detaching disposed the map, so reattaching rebuilds it for the profile that is still
        // selected.
        AttachedToVisualTree += (_, _) =>
        {
            if (_viewModel?.SelectedProfile is not null)
                ObserveSelectedProfile();
        };
        DetachedFromVisualTree += (_, _) => DisposeHistoryMap();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Drops the handlers on the previous view model and profile so that they no longer call
        // into this view.
        Unsubscribe();
        _viewModel = DataContext as LeaderboardViewModel;
        if (_viewModel is not null)
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        ObserveSelectedProfile();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LeaderboardViewModel.SelectedProfile))
            ObserveSelectedProfile();
    }

    private void ObserveSelectedProfile()
    {
        if (_profile is not null)
            _profile.PropertyChanged -= OnProfilePropertyChanged;
        _profile = _viewModel?.SelectedProfile;
        if (_profile is not null)
            _profile.PropertyChanged += OnProfilePropertyChanged;
        // The old map is always cleared so it never shows another profile's routes, and it is
        // rebuilt only for an expanded profile.
        DisposeHistoryMap();
        if (_profile?.HasExpandedProfile == true)
            ScheduleHistoryMapInit();
    }

    private void ScheduleHistoryMapInit()
    {
        if (_profile is null || _historyMap is not null || _hostTimer is not null)
            return;

        _hostAttempts = 0;
        // The host panel may not exist yet, so the timer checks every 100 ms and gives up after 20
        // ticks, about two seconds.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _hostTimer = timer;
        timer.Tick += (_, _) =>
        {
            // A timer that DisposeHistoryMap has replaced or cleared stops itself on its next
            // tick.
            if (_hostTimer != timer)
            {
                timer.Stop();
                return;
            }

            _hostAttempts++;
            if (InitHistoryMap() || _hostAttempts >= 20)
            {
                timer.Stop();
                if (_hostTimer == timer)
                    _hostTimer = null;
            }
        };
        timer.Start();
    }

    private void OnProfilePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only expanding starts a build, so collapsing leaves the map in place until the selection
        // changes or the view detaches.
        if (e.PropertyName == nameof(LeaderboardEntryViewModel.HasExpandedProfile)
            && _profile?.HasExpandedProfile == true)
        {
            ScheduleHistoryMapInit();
        }

        if (e.PropertyName != nameof(LeaderboardEntryViewModel.FlightHistoryRoutesJson))
            return;

        PushHistory();
    }

    private bool InitHistoryMap()
    {
        if (_historyMap is not null)
            return true;

        var host = this.GetVisualDescendants()
            .OfType<Panel>()
            .FirstOrDefault(panel => panel.Name == "LeaderboardHistoryMapHost");
        // Returning false makes the timer retry on its next tick.
        if (host is null)
            return false;

        try
        {
            var assetPath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "Assets", "leaflet.html");
            // A missing asset is retried in the same way as a missing host.
            if (!System.IO.File.Exists(assetPath))
                return false;

            _historyMapHost = host;
            _historyMap = new WebView();
            Services.WebLocalization.AttachMap(_historyMap);
            // Index 0 puts the map beneath the host's other children when their ZIndex values are
            // equal.
            host.Children.Insert(0, _historyMap);
            _historyMap.Navigated += (_url, frameName) =>
            {
                // An empty frame name marks the main frame, so routes are sent after each
                // top-level load, when the page script exists.
                if (string.IsNullOrEmpty(frameName))
                    _ = PushHistoryAsync();
            };
            _historyMap.Address = new Uri(assetPath).AbsoluteUri + "#history";
            return true;
        }
        catch
        {
            // Removes and disposes a partly built map so that a later tick can start fresh.
            ClearHistoryMap();
            return false;
        }
    }

    private void PushHistory()
    {
        _ = PushHistoryAsync();
    }

    private async Task PushHistoryAsync()
    {
        if (_historyMap is null)
            return;
        try
        {
            // The local copy keeps this call on the same map even if a dispose nulls the field
            // while it awaits.
            var map = _historyMap;
            // With no profile or no JSON, an empty array is drawn.
            var routes = _profile?.FlightHistoryRoutesJson ?? "[]";
            await map.EvaluateScriptFunction<bool>("drawHistory", new[] { routes });
        }
        catch
        {
        }
    }

    private void DisposeHistoryMap()
    {
        _hostTimer?.Stop();
        _hostTimer = null;
        ClearHistoryMap();
    }

    private void ClearHistoryMap()
    {
        var map = _historyMap;
        _historyMap = null;
        // The map is removed only if it is still a child of the recorded host.
        if (map is not null && _historyMapHost?.Children.Contains(map) is true)
            _historyMapHost.Children.Remove(map);
        try
        {
            map?.Dispose();
        }
        catch
        {
        }
        _historyMapHost = null;
    }

    private void Unsubscribe()
    {
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        if (_profile is not null)
            _profile.PropertyChanged -= OnProfilePropertyChanged;
        _viewModel = null;
        _profile = null;
    }
}
