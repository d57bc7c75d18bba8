using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melsavio.Data;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.ViewModels;
using Xunit;
using static Melsavio.Tests.TestPilot;

namespace Melsavio.Tests;

// A career leg flown end to end with the scripted simulator, and the rules it rests on:
// the stage detection (take-off and landing) and the grading of the flight.
[Collection("backend")]
public class FlightLegTests
{
    /// <summary>
    /// The process id keeps test processes running side by side from sharing a script file. The
    /// name differs from FlightTests' file, so the two classes never share one either.
    /// </summary>
    private static readonly string ScriptPath = Path.Combine(Path.GetTempPath(), $"melsavio-leg-{Environment.ProcessId}.json");

    public FlightLegTests(BackendStandIn backend)
    {
        _backend = backend;
        // This is a process-wide variable. It stays right only because the "backend" collection
        // runs its tests one at a time, and each test's constructor points it back at this class's
        // file.
        Environment.SetEnvironmentVariable("MELSAVIO_SIM_SCRIPT", ScriptPath);
        // xUnit builds the class anew for every test, so each test starts with no script, that is
        // no simulator, until it writes one.
        File.Delete(ScriptPath);
        PointAppAt(backend);
    }

    private readonly BackendStandIn _backend;

    // The simulator sits at the leg's departure: the map starts the flight once the stand-in confirmed
    // the start, tracks the script's take-off to landing at the arrival and then offers "End flight".
    [AvaloniaFact]
    public async Task A_scheduled_leg_is_tracked_from_takeoff_to_landing()
    {
        var (_, main) = await SignInToDashboardAsync(_backend);
        var dashboard = (DashboardViewModel)main.CurrentViewModel!;
        var leg = await AcceptConnectedRosterAsync(dashboard, legs: 2);
        var from = ReviewedAirportCatalog.Current.GetByIcao(leg.DepartureAirport)!;
        var to = ReviewedAirportCatalog.Current.GetByIcao(leg.ArrivalAirport)!;
        // Parked at the departure while the start is confirmed (40 s), then take-off roll, climb,
        // cruise, descent and landing at the arrival in about 40 s more. One script: a rewritten
        // script is a restarted simulator, which the map meets with its saved-flight recovery.
        double Lat(double f) => from.Latitude + (to.Latitude - from.Latitude) * f;
        // This is straight interpolation in degrees. f = 0.5 is the midpoint of the latitudes and
        // of the longitudes, not the great-circle midpoint.
        double Lon(double f) => from.Longitude + (to.Longitude - from.Longitude) * f;
        // At speed 20 a script second passes in 1/20 s: the 800 s parked make the 40 s, and 800 to
        // 1580 takes 39 s. The time-only frame at t = 8000 puts the script's end 321 s after the
        // stop ((8000 − 1580) / 20), well past the 120 s wait. Frame gives take-off N1 only on the
        // ground above 100 kt, so the roll at t = 900 is the first take-off-power sample.
        WriteScript(20,
            Frame(0, from.Latitude, from.Longitude, from.Elevation, ground: true, engines: false),
            Frame(700, from.Latitude, from.Longitude, from.Elevation, ground: true, engines: true),
            Frame(800, from.Latitude, from.Longitude, from.Elevation, ground: true, engines: true),
            Frame(860, Lat(0.001), Lon(0.001), from.Elevation, ground: true, engines: true, gs: 20),
            Frame(900, Lat(0.003), Lon(0.003), from.Elevation, ground: true, engines: true, gs: 140),
            Frame(910, Lat(0.005), Lon(0.005), from.Elevation + 200, ground: false, engines: true, gs: 160, vs: 1500),
            Frame(1100, Lat(0.2), Lon(0.2), 15000, ground: false, engines: true, gs: 400, vs: 1500),
            Frame(1300, Lat(0.8), Lon(0.8), 15000, ground: false, engines: true, gs: 400),
            Frame(1500, Lat(0.995), Lon(0.995), to.Elevation + 100, ground: false, engines: true, gs: 140, vs: -700),
            Frame(1520, to.Latitude, to.Longitude, to.Elevation, ground: true, engines: true, gs: 120, vs: -200),
            Frame(1560, to.Latitude, to.Longitude, to.Elevation, ground: true, engines: true, gs: 10),
            Frame(1580, to.Latitude, to.Longitude, to.Elevation, ground: true, engines: true, gs: 0),
            new Dictionary<string, object> { ["t"] = 8000 });

        Assert.True(await main.ConfirmPmdgSetupBeforeFlightAsync(leg));
        // This is not awaited; the test follows the navigation through CurrentViewModel instead.
        _ = main.ShowFlightBoardAsync(leg);
        // The 40 s match the time the script stays parked before the roll.
        await WaitUntil(() => main.CurrentViewModel is FlightMapViewModel { HasActiveRoute: true, IsConnected: true }, "server-confirmed start", 40);
        var map = (FlightMapViewModel)main.CurrentViewModel!;
        // The aircraft stops at t = 1580, about 79 s into the script. 120 s leaves room for the
        // start confirmation before it.
        await WaitUntil(() => map.CanEndFlightManually && map.CurrentSpeed < 1,
            "landed at the arrival", 120);
        Assert.Equal("Airborne", map.FlightBannerStatus);
    }

    // The map's ••• menu on a started leg: its Cancel flight asks first; confirmed, the stand-in drops
    // the attempt and the leg is back on the board, ready to fly again.
    [AvaloniaFact]
    public async Task Cancel_flight_from_the_map_menu_abandons_the_started_leg()
    {
        var account = await CreateAccountAsync(_backend);
        var (window, main) = OpenWindow();
        await SignInAsync(main, account.Email);
        var leg = await AcceptConnectedRosterAsync(await SignOfferLetterAsync(main), legs: 2);
        var from = ReviewedAirportCatalog.Current.GetByIcao(leg.DepartureAirport)!;
        // A single frame with the engines off, which WriteScript pads into a script that stays
        // parked.
        WriteScript(1, Frame(0, from.Latitude, from.Longitude, from.Elevation, ground: true, engines: false));
        Assert.True(await main.ConfirmPmdgSetupBeforeFlightAsync(leg));
        _ = main.ShowFlightBoardAsync(leg);
        await WaitUntil(() => main.CurrentViewModel is FlightMapViewModel { HasActiveRoute: true, IsConnected: true }, "server-confirmed start", 40);
        var map = (FlightMapViewModel)main.CurrentViewModel!;

        // The menu button is found by name. Its flyout's items join a visual tree only once the
        // click opens it.
        var more = window.GetVisualDescendants().OfType<Button>().First(b => b.Name == "FlightMoreButton");
        Click(more);
        // The item is matched by its command, not by its label.
        Click(((Panel)((Flyout)more.Flyout!).Content!).Children.OfType<Button>().First(b => b.Command == map.CancelFlightCommand));
        Assert.True(map.IsFlightActionConfirmationVisible);
        // The confirmation is answered through its command; only the menu path uses real clicks.
        map.ConfirmFlightActionCommand.Execute(null);
        // Both must hold: the route is dropped, and the same leg stays as the map's route flight.
        await WaitUntil(() => !map.HasActiveRoute && map.MapRouteFlight?.Id == leg.Id, "leg back on the board");
        // The server side: with the attempt dropped, no active career flight is found.
        var active = await SendAsPilotAsync(_backend, account.IdToken, HttpMethod.Post, "payments/career/flights/active", new { });
        Assert.False((bool)active["found"]!);
    }

    // A left click at the middle of a control, on the window or popup that shows it.
    private static void Click(Control control)
    {
        // A flyout item sits in a popup with its own TopLevel, so the window alone would miss it.
        var top = TopLevel.GetTopLevel(control)!;
        // TranslatePoint gives null when the control and the TopLevel share no visual tree, and
        // .Value then throws.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(point, MouseButton.Left);
        top.MouseUp(point, MouseButton.Left);
        // This flushes the UI queue so the click's command has run when Click returns.
        Dispatcher.UIThread.RunJobs();
    }

    // Take-off: a roll at take-off power must hold for 8 samples, so an engine spool-up excursion
    // starts the count over; lift-off above 50 ft AGL is the initial climb.
    // Landing: touchdown ends the approach, slowing below 30 kt is the taxi-in, and only parking
    // at the arrival (not anywhere else) ends the flight.
    [Fact]
    public void Stage_detection_follows_takeoff_and_landing()
    {
        var from = ReviewedAirportCatalog.Current.GetByIcao("KDTW")!;
        var to = ReviewedAirportCatalog.Current.GetByIcao("KMSP")!;
        var stages = new FlightStageService();
        stages.SetRoute("KDTW", "KMSP");
        FlightStage Feed(int samples, FlightData d)
        {
            for (var i = 0; i < samples; i++) stages.ProcessForTest(d);
            return stages.CurrentStage;
        }
        // NumberOfEngines is always 2; engines sets only how many run. Altitude is the airport
        // elevation plus agl.
        FlightData At(ReviewedAirport a, bool ground = true, double gs = 0, int engines = 2, double n1 = 25, double agl = 0, double vs = 0) => new()
        {
            Latitude = a.Latitude, Longitude = a.Longitude, OnGround = ground, GroundSpeed = gs, NumberOfEngines = 2,
            EnginesRunning = engines, MaxEngineN1 = n1, AltitudeAgl = agl, Altitude = a.Elevation + agl, VerticalSpeed = vs, GearPosition = 1,
        };

        Assert.Equal(FlightStage.PreFlight, Feed(2, At(from, engines: 0, n1: 0)));
        Assert.Equal(FlightStage.TaxiOut, Feed(2, At(from, gs: 12)));
        // Five samples at take-off power, then one at N1 50 breaks the run.
        Feed(5, At(from, gs: 60, n1: 90));
        Feed(1, At(from, gs: 60, n1: 50));
        // The count restarted, and 5 samples are under the 8 needed.
        Assert.Equal(FlightStage.TaxiOut, Feed(5, At(from, gs: 60, n1: 90)));
        // Together with the 5 before, take-off power has now held for 10 samples, past the 8.
        Assert.Equal(FlightStage.TakeOff, Feed(5, At(from, gs: 120, n1: 90)));
        // Airborne at 200 ft AGL, above the 50 ft.
        Assert.Equal(FlightStage.InitialClimb, Feed(2, At(from, false, 160, n1: 90, agl: 200, vs: 1500)));

        var landing = new FlightStageService();
        landing.SetRoute("KDTW", "KMSP");
        // Feed captures the variable, not its value, so from here on it feeds the fresh service.
        stages = landing;
        Assert.Equal(FlightStage.Approach, Feed(2, At(to, false, 140, n1: 60, agl: 1000, vs: -700)));
        Assert.Equal(FlightStage.Landing, Feed(2, At(to, gs: 120)));
        Assert.Equal(FlightStage.TaxiIn, Feed(2, At(to, gs: 15)));
        // Shut down at the departure rather than the arrival, so the flight does not end.
        Assert.Equal(FlightStage.TaxiIn, Feed(3, At(from, engines: 0, n1: 0)));
        Assert.Equal(FlightStage.PostFlight, Feed(2, At(to, engines: 0, n1: 0)));
    }

    // Grading a whole flight: a touchdown harder than 600 fpm fails the landing rate and costs score;
    // an overspeed warning held for two samples fails its General metric, a one-sample glitch does not.
    [Fact]
    public void Grading_fails_a_hard_landing_and_an_overspeed()
    {
        RankConfig Fly(double touchdownFpm, int overspeedSamples)
        {
            var grading = new FlightPerformanceService();
            grading.StartGrading(PilotRank.JuniorFirstOfficer);
            // A fixed start and one second per sample make every run's timestamps the same.
            var clock = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            var lat = 42.2;
            void Sample(bool ground, double agl, double vs, double gs, bool warn = false)
            {
                clock = clock.AddSeconds(1);
                // Knots over one second, in degrees of latitude at 60 nm to the degree. At 250 kt
                // that is 250 / 3600 / 60 ≈ 0.00116° per sample.
                lat += gs / 3600 / 60;
                grading.ProcessFlightData(new FlightData
                {
                    Timestamp = clock, Latitude = lat, Longitude = -83.35, OnGround = ground, AltitudeAgl = agl, Altitude = 640 + agl,
                    VerticalSpeed = vs, GroundSpeed = gs, AirspeedIndicated = gs, NumberOfEngines = 2, EnginesRunning = 2, MaxEngineN1 = 80,
                    GearPosition = ground ? 1 : 0, GForce = 1, LightNavOn = true, LightBeaconOn = true, LightStrobeOn = true,
                    OverspeedWarning = warn, SimulationRate = 1,
                });
            }
            for (var i = 0; i < 5; i++) Sample(true, 0, 0, 15);
            for (var i = 0; i < 5; i++) Sample(true, 0, 0, 140);
            // The climb runs from 500 to 2280 ft AGL (500 + 89 × 20). The warning is on for i = 40
            // up to 40 + overspeedSamples − 1, so 1 lights only i = 40 and 2 light 40 and 41.
            for (var i = 0; i < 90; i++) Sample(false, 500 + i * 20, 1000, 250, i >= 40 && i < 40 + overspeedSamples);
            // 200 down to 40 ft AGL at the given rate, the last airborne rate before the wheels
            // touch.
            for (var i = 0; i < 5; i++) Sample(false, 200 - i * 40, -touchdownFpm, 140);
            // Rollout from 60 kt down to 15 kt (60 − 9 × 5).
            for (var i = 0; i < 10; i++) Sample(true, 0, 0, 60 - i * 5);
            grading.StopGrading();
            return grading.GetCurrentGrading();
        }
        // This matches by name prefix; First throws when no metric starts with it.
        static string Status(RankConfig c, string metric) => c.Phases.SelectMany(p => p.Metrics).First(m => m.Name.StartsWith(metric)).Status;

        var clean = Fly(150, overspeedSamples: 1);
        var hard = Fly(900, overspeedSamples: 2);
        Assert.Equal("Passed", Status(clean, "Landing rate"));
        Assert.Equal("Passed", Status(clean, "Overspeed"));
        Assert.Equal("Failed", Status(hard, "Landing rate"));
        Assert.Equal("Failed", Status(hard, "Overspeed"));
        Assert.True(hard.TotalScore < clean.TotalScore);
    }

    // A script frame: position and the state the stage detection and grading read.
    // Preflight lights on the iFly 737 MAX (iFlySDK.h): the position switch reads 0 steady (nav
    // lights only), 1 off, 2 strobe and steady.
    [Fact]
    public void Ifly_position_light_switch_reads_steady_as_nav_lights_only()
    {
        // The buffer is zero-filled at the provider's size; only the two bytes set here differ.
        var memory = new byte[Ifly737MaxSwitchProvider.SharedMemorySize];
        memory[0] = 1; // SDK version
        (bool Strobe, bool Nav) Lights(byte position)
        {
            // The same buffer is reused, and each call changes only the position byte.
            memory[Ifly737MaxSwitchProvider.PositionLightOffset] = position;
            var state = Ifly737MaxSwitchProvider.DecodeSnapshot(memory)!.Value;
            // == true reads a null state as off.
            return (state.StrobeLightOn == true, state.NavLightOn == true);
        }
        Assert.Equal((false, true), Lights(0));
        Assert.Equal((false, false), Lights(1));
        Assert.Equal((true, true), Lights(2));
    }

    /// <summary>
    /// The keys are SimConnect simulation variables. In the air, AGL is alt − 1000 floored at 0
    /// (15000 gives 14000), whatever the airport's elevation. N1 is 92 only on the ground above 100
    /// kt, 60 otherwise with the engines on, and 0 with them off. The gear is down on the ground
    /// and below 3000 ft.
    /// </summary>
    private static Dictionary<string, object> Frame(double t, double lat, double lon, double alt, bool ground, bool engines,
        double gs = 0, double vs = 0) => new()
    {
        ["t"] = t, ["PLANE LATITUDE"] = lat, ["PLANE LONGITUDE"] = lon, ["PLANE ALTITUDE"] = alt, ["INDICATED ALTITUDE"] = alt,
        ["PLANE ALT ABOVE GROUND"] = ground ? 0 : Math.Max(0, alt - 1000), ["SIM ON GROUND"] = ground ? 1 : 0,
        ["GROUND VELOCITY"] = gs, ["AIRSPEED INDICATED"] = gs, ["AIRSPEED TRUE"] = gs, ["VERTICAL SPEED"] = vs,
        ["GENERAL ENG COMBUSTION:1"] = engines ? 1 : 0, ["GENERAL ENG COMBUSTION:2"] = engines ? 1 : 0,
        ["TURB ENG N1:1"] = engines ? (gs > 100 && ground ? 92 : 60) : 0, ["TURB ENG N1:2"] = engines ? (gs > 100 && ground ? 92 : 60) : 0,
        ["GEAR HANDLE POSITION"] = ground || alt < 3000 ? 1 : 0, ["GEAR TOTAL PCT EXTENDED"] = ground || alt < 3000 ? 100 : 0,
    };

    private static void WriteScript(double speed, params Dictionary<string, object>[] frames)
    {
        // The constants go into the first frame only, and TryAdd keeps any value that frame
        // already sets.
        var first = frames[0];
        foreach (var (key, value) in new Dictionary<string, object>
        {
            ["PLANE HEADING DEGREES TRUE"] = 290, ["CAMERA STATE"] = 2, ["SIMULATION RATE"] = 1, ["IS SLEW ACTIVE"] = 0,
            ["NUMBER OF ENGINES"] = 2, ["FUEL TOTAL QUANTITY"] = 2400, ["FUEL TOTAL CAPACITY"] = 2700, ["G FORCE"] = 1,
            ["IS GEAR RETRACTABLE"] = 1, ["LIGHT NAV ON"] = 1, ["LIGHT BEACON ON"] = 1, ["TRANSPONDER AVAILABLE"] = 1,
            ["AMBIENT PRESSURE"] = 1013, ["AMBIENT TEMPERATURE"] = 15,
        }) first.TryAdd(key, value);
        // A lone frame gets a time-only frame at t = 3600, so the script spans an hour.
        if (frames.Length == 1) frames = [first, new Dictionary<string, object> { ["t"] = 3600 }];
        File.WriteAllText(ScriptPath, JsonSerializer.Serialize(new { title = "Bombardier CRJ900", speed, interpolate = true, frames }));
    }
}
