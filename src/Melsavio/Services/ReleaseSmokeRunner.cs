/*
 * Runs a headless end-to-end check of a packaged build and reports the outcome as an integer exit
 * code. RunCoreAsync first compares the packaged auth and backend settings with fixed expected
 * values. It then signs in through FirebaseAuthService, with the session file kept in a fresh
 * temporary directory. ProveAccountAsync checks the account's username and posts to the
 * live-presence list endpoint. Sign-out and a check that no session artifacts remain run in a
 * finally block and can turn any earlier result into UnexpectedFailure.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;

namespace Melsavio.Services;

/// <summary>
/// Headless packaged-candidate proof. This never opens the visual shell.
/// It performs one real Google/Firebase sign-in, validates one username and
/// the deployed live-presence API, then clears the opaque local session.
/// </summary>
internal static class ReleaseSmokeRunner
{
    /// <summary>
    /// Zero means every step passed; each other code names the step at which the run stopped.
    /// </summary>
    internal const string Argument = "--release-smoke";
    internal const int Passed = 0;
    internal const int MissingConfiguration = 10;
    internal const int SignInCancelled = 11;
    internal const int UsernameProofFailed = 12;
    internal const int LivePresenceProofFailed = 13;
    internal const int TimedOut = 14;
    internal const int UnexpectedFailure = 15;
    private const int MaxSnapshotBytes = 1_000_000;
    private const string ExpectedProjectId = "YOUR_FIREBASE_PROJECT_ID";
    private const string ExpectedPaymentApiUrl = "https://functions.backend.example/payments/";
    private const string ExpectedLivePresenceApiUrl = "https://functions.backend.example/livePresence/";

    /// <summary>
    /// Smoke mode needs exactly one argument matching the flag under case-sensitive comparison; any
    /// extra argument disables it.
    /// </summary>
    internal static bool IsRequested(string[] args) =>
        args is { Length: 1 } && string.Equals(args[0], Argument, StringComparison.Ordinal);

    internal static async Task<int> RunAsync(CancellationToken ct = default)
    {
        // Cancellation maps to TimedOut and any other exception to UnexpectedFailure, so callers
        // always receive an exit code rather than an exception.
        try { return await RunCoreAsync(ct); }
        catch (OperationCanceledException) { return TimedOut; }
        catch { return UnexpectedFailure; }
    }

    private static async Task<int> RunCoreAsync(CancellationToken ct)
    {
        var authConfig = AuthConfig.Load();
        var livePresenceConfig = LivePresenceBackendConfig.LoadPackaged();
        if (!authConfig.HasGoogleAuthConfig || livePresenceConfig.BaseUri is null ||
            !HasExpectedPackagedConfiguration(authConfig, livePresenceConfig))
            return MissingConfiguration;
        // A new GUID directory per run keeps this run's session file apart from earlier runs; the
        // shared parent is what TryDeleteTemporaryDirectory checks the path against.
        var temporaryParent = Path.Combine(
            Path.GetTempPath(), "Melsavio-release-smoke");
        var temporaryDirectory = Path.Combine(
            temporaryParent, Guid.NewGuid().ToString("N"));
        var sessionPath = Path.Combine(temporaryDirectory, "auth-session.json");
        FirebaseAuthService? auth = null;
        var result = UnexpectedFailure;

        try
        {
            try
            {
                var services = new ServiceCollection();
                services.AddHttpClient();
                using var provider = services.BuildServiceProvider();
                var httpFactory = provider.GetRequiredService<IHttpClientFactory>();
                auth = new FirebaseAuthService(
                    httpFactory, authConfig, sessionPath);
                // The five-minute limit and the caller's token are linked, so either one
                // cancelling surfaces as OperationCanceledException and is reported as TimedOut.
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
                var token = linked.Token;

                result = await ProveAccountAsync(auth, httpFactory, livePresenceConfig, token);
            }
            catch (OperationCanceledException)
            {
                result = TimedOut;
            }
            catch
            {
                result = UnexpectedFailure;
            }
        }
        finally
        {
            // Sign-out runs even after a failed proof, and if it throws, the run fails regardless
            // of the earlier result.
            if (auth is not null)
            {
                try { await auth.SignOutAsync(); }
                catch { result = UnexpectedFailure; }
            }
            // This is checked before the directory is deleted. A run therefore passes only if
            // sign-out leaves no session file, no ".invalidated-v1" file and no temporary
            // directory behind. The delete that follows is cleanup only and cannot restore a
            // passing result.
            var providerArtifactsRemain =
                File.Exists(sessionPath) || File.Exists(sessionPath + ".invalidated-v1") ||
                Directory.Exists(temporaryDirectory);
            if (providerArtifactsRemain)
                result = UnexpectedFailure;
            TryDeleteTemporaryDirectory(temporaryParent, temporaryDirectory);
        }
        return result;
    }

    private static async Task<int> ProveAccountAsync(
        FirebaseAuthService auth,
        IHttpClientFactory httpFactory,
        LivePresenceBackendConfig livePresenceConfig,
        CancellationToken token)
    {
        var signedIn = await auth.SignInWithGoogleAsync(token) is not null;
        if (!signedIn)
            return SignInCancelled;

        // The client is given the expected payment URL constant, which
        // HasExpectedPackagedConfiguration has already matched against the packaged setting.
        var backend = new MelsavioBackendClient(
            httpFactory, auth,
            new Uri(ExpectedPaymentApiUrl, UriKind.Absolute),
            livePresenceConfig.PublicApiKey);
        if (!backend.IsConfigured)
            return MissingConfiguration;
        var username = await new UsernameService(backend, auth).ReadAsync(token);
        // The username must be claimed and non-blank, and its normalized form must equal its
        // invariant lower-case form, so "Pilot42" requires "pilot42".
        if (!username.Claimed ||
            string.IsNullOrWhiteSpace(username.Username) ||
            !string.Equals(
                username.NormalizedUsername,
                username.Username!.ToLowerInvariant(),
                StringComparison.Ordinal))
            return UsernameProofFailed;

        // The ID token for the probe comes from a newly ensured session after the username call; a
        // null session or blank token is reported as SignInCancelled.
        var session = await auth.EnsureFreshSessionAsync(token);
        if (session is null || string.IsNullOrWhiteSpace(session.IdToken))
            return SignInCancelled;
        var livePresencePassed = await ProbeLivePresenceAsync(
            httpFactory, livePresenceConfig, session.IdToken!, token);
        return livePresencePassed ? Passed : LivePresenceProofFailed;
    }

    internal static async Task<bool> ProbeLivePresenceAsync(
        IHttpClientFactory httpFactory,
        LivePresenceBackendConfig config,
        string firebaseIdToken,
        CancellationToken ct)
    {
        if (config.BaseUri is null || string.IsNullOrWhiteSpace(firebaseIdToken))
            return false;
        // The base path survives only because the checked base URI ends in a slash:
        // ".../livePresence/" plus "live-flights/list" gives ".../livePresence/live-flights/list".
        // Without the slash, the last segment would be replaced.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(config.BaseUri, "live-flights/list"))
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", firebaseIdToken);
        request.Headers.TryAddWithoutValidation("X-Melsavio-Client-Key", config.PublicApiKey);
        using var response = await httpFactory.CreateClient()
            .SendAsync(request, ct);
        // A declared length over the limit is rejected before reading; a missing length compares
        // false here, so the read loop enforces the limit as well.
        if (!response.IsSuccessStatusCode ||
            response.Content.Headers.ContentLength > MaxSnapshotBytes)
            return false;
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(chunk.AsMemory(), ct);
            if (read == 0) break;
            // The cap is checked before each write, so no more than 1,000,000 bytes are ever
            // buffered, whatever length the server declared.
            if (buffer.Length + read > MaxSnapshotBytes) return false;
            buffer.Write(chunk, 0, read);
        }
        // GetBuffer returns the backing array, which can be longer than the data written, so only
        // the first Length bytes are decoded.
        return HasValidSnapshotEnvelope(Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length));
    }

    internal static bool HasValidSnapshotEnvelope(string json) =>
        json is not null && FirebaseLiveFlightService.HasValidLiveFlightSnapshotEnvelope(json);

    internal static bool HasExpectedPackagedConfiguration(
        AuthConfig authConfig,
        LivePresenceBackendConfig livePresenceConfig)
    {
        // All five conditions must hold. The project ID and base URI are compared exactly, while
        // both endpoint settings go through IsExactEndpoint, which tolerates surrounding
        // whitespace and trailing slashes.
        return
            string.Equals(authConfig.EffectiveProjectId, ExpectedProjectId, StringComparison.Ordinal) &&
            IsExactEndpoint(livePresenceConfig.PaymentApiUrl, ExpectedPaymentApiUrl) &&
            IsExactEndpoint(livePresenceConfig.LivePresenceApiUrl, ExpectedLivePresenceApiUrl) &&
            string.Equals(
                livePresenceConfig.BaseUri?.AbsoluteUri,
                ExpectedLivePresenceApiUrl,
                StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(livePresenceConfig.PublicApiKey);
    }

    private static bool IsExactEndpoint(string? candidate, string expected)
    {
        // Trailing slashes are stripped and exactly one is appended, so ".../payments" and
        // ".../payments//" both normalize to the expected value. A null candidate becomes "/",
        // which cannot equal an https endpoint.
        return Uri.TryCreate(
            candidate?.Trim().TrimEnd('/') + "/",
            UriKind.Absolute,
            out var uri) &&
            string.Equals(uri.AbsoluteUri, expected, StringComparison.Ordinal);
    }

    private static void TryDeleteTemporaryDirectory(string expectedParent, string directory)
    {
        try
        {
            // The separator appended to the parent stops a sibling such as
            // "Melsavio-release-smoke2" from passing the prefix test, so only directories inside
            // the expected parent are deleted.
            var parent = Path.GetFullPath(expectedParent)
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullDirectory = Path.GetFullPath(directory);
            if (fullDirectory.StartsWith(parent, StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(fullDirectory))
                Directory.Delete(fullDirectory, recursive: true);
        }
        catch { /* the next smoke creates a fresh GUID directory */ }
    }
}
