/*
 * Code-behind for a user control whose constructor loads its paired markup through
 * AvaloniaXamlLoader.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Melsavio.Views;

public partial class SidebarNavigationView : UserControl
{
    public SidebarNavigationView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
