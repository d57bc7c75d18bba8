/*
 * Code-behind for a user control that initializes its markup-defined content when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Melsavio.Views;

public partial class SimBriefSetupView : UserControl
{
    public SimBriefSetupView()
    {
        InitializeComponent();
    }
}
