using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Melsavio.Tests.TestApp))]

namespace Melsavio.Tests;

// Starts the real App headless, with a desktop lifetime so that App opens its MainWindow.
public static class TestApp
{
    public static readonly ClassicDesktopStyleApplicationLifetime Desktop = new();

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure(() => new App { ApplicationLifetime = Desktop })
            .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
