using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melsavio.ViewModels;
using WebViewControl;
using Melsavio.Services;

namespace Melsavio.Views;

public partial class ProfileView : UserControl
{
    // Sizing for the overflow-aware AIRLINE MASTERY row.
    private const double MasteryTileWidth   = 160;
    private const double MasteryTileSpacing = 12;  // strip StackPanel Spacing

    private WebView? _historyMap;
    private Panel?   _historyMapHost;
    private ProfileViewModel? _vm;
    private bool _initScheduled;

    public ProfileView()
    {
        InitializeComponent(true);
        DataContextChanged += OnDataContextChanged;

        // Recompute the overflow split when the host width changes (e.g. the
        // window is resized). SizeChanged fires once on first layout too,
        // which catches the initial render before EarnedAirlineMasteryBadges
        // is ever set.
        ProfileMasteryRow.SizeChanged += (_, _) => UpdateMasteryRow();

        AttachedToVisualTree += (_, _) =>
        {
            // DataContextChanged can fire BEFORE the visual tree is attached.
            // Re-run the subscribe + push now that the view is rooted, so the
            // map always initialises regardless of attach order.
            OnDataContextChanged(this, EventArgs.Empty);

            if (_initScheduled) return;
            _initScheduled = true;
            Dispatcher.UIThread.Post(InitHistoryMap, DispatcherPriority.Background);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            UnsubscribeViewModel();

            // Clearing the field before disposing makes later pushes no-ops instead of calling
            // into a disposed WebView.
            var dying = _historyMap;
            _historyMap = null;
            if (dying != null &&
                (_historyMapHost?.Children.Contains(dying) ?? false))
                _historyMapHost!.Children.Remove(dying);
            try { dying?.Dispose(); } catch { }
            _historyMapHost = null;
            // Reset so a later re-attach schedules a fresh map.
            _initScheduled = false;
        };
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribing first keeps the handlers from being attached twice when both
        // DataContextChanged and attach run this method.
        UnsubscribeViewModel();
        _vm = DataContext as ProfileViewModel;
        if (_vm != null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.EarnedAirlineMasteryBadges.CollectionChanged += OnMasteryBadgesChanged;
        }
        UpdateMasteryRow();
        PushHistory();
    }

    private void UnsubscribeViewModel()
    {
        if (_vm == null) return;
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.EarnedAirlineMasteryBadges.CollectionChanged -= OnMasteryBadgesChanged;
        _vm = null;
    }

    private void OnMasteryBadgesChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        UpdateMasteryRow();

    /// Splits EarnedAirlineMasteryBadges into visible strip + a single
    /// collapsible-overflow button based on the current row width. Reserves
    /// one slot for the overflow button whenever any item overflows.
    private void UpdateMasteryRow()
    {
        var all = _vm?.EarnedAirlineMasteryBadges;
        var total = all?.Count ?? 0;

        var rowWidth = ProfileMasteryRow.Bounds.Width;
        var tilePlusGap = MasteryTileWidth + MasteryTileSpacing;
        // n tiles need n*160 + (n-1)*12 width, so one spacing is added back before dividing by
        // 172. A 500-wide row gives floor(512/172) = 2. The floor of 1 keeps a zero-width row,
        // before first layout, from producing zero slots.
        var fit = Math.Max(1, (int)Math.Floor((rowWidth + MasteryTileSpacing) / tilePlusGap));

        // On overflow one slot goes to the "+N" button: 5 badges with fit 3 shows 2 tiles and
        // "+3". With fit 1, only the button shows.
        int visibleCount = total > fit ? fit - 1 : total;
        int hiddenCount  = total - visibleCount;

        var visible = all?.Take(visibleCount).ToArray() ?? Array.Empty<MasteryBadgeItem>();
        var current = ProfileMasteryBadges.ItemsSource as MasteryBadgeItem[];
        // Reassign only when the contents differ, so resizes that keep the same split do not
        // rebuild the strip's items.
        if (current == null || !current.SequenceEqual(visible))
            ProfileMasteryBadges.ItemsSource = visible;
        ProfileMasteryBadges.IsVisible = visibleCount > 0;

        ProfileMasteryOverflowCount.Text = $"+{hiddenCount}";
        ProfileMasteryOverflow.IsVisible = hiddenCount > 0;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ProfileViewModel.FlightHistoryRoutesJson))
            PushHistory();
    }

    private void InitHistoryMap()
    {
        if (_historyMap != null)
            return;

        var host = this.FindControl<Panel>("HistoryMapHost");
        if (host == null)
            return;

        try
        {
            var indexPath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Assets", "leaflet.html");
            // Without the asset no map is created and every push returns early.
            if (!System.IO.File.Exists(indexPath))
                return;

            _historyMapHost = host;
            _historyMap = new WebView();
            WebLocalization.AttachMap(_historyMap);
            // Index 0 puts the map behind the host's other children.
            host.Children.Insert(0, _historyMap);
            _historyMap.Navigated += (_, frameName) =>
            {
                // Only push history data once the MAIN frame finishes
                // loading — iframe navigations have a non-empty frameName
                // and would otherwise look like a second page-ready event.
                if (string.IsNullOrEmpty(frameName))
                    PushHistory();
            };
            _historyMap.Address = new Uri(indexPath).AbsoluteUri + "#history";
        }
        catch { }
    }

    private void PushHistory() => _ = PushHistoryAsync();

    private async Task PushHistoryAsync()
    {
        // A local copy keeps the call on one instance even if detach clears the field mid-call.
        var wv = _historyMap;
        if (wv == null) return;
        try
        {
            // With no view model, an empty array is drawn.
            var json = _vm?.FlightHistoryRoutesJson ?? "[]";
            await wv.EvaluateScriptFunction<bool>("drawHistory", json);
        }
        catch { }
    }
}
