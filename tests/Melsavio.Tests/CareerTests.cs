using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.Data.Core.Plugins;
using Avalonia.Threading;
using System.Reflection;
using System.Windows.Input;
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Melsavio.Data;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.ViewModels;
using Melsavio.Views;
using Xunit;

namespace Melsavio.Tests;

[Collection("backend")]
public class CareerTests
{
    private readonly BackendStandIn _backend;

    public CareerTests(BackendStandIn backend)
    {
        _backend = backend;
        // Each headless test starts App once, which drops a binding validator; put it back.
        while (BindingPlugins.DataValidators.Count < 3)
            BindingPlugins.DataValidators.Insert(0, new DataAnnotationsValidationPlugin());
        TestPilot.PointAppAt(backend);
    }

    // Career creation: a signed-in pilot with a username picks a 1★ starter and signs the offer.
    [AvaloniaFact]
    public async Task Signing_the_offer_letter_creates_the_career_and_opens_the_dashboard()
    {
        var main = await SignInToCareerCreationAsync();
        var creation = Assert.IsType<CareerCreationViewModel>(main.CurrentViewModel);
        Assert.NotEmpty(creation.StarterAirlines);
        Assert.All(creation.StarterAirlines, o => Assert.Equal(AirlineStarRating.OneStar, o.Airline.StarRating));

        // A starter with routes is chosen so that a roster can be built on it later.
        var starter = creation.StarterAirlines.First(o => o.HasRoutes);
        creation.SelectAirlineCommand.Execute(starter);
        Assert.True(creation.IsContractStep);
        creation.SignCommand.Execute(null);

        await WaitUntil(() => main.CurrentViewModel is DashboardViewModel, "dashboard");
        // The signed airline's StableKey becomes the user's current airline id.
        Assert.Equal(starter.StableKey, main.CurrentUser!.CurrentAirlineId);
    }

    // Roster: the dashboard's builder generates legs of the starter's own routes and accepting saves them.
    [AvaloniaFact]
    public async Task Accepting_a_generated_roster_saves_it_and_sets_the_next_flight()
    {
        var (_, dashboard) = await CreateCareerAsync();
        var roster = await BuildRosterAsync(dashboard, legs: 3);

        Assert.Equal(3, roster.Flights.Count);
        // AuthorityConfirmed shows that the backend accepted the roster, not just the local
        // builder; the dashboard's next flight is its first leg.
        Assert.True(roster.AuthorityConfirmed);
        Assert.Equal(roster.Flights[0].Id, dashboard.NextFlight!.Id);
        var airports = ReviewedAirportCatalog.Current;
        // Every generated airport has to be in the reviewed airport catalog.
        Assert.All(roster.Flights, f => Assert.True(airports.GetByIcao(f.DepartureAirport) is not null && airports.GetByIcao(f.ArrivalAirport) is not null));
    }

    // Skip: confirming the skip of the next flight moves the dashboard on to the following leg.
    [AvaloniaFact]
    public async Task Skipping_the_next_flight_moves_on_to_the_following_leg()
    {
        var (_, dashboard) = await CreateCareerAsync();
        var roster = await BuildRosterAsync(dashboard, legs: 2);

        dashboard.OpenSkipModalCommand.Execute(dashboard.NextFlight);
        Assert.True(dashboard.IsSkipModalVisible);
        await RunAsync(dashboard.ConfirmSkipCommand);

        // An empty SkipStatus means the skip reported no error.
        Assert.Equal("", dashboard.SkipStatus);
        Assert.False(dashboard.IsSkipModalVisible);
        Assert.Equal(roster.Flights[1].Id, dashboard.NextFlight!.Id);
    }

    // Schedule: the page lists the roster still to fly, and the log and statistics hold flown legs.
    [AvaloniaFact]
    public async Task Schedule_lists_the_roster_and_the_flight_log()
    {
        var (main, dashboard) = await CreateCareerAsync();
        var roster = await BuildRosterAsync(dashboard, legs: 3);
        var flown = roster.Flights[0];
        // The first leg is marked as flown for exactly one hour, ending an hour ago, and written
        // back through the flight service that _services holds from CreateCareerAsync.
        flown.Status = FlightStatus.Completed;
        flown.ActualArrival = DateTime.UtcNow.AddHours(-1);
        flown.ActualDeparture = flown.ActualArrival.Value.AddHours(-1);
        await _services!.GetRequiredService<IFlightService>().SeedFlightsAsync([flown]);

        main.ShowScheduleCommand.Execute(null);
        var schedule = Assert.IsType<ScheduleViewModel>(main.CurrentViewModel);
        await WaitUntil(() => schedule.CompletedFlights.Count == 1, "flight log");
        // The schedule lists only the legs still to fly, here the second and third.
        Assert.Equal(roster.Flights.Skip(1).Select(f => f.Id), schedule.Flights.Select(f => f.Id));
        Assert.Equal(flown.Id, schedule.CompletedFlights[0].Id);

        var stats = await _services!.GetRequiredService<IFlightService>().GetFlightStatisticsAsync(main.CurrentUser!.Id);
        Assert.Equal(1, stats.CompletedFlights);
        // The one hour comes from the difference between ActualDeparture and ActualArrival set
        // above.
        Assert.Equal(TimeSpan.FromHours(1), stats.TotalFlightTime);
        Assert.Equal(flown.RouteDisplay, stats.MostFlownRoute);
    }

    // Routes come from routes.db; roster types keep their shape on them (seeded, so each run is the same).
    [Theory]
    [InlineData(1), InlineData(2), InlineData(3)]
    public async Task Rosters_built_from_routes_db_keep_their_type_and_duration(int seed)
    {
        var airline = await new AirlineService().GetAirlineWithRoutesAsync("EDV");
        Assert.NotEmpty(airline!.Routes);
        var network = new RosterRouteNetwork(airline.Routes);

        // A fixed seed makes each run pick the same legs.
        var connected = network.Generate("Short", "Connected", 4, airline.HubAirports, new Random(seed));
        Assert.Equal(4, connected.Count);
        // Connected means each leg leaves from the airport where the one before it arrived.
        for (var i = 1; i < connected.Count; i++)
            Assert.Equal(connected[i - 1].Arrival, connected[i].Departure);
        // Short band legs stay under three hours here.
        Assert.All(connected, leg => Assert.True(leg.Duration.TotalHours < 3));

        var hubReturn = network.Generate("Random", "Hub return", 4, airline.HubAirports, new Random(seed));
        var hub = hubReturn[0].Departure;
        // Hub return flies out and back: legs 0 and 2 leave the hub, and legs 1 and 3 return to
        // it.
        Assert.Equal(hub, hubReturn[1].Arrival);
        Assert.Equal(hub, hubReturn[2].Departure);
        Assert.Equal(hub, hubReturn[3].Arrival);
    }

    // A band the airline does not fly, or more connected legs than its network allows, is refused.
    [Fact]
    public void Roster_generation_refuses_what_the_routes_cannot_give()
    {
        // One 75-minute, 162-distance route that may or may not allow a synthetic return leg.
        Models.Route JfkBos(bool returns) => new()
        {
            DepartureAirport = "KJFK", ArrivalAirport = "KBOS", Distance = 162,
            FlightDuration = TimeSpan.FromMinutes(75), AllowSyntheticReturn = returns,
        };
        var withReturn = new RosterRouteNetwork([JfkBos(true)]);
        // With a synthetic return allowed, the network gets both KJFK→KBOS and KBOS→KJFK.
        Assert.Equal(2, withReturn.Legs.Count);
        // Both legs take 75 minutes, so a Long band finds nothing and is refused.
        Assert.Throws<InvalidOperationException>(() => withReturn.Generate("Long", "Connected", 2, [], new Random(1)));
        // Three connected short legs just shuttle back and forth between the two airports.
        Assert.Equal(3, withReturn.Generate("Short", "Connected", 3, [], new Random(1)).Count);

        var oneWay = new RosterRouteNetwork([JfkBos(false)]);
        Assert.Single(oneWay.Legs);
        // A single one-way leg cannot be followed by a second connected leg, so two legs are
        // refused.
        Assert.Throws<InvalidOperationException>(() => oneWay.Generate("Short", "Connected", 2, [], new Random(1)));
    }

    // Career creation offers only current 1★ airlines, narrowed by the search and country filters.
    [AvaloniaFact]
    public async Task Career_creation_offers_only_one_star_starters_and_filters_them()
    {
        // Built directly with a fixed username and uid, so no backend or sign-in is involved.
        var creation = new CareerCreationViewModel("StarterPilot", "uid-1", new AirlineService());
        // Starters load asynchronously, so the test waits until a known one shows up.
        await WaitUntil(() => creation.StarterAirlines.Any(o => o.Name == "Endeavor Air"), "starters from routes.db");
        Assert.All(creation.StarterAirlines, o =>
            Assert.True(o.Airline.StarRating == AirlineStarRating.OneStar && !o.Airline.IsHistoricArchive));
        Assert.DoesNotContain(creation.StarterAirlines, o => o.Name == "Delta Air Lines");

        creation.SelectedCountry = "South Korea";
        // The country filter alone narrows the list to South Korea.
        Assert.All(creation.StarterAirlines, o => Assert.Equal("South Korea", o.Country));
        creation.AirlineSearch = "seoul";
        // The search works together with the country filter and ignores case: "seoul" finds "Air
        // Seoul" only.
        Assert.Equal(["Air Seoul"], creation.StarterAirlines.Select(o => o.Name));
        creation.SelectedCountry = CareerCreationViewModel.AllCountries;
        creation.AirlineSearch = "";
        // Going back to AllCountries with an empty search brings the full list back.
        Assert.Contains(creation.StarterAirlines, o => o.Name == "Endeavor Air");
    }

    // ── helpers ───────────────────────────────────────────────────────────

    private IServiceProvider? _services;

    private async Task<(MainViewModel Main, DashboardViewModel Dashboard)> CreateCareerAsync()
    {
        var main = await SignInToCareerCreationAsync();
        var creation = (CareerCreationViewModel)main.CurrentViewModel!;
        creation.SelectAirlineCommand.Execute(creation.StarterAirlines.First(o => o.HasRoutes));
        creation.SignCommand.Execute(null);
        // Waits for CurrentAirline as well, because the roster builder needs the airline loaded.
        await WaitUntil(() => main.CurrentViewModel is DashboardViewModel { CurrentAirline: not null }, "dashboard");
        return (main, (DashboardViewModel)main.CurrentViewModel!);
    }

    private static async Task<Schedule> BuildRosterAsync(DashboardViewModel dashboard, int legs)
    {
        dashboard.RequestRosterCommand.Execute(null);
        var builder = dashboard.BuildRosterViewModel;
        Assert.True(builder.IsVisible);
        // Connected is the roster type that the callers' leg counts rely on.
        builder.SelectTypeCommand.Execute("Connected");
        builder.NumberOfLegs = legs;
        await RunAsync(builder.GenerateRosterCommand);
        Assert.Equal(legs, builder.GeneratedFlights.Count);
        await RunAsync(builder.AcceptRosterCommand);
        // AlertMessage is passed as the failure message, so an unexpected alert shows its text.
        Assert.False(builder.IsAlertModalVisible, builder.AlertMessage);
        return dashboard.CurrentSchedule!;
    }


    private async Task<MainViewModel> SignInToCareerCreationAsync()
    {
        var account = await TestPilot.CreateAccountAsync(_backend);

        // App's own registrations and main window (OnFrameworkInitializationCompleted runs once per process).
        var services = new ServiceCollection();
        // Invokes App's private instance method on the running Application.Current, so the
        // container gets exactly the app's registrations.
        typeof(App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Application.Current, [services]);
        _services = services.BuildServiceProvider();
        // The saved session is cleared before MainViewModel is resolved, so the window begins
        // without an earlier test's sign-in.
        TestApp.ForgetSavedSession();
        var main = _services.GetRequiredService<MainViewModel>();
        var window = new MainWindow { DataContext = main };
        window.Show();
        await TestPilot.SignInAsync(main, account.Email);
        return main;
    }

    // The app's async commands run as async void and are disabled while running.
    private static async Task RunAsync(ICommand command, object? parameter = null)
    {
        command.Execute(parameter);
        await WaitUntil(() => command.CanExecute(parameter), "command");
    }

    /// <summary>
    /// Forwards to TestPilot's shared wait so the tests here can call it without a prefix.
    /// </summary>
    private static Task WaitUntil(Func<bool> condition, string what) => TestPilot.WaitUntil(condition, what);
}
