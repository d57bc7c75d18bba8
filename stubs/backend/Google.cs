// Stand-in for Google's OAuth 2.0 sign-in as FirebaseAuthService.SignInWithGoogleAsync uses it
// (accounts.google.com/o/oauth2/v2/auth and oauth2.googleapis.com/token, the app's
// GoogleAuthorizationUrl and GoogleTokenUrl):
//   GET  /google/o/oauth2/v2/auth  the authorization page: the user gives the e-mail to sign in as
//                                  (or cancels); it returns to the app's loopback redirect_uri with
//                                  a code and the state (or error=access_denied and the state)
//   POST /google/token             answers that code (client id and secret, redirect_uri, PKCE
//                                  verifier) with an id_token for that e-mail: no profile fields
// accounts:signInWithIdp (Identity.cs) takes that id_token and creates or signs in the account.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Melsavio.BackendStandIn;

public sealed record GoogleGrant(string ClientId, string RedirectUri, string Challenge, string Scope, string Email);

public static class GoogleEndpoints
{
    public const string Issuer = "https://accounts.google.com";

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/google/o/oauth2/v2/auth", (HttpContext context) =>
        {
            var query = context.Request.Query;
            string clientId = query["client_id"].ToString(), redirectUri = query["redirect_uri"].ToString();
            string state = query["state"].ToString(), challenge = query["code_challenge"].ToString();
            if (clientId != store.Options.GoogleClientId)
                return Page("Error 401: invalid_client", "The OAuth client was not found.", 401);
            if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || redirect.Scheme != "http" || !redirect.IsLoopback)
                return Page("Error 400: redirect_uri_mismatch", "A desktop client returns to a loopback address only.", 400);
            // PKCE with S256 is required here, while Google's authorization endpoint also accepts
            // the plain method or no challenge at all.
            if (query["response_type"] != "code" || query["code_challenge_method"] != "S256" || challenge.Length == 0)
                return Page("Error 400: invalid_request", "Expected response_type=code with an S256 code_challenge.", 400);
            if (query["action"] == "cancel")
                return Results.Redirect(Return(redirectUri, "error=access_denied", state));
            string email;
            try
            {
                // No password or Google account is checked: any e-mail that passes NormalizeEmail
                // is approved at once.
                email = IdentityEndpoints.NormalizeEmail(query["email"]);
            }
            catch (StubError)
            {
                return Form(query, query["action"] == "continue" ? "Enter a valid e-mail address." : "");
            }
            var code = Ids.Code();
            lock (store.Gate)
            {
                store.GoogleCodes[code] = new GoogleGrant(clientId, redirectUri, challenge, query["scope"].ToString(), email);
                store.Log("Google sign-in approved for {0}, returning to {1}", email, redirectUri);
            }
            return Results.Redirect(Return(redirectUri, "code=" + Uri.EscapeDataString(code), state));
        });

        app.MapPost("/google/token", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            lock (store.Gate)
            {
                if (form["client_id"] != store.Options.GoogleClientId || form["client_secret"] != store.Options.GoogleClientSecret)
                    return OAuthError("invalid_client", 401);
                if (form["grant_type"] != "authorization_code")
                    return OAuthError("unsupported_grant_type");
                var verifier = Encoding.ASCII.GetBytes(form["code_verifier"].ToString());
                if (!store.GoogleCodes.Remove(form["code"].ToString(), out var grant)
                    || grant.ClientId != form["client_id"] || grant.RedirectUri != form["redirect_uri"]
                    || grant.Challenge != TokenSigner.B64(SHA256.HashData(verifier)))
                    return OAuthError("invalid_grant");
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var idToken = store.Tokens.Sign(new Dictionary<string, object>
                {
                    ["iss"] = Issuer,
                    ["azp"] = grant.ClientId,
                    ["aud"] = grant.ClientId,
                    ["sub"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(grant.Email)))[..21],
                    ["email"] = grant.Email,
                    ["email_verified"] = true,
                    ["iat"] = now,
                    ["exp"] = now + 3600
                });
                store.Log("Google id_token issued for {0}", grant.Email);
                return Json.Reply(new
                {
                    access_token = Ids.Code(),
                    expires_in = 3599,
                    scope = grant.Scope,
                    token_type = "Bearer",
                    id_token = idToken
                });
            }
        });
    }

    private static string Return(string redirectUri, string result, string state) =>
        redirectUri + (redirectUri.Contains('?') ? "&" : "?") + result + "&state=" + Uri.EscapeDataString(state);

    private static IResult OAuthError(string error, int status = 400) =>
        Results.Json(new { error, error_description = error.Replace('_', ' ') }, statusCode: status);

    // The page a user sees: the e-mail to sign in as, Continue or Cancel (a GET form back to this page).
    private static IResult Form(IQueryCollection query, string message)
    {
        var hidden = string.Concat(query.Where(p => p.Key is not ("email" or "action"))
            .Select(p => $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(p.Key)}\" value=\"{WebUtility.HtmlEncode(p.Value.ToString())}\">"));
        return Results.Content(
            "<!DOCTYPE html><html><head><title>Sign in with Google</title></head><body><h1>Sign in with Google</h1>"
            + "<p>to continue to Melsavio (local stand-in)</p>"
            + (message.Length > 0 ? $"<p>{WebUtility.HtmlEncode(message)}</p>" : "")
            + $"<form method=\"get\">{hidden}<input type=\"email\" name=\"email\" placeholder=\"Email\">"
            + "<button name=\"action\" value=\"continue\">Continue</button>"
            + "<button name=\"action\" value=\"cancel\">Cancel</button></form></body></html>",
            "text/html", Encoding.UTF8);
    }

    private static IResult Page(string title, string message, int status) =>
        Results.Content(
            $"<!DOCTYPE html><html><head><title>{WebUtility.HtmlEncode(title)}</title></head><body>"
            + $"<h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(message)}</p></body></html>",
            "text/html", Encoding.UTF8, status);
}
