using Avalonia.Headless.XUnit;
using System.ComponentModel;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Input;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melsavio.Tests;

// Accounts and the backend client against the local stand-in, through the
// services the app registers: FirebaseAuthService, MelsavioBackendClient, UsernameService,
// PilotProfileService and the username/country setup page model.
[Collection("backend")]
public sealed class AccountsTests : IDisposable
{
    /// <summary>
    /// Every account the tests create gets this password; the wrong-password test depends on it
    /// differing from "Wrong123!".
    /// </summary>
    private const string Password = "Secret123!";
    private readonly BackendStandIn _backend;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own Guid-named directory and
    /// its own session files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "melsavio-accounts-tests", Guid.NewGuid().ToString("N"));

    public AccountsTests(BackendStandIn backend) => _backend = backend;

    /// <summary>
    /// Runs after each test; any failure to delete is ignored, such as when a test never wrote a
    /// session and the directory was never created.
    /// </summary>
    public void Dispose()
    {
        try { Directory.Delete(_dir, recursive: true); } catch { }
    }

    /// <summary>
    /// Every call returns a new service on the same session path, so a second instance acts as the
    /// app's next start and reads the file the first one saved.
    /// </summary>
    private FirebaseAuthService NewAuth() =>
        new(BackendStandIn.HttpFactory(), _backend.AuthConfig, Path.Combine(_dir, "auth-session.json"));

    private static string NewEmail() => $"pilot-{Guid.NewGuid():N}@example.com";

    private string[] MailKinds(string email) =>
        _backend.Http.GetFromJsonAsync<JsonElement[]>($"_stub/mail?email={Uri.EscapeDataString(email)}").Result!
            .Select(mail => mail.GetProperty("kind").GetString()!).ToArray();

    /// <summary>
    /// Sign-up alone leaves the account unverified and sign-in is refused until then, so the
    /// address is verified before signing in; the returned user is the signed-in one.
    /// </summary>
    private async Task<AuthUser> SignedInAsync(FirebaseAuthService auth)
    {
        var email = NewEmail();
        await auth.SignUpWithEmailPasswordAsync(email, Password);
        _backend.VerifyEmail(email);
        return (await auth.SignInWithEmailPasswordAsync(email, Password))!;
    }

    // The services as App.ConfigureServices registers them, with the auth service on the stand-in.
    private ServiceProvider Services(IAuthService auth)
    {
        var services = new ServiceCollection();
        services.AddHttpClient();
        // The variable's static type is IAuthService, so the given instance is registered under
        // that interface and every resolved service uses it and its signed-in user.
        services.AddSingleton(auth);
        services.AddSingleton<IMelsavioBackendClient, MelsavioBackendClient>();
        services.AddSingleton<IUsernameService, UsernameService>();
        services.AddSingleton<IPilotProfileService, PilotProfileService>();
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Sign_up_mails_verification_and_sign_in_waits_until_the_address_is_verified()
    {
        var auth = NewAuth();
        var email = NewEmail();

        // A successful sign-up returns null rather than a user, sends exactly one verification
        // mail and does not sign in.
        Assert.Null(await auth.SignUpWithEmailPasswordAsync(email, Password));
        Assert.Equal(new[] { "VERIFY_EMAIL" }, MailKinds(email));
        Assert.False(auth.IsSignedIn);

        // ThrowsAnyAsync also accepts derived exception types, because only the message is checked
        // here.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => auth.SignInWithEmailPasswordAsync(email, Password));
        Assert.Contains("not verified", refused.Message);

        _backend.VerifyEmail(email);
        var user = await auth.SignInWithEmailPasswordAsync(email, Password);
        Assert.Equal(email, user!.Email);
        Assert.Equal(user.Uid, auth.CurrentUser!.Uid);
    }

    // "Continue with Google" on the window's sign-in card: the browser (an xdg-open first on PATH)
    // hands the URL over and the test answers the stand-in's authorization page as a user would.
    [AvaloniaFact]
    public async Task Google_sign_in_of_a_new_account_reaches_the_username_page()
    {
        TestPilot.PointAppAt(_backend);
        var (_, main) = TestPilot.OpenWindow();
        await TestPilot.WaitUntil(() => main.IsAuthReady, "auth ready");
        // The fake xdg-open writes the URL to a .tmp file and then moves it into place, so the
        // File.Exists wait below never reads a half-written URL.
        var browser = Directory.CreateDirectory(Path.Combine(_dir, "browser")).FullName;
        var opened = Path.Combine(browser, "url");
        File.WriteAllText(Path.Combine(browser, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {opened}.tmp && mv {opened}.tmp {opened}\n");
        File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the directory first on PATH, with the Unix ':' separator, makes the fake
        // xdg-open win over any real one.
        Environment.SetEnvironmentVariable("PATH", browser + ":" + path);
        main.GoogleSignInCommand.Execute(null);
        // PATH goes back to its old value as soon as Execute returns, so later tests see the
        // original value.
        Environment.SetEnvironmentVariable("PATH", path);
        await TestPilot.WaitUntil(() => File.Exists(opened), "the browser");

        // Trim drops the newline that echo adds.
        var url = File.ReadAllText(opened).Trim();
        using var http = new HttpClient();
        Assert.Contains("Sign in with Google", await http.GetStringAsync(url));
        // Appending with "&" works because the authorization URL already has a query; email and
        // action=continue answer the page the way a user would.
        var returned = await http.GetStringAsync(url + "&email=" + Uri.EscapeDataString(NewEmail()) + "&action=continue");

        Assert.Contains("Your Google account is connected.", returned);
        // A new Google account has no username claimed yet, so the app moves on to the username
        // setup page.
        await TestPilot.WaitUntil(() => main.CurrentViewModel is UsernameSetupViewModel, "username page");
    }

    [Fact]
    public async Task Resend_verification_mails_a_new_link()
    {
        var auth = NewAuth();
        var email = NewEmail();
        await auth.SignUpWithEmailPasswordAsync(email, Password);

        await auth.SendEmailVerificationEmailAsync(email, Password);

        // Sign-up sent the first verification mail and the resend sent a second, so both appear in
        // order.
        Assert.Equal(new[] { "VERIFY_EMAIL", "VERIFY_EMAIL" }, MailKinds(email));
    }

    [Fact]
    public async Task Wrong_password_and_empty_fields_are_refused_with_the_status_message()
    {
        var auth = NewAuth();
        var email = NewEmail();
        await auth.SignUpWithEmailPasswordAsync(email, Password);
        _backend.VerifyEmail(email);

        // The account is verified first, so the refusal can only come from the wrong password.
        var wrong = await Assert.ThrowsAnyAsync<Exception>(() => auth.SignInWithEmailPasswordAsync(email, "Wrong123!"));
        Assert.Equal("Email or password is incorrect.", wrong.Message);
        var noPassword = await Assert.ThrowsAnyAsync<Exception>(() => auth.SignInWithEmailPasswordAsync(email, ""));
        Assert.Equal("Enter your password.", noPassword.Message);
        // An address of a single space counts as empty, which shows that the address is trimmed
        // before the check.
        var noEmail = await Assert.ThrowsAnyAsync<Exception>(() => auth.SignInWithEmailPasswordAsync(" ", Password));
        Assert.Equal("Enter your email.", noEmail.Message);
        Assert.False(auth.IsSignedIn);
    }

    [Fact]
    public async Task Reset_password_mails_a_reset_link()
    {
        var auth = NewAuth();
        var email = NewEmail();
        await auth.SignUpWithEmailPasswordAsync(email, Password);

        await auth.SendPasswordResetEmailAsync(email);

        // Contains is used rather than Equal because sign-up already mailed VERIFY_EMAIL to the
        // same address.
        Assert.Contains("PASSWORD_RESET", MailKinds(email));
    }

    [Fact]
    public async Task Session_is_saved_protected_restored_on_next_start_and_removed_by_sign_out()
    {
        var user = await SignedInAsync(NewAuth());
        var saved = File.ReadAllText(Path.Combine(_dir, "auth-session.json"));
        // The session file holds a ProtectedData entry, and the raw ID token never appears in it
        // as plain text.
        Assert.Contains("\"ProtectedData\"", saved);
        Assert.DoesNotContain(user.IdToken!, saved);

        // A new instance on the same path stands for the next app start and restores the same uid
        // from the saved file.
        var nextStart = NewAuth();
        var restored = await nextStart.TryRestoreSessionAsync();
        Assert.Equal(user.Uid, restored!.Uid);

        await nextStart.SignOutAsync();
        Assert.False(nextStart.IsSignedIn);
        Assert.False(File.Exists(Path.Combine(_dir, "auth-session.json")));
        // After sign-out the file is gone, so a later start has no session to restore and gets
        // null.
        Assert.Null(await NewAuth().TryRestoreSessionAsync());
    }

    [AvaloniaFact]
    public async Task Setup_page_refuses_a_taken_username_then_claims_a_free_one_and_saves_the_country()
    {
        // A second account claims a username first, so that name is already taken when the page
        // tries it.
        var other = NewAuth();
        await SignedInAsync(other);
        // "t" plus 12 hex characters makes 13 letters and digits, which fits the 3–20 character
        // username rule.
        var taken = "t" + Guid.NewGuid().ToString("N")[..12];
        await Services(other).GetRequiredService<IUsernameService>().ClaimAsync(taken);

        // The "me" subdirectory keeps this account's session file apart from the first account's,
        // which sits at the default path.
        var auth = new FirebaseAuthService(BackendStandIn.HttpFactory(), _backend.AuthConfig, Path.Combine(_dir, "me", "auth-session.json"));
        await SignedInAsync(auth);
        using var services = Services(auth);
        var usernames = services.GetRequiredService<IUsernameService>();
        var profiles = services.GetRequiredService<IPilotProfileService>();
        Assert.False((await usernames.ReadAsync()).Claimed);
        UsernameProfile? completed = null;
        // PostClaimAsync is replaced so the test captures the finished profile instead of whatever
        // the app would do after a claim.
        var page = new UsernameSetupViewModel(usernames, profiles)
        {
            PostClaimAsync = profile => { completed = profile; return Task.CompletedTask; },
        };

        page.Username = taken;
        page.ReviewCommand.Execute(null);
        await RunAsync(page, page.ClaimCommand);
        Assert.Equal("That username is taken.", page.Status);
        // The taken name leaves the page on the username step with a status message, and the
        // country step is never reached.
        Assert.False(page.IsCountryStep);

        var free = "f" + Guid.NewGuid().ToString("N")[..12];
        page.Username = free;
        page.ReviewCommand.Execute(null);
        await RunAsync(page, page.ClaimCommand);
        Assert.True(page.IsCountryStep);

        // Picks the country entry whose code is "au".
        page.SelectedCountry = Country.All.First(country => country.Code == "au");
        await RunAsync(page, page.ContinueCountryCommand);
        Assert.Equal(free, completed!.Username);
        Assert.Equal(free, (await usernames.ReadAsync()).Username);
        // Reads back from the backend, so this shows that the claim and the country were really
        // stored.
        Assert.Equal("au", (await profiles.ReadCountryAsync()).HomeCountryCode);
    }

    [Fact]
    public async Task Username_and_country_change_later_as_settings_does()
    {
        var auth = NewAuth();
        await SignedInAsync(auth);
        using var services = Services(auth);
        var usernames = services.GetRequiredService<IUsernameService>();
        var profiles = services.GetRequiredService<IPilotProfileService>();
        await usernames.ClaimAsync("a" + Guid.NewGuid().ToString("N")[..12]);
        await profiles.SetCountryAsync("au");

        var renamed = "b" + Guid.NewGuid().ToString("N")[..12];
        // ChangeAsync works only after a claim, so the claim above comes first; both reads
        // afterward confirm that the changes were stored.
        Assert.Equal(renamed, (await usernames.ChangeAsync(renamed)).Username);
        Assert.Equal("br", (await profiles.SetCountryAsync("br")).HomeCountryCode);
        Assert.Equal(renamed, (await usernames.ReadAsync()).Username);
        Assert.Equal("br", (await profiles.ReadCountryAsync()).HomeCountryCode);
    }

    [Fact]
    public void Username_policy_rules()
    {
        // TryValidate trims the outer spaces but keeps the case, so the output is "Sky_Hawk7".
        Assert.True(UsernamePolicy.TryValidate("  Sky_Hawk7 ", out var normalized, out _));
        Assert.Equal("Sky_Hawk7", normalized);
        Assert.False(UsernamePolicy.TryValidate("", out _, out var empty));
        Assert.Equal("Enter a username.", empty);
        Assert.False(UsernamePolicy.TryValidate("ab", out _, out var shortName));
        // The expected message uses an en dash.
        Assert.Equal("Usernames are 3–20 characters long.", shortName);
        // 21 characters is one more than the maximum of 20.
        Assert.False(UsernamePolicy.TryValidate(new string('a', 21), out _, out _));
        Assert.False(UsernamePolicy.TryValidate("sky hawk", out _, out var badCharacter));
        Assert.Equal("Use only letters, numbers and underscores.", badCharacter);
        Assert.False(UsernamePolicy.TryValidate("pilot-1", out _, out _));

        // The authoritative display check does not trim, so a leading space fails it.
        Assert.False(UsernamePolicy.TryValidateAuthoritativeDisplay(" Sky_Hawk7", out _, out _));
        // A canonical name needs a non-empty uid; "uid-1" passes below.
        Assert.False(UsernamePolicy.TryValidateCanonical("Sky_Hawk7", "", out _, out _));
        Assert.True(UsernamePolicy.TryValidateCanonical("Sky_Hawk7", "uid-1", out var canonical, out _));
        Assert.Equal("Sky_Hawk7", canonical);
        // Normalize both trims and lowercases.
        Assert.Equal("sky_hawk7", UsernamePolicy.Normalize(" Sky_Hawk7 "));
    }

    [Fact]
    public async Task Backend_error_reply_becomes_MelsavioBackendException_with_its_code()
    {
        var auth = NewAuth();
        await SignedInAsync(auth);
        using var services = Services(auth);
        var backend = services.GetRequiredService<IMelsavioBackendClient>();
        // IsConfigured holds because the fixture set the payment API URL and public key
        // environment variables.
        Assert.True(backend.IsConfigured);

        var error = await Assert.ThrowsAsync<MelsavioBackendException>(() =>
            backend.PostAsync<UsernameProfile>("profile/username/change", new { username = "never_claimed" }));

        Assert.Equal(HttpStatusCode.Conflict, error.StatusCode);
        Assert.Equal("username_not_claimed", error.Code);
        Assert.True(error.HasCode("username_not_claimed"));
    }

    // Runs one of the page's async commands to its end (the page is busy while it runs).
    private static Task RunAsync(UsernameSetupViewModel page, ICommand command)
    {
        // Completes when IsBusy turns false after the command has started running.
        var done = new TaskCompletionSource();
        PropertyChangedEventHandler handler = (_, e) =>
        {
            if (e.PropertyName == nameof(page.IsBusy) && !page.IsBusy) done.TrySetResult();
        };
        // The handler is attached before Execute so that a quick busy-then-idle change is not
        // missed.
        page.PropertyChanged += handler;
        command.Execute(null);
        // Covers a command that finishes, or never becomes busy, before Execute returns.
        if (!page.IsBusy) done.TrySetResult();
        // WaitAsync gives up after 30 seconds with a TimeoutException; the continuation always
        // detaches the handler, and GetResult then rethrows that timeout to the test.
        return done.Task.WaitAsync(TimeSpan.FromSeconds(30)).ContinueWith(t =>
        {
            page.PropertyChanged -= handler;
            t.GetAwaiter().GetResult();
        });
    }
}
