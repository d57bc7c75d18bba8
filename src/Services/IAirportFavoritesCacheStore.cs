/*
 * String-keyed store of favorites cache state, with a set-only indexer, a bulk SetRange and a
 * LastSaveFailed flag.
 */
using System.Collections.Generic;

namespace Melsavio.Services;

internal interface IAirportFavoritesCacheStore
{
    AirportFavoritesCacheState this[string key] { set; }
    bool LastSaveFailed { get; }
    bool TryGetValue(string key, out AirportFavoritesCacheState state);
    bool ContainsKey(string key);
    void SetRange(IEnumerable<KeyValuePair<string, AirportFavoritesCacheState>> items);
}
