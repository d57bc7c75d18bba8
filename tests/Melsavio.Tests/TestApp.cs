using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Headless;
using Melsavio.Views;

[assembly: AvaloniaTestApplication(typeof(Melsavio.Tests.TestApp))]

namespace Melsavio.Tests;

public static class TestApp
{
    // The app keeps its data under the user's config folder (AppPaths.Root): give each test run its own.
    // Tests point firebase.config.json beside the test assembly at their stand-in: start each run
    // from the packaged one again, as a fresh build has it.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseOwnDataFolder()
    {
        // The module initializer runs before any test code, so AppPaths.Root already resolves
        // under the temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("melsavio-tests-").FullName);
        File.Copy(PackagedConfig(), Path.Combine(AppContext.BaseDirectory, "firebase.config.json"), overwrite: true);
    }

    /// <summary>
    /// CallerFilePath fixes this file's path at build time, so the source tree must be present
    /// where the tests run.
    /// </summary>
    private static string PackagedConfig([System.Runtime.CompilerServices.CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "src", "firebase.config.json"));

    // Each test gets its own App; each App start drops a binding validator (App.axaml.cs),
    // so put one back for the next test's start.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .AfterSetup(_ =>
            {
                // Inserts at the front until there are three validators.
                while (BindingPlugins.DataValidators.Count < 3)
                    BindingPlugins.DataValidators.Insert(0, new DataAnnotationsValidationPlugin());
            });

    // A sign-in keeps its session in AppPaths.Root and MainViewModel restores a kept session when it
    // starts: an earlier test's pilot would be loaded (and reach career creation) while this test signs
    // in its own. Each test's app starts signed out, as on a fresh install.
    public static void ForgetSavedSession()
    {
        var session = Path.Combine(Melsavio.Services.AppPaths.Root, "auth-session.json");
        if (File.Exists(session)) File.Delete(session);
    }

    // App's own start on a fresh App object: its registrations, MainViewModel and MainWindow.
    // App drops the first binding validator at each start; put it back for the next start.
    // A restart keeps the saved session, as the next start of the program does.
    public static MainWindow StartMainWindow(bool restart = false)
    {
        if (!restart) ForgetSavedSession();
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        var app = new App { ApplicationLifetime = desktop };
        // The validator count before the start is the level restored after it.
        var validators = BindingPlugins.DataValidators.Count;
        app.OnFrameworkInitializationCompleted();
        while (BindingPlugins.DataValidators.Count < validators)
            BindingPlugins.DataValidators.Insert(0, new DataAnnotationsValidationPlugin());
        return (MainWindow)desktop.MainWindow!;
    }
}
