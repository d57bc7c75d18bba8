/*
 * Answers per-CID online checks from a set of CIDs read from the pilots array of the VATSIM data
 * feed. The feed is fetched again at most once per cache lifetime. A one-slot semaphore serializes
 * callers: the first one to find the cache stale downloads the feed, and the others wait and then
 * read the new set. TryParseCid validates both the CIDs callers pass and string values found in
 * the feed.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio.Services;

/// <summary>
/// Whether a VATSIM pilot is connected, read from the public VATSIM data feed (the network
/// refreshes it about every 15 seconds). One shared instance caches the feed for every caller.
/// The feed address can be pointed elsewhere with <c>MELSAVIO_VATSIM_DATA_URL</c>.
/// </summary>
public sealed class VatsimStatusService : IVatsimStatusService
{
    public const string DefaultDataUrl = "https://data.vatsim.net/v3/vatsim-data.json";
    internal const string DataUrlVariable = "MELSAVIO_VATSIM_DATA_URL";
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(15);

    public static VatsimStatusService Shared { get; } = new();

    private readonly HttpClient _http;
    private readonly Uri _dataUri;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private System.Collections.Generic.HashSet<int> _onlineCids = new();
    /// <summary>
    /// MinValue makes the first call always fetch.
    /// </summary>
    private DateTime _fetchedUtc = DateTime.MinValue;

    public VatsimStatusService(HttpMessageHandler? handler = null, string? dataUrl = null)
    {
        // An injected handler is not disposed with the client, so ownership stays with the caller.
        _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.Timeout = TimeSpan.FromSeconds(15);
        var configured = dataUrl ?? Environment.GetEnvironmentVariable(DataUrlVariable);
        // A whitespace-only setting falls back to the default address, but a malformed one makes
        // the Uri constructor throw here.
        _dataUri = new Uri(string.IsNullOrWhiteSpace(configured) ? DefaultDataUrl : configured.Trim());
    }

    /// <summary>A VATSIM CID is a positive whole number.</summary>
    public static bool TryParseCid(string? value, out int cid)
    {
        cid = 0;
        var text = value?.Trim() ?? string.Empty;
        // A limit of nine digits keeps the value within int, and NumberStyles.None rejects signs
        // and separators. For example, "0" parses but fails cid > 0, while "-5" and "1,234" fail
        // to parse.
        return text.Length is > 0 and <= 9
               && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out cid)
               && cid > 0;
    }

    public async Task<bool> IsPilotOnlineAsync(string cid, CancellationToken cancellationToken)
    {
        // An invalid CID answers false without touching the feed or the gate.
        if (!TryParseCid(cid, out var id)) return false;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (DateTime.UtcNow - _fetchedUtc >= CacheLifetime)
            {
                // If the fetch throws, the old set and timestamp stay, so the next call tries
                // again at once.
                _onlineCids = await FetchOnlinePilotsAsync(cancellationToken);
                _fetchedUtc = DateTime.UtcNow;
            }
            return _onlineCids.Contains(id);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<System.Collections.Generic.HashSet<int>> FetchOnlinePilotsAsync(CancellationToken ct)
    {
        // ResponseHeadersRead returns once the headers arrive, so the JSON is parsed from the
        // stream instead of a fully buffered body.
        using var response = await _http.GetAsync(_dataUri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        var cids = new System.Collections.Generic.HashSet<int>();
        if (document.RootElement.TryGetProperty("pilots", out var pilots) && pilots.ValueKind == JsonValueKind.Array)
        {
            foreach (var pilot in pilots.EnumerateArray())
            {
                if (!pilot.TryGetProperty("cid", out var value)) continue;
                // A cid can be a number or a numeric string. Entries without a usable cid are
                // skipped, and a missing pilots array yields an empty set.
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
                    cids.Add(number);
                else if (value.ValueKind == JsonValueKind.String && TryParseCid(value.GetString(), out number))
                    cids.Add(number);
            }
        }
        return cids;
    }
}
