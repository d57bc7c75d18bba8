using Avalonia.Controls.ApplicationLifetimes;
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
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        var app = new App { ApplicationLifetime = desktop };
        app.OnFrameworkInitializationCompleted();

        var window = Assert.IsType<MainWindow>(desktop.MainWindow);
        Assert.IsType<MainViewModel>(window.DataContext);
        window.Show();
        Assert.True(window.IsVisible);
    }
}
