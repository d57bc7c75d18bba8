// Stand-in for every server Melsavio calls, so a run or a test needs no internet:
//   /identitytoolkit/v1/accounts:*   Firebase Auth REST (identitytoolkit.googleapis.com/v1)
//   /securetoken/v1/token            Firebase token refresh (securetoken.googleapis.com/v1)
//   /firestore/v1/projects/...       Firestore REST documents (firestore.googleapis.com/v1)
//   /rtdb/....json                   Firebase Realtime Database (RtdbUrl)
//   /payments/...                    Melsavio's own backend, base of MelsavioBackendClient (PaymentApiUrl):
//                                    career authority, username, country, payments, backup, catalog, analytics
//   /livePresence/...                Melsavio's live-presence API (LivePresenceApiUrl)
//   /google/...                      Google sign-in: authorization page and token endpoint
//                                    (GoogleAuthorizationUrl, GoogleTokenUrl), see Google.cs
//   /_stub/...                       calls for a run or a test: mail links (verify e-mail, reset
//                                    password), GET /_stub/mail, POST /_stub/verify-email {email},
//                                    POST /_stub/checkout/mark-paid {checkoutId}
// One process, bound to 127.0.0.1, state in memory only. ID tokens are 3-part JWTs signed
// (HMAC-SHA256) by this process; every backend call must carry one and the client key.
// Checkouts stay "pending" until a test's own call marks them paid; nothing is granted otherwise.
//
// Start:   dotnet run --project stubs/backend -- [--urls http://127.0.0.1:5199]
// Options (command line --Name value, or environment variable MELSAVIO_STUB_Name):
//   ClientKey        X-Melsavio-Client-Key the app must send   (default melsavio-local-client-key)
//   FirebaseApiKey   ?key= the app must send to Firebase Auth   (default melsavio-local-api-key)
//   GoogleClientId, GoogleClientSecret   the app's Google OAuth client
//                    (default melsavio-local-google-client, melsavio-local-google-secret)
//   ProjectId        Firebase project id in Firestore paths     (default melsavio-local)
//   CatalogDb        a routes.db offered as a route catalog update (none: no update offered)
//   WorldEventsFile  WorldEvents.json whose authorityIds are the enabled world events
//                    (default: the app's own under src/, when found)
using Melsavio.BackendStandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("MELSAVIO_STUB_");
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"])
    && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5199");
}
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Logging.AddFilter("Melsavio", LogLevel.Information);

var app = builder.Build();
var options = StubOptions.From(app.Configuration, app.Environment.ContentRootPath);
var store = new Store(options, app.Logger);

app.Use(async (context, next) =>
{
    try { await next(); }
    catch (StubError error) { await error.WriteAsync(context); }
});

IdentityEndpoints.Map(app, store);
BackendEndpoints.Map(app, store);
DataHostEndpoints.Map(app, store);
StubControlEndpoints.Map(app, store);
GoogleEndpoints.Map(app, store);

app.Lifetime.ApplicationStarted.Register(() =>
    app.Logger.LogInformation("Melsavio backend stand-in listening on {Urls}", string.Join(", ", app.Urls)));
app.Run();
