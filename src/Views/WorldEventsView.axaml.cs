using Avalonia.Controls;

namespace Melsavio.Views;

// World events page (WorldEventsViewModel): the event calendar by category, a
// featured event, and the selected event's detail with save and add-to-roster.
public partial class WorldEventsView : UserControl
{
    public WorldEventsView()
    {
        InitializeComponent();
    }
}
