/*
 * Presents one or more world events as cards and ends the dialog through a single close callback,
 * called at most once with either the chosen event or null. After that close, preference changes
 * and presentation reports are no longer forwarded, and preview mode never reports presentation.
 * SetAvailableWidth recomputes card and image sizes from a layout width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Melsavio.Models;
namespace Melsavio.ViewModels;
/// <summary>Wraps one or more active server-published events with the in-app close behaviour.</summary>
public sealed class WeeklyEventsViewModel : ViewModelBase {
    private bool _closed;
    private bool _presented;
    private readonly Action? _onPresented;
    private readonly Action<bool>? _preferenceChanged;
    private bool _showWeeklyPreviews = true;
    private double _cardWidth = 880;
    private double _imageHeight = 350;
    public WeeklyEventsViewModel(
        IEnumerable<WorldEvent> events,
        DateTimeOffset now,
        Action<WorldEvent?> close,
        bool isPreview = false,
        Action<bool>? preferenceChanged = null,
        Action? presented = null) {
        _preferenceChanged = preferenceChanged;
        _onPresented = presented;
        IsPreview = isPreview;
        // Every event is wrapped with saved set to false.
        Events = events.Select(e => new WorldEventItemViewModel(e, now, saved: false)).ToArray();
        CloseCommand = new RelayCommand(() => CloseWith(null));
        ViewEventCommand = new RelayCommand<WorldEventItemViewModel>(item => {
            // Items not belonging to this dialog's Events are ignored.
            if (item != null && Events.Contains(item)) CloseWith(item.Event);
        });
        void CloseWith(WorldEvent? selected) {
            // Guards against a second close, such as a close click after choosing an event.
            if (_closed) return;
            _closed = true;
            close(selected);
        }
    }
    public IReadOnlyList<WorldEventItemViewModel> Events { get; }
    public bool IsPreview { get; }
    public bool HasMultipleEvents => Events.Count > 1;
    public double PreferredWidth => HasMultipleEvents ? 1120 : 980;
    public bool ShowWeeklyPreviews {
        get => _showWeeklyPreviews;
        set {
            // Only real changes are forwarded, and none once the dialog has closed.
            if (SetProperty(ref _showWeeklyPreviews, value) && !_closed) {
                _preferenceChanged?.Invoke(value);
            }
        }
    }
    public double CardWidth { get => _cardWidth; private set => SetProperty(ref _cardWidth, value); }
    public double ImageHeight { get => _imageHeight; private set => SetProperty(ref _imageHeight, value); }
    public ICommand CloseCommand { get; }
    public ICommand ViewEventCommand { get; }
    /// <summary>Idempotently records that the events were shown outside preview mode, before closing.</summary>
    public void ReportPresented() {
        if (_presented || _closed || IsPreview) return;
        _presented = true;
        _onPresented?.Invoke();
    }
    public void SetAvailableWidth(double width) {
        if (width <= 0) return;
        // Two columns only with several events and width of at least 800: width 1000 gives cards
        // of (1000 − 40) / 2 = 480 and images 290; one event at 1000 gives a 980 card and an image
        // of 420 clamped to 390; one event at 500 gives 480 and 270.
        var columns = HasMultipleEvents && width >= 800 ? 2 : 1;
        CardWidth = Math.Max(240, (width - (columns * 20)) / columns);
        ImageHeight = HasMultipleEvents ? columns == 2 ? 290 : 270 : Math.Clamp(width * 0.42, 270, 390);
    }
}
