/*
 * Connects a modal of weekly event cards to its view model: card width changes are passed on as
 * available width, a visible, laid-out modal card reports that it is presented, and Escape runs
 * the close command. A WeeklyEventsViewModel data context opens the modal by saving the focused
 * element, resetting scroll and focusing the close button after layout; any other data context
 * hands focus back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Melsavio.ViewModels;
using System;

namespace Melsavio.Views;

public partial class WeeklyEventsModalView : UserControl
{
    // Remembers which control had focus while the modal is open and gives it
    // back when the modal closes.
    private IInputElement? _returnFocus;

    public WeeklyEventsModalView()
    {
        InitializeComponent();
    }

    private void OnCardsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplySize();
    }

    private void ApplySize()
    {
        if (DataContext is WeeklyEventsViewModel vm)
        {
            vm.SetAvailableWidth(EventCards.Bounds.Width);
        }
    }

    private void OnModalLayoutUpdated(object? sender, EventArgs e)
    {
        if (!IsEffectivelyVisible)
        {
            return;
        }

        if (ModalCard.Bounds.Width > 0 && ModalCard.Bounds.Height > 0 &&
            DataContext is WeeklyEventsViewModel vm)
        {
            vm.ReportPresented();
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is WeeklyEventsViewModel)
        {
            _returnFocus = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
            EventScroll.Offset = default(Vector);
            // Posted at Loaded priority so the cards' bounds and visibility are current before
            // width is read and focus moves.
            Dispatcher.UIThread.Post(() =>
            {
                ApplySize();
                if (IsEffectivelyVisible)
                {
                    ClosePreview.Focus();
                }
            }, DispatcherPriority.Loaded);
            return;
        }

        // Focus goes back only to a still-visible control; otherwise the saved element is dropped.
        if (_returnFocus is Control control && control.IsEffectivelyVisible)
        {
            control.Focus();
        }

        _returnFocus = null;
    }

    private void OnModalKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is WeeklyEventsViewModel vm)
        {
            vm.CloseCommand.Execute(null);
            e.Handled = true;
        }
    }
}
