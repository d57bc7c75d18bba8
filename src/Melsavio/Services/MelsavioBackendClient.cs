/*
 * Every call goes through SendAsync. It resolves the path against the base address and serializes
 * the body once with web JSON defaults. It attaches the token and client key to each request, and
 * after a 401 it retries once with a forcibly refreshed token. PostAsync deserializes the reply
 * text and PostForBytesAsync returns raw bytes; both dispose the response they receive. Failed
 * replies are read and turned into an exception by CreateException, which accepts a nested or a
 * flat error shape. Without an absolute base address, IsConfigured is false and every send throws
 * before any network use.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio.Services;

/// <summary>
/// Posts JSON to Melsavio's backend (career authority, profile, backup, analytics, catalog)
/// with the signed-in user's Firebase ID token and the public client key.
/// Non-success replies become <see cref="MelsavioBackendException"/>.
/// </summary>
public sealed class MelsavioBackendClient : IMelsavioBackendClient
{
    private const string ClientKeyHeader = "X-Melsavio-Client-Key";

    /// <summary>
    /// Web defaults mean camelCase names for outgoing bodies and case-insensitive property matching
    /// when replies are read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpFactory;
    private readonly IAuthService _auth;
    private readonly Uri? _baseUri;
    private readonly string _publicApiKey;

    public MelsavioBackendClient(IHttpClientFactory httpFactory, IAuthService auth)
        : this(httpFactory, auth, LivePresenceBackendConfig.Load())
    {
    }

    /// <summary>
    /// Feeds the loaded configuration's payment API address and key into the main constructor on
    /// behalf of the public two-argument constructor.
    /// </summary>
    private MelsavioBackendClient(IHttpClientFactory httpFactory, IAuthService auth, LivePresenceBackendConfig config)
        : this(httpFactory, auth, LivePresenceBackendConfig.ToBaseUri(config.PaymentApiUrl), config.PublicApiKey)
    {
    }

    public MelsavioBackendClient(IHttpClientFactory httpFactory, IAuthService auth, Uri? baseUri, string? publicApiKey)
    {
        _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        // A null or relative base leaves the client unconfigured. An absolute one goes through
        // ToBaseUri again, so both constructors end with the same form.
        _baseUri = baseUri is { IsAbsoluteUri: true } ? LivePresenceBackendConfig.ToBaseUri(baseUri.AbsoluteUri) : null;
        // Null or blank keys become empty, which CreateRequest reads as no client key header to
        // send.
        _publicApiKey = publicApiKey?.Trim() ?? string.Empty;
    }

    public bool IsConfigured => _baseUri is not null;

    public async Task<TResponse?> PostAsync<TResponse>(string relativePath, object body, CancellationToken ct = default)
    {
        // The using disposes the successful response that SendAsync hands over once its body has
        // been read.
        using var response = await SendAsync(relativePath, body, ct).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // An empty or whitespace body yields default, which is null for reference types, instead
        // of a parse error.
        if (string.IsNullOrWhiteSpace(json))
            return default;
        return JsonSerializer.Deserialize<TResponse>(json, JsonOptions);
    }

    public async Task<byte[]> PostForBytesAsync(string relativePath, object body, CancellationToken ct = default)
    {
        using var response = await SendAsync(relativePath, body, ct).ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(string relativePath, object body, CancellationToken ct)
    {
        // Checked per call rather than in the constructor, so an unconfigured client can still be
        // built and report IsConfigured.
        var baseUri = _baseUri ?? throw new InvalidOperationException(
            "The Melsavio backend isn't configured in this build.");
        // The leading slash is trimmed because a rooted relative path would replace the base
        // address's path rather than extend it. A null path resolves to the base itself.
        var uri = new Uri(baseUri, (relativePath ?? string.Empty).TrimStart('/'));
        var json = JsonSerializer.Serialize(body, JsonOptions);
        var http = _httpFactory.CreateClient();

        var token = await _auth.GetAuthenticationTokenAsync(forceRefresh: false, ct).ConfigureAwait(false);
        // A new request message is built for each send because an HttpRequestMessage cannot be
        // sent twice; the serialized JSON string is reused.
        var response = await http.SendAsync(CreateRequest(uri, json, token), ct).ConfigureAwait(false);
        // Only one refresh-and-retry happens. A second 401 falls through to the error path below
        // like any other failure.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // One retry with a freshly refreshed ID token.
            response.Dispose();
            token = await _auth.GetAuthenticationTokenAsync(forceRefresh: true, ct).ConfigureAwait(false);
            response = await http.SendAsync(CreateRequest(uri, json, token), ct).ConfigureAwait(false);
        }

        // On success the caller takes ownership of the undisposed response.
        if (response.IsSuccessStatusCode)
            return response;

        using (response)
        {
            // The body is read before disposal so the server's code and message can reach the
            // exception.
            var errorBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw CreateException(response.StatusCode, errorBody);
        }
    }

    private HttpRequestMessage CreateRequest(Uri uri, string json, string? token)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (!string.IsNullOrWhiteSpace(_publicApiKey))
            request.Headers.TryAddWithoutValidation(ClientKeyHeader, _publicApiKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return request;
    }

    /// <summary>
    /// Error replies are <c>{"error":{"code","message","details"}}</c> or the same keys at the
    /// top level; without a details object the error object itself serves as details.
    /// </summary>
    internal static MelsavioBackendException CreateException(HttpStatusCode status, string? body)
    {
        var code = string.Empty;
        string? message = null;
        var details = default(JsonElement);
        try
        {
            if (!string.IsNullOrWhiteSpace(body))
            {
                // The document is disposed when this block ends, which is why the chosen elements
                // are cloned below.
                using var document = JsonDocument.Parse(body);
                var error = document.RootElement;
                // Example: {"error":{"code":"quota","message":"Too many"}} switches to the inner
                // object, while a flat {"code":"quota"} keeps the root. An array or scalar root is
                // left alone and yields nothing.
                if (error.ValueKind == JsonValueKind.Object
                    && error.TryGetProperty("error", out var nested)
                    && nested.ValueKind == JsonValueKind.Object)
                    error = nested;
                if (error.ValueKind == JsonValueKind.Object)
                {
                    // Clone detaches the element so details outlive the document. Without a
                    // details object, the whole error object is kept as details.
                    details = error.TryGetProperty("details", out var detailObject)
                        && detailObject.ValueKind == JsonValueKind.Object
                            ? detailObject.Clone()
                            : error.Clone();
                    // The error object's own string code wins. The details object is consulted
                    // only when that code is missing or not a string.
                    if (error.TryGetProperty("code", out var codeValue) && codeValue.ValueKind == JsonValueKind.String)
                        code = codeValue.GetString() ?? string.Empty;
                    else if (details.TryGetProperty("code", out codeValue) && codeValue.ValueKind == JsonValueKind.String)
                        code = codeValue.GetString() ?? string.Empty;
                    if (error.TryGetProperty("message", out var messageValue) && messageValue.ValueKind == JsonValueKind.String)
                        message = messageValue.GetString();
                }
            }
        }
        catch (JsonException)
        {
        }

        // A blank, absent or unparsable message falls back to generic text with the numeric
        // status. For example, a 503 with an HTML body gives "...the request (503)." and an empty
        // code.
        if (string.IsNullOrWhiteSpace(message))
            message = $"Melsavio's server could not complete the request ({(int)status}).";
        return new MelsavioBackendException(status, message.Trim(), code, details);
    }
}
