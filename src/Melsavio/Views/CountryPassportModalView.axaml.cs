/*
 * Runs a modal passport panel that, while its view model reports IsVisible and the view is in the
 * visual tree, listens to every key and pointer press in the window, closes on Escape, and focuses
 * the search box. When the panel closes, focus goes back to the control that had it before, or
 * else to a button bound to OpenCommand. The view subscribes to the view model only while
 * attached, and DataContext changes re-run the attach logic. Search, filter, sort and selection
 * changes post background work that scrolls the lists to the top and copies the view model's
 * filter and sort flags into the toggle buttons. A shared version counter cancels posted focus
 * callbacks once a newer begin or end has run.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melsavio.Controls;
using Melsavio.ViewModels;

namespace Melsavio.Views;

public partial class CountryPassportModalView : UserControl
{
    private const double CompactLayoutBreakpoint = 1120;
    private const double CompactDetailWidth = 340;
    private const double RegularDetailWidth = 380;
    private CountryPassportViewModel? _viewModel;
    /// <summary>
    /// Held weakly and only between the start and end of a session, so a control removed while the
    /// modal is open is not kept alive by this view.
    /// </summary>
    private WeakReference<Control>? _previousFocus;
    private TopLevel? _modalTopLevel;
    private bool _modalSessionActive;
    private bool _isAttached;
    /// <summary>
    /// Set by any key press and cleared by any pointer press during a session; it picks Tab or
    /// Pointer navigation when focus is restored.
    /// </summary>
    private bool _restoreFocusWithKeyboardCue;
    /// <summary>
    /// Bumped by each begin and end; a posted focus callback captures the value and does nothing if
    /// the counter has moved on, so only the latest request acts.
    /// </summary>
    private int _focusRequestVersion;

    public CountryPassportModalView()
    {
        InitializeComponent();
        // Before attachment this handler ignores the change, and the attach handler reads
        // DataContext itself.
        DataContextChanged += OnDataContextChanged;
        SizeChanged += OnPassportSizeChanged;
        AttachedToVisualTree += (_, _) =>
        {
            _isAttached = true;
            AttachViewModel(DataContext as CountryPassportViewModel);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _isAttached = false;
            // Leaving the tree ends the session without restoring focus.
            DetachViewModel();
        };
    }

    private void OnPassportSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Sets the width of column index 2 from the new width: 1000 px gives 340 and 1200 gives
        // 380.
        PassportBody.ColumnDefinitions[2].Width =
            e.NewSize.Width < CompactLayoutBreakpoint
                ? new GridLength(CompactDetailWidth)
                : new GridLength(RegularDetailWidth);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_isAttached)
        {
            AttachViewModel(DataContext as CountryPassportViewModel);
        }
    }

    private void AttachViewModel(CountryPassportViewModel? viewModel)
    {
        // The same instance only re-checks the session, which avoids a second PropertyChanged
        // subscription.
        if (ReferenceEquals(_viewModel, viewModel))
        {
            SynchronizeModalSession();
            return;
        }
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }
        // The old view model's session ends and restores focus before the new one can begin its
        // own.
        if (_modalSessionActive)
        {
            EndModalSession(restoreFocus: true);
        }

        _viewModel = viewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
        QueueSemanticToggleSync();
        SynchronizeModalSession();
    }

    private void DetachViewModel()
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }
        _viewModel = null;
        EndModalSession(restoreFocus: false);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CountryPassportViewModel.IsVisible))
        {
            SynchronizeModalSession();
            return;
        }
        // Search, filter or sort changes alter both lists, so both scroll to the top and the
        // toggles are resynchronized.
        if (e.PropertyName is nameof(CountryPassportViewModel.SearchText) or nameof(CountryPassportViewModel.Filter) or nameof(CountryPassportViewModel.SortRecentFirst))
        {
            QueueCollectionScrollReset();
            QueueAirportScrollReset();
            QueueSemanticToggleSync();
            return;
        }
        if (e.PropertyName == nameof(CountryPassportViewModel.SelectedStamp))
        {
            QueueAirportScrollReset();
        }
    }

    private void SynchronizeModalSession()
    {
        // The session needs both a visible view model and attachment; if either is missing, the
        // session ends.
        if (_viewModel?.IsVisible == true && this.IsAttachedToVisualTree())
        {
            BeginModalSession();
            return;
        }
        EndModalSession(restoreFocus: true);
    }

    private void BeginModalSession()
    {
        // Repeat calls keep the focus that was captured first.
        if (_modalSessionActive)
        {
            return;
        }
        _modalSessionActive = true;
        _restoreFocusWithKeyboardCue = false;
        var topLevel = TopLevel.GetTopLevel(this);
        // Captured before focus moves into the modal, so it can be given back on close.
        var focused = topLevel?.FocusManager?.GetFocusedElement() as Control;
        _previousFocus = focused is null ? null : new WeakReference<Control>(focused);
        _modalTopLevel = topLevel;
        // The tunnel route with handledEventsToo lets the modal see every key and pointer press in
        // the window before inner controls do, including presses that they handle.
        _modalTopLevel?.AddHandler(
            KeyDownEvent,
            OnModalKeyDown,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        _modalTopLevel?.AddHandler(
            PointerPressedEvent,
            OnModalPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        QueueCollectionScrollReset();
        QueueAirportScrollReset();
        QueueSemanticToggleSync();
        // Posting at background priority lets layout settle first; if the session ended or a newer
        // request ran in the meantime, the callback does nothing.
        var requestVersion = ++_focusRequestVersion;
        Dispatcher.UIThread.Post(
            () =>
            {
                if (_modalSessionActive &&
                    requestVersion == _focusRequestVersion &&
                    SearchBox.IsEffectivelyVisible &&
                    SearchBox.IsEffectivelyEnabled)
                {
                    SearchBox.Focus(NavigationMethod.Tab);
                }
            },
            DispatcherPriority.Background);
    }

    private void EndModalSession(bool restoreFocus)
    {
        // With no active session there are no handlers to remove, but a call that doesn't restore
        // focus still drops any stored previous focus.
        if (!_modalSessionActive)
        {
            if (!restoreFocus)
            {
                _previousFocus = null;
            }
            return;
        }
        _modalSessionActive = false;
        // This increment also cancels a pending search-box focus posted by BeginModalSession.
        var requestVersion = ++_focusRequestVersion;
        if (_modalTopLevel is not null)
        {
            _modalTopLevel.RemoveHandler(KeyDownEvent, OnModalKeyDown);
            _modalTopLevel.RemoveHandler(PointerPressedEvent, OnModalPointerPressed);
        }
        _modalTopLevel = null;
        // Copied into locals before the fields are cleared, because the posted callback runs
        // later.
        var previousFocus = _previousFocus;
        var navigationMethod = _restoreFocusWithKeyboardCue
            ? NavigationMethod.Tab
            : NavigationMethod.Pointer;
        _previousFocus = null;
        if (!restoreFocus)
        {
            return;
        }
        Dispatcher.UIThread.Post(
            () =>
            {
                if (_modalSessionActive || requestVersion != _focusRequestVersion)
                {
                    return;
                }
                if (previousFocus?.TryGetTarget(out var control) == true &&
                    CanReceiveFocus(control))
                {
                    control.Focus(navigationMethod);
                    return;
                }
                // If the saved control was collected or is detached, hidden, disabled or
                // unfocusable, focus falls back to a button that runs OpenCommand.
                FocusPassportOpenerFallback(navigationMethod);
            },
            DispatcherPriority.Background);
    }

    private void OnModalKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_modalSessionActive)
        {
            return;
        }
        // Any key marks keyboard use, not only Escape.
        _restoreFocusWithKeyboardCue = true;
        if (e.Key != Key.Escape || _viewModel is null)
        {
            return;
        }
        if (_viewModel.CloseCommand.CanExecute(null))
        {
            _viewModel.CloseCommand.Execute(null);
        }
        // Escape is marked handled even when CloseCommand can't execute, so it stops here either
        // way.
        e.Handled = true;
    }

    private void OnModalPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_modalSessionActive)
        {
            _restoreFocusWithKeyboardCue = false;
        }
    }

    /// <summary>
    /// A click flips the toggle's own IsChecked; the posted sync then overwrites it with the view
    /// model's flags.
    /// </summary>
    private void OnSemanticToggleClicked(object? sender, RoutedEventArgs e) =>
        QueueSemanticToggleSync();

    private void QueueSemanticToggleSync()
    {
        Dispatcher.UIThread.Post(
            () =>
            {
                if (_viewModel is not { } viewModel)
                {
                    return;
                }
                // SetCurrentValue changes the value without replacing any binding on IsChecked.
                AllFilterToggle.SetCurrentValue(ToggleButton.IsCheckedProperty, viewModel.IsAllFilter);
                StampedFilterToggle.SetCurrentValue(ToggleButton.IsCheckedProperty, viewModel.IsStampedFilter);
                UnvisitedFilterToggle.SetCurrentValue(ToggleButton.IsCheckedProperty, viewModel.IsLockedFilter);
                RecentSortToggle.SetCurrentValue(ToggleButton.IsCheckedProperty, viewModel.IsRecentSortActive);
                AlphabeticalSortToggle.SetCurrentValue(ToggleButton.IsCheckedProperty, viewModel.IsAlphabeticalSortActive);
            },
            DispatcherPriority.Background);
    }

    private void QueueCollectionScrollReset()
    {
        Dispatcher.UIThread.Post(
            () =>
            {
                // Only runs when there is at least one row; a null view model makes the comparison
                // false.
                if (_viewModel?.VisibleRows.Count > 0)
                {
                    ScrollToTop(PassportRows);
                }
            },
            DispatcherPriority.Background);
    }

    private void QueueAirportScrollReset()
    {
        Dispatcher.UIThread.Post(
            () =>
            {
                if (_viewModel?.VisibleAirports.Count > 0)
                {
                    ScrollToTop(AirportRows);
                }
            },
            DispatcherPriority.Background);
    }

    private static void ScrollToTop(ListBox list)
    {
        // After scrolling item 0 into view, the first ScrollViewer in the list's visual tree gets
        // a vertical offset of 0, and its horizontal offset is kept.
        list.ScrollIntoView(0);
        var scrollViewer = list.GetVisualDescendants()
            .OfType<ScrollViewer>()
            .FirstOrDefault();
        if (scrollViewer is not null)
        {
            scrollViewer.Offset = new Vector(scrollViewer.Offset.X, 0);
        }
    }

    /// <summary>
    /// All four conditions must hold, so a control that is hidden through a parent or disabled
    /// through a parent is rejected.
    /// </summary>
    private static bool CanReceiveFocus(Control control) =>
        control.IsAttachedToVisualTree() &&
        control.IsEffectivelyVisible &&
        control.IsEffectivelyEnabled &&
        control.Focusable;

    private void FocusPassportOpenerFallback(NavigationMethod navigationMethod)
    {
        if (_viewModel is null || TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            return;
        }

        // Searches the whole window for the first focusable Button whose Command is the same
        // instance as OpenCommand; if none is found, focus is left unchanged.
        topLevel.GetVisualDescendants()
            .OfType<Button>()
            .FirstOrDefault(
                button =>
                    ReferenceEquals(button.Command, _viewModel.OpenCommand) &&
                    CanReceiveFocus(button))?
            .Focus(navigationMethod);
    }
}
