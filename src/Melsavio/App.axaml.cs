/*
 * Boots the Avalonia application: it forces localization and popup setup before the XAML loads,
 * hooks crash logging onto three exception sources, builds the dependency-injection container,
 * eagerly starts the PA and announcement services, and then creates the main window with its view
 * model. ConfigureServices registers the services mostly as singletons and the view models as
 * transients. It chooses the SimConnect implementation by probing for the managed SimConnect
 * assembly. On desktop exit, queued career progress is flushed within a three-second bound and a
 * staged update is applied. The exit handler reads the main view model through a reference
 * captured when the window is created.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Melsavio.Views;
using Melsavio.ViewModels;
using Melsavio.Services;

namespace Melsavio
{
    public class App : Application
    {
        public override void Initialize()
        {
            // Touching the static instance forces the localization service to be created before
            // AvaloniaXamlLoader.Load parses the markup.
            _ = LocalizationService.Instance;
            Controls.PopupGlass.Initialize();
            // A failed XAML load is written to stderr and then rethrown, so the app still stops,
            // but the cause shows on the console first.
            try { AvaloniaXamlLoader.Load(this); }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[Melsavio] XAML load failed: {ex}");
                throw;
            }
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // This stays null until the desktop branch builds the main view model. If startup
            // failed or the app exits earlier, ExitServices sees null and skips the career flush.
            MainViewModel? mainVmRef = null;
            // Every crash is appended to logs\crash.log in the data directory.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // Both this handler and the dispatcher handler mark the exception as handled after
            // logging it. The AppDomain handler above can only record the failure.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandledException;
            // Remove default data validation to avoid conflicts with CommunityToolkit.Mvvm
            BindingPlugins.DataValidators.RemoveAt(0);

            // Setup dependency injection
            var services = new ServiceCollection();
            ConfigureServices(services);
            // The provider is kept in a field so ExitServices can still resolve services during
            // shutdown.
            _serviceProvider = services.BuildServiceProvider();
            try
            {
                // Seeding must come before EnsureLoaded so that a first run loads the defaults it
                // has just written.
                PaStore.SeedDefaultsIfFirstRun();
                PaStore.EnsureLoaded();
                // These resolutions are made only for their side effects: they construct the
                // flight stage service and the orchestrator singletons now instead of on first
                // use. Any failure is caught below and the app carries on without PA.
                _serviceProvider.GetRequiredService<IFlightStageService>();
                _serviceProvider.GetRequiredService<AnnouncementOrchestrator>();
            }
            catch (Exception paEx)
            {
                Console.WriteLine("PA init failed (non-fatal): " + paEx.Message);
            }
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                void ExitServices()
                {
                    // Push any still-queued career progress to the server before
                    // the process dies (bound to 3 s, so a dead connection
                    // can't hang the window shut).
                    try
                    {
                        // The flush runs only when a user is signed in, the cloud career service
                        // resolves, and that service reports it is configured.
                        if (mainVmRef?.CurrentUser is { } user &&
                            _serviceProvider!.GetService(typeof(ICloudCareerService))
                                is ICloudCareerService cloud && cloud.IsConfigured)
                        {
                            // The token source and the Wait below share the same three-second
                            // limit. The token asks FlushAsync to stop, and the Wait stops
                            // blocking even if it doesn't. Task.Run moves the flush off the
                            // calling thread's synchronization context, so blocking on Wait cannot
                            // deadlock against the flush's own continuations.
                            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                            System.Threading.Tasks.Task.Run(() => cloud.FlushAsync(user, cts.Token))
                                .Wait(TimeSpan.FromSeconds(3));
                        }
                    }
                    catch { }
                    // Apply a downloaded update only after the app really closes.
                    try { _serviceProvider!.GetRequiredService<IAppUpdateService>().ApplyStagedOnExit(); } catch { }
                }

                // The handler is attached before the window is built, so it fires even if
                // view-model creation fails. In that case mainVmRef is null and only the staged
                // update is applied.
                desktop.Exit += (_, _) => ExitServices();

                try
                {
                    // MainViewModel is registered as transient, so this one resolution is the
                    // instance the window and the exit flush both use.
                    var mainViewModel = _serviceProvider.GetRequiredService<MainViewModel>();
                    mainVmRef = mainViewModel;
                    desktop.MainWindow = new MainWindow
                    {
                        DataContext = mainViewModel,
                    };
                }
                catch (Exception ex)
                {
                    // Log but don't crash - open window directly
                    Console.Error.WriteLine($"[Melsavio] Startup failed: {ex}");
                    // The fallback window has no DataContext, so its bindings resolve to nothing,
                    // but the app still opens.
                    desktop.MainWindow = new MainWindow();
                }
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
            {
                // Unlike the desktop branch, this one has no try/catch and no exit hook, so a
                // resolution failure here propagates out of startup.
                var mainViewModel = _serviceProvider!.GetRequiredService<MainViewModel>();
                singleViewPlatform.MainView = new MainWindow
                {
                    DataContext = mainViewModel
                };
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Catch-all for managed background exceptions (timers, fire-and-forget
        /// tasks). Writes logs\crash.log in the data directory.
        /// </summary>
        private void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not always an Exception. In that case null is logged and the
            // message text after the source is empty. The runtime still terminates the process
            // after this event; the handler only leaves a record.
            LogCrash("AppDomain.UnhandledException", e.ExceptionObject as Exception);
        }

        private void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            LogCrash("TaskScheduler.UnobservedTaskException", e.Exception);
            // Keep the process alive: one dodgy background task must not
            // kill a session. The crash log keeps the cause visible.
            e.SetObserved();
        }

        // A UI-thread exception (bad binding, template, handler) would otherwise
        // tear the whole app down with no trace — log it to logs\crash.log and
        // keep the app alive, the same policy as the background-task handler.
        private void OnDispatcherUnhandledException(object? sender, Avalonia.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogCrash("Dispatcher.UIThread.UnhandledException", e.Exception);
            // Setting Handled stops the dispatcher from rethrowing, so the UI keeps running after
            // a faulty handler or binding.
            e.Handled = true;
        }

        /// <summary>
        /// Each entry is appended with a UTC timestamp in the sortable "u" format and its source
        /// label. The exception text can span several lines. Directory creation and the write sit
        /// inside one try, so a read-only or missing data root is silently ignored.
        /// </summary>
        private static void LogCrash(string source, Exception? ex)
        {
            try
            {
                var dir = Path.Combine(AppPaths.Root, "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "crash.log"),
                    $"[{DateTime.UtcNow:u}] {source}: {ex}{Environment.NewLine}");
            }
            catch { /* logging must never throw */ }
        }

        // Decides whether the real SimConnect service or the unavailable
        // fallback gets registered: true when the managed SimConnect assembly
        // can be loaded from the references or one of the known paths.
        private bool IsSimConnectAvailable()
        {
            try
            {
                // The first check looks only at the metadata references compiled into this
                // assembly. Assembly.Load can still throw if the referenced file is absent, and
                // that case falls through to the path probe.
                var managedAssembly = Assembly.GetExecutingAssembly()
                    .GetReferencedAssemblies()
                    .FirstOrDefault(a => a.Name == "Microsoft.FlightSimulator.SimConnect");

                if (managedAssembly != null)
                {
                    try
                    {
                        var managedType = Assembly.Load(managedAssembly)
                            .GetType("Microsoft.FlightSimulator.SimConnect.SimConnect");
                        if (managedType != null)
                            return true;
                    }
                    catch (Exception) { }
                }

                // The paths are tried in order: the bare file name relative to the current working
                // directory, the app's base directory, and a fixed SDK install location. The first
                // one holding the SimConnect type wins.
                string[] candidatePaths =
                {
                    "Microsoft.FlightSimulator.SimConnect.dll",
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.FlightSimulator.SimConnect.dll"),
                    "C:\\MSFS SDK\\SimConnect SDK\\lib\\managed\\Microsoft.FlightSimulator.SimConnect.dll",
                };

                foreach (var path in candidatePaths)
                {
                    try
                    {
                        if (File.Exists(path))
                        {
                            // LoadFrom loads the assembly into the process as a side effect of the
                            // check, and it stays loaded afterwards.
                            var loadedAssembly = Assembly.LoadFrom(path);
                            if (loadedAssembly.GetType("Microsoft.FlightSimulator.SimConnect.SimConnect") != null)
                                return true;
                        }
                    }
                    catch (Exception) { continue; }
                }

                // Reached when no candidate exists or none exposes the type. The outer catch maps
                // any unexpected probe failure to the same answer.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Probing for SimConnect happens here, at registration time. Constructing the chosen
        /// service is deferred until it is first resolved.
        /// </summary>
        private void ConfigureServices(IServiceCollection services)
        {
            // Register services
            services.AddSingleton<IAuthenticationService, AuthenticationService>();
            // Shared client for the backend
            services.AddSingleton<IMelsavioBackendClient, MelsavioBackendClient>();
            services.AddSingleton<ICareerAuthorityService, CareerAuthorityService>();
            services.AddSingleton<IAirlineService, AirlineService>();
            services.AddSingleton<IUserService, UserService>();
            services.AddSingleton<IFlightService, FlightService>();
            services.AddSingleton<IEmailService, EmailService>();
            services.AddSingleton<ICareerService, CareerService>();
            services.AddSingleton<IAirportImageService, AirportImageService>();
            services.AddSingleton<IAirlineLogoService, AirlineLogoService>();
            services.AddSingleton<IFlightPerformanceService, FlightPerformanceService>();
            services.AddSingleton<IStoreService, StoreService>();
            services.AddSingleton<StripePaymentService>();
            // Both interfaces forward to the single StripePaymentService singleton, so payment and
            // membership state live in one instance. Mapping each interface straight to the class
            // would create two separate objects.
            services.AddSingleton<IPaymentService>(sp => sp.GetRequiredService<StripePaymentService>());
            services.AddSingleton<IMembershipService>(sp => sp.GetRequiredService<StripePaymentService>());
            services.AddSingleton<IAviationWeatherService, AviationWeatherService>();
            services.AddSingleton<ISimBriefService, SimBriefService>();
            // The container hands out the existing static Shared instance instead of constructing
            // its own.
            services.AddSingleton<IVatsimStatusService>(_ => VatsimStatusService.Shared);
            // Auth backend (Firebase)
            services.AddSingleton<IAuthService, FirebaseAuthService>();
            services.AddSingleton<IUsernameService, UsernameService>();
            services.AddSingleton<IPilotProfileService, PilotProfileService>();
            services.AddSingleton<IAirportFavoritesService, AirportFavoritesService>();
            services.AddSingleton<ILiveFlightService, FirebaseLiveFlightService>();
            services.AddSingleton<IRouteUpdateService, RouteUpdateService>();
            services.AddSingleton<IAppUpdateService, AppUpdateService>();
            services.AddSingleton<IPmdgIntegrationService, PmdgIntegrationService>();
            // Bug reports go to Discord.
            services.AddSingleton<IFeedbackService, DiscordFeedbackService>();
            // Product analytics go to the backend server.
            services.AddSingleton<IAnalyticsService, ServerProductAnalyticsService>();
            services.AddSingleton<ICloudCareerService, CloudCareerService>();
            
            // Conditional registration for SimConnect
            if (IsSimConnectAvailable())
            {
                // Both the constructor and StartConnectionMonitor are guarded. If either throws,
                // consumers receive an unavailable service carrying a reason message, so
                // resolution of ISimConnectService never fails here.
                services.AddSingleton<ISimConnectService>(provider =>
                {
                    try
                    {
                        var realService = new RealSimConnectService();
                        realService.StartConnectionMonitor();
                        return realService;
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("[Melsavio] Real SimConnect initialization failed. Career flight tracking is unavailable. Reason: " + ex.Message);
                        return new UnavailableSimConnectService("Microsoft Flight Simulator integration could not be initialized.");
                    }
                });
            }
            else
            {
                services.AddSingleton<ISimConnectService>(_ => new UnavailableSimConnectService("Microsoft Flight Simulator SimConnect SDK is unavailable."));
            }
            
            // Flight stage + announcements (PMDG service registered before this call)
            services.AddSingleton<IFlightStageService, FlightStageService>();
            services.AddSingleton<IAnnouncementService, AnnouncementService>();
            services.AddSingleton<ICabinMusicService, CabinMusicService>();
            // The orchestrator is registered by its concrete type, which is how
            // OnFrameworkInitializationCompleted resolves it eagerly.
            services.AddSingleton<AnnouncementOrchestrator>();
            
            // Register HttpClient via AddHttpClient factory
            services.AddHttpClient();
            
            // The explicit factory passes the provider itself as the last argument, so the view
            // model can resolve further services later. Each resolution builds a new view model,
            // but all its service dependencies are the shared singletons registered above.
            services.AddTransient<MainViewModel>(provider =>
            {
                return new MainViewModel(
                    provider.GetRequiredService<IUserService>(),
                    provider.GetRequiredService<IAirlineService>(),
                    provider.GetRequiredService<IFlightService>(),
                    provider.GetRequiredService<ISimConnectService>(),
                    provider.GetRequiredService<IEmailService>(),
                    provider.GetRequiredService<IAirlineLogoService>(),
                    provider.GetRequiredService<IFlightPerformanceService>(),
                    provider.GetRequiredService<IAuthService>(),
                    provider.GetRequiredService<IRouteUpdateService>(),
                    provider.GetRequiredService<IAppUpdateService>(),
                    provider.GetRequiredService<IFeedbackService>(),
                    provider.GetRequiredService<IAnalyticsService>(),
                    provider.GetRequiredService<IUsernameService>(),
                    provider.GetRequiredService<IPilotProfileService>(),
                    provider.GetRequiredService<IMembershipService>(),
                    provider.GetRequiredService<ICareerAuthorityService>(),
                    provider.GetRequiredService<IPmdgIntegrationService>(),
                    provider);
            });
            
            // Register ViewModels for DI resolution
            services.AddTransient<DashboardViewModel>();
            services.AddTransient<LeaderboardViewModel>();
            // As with MainViewModel, the provider is handed in alongside the explicit services.
            services.AddTransient<CareerViewModel>(provider =>
            {
                return new CareerViewModel(
                    provider.GetRequiredService<IUserService>(),
                    provider.GetRequiredService<IAirlineService>(),
                    provider.GetRequiredService<IFlightService>(),
                    provider.GetRequiredService<IEmailService>(),
                    provider.GetRequiredService<IAirlineLogoService>(),
                    provider.GetRequiredService<ICareerService>(),
                    provider);
            });
            services.AddTransient<SeeAllRolesViewModel>();
            services.AddTransient<RoutesModalViewModel>();
            services.AddTransient<ScheduleViewModel>();
            services.AddTransient<AirlineProfileViewModel>();
            services.AddTransient<SettingsViewModel>();
            // This factory passes no provider, so the view model gets only the thirteen services
            // listed. Among them are the flight stage service and the SimConnect service, which
            // the PA startup and the main view model also use.
            services.AddTransient<FlightMapViewModel>(provider =>
            {
                return new FlightMapViewModel(
                    provider.GetRequiredService<ISimConnectService>(),
                    provider.GetRequiredService<IFlightService>(),
                    provider.GetRequiredService<IUserService>(),
                    provider.GetRequiredService<IAirlineService>(),
                    provider.GetRequiredService<IFlightPerformanceService>(),
                    provider.GetRequiredService<IAviationWeatherService>(),
                    provider.GetRequiredService<ILiveFlightService>(),
                    provider.GetRequiredService<IAuthService>(),
                    provider.GetRequiredService<ISimBriefService>(),
                    provider.GetRequiredService<IFlightStageService>(),
                    provider.GetRequiredService<IAnalyticsService>(),
                    provider.GetRequiredService<ICareerAuthorityService>(),
                    provider.GetRequiredService<IVatsimStatusService>());
            });
        }

        /// <summary>
        /// Null until OnFrameworkInitializationCompleted builds it. ExitServices uses the
        /// null-forgiving operator because it only runs after that assignment.
        /// </summary>
        private ServiceProvider? _serviceProvider;
    }
}
