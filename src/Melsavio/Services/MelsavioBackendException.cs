using System;
using System.Net;
using System.Text.Json;

namespace Melsavio.Services;

/// <summary>
/// A non-success reply from the Melsavio backend: the HTTP status, the server's stable
/// error code and the structured details that came with it.
/// </summary>
public sealed class MelsavioBackendException : InvalidOperationException
{
    public MelsavioBackendException(
        HttpStatusCode statusCode,
        string message,
        string code,
        JsonElement details,
        Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        Code = code?.Trim() ?? string.Empty;
        ResponseDetails = details;
    }

    public HttpStatusCode StatusCode { get; }

    /// <summary>Stable server-owned error code, empty when the reply carried none.</summary>
    public string Code { get; }

    /// <summary>The error details object of the reply (undefined when there was none).</summary>
    public JsonElement ResponseDetails { get; }

    public bool HasCode(string code) =>
        string.Equals(Code, code, StringComparison.Ordinal);

    public string? DetailString(string key) =>
        TryGetDetail(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    public bool? DetailBoolean(string key) =>
        TryGetDetail(key, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    private bool TryGetDetail(string key, out JsonElement value)
    {
        value = default;
        return ResponseDetails.ValueKind == JsonValueKind.Object
            && ResponseDetails.TryGetProperty(key, out value);
    }
}
