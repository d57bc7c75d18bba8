/*
 * Covers settings persistence, cabin PA sets and music, feedback without a link, SimBrief, weather
 * and VATSIM parsing, app update checks, a home-country change that survives a restart, and
 * applying a route catalog update. Tests that need the app's wiring take a ServiceProvider from
 * App.ConfigureServices, with IAuthService re-registered as a FirebaseAuthService aimed at
 * BackendStandIn; SignedInCareerAsync then adds a new verified account and its User record. The
 * tests of external services feed canned replies through Replies, which serves as both the HTTP
 * handler and the client factory and records every request URI. The PA-set and route-update tests
 * put back the disk state they change in finally blocks.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.ViewModels;
using Melsavio.Views;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Velopack;
using Velopack.Locators;
using Xunit;

namespace Melsavio.Tests;

// Settings, cabin audio, SimBrief, weather, VATSIM, feedback and app updates.
[Collection("backend")]
public class SettingsTests
{
    /// <summary>
    /// The BackendStandIn comes from the "backend" collection's fixture and is shared with
    /// ProfileTests, so every account made here gets a GUID-based name.
    /// </summary>
    private readonly BackendStandIn _backend;
    public SettingsTests(BackendStandIn backend) => _backend = backend;

    // The app's own registrations (App.ConfigureServices), with sign-in pointed at the stand-in.
    private ServiceProvider AppServices()
    {
        var services = new ServiceCollection();
        // Runs the private ConfigureServices on a fresh App through reflection, so these tests get
        // the app's real registrations.
        typeof(App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(new App(), new object[] { services });
        // Registered after the app's own entries; with Microsoft's container, GetRequiredService
        // resolves the last registration, so this one replaces the app's auth. A new GUID file
        // under the temp folder keeps each provider's saved session apart.
        services.AddSingleton<IAuthService>(sp => new FirebaseAuthService(sp.GetRequiredService<IHttpClientFactory>(),
            _backend.AuthConfig, Path.Combine(Path.GetTempPath(), "melsavio-tests", Guid.NewGuid() + ".json")));
        return services.BuildServiceProvider();
    }

    private async Task<(ServiceProvider Services, User User)> SignedInCareerAsync()
    {
        var sp = AppServices();
        var auth = sp.GetRequiredService<IAuthService>();
        var email = $"settings-{Guid.NewGuid():N}@example.com";
        await auth.SignUpWithEmailPasswordAsync(email, "secret123");
        _backend.VerifyEmail(email);
        var signedIn = await auth.SignInWithEmailPasswordAsync(email, "secret123");
        // CurrentXP and TotalEarnings are set here because the settings test then looks for the
        // Experienced Pilot and Big Earner achievements.
        var user = new User { Id = signedIn.Uid, Email = email, Username = "Settings" + Guid.NewGuid().ToString("N")[..6], CurrentXP = 1500, TotalEarnings = 20000 };
        await sp.GetRequiredService<IUserService>().CreateUserAsync(user);
        return (sp, user);
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 100 times at 50 ms, about five seconds, then asserts once more, so a
        // condition that never came true fails instead of hanging.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    // Settings page: SimBrief ID and VATSIM CID are saved and come back from the store after a
    // restart; a CID TryParseCid refuses is rejected; achievements, privacy policy and photo.
    [AvaloniaFact]
    public async Task Settings_saves_ids_lists_achievements_opens_privacy_and_sets_photo()
    {
        var (sp, user) = await SignedInCareerAsync();
        var vm = sp.GetRequiredService<SettingsViewModel>();
        vm.SetCurrentUser(user);
        // Achievements fill in after SetCurrentUser returns, hence the wait before the names are
        // checked.
        await Until(() => vm.Achievements.Count > 0);
        Assert.Contains(vm.Achievements, a => a.Name == "Experienced Pilot");
        Assert.Contains(vm.Achievements, a => a.Name == "Big Earner");

        vm.SimBriefAlias = "1234567";
        vm.VatsimCid = "810000";
        // The reloaded user below still holds 810000, so the refused value does not replace the
        // last valid CID.
        vm.VatsimCid = "81x000";
        Assert.Equal("Enter a numeric VATSIM CID.", vm.VatsimCidError);
        // Only the SimBrief id is saved by an explicit call; the other changes are covered by
        // waiting for the Saved automatically status.
        await vm.SaveSimBriefPilotIdAsync();
        var photo = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        await File.WriteAllBytesAsync(photo, new byte[] { 137, 80, 78, 71 });
        vm.SetProfilePhoto(photo);
        Assert.True(vm.HasProfilePhoto);
        // The stored URL points under AppPaths.Root/profile, not at the temp file that was passed
        // in.
        Assert.StartsWith(Path.Combine(AppPaths.Root, "profile"), vm.ProfilePhotoUrl);
        await Until(() => vm.SettingsSaveStatus == "Saved automatically");

        // A new PersistedDictionary over the "users" store reads what was written to disk, as a
        // fresh start would.
        var reloaded = new PersistedDictionary<User>("users")[user.Id];
        Assert.Equal(("1234567", "810000"), (reloaded.SimBriefAlias, reloaded.VatsimCid));
        Assert.Equal(vm.ProfilePhotoUrl, reloaded.ProfilePhotoUrl);
        // A second SettingsViewModel loaded with the reloaded user checks that the saved ids flow
        // back into the page fields.
        var again = sp.GetRequiredService<SettingsViewModel>();
        again.SetCurrentUser(reloaded);
        Assert.Equal(("1234567", "810000"), (again.SimBriefAlias, again.VatsimCid));

        vm.OpenPrivacyPolicyCommand.Execute(null);
        Assert.True(vm.IsPrivacyPolicyVisible);
        // A block containing that phrase means the policy document was not found, and an empty
        // block list also fails.
        Assert.DoesNotContain(vm.PrivacyPolicyBlocks, b => b.Text.Contains("could not be found"));
        Assert.NotEmpty(vm.PrivacyPolicyBlocks);
    }

    // Cabin PA sets and music: a chosen set is what config.json keeps active; imported music
    // is reordered in the stored playlist; a preview that cannot reach a sound device fails quietly.
    [AvaloniaFact]
    public void Pa_set_choice_persists_and_music_imports_and_reorders()
    {
        using var sp = AppServices();
        var vm = sp.GetRequiredService<SettingsViewModel>();
        // PaStore keeps its state globally and on disk, so the active set name is saved here and
        // put back in finally.
        var previous = PaStore.ActiveSetName;
        var name = "Test set " + Guid.NewGuid().ToString("N")[..6];
        vm.OpenNewSet(name);
        vm.ConfirmNewSet();
        try
        {
            Assert.Equal(name, vm.ActiveSetName);
            // Reads config.json directly to check that ActiveSetId names the set carrying the new
            // GUID-suffixed name.
            using (var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(PaStore.Dir, "config.json"))))
            {
                var activeId = config.RootElement.GetProperty("ActiveSetId").GetString();
                Assert.Contains(config.RootElement.GetProperty("Sets").EnumerateArray(),
                    s => s.GetProperty("Id").GetString() == activeId && s.GetProperty("Name").GetString() == name);
            }

            var dir = Directory.CreateTempSubdirectory().FullName;
            var a = Path.Combine(dir, "boarding.mp3");
            var b = Path.Combine(dir, "cruise.mp3");
            File.WriteAllBytes(a, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(b, new byte[] { 4, 5, 6 });
            // The files only need .mp3 names; the a, b import order becomes the initial playlist
            // order.
            vm.AddCabinMusic(new[] { a, b });
            Assert.Equal(new[] { "boarding.mp3", "cruise.mp3" }, vm.CabinMusicTracks.Select(t => Path.GetFileName(t.Path)));

            // Moves the track at index 1 to the place of index 0; PaStore.MusicFiles is checked
            // rather than the view model, so the new order is known to be stored.
            vm.ReorderMusicTrack(vm.CabinMusicTracks[1].Path, vm.CabinMusicTracks[0].Path);
            Assert.Equal(new[] { "cruise.mp3", "boarding.mp3" }, PaStore.MusicFiles().Select(Path.GetFileName));

            vm.PreviewCabinMusicTrack(vm.CabinMusicTracks[0].Path);
            // PlayingStage stays null after the preview and no exception escapes, which is the
            // quiet failure the test accepts.
            Assert.Null(sp.GetRequiredService<IAnnouncementService>().PlayingStage);

            // The page's volume sliders show the stored volumes and leave them as they are.
            var volumes = (PaStore.Volume, PaStore.MusicVolume);
            // Showing the window binds the sliders to the view model, which is the point where a
            // two-way binding could write a value back.
            new Avalonia.Controls.Window { Content = new SettingsView { DataContext = vm } }.Show();
            Assert.Equal(volumes, (PaStore.Volume, PaStore.MusicVolume));
        }
        finally
        {
            // Runs even when an assertion fails, so the test set is removed and the previous
            // active set restored.
            PaStore.DeleteSet(name);
            PaStore.ActiveSetName = previous;
        }
    }

    // Feedback with no Discord link configured: the overlay opens and says the link is missing;
    // sending reports the same instead of pretending to deliver.
    [AvaloniaFact]
    public async Task Feedback_without_discord_link_opens_overlay_reporting_it()
    {
        using var sp = AppServices();
        var main = sp.GetRequiredService<MainViewModel>();
        main.OpenFeedbackCommand.Execute(null);
        Assert.True(main.IsFeedbackOpen);
        Assert.Equal("Discord feedback URL is missing.", main.FeedbackStatus);
        // The overlay status and the service's exception carry the same message text.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            sp.GetRequiredService<IFeedbackService>().SubmitFeedbackAsync(new FeedbackSubmission(), "uid", "pilot"));
        Assert.Equal("Discord feedback URL is missing.", error.Message);
    }

    // --- SimBrief, weather and VATSIM from replies the test's own handler gives ---

    private sealed class Replies(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler, IHttpClientFactory
    {
        public List<Uri> Requests { get; } = new();
        /// <summary>
        /// Each client shares this handler with disposeHandler false, so disposing a client leaves
        /// the handler and its Requests list in place.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Locked because requests may arrive from several tasks at once.
            lock (Requests) Requests.Add(request.RequestUri!);
            return Task.FromResult(answer(request));
        }
        public static HttpResponseMessage Json(string json) =>
            new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }

    /// <summary>
    /// Every request in the SimBrief test gets this reply; est_block 26400 seconds is 7 h 20 min,
    /// the 07:20 block time asserted below.
    /// </summary>
    private const string Ofp = """
        {"params":{"time_generated":"1700000000","units":"kgs","airac":"2401"},
         "origin":{"icao_code":"EGLL","iata_code":"LHR","plan_rwy":"27R","pos_lat":"51.4706","pos_long":"-0.4619"},
         "destination":{"icao_code":"KJFK","iata_code":"JFK","plan_rwy":"22L","pos_lat":"40.6398","pos_long":"-73.7789"},
         "navlog":{"fix":[{"ident":"CPT","pos_lat":"51.514","pos_long":"-1.005"},{"ident":"BAKUR","pos_lat":"55.0","pos_long":"-20.0"}]},
         "atc":{"callsign":"BAW117"},
         "general":{"route":"CPT UL9 BAKUR","costindex":"30"},
         "times":{"sched_out":"1700003600","est_block":"26400"}}
        """;

    // SimBrief: the latest OFP's route (origin and destination framing the navlog) and briefing;
    // digits are looked up as the user id, anything else as the username; a failed reply gives none.
    [Fact]
    public async Task SimBrief_reads_latest_ofp_route_and_briefing()
    {
        // Both fetches parse the same OFP, so Requests[0] and Requests[1] show only how each id
        // was sent.
        var replies = new Replies(_ => Replies.Json(Ofp));
        var simBrief = new SimBriefService(replies);

        var route = await simBrief.FetchLatestAsync("1234567");
        Assert.Equal(("EGLL", "KJFK", "27R"), (route!.Origin, route.Destination, route.OriginRunway));
        // Origin and destination are placed around the two navlog fixes, giving four fixes.
        Assert.Equal(new[] { "EGLL", "CPT", "BAKUR", "KJFK" }, route.Fixes.Select(f => f.Ident));
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), route.GeneratedUtc);
        Assert.Contains("userid=1234567", replies.Requests[0].Query);

        var briefing = await simBrief.FetchBriefingAsync("captain_k");
        Assert.Equal(("BAW117", "EGLL / LHR", "KJFK / JFK"), (briefing!.Callsign, briefing.Departure, briefing.Arrival));
        // The briefing route wraps the general route between origin/planned runway and
        // destination/planned runway.
        Assert.Equal("EGLL/27R CPT UL9 BAKUR KJFK/22L", briefing.Route);
        Assert.Equal(("07:20", "23:13 UTC", "CI 30", "KGS"), (briefing.BlockTime, briefing.DepartureTime, briefing.CruiseProfile, briefing.Units));
        Assert.Contains("username=captain_k", replies.Requests[1].Query);

        // A 400 reply gives null rather than an exception.
        Assert.Null(await new SimBriefService(new Replies(_ => new HttpResponseMessage(HttpStatusCode.BadRequest))).FetchLatestAsync("1"));
    }

    // Weather briefing: METAR decoded (wind, gusts, ceiling), TAF kept, runways longest first with
    // the wind-favored end; an airport with nothing reported, and an unreachable API, say so.
    [Fact]
    public async Task Weather_briefing_decodes_metar_taf_and_runways()
    {
        // The reply is chosen by request path: the metar and taf endpoints get those rows, and any
        // other path gets the runway list.
        var weather = new AviationWeatherService(new Replies(request => Replies.Json(request.RequestUri!.AbsolutePath switch
        {
            "/api/data/metar" => """[{"icaoId":"EGLL","wdir":270,"wspd":15,"wgst":25,"visib":"6+","temp":12.4,"dewp":8,"altim":1013,"fltCat":"MVFR","rawOb":"EGLL 141250Z 27015G25KT","clouds":[{"cover":"FEW","base":800},{"cover":"BKN","base":1200}]}]""",
            "/api/data/taf" => """[{"icaoId":"EGLL","rawTAF":"TAF EGLL 141100Z 1412/1518 27015KT"}]""",
            _ => """[{"icaoId":"EGLL","runways":[{"id":"09R/27L","dimension":"12008x164","alignment":90},{"id":"09L/27R","dimension":"12802x164","alignment":90}]}]""",
        })));

        // The lower-case egll is read back under EGLL, so airport ids are upper-cased.
        var briefings = await weather.GetBriefingsAsync(new[] { "egll", "KJFK" });
        var egll = briefings["EGLL"];
        Assert.True(egll.HasData && egll.HasMetar && egll.HasTaf);
        Assert.Equal(("270° 15 kt, gusts 25", "6+ SM", "MVFR"), (egll.WindDisplay, egll.VisibilityDisplay, egll.FlightCategory));
        // Under the usual ceiling rule, the FEW layer at 800 does not count and the BKN layer at
        // 1200 does.
        Assert.StartsWith("BKN 1", egll.CeilingDisplay);
        Assert.Equal("TAF EGLL 141100Z 1412/1518 27015KT", egll.RawTaf);
        // Longest first: 12802 is longer than 12008 in the dimension's length, so 09L/27R leads.
        Assert.Equal(new[] { "09L/27R", "09R/27L" }, egll.Runways.Select(r => r.Id));
        // Wind from 270 and alignment 90 favor the 27 end, and the longer runway gives 27R.
        Assert.Equal("27R", egll.FavoredRunwayEnd);
        // Every canned reply lists only EGLL, so KJFK finds no rows.
        Assert.Equal("No weather available for this airport.", briefings["KJFK"].StatusText);

        // A handler that throws HttpRequestException makes every call fail the way a lost network
        // would.
        var offline = new AviationWeatherService(new Replies(_ => throw new HttpRequestException("unreachable")));
        Assert.Equal("Weather unavailable while offline.", (await offline.GetBriefingsAsync(new[] { "EGLL" }))["EGLL"].StatusText);
    }

    // VATSIM: a CID is a positive whole number; online means listed among the feed's pilots.
    [Fact]
    public async Task Vatsim_cid_rules_and_online_lookup()
    {
        // Surrounding spaces are trimmed before parsing.
        Assert.True(VatsimStatusService.TryParseCid(" 810000 ", out var cid) && cid == 810000);
        // Refused: empty, zero, negative, non-digit, a ten-digit value and an explicit plus sign.
        Assert.All(new[] { "", "0", "-5", "81x000", "1234567890", "+12" }, text => Assert.False(VatsimStatusService.TryParseCid(text, out _)));

        // One cid arrives as a JSON number and one as a string, and both must match.
        var replies = new Replies(_ => Replies.Json("""{"pilots":[{"cid":810000,"callsign":"BAW1"},{"cid":"1234567"}]}"""));
        var vatsim = new VatsimStatusService(replies, "http://127.0.0.1:9/vatsim-data.json");
        Assert.True(await vatsim.IsPilotOnlineAsync("810000", default));
        Assert.True(await vatsim.IsPilotOnlineAsync("1234567", default));
        Assert.False(await vatsim.IsPilotOnlineAsync("999999", default));
        Assert.False(await vatsim.IsPilotOnlineAsync("abc", default));
        // Four lookups lead to a single request, so the feed is not fetched once per lookup.
        Assert.Single(replies.Requests);
    }

    // App updates: a plain run without a feed reports that updates are not configured; the launch
    // gate only closes for a build below the published minimum version.
    [Fact]
    public async Task App_updates_not_configured_and_required_update_policy()
    {
        // With no feed and no HTTP factory, the service reports itself unconfigured and each
        // action returns its empty result.
        var updates = new AppUpdateService(feed: null, httpClientFactory: null);
        Assert.False(updates.IsConfigured);
        await updates.CheckNowAsync();
        Assert.Equal("App updates are not configured.", updates.Status);
        Assert.False(await updates.DownloadInBackgroundAsync());
        Assert.Same(AppUpdatePolicy.None, await updates.GetPolicyAsync());

        var policy = new AppUpdatePolicy { MinimumVersion = "1.4.0" };
        // 1.3.9 is below the 1.4.0 minimum, so launch is blocked.
        Assert.True(RequiredAppUpdatePolicy.IsRequiredAtLaunch(policy, "1.3.9", null));
        // A version equal to the minimum passes, here with 1.5.0 as the third argument.
        Assert.False(RequiredAppUpdatePolicy.IsRequiredAtLaunch(policy, "1.4.0", "1.5.0"));
        // A current version that does not parse does not block launch.
        Assert.False(RequiredAppUpdatePolicy.IsRequiredAtLaunch(policy, "unknown", null));
        // AppUpdatePolicy.None sets no minimum, so even 0.1.0 passes.
        Assert.False(RequiredAppUpdatePolicy.IsRequiredAtLaunch(AppUpdatePolicy.None, "0.1.0", null));
    }

    // App updates: with Velopack's test locator standing for an install of 1.0.0, the check
    // against a local feed folder holding 1.2.0 reports it, and the feed's policy then requires it.
    [Fact]
    public async Task App_update_check_reports_newer_release_in_local_feed()
    {
        var feed = Directory.CreateTempSubdirectory().FullName;
        // Velopack reads releases.{channel}.json, and the channel is "test" as given to the
        // locator; the package file named here is not in the folder.
        File.WriteAllText(Path.Combine(feed, "releases.test.json"), """
            {"Assets":[{"PackageId":"Melsavio","Version":"1.2.0","Type":"Full","FileName":"Melsavio-1.2.0-full.nupkg",
              "SHA1":"00","SHA256":"00","Size":3145728,"NotesMarkdown":"Faster rosters"}]}
            """);
        // A minimum of 1.1.0 is above the installed 1.0.0, so the policy read from this feed
        // requires the update.
        File.WriteAllText(Path.Combine(feed, "update-policy.json"), """{"minimumVersion":"1.1.0"}""");
        var packages = Directory.CreateTempSubdirectory().FullName;
        // Runs Velopack's startup with a test locator, so the installed version reads as 1.0.0
        // with an empty packages folder.
        VelopackApp.Build().SetArgs(Array.Empty<string>())
            .SetLocator(new TestVelopackLocator("Melsavio", "1.0.0", packages, null, null, null, "test")).Run();

        // The feed is given as a local folder path rather than a URL.
        var updates = new AppUpdateService(feed, httpClientFactory: null);
        await updates.CheckNowAsync();
        Assert.Equal("Version 1.2.0 is available.", updates.Status);
        Assert.Equal(("1.2.0", "1.0.0", "Faster rosters"),
            (updates.PendingUpdate!.Version, updates.PendingUpdate.CurrentVersion, updates.PendingUpdate.Summary));
        Assert.True(RequiredAppUpdatePolicy.IsRequiredAtLaunch(await updates.GetPolicyAsync(), updates.CurrentVersion, null));

        // The feed lists a package it does not hold: staging fails and says so.
        await Assert.ThrowsAnyAsync<Exception>(() => updates.DownloadInBackgroundAsync());
        Assert.StartsWith("The update could not be downloaded", updates.Status);
    }

    // Home country changed in Settings: the next start restores the session onto the dashboard
    // with the new country.
    [AvaloniaFact]
    public async Task Country_change_in_settings_is_kept_by_the_restored_session()
    {
        TestPilot.PointAppAt(_backend);
        // Goes through the app's real startup and session store rather than AppServices, because
        // the test needs a genuine restart.
        var (_, main) = await TestPilot.SignInToDashboardAsync(_backend);
        main.ShowSettingsCommand.Execute(null);
        var settings = Assert.IsType<SettingsViewModel>(main.CurrentViewModel);
        // Country changes only become possible once the country profile has loaded.
        await TestPilot.WaitUntil(() => settings.CanChangeCountry, "country profile");
        // Picking any country other than the current one makes the change observable after the
        // restart.
        var other = settings.Countries.First(c => c.Code != main.CurrentUser!.HomeCountryCode);
        settings.SelectedCountry = other;
        await TestPilot.WaitUntil(() => settings is { CountryStatus: "Country saved.", SettingsSaveStatus: "Saved automatically" }, "country saved");

        // The new window is never signed in by the test, so reaching the dashboard proves that the
        // saved session was restored.
        var restarted = TestApp.StartMainWindow(restart: true);
        restarted.Show();
        var next = Assert.IsType<MainViewModel>(restarted.DataContext);
        await TestPilot.WaitUntil(() => next.CurrentViewModel is DashboardViewModel, "restored dashboard");
        Assert.Equal(other.Code, next.CurrentUser!.HomeCountryCode);
    }

    // Route catalog update: a catalog the backend offers (the stand-in's CatalogDb) is announced;
    // applying it changes the routes a roster is built from. The previous catalog is restored after.
    [AvaloniaFact]
    public async Task Applied_route_update_changes_the_routes_a_roster_uses()
    {
        var (sp, _) = await SignedInCareerAsync();
        var routeUpdates = sp.GetRequiredService<IRouteUpdateService>();
        var airlines = sp.GetRequiredService<IAirlineService>();
        // True when ASV has an RKSI to RKPC route, which the shipped catalog lacks, as the next
        // line asserts.
        bool FliesToJeju(Airline a) => a.Routes.Any(r => (r.DepartureAirport, r.ArrivalAirport) == ("RKSI", "RKPC"));
        Assert.False(FliesToJeju(await airlines.GetAirlineWithRoutesAsync("ASV")));

        // The update pointer and the route-update state file live in shared app folders, so both
        // are captured for finally to restore.
        var pointer = DbRouteSource.CaptureActiveUpdateDbPointer();
        var statePath = Path.Combine(AppPaths.Root, "route-update-state.json");
        var state = File.Exists(statePath) ? File.ReadAllBytes(statePath) : null;
        RouteCatalogUpdate? offered = null;
        try
        {
            // The offered catalog starts as a copy of the app's current database, so its schema
            // matches what the app reads.
            File.Copy(DbRouteSource.ResolveDbPath(), BackendStandIn.CatalogDbPath, overwrite: true);
            // Pooling=False lets the connection release the file when disposed, so finally can
            // delete it.
            using (var db = new SqliteConnection($"Data Source={BackendStandIn.CatalogDbPath};Pooling=False"))
            {
                db.Open();
                using var command = db.CreateCommand();
                // Adds the filler needed to pass size validation, plus one ASV route with a random
                // flight number.
                command.CommandText = CatalogOffer.FullSizeCatalogSql + $"""
                    INSERT INTO routes(airline_icao,origin,dest,block_time_min,flight_icao) VALUES ('ASV','RKSI','RKPC',70,'ASV{Random.Shared.Next(1000, 9999)}');
                    """;
                command.ExecuteNonQuery();
            }
            // Moves the file's modification time five years ahead; the check below must then offer
            // this file as an update.
            File.SetLastWriteTimeUtc(BackendStandIn.CatalogDbPath, DateTime.UtcNow.AddYears(5));

            await routeUpdates.CheckNowAsync();
            offered = routeUpdates.PendingUpdate;
            Assert.NotNull(offered);
            // After applying, PendingUpdate is cleared, and the airline service must return the
            // new route within the same run.
            await routeUpdates.ApplyPendingUpdateAsync(offered);
            Assert.Null(routeUpdates.PendingUpdate);
            Assert.True(FliesToJeju(await airlines.GetAirlineWithRoutesAsync("ASV")));
        }
        finally
        {
            // Removes the offered file, restores the pointer and state, and deletes any installed
            // files named with the offered version under AdminDbDirectory.
            File.Delete(BackendStandIn.CatalogDbPath);
            DbRouteSource.RestoreActiveUpdateDbPointer(pointer);
            if (state == null) File.Delete(statePath); else File.WriteAllBytes(statePath, state);
            if (offered != null)
                foreach (var file in Directory.GetFiles(DbRouteSource.AdminDbDirectory, $"*{offered.Version}*", SearchOption.AllDirectories))
                    File.Delete(file);
        }
    }
}

/// <summary>
/// Worked counts for the filler: 300 airlines Z001 to Z300, 100 types Y001 to Y100, and 4 fleet
/// rows per filler airline, so 1,200. If airport rowids 1 to 10 exist, each filler airline gets 10
/// × 9 pairs minus 9 same-airport ones, giving 81 routes and 24,300 in all.
/// </summary>
internal static class CatalogOffer
{
    // An update must look like a whole catalog (RouteUpdateService.ValidateRoutesDb: 300 airlines,
    // 20,000 routes, 100 aircraft types, 1,000 fleet rows): filler rows on top of the shipped one.
    public const string FullSizeCatalogSql = """
        WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i+1 FROM n WHERE i<300)
        INSERT INTO airlines(icao,name,star_rating) SELECT printf('Z%03d',i), printf('Filler %d',i), 5 FROM n;
        WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i+1 FROM n WHERE i<100)
        INSERT INTO aircraft_types SELECT printf('Y%03d',i), printf('Type %d',i), 'filler', 1, 3000 FROM n;
        INSERT INTO airline_fleet(airline_icao,icao_type,aircraft_count)
          SELECT a.icao, t.icao_type, 1 FROM airlines a, aircraft_types t WHERE a.icao LIKE 'Z%' AND t.icao_type BETWEEN 'Y001' AND 'Y004';
        INSERT INTO routes(airline_icao,origin,dest,block_time_min)
          SELECT a.icao, o.icao, d.icao, 60 FROM airlines a, airports o, airports d
          WHERE a.icao LIKE 'Z%' AND o.icao<>d.icao AND o.rowid<=10 AND d.rowid<=9;
        """;
}
