/*
 * Imitates Firebase Auth REST calls (identity toolkit accounts operations and secure-token
 * refresh) against an in-memory Store, with each request handled under the store's Gate lock.
 * Stub-only routes let a run or test open mailed links, read sent mail, verify an address or mark
 * a checkout paid.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Melsavio.BackendStandIn;

public sealed class Account
{
    public required string Uid { get; init; }
    public required string Email { get; set; }
    public byte[] Salt { get; set; } = RandomNumberGenerator.GetBytes(16);
    public byte[] PasswordHash { get; set; } = [];
    public bool EmailVerified { get; set; }
    public long CreatedAtMs { get; init; } = Ids.NowMs();
    public long LastSignInSeconds { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public HashSet<string> RefreshTokens { get; } = new(StringComparer.Ordinal);

    public void SetPassword(string password)
    {
        Salt = RandomNumberGenerator.GetBytes(16);
        PasswordHash = Hash(password, Salt);
    }

    public bool PasswordMatches(string password) =>
        CryptographicOperations.FixedTimeEquals(PasswordHash, Hash(password, Salt));

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 10_000, HashAlgorithmName.SHA256, 32);
}

public sealed record MailLink(string Email, string Kind, string Code, string Link, DateTime SentUtc);

/// <summary>Firebase Auth REST: identity toolkit accounts:* and secure token refresh.</summary>
public static class IdentityEndpoints
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/identitytoolkit/v1/{operation}", async (HttpContext context, string operation) =>
        {
            RequireApiKey(context, store);
            var body = await Json.ReadObjectAsync(context.Request);
            var baseUrl = $"{context.Request.Scheme}://{context.Request.Host}";
            lock (store.Gate)
            {
                return operation switch
                {
                    "accounts:signUp" => SignUp(store, body),
                    "accounts:signInWithPassword" => SignIn(store, body),
                    "accounts:lookup" => Lookup(store, body),
                    "accounts:sendOobCode" => SendOobCode(store, body, baseUrl),
                    "accounts:update" => Update(store, body),
                    "accounts:resetPassword" => ResetPassword(store, body),
                    "accounts:delete" => Delete(store, body),
                    "accounts:signInWithIdp" => SignInWithIdp(store, body),
                    _ => throw StubError.Firebase("UNSUPPORTED_OPERATION", 404)
                };
            }
        });

        app.MapPost("/securetoken/v1/token", async (HttpContext context) =>
        {
            RequireApiKey(context, store);
            string? grant, refresh;
            if (context.Request.HasFormContentType)
            {
                var form = await context.Request.ReadFormAsync();
                grant = form["grant_type"];
                refresh = form["refresh_token"];
            }
            else
            {
                var body = await Json.ReadObjectAsync(context.Request);
                grant = body.Str("grant_type") ?? body.Str("grantType");
                refresh = body.Str("refresh_token") ?? body.Str("refreshToken");
            }
            lock (store.Gate)
            {
                if (grant != "refresh_token") throw StubError.Firebase("INVALID_GRANT_TYPE");
                if (string.IsNullOrWhiteSpace(refresh)) throw StubError.Firebase("MISSING_REFRESH_TOKEN");
                var account = store.Accounts.Values.FirstOrDefault(a => a.RefreshTokens.Contains(refresh))
                    ?? throw StubError.Firebase("INVALID_REFRESH_TOKEN");
                var idToken = store.Tokens.Issue(account);
                return Json.Reply(new
                {
                    access_token = idToken,
                    expires_in = ((int)TokenSigner.Lifetime.TotalSeconds).ToString(),
                    token_type = "Bearer",
                    refresh_token = refresh,
                    id_token = idToken,
                    user_id = account.Uid,
                    project_id = store.Options.ProjectId
                });
            }
        });
    }

    private static void RequireApiKey(HttpContext context, Store store)
    {
        if (!string.Equals(context.Request.Query["key"], store.Options.FirebaseApiKey, StringComparison.Ordinal))
            throw StubError.Firebase("API key not valid. Please pass a valid API key.");
    }

    /// <summary>
    /// A body without an email fails here with INVALID_EMAIL. Firebase's accounts:signUp with no
    /// email and no password creates an anonymous user instead.
    /// </summary>
    private static IResult SignUp(Store store, JsonObject body)
    {
        var email = NormalizeEmail(body.Str("email"));
        var password = body.Str("password") ?? string.Empty;
        if (store.FindAccount(email) is not null) throw StubError.Firebase("EMAIL_EXISTS");
        if (password.Length < 6) throw StubError.Firebase("WEAK_PASSWORD : Password should be at least 6 characters");
        var account = new Account { Uid = Ids.Uid(), Email = email };
        account.SetPassword(password);
        store.Accounts[account.Uid] = account;
        store.Log("account created: {0} ({1})", email, account.Uid);
        return SessionReply(store, account, "identitytoolkit#SignupNewUserResponse");
    }

    private static IResult SignIn(Store store, JsonObject body)
    {
        var email = NormalizeEmail(body.Str("email"));
        var account = store.FindAccount(email);
        if (account is null || !account.PasswordMatches(body.Str("password") ?? string.Empty))
            throw StubError.Firebase("INVALID_LOGIN_CREDENTIALS");
        account.LastSignInSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return SessionReply(store, account, "identitytoolkit#VerifyPasswordResponse");
    }

    // Firebase's exchange of a Google id_token (postBody "id_token=...&providerId=google.com") for a
    // session: the account of that Google e-mail, created at its first sign-in.
    private static IResult SignInWithIdp(Store store, JsonObject body)
    {
        var post = System.Web.HttpUtility.ParseQueryString(body.Str("postBody") ?? string.Empty);
        var claims = post["providerId"] == "google.com" ? store.Tokens.Verify(post["id_token"]) : null;
        if (claims?.Str("iss") != GoogleEndpoints.Issuer || claims.Str("aud") != store.Options.GoogleClientId
            || claims.Str("email") is not { } email)
            throw StubError.Firebase("INVALID_IDP_RESPONSE : The supplied auth credential is malformed or has expired.");
        var account = store.FindAccount(email);
        if (account is null)
        {
            account = new Account { Uid = Ids.Uid(), Email = email };
            store.Accounts[account.Uid] = account;
            store.Log("account created with Google: {0} ({1})", email, account.Uid);
        }
        account.EmailVerified = true;
        account.LastSignInSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        store.Log("signed in with Google: {0} ({1})", email, account.Uid);
        return SessionReply(store, account, "identitytoolkit#VerifyAssertionResponse");
    }

    private static IResult SessionReply(Store store, Account account, string kind)
    {
        var refresh = Ids.Code();
        account.RefreshTokens.Add(refresh);
        return Json.Reply(new
        {
            kind,
            localId = account.Uid,
            email = account.Email,
            displayName = "",
            idToken = store.Tokens.Issue(account),
            registered = true,
            refreshToken = refresh,
            expiresIn = ((int)TokenSigner.Lifetime.TotalSeconds).ToString()
        });
    }

    private static Account AccountFromIdToken(Store store, JsonObject body)
    {
        var claims = store.Tokens.Verify(body.Str("idToken")) ?? throw StubError.Firebase("INVALID_ID_TOKEN");
        return store.Accounts.GetValueOrDefault(claims.Str("user_id") ?? string.Empty)
            ?? throw StubError.Firebase("USER_NOT_FOUND");
    }

    private static IResult Lookup(Store store, JsonObject body)
    {
        var account = AccountFromIdToken(store, body);
        return Json.Reply(new
        {
            kind = "identitytoolkit#GetAccountInfoResponse",
            users = new[]
            {
                new
                {
                    // Only a password provider is listed, even for accounts created through Google
                    // sign-in, where Firebase lists google.com. passwordUpdatedAt and validSince
                    // stay at the creation time after SetPassword, while Firebase moves them when
                    // the password changes.
                    localId = account.Uid,
                    email = account.Email,
                    emailVerified = account.EmailVerified,
                    providerUserInfo = new[] { new { providerId = "password", email = account.Email, federatedId = account.Email, rawId = account.Email } },
                    passwordUpdatedAt = account.CreatedAtMs,
                    validSince = (account.CreatedAtMs / 1000).ToString(),
                    lastLoginAt = (account.LastSignInSeconds * 1000).ToString(),
                    createdAt = account.CreatedAtMs.ToString()
                }
            }
        });
    }

    private static IResult SendOobCode(Store store, JsonObject body, string baseUrl)
    {
        var requestType = body.Str("requestType");
        // Only VERIFY_EMAIL and PASSWORD_RESET are handled. Firebase also accepts EMAIL_SIGNIN and
        // VERIFY_AND_CHANGE_EMAIL, which fail here with INVALID_REQ_TYPE.
        Account account = requestType switch
        {
            "VERIFY_EMAIL" => AccountFromIdToken(store, body),
            "PASSWORD_RESET" => store.FindAccount(NormalizeEmail(body.Str("email"))) ?? throw StubError.Firebase("EMAIL_NOT_FOUND"),
            _ => throw StubError.Firebase("INVALID_REQ_TYPE : Unsupported request type.")
        };
        store.SendMail(account, requestType!, baseUrl);
        return Json.Reply(new { kind = "identitytoolkit#GetOobConfirmationCodeResponse", email = account.Email });
    }

    private static IResult Update(Store store, JsonObject body)
    {
        if (body.Str("oobCode") is { } code)
        {
            var email = store.ConsumeCode(code, "VERIFY_EMAIL") ?? throw StubError.Firebase("INVALID_OOB_CODE");
            var verified = store.FindAccount(email) ?? throw StubError.Firebase("USER_NOT_FOUND");
            verified.EmailVerified = true;
            return Json.Reply(new { kind = "identitytoolkit#SetAccountInfoResponse", localId = verified.Uid, email = verified.Email, emailVerified = true });
        }
        var account = AccountFromIdToken(store, body);
        if (body.Str("password") is { } password)
        {
            if (password.Length < 6) throw StubError.Firebase("WEAK_PASSWORD : Password should be at least 6 characters");
            account.SetPassword(password);
            account.RefreshTokens.Clear();
        }
        if (body.Str("email") is { } newEmail)
        {
            newEmail = NormalizeEmail(newEmail);
            if (store.FindAccount(newEmail) is { } other && other != account) throw StubError.Firebase("EMAIL_EXISTS");
            account.Email = newEmail;
            account.EmailVerified = false;
        }
        return SessionReply(store, account, "identitytoolkit#SetAccountInfoResponse");
    }

    private static IResult ResetPassword(Store store, JsonObject body)
    {
        var code = body.Str("oobCode") ?? throw StubError.Firebase("MISSING_OOB_CODE");
        var newPassword = body.Str("newPassword");
        if (newPassword is null)
        {
            var pending = store.PeekCode(code, "PASSWORD_RESET") ?? throw StubError.Firebase("INVALID_OOB_CODE");
            return Json.Reply(new { kind = "identitytoolkit#ResetPasswordResponse", email = pending, requestType = "PASSWORD_RESET" });
        }
        var email = store.ResetPassword(code, newPassword);
        return Json.Reply(new { kind = "identitytoolkit#ResetPasswordResponse", email, requestType = "PASSWORD_RESET" });
    }

    private static IResult Delete(Store store, JsonObject body)
    {
        var account = AccountFromIdToken(store, body);
        store.Accounts.Remove(account.Uid);
        return Json.Reply(new { kind = "identitytoolkit#DeleteAccountResponse" });
    }

    internal static string NormalizeEmail(string? email)
    {
        var trimmed = (email ?? string.Empty).Trim().ToLowerInvariant();
        var at = trimmed.IndexOf('@');
        if (at <= 0 || at == trimmed.Length - 1 || trimmed.Contains(' ')) throw StubError.Firebase("INVALID_EMAIL");
        return trimmed;
    }
}

/// <summary>Calls a run or a test makes: mail links, verification, marking a checkout paid.</summary>
public static class StubControlEndpoints
{
    public static void Map(WebApplication app, Store store)
    {
        // The link printed for each mail; opening it (a plain GET) does what the mail says.
        app.MapGet("/_stub/action", (HttpContext context) =>
        {
            string mode = context.Request.Query["mode"].ToString();
            string code = context.Request.Query["oobCode"].ToString();
            lock (store.Gate)
            {
                if (mode == "verifyEmail")
                {
                    var email = store.ConsumeCode(code, "VERIFY_EMAIL");
                    if (email is null || store.FindAccount(email) is not { } account)
                        return Page("Link expired", "This verification link is no longer valid.", 400);
                    account.EmailVerified = true;
                    store.Log("e-mail verified: {0}", email);
                    return Page("Email verified", $"{email} is verified. You can now sign in to Melsavio.");
                }
                if (mode == "resetPassword")
                {
                    string newPassword = context.Request.Query["newPassword"].ToString();
                    if (store.PeekCode(code, "PASSWORD_RESET") is not { } email)
                        return Page("Link expired", "This password reset link is no longer valid.", 400);
                    if (string.IsNullOrEmpty(newPassword))
                        return Results.Content(
                            $"<!DOCTYPE html><html><body><h1>Reset your password</h1><p>{System.Net.WebUtility.HtmlEncode(email)}</p>"
                            + "<form method=\"get\"><input type=\"hidden\" name=\"mode\" value=\"resetPassword\">"
                            + $"<input type=\"hidden\" name=\"oobCode\" value=\"{System.Net.WebUtility.HtmlEncode(code)}\">"
                            + "<input type=\"password\" name=\"newPassword\" minlength=\"6\"><button>Save</button></form></body></html>",
                            "text/html");
                    try
                    {
                        store.ResetPassword(code, newPassword);
                    }
                    catch (StubError)
                    {
                        return Page("Password not changed", "Passwords must be at least 6 characters.", 400);
                    }
                    return Page("Password changed", "You can now sign in with your new password.");
                }
                return Page("Unknown link", "This link is not valid.", 400);
            }
        });

        app.MapGet("/_stub/mail", (string? email) =>
        {
            lock (store.Gate)
                return Json.Reply(store.Mail
                    .Where(m => email is null || string.Equals(m.Email, email.Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToArray());
        });

        app.MapPost("/_stub/verify-email", async (HttpContext context) =>
        {
            var body = await Json.ReadObjectAsync(context.Request);
            lock (store.Gate)
            {
                var account = store.FindAccount(IdentityEndpoints.NormalizeEmail(body.Str("email")))
                    ?? throw StubError.Backend(404, "account_not_found", "No account has that e-mail.");
                account.EmailVerified = true;
                store.Log("e-mail verified: {0}", account.Email);
                return Json.Reply(new { email = account.Email, uid = account.Uid, emailVerified = true });
            }
        });

        app.MapPost("/_stub/checkout/mark-paid", async (HttpContext context) =>
        {
            var body = await Json.ReadObjectAsync(context.Request);
            lock (store.Gate)
                return Json.Reply(Commerce.MarkPaid(store, body.Str("checkoutId")));
        });

        app.MapGet("/_stub/checkout/{checkoutId}", (string checkoutId) =>
        {
            lock (store.Gate)
            {
                var checkout = store.Checkouts.GetValueOrDefault(checkoutId);
                return checkout is null
                    ? Page("Checkout not found", "This checkout does not exist.", 404)
                    : Page("Melsavio checkout (local stand-in)",
                        $"Checkout {checkoutId}: {string.Join(", ", checkout.ProductKeys)}. Status: {checkout.Status}. "
                        + "No payment is taken here; a test marks it paid with POST /_stub/checkout/mark-paid.");
            }
        });
    }

    private static IResult Page(string title, string message, int status = 200) =>
        Results.Content(
            $"<!DOCTYPE html><html><head><title>{System.Net.WebUtility.HtmlEncode(title)}</title></head><body>"
            + $"<h1>{System.Net.WebUtility.HtmlEncode(title)}</h1><p>{System.Net.WebUtility.HtmlEncode(message)}</p></body></html>",
            "text/html", Encoding.UTF8, status);
}
