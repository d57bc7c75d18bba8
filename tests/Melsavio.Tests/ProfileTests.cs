/*
 * Exercises the leaderboard, world-event roster inserts, the country passport, the weekly event
 * pop-up rule and the level-up card. The network tests first build real accounts over the server's
 * identity and payments REST routes with SignUpWithCareerAsync and FlyOneLegAsync. They then hand
 * a MelsavioBackendClient made by Backend to the app services under test. PostAsync adds the
 * pilot's uid, bearer token and client key to each payments call, and fails the test on any
 * non-success reply, so a setup error surfaces at the step that caused it. The passport and
 * weekly-event tests use no server at all.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.ViewModels;
using Xunit;

namespace Melsavio.Tests;

/// <summary>
/// Classes in the same xUnit collection share one fixture and do not run in parallel with each
/// other; xUnit supplies the server argument from that collection's fixture.
/// </summary>
[Collection("backend")]
public class ProfileTests(BackendStandIn server)
{
    // Leaderboard job: pilots the server holds are listed in server rank order, and opening one
    // (as MainViewModel.ShowPilotProfile does) shows that pilot's public profile card.
    [AvaloniaFact]
    public async Task Leaderboard_lists_server_pilots_ranked_and_opens_a_pilot_profile()
    {
        // Both pilots fly the same leg with the same grade, and only activeSeconds differs (5400
        // against 1800); the ordering check below expects the 5400-second pilot listed first.
        var fast = await FlyOneLegAsync(activeSeconds: 5400);
        var slow = await FlyOneLegAsync(activeSeconds: 1800);
        var airlines = new AirlineService();
        // Backend(slow) signs requests with the slow pilot's token, which matches the User handed
        // to LoadAsync below, so the board is read as that pilot.
        var leaderboard = new LeaderboardViewModel(new CareerAuthorityService(Backend(slow), airlines), airlines, null!);

        await leaderboard.LoadAsync(new User { Id = slow.Uid, Username = slow.Username });

        // Assert.Equal against the empty string also fails on null, so a load that left
        // ErrorMessage unset is caught too.
        Assert.Equal("", leaderboard.ErrorMessage);
        var names = leaderboard.Entries.Select(e => e.Username).ToList();
        // IndexOf gives -1 for a missing name, so the first clause requires the fast pilot to be
        // listed; if the slow pilot were missing, its -1 would make the second comparison fail as
        // well.
        Assert.True(names.IndexOf(fast.Username) >= 0 && names.IndexOf(fast.Username) < names.IndexOf(slow.Username));
        Assert.Equal(slow.Username, leaderboard.CurrentUserEntry?.Username);
        // The view is shown in a headless window so that its visual tree is built and the bound
        // rows can be searched as TextBlocks.
        var window = new Avalonia.Controls.Window { Content = new Melsavio.Views.LeaderboardView { DataContext = leaderboard } };
        window.Show();
        Assert.Contains(window.GetVisualDescendants().OfType<Avalonia.Controls.TextBlock>(), t => t.Text == fast.Username);

        // The profile is looked up by username alone, from the signed-in slow pilot's side, and
        // SelectedProfile must then hold the fast pilot.
        await leaderboard.ShowProfileForUsernameAsync(new User { Id = slow.Uid, Username = slow.Username }, fast.Username);
        Assert.True(leaderboard.IsProfileVisible);
        Assert.Equal(fast.Username, leaderboard.SelectedProfile!.Username);
    }

    // World events job: the event's leg goes into the server roster through career/events/insert,
    // with the event's origin and venue airports, and a repeated insert is recognised.
    [Fact]
    public async Task World_event_leg_is_inserted_into_the_roster()
    {
        // An event leg needs an initialized career and a committed one-leg roster in context
        // flying:default to be inserted into.
        var pilot = await SignUpWithCareerAsync();
        await PostAsync(pilot, "career/roster/commit", new
        {
            contextKey = "flying:default", scheduleId = "s1", rosterResetVersion = 0,
            flights = new[] { new { id = "leg1", dep = "EGLL", arr = "LFPG", dist = 190, dur = 75 } }
        });
        var authority = new CareerAuthorityService(Backend(pilot), new AirlineService());
        // Single throws unless exactly one catalog event carries this id, so a duplicated or
        // renamed entry fails here.
        var british = F1EventCatalog.Events.Single(e => e.AuthorityId == "f1-2026-11-great-britain");
        // The local Schedule only has to match the committed scheduleId and context key; the
        // flights themselves are read back from the server.
        var schedule = new Schedule { Id = "s1", UserId = pilot.Uid, AuthorityContextKey = "flying:default" };

        // The two calls use different request ids (r1, r2), so the second is not a plain retry of
        // the first, and AlreadyAdded has to come from the event already being on the roster.
        var added = await authority.InsertWorldEventAsync(schedule, british.AuthorityId, EventRosterPosition.Next, "r1");
        var again = await authority.InsertWorldEventAsync(schedule, british.AuthorityId, EventRosterPosition.Back, "r2");
        var roster = await authority.ReadRosterAsync(pilot.Uid, "flying:default");

        Assert.False(added!.AlreadyAdded);
        Assert.True(again!.AlreadyAdded);
        // The event inserted with Next is Flights[0], ahead of leg1; a count of 2 (leg1 plus one
        // event leg) shows the Back insert added nothing.
        var first = roster!.Roster!.Flights[0];
        Assert.Equal((british.AuthorityId, british.Origin.Icao, british.Airport.Icao),
            (first.WorldEventId, first.DepartureAirport, first.ArrivalAirport));
        Assert.Equal(2, roster.Roster.Flights.Count);
    }

    // Passport job: stamps come from completed arrivals; the stamped filter, both sorts and search.
    [Fact]
    public void Passport_filters_sorts_and_searches_stamped_countries()
    {
        var passport = new CountryPassportViewModel();
        // Three arrivals from KJFK: EGLL and RJTT completed, LFPG cancelled, so only GB and JP
        // should carry stamps.
        passport.ApplyFlights(
        [
            Arrival("f1", "EGLL", new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc)),
            Arrival("f2", "RJTT", new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc)),
            Arrival("f3", "LFPG", new DateTime(2026, 7, 1, 0, 0, 0, DateTimeKind.Utc), FlightStatus.Cancelled),
        ]);

        passport.ShowStampedCommand.Execute(null);
        // The recent sort puts the later arrival first; RJTT was reached after EGLL, hence JP
        // before GB.
        passport.ShowRecentSortCommand.Execute(null);
        Assert.Equal(new[] { "JP", "GB" }, Codes(passport));
        passport.ShowAlphabeticalSortCommand.Execute(null);
        Assert.Equal(new[] { "JP", "GB" }, Codes(passport)); // Japan < United Kingdom
        // Lower-case "united" still matches United Kingdom, so the search does not depend on the
        // case of the country name.
        passport.SearchText = "united";
        Assert.Equal(new[] { "GB" }, Codes(passport));
        // The locked filter lists countries without a stamp, and FR must turn up there rather than
        // under the stamped filter.
        passport.ShowLockedCommand.Execute(null);
        passport.SearchText = "france";
        Assert.Equal(new[] { "FR" }, Codes(passport)); // a cancelled flight stamps nothing
    }

    // Weekly pop-up rule: shown once per ISO week while an event is open for flights, then
    // only events not announced before; with no open event (after the season) nothing shows.
    [Fact]
    public void Weekly_events_show_once_per_week_and_only_while_events_are_open()
    {
        // Both flags are true, so the only inputs left to vary are the date and the record of what
        // was already presented.
        var user = new User { Id = "u1", HasSeenFtux = true, WeeklyEventPreviewsEnabled = true };
        var monday = new DateTimeOffset(2026, 6, 29, 9, 0, 0, TimeSpan.Zero);

        // The later calls differ from this one only in date, so the empty result five days on has
        // to come from what RecordPresented records for this user.
        var first = WeeklyEventsPolicy.SelectEvents(user, monday, F1EventCatalog.Events, []);
        Assert.Equal(new[] { "f1-2026-11-great-britain" }, first.Select(e => e.AuthorityId));
        WeeklyEventsPolicy.RecordPresented(user, monday, first);

        // Monday plus 5 days is the Saturday of the same ISO week, so nothing is shown again.
        Assert.Empty(WeeklyEventsPolicy.SelectEvents(user, monday.AddDays(5), F1EventCatalog.Events, []));
        // Fifteen days on falls in a later week, and only the event not yet announced comes back.
        Assert.Equal(new[] { "f1-2026-12-belgium" }, WeeklyEventsPolicy.SelectEvents(
            user, monday.AddDays(15), F1EventCatalog.Events, []).Select(e => e.AuthorityId));
        Assert.Empty(WeeklyEventsPolicy.SelectEvents(
            user, new DateTimeOffset(2026, 12, 10, 9, 0, 0, TimeSpan.Zero), F1EventCatalog.Events, []));
    }

    // Level-up job: UserService.LeveledUp (raised when a settlement crosses a rank threshold) reaches
    // MainViewModel, which shows the promotion card with old → new rank; its action opens the profile.
    [AvaloniaFact]
    public async Task Level_up_shows_the_promotion_card_and_opens_the_profile()
    {
        // This runs before SignInToDashboardAsync, so the dashboard that MainViewModel reaches is
        // signed in against this server.
        TestPilot.PointAppAt(server);
        var (_, main) = await TestPilot.SignInToDashboardAsync(server);
        // The private _userService field is read by reflection, giving the same UserService
        // instance that MainViewModel listens to.
        var users = (UserService)typeof(MainViewModel).GetField("_userService",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(main)!;
        // A field-like C# event is stored in a private field of the same name; it is read after
        // sign-in, so the delegate already holds MainViewModel's handler, and invoking it raises
        // the event as UserService would.
        var leveledUp = (EventHandler<LevelUpEventArgs>)typeof(UserService).GetField("LeveledUp",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(users)!;

        await TestPilot.WaitUntil(() => main.IsFtuxVisible, "first-run tour");
        // The promotion card must still appear once the tour is dismissed, so the tour is closed
        // before the event is raised.
        main.IsFtuxVisible = false; // the pilot closes the tour; a card waits behind it
        // Raised with the signed-in user's id for a one-step promotion; the expected subtitle
        // joins the two rank names with an arrow.
        leveledUp(users, new LevelUpEventArgs(main.CurrentUser!.Id, PilotLevel.JuniorFirstOfficer, PilotLevel.FirstOfficer));

        await TestPilot.WaitUntil(() => main.MilestoneReveal is { Scene: "promotion" }, "promotion card");
        Assert.Equal(("Junior First Officer → First Officer", "First Officer"), (main.MilestoneReveal!.Subtitle, main.MilestoneReveal.Rank));
        // Activating the card by its Id must both navigate to the profile page and close the
        // reveal.
        main.ActivateMilestoneCommand.Execute(main.MilestoneReveal.Id);
        await TestPilot.WaitUntil(() => main.CurrentViewModel is ProfileViewModel, "profile page");
        Assert.False(main.IsMilestoneRevealVisible);
    }

    /// <summary>
    /// Flattens the visible rows into their stamp country codes in display order, so the assertions
    /// check both membership and order.
    /// </summary>
    private static string[] Codes(CountryPassportViewModel passport) =>
        passport.VisibleRows.SelectMany(r => r.Stamps).Select(s => s.CountryCode).ToArray();

    /// <summary>
    /// Every test flight departs KJFK, so the stamps depend only on the arrival airport, the status
    /// and the arrival time.
    /// </summary>
    private static Flight Arrival(string id, string icao, DateTime at, FlightStatus status = FlightStatus.Completed) =>
        new() { Id = id, DepartureAirport = "KJFK", ArrivalAirport = icao, Status = status, ActualArrival = at };

    // ---- stand-in setup: accounts with a career (and a settled leg), made over the stand-in's REST API ----

    private sealed record Pilot(string Uid, string Username, string Token);

    /// <summary>
    /// Points the app client at the payments/ base of the server, with TokenAuth supplying this
    /// pilot's token, so each call acts as that pilot.
    /// </summary>
    private MelsavioBackendClient Backend(Pilot pilot) =>
        new(BackendStandIn.HttpFactory(), new TokenAuth(pilot), new Uri(server.BaseUri, "payments/"), BackendStandIn.ClientKey);

    private async Task<Pilot> SignUpWithCareerAsync()
    {
        // A GUID in the address and in the username keeps accounts apart on the server that the
        // whole collection shares.
        var email = $"p{Guid.NewGuid():N}@example.com";
        var password = "Secret-Pass-123";
        await IdentityAsync("accounts:signUp", new { email, password, returnSecureToken = true });
        // VerifyEmail runs between sign-up and sign-in, so the ID token below is issued for a
        // verified account.
        server.VerifyEmail(email);
        var signIn = await IdentityAsync("accounts:signInWithPassword", new { email, password, returnSecureToken = true });
        // localId and idToken from the sign-in reply become the pilot's uid and bearer token; the
        // username is P followed by ten hex characters of a GUID.
        var pilot = new Pilot(signIn["localId"]!.GetValue<string>(), "P" + Guid.NewGuid().ToString("N")[..10],
            signIn["idToken"]!.GetValue<string>());
        await PostAsync(pilot, "profile/username/claim", new { username = pilot.Username });
        // The username is claimed before the career is initialized with airline key BAW; the
        // leaderboard later finds pilots by that username.
        await PostAsync(pilot, "career/initialize", new { airlineSelectionKey = "BAW" });
        return pilot;
    }

    private async Task<Pilot> FlyOneLegAsync(long activeSeconds)
    {
        var pilot = await SignUpWithCareerAsync();
        // Commits the same one-leg roster as the world-event test, and its reply supplies the
        // rosterId that the start call needs.
        var commit = await PostAsync(pilot, "career/roster/commit", new
        {
            contextKey = "flying:default", scheduleId = "s1", rosterResetVersion = 0,
            flights = new[] { new { id = "leg1", dep = "EGLL", arr = "LFPG", dist = 190, dur = 75 } }
        });
        // A fresh attempt id per run, from which the settle request id is also derived, so no two
        // runs send the same ids.
        var attempt = "attempt" + Guid.NewGuid().ToString("N")[..12];
        // The start reply carries the flight's telemetryGeneration, which settle must send back,
        // so commit, start and settle have to run in that order.
        var start = await PostAsync(pilot, "career/flights/start", new
        {
            flightAttemptId = attempt, contract = "authoritative-telemetry-v2", rosterContextKey = "flying:default",
            rosterId = commit["roster"]!["rosterId"]!.GetValue<string>(), dispatchFlightNumber = "leg1"
        });
        // The grade is fixed at 90, leaving activeSeconds as the only per-pilot input.
        await PostAsync(pilot, "career/flights/settle", new
        {
            flightId = attempt, requestId = "settle" + attempt, activeSeconds, gradePercent = 90,
            telemetryGeneration = start["flight"]!["telemetryGeneration"]!.GetValue<string>()
        });
        return pilot;
    }

    private async Task<JsonObject> IdentityAsync(string action, object body)
    {
        // Identity calls go straight to server.Http with a fixed key query value; a non-success
        // status throws at EnsureSuccessStatusCode.
        var response = await server.Http.PostAsJsonAsync($"identitytoolkit/v1/{action}?key=melsavio-local-api-key", body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    private async Task<JsonObject> PostAsync(Pilot pilot, string path, object body)
    {
        // Round-trips the anonymous object through JSON into a mutable JsonObject, so that userId
        // can be added to each body without every caller repeating it.
        var payload = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(body))!.AsObject();
        payload["userId"] = pilot.Uid;
        // The path is prefixed with payments/, matching the base Uri that Backend gives the app
        // client.
        using var request = new HttpRequestMessage(HttpMethod.Post, "payments/" + path) { Content = JsonContent.Create(payload) };
        request.Headers.Authorization = new("Bearer", pilot.Token);
        request.Headers.Add("X-Melsavio-Client-Key", BackendStandIn.ClientKey);
        var response = await server.Http.SendAsync(request);
        // The body is read before the status check, so a failed call reports its path together
        // with the server's reply text.
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, path + ": " + text);
        // A successful reply must be a JSON object; AsObject throws on an array.
        return JsonNode.Parse(text)!.AsObject();
    }

    // The signed-in account's ID token, as FirebaseAuthService hands it to the backend client.
    private sealed class TokenAuth(Pilot pilot) : IAuthService
    {
        /// <summary>
        /// CurrentUser builds a new AuthUser from the fixed pilot on each read, and the session
        /// methods return that unchanged; the sign-in and email methods throw
        /// NotSupportedException, so any path that tries them through this object fails loudly.
        /// </summary>
        public AuthUser CurrentUser => new() { Uid = pilot.Uid, IdToken = pilot.Token };
        public bool IsSignedIn => true;
        public long SessionGeneration => 1;
        /// <summary>
        /// Empty accessors drop every subscriber, so AuthChanged never fires, which matches the
        /// constant SessionGeneration of 1.
        /// </summary>
        public event Action? AuthChanged { add { } remove { } }
        public Task<string?> GetAuthenticationTokenAsync(bool forceRefresh = false, CancellationToken ct = default) =>
            Task.FromResult<string?>(pilot.Token);
        public Task<AuthUser> EnsureFreshSessionAsync(CancellationToken ct = default) => Task.FromResult(CurrentUser);
        public Task<AuthUser> TryRestoreSessionAsync() => Task.FromResult(CurrentUser);
        public Task<AuthUser> SignInWithGoogleAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<AuthUser> SignInWithEmailPasswordAsync(string email, string password, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<AuthUser> SignUpWithEmailPasswordAsync(string email, string password, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SendEmailVerificationEmailAsync(string email, string password, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SendPasswordResetEmailAsync(string email, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SignOutAsync() => Task.CompletedTask;
    }
}
