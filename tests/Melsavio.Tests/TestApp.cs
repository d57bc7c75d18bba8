using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Melsavio.Tests.TestApp))]

namespace Melsavio.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
