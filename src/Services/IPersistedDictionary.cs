/*
 * Enumerable, string-keyed store of T with a LastSaveFailed flag. MaybeNullWhen(false) marks the
 * out value as possibly null when TryGetValue returns false.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Melsavio.Services;

internal interface IPersistedDictionary<T> : IEnumerable<KeyValuePair<string, T>>
{
    bool LastSaveFailed { get; }
    T this[string key] { get; set; }

    bool TryGetValue(string key, [MaybeNullWhen(false)] out T value);
    bool Remove(string key);
    bool ContainsKey(string key);
}
