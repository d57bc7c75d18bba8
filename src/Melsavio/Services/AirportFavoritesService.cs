/*
 * Keeps each signed-in account's favorite airport codes in a local cache and syncs them with a
 * per-account Firestore document over REST. Local reads go through GetOrClaimLocalState, which
 * normalizes stored codes and, for the first account seen, claims the old uid-less favorites file.
 * SaveAsync writes locally with a pending flag and then uploads. RefreshAsync either uploads
 * pending edits or replaces the cache with the cloud copy. Cache access is serialized by a lock
 * and cloud I/O by a semaphore, and `_refreshedUids` records which accounts this instance has
 * already reconciled.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Melsavio.Models;

namespace Melsavio.Services;

public sealed class AirportFavoritesService : IAirportFavoritesService
{
    /// <summary>
    /// Applied after sorting, so of 25 valid codes only the first 20 in case-insensitive
    /// alphabetical order are kept.
    /// </summary>
    internal const int MaxFavoriteAirports = 20;
    /// <summary>
    /// Stored in the same dictionary as the uid entries; once present, the legacy file is never
    /// read again.
    /// </summary>
    private const string LegacyMigrationMarkerKey = "__legacy-airport-favorites:v1";
    private static readonly string LegacyFavoritesPath = Path.Combine(AppPaths.Root, "airport-favorites.json");

    /// <summary>
    /// Guards every cache read-modify-write; because Monitor locks are reentrant,
    /// GetOrClaimLocalState can call WriteCache while holding it.
    /// </summary>
    private readonly object _cacheStateGate = new();
    private readonly IAuthService _auth;
    private readonly IHttpClientFactory _httpFactory;
    private readonly AuthConfig _config;
    private readonly IAirportFavoritesCacheStore _cache;
    /// <summary>
    /// Serializes all cloud work from RefreshAsync and SaveAsync; a semaphore is used because the
    /// critical sections await.
    /// </summary>
    private readonly SemaphoreSlim _cloudGate = new(1, 1);
    /// <summary>
    /// Only touched while `_cloudGate` is held; an entry lets RefreshAsync skip the network when
    /// nothing is pending.
    /// </summary>
    private readonly HashSet<string> _refreshedUids = new(StringComparer.Ordinal);

    public AirportFavoritesService(IAuthService auth, IHttpClientFactory httpFactory) : this(auth, httpFactory, AuthConfig.Load(), new PersistedAirportFavoritesCacheStore())
    {
    }

    internal AirportFavoritesService(IAuthService auth, IHttpClientFactory httpFactory, AuthConfig config, IAirportFavoritesCacheStore cache)
    {
        _auth = auth;
        _httpFactory = httpFactory;
        _config = config;
        _cache = cache;
    }

    /// <summary>Validated per-account chrome state. Never a shared anonymous cache.</summary>
    public IReadOnlyList<string> GetCachedFavorites()
    {
        // Without a uid no cache entry is touched; with one, this call may claim the legacy file
        // and write to the store.
        var uid = _auth.CurrentUser?.Uid;
        return string.IsNullOrWhiteSpace(uid)
            ? Array.Empty<string>()
            : GetOrClaimLocalState(uid).AirportCodes.ToList();
    }

    /// <summary>Returns Firestore truth; without a configured project, returns the account-scoped cache.</summary>
    public async Task<IReadOnlyList<string>> RefreshAsync(CancellationToken ct = default)
    {
        // Capture once; never mutate. A concurrent SignOut/account switch cannot
        // change `account.Uid` mid-flight to another account's data.
        var account = await RequireAccountAsync(ct).ConfigureAwait(false);

        // With no project configured the gate is skipped and only the local state is returned.
        if (string.IsNullOrWhiteSpace(_config.EffectiveProjectId))
            return GetOrClaimLocalState(account.Uid).AirportCodes.ToList();

        await _cloudGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The account may have changed while this call waited on the gate.
            EnsureSameAccount(account.Uid);
            var state = GetOrClaimLocalState(account.Uid);
            // Fast path: already reconciled this session and no local edits waiting.
            if (_refreshedUids.Contains(account.Uid) && !state.CloudSyncPending)
                return state.AirportCodes.ToList();
            // Pending local edits win over the cloud copy, so they are uploaded instead of
            // fetched.
            if (state.CloudSyncPending)
            {
                await UploadLatestAsync(account.Uid, ct).ConfigureAwait(false);
                _refreshedUids.Add(account.Uid);
                return GetOrClaimLocalState(account.Uid).AirportCodes.ToList();
            }

            // The factory runs once per attempt, so a retry after 401 builds a new request
            // carrying the new token.
            using var response = await SendWithAuthRetryAsync(account.Uid, token => new HttpRequestMessage(HttpMethod.Get, DocumentUrl(account.Uid))
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
            }, ct).ConfigureAwait(false);

            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Yields null for 404 and throws for any other non-OK status.
            var parsed = ParseFirestoreResponse(response.StatusCode, json);

            // Cold account: nothing stored yet. Seed with whatever this machine
            // had (legacy file or account cache) so existing users aren't blanked.
            if (parsed is null)
            {
                await UploadLatestAsync(account.Uid, ct).ConfigureAwait(false);
                _refreshedUids.Add(account.Uid);
                return GetOrClaimLocalState(account.Uid).AirportCodes.ToList();
            }

            // A save made while this GET was in flight is authoritative. Do not
            // let the older response overwrite it or mark the new save as synced.
            if (GetOrClaimLocalState(account.Uid).CloudSyncPending)
            {
                await UploadLatestAsync(account.Uid, ct).ConfigureAwait(false);
                _refreshedUids.Add(account.Uid);
                return GetOrClaimLocalState(account.Uid).AirportCodes.ToList();
            }

            // Cloud is the truth. Replace the *local, account-scoped* cache so
            // removals/unpins propagate, rather than merging and resurrecting
            // entries the user deleted.
            WriteCache(account.Uid, parsed, cloudSyncPending: false);
            // Marked only after the cache write succeeds, since WriteCache throws on a failed
            // save.
            _refreshedUids.Add(account.Uid);
            return parsed;
        }
        finally
        {
            // Released in finally so a thrown upload or parse error cannot leave later calls
            // blocked.
            _cloudGate.Release();
        }
    }

    public async Task SaveAsync(IEnumerable<string> airportCodes, CancellationToken ct = default)
    {
        // Unlike RefreshAsync, this does not try to refresh the session first; a missing ID token
        // surfaces later from SendWithAuthRetryAsync.
        var account = _auth.CurrentUser;
        if (account is null || string.IsNullOrWhiteSpace(account.Uid))
            throw new InvalidOperationException("Sign in to sync airport favorites.");

        var normalized = NormalizeAirportCodes(airportCodes);

        // The local write comes first, so the edit is kept with its pending flag even when cloud
        // config is missing or the upload fails, and a later RefreshAsync will retry it.
        WriteCache(account.Uid, normalized, cloudSyncPending: true);
        if (string.IsNullOrWhiteSpace(_config.EffectiveProjectId))
            throw new InvalidOperationException("Cloud preferences are not configured in this build.");

        await _cloudGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rejects the upload if another account signed in while this call waited on the gate.
            EnsureSameAccount(account.Uid);
            await UploadLatestAsync(account.Uid, ct).ConfigureAwait(false);
            _refreshedUids.Add(account.Uid);
        }
        finally
        {
            _cloudGate.Release();
        }
    }

    // --- cache state ---

    /// <summary>
    /// Strict per-account state. A signed-in account only ever sees its own
    /// cached Firestore truth; there is no shared anonymous fallback.
    /// First run after upgrade migrates the legacy anonymous file into the
    /// first account to read it and writes a marker so that no later account
    /// on this machine claims the same pins.
    /// </summary>
    private AirportFavoritesCacheState GetOrClaimLocalState(string uid)
    {
        lock (_cacheStateGate)
        {
            // Stored codes that are not already normalized are rewritten and marked pending; for
            // example ["ksfo","KJFK"] normalizes to ["KJFK","KSFO"], so the sequences differ and
            // the entry is rewritten.
            if (_cache.TryGetValue(uid, out var perAccount))
            {
                var sourceCodes = perAccount.AirportCodes ?? new List<string>();
                var codes = NormalizeAirportCodes(sourceCodes);
                if (!sourceCodes.SequenceEqual(codes, StringComparer.Ordinal))
                {
                    WriteCache(uid, codes, cloudSyncPending: true);
                    return new AirportFavoritesCacheState
                    {
                        AirportCodes = codes,
                        CloudSyncPending = true
                    };
                }
                // Callers get a copy, so mutating the returned list cannot change the cached
                // instance.
                return Copy(perAccount);
            }

            var codesForState = new List<string>();
            // True when no marker exists yet, which makes this uid the one that claims the legacy
            // file and writes the marker.
            var markerWasWritten = !_cache.ContainsKey(LegacyMigrationMarkerKey);
            if (markerWasWritten) codesForState = ReadLegacyFavorites(); // one-time migration of the old uid-less file

            var migrated = new AirportFavoritesCacheState
            {
                AirportCodes = codesForState,
                CloudSyncPending = codesForState.Count > 0
            };

            var writes = new List<KeyValuePair<string, AirportFavoritesCacheState>>
            {
                new(uid, migrated)
            };
            if (markerWasWritten)
                // Marks the anonymous slot so only one account claims it. Only
                // the marker is written — never anonymous pin codes again.
                writes.Add(new(LegacyMigrationMarkerKey, new AirportFavoritesCacheState
                {
                    MigratedToUid = uid
                }));

            // The uid entry and the marker go in one SetRange call, so they are saved together.
            _cache.SetRange(writes);
            if (_cache.LastSaveFailed)
                throw new IOException("The local airport-favorites cache could not be saved.");

            return Copy(migrated);
        }
    }

    private List<string> ReadLegacyFavorites()
    {
        try
        {
            // A missing file, unreadable text or bad JSON all yield an empty list.
            return File.Exists(LegacyFavoritesPath)
                ? NormalizeAirportCodes(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(LegacyFavoritesPath)) ?? new())
                : new();
        }
        catch
        {
            return new();
        }
    }

    private void WriteCache(string uid, IEnumerable<string> codes, bool cloudSyncPending)
    {
        lock (_cacheStateGate)
        {
            // Codes are normalized again here, so every stored entry is normalized whatever the
            // caller passed.
            _cache[uid] = new AirportFavoritesCacheState
            {
                AirportCodes = NormalizeAirportCodes(codes),
                CloudSyncPending = cloudSyncPending
            };
            if (_cache.LastSaveFailed)
                throw new IOException("The local airport-favorites cache could not be saved.");
        }
    }

    private async Task UploadLatestAsync(string uid, CancellationToken ct)
    {
        // Reads the newest local state at send time, so edits saved before this point are
        // included.
        var state = GetOrClaimLocalState(uid);
        var uploadedCodes = NormalizeAirportCodes(state.AirportCodes);
        // Each field uses Firestore's typed value wrappers (stringValue, arrayValue).
        var document = new Dictionary<string, object?>
        {
            ["uid"] = new { stringValue = uid },
            ["favoriteAirportCodes"] = new
            {
                arrayValue = new
                {
                    values = uploadedCodes.Select(code => new { stringValue = code }).ToArray()
                }
            },
            ["updatedAtUtc"] = new { stringValue = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
        };
        var body = JsonSerializer.Serialize(new { fields = document });

        using var response = await SendWithAuthRetryAsync(uid, token => new HttpRequestMessage(HttpMethod.Patch, DocumentUrl(uid))
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        }, ct).ConfigureAwait(false);

        // A failure throws before the pending flag is cleared, so the edit stays queued for a
        // later retry.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Airport favorites sync returned HTTP {(int)response.StatusCode}.");

        // The document now contains exactly `uploadedCodes`. Only clear the
        // sync marker if no local miss/toggle happened while the request was
        // in flight; otherwise it remains a durable instruction to retry.
        if (GetOrClaimLocalState(uid).AirportCodes.SequenceEqual(uploadedCodes, StringComparer.OrdinalIgnoreCase))
            WriteCache(uid, uploadedCodes, cloudSyncPending: false);
    }

    // --- plumbing ---

    private async Task<AuthUser> RequireAccountAsync(CancellationToken ct)
    {
        // A session is refreshed only when the cached user lacks a uid or an ID token.
        var user = _auth.CurrentUser;
        if (user is null || string.IsNullOrWhiteSpace(user.Uid) || string.IsNullOrWhiteSpace(user.IdToken))
            user = await _auth.EnsureFreshSessionAsync(ct).ConfigureAwait(false);
        if (user is null || string.IsNullOrWhiteSpace(user.Uid) || string.IsNullOrWhiteSpace(user.IdToken))
            throw new InvalidOperationException("Sign in to sync airport favorites.");
        return user;
    }

    private async Task<HttpResponseMessage> SendWithAuthRetryAsync(
        string expectedUid, Func<string, HttpRequestMessage> createRequest, CancellationToken ct)
    {
        // The first attempt uses whatever token the auth service holds now, not one captured by
        // the caller.
        var firstToken = _auth.CurrentUser?.IdToken;
        if (string.IsNullOrWhiteSpace(firstToken))
            throw new InvalidOperationException("Firebase session has no ID token.");

        // The same client sends both attempts.
        var http = _httpFactory.CreateClient();
        var response = await http.SendAsync(createRequest(firstToken), ct).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
            return response;

        // Only one retry happens after 401; the second response is returned whatever its status.
        response.Dispose();
        var fresh = await _auth.EnsureFreshSessionAsync(ct).ConfigureAwait(false);
        // A refreshed session for a different uid aborts rather than writing one account's data
        // with another's token.
        if (fresh is null || fresh.Uid != expectedUid || string.IsNullOrWhiteSpace(fresh.IdToken))
            throw new InvalidOperationException("Firebase session changed while syncing airport favorites.");

        return await http.SendAsync(createRequest(fresh.IdToken), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Stale work from a departing account must not touch a later sign-in's
    /// cached favorites.
    /// </summary>
    private void EnsureSameAccount(string expectedUid)
    {
        // A signed-out state (null uid) also fails this check.
        if (!string.Equals(_auth.CurrentUser?.Uid, expectedUid, StringComparison.Ordinal))
            throw new InvalidOperationException("The signed-in account changed while syncing airport favorites.");
    }

    private string DocumentUrl(string uid)
    {
        // The project id and uid are escaped so they cannot alter the URL path.
        var project = Uri.EscapeDataString(_config.EffectiveProjectId);
        // A trailing slash on the base URL is trimmed so the path is not doubled.
        return $"{_config.FirestoreBaseUrl.TrimEnd('/')}/projects/{project}/databases/(default)/documents/userPreferences/{Uri.EscapeDataString(uid)}";
    }

    internal static List<string>? ParseFirestoreResponse(HttpStatusCode statusCode, string json)
    {
        // Null signals a cold account, which the caller seeds by uploading local codes.
        if (statusCode == HttpStatusCode.NotFound)
            return null;
        if (statusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"Airport favorites read returned HTTP {(int)statusCode}.");

        using var document = JsonDocument.Parse(json);
        // A document without the favorites field, or with a malformed array, yields an empty list,
        // which RefreshAsync then writes over the local cache.
        if (!document.RootElement.TryGetProperty("fields", out var fields))
            throw new InvalidDataException("The cloud preferences document has no fields.");
        if (!fields.TryGetProperty("favoriteAirportCodes", out var field))
            return new();
        if (!field.TryGetProperty("arrayValue", out var arrayValue) ||
            !arrayValue.TryGetProperty("values", out var values) ||
            values.ValueKind != JsonValueKind.Array)
            return new();

        // Items without stringValue are skipped; a null string becomes empty and is dropped by
        // normalization.
        return NormalizeAirportCodes(values.EnumerateArray()
            .Where(item => item.TryGetProperty("stringValue", out _))
            .Select(item => item.GetProperty("stringValue").GetString() ?? string.Empty));
    }

    /// <summary>Keep valid ICAO/FAA ids and enforce the app's favorite cap.</summary>
    internal static List<string> NormalizeAirportCodes(IEnumerable<string> airportCodes) =>
        airportCodes
            .Select(code => (code ?? string.Empty).Trim().ToUpperInvariant())
            .Where(code => code.Length is >= 3 and <= 4 && code.All(character => character is (>= 'A' and <= 'Z') or (>= '0' and <= '9')))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(code => code, StringComparer.OrdinalIgnoreCase)
            .Take(MaxFavoriteAirports)
            .ToList();

    /// <summary>
    /// Builds a new list, so the copy never shares the cached list instance.
    /// </summary>
    private static AirportFavoritesCacheState Copy(AirportFavoritesCacheState state) =>
        new()
        {
            AirportCodes = state.AirportCodes?.ToList() ?? [],
            CloudSyncPending = state.CloudSyncPending,
            MigratedToUid = state.MigratedToUid
        };
}
