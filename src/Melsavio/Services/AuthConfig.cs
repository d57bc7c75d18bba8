/*
 * Holds the Firebase, Google OAuth and endpoint settings, filled once by Load from a JSON file
 * beside the executable, with the public Google endpoint bases as defaults. The Has and Is
 * properties let callers check which sign-in paths have enough settings to run. EffectiveProjectId
 * falls back to deriving the project id from the realtime database host when none is set.
 */
using System.IO;
using System.Text.Json;

namespace Melsavio.Services;

public class AuthConfig
{
    public string FirebaseApiKey { get; set; } = "";

    public string GoogleClientId { get; set; } = "";

    public string GoogleClientSecret { get; set; } = "";

    public string RtdbUrl { get; set; } = "";

    public string ProjectId { get; set; } = "";

    public string StorageBucket { get; set; } = "";

    public string DiscordFeedbackUrl { get; set; } = "";

    public string IdentityToolkitBaseUrl { get; set; } = "https://identitytoolkit.googleapis.com/v1";

    public string SecureTokenBaseUrl { get; set; } = "https://securetoken.googleapis.com/v1";

    public string FirestoreBaseUrl { get; set; } = "https://firestore.googleapis.com/v1";

    public string GoogleAuthorizationUrl { get; set; } = "https://accounts.google.com/o/oauth2/v2/auth";

    public string GoogleTokenUrl { get; set; } = "https://oauth2.googleapis.com/token";

    /// <summary>
    /// Whitespace-only values count as missing here and in the Google check.
    /// </summary>
    public bool HasFirebaseAuthConfig =>
        !string.IsNullOrWhiteSpace(FirebaseApiKey);

    /// <summary>
    /// Google sign-in is usable only when the Firebase key and both OAuth client values are
    /// present.
    /// </summary>
    public bool HasGoogleAuthConfig =>
        HasFirebaseAuthConfig &&
        !string.IsNullOrWhiteSpace(GoogleClientId) &&
        !string.IsNullOrWhiteSpace(GoogleClientSecret);

    public bool IsConfigured => HasFirebaseAuthConfig;

    /// <summary>
    /// An explicit ProjectId wins and is trimmed. Otherwise a host such as
    /// myapp-default-rtdb.firebaseio.com yields myapp, matched case-insensitively. A host in any
    /// other form, or an unparsable URL, yields an empty string.
    /// </summary>
    public string EffectiveProjectId
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(ProjectId))
                return ProjectId.Trim();

            try
            {
                if (Uri.TryCreate(RtdbUrl, UriKind.Absolute, out var uri))
                {
                    var host = uri.Host;
                    if (host.EndsWith("-default-rtdb.firebaseio.com", StringComparison.OrdinalIgnoreCase))
                    {
                        return host[..^"-default-rtdb.firebaseio.com".Length];
                    }
                }
            }
            catch { }

            return string.Empty;
        }
    }

    /// <summary>
    /// A missing file, any read or parse failure, or a JSON null all produce a default instance, so
    /// callers never receive null. Property names are matched case-insensitively.
    /// </summary>
    public static AuthConfig Load()
    {
        try
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, "firebase.config.json");
            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                return JsonSerializer.Deserialize<AuthConfig>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new AuthConfig();
            }
        }
        catch { }

        return new AuthConfig();
    }
}
