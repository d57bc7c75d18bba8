using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Melsavio.Models;
using Melsavio.ViewModels;
using Melsavio.Views;
using Xunit;

namespace Melsavio.Tests;

// Where the career tests start: a verified account with a claimed username on the backend
// stand-in, signed in on the app's own window, and a starter airline's offer letter signed.
public static class TestPilot
{
    /// <summary>
    /// The same password is sent by CreateAccountAsync and by SignInAsync.
    /// </summary>
    public const string Password = "Runway-27L!";

    // The app reads its hosts from firebase.config.json beside the executable.
    public static void PointAppAt(BackendStandIn backend) =>
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "firebase.config.json"),
            JsonSerializer.Serialize(backend.AuthConfig));

    public sealed record Account(string Email, string Uid, string IdToken);

    // Signs up, verifies the address and claims a username (and sets a home country, as the setup page does).
    public static async Task<Account> CreateAccountAsync(BackendStandIn backend, string? homeCountry = null)
    {
        var email = $"pilot-{Guid.NewGuid():N}@example.com";
        (await backend.Http.PostAsJsonAsync("identitytoolkit/v1/accounts:signUp?key=melsavio-local-api-key",
            new { email, password = Password, returnSecureToken = true })).EnsureSuccessStatusCode();
        backend.VerifyEmail(email);
        var signIn = await backend.Http.PostAsJsonAsync("identitytoolkit/v1/accounts:signInWithPassword?key=melsavio-local-api-key",
            new { email, password = Password, returnSecureToken = true });
        var account = (await signIn.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>())!;
        // localId and idToken come from the sign-in reply. The uid is sent back in the profile
        // calls.
        var (uid, idToken) = ((string)account["localId"]!, (string)account["idToken"]!);
        // The name comes from the first 8 hex digits of a fresh GUID, so accounts in one run don't
        // collide.
        await SendAsPilotAsync(backend, idToken, HttpMethod.Post, "payments/profile/username/claim",
            new { uid, username = "Pilot" + Guid.NewGuid().ToString("N")[..8] });
        if (homeCountry != null)
            await SendAsPilotAsync(backend, idToken, HttpMethod.Post, "payments/profile/country/set", new { uid, homeCountryCode = homeCountry });
        return new Account(email, uid, idToken);
    }

    // A call as the pilot, with the ID token and client key the app's backend client sends.
    public static async Task<JsonObject> SendAsPilotAsync(BackendStandIn backend, string idToken, HttpMethod method, string path, object? body)
    {
        // A null body sends the request with no content.
        using var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new("Bearer", idToken);
        request.Headers.Add("X-Melsavio-Client-Key", BackendStandIn.ClientKey);
        // Any non-success status throws HttpRequestException.
        return (await (await backend.Http.SendAsync(request)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>())!;
    }

    // A store checkout created as the pilot and marked paid by the test's own call; the app's store
    // page reconciles it into the career when it opens.
    public static async Task BuyAsync(BackendStandIn backend, string idToken, string productKey)
    {
        var checkout = await SendAsPilotAsync(backend, idToken, HttpMethod.Post, "payments/checkout/create", new { productKeys = new[] { productKey } });
        (await backend.Http.PostAsJsonAsync("_stub/checkout/mark-paid", new { checkoutId = (string)checkout["checkoutId"]! })).EnsureSuccessStatusCode();
    }

    public static (MainWindow Window, MainViewModel Main) OpenWindow()
    {
        var window = TestApp.StartMainWindow();
        window.Show();
        // Runs the window's queued UI jobs before its DataContext is handed back.
        Dispatcher.UIThread.RunJobs();
        return (window, Assert.IsType<MainViewModel>(window.DataContext));
    }

    // The sign-in form of the window: a pilot with a username but no career lands on career creation.
    public static async Task SignInAsync(MainViewModel main, string email)
    {
        // The form is filled only once auth is ready.
        await WaitUntil(() => main.IsAuthReady, "auth ready");
        main.AuthEmail = email;
        main.AuthPassword = Password;
        main.SignInCommand.Execute(null);
        await WaitUntil(() => main.CurrentViewModel is CareerCreationViewModel, "career creation");
    }

    // Signs the offer letter of a starter airline that has routes, which opens the dashboard.
    public static async Task<DashboardViewModel> SignOfferLetterAsync(MainViewModel main)
    {
        var creation = (CareerCreationViewModel)main.CurrentViewModel!;
        creation.SelectAirlineCommand.Execute(creation.StarterAirlines.First(o => o.HasRoutes));
        creation.SignCommand.Execute(null);
        await WaitUntil(() => main.CurrentViewModel is DashboardViewModel { CurrentAirline: not null }, "dashboard");
        return (DashboardViewModel)main.CurrentViewModel!;
    }

    // The dashboard's roster builder: a connected roster of that many legs, generated and accepted.
    public static async Task<Flight> AcceptConnectedRosterAsync(DashboardViewModel dashboard, int legs)
    {
        dashboard.RequestRosterCommand.Execute(null);
        var builder = dashboard.BuildRosterViewModel;
        builder.SelectTypeCommand.Execute("Connected");
        builder.NumberOfLegs = legs;
        builder.GenerateRosterCommand.Execute(null);
        // Generation is done once the command can run again and exactly the requested number of
        // legs is listed.
        await WaitUntil(() => builder.GenerateRosterCommand.CanExecute(null) && builder.GeneratedFlights.Count == legs, "roster");
        builder.AcceptRosterCommand.Execute(null);
        await WaitUntil(() => dashboard.NextFlight != null, "next flight");
        return dashboard.NextFlight!;
    }

    public static async Task<(MainWindow Window, MainViewModel Main)> SignInToDashboardAsync(BackendStandIn backend)
    {
        var account = await CreateAccountAsync(backend);
        var (window, main) = OpenWindow();
        await SignInAsync(main, account.Email);
        await SignOfferLetterAsync(main);
        return (window, main);
    }

    /// <summary>
    /// Runs UI jobs every 50 ms so work queued on the Avalonia UI thread progresses while waiting.
    /// Throws TimeoutException after the given number of seconds.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, string what, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
    }
}
