/*
 * Code-behind for a roles view: it focuses the country search box when the filter popup opens, and
 * on Escape closes the popup and moves focus to the filter button.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;

namespace Melsavio.Views;

public partial class SeeAllRolesView : UserControl
{
    public SeeAllRolesView()
    {
        InitializeComponent();
    }

    private void OnCountryPopupOpened(object? sender, EventArgs e)
    {
        // Posting at Loaded priority defers focusing until the popup content is loaded; the IsOpen
        // check skips it if the popup closed meanwhile.
        Dispatcher.UIThread.Post(() =>
        {
            if (CountryFilterPopup.IsOpen)
            {
                CountrySearch.Focus();
            }
        }, DispatcherPriority.Loaded);
    }

    private void OnCountryPopupKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // SetCurrentValue closes the popup without replacing a binding on IsOpen.
        CountryFilterPopup.SetCurrentValue(Popup.IsOpenProperty, false);
        CountryFilterButton.Focus();
        e.Handled = true;
    }
}
