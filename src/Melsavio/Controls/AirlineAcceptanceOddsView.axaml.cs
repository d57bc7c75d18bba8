using Avalonia;
using Avalonia.Controls;

namespace Melsavio.Controls;

// Acceptance odds per airline star tier (the StoreNetworkingOddsContext in its
// DataContext), shown in the networking products' info popup. Opening the popup
// replays the reveal of the odds with networking; closing it hides them again.
public partial class AirlineAcceptanceOddsView : UserControl
{
    public static readonly StyledProperty<bool> IsNetworkingBoostRevealedProperty =
        AvaloniaProperty.Register<AirlineAcceptanceOddsView, bool>(nameof(IsNetworkingBoostRevealed));

    public AirlineAcceptanceOddsView()
    {
        InitializeComponent();
    }

    public bool IsNetworkingBoostRevealed
    {
        get => GetValue(IsNetworkingBoostRevealedProperty);
        set => SetValue(IsNetworkingBoostRevealedProperty, value);
    }

    public void ReplayNetworkingBoost()
    {
        IsNetworkingBoostRevealed = false;
        IsNetworkingBoostRevealed = true;
    }

    public void StopNetworkingBoostReveal() => IsNetworkingBoostRevealed = false;
}
