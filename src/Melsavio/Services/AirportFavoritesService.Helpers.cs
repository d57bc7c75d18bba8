/*
 * Account-keyed cache of airport favorite codes, plus a per-account sync-pending flag and a
 * migration-owner field. The store wraps a PersistedDictionary named "airport-favorites-cache" and
 * passes its save-failure flag through, so callers can check it after every write.
 */
using System.Collections;
using System.Text.Json;

namespace Melsavio.Services;

internal sealed class AirportFavoritesCacheState
{
    public List<string> AirportCodes { get; set; } = new();
    public bool CloudSyncPending { get; set; }
    public string? MigratedToUid { get; set; }
}

internal sealed class PersistedAirportFavoritesCacheStore : IAirportFavoritesCacheStore
{
    private readonly PersistedDictionary<AirportFavoritesCacheState> _cache =
        new("airport-favorites-cache");

    /// <summary>
    /// The indexer is set-only, so reads must go through TryGetValue.
    /// </summary>
    public AirportFavoritesCacheState this[string key]
    {
        set => _cache[key] = value;
    }

    public bool LastSaveFailed => _cache.LastSaveFailed;

    public bool TryGetValue(string key, out AirportFavoritesCacheState state) =>
        _cache.TryGetValue(key, out state);

    public bool ContainsKey(string key) => _cache.ContainsKey(key);

    public void SetRange(IEnumerable<KeyValuePair<string, AirportFavoritesCacheState>> items) =>
        _cache.SetRange(items);
}
