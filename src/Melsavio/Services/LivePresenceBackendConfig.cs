using System;
using System.IO;
using System.Text.Json;

namespace Melsavio.Services;

/// <summary>
/// Endpoints of Melsavio's own backend: the live-presence API and the payments/career API
/// that <see cref="MelsavioBackendClient"/> posts to, plus the public client key sent with
/// every request. Read from <c>backend.config.json</c> beside the executable.
/// </summary>
public sealed class LivePresenceBackendConfig
{
    internal const string FileName = "backend.config.json";

    public string LivePresenceApiUrl { get; set; } = "";

    public string PaymentApiUrl { get; set; } = "";

    public string PublicApiKey { get; set; } = "";

    /// <summary>The live-presence API as an absolute base address ending in '/', or null.</summary>
    public Uri? BaseUri => ToBaseUri(LivePresenceApiUrl);

    /// <summary>The packaged file, then any developer overrides from the environment.</summary>
    public static LivePresenceBackendConfig Load()
    {
        var config = LoadPackaged();
        config.LivePresenceApiUrl = Override("MELSAVIO_LIVE_PRESENCE_API_URL", config.LivePresenceApiUrl);
        config.PaymentApiUrl = Override("MELSAVIO_PAYMENT_API_URL", config.PaymentApiUrl);
        config.PublicApiKey = Override("MELSAVIO_PUBLIC_API_KEY", config.PublicApiKey);
        return config;
    }

    /// <summary>Only the configuration file that ships beside the executable.</summary>
    public static LivePresenceBackendConfig LoadPackaged()
    {
        try
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, FileName);
            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                return JsonSerializer.Deserialize<LivePresenceBackendConfig>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new LivePresenceBackendConfig();
            }
        }
        catch { }

        return new LivePresenceBackendConfig();
    }

    internal static Uri? ToBaseUri(string? url)
    {
        var trimmed = url?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(trimmed)
            || !Uri.TryCreate(trimmed + "/", UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return null;
        return uri;
    }

    private static string Override(string variable, string value)
    {
        var fromEnvironment = Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrWhiteSpace(fromEnvironment) ? value : fromEnvironment.Trim();
    }
}
