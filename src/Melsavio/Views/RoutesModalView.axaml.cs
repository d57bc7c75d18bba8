using Avalonia.Controls;

namespace Melsavio.Views;

// The airline routes list modal (RoutesModalViewModel): every route of one airline,
// sortable by route, callsign, aircraft, distance and duration.
public partial class RoutesModalView : UserControl
{
    public RoutesModalView()
    {
        InitializeComponent();
    }
}
