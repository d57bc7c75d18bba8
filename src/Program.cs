/*
 * Entry point. Velopack's startup hook runs first. The smoke-test argument then runs that test and
 * returns its exit code instead of starting the desktop app.
 */
using Avalonia;
using Melsavio.Services;
using Velopack;

namespace Melsavio;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        VelopackApp.Build().Run();
        if (args.Contains(ReleaseSmokeRunner.Argument))
            return ReleaseSmokeRunner.RunAsync().GetAwaiter().GetResult();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
