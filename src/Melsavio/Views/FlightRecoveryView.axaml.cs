/*
 * code-behind for a control whose layout comes entirely from its paired markup.
 */
using Avalonia.Controls;

namespace Melsavio.Views
{
    public partial class FlightRecoveryView : UserControl
    {
        public FlightRecoveryView()
        {
            InitializeComponent();
        }
    }
}
