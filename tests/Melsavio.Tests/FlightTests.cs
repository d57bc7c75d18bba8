using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melsavio.Data;
using Melsavio.Models;
using Melsavio.ViewModels;
using Melsavio.Views;
using Xunit;
using static Melsavio.Tests.TestPilot;

namespace Melsavio.Tests;

// The flight map as the pilot reaches it: from the sidebar and from the dashboard's next leg.
[Collection("backend")]
public class FlightTests
{
    private readonly BackendStandIn _backend;

    public FlightTests(BackendStandIn backend)
    {
        _backend = backend;
        // The SimConnect stand-in flies the script this file holds; no file: no simulator.
        Environment.SetEnvironmentVariable("MELSAVIO_SIM_SCRIPT", ScriptPath);
        File.Delete(ScriptPath);
        TestPilot.PointAppAt(backend);
    }

    // The sidebar's Flight map entry reserves the map lease, commits the new map and shows its page:
    // with no active flight and no roster yet it is the board's empty-roster state.
    [AvaloniaFact]
    public async Task Sidebar_flight_map_opens_the_board_page()
    {
        var (window, main) = await SignInToDashboardAsync();
        main.ShowFlightMapCommand.Execute(null);
        await WaitUntil(() => main.CurrentViewModel is FlightMapViewModel, "flight map view model");
        await WaitUntil(() => window.GetVisualDescendants().Any(v => v is FlightMapView && v.IsEffectivelyVisible), "flight map view");
        var map = (FlightMapViewModel)main.CurrentViewModel!;
        Assert.Equal("FlightMap", main.CurrentPage);
        Assert.True(map.ShowRosterEmptyState);
    }

    // Starting the dashboard's next (scheduled) leg commits a new map under that leg's launch
    // boundary and opens its preflight map with the leg as the route; the flight has not started.
    [AvaloniaFact]
    public async Task Starting_the_next_leg_from_the_dashboard_opens_its_preflight_map()
    {
        var (map, leg) = await OpenPreflightMapAsync();
        Assert.Same(leg, map.MapRouteFlight);
        Assert.False(map.HasActiveRoute);
    }

    // The simulator parked 30 nm from the leg's departure: the preflight check refuses the start.
    [AvaloniaFact]
    public async Task Departure_check_refuses_an_aircraft_away_from_the_departure()
    {
        var (map, leg) = await OpenPreflightMapAsync(nmFromDeparture: 30);
        await WaitUntil(() => map.IsFreshStartBlockedVisible, "departure check");
        Assert.Equal(leg.DepartureAirport, map.FreshStartExpected);
        await Task.Delay(2000);
        Assert.False(map.HasActiveRoute);
    }

    // Free flight from the dashboard: pin two airports (favorites sort first and reach the server's
    // preferences), pick them as origin and destination; Create charges the fee and the flight becomes
    // the dashboard's next flight. The fee is paid from credits whose checkout the test marks paid.
    [AvaloniaFact]
    public async Task Custom_flight_between_two_favorites_becomes_the_next_flight()
    {
        var (_, main) = await SignInToDashboardAsync();
        await BuyAsync(_backend, _idToken, "credits_15000");
        main.ShowStoreCommand.Execute(null); // the store reconciles the paid checkout into the career
        await WaitUntil(() => main.CurrentUser?.TotalEarnings >= 15000, "credits");
        main.ShowDashboardCommand.Execute(null);
        await WaitUntil(() => main.CurrentViewModel is DashboardViewModel { CurrentAirline: not null }, "dashboard again");
        var dashboard = (DashboardViewModel)main.CurrentViewModel!;

        dashboard.StartFreeFlight.Execute(null);
        var custom = dashboard.CustomFlightViewModel;
        custom.ToggleOriginPickerCommand.Execute(null);
        foreach (var code in new[] { "RJTT", "RJAA" })
            custom.OriginAirportOptions.First(a => a.IcaoCode == code).ToggleFavoriteCommand.Execute(null);
        Assert.Equal(new[] { "RJAA", "RJTT" }, custom.OriginAirportOptions.Take(2).Select(a => a.IcaoCode).ToArray());
        custom.SelectedOriginAirportItem = custom.OriginAirportOptions[0];
        custom.ToggleDestinationPickerCommand.Execute(null);
        custom.SelectedDestinationAirportItem = custom.DestinationAirportOptions[1];
        Assert.True(custom.CanCreate);
        custom.CreateCommand.Execute(null);

        await WaitUntil(() => dashboard.NextFlight is { IsCustomFlight: true }, "custom next flight");
        Assert.Equal(("RJAA", "RJTT"), (dashboard.NextFlight!.DepartureAirport, dashboard.NextFlight.ArrivalAirport));
        // The next-flight card's destination clock reads Tokyo time (UTC+9), not a default UTC-5.
        var tokyo = DateTime.UtcNow.AddHours(9);
        Assert.Contains(dashboard.DestinationTime, new[] { tokyo.ToString("HH:mm"), tokyo.AddMinutes(1).ToString("HH:mm") });
        Assert.False(custom.IsVisible);
        var prefs = await SendAsUser(HttpMethod.Get, $"firestore/v1/projects/melsavio-local/databases/(default)/documents/userPreferences/{_uid}", null);
        Assert.Contains("RJAA", prefs.ToJsonString());
        Assert.Contains("RJTT", prefs.ToJsonString());
    }

    // A paid Pan Am pack puts Pan Am in the dashboard's airline switcher; its roster is built from
    // Pan Am's historic routes (airline_routes.json through RouteDataLoader) and accepted.
    [AvaloniaFact]
    public async Task A_bought_archive_airline_builds_and_accepts_a_roster_of_its_historic_routes()
    {
        var flights = await AcceptArchiveRosterAsync("archive_pan_am_clipper", o => o.Key == "PAA", "Pan Am");
        Assert.All(flights, f => Assert.Equal(("PAA", "archive_pan_am_clipper"), (f.AirlineId, f.ArchiveRoutePackId)));
    }

    // The Concorde Archive is a set of British Airways routes (routes.db) beside its current ones:
    // its "· Concorde" entry rosters those and nothing else.
    [AvaloniaFact]
    public async Task The_Concorde_Archive_gives_British_Airways_a_roster_of_Concorde_legs()
    {
        var flights = await AcceptArchiveRosterAsync("archive_concorde", o => o.Kind == FlyableKind.Concorde && o.Key == "BAW", "British Airways");
        Assert.All(flights, f => Assert.Equal(("BAW", "archive_concorde"), (f.AirlineId, f.ArchiveRoutePackId)));
        Assert.All(flights, f => Assert.Contains("EGLL", new[] { f.DepartureAirport, f.ArrivalAirport }));
        Assert.All(flights, f => Assert.Equal(("Concorde", true), (f.AircraftType, f.ScheduledDuration <= TimeSpan.FromMinutes(260))));
    }

    // Buys an archive pack, picks its entry in the dashboard's airline switcher and accepts a
    // connected two-leg roster there; returns the roster's flights.
    private async Task<List<Flight>> AcceptArchiveRosterAsync(string packId, Func<FlyableAirline, bool> entry, string airlineName)
    {
        var (_, main) = await SignInToDashboardAsync();
        await BuyAsync(_backend, _idToken, packId);
        main.ShowStoreCommand.Execute(null);
        await WaitUntil(() => main.CurrentUser?.OwnsArchiveRoutePack(packId) == true, "archive pack");
        main.ShowDashboardCommand.Execute(null);
        await WaitUntil(() => main.CurrentViewModel is DashboardViewModel d && d.FlyableAirlines.Any(entry), airlineName + " in the switcher");
        var dashboard = (DashboardViewModel)main.CurrentViewModel!;

        dashboard.SelectedFlyable = dashboard.FlyableAirlines.First(entry);
        await WaitUntil(() => dashboard.AirlineDisplay.StartsWith(airlineName), "switched to " + airlineName);
        await AcceptConnectedRosterAsync(dashboard, legs: 2);
        return dashboard.CurrentSchedule!.Flights;
    }

    // A free flight after a settled leg: the leg's pay covers the fee, the flight joins the server's
    // roster (which now lists the leg as settled) and, the roster's leg being done, is the next flight.
    [AvaloniaFact]
    public async Task Free_flight_after_a_settled_leg_becomes_the_next_flight()
    {
        var (_, main) = await SignInToDashboardAsync();
        var leg = await AcceptConnectedRosterAsync((DashboardViewModel)main.CurrentViewModel!, legs: 1);
        var schedule = ((DashboardViewModel)main.CurrentViewModel!).CurrentSchedule!;
        var attempt = "attempt_" + Guid.NewGuid().ToString("N");
        var start = await SendAsUser(HttpMethod.Post, "payments/career/flights/start", new { flightAttemptId = attempt,
            contract = "authoritative-telemetry-v2", rosterContextKey = schedule.AuthorityContextKey, rosterId = schedule.Id, dispatchFlightNumber = leg.Id });
        await SendAsUser(HttpMethod.Post, "payments/career/flights/settle", new { flightId = attempt, requestId = "settle_" + attempt,
            telemetryGeneration = (string)start["flight"]!["telemetryGeneration"]!, gradePercent = 90, requestedXp = 300, requestedMoneyCents = 127500 });
        // The dashboard reads the server's roster (and the career with it) at most every 30 s.
        var readAgain = DateTime.UtcNow.AddSeconds(31);
        await WaitUntil(() => DateTime.UtcNow > readAgain, "next roster read", 40);
        main.ShowDashboardCommand.Execute(null);
        await WaitUntil(() => main.CurrentViewModel is DashboardViewModel { CurrentAirline: not null, NextFlight: null }
            && main.CurrentUser?.TotalEarnings >= 1275, "leg settled and paid");
        var dashboard = (DashboardViewModel)main.CurrentViewModel!;

        dashboard.StartFreeFlight.Execute(null);
        var custom = dashboard.CustomFlightViewModel;
        custom.ToggleOriginPickerCommand.Execute(null);
        custom.SelectedOriginAirportItem = custom.OriginAirportOptions.First(a => a.IcaoCode == leg.ArrivalAirport);
        custom.ToggleDestinationPickerCommand.Execute(null);
        custom.SelectedDestinationAirportItem = custom.DestinationAirportOptions.First(a => a.IcaoCode == leg.DepartureAirport);
        custom.CreateCommand.Execute(null);

        await WaitUntil(() => dashboard.NextFlight is { IsCustomFlight: true }, "free flight next");
        Assert.Equal((leg.ArrivalAirport, leg.DepartureAirport), (dashboard.NextFlight!.DepartureAirport, dashboard.NextFlight.ArrivalAirport));
        Assert.Equal(275m, main.CurrentUser!.TotalEarnings);
    }

    private string _uid = "", _idToken = "";

    private Task<JsonObject> SendAsUser(HttpMethod method, string path, object? body) =>
        SendAsPilotAsync(_backend, _idToken, method, path, body);

    // Signs in, accepts a two-leg roster and opens the next leg's preflight map the way the
    // dashboard's Start does; with nmFromDeparture the simulator sits that far north of its departure.
    private async Task<(FlightMapViewModel Map, Flight Leg)> OpenPreflightMapAsync(double? nmFromDeparture = null)
    {
        var (window, main) = await SignInToDashboardAsync();
        var dashboard = (DashboardViewModel)main.CurrentViewModel!;
        var leg = await AcceptConnectedRosterAsync(dashboard, legs: 2);
        if (nmFromDeparture is { } nm)
        {
            var departure = ReviewedAirportCatalog.Current.GetByIcao(leg.DepartureAirport)!;
            WriteScript(departure.Latitude + nm / 60, departure.Longitude, departure.Elevation);
        }

        // What the dashboard's Start runs for a scheduled leg (it finds the shell through the desktop
        // lifetime of Application.Current, which the headless test application does not have).
        Assert.True(await main.ConfirmPmdgSetupBeforeFlightAsync(leg));
        _ = main.ShowFlightBoardAsync(leg);
        await WaitUntil(() => main.CurrentViewModel is FlightMapViewModel { IsPreflightMapOpen: true }, "preflight map");
        await WaitUntil(() => window.GetVisualDescendants().Any(v => v is FlightMapView && v.IsEffectivelyVisible), "flight map view");
        return ((FlightMapViewModel)main.CurrentViewModel!, leg);
    }

    private static readonly string ScriptPath = Path.Combine(Path.GetTempPath(), $"melsavio-flight-{Environment.ProcessId}.json");

    // A flight script (stubs/Microsoft.FlightSimulator.SimConnect/FlightScript.cs) parked on the ground, cold and dark.
    private static void WriteScript(double latitude, double longitude, double elevation)
    {
        var frame = new Dictionary<string, object>
        {
            ["t"] = 0, ["PLANE LATITUDE"] = latitude, ["PLANE LONGITUDE"] = longitude, ["PLANE ALTITUDE"] = elevation,
            ["INDICATED ALTITUDE"] = elevation, ["PLANE ALT ABOVE GROUND"] = 0, ["PLANE HEADING DEGREES TRUE"] = 90,
            ["SIM ON GROUND"] = 1, ["CAMERA STATE"] = 2, ["SIMULATION RATE"] = 1, ["IS SLEW ACTIVE"] = 0,
            ["NUMBER OF ENGINES"] = 2, ["FUEL TOTAL QUANTITY"] = 2400, ["FUEL TOTAL CAPACITY"] = 2700, ["G FORCE"] = 1,
            ["GEAR HANDLE POSITION"] = 1, ["GEAR TOTAL PCT EXTENDED"] = 100, ["IS GEAR RETRACTABLE"] = 1, ["LIGHT NAV ON"] = 1,
            ["TRANSPONDER AVAILABLE"] = 1, ["AMBIENT PRESSURE"] = 1013, ["AMBIENT TEMPERATURE"] = 15,
        };
        File.WriteAllText(ScriptPath, JsonSerializer.Serialize(new
        {
            title = "Bombardier CRJ900",
            frames = new[] { frame, new Dictionary<string, object> { ["t"] = 3600 } },
        }));
    }

    private async Task<(MainWindow, MainViewModel)> SignInToDashboardAsync()
    {
        var account = await CreateAccountAsync(_backend);
        (_uid, _idToken) = (account.Uid, account.IdToken);
        var (window, main) = OpenWindow();
        await SignInAsync(main, account.Email);
        await SignOfferLetterAsync(main);
        return (window, main);
    }
}
