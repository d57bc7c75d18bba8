/*
 * Code-behind for an Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Melsavio.Views
{
    public partial class ServerGradingView : UserControl
    {
        public ServerGradingView()
        {
            InitializeComponent();
        }
    }
}
