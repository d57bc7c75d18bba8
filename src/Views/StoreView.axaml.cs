/*
 * Code-behind for a store screen that does two jobs: it manages the purchase receipt's keyboard
 * focus and Escape closing, and it drives product info popups. Each info control's popup is the
 * first Popup among its siblings in the parent panel. Hovering over the control or focusing it
 * opens the popup, and clicking pins it open. A pinned popup stays open until it is clicked again,
 * loses focus, gets Escape or closes itself. When a popup opens, any AirlineAcceptanceOddsView
 * inside it is replayed after layout, and when the popup closes that view is stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melsavio.Controls;
using Melsavio.ViewModels;

namespace Melsavio.Views;

public partial class StoreView : UserControl
{
    /// <summary>
    /// Popups whose odds view was replayed on open, so the close handler can stop that same view
    /// without searching again.
    /// </summary>
    private readonly Dictionary<Popup, AirlineAcceptanceOddsView> _openOddsViews = new();
    /// <summary>
    /// Popups pinned by a click; a pointer exit leaves these open.
    /// </summary>
    private readonly HashSet<Popup> _pinnedInfoPopups = new();

    public StoreView()
    {
        InitializeComponent();

        PurchaseReceiptPanel.PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && PurchaseReceiptPanel.IsVisible)
            {
                // Posted so focus moves only after the visibility change settles.
                // IsEffectivelyVisible is checked again because an ancestor may be hidden, or the
                // panel hidden again, before this runs.
                Dispatcher.UIThread.Post(() =>
                {
                    if (PurchaseReceiptPanel.IsEffectivelyVisible)
                    {
                        ReceiptDoneButton.Focus();
                    }
                });
            }
        };

        // Handles a receipt that is already visible when the view is attached, since no IsVisible
        // change fires in that case.
        AttachedToVisualTree += (_, _) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (PurchaseReceiptPanel.IsEffectivelyVisible)
                {
                    ReceiptDoneButton.Focus();
                }
            });
        };

        // Tunnel routing lets this view see Escape before the focused child does, so the receipt
        // closes wherever focus is.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape
                && DataContext is StoreViewModel { IsPurchaseReceiptVisible: true } vm)
            {
                vm.ClosePurchaseReceiptCommand.Execute(null);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private void OnProductInfoPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is Control control)
        {
            OpenProductInfoPopup(control);
        }
    }

    private void OnProductInfoPointerExited(object? sender, PointerEventArgs e)
    {
        // A focused control keeps its popup open, so moving the pointer away does not close it for
        // a keyboard user.
        if (sender is Control control
            && !control.IsFocused
            && FindProductInfoPopup(control) is { } popup
            && !_pinnedInfoPopups.Contains(popup))
        {
            popup.IsOpen = false;
        }
    }

    private void OnProductInfoGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (sender is Control control)
        {
            OpenProductInfoPopup(control);
        }
    }

    private void OnProductInfoLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control
            && FindProductInfoPopup(control) is { } popup)
        {
            // Losing focus closes the popup even if it was pinned.
            _pinnedInfoPopups.Remove(popup);
            popup.IsOpen = false;
        }
    }

    private void OnProductInfoClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || FindProductInfoPopup(control) is not { } popup)
        {
            return;
        }

        // Remove returns true only when the popup was pinned, so a second click unpins and closes
        // it. Marking the event handled stops the click from going any further.
        if (_pinnedInfoPopups.Remove(popup))
        {
            popup.IsOpen = false;
        }
        else
        {
            _pinnedInfoPopups.Add(popup);
            OpenProductInfoPopup(control);
        }

        e.Handled = true;
    }

    private void OnProductInfoKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape
            || sender is not Control control
            || FindProductInfoPopup(control) is not { } popup)
        {
            return;
        }

        _pinnedInfoPopups.Remove(popup);
        popup.IsOpen = false;
        e.Handled = true;
    }

    private static void OpenProductInfoPopup(Control control)
    {
        if (FindProductInfoPopup(control) is not { } popup)
        {
            return;
        }

        // Anchors the popup to the control that triggered it.
        popup.PlacementTarget = control;
        popup.IsOpen = true;
    }

    private void OnProductInfoPopupOpened(object? sender, EventArgs e)
    {
        if (sender is not Popup popup)
        {
            return;
        }

        // Loaded priority runs after layout, so the popup's child tree exists for the descendant
        // search. IsOpen is checked again because the popup may have closed in the meantime.
        Dispatcher.UIThread.Post(() =>
        {
            if (!popup.IsOpen || FindNetworkingOddsView(popup) is not { } oddsView)
            {
                return;
            }

            _openOddsViews[popup] = oddsView;
            oddsView.ReplayNetworkingBoost();
        }, DispatcherPriority.Loaded);
    }

    private void OnProductInfoPopupClosed(object? sender, EventArgs e)
    {
        if (sender is not Popup popup)
        {
            return;
        }

        // A close from any cause clears the pin, so the next hover starts unpinned.
        _pinnedInfoPopups.Remove(popup);
        if (_openOddsViews.Remove(popup, out var oddsView))
        {
            oddsView.StopNetworkingBoostReveal();
        }
        else
        {
            // Fallback for when the open handler never recorded the view, for example if the popup
            // closed before its posted work ran.
            FindNetworkingOddsView(popup)?.StopNetworkingBoostReveal();
        }
    }

    private static AirlineAcceptanceOddsView? FindNetworkingOddsView(Popup popup)
    {
        // Checks the direct child first, then the first odds view in its visual subtree. Returns
        // null when the popup has no child or no such view.
        return popup.Child as AirlineAcceptanceOddsView
            ?? popup.Child?.GetVisualDescendants().OfType<AirlineAcceptanceOddsView>().FirstOrDefault();
    }

    private static Popup? FindProductInfoPopup(Control control)
    {
        // Returns null when the parent is not a Panel or holds no Popup.
        return control.Parent is Panel panel
            ? panel.Children.OfType<Popup>().FirstOrDefault()
            : null;
    }
}
