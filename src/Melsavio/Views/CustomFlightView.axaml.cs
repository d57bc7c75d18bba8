/*
 * Avalonia user control whose constructor loads the XAML markup associated with its type.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Melsavio.Views;

public partial class CustomFlightView : UserControl
{
    public CustomFlightView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
