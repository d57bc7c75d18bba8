/*
 * Code-behind for an Avalonia user control whose constructor loads its markup.
 */
using Avalonia.Controls;

namespace Melsavio.Views;

public partial class UpdatePanelView : UserControl
{
    public UpdatePanelView()
    {
        // Without this call, the controls declared in the markup are never created.
        InitializeComponent();
    }
}
