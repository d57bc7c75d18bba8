/*
 * Avalonia user control code-behind whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Melsavio.Views;

public partial class CareerLadderModalView : UserControl
{
    public CareerLadderModalView()
    {
        // Builds the control tree from the paired XAML markup.
        InitializeComponent();
    }
}
