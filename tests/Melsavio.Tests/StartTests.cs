using Avalonia.Headless.XUnit;
using Melsavio.ViewModels;
using Melsavio.Views;
using Xunit;

namespace Melsavio.Tests;

public class StartTests
{
    // The start job: App's own registrations resolve MainViewModel and the main window opens on it.
    [AvaloniaFact]
    public void App_opens_main_window_bound_to_main_view_model()
    {
        // StartMainWindow forgets any saved session first, so the window opens signed out.
        var window = Assert.IsType<MainWindow>(TestApp.StartMainWindow());
        Assert.IsType<MainViewModel>(window.DataContext);
        window.Show();
        Assert.True(window.IsVisible);
    }
}
