/*
 * Avalonia user control whose content comes entirely from its XAML, loaded when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Melsavio.Views;

public class UsernameSetupView : UserControl
{
    public UsernameSetupView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading, leaving the control empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true) { if (loadXaml) { AvaloniaXamlLoader.Load(this); } }
}
