/*
 * Signs a desktop user in to Firebase Authentication in one of two ways: through Google OAuth in
 * the system browser, with a loopback listener catching the redirect, or through the
 * email/password REST endpoints. It keeps the session in memory and in an encrypted file. Each
 * state change happens under _authStateLock and bumps _authStateEpoch, so a sign-in or refresh
 * that began before another change is discarded. Refreshes run one at a time behind _refreshGate:
 * each captures a candidate, spends its refresh token, then commits, rejects or keeps it after
 * checking it still matches. A marker file is written before every session write or removal, so
 * restore refuses interrupted saves.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Melsavio.Models;

namespace Melsavio.Services {
    /// <summary>
    /// Implements IAuthService. State changes take _authStateLock only for the change itself, while
    /// network calls and async file reads run outside it. Members whose names end in Unsafe are
    /// called here only while that lock is held.
    /// </summary>
    public class FirebaseAuthService : IAuthService {
        /// <summary>
        /// Each network call creates a client from this factory rather than holding one.
        /// </summary>
        private readonly IHttpClientFactory _httpFactory;
        private readonly AuthConfig _config;
        /// <summary>
        /// Absolute path of the session file; the invalidation marker lives beside it with a suffix
        /// appended.
        /// </summary>
        private readonly string _sessionPath;
        private readonly string _sessionInvalidationPath;
        /// <summary>
        /// Optional callbacks invoked just before each file write, replace or delete, letting a
        /// caller inject behavior at those points; the default instance leaves them unset, so the
        /// ?.Invoke calls do nothing.
        /// </summary>
        private readonly AuthSessionPersistenceHooks _persistenceHooks;
        /// <summary>
        /// When false, nothing is read from or written to disk and EnsureFreshSessionAsync only
        /// reports the in-memory user.
        /// </summary>
        private readonly bool _sessionPersistenceEnabled;
        /// <summary>
        /// Stored without a trailing slash so endpoint URLs are built as base plus "/accounts:...".
        /// </summary>
        private readonly string _identityToolkitBaseUrl;
        /// <summary>
        /// Admits one EnsureFreshSessionAsync through the capture, refresh and commit sequence at a
        /// time, so two refreshes never spend the same refresh token concurrently.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate = new(1, 1);
        /// <summary>
        /// Guards _current, _authStateEpoch, _sessionGeneration and every session or marker file
        /// access made by the commit paths.
        /// </summary>
        private readonly object _authStateLock = new();
        /// <summary>
        /// Never handed out directly; callers get a copy from CloneUser, so outside code cannot
        /// mutate the committed user.
        /// </summary>
        private AuthUser? _current;
        /// <summary>
        /// Incremented on every committed state change. Long operations capture it first and commit
        /// only if it is unchanged. For example, a Google sign-in captures 4, a sign-out meanwhile
        /// makes it 5, and the sign-in's commit then returns false.
        /// </summary>
        private long _authStateEpoch;
        /// <summary>
        /// Changes when the session is replaced or dropped, but not when a refresh only renews
        /// tokens of the user already in memory, so consumers comparing values can tell a new
        /// session from a token renewal.
        /// </summary>
        private long _sessionGeneration;
        /// <summary>
        /// Content of the marker file; only the file's existence is ever checked, the content is
        /// never read back.
        /// </summary>
        private const string SessionInvalidationMarker = "Melsavio authentication session invalidated v1";
        /// <summary>
        /// Snapshot taken before a refresh: the epoch at capture, the uid and refresh token being
        /// spent, whether it came from memory (FromCurrent) or from the session file, and a copy of
        /// the full user. Commit paths compare it against live state to detect changes made while
        /// the request was in flight.
        /// </summary>
        private sealed record RefreshAttempt(
            long Epoch,
            string Uid,
            string SourceRefreshToken,
            bool FromCurrent,
            AuthUser Saved);

        /// <summary>
        /// Default wiring: configuration from AuthConfig.Load, the session file auth-session.json
        /// under AppPaths.Root, and persistence on.
        /// </summary>
        public FirebaseAuthService(IHttpClientFactory httpFactory)
            : this(
                httpFactory,
                AuthConfig.Load(),
                Path.Combine(AppPaths.Root, "auth-session.json"))
        {
        }

        internal FirebaseAuthService(
            IHttpClientFactory httpFactory,
            AuthConfig config,
            string sessionPath,
            AuthSessionPersistenceHooks? persistenceHooks = null,
            bool sessionPersistenceEnabled = true,
            string? identityToolkitBaseUrl = null)
        {
            // Uses ?. so that a null config reaches the ArgumentNullException below instead of
            // failing here.
            identityToolkitBaseUrl ??= config?.IdentityToolkitBaseUrl;
            _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            if (string.IsNullOrWhiteSpace(sessionPath))
                throw new ArgumentException("A session path is required.", nameof(sessionPath));
            // Normalized once, so the marker path and the temp-file directory both derive from the
            // same absolute path.
            _sessionPath = Path.GetFullPath(sessionPath);
            // For example, ".../auth-session.json" gets its marker at
            // ".../auth-session.json.invalidated-v1" in the same directory.
            _sessionInvalidationPath = _sessionPath + ".invalidated-v1";
            _persistenceHooks = persistenceHooks ?? new AuthSessionPersistenceHooks();
            _sessionPersistenceEnabled = sessionPersistenceEnabled;
            // A null, relative or malformed URL fails construction here rather than on the first
            // request.
            if (!Uri.TryCreate(identityToolkitBaseUrl, UriKind.Absolute, out Uri? identityToolkitUri))
                throw new ArgumentException("Identity Toolkit base URL must be absolute.", nameof(identityToolkitBaseUrl));
            _identityToolkitBaseUrl = identityToolkitUri.AbsoluteUri.TrimEnd('/');
            // Computed even with persistence off, so a path with no parent directory is rejected
            // in both modes.
            var dir = Path.GetDirectoryName(_sessionPath)
                ?? throw new ArgumentException("The session path must have a parent directory.", nameof(sessionPath));
            if (_sessionPersistenceEnabled)
            {
                // Failure is ignored here; marker writes create the directory again themselves,
                // and a directory that still can't be made shows up as a failed write that the
                // commit paths handle.
                try { Directory.CreateDirectory(dir); } catch { }
            }
        }

        public AuthUser? CurrentUser
        {
            get
            {
                // Copied under the lock so the caller gets a consistent snapshot that later
                // commits don't alter.
                lock (_authStateLock)
                    return _current is null ? null : CloneUser(_current);
            }
        }

        public bool IsSignedIn
        {
            get { lock (_authStateLock) return _current is not null; }
        }

        public long SessionGeneration
        {
            get { lock (_authStateLock) return _sessionGeneration; }
        }

        /// <summary>
        /// Raised only after the lock is released, once each commit, rejection or sign-out has
        /// finished. Handlers that read CurrentUser therefore see the committed state.
        /// </summary>
        public event Action? AuthChanged;

        // === Google sign-in (browser popup + loopback redirect) ===

        public async Task<AuthUser?> SignInWithGoogleAsync(CancellationToken ct = default)
        {
            // Throws before any listener or browser is started when the Google client settings are
            // absent.
            if (!_config.HasGoogleAuthConfig)
                throw new InvalidOperationException(
                    "Google sign-in isn't configured. Add FirebaseApiKey, GoogleClientId, and " +
                    "GoogleClientSecret to firebase.config.json.");
            // Captured before the browser flow, so a sign-out or another sign-in during the user's
            // interaction makes this flow's commit fail.
            long signInEpoch = CaptureAuthEpoch();

            // The redirect wait ends on the caller's token, after five minutes, or when the
            // browser process closes, whichever comes first.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            using CancellationTokenSource browserClosed = new();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token, browserClosed.Token);
            CancellationToken token = linked.Token;
            // Stays 0 while the listener waits for the redirect and becomes 1 once the wait ends.
            // The browser watcher cancels only while it is 0, so closing the browser after the
            // redirect does not abort the token exchange.
            int authFlowFinished = 0;

            // PKCE: 32 random bytes give a 43-character base64url verifier, and the challenge sent
            // in the URL is the base64url SHA-256 of it. Only this process holds the verifier, so
            // only it can redeem the returned code.
            string verifier = Base64Url(RandomBytes(32));
            string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            // 16 random bytes become 22 characters; the redirect is accepted only if it carries
            // back this exact value.
            string state = Base64Url(RandomBytes(16));

            int port = GetFreePort();
            string redirectUri = $"http://127.0.0.1:{port}/";

            using var listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            listener.Start();

            // Only openid and email are requested, and include_granted_scopes=false asks Google
            // not to add earlier grants; the scope and claim checks below enforce this on the
            // reply. prompt=select_account shows the account chooser every time.
            string authUrl =
                _config.GoogleAuthorizationUrl + "?" +
                "client_id=" + Uri.EscapeDataString(_config.GoogleClientId) +
                "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
                "&response_type=code" +
                "&scope=" + Uri.EscapeDataString("openid email") +
                "&code_challenge=" + challenge +
                "&code_challenge_method=S256" +
                "&state=" + state +
                "&include_granted_scopes=false" +
                "&prompt=select_account";

            try
            {
                DateTime launchedAt = DateTime.UtcNow;
                // UseShellExecute hands the URL to the default browser. Process.Start may return
                // null, and then only the timeout or the caller can end the wait early.
                Process? browserProcess = Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true });
                if (browserProcess is not null)
                {
                    // Fire-and-forget watcher: it cancels the wait only if the process exits more
                    // than two seconds after launch and before the redirect arrives. An exit
                    // within the first two seconds is ignored.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await browserProcess.WaitForExitAsync();
                            // CompareExchange with equal values serves as an atomic read of the
                            // flag.
                            if (Interlocked.CompareExchange(ref authFlowFinished, 0, 0) == 0
                                && DateTime.UtcNow - launchedAt > TimeSpan.FromSeconds(2))
                            {
                                browserClosed.Cancel();
                            }
                        }
                        catch { }
                        finally
                        {
                            try { browserProcess.Dispose(); } catch { }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Stops the listener before reporting; only the launch exception's message is
                // carried into the new exception.
                listener.Stop();
                throw new Exception("Couldn't open the browser: " + ex.Message);
            }

            HttpListenerContext ctx;
            try
            {
                // Waits for exactly one request to the loopback prefix; no further request is
                // served because the listener is stopped after this one.
                ctx = await listener.GetContextAsync().WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                listener.Stop();
                // Cancellation by the caller, the timeout or a closed browser all end as null,
                // with nothing committed.
                return null;
            }
            finally
            {
                // Set in finally so that both the received and cancelled paths stop the watcher
                // from cancelling afterwards.
                Interlocked.Exchange(ref authFlowFinished, 1);
            }

            var qs = ctx.Request.QueryString;
            string? code = qs["code"];
            string? returnedState = qs["state"];
            string? error = qs["error"];

            // A provider error, a missing code, or a state that differs from the one sent are all
            // treated as a cancel. The browser gets a cancel page and the method returns null
            // without contacting the token endpoint.
            if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(code) || returnedState != state)
            {
                await TryRespondAsync(
                    ctx,
                    BrowserResultKind.Cancel,
                    "Sign-in cancelled",
                    "Google sign-in was cancelled before Melsavio could connect your account.");
                listener.Stop();
                return null;
            }

            try
            {
                var http = _httpFactory.CreateClient();
                // The code exchange sends the PKCE verifier and the same redirect URI used in the
                // authorization request.
                var body = CreateGoogleTokenRequest(_config, code!, redirectUri, verifier);

                using var resp = await http.PostAsync(
                    _config.GoogleTokenUrl,
                    new FormUrlEncodedContent(body), token);

                // On failure the body is read but left out of the exception, keeping provider
                // details out of the message.
                string json = await resp.Content.ReadAsStringAsync(token);
                if (!resp.IsSuccessStatusCode)
                {
                    throw new Exception("Google sign-in could not be completed. Please try again.");
                }

                string googleIdToken;
                using (var jdoc = JsonDocument.Parse(json))
                {
                    // Rejects a reply that grants anything beyond openid and email before its
                    // id_token is even read.
                    EnsureGoogleTokenResponseUsesMinimalScopes(jdoc.RootElement);
                    googleIdToken = jdoc.RootElement.TryGetProperty("id_token", out var tkEl)
                        ? tkEl.GetString() ?? ""
                        : "";
                }

                if (string.IsNullOrEmpty(googleIdToken))
                    throw new Exception("Google did not return an id_token.");
                // Stops here if the id_token carries any name or picture claim, so such a token is
                // never sent to Firebase.
                AssertGoogleIdTokenContainsNoProfileIdentity(googleIdToken);

                // TryCommitInteractiveSignIn throws if uid or either token is blank or if the
                // session can't be saved. The catch below turns that into an error page and
                // rethrows.
                AuthUser user = await SignInToFirebaseAsync(http, googleIdToken, token);
                // False means the epoch moved since the flow began; the new Firebase session is
                // dropped without being saved.
                if (!TryCommitInteractiveSignIn(signInEpoch, user))
                {
                    await TryRespondAsync(
                        ctx,
                        BrowserResultKind.Cancel,
                        "Sign-in stopped",
                        "Melsavio's signed-in account changed before Google sign-in finished. Please try again.");
                    return null;
                }

                await TryRespondAsync(ctx, BrowserResultKind.Success, "Signed in to Melsavio", "Your Google account is connected.");
                return user;
            }
            catch
            {
                // Any failure after the code arrived shows an error page and rethrows.
                // TryRespondAsync swallows its own errors, so the original exception is the one
                // that propagates.
                await TryRespondAsync(
                    ctx,
                    BrowserResultKind.Cancel,
                    "Sign-in couldn't be completed",
                    "Melsavio could not safely finish Google sign-in. Return to the app and try again.");
                throw;
            }
            finally
            {
                // Runs on every path after the redirect was received, including the returns inside
                // the try.
                listener.Stop();
            }
        }

        // === Email / password (Firebase Auth REST: signUp / signInWithPassword) ===

        public async Task<AuthUser?> SignInWithEmailPasswordAsync(
            string email, string password, CancellationToken ct = default)
        {
            if (!_config.HasFirebaseAuthConfig)
                throw new InvalidOperationException(
                    "Firebase auth isn't configured. Add FirebaseApiKey to firebase.config.json.");

            // Null becomes empty and surrounding whitespace is trimmed, so the same address goes
            // to the endpoint and serves as the email fallback.
            email = (email ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Enter your email.");
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("Enter your password.");
            // Captured after validation and before any request; a concurrent sign-out or sign-in
            // makes the final commit fail and this method return null.
            long signInEpoch = CaptureAuthEpoch();

            var http = _httpFactory.CreateClient();
            var url = $"{_identityToolkitBaseUrl}/accounts:signInWithPassword?key={_config.FirebaseApiKey}";
            var payload = JsonSerializer.Serialize(new
            {
                email,
                password,
                returnSecureToken = true
            });

            using var resp = await http.PostAsync(
                url,
                new StringContent(payload, Encoding.UTF8, "application/json"),
                ct);
            string json = await resp.Content.ReadAsStringAsync(ct);
            // FriendlyFirebaseError maps the provider's error code to a sentence, falling back to
            // "Sign-in failed.".
            if (!resp.IsSuccessStatusCode)
                throw new Exception(FriendlyFirebaseError(json, "Sign-in failed."));

            var user = AuthUserFromPasswordResponse(json, email);
            // Unverified accounts are refused before anything is committed; the tokens just
            // obtained are discarded and never saved.
            if (!await IsPasswordEmailVerifiedAsync(http, user, ct))
                throw new InvalidOperationException(
                    "Your email is not verified. Open Create account, choose Resend verification, then use the newest email.");
            // Null here means the sign-in lost to a concurrent state change. Incomplete sessions
            // and failed saves surface as exceptions instead.
            return TryCommitInteractiveSignIn(signInEpoch, user) ? user : null;
        }

        public async Task<AuthUser?> SignUpWithEmailPasswordAsync(
            string email, string password, CancellationToken ct = default)
        {
            if (!_config.HasFirebaseAuthConfig)
                throw new InvalidOperationException(
                    "Firebase auth isn't configured. Add FirebaseApiKey to firebase.config.json.");

            email = (email ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Enter your email.");
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("Create a password.");
            // Same six-character minimum that FriendlyFirebaseError maps from the provider's
            // WEAK_PASSWORD reply.
            if (password.Length < 6)
                throw new ArgumentException("Password must be at least 6 characters.");

            var http = _httpFactory.CreateClient();
            var url = $"{_identityToolkitBaseUrl}/accounts:signUp?key={_config.FirebaseApiKey}";
            var payload = JsonSerializer.Serialize(new
            {
                email,
                password,
                returnSecureToken = true
            });

            using var resp = await http.PostAsync(
                url,
                new StringContent(payload, Encoding.UTF8, "application/json"),
                ct);
            string json = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                throw new Exception(FriendlyFirebaseError(json, "Account creation failed."));

            // Creates the account and sends the verification email with its fresh id token, but
            // commits nothing. On success the method returns null, and the user must verify first,
            // because SignInWithEmailPasswordAsync refuses unverified accounts.
            var user = AuthUserFromPasswordResponse(json, email);
            await SendEmailVerificationAsync(http, user.IdToken, ct);

            return null;
        }

        public async Task SendEmailVerificationEmailAsync(string email, string password, CancellationToken ct = default)
        {
            if (!_config.HasFirebaseAuthConfig)
                throw new InvalidOperationException(
                    "Firebase auth isn't configured. Add FirebaseApiKey to firebase.config.json.");
            email = (email ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Enter your email first.");
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("Enter your password to resend verification.");

            // Signs in only to obtain an id token for the verification request. The resulting user
            // is never committed, and _current, the epoch and the session file stay untouched.
            var http = _httpFactory.CreateClient();
            var signInUrl = $"{_identityToolkitBaseUrl}/accounts:signInWithPassword?key={_config.FirebaseApiKey}";
            var payload = JsonSerializer.Serialize(new
            {
                email,
                password,
                returnSecureToken = true
            });

            using var signInResponse = await http.PostAsync(
                signInUrl,
                new StringContent(payload, Encoding.UTF8, "application/json"),
                ct);
            string signInJson = await signInResponse.Content.ReadAsStringAsync(ct);
            if (!signInResponse.IsSuccessStatusCode)
                throw new InvalidOperationException(FriendlyFirebaseError(signInJson, "Verification email could not be sent."));

            var transientUser = AuthUserFromPasswordResponse(signInJson, email);
            // An account that is already verified gets an error instead of another email.
            if (await IsPasswordEmailVerifiedAsync(http, transientUser, ct))
                throw new InvalidOperationException("This email is already verified. Sign in normally.");

            await SendEmailVerificationAsync(http, transientUser.IdToken, ct);
        }

        public async Task SendPasswordResetEmailAsync(string email, CancellationToken ct = default)
        {
            if (!_config.HasFirebaseAuthConfig)
                throw new InvalidOperationException(
                    "Firebase auth isn't configured. Add FirebaseApiKey to firebase.config.json.");

            email = (email ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Enter your email first.");

            // Needs no session or epoch; only the trimmed email is sent with the PASSWORD_RESET
            // request.
            var http = _httpFactory.CreateClient();
            var url = $"{_identityToolkitBaseUrl}/accounts:sendOobCode?key={_config.FirebaseApiKey}";
            var payload = JsonSerializer.Serialize(new
            {
                requestType = "PASSWORD_RESET",
                email
            });

            using var resp = await http.PostAsync(
                url,
                new StringContent(payload, Encoding.UTF8, "application/json"),
                ct);
            string json = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                throw new Exception(FriendlyFirebaseError(json, "Password reset failed."));
        }

        /// <summary>
        /// Looks up the account with the user's id token and returns its emailVerified flag. A
        /// non-success reply, unparsable JSON, or no entry whose localId equals user.Uid all end in
        /// the same exception, so callers proceed only on an explicit answer.
        /// </summary>
        private async Task<bool> IsPasswordEmailVerifiedAsync(HttpClient http, AuthUser user, CancellationToken ct)
        {
            var url = $"{_identityToolkitBaseUrl}/accounts:lookup?key={_config.FirebaseApiKey}";
            var payload = JsonSerializer.Serialize(new
            {
                idToken = user.IdToken
            });

            using var resp = await http.PostAsync(
                url,
                new StringContent(payload, Encoding.UTF8, "application/json"),
                ct);
            string json = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException("Melsavio could not verify your email status. Please try signing in again.");

            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("users", out var users) && users.ValueKind == JsonValueKind.Array)
                {
                    foreach (var account in users.EnumerateArray())
                    {
                        string localId = account.TryGetProperty("localId", out var localIdValue) && localIdValue.ValueKind == JsonValueKind.String
                            ? localIdValue.GetString() ?? string.Empty
                            : string.Empty;
                        // Entries for other accounts are skipped. For example,
                        // users=[{localId:"a"}] with uid "b" leaves the loop and reaches the
                        // exception.
                        if (!string.Equals(localId, user.Uid, StringComparison.Ordinal)) continue;
                        // A missing emailVerified, or any value other than JSON true, counts as
                        // unverified.
                        return account.TryGetProperty("emailVerified", out var verified)
                            && verified.ValueKind == JsonValueKind.True;
                    }
                }
            }
            catch (JsonException)
            {
                // The exception below centrally suppresses provider diagnostics.
            }

            throw new InvalidOperationException("Melsavio could not verify your email status. Please try signing in again.");
        }

        private async Task SendEmailVerificationAsync(HttpClient http, string? idToken, CancellationToken ct)
        {
            // A blank id token throws before any request is made.
            if (string.IsNullOrWhiteSpace(idToken))
                throw new InvalidOperationException("Firebase did not return a session for email verification.");

            var url = $"{_identityToolkitBaseUrl}/accounts:sendOobCode?key={_config.FirebaseApiKey}";
            var payload = JsonSerializer.Serialize(new
            {
                requestType = "VERIFY_EMAIL",
                idToken
            });

            using var resp = await http.PostAsync(
                url,
                new StringContent(payload, Encoding.UTF8, "application/json"),
                ct);
            string json = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(FriendlyFirebaseError(json, "Verification email could not be sent. Please wait a moment and try again."));
        }

        // === Firebase: exchange the Google id_token for our own session ===

        private async Task<AuthUser> SignInToFirebaseAsync(
            HttpClient http, string googleIdToken, CancellationToken ct)
        {
            // signInWithIdp receives the Google id_token inside postBody with providerId
            // google.com and a fixed localhost requestUri. returnIdpCredential=false keeps the
            // provider credential out of the reply.
            var url =
                $"{_identityToolkitBaseUrl}/accounts:signInWithIdp?key={_config.FirebaseApiKey}";

            var payload = JsonSerializer.Serialize(new
            {
                postBody = $"id_token={googleIdToken}&providerId=google.com",
                requestUri = "http://localhost",
                returnIdpCredential = false,
                returnSecureToken = true
            });

            using var resp = await http.PostAsync(
                url, new StringContent(payload, Encoding.UTF8, "application/json"), ct);

            string json = await resp.Content.ReadAsStringAsync(ct);
            // Every non-success becomes one generic message; the provider body is not surfaced.
            if (!resp.IsSuccessStatusCode)
                throw new Exception("Firebase could not complete Google sign-in. Please try again.");

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Missing properties become empty strings; TryCommitInteractiveSignIn later refuses a
            // user with a blank uid, id token or refresh token.
            string Get(string k) => root.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";

            return new AuthUser
            {
                Uid = Get("localId"),
                Email = Get("email"),
                IdToken = Get("idToken"),
                RefreshToken = Get("refreshToken")
            };
        }

        /// <summary>
        /// Shared by the signUp and signInWithPassword replies; the entered email is used when the
        /// reply's email is missing or blank.
        /// </summary>
        private static AuthUser AuthUserFromPasswordResponse(string json, string fallbackEmail)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string Get(string k) => root.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";
            string email = Get("email");
            return new AuthUser
            {
                Uid = Get("localId"),
                Email = string.IsNullOrWhiteSpace(email) ? fallbackEmail : email,
                IdToken = Get("idToken"),
                RefreshToken = Get("refreshToken")
            };
        }

        /// <summary>
        /// Turns {"error":{"message":...}} into a user-facing sentence. The exact WEAK_PASSWORD
        /// text is matched before the WEAK_PASSWORD prefix arm, so it gets the length-specific
        /// message. Unknown codes, missing fields and unparsable bodies all return the fallback.
        /// </summary>
        private static string FriendlyFirebaseError(string json, string fallback)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var message = doc.RootElement.GetProperty("error").GetProperty("message").GetString() ?? string.Empty;
                return message switch
                {
                    "EMAIL_EXISTS" => "That email already has an account.",
                    "EMAIL_NOT_FOUND" => "No account exists for that email.",
                    "INVALID_PASSWORD" => "The password is incorrect.",
                    "INVALID_LOGIN_CREDENTIALS" => "Email or password is incorrect.",
                    "USER_DISABLED" => "This account has been disabled.",
                    "INVALID_EMAIL" => "Enter a valid email address.",
                    "TOO_MANY_ATTEMPTS_TRY_LATER" => "Too many attempts. Wait a few minutes and try again.",
                    "QUOTA_EXCEEDED" => "The email service is temporarily at its limit. Please try again later.",
                    "OPERATION_NOT_ALLOWED" => "Email/password sign-in is temporarily unavailable.",
                    "INVALID_ID_TOKEN" => "Your verification session expired. Enter your password and try again.",
                    "TOKEN_EXPIRED" => "Your verification session expired. Enter your password and try again.",
                    "WEAK_PASSWORD : Password should be at least 6 characters" => "Password must be at least 6 characters.",
                    _ when message.StartsWith("WEAK_PASSWORD", StringComparison.OrdinalIgnoreCase) => "Password is too weak.",
                    _ => fallback
                };
            }
            catch
            {
                return fallback;
            }
        }

        // === Session restore / refresh (persists the user's credentials on disk) ===

        public Task<AuthUser?> TryRestoreSessionAsync()
            => EnsureFreshSessionAsync();

        /// <summary>
        /// Restores or renews the session and returns a copy of the committed user or null. With
        /// persistence on it captures a candidate under _refreshGate. A token for an unverified
        /// password account is rejected at once; otherwise its refresh token is spent within eight
        /// seconds. The result is then committed, rejected or kept.
        /// </summary>
        public async Task<AuthUser?> EnsureFreshSessionAsync(CancellationToken ct = default)
        {
            // Without Firebase configuration there is nothing to refresh, so this returns null
            // without throwing.
            if (!_config.HasFirebaseAuthConfig)
                return null;
            if (!_sessionPersistenceEnabled)
            {
                // This mode makes no refresh request and no disk access; the in-memory user, if
                // any, is returned as it is.
                ct.ThrowIfCancellationRequested();
                lock (_authStateLock)
                    return _current is null ? null : CloneUser(_current);
            }

            // Awaited before the try, so a cancelled wait never releases a slot it did not take.
            await _refreshGate.WaitAsync(ct);
            try
            {
                // Null when the marker exists, nothing is saved, the file can't be read or parsed,
                // or state changed while the file was being read.
                RefreshAttempt? attempt = await CaptureRefreshAttemptAsync();
                if (attempt is null || string.IsNullOrWhiteSpace(attempt.SourceRefreshToken))
                    return null;
                // The captured token is dropped without any network call.
                if (IsUnverifiedPasswordToken(attempt.Saved.IdToken))
                    return TryRejectRefresh(attempt);

                try
                {
                    // The eight-second limit is separate from the caller's token. A timeout raises
                    // OperationCanceledException while ct is not cancelled, so it skips the next
                    // catch and fails open.
                    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
                    AuthUser? refreshed = await RefreshSessionAsync(attempt.Saved, linkedCts.Token);
                    if (refreshed is not null)
                    {
                        // A refresh can reveal an unverified password account; that outcome is
                        // handled like a rejection.
                        if (IsUnverifiedPasswordToken(refreshed.IdToken))
                            return TryRejectRefresh(attempt);
                        return TryCommitRefresh(attempt, refreshed);
                    }

                    // Revocation/CAS prevents removing new credentials written while this request was in flight.
                    return TryRejectRefresh(attempt);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (AuthSessionPersistenceException)
                {
                    return null;
                }
                catch
                {
                    return TryFailOpen(attempt);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return null;
            }
            finally
            {
                _refreshGate.Release();
            }
        }

        public async Task<string?> GetAuthenticationTokenAsync(bool forceRefresh = false, CancellationToken ct = default)
        {
            // Without forceRefresh, a cached id token is returned with no expiry check. Only a
            // forced call, or a call with nothing cached, goes through EnsureFreshSessionAsync,
            // and a blank result there becomes null.
            if (!forceRefresh)
            {
                lock (_authStateLock)
                {
                    if (!string.IsNullOrWhiteSpace(_current?.IdToken))
                        return _current.IdToken;
                }
            }
            AuthUser? fresh = await EnsureFreshSessionAsync(ct);
            return string.IsNullOrWhiteSpace(fresh?.IdToken) ? null : fresh.IdToken;
        }

        /// <summary>
        /// Works in two phases. A user in memory is copied under the lock. Otherwise the session
        /// file is read outside the lock, and the lock is retaken to confirm three things: the
        /// epoch is unchanged, no user appeared, and the file still holds the same uid and refresh
        /// token.
        /// </summary>
        private async Task<RefreshAttempt?> CaptureRefreshAttemptAsync()
        {
            long capturedEpoch;
            lock (_authStateLock)
            {
                // An existing marker, or an error while checking for one, blocks the attempt even
                // for a user held in memory.
                if (SessionIsInvalidatedUnsafe())
                    return null;
                capturedEpoch = _authStateEpoch;
                if (_current is not null)
                {
                    AuthUser current = CloneUser(_current);
                    return new RefreshAttempt(
                        capturedEpoch,
                        current.Uid,
                        current.RefreshToken,
                        FromCurrent: true,
                        current);
                }
            }

            // Checked without the lock; the recheck below catches a file replaced or removed
            // during the read.
            if (!File.Exists(_sessionPath))
                return null;
            AuthUser? saved = await LoadSavedSessionAsync();
            if (saved is null)
                return null;

            lock (_authStateLock)
            {
                if (_authStateEpoch != capturedEpoch || _current is not null
                    || !SessionFileMatchesUnsafe(saved.Uid, saved.RefreshToken))
                {
                    return null;
                }
                return new RefreshAttempt(
                    capturedEpoch,
                    saved.Uid,
                    saved.RefreshToken,
                    FromCurrent: false,
                    CloneUser(saved));
            }
        }

        /// <summary>
        /// Spends the refresh token at the secure token endpoint with form-encoded
        /// grant_type=refresh_token. Null comes back only for a definitive rejection; other HTTP
        /// failures and a reply for another user_id throw, so the caller fails open.
        /// </summary>
        private async Task<AuthUser?> RefreshSessionAsync(AuthUser saved, CancellationToken ct)
        {
            var http = _httpFactory.CreateClient();
            var resp = await http.PostAsync(
                $"{_config.SecureTokenBaseUrl.TrimEnd('/')}/token?key={_config.FirebaseApiKey}",
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = saved.RefreshToken
                }), ct);

            // Disposes the response on every path, including the early return.
            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                {
                    string errorJson = await resp.Content.ReadAsStringAsync(ct);
                    if (IsDefinitiveRefreshRejection(resp.StatusCode, errorJson))
                        return null;
                    throw new HttpRequestException("Firebase token refresh did not return a definitive auth verdict.");
                }

                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                var root = doc.RootElement;
                // user_id must be a JSON string equal to the saved uid; anything else throws
                // rather than storing another account's tokens.
                string userId = root.TryGetProperty("user_id", out var userIdEl)
                    && userIdEl.ValueKind == JsonValueKind.String
                    ? userIdEl.GetString() ?? string.Empty
                    : string.Empty;
                if (!string.Equals(userId, saved.Uid, StringComparison.Ordinal))
                    throw new HttpRequestException("Firebase token refresh returned credentials for an unexpected account.");
                // Uid and email carry over from the saved user, and tokens that are missing or
                // null in the reply keep their previous values.
                return new AuthUser
                {
                    Uid = saved.Uid,
                    Email = saved.Email,
                    IdToken = root.TryGetProperty("id_token", out var t) ? t.GetString() ?? saved.IdToken : saved.IdToken,
                    RefreshToken = root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() ?? saved.RefreshToken : saved.RefreshToken
                };
            }
        }

        /// <summary>
        /// True only for HTTP 400 or 401 whose error message starts with one of the listed codes.
        /// The message may be nested or a plain string; it is trimmed, split once on space, colon,
        /// tab or newline, and its first piece uppercased. For example, 400 with "TOKEN_EXPIRED :
        /// details" gives true, while the same body with 503 gives false.
        /// </summary>
        internal static bool IsDefinitiveRefreshRejection(HttpStatusCode status, string json)
        {
            if (status != HttpStatusCode.BadRequest && status != HttpStatusCode.Unauthorized)
                return false;

            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                string? message = string.Empty;
                if (root.TryGetProperty("error", out var error))
                {
                    if (error.ValueKind == JsonValueKind.Object
                        && error.TryGetProperty("message", out var messageElement)
                        && messageElement.ValueKind == JsonValueKind.String)
                    {
                        message = messageElement.GetString() ?? string.Empty;
                    }
                    else if (error.ValueKind == JsonValueKind.String)
                    {
                        message = error.GetString() ?? string.Empty;
                    }
                }

                string code = ((message ?? string.Empty).Trim()
                    .Split(new[] { ' ', ':', '\t', '\r', '\n' }, 2, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault() ?? string.Empty).ToUpperInvariant();
                return string.Equals(code, "INVALID_REFRESH_TOKEN", StringComparison.Ordinal)
                    || string.Equals(code, "REFRESH_TOKEN_EXPIRED", StringComparison.Ordinal)
                    || string.Equals(code, "REFRESH_TOKEN_REVOKED", StringComparison.Ordinal)
                    || string.Equals(code, "INVALID_USER_TOKEN", StringComparison.Ordinal)
                    || string.Equals(code, "TOKEN_EXPIRED", StringComparison.Ordinal)
                    || string.Equals(code, "TOKEN_REVOKED", StringComparison.Ordinal)
                    || string.Equals(code, "USER_DISABLED", StringComparison.Ordinal)
                    || string.Equals(code, "USER_NOT_FOUND", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the JWT payload without checking its signature. Returns true only when
        /// firebase.sign_in_provider is "password" and email_verified is missing or not true.
        /// Malformed or blank tokens give false, so only a recognizably unverified password token
        /// is rejected.
        /// </summary>
        internal static bool IsUnverifiedPasswordToken(string? idToken)
        {
            try
            {
                string[] segments = (idToken ?? string.Empty).Split('.');
                // Payloads over 32,768 characters are refused before decoding.
                if (segments.Length != 3 || segments[1].Length == 0 || segments[1].Length > 32_768)
                    return false;

                // Converts base64url to base64 and restores padding from the length mod 4. For
                // example, length 10 leaves remainder 2 and gets "==" (12 chars); remainder 1
                // can't be valid base64 and throws, which the catch turns into false.
                string payload = segments[1].Replace('-', '+').Replace('_', '/');
                string padded = (payload.Length % 4) switch
                {
                    0 => string.Empty,
                    2 => "==",
                    3 => "=",
                    _ => throw new FormatException()
                };
                byte[] json = Convert.FromBase64String(payload + padded);
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                // If "firebase" is not an object or the provider is not a string, these calls
                // throw and the catch returns false.
                return root.TryGetProperty("firebase", out var firebase)
                    && firebase.TryGetProperty("sign_in_provider", out var provider)
                    && string.Equals(provider.GetString(), "password", StringComparison.Ordinal)
                    && (!root.TryGetProperty("email_verified", out var verified)
                        || verified.ValueKind != JsonValueKind.True);
            }
            catch
            {
                return false;
            }
        }

        // === Sign out ===

        public Task SignOutAsync()
        {
            // The marker must be written before anything else changes; if it can't be, the method
            // throws with memory and disk as they were. Deleting the file is then best effort,
            // since the marker alone blocks restore, and the marker stays until a later successful
            // save removes it.
            lock (_authStateLock)
            {
                if (_sessionPersistenceEnabled)
                {
                    try
                    {
                        WriteSessionInvalidationMarkerUnsafe();
                    }
                    catch
                    {
                        throw new InvalidOperationException(
                            "Melsavio couldn't safely sign out because local session protection could not be updated. " +
                            "Close other Melsavio windows and try again.");
                    }
                    TryDeleteSessionBestEffortUnsafe();
                }

                // Invalidates every sign-in or refresh captured before this point.
                _authStateEpoch++;
                _sessionGeneration++;
                _current = null;
            }
            // Signing out while already signed out still bumps both counters and raises the event.
            RaiseAuthChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Read under the lock to pair with the epoch comparisons made in the commit methods.
        /// </summary>
        private long CaptureAuthEpoch()
        {
            lock (_authStateLock)
                return _authStateEpoch;
        }

        /// <summary>
        /// Rejects incomplete users, then returns false under the lock if the epoch moved since the
        /// flow started. With persistence on, the session is saved first and any save failure
        /// throws, so memory never shows a user whose session wasn't stored.
        /// </summary>
        private bool TryCommitInteractiveSignIn(long expectedEpoch, AuthUser user)
        {
            if (string.IsNullOrWhiteSpace(user.Uid)
                || string.IsNullOrWhiteSpace(user.IdToken)
                || string.IsNullOrWhiteSpace(user.RefreshToken))
            {
                throw new InvalidOperationException("Firebase sign-in did not return a complete session. Please try again.");
            }

            lock (_authStateLock)
            {
                if (_authStateEpoch != expectedEpoch)
                    return false;
                if (_sessionPersistenceEnabled)
                {
                    try
                    {
                        // False means the save failed but the marker and deletion fallback worked;
                        // true means the new file is in place and the marker is cleared.
                        if (!TryPersistReplacementUnsafe(user))
                        {
                            throw new InvalidOperationException(
                                "Melsavio couldn't safely save your signed-in session. Please try again.");
                        }
                    }
                    catch (AuthSessionPersistenceException ex)
                    {
                        throw new InvalidOperationException(
                            "Melsavio couldn't safely save your signed-in session. Please try again.",
                            ex);
                    }
                }
                _authStateEpoch++;
                _sessionGeneration++;
                _current = CloneUser(user);
            }

            RaiseAuthChanged();
            return true;
        }

        /// <summary>
        /// The epoch always advances. After a successful save the replacement becomes current, and
        /// the generation changes only when restoring from file. After a failed save memory is
        /// cleared and the generation changes. Returns a copy of the result or null.
        /// </summary>
        private AuthUser? TryCommitRefresh(RefreshAttempt attempt, AuthUser replacement)
        {
            AuthUser? snapshot = null;
            bool raise = false;
            lock (_authStateLock)
            {
                // Another commit or a sign-out happened during the request; its state wins, and
                // nothing here changes or is raised.
                if (!RefreshAttemptMatchesUnsafe(attempt))
                    return null;

                // Fall closed for display if this replacement cannot be persisted.
                bool persisted = TryPersistReplacementUnsafe(replacement);
                _authStateEpoch++;
                if (persisted)
                {
                    if (!attempt.FromCurrent)
                        _sessionGeneration++;
                    _current = CloneUser(replacement);
                }
                else
                {
                    _sessionGeneration++;
                    _current = null;
                }
                snapshot = _current is null ? null : CloneUser(_current);
                raise = true;
            }

            if (raise)
                RaiseAuthChanged();
            return snapshot;
        }

        /// <summary>
        /// Used when a refresh ends without a definitive verdict. A user from memory is returned
        /// unchanged, with no save and no event. A candidate from file is committed as it was read
        /// through TryCommitRefresh, which saves it again in the encrypted envelope format.
        /// </summary>
        private AuthUser? TryFailOpen(RefreshAttempt attempt)
        {
            // Only the already-decrypted candidate for this epoch may be
            // displayed. Never read a newer user/session after downgrade.
            if (attempt.FromCurrent)
            {
                lock (_authStateLock)
                    return RefreshAttemptMatchesUnsafe(attempt) && _current is not null
                        ? CloneUser(_current)
                        : null;
            }
            return TryCommitRefresh(attempt, attempt.Saved);
        }

        /// <summary>
        /// Runs after a definitive rejection or on an unverified password token. If the attempt
        /// still matches, it removes the session file only when the file still holds the same
        /// credentials, then clears memory and raises AuthChanged. Always returns null.
        /// </summary>
        private AuthUser? TryRejectRefresh(RefreshAttempt attempt)
        {
            AuthUser? snapshot = null;
            bool raise = false;
            lock (_authStateLock)
            {
                if (!RefreshAttemptMatchesUnsafe(attempt))
                    return null;
                NeutralizeMatchingSessionUnsafe(attempt.Uid, attempt.SourceRefreshToken);
                _authStateEpoch++;
                _sessionGeneration++;
                _current = null;
                snapshot = _current;
                raise = true;
            }
            if (raise)
                RaiseAuthChanged();
            return snapshot;
        }

        /// <summary>
        /// Writes the marker, then the session, then removes the marker, so an interruption midway
        /// leaves a marker that makes restore refuse the file. On failure it writes the marker,
        /// deletes the session and returns false; if that fallback throws too, both exceptions are
        /// wrapped in AuthSessionPersistenceException.
        /// </summary>
        private bool TryPersistReplacementUnsafe(AuthUser user)
        {
            try
            {
                WriteSessionInvalidationMarkerUnsafe();
                SaveSession(user);
                // If this removal throws after a successful save, the catch treats it as a failed
                // save and deletes the new session file.
                RemoveSessionInvalidationMarkerUnsafe();
                return true;
            }
            catch (Exception saveException)
            {
                try
                {
                    WriteSessionInvalidationMarkerUnsafe();
                    TryDeleteSessionBestEffortUnsafe();
                    return false;
                }
                catch (Exception fallbackException)
                {
                    throw new AuthSessionPersistenceException(saveException, fallbackException);
                }
            }
        }

        /// <summary>
        /// Leaves the file alone unless it still holds this uid and refresh token, so credentials
        /// written by a newer sign-in survive. If the marker can't be written, the file must be
        /// deleted instead, and if both fail the method throws.
        /// </summary>
        private void NeutralizeMatchingSessionUnsafe(string uid, string refreshToken)
        {
            if (!SessionFileMatchesUnsafe(uid, refreshToken))
                return;
            try
            {
                WriteSessionInvalidationMarkerUnsafe();
                TryDeleteSessionBestEffortUnsafe();
            }
            catch (Exception writeException)
            {
                try
                {
                    DeleteSessionRequiredUnsafe();
                }
                catch (Exception deleteException)
                {
                    throw new AuthSessionPersistenceException(writeException, deleteException);
                }
            }
        }

        private void RaiseAuthChanged()
        {
            // Copies the delegate first so a concurrent unsubscribe can't null it mid-call; each
            // handler runs alone, so one that throws doesn't stop the rest.
            var changed = AuthChanged;
            if (changed is null)
                return;
            foreach (Action handler in changed.GetInvocationList())
            {
                try { handler(); }
                catch
                {
                    // Never publish subscriber diagnostics; the committed auth
                    // state remains available to the caller.
                }
            }
        }

        /// <summary>
        /// Matches when the epoch is unchanged and one more condition holds. For a memory-based
        /// attempt, the in-memory user must still have the same uid and refresh token. For a
        /// file-based attempt, memory must be empty and the file must still hold them.
        /// </summary>
        private bool RefreshAttemptMatchesUnsafe(RefreshAttempt attempt)
        {
            if (_authStateEpoch != attempt.Epoch)
                return false;
            return attempt.FromCurrent
                ? UserMatches(_current, attempt.Uid, attempt.SourceRefreshToken)
                : _current is null && SessionFileMatchesUnsafe(attempt.Uid, attempt.SourceRefreshToken);
        }

        /// <summary>
        /// Reads and decrypts the file synchronously under the lock; a marker, a missing file or
        /// any read or parse error counts as no match.
        /// </summary>
        private bool SessionFileMatchesUnsafe(string uid, string refreshToken)
        {
            try
            {
                if (SessionIsInvalidatedUnsafe() || !File.Exists(_sessionPath))
                    return false;
                var saved = ReadSavedSession(File.ReadAllText(_sessionPath));
                return UserMatches(saved, uid, refreshToken);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares only uid and refresh token, ordinally; the id token and email play no part.
        /// </summary>
        private static bool UserMatches(AuthUser? user, string uid, string refreshToken)
            => user is not null
                && string.Equals(user.Uid, uid, StringComparison.Ordinal)
                && string.Equals(user.RefreshToken, refreshToken, StringComparison.Ordinal);

        /// <summary>
        /// Field-by-field copy used wherever a user enters or leaves _current.
        /// </summary>
        private static AuthUser CloneUser(AuthUser user)
            => new()
            {
                Uid = user.Uid,
                Email = user.Email,
                IdToken = user.IdToken,
                RefreshToken = user.RefreshToken
            };

        /// <summary>
        /// Async read without the lock; callers recheck the file under the lock afterwards.
        /// </summary>
        private async Task<AuthUser?> LoadSavedSessionAsync()
            => ReadSavedSession(await File.ReadAllTextAsync(_sessionPath));

        /// <summary>
        /// Tries the encrypted envelope first. Text that is not a readable version-1 envelope is
        /// parsed as a bare AuthUser JSON object, and null results if that fails too.
        /// </summary>
        private static AuthUser? ReadSavedSession(string text)
        {
            if (TryReadProtectedSession(text, out var protected_)) return protected_;
            try { return JsonSerializer.Deserialize<AuthUser>(text); }
            catch { return null; }
        }

        /// <summary>
        /// Accepts only Version 1 with non-blank ProtectedData, then base64-decodes and unprotects
        /// it with SessionEntropy in current-user scope. Any failure, including data protected for
        /// another user or with different entropy, returns false.
        /// </summary>
        private static bool TryReadProtectedSession(string text, out AuthUser? user)
        {
            user = null;
            try
            {
                var envelope = JsonSerializer.Deserialize<AuthSessionEnvelope>(text);
                if (envelope?.Version != 1 || string.IsNullOrWhiteSpace(envelope.ProtectedData))
                    return false;
                byte[] plain = ProtectedData.Unprotect(
                    Convert.FromBase64String(envelope.ProtectedData), SessionEntropy, DataProtectionScope.CurrentUser);
                user = JsonSerializer.Deserialize<AuthUser>(Encoding.UTF8.GetString(plain));
                return user is not null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Encrypts the serialized user with ProtectedData in current-user scope and
        /// SessionEntropy, then wraps it in a version-1 envelope. The envelope goes to a uniquely
        /// named temp file in the same directory, is flushed, and is moved over the session path,
        /// which therefore holds either the old file or the complete new one.
        /// </summary>
        private void SaveSession(AuthUser user)
        {
            string serialized = JsonSerializer.Serialize(user);
            string protectedData = Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(serialized), SessionEntropy, DataProtectionScope.CurrentUser));
            var envelope = new AuthSessionEnvelope { Version = 1, ProtectedData = protectedData };
            byte[] json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(envelope));
            string temporal = Path.Combine(
                Path.GetDirectoryName(_sessionPath) ?? throw new IOException("The authentication session path has no parent directory."),
                "." + Path.GetFileName(_sessionPath) + "." + Guid.NewGuid().ToString("N") + ".migrating");
            try
            {
                _persistenceHooks.BeforeSessionWrite?.Invoke();
                // CreateNew fails on an existing name instead of writing into another file;
                // WriteThrough and the explicit flush push the bytes to disk before the rename.
                using (var stream = new FileStream(
                    temporal,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    FileOptions.WriteThrough))
                {
                    stream.Write(json);
                    stream.Flush(flushToDisk: true);
                }

                _persistenceHooks.BeforeSessionReplace?.Invoke();
                // With overwrite, the rename replaces an existing session file in a single step.
                File.Move(temporal, _sessionPath, overwrite: true);
            }
            finally
            {
                // The temp file survives only when something before or during the move threw; it
                // is removed here, and errors doing so are ignored.
                try { if (File.Exists(temporal)) File.Delete(temporal); }
                catch { }
            }
        }

        /// <summary>
        /// FileExistsStrict throws for errors other than not-found, such as access denied; those
        /// count as invalidated, so an uncertain marker state blocks restore.
        /// </summary>
        private bool SessionIsInvalidatedUnsafe()
        {
            try { return FileExistsStrict(_sessionInvalidationPath); }
            catch { return true; }
        }

        /// <summary>
        /// Does nothing if a marker already exists; otherwise writes it to a temp file and moves it
        /// into place the same way as the session file.
        /// </summary>
        private void WriteSessionInvalidationMarkerUnsafe()
        {
            if (FileExistsStrict(_sessionInvalidationPath))
                return;
            _persistenceHooks.BeforeInvalidationWrite?.Invoke();
            string? directory = Path.GetDirectoryName(_sessionInvalidationPath);
            if (directory is null)
                throw new IOException("The authentication invalidation path has no parent directory.");
            Directory.CreateDirectory(directory);
            string temporal = Path.Combine(
                directory,
                ".auth-session-invalidation." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                byte[] marker = Encoding.UTF8.GetBytes(SessionInvalidationMarker);
                using (var stream = new FileStream(
                    temporal,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    FileOptions.WriteThrough))
                {
                    stream.Write(marker);
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temporal, _sessionInvalidationPath, overwrite: true);
            }
            finally
            {
                try { if (File.Exists(temporal)) File.Delete(temporal); }
                catch { }
            }
        }

        /// <summary>
        /// Deletes the marker and checks that it is really gone, throwing if it remains, so a save
        /// never reports success while restore is still blocked.
        /// </summary>
        private void RemoveSessionInvalidationMarkerUnsafe()
        {
            if (!FileExistsStrict(_sessionInvalidationPath))
                return;
            _persistenceHooks.BeforeInvalidationDelete?.Invoke();
            File.Delete(_sessionInvalidationPath);
            if (FileExistsStrict(_sessionInvalidationPath))
                throw new IOException("The authentication invalidation marker could not be removed.");
        }

        /// <summary>
        /// Same delete-then-verify pattern for the session file: throws if the file still exists
        /// afterwards.
        /// </summary>
        private void DeleteSessionRequiredUnsafe()
        {
            if (!FileExistsStrict(_sessionPath))
                return;
            _persistenceHooks.BeforeSessionDelete?.Invoke();
            File.Delete(_sessionPath);
            if (FileExistsStrict(_sessionPath))
                throw new IOException("The authentication session could not be removed.");
        }

        private void TryDeleteSessionBestEffortUnsafe()
        {
            try
            {
                DeleteSessionRequiredUnsafe();
            }
            catch { }
        }

        /// <summary>
        /// File.Exists reports false for any error; this reports false only for a missing file or
        /// directory and lets other errors, such as access denied, propagate.
        /// </summary>
        private static bool FileExistsStrict(string path)
        {
            try
            {
                File.GetAttributes(path);
                return true;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        /// <summary>
        /// Page delivery must not mask the sign-in outcome. Failures are logged by exception type
        /// name only, and the response is aborted.
        /// </summary>
        private static async Task TryRespondAsync(
            HttpListenerContext context,
            BrowserResultKind kind,
            string title,
            string message)
        {
            try
            {
                await RespondAsync(context, kind, title, message);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[Melsavio] OAuth callback page delivery failed: " + ex.GetType().Name);
                try { context.Response.Abort(); }
                catch { }
            }
        }

        internal enum BrowserResultKind { Success, Cancel }

        /// <summary>
        /// Fills the template with the colors and icon for the result kind, the localized title,
        /// message and return hint, and the logo. It then sends the page as one non-cached response
        /// and closes it.
        /// </summary>
        internal static async Task RespondAsync(
            HttpListenerContext ctx,
            BrowserResultKind kind,
            string title,
            string message)
        {
            // Success gets the green check and cancel the grey cross.
            var (accent, ringBg, ringBorder, markPath) = kind == BrowserResultKind.Success
                ? ("#34d399", "rgba(52,211,153,0.10)", "rgba(52,211,153,0.30)",
                   "<path class=\"stroke mark\" d=\"M15 27l7 7 15-16\"/>")
                : ("#8a97a6", "rgba(138,151,166,0.10)", "rgba(138,151,166,0.28)",
                   "<path class=\"stroke mark\" d=\"M18 18l16 16M34 18L18 34\"/>");

            string icon =
                "<svg viewBox=\"0 0 52 52\"><circle class=\"stroke ring\" cx=\"26\" cy=\"26\" r=\"23\"/>" +
                markPath + "</svg>";

            // Only the translated text is HTML-encoded; colors, icon and logo are fixed markup
            // inserted as they are. Replace substitutes every occurrence, so %TITLE% fills both
            // the page title and the heading.
            string html = HtmlTemplate
                .Replace("%LANG%", LocalizationService.Instance.Language)
                .Replace("%RETURN%", WebUtility.HtmlEncode(LocalizationService.Instance.Translate("You can close this tab and return to Melsavio.")))
                .Replace("%ACCENT%", accent)
                .Replace("%RINGBG%", ringBg)
                .Replace("%RINGBORDER%", ringBorder)
                .Replace("%ICON%", icon)
                .Replace("%LOGO%", LogoSvg())
                .Replace("%TITLE%", WebUtility.HtmlEncode(LocalizationService.Instance.Translate(title)))
                .Replace("%MESSAGE%", WebUtility.HtmlEncode(LocalizationService.Instance.Translate(message)));

            var buf = Encoding.UTF8.GetBytes(html);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.ContentEncoding = Encoding.UTF8;
            ctx.Response.Headers[HttpResponseHeader.CacheControl] = "no-store, max-age=0";
            ctx.Response.Headers[HttpResponseHeader.Pragma] = "no-cache";
            ctx.Response.KeepAlive = false;
            // Set from the UTF-8 byte count, not the string length, so non-ASCII translations
            // still match the body sent.
            ctx.Response.ContentLength64 = buf.Length;
            await ctx.Response.OutputStream.WriteAsync(buf).ConfigureAwait(false);
            await ctx.Response.OutputStream.FlushAsync().ConfigureAwait(false);
            ctx.Response.Close();
        }

        /// <summary>
        /// Filled on the first call, either from the resource or from the inline fallback, and
        /// reused afterwards.
        /// </summary>
        private static string? _logoSvg;
        private const string LogoManifestResourceName = "Melsavio.Branding.LogoText.svg";

        /// <summary>
        /// Loads the embedded wordmark and strips width and height from its opening svg tag, so the
        /// page's .brand svg rule (height 26px, width auto) sizes it. If the resource is missing or
        /// can't be read, an inline SVG is cached instead.
        /// </summary>
        private static string LogoSvg()
        {
            if (_logoSvg != null) return _logoSvg;
            try
            {
                using var stream = typeof(FirebaseAuthService).Assembly.GetManifestResourceStream(LogoManifestResourceName)
                    ?? throw new InvalidOperationException("The embedded Melsavio wordmark is missing.");
                using var reader = new StreamReader(stream);
                // The outer pattern matches only the opening <svg ...> tag, and the inner one
                // removes its width and height attributes. For example, <svg width="360"
                // height="72" viewBox="..."> becomes <svg viewBox="...">.
                _logoSvg = System.Text.RegularExpressions.Regex.Replace(
                    reader.ReadToEnd(),
                    @"<svg\b[^>]*>",
                    match => System.Text.RegularExpressions.Regex.Replace(match.Value, @"\s(?:width|height)=""[^""]*""", string.Empty),
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch
            {
                _logoSvg = "<svg viewBox=\"0 0 360 72\" role=\"img\" aria-label=\"Melsavio\">\r\n<path d=\"M86 14L18 59c8-3 23-9 31-10 5-1 7-4 5-8H25L86 14Z\" fill=\"#7BC4F2\"/>\r\n<text x=\"104\" y=\"51\" fill=\"#7BC4F2\" font-family=\"Segoe UI,Arial,sans-serif\" font-size=\"42\" font-weight=\"650\">Melsavio</text>\r\n</svg>";
            }
            return _logoSvg;
        }

        /// <summary>
        /// RespondAsync fills %LANG%, %TITLE%, %MESSAGE%, %RETURN%, %ICON%, %LOGO%, %ACCENT%,
        /// %RINGBG% and %RINGBORDER%; the page contains no script.
        /// </summary>
        private const string HtmlTemplate = @"<!DOCTYPE html>
<html lang=""%LANG%"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>%TITLE% (Melsavio)</title>
<style>
  *{ box-sizing:border-box; }
  html,body{ height:100%; margin:0; }
  body{
    background: radial-gradient(1100px 560px at 50% -12%, #16212c 0%, rgba(11,15,20,0) 62%), #0b0f14;
    color:#f2f5f8; -webkit-font-smoothing:antialiased;
    font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Inter,Roboto,Helvetica,Arial,sans-serif;
    display:flex; align-items:center; justify-content:center; min-height:100vh; padding:24px;
  }
  .card{
    width:100%; max-width:452px; background:#141a21; border:1px solid #242c36;
    border-radius:22px; padding:46px 44px 34px; text-align:center;
    box-shadow:0 26px 72px rgba(0,0,0,0.55); animation:rise .55s cubic-bezier(.2,.7,.2,1) both;
  }
  @keyframes rise{ from{ opacity:0; transform:translateY(14px) scale(.975); } to{ opacity:1; transform:none; } }
  .badge{
    width:86px; height:86px; margin:0 auto 24px; border-radius:50%;
    display:flex; align-items:center; justify-content:center;
    background:%RINGBG%; box-shadow:0 0 0 1px %RINGBORDER% inset;
  }
  .badge svg{ width:42px; height:42px; }
  .stroke{ fill:none; stroke:%ACCENT%; stroke-width:3.4; stroke-linecap:round; stroke-linejoin:round; }
  .ring{ stroke-dasharray:150; stroke-dashoffset:150; animation:draw .6s .1s ease forwards; }
  .mark{ stroke-dasharray:70; stroke-dashoffset:70; animation:draw .45s .5s ease forwards; }
  @keyframes draw{ to{ stroke-dashoffset:0; } }
  h1{ font-size:24px; font-weight:600; letter-spacing:-.01em; margin:0 0 10px; }
  p{ color:#95a1b0; font-size:15px; line-height:1.6; margin:0 auto; max-width:344px; }
  .hint{ color:#5d6a78; font-size:13px; margin-top:22px; }
  .brand{
    margin-top:32px; padding-top:22px; border-top:1px solid #1e2630;
    display:flex; align-items:center; justify-content:center;
  }
  .brand svg{ height:26px; width:auto; opacity:.92; display:block; }
</style>
</head>
<body>
  <div class=""card"">
    <div class=""badge"">%ICON%</div>
    <h1>%TITLE%</h1>
    <p>%MESSAGE%</p>
    <div class=""hint"">%RETURN%</div>
    <div class=""brand"">%LOGO%</div>
  </div>
</body>
</html>";

        private static byte[] RandomBytes(int n)
        {
            var b = new byte[n];
            // Cryptographic random source for the PKCE verifier and the state value.
            RandomNumberGenerator.Fill(b);
            return b;
        }

        /// <summary>
        /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
        /// dropped. For example, 16 bytes give 24 base64 characters ending "==", so 22 after
        /// trimming.
        /// </summary>
        private static string Base64Url(byte[] b)
            => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Form fields for the authorization-code exchange, including the configured client secret
        /// and the PKCE verifier.
        /// </summary>
        internal static Dictionary<string, string> CreateGoogleTokenRequest(
            AuthConfig config,
            string code,
            string redirectUri,
            string verifier)
        {
            ArgumentNullException.ThrowIfNull(config);
            return new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = config.GoogleClientId,
                ["client_secret"] = config.GoogleClientSecret,
                ["redirect_uri"] = redirectUri,
                ["grant_type"] = "authorization_code",
                ["code_verifier"] = verifier
            };
        }

        /// <summary>
        /// A reply whose scope is absent or not a string is accepted. Otherwise every
        /// space-separated scope must be openid, email or the userinfo.email URL; for example,
        /// "openid email profile" throws on "profile".
        /// </summary>
        internal static void EnsureGoogleTokenResponseUsesMinimalScopes(JsonElement response)
        {
            if (!response.TryGetProperty("scope", out var scopeElement)
                || scopeElement.ValueKind != JsonValueKind.String)
            {
                return;
            }

            var scopes = (scopeElement.GetString() ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var scope in scopes)
            {
                if (!string.Equals(scope, "openid", StringComparison.Ordinal)
                    && !string.Equals(scope, "email", StringComparison.Ordinal)
                    && !string.Equals(scope, "https://www.googleapis.com/auth/userinfo.email", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Google returned profile access that Melsavio does not accept. Sign-in was stopped before Firebase received it.");
                }
            }
        }

        /// <summary>
        /// Decodes the id_token payload without checking its signature and throws if any name,
        /// username, profile link or picture claim is present. Structural faults throw "invalid
        /// identity token". The catch rethrows its own InvalidOperationException unchanged and
        /// wraps format and JSON errors in one.
        /// </summary>
        internal static void AssertGoogleIdTokenContainsNoProfileIdentity(string idToken)
        {
            string[] segments = (idToken ?? string.Empty).Split('.');
            if (segments.Length != 3 || segments[1].Length == 0 || segments[1].Length > 32_768)
                throw new InvalidOperationException("Google returned an invalid identity token.");

            try
            {
                string payload = segments[1].Replace('-', '+').Replace('_', '/');
                string padded = (payload.Length % 4) switch
                {
                    0 => string.Empty,
                    2 => "==",
                    3 => "=",
                    _ => throw new FormatException("Invalid base64url payload.")
                };
                byte[] json = Convert.FromBase64String(payload + padded);
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    throw new FormatException("Invalid JWT payload.");

                foreach (string property in new[]
                {
                    "name",
                    "given_name",
                    "family_name",
                    "middle_name",
                    "nickname",
                    "preferred_username",
                    "profile",
                    "picture"
                })
                {
                    if (document.RootElement.TryGetProperty(property, out _))
                    {
                        throw new InvalidOperationException(
                            "Google returned profile identity that Melsavio does not accept. Sign-in was stopped before Firebase received it.");
                    }
                }
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex) when (ex is FormatException or JsonException)
            {
                throw new InvalidOperationException("Google returned an invalid identity token.", ex);
            }
        }

        /// <summary>
        /// Binding loopback port 0 makes the OS assign a free port, which is read and released for
        /// HttpListener to bind.
        /// </summary>
        private static int GetFreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Passed to both Protect and Unprotect. Data saved with other bytes can't be unprotected,
        /// so changing this value makes existing session files unreadable as envelopes.
        /// </summary>
        private static readonly byte[] SessionEntropy =
            Encoding.UTF8.GetBytes("Melsavio.FirebaseAuthSession.v1");
        /// <summary>
        /// On-disk wrapper: Version selects the format, and ProtectedData is the base64 of the
        /// encrypted AuthUser JSON.
        /// </summary>
        private sealed class AuthSessionEnvelope
        {
            public int Version { get; set; }
            public string ProtectedData { get; set; } = string.Empty;
        }
    }
}
