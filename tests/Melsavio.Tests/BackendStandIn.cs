using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Melsavio.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melsavio.Tests;

// Runs stubs/backend (the local stand-in for Firebase and the Melsavio backend) on a free
// loopback port for the tests of one collection, and points the app's settings at it.
public sealed class BackendStandIn : IDisposable
{
    public const string ClientKey = "melsavio-local-client-key";
    private readonly Process _process;
    private static readonly string Root = FindRoot();

    // The stand-in offers the routes.db at this path as a route catalog update (its CatalogDb
    // option); there is none unless a test writes one.
    public static readonly string CatalogDbPath = Path.Combine(Path.GetTempPath(), $"melsavio-catalog-{Environment.ProcessId}.db");

    public Uri BaseUri { get; }
    public HttpClient Http { get; }

    public BackendStandIn()
    {
        var port = FreePort();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"run --project \"{Path.Combine(Root, "stubs", "backend")}\" -- --urls {BaseUri.AbsoluteUri.TrimEnd('/')} --CatalogDb \"{CatalogDbPath}\"")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        })!;
        // The output is discarded, but it is still read, so the child never stalls on a full pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Http = new HttpClient { BaseAddress = BaseUri };
        var deadline = DateTime.UtcNow.AddMinutes(2);
        while (true)
        {
            try { Http.GetAsync("_stub/mail?email=x@example.com").Result.Dispose(); break; }
            catch when (DateTime.UtcNow < deadline && !_process.HasExited) { Thread.Sleep(250); }
        }
        Environment.SetEnvironmentVariable("MELSAVIO_PAYMENT_API_URL", new Uri(BaseUri, "payments/").AbsoluteUri);
        Environment.SetEnvironmentVariable("MELSAVIO_LIVE_PRESENCE_API_URL", new Uri(BaseUri, "livePresence/").AbsoluteUri);
        Environment.SetEnvironmentVariable("MELSAVIO_PUBLIC_API_KEY", ClientKey);
    }

    public AuthConfig AuthConfig => new()
    {
        FirebaseApiKey = "melsavio-local-api-key",
        ProjectId = "melsavio-local",
        RtdbUrl = new Uri(BaseUri, "rtdb").AbsoluteUri,
        IdentityToolkitBaseUrl = new Uri(BaseUri, "identitytoolkit/v1").AbsoluteUri,
        SecureTokenBaseUrl = new Uri(BaseUri, "securetoken/v1").AbsoluteUri,
        FirestoreBaseUrl = new Uri(BaseUri, "firestore/v1").AbsoluteUri,
        GoogleClientId = "melsavio-local-google-client",
        GoogleClientSecret = "melsavio-local-google-secret",
        GoogleAuthorizationUrl = new Uri(BaseUri, "google/o/oauth2/v2/auth").AbsoluteUri,
        GoogleTokenUrl = new Uri(BaseUri, "google/token").AbsoluteUri,
    };

    public static IHttpClientFactory HttpFactory() =>
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

    // The stand-in's own call for a run to verify an address (as opening the mailed link would).
    public void VerifyEmail(string email) =>
        Http.PostAsJsonAsync("_stub/verify-email", new { email }).Result.EnsureSuccessStatusCode();

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); } catch { }
        _process.Dispose();
        Http.Dispose();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // The checkout root, from where this file was compiled (test output may be anywhere).
    private static string FindRoot([System.Runtime.CompilerServices.CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", ".."));
}

[CollectionDefinition("backend")]
public sealed class BackendCollection : ICollectionFixture<BackendStandIn>;
