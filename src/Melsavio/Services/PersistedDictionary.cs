using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melsavio.Services;

/// <summary>
/// A dictionary that persists itself to data/&lt;name&gt;.json on every change, so
/// its state survives app restarts. Keys are stored as strings.
///
/// Load reads the newest save that deserializes. If neither the primary nor the backup
/// can be read but either of them is present, LoadFailed is set and an empty
/// dictionary is returned; a copy of the unreadable file is preserved where possible.
///
/// SECURITY: Files are wrapped in a small envelope
/// { "v":1, "mac":"&lt;hmac&gt;", "data":"&lt;inner json&gt;" } where the MAC is
/// computed over the inner JSON by SaveIntegrity. On load, a mismatched MAC means
/// the file was edited and it is refused. A legacy bare-dictionary file
/// may upgrade only with SaveIntegrity authorization; otherwise it is ignored.
/// After any successful signed primary save, a hidden marker
/// at path+".signed" records that this install has written a signed file.
/// </summary>
public sealed class PersistedDictionary<T> : IPersistedDictionary<T>, IEnumerable<KeyValuePair<string, T>>
{
    /// <summary>True when a save existed but could not be read or failed integrity.</summary>
    public bool LoadFailed { get; private set; }

    /// <summary>True when the most recent Save() could not be durably persisted.</summary>
    public bool LastSaveFailed { get; private set; }

    private static readonly string DataDir = Path.Combine(AppPaths.Root, "data");

    private readonly string _path;
    private readonly string _signedMarkerPath;
    private readonly Dictionary<string, T> _inner;

    // A legacy bare-dictionary file (or a restored backup) loaded through Load() must be
    // re-saved at least once even when no new mutation follows. Set by Load(), consumed
    // under _lock by the constructor after assignment.
    private bool _migrate;

    // Guards _inner and every save.
    private readonly object _lock = new();

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        // Tolerate/break cycles instead of throwing during Save/Persist (flushes on app close)
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public PersistedDictionary(string name)
    {
        _path = Path.Combine(DataDir, name + ".json");
        _signedMarkerPath = _path + ".signed";
        _inner = Load();
        // Load sets _migrate before _inner is assigned. Save serializes _inner, so the rewrite has
        // to wait until the constructor has assigned it.
        if (_migrate)
            lock (_lock)
                Save(); // rewrite the loaded data as a signed primary, even on a no-op session
    }

    private Dictionary<string, T> Load()
    {
        // 1) Newest (primary) first; if it was unreadable OR failed integrity, fall back
        //    to the .bak and treat whichever survived as the source for migration.
        var main = TryLoadFile(_path, SaveIntegrity.IsAuthorizedLegacyFile(_path), out bool mainLegacy);
        if (main != null)
        {
            // A signed primary needs no rewrite; only a legacy file does.
            _migrate = mainLegacy;
            return main;
        }

        var bakPath = _path + ".bak";
        // Legacy authorization is checked separately for the backup path, so a backup is not
        // accepted just because the primary was authorized.
        var bak = TryLoadFile(bakPath, SaveIntegrity.IsAuthorizedLegacyFile(bakPath), out bool bakLegacy);
        if (bak != null)
        {
            // A backup that loaded is rewritten as the signed primary.
            _migrate = true;
            return bak;
        }

        // Probing runs only after both loads returned null. It separates a first run, where both
        // files are missing and LoadFailed stays false, from a save that exists but could not be
        // used.
        var primaryState = ProbeFileState(_path);
        var backupState = ProbeFileState(_path + ".bak");
        if (primaryState != PersistedFileState.Missing ||
            backupState != PersistedFileState.Missing)
        {
            LoadFailed = true;
            // When both files are present the primary is preferred. An Inaccessible file yields
            // null, so no copy is attempted.
            var bad = primaryState is PersistedFileState.Empty or PersistedFileState.NonEmpty
                ? _path
                : backupState is PersistedFileState.Empty or PersistedFileState.NonEmpty
                    ? _path + ".bak"
                    : null;
            if (bad != null)
            {
                // Keep a copy of the unreadable file; a failure to do so is only logged.
                try
                {
                    // There is one fixed .corrupt path, overwritten each time, so only the most
                    // recent unreadable file is kept.
                    var corrupt = _path + ".corrupt";
                    File.Copy(bad, corrupt, overwrite: true);
                    Console.Error.WriteLine(
                        $"[Melsavio] {bad} unreadable/invalid; preserved a copy at {corrupt} and started empty.");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[Melsavio] prior save state was unreadable and could not be preserved: " + ex.Message);
                }
            }
            else
            {
                Console.Error.WriteLine(
                    "[Melsavio] prior save state exists but is inaccessible; career creation remains blocked.");
            }
        }
        // Returned both for a fresh install and after a failed load; LoadFailed tells the two
        // apart.
        return new Dictionary<string, T>();
    }

    internal static PersistedFileState ProbeFileState(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            // A directory at the save path counts as Inaccessible, not Missing, so it still sets
            // LoadFailed.
            if ((attrs & FileAttributes.Directory) != 0)
                return PersistedFileState.Inaccessible;
            var fi = new FileInfo(path);
            return fi.Length == 0 ? PersistedFileState.Empty : PersistedFileState.NonEmpty;
        }
        catch (FileNotFoundException) { return PersistedFileState.Missing; }
        catch (DirectoryNotFoundException) { return PersistedFileState.Missing; }
        catch (UnauthorizedAccessException) { return PersistedFileState.Inaccessible; }
        catch (IOException) { return PersistedFileState.Inaccessible; }
        catch { return PersistedFileState.Inaccessible; }
    }

    internal static bool HasNonEmptyFile(string path) =>
        ProbeFileState(path) is PersistedFileState.NonEmpty;

    /// <summary>
    /// Reads and verifies one save file, accepting either:
    /// - the current signed envelope { v, mac, data }  → verifies the MAC over `data`;
    /// - the legacy bare dictionary (no mac)            → legacy=true, migrated on next write
    ///   ONLY when allowLegacy is true.
    /// Returns null when the file is missing, empty, unparseable, or failed integrity.
    /// </summary>
    private static Dictionary<string, T>? TryLoadFile(string path, bool allowLegacy, out bool legacy)
    {
        legacy = false;
        try
        {
            if (!File.Exists(path))
                return null;
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
                return null;

            SaveEnvelope? env = null;
            try { env = JsonSerializer.Deserialize<SaveEnvelope>(json, JsonOpts); }
            catch { /* not an envelope — fall through to legacy handling */ }

            // A bare dictionary usually deserializes into SaveEnvelope without error, with mac and
            // data left empty. Requiring both to be non-empty is what sends it to the legacy
            // branch.
            if (env != null && !string.IsNullOrEmpty(env.mac) && !string.IsNullOrEmpty(env.data))
            {
                // Signed envelope — verify integrity before trusting it.
                if (!SaveIntegrity.Verify(env.data, env.mac))
                {
                    Console.Error.WriteLine($"[Melsavio] {path} failed integrity check (edited?); ignoring it.");
                    return null;
                }
                // A data string of "null" deserializes to null, which is treated the same as an
                // unreadable file.
                return JsonSerializer.Deserialize<Dictionary<string, T>>(env.data, JsonOpts);
            }

            // Not a signed envelope. Accept as legacy migration ONLY when this exact path
            // is authorized for legacy migration; everything else remains a hard signature miss.
            if (!allowLegacy)
            {
                Console.Error.WriteLine($"[Melsavio] {path} is unsigned and was not authorized for legacy migration; treating it as tampered and ignoring it.");
                return null;
            }
            legacy = true;
            return JsonSerializer.Deserialize<Dictionary<string, T>>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Melsavio] Failed to load {path}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Atomic write: unique sibling temp file, flush(true), then FileShare.None Replace
    /// with ignoreMetadataErrors=true.
    /// </summary>
    private void Save()
    {
        // Unique per write so two app instances (or an interrupted prior write) can't
        // share the same fixed ".tmp" path and corrupt each other's mid-write file.
        // The temp is a sibling in data/, so Replace/Move are same-volume.
        var tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Exception? last = null;
        try
        {
            Directory.CreateDirectory(DataDir);
            var innerJson = JsonSerializer.Serialize(_inner, JsonOpts);
            var envelope = new SaveEnvelope
            {
                v = 1,
                mac = SaveIntegrity.Tag(innerJson), // tag the INNER data
                data = innerJson
            };
            var envelopeJson = JsonSerializer.Serialize(envelope, JsonOpts);
            var bytes = System.Text.Encoding.UTF8.GetBytes(envelopeJson);
            // Four attempts with sleeps of 40, 80 and 120 ms between them, and none after the
            // last, so at most 240 ms is spent waiting.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81920,
                        FileOptions.WriteThrough))
                    {
                        fs.Write(bytes);
                        fs.Flush(flushToDisk: true);
                    }

                    // File.Replace needs an existing destination, so the first save uses Move
                    // instead. Replace turns the previous primary into .bak, so .bak always holds
                    // the last committed save before this one.
                    if (File.Exists(_path))
                        File.Replace(tmp, _path, _path + ".bak", ignoreMetadataErrors: true);
                    else
                        File.Move(tmp, _path);

                    LastSaveFailed = false;
                    // Remember that this install has a signed save. Best-effort marker; never throws.
                    try
                    {
                        // The marker is written only when absent, and only after the primary has
                        // been committed.
                        if (!File.Exists(_signedMarkerPath)) { File.WriteAllText(_signedMarkerPath, "1"); File.SetAttributes(_signedMarkerPath, FileAttributes.Hidden); }
                    }
                    catch { }
                    return;
                }
                catch (IOException ex) { last = ex; }
                catch (UnauthorizedAccessException ex) { last = ex; }
                if (attempt < 3)
                {
                    Thread.Sleep(40 * (attempt + 1));
                }
            }
        }
        catch (Exception ex)
        {
            last = ex;
        }

        // Reached only when every attempt failed or setup before the loop threw.
        LastSaveFailed = true;
        try
        {
            // Only the temp file is removed; the primary and .bak are left as they were.
            if (File.Exists(tmp))
                File.Delete(tmp);
        }
        catch { /* leave any prior committed file untouched */ }
        Console.Error.WriteLine($"[Melsavio] Failed to save {_path} after retries: {last?.Message}");
    }

    // --- IndexedDB-like API ---

    public T this[string key]
    {
        // A missing key throws KeyNotFoundException; use TryGetValue instead.
        get { lock (_lock) return _inner[key]; }
        set
        {
            lock (_lock)
            {
                // The setter never throws on a failed save. It restores the prior value, or
                // removes the new key, so memory matches the file on disk; callers must check
                // LastSaveFailed.
                var hadPrior = _inner.TryGetValue(key, out var prior);
                _inner[key] = value;
                Save();
                if (LastSaveFailed)
                {
                    if (hadPrior)
                        _inner[key] = prior!;
                    else
                        _inner.Remove(key);
                }
            }
        }
    }

    public bool TryGetValue(string key, [MaybeNullWhen(false)] out T value)
    {
        lock (_lock) return _inner.TryGetValue(key, out value);
    }

    public bool Remove(string key)
    {
        lock (_lock)
        {
            // An absent key returns false without saving.
            if (!_inner.TryGetValue(key, out var prior))
                return false;
            _inner.Remove(key);
            Save();
            if (LastSaveFailed)
                _inner[key] = prior;
            return true;
        }
    }

    public bool ContainsKey(string key) { lock (_lock) return _inner.ContainsKey(key); }
    public int Count { get { lock (_lock) return _inner.Count; } }

    public IReadOnlyCollection<T> Values
    {
        // A copy is returned, so the result does not change with later writes.
        get { lock (_lock) return _inner.Values.ToList(); }
    }

    public IReadOnlyCollection<string> Keys
    {
        get { lock (_lock) return _inner.Keys.ToList(); }
    }

    /// <summary>Force a save (e.g. before app shutdown).</summary>
    public void Persist()
    {
        lock (_lock)
            Save();
    }

    public void SetRange(IEnumerable<KeyValuePair<string, T>> items)
    {
        lock (_lock)
        {
            // The full copy lets a failed save restore the exact previous contents. Items are
            // applied in order, so a duplicate key keeps its last value.
            var snapshot = new Dictionary<string, T>(_inner);
            foreach (var kv in items)
                _inner[kv.Key] = kv.Value;
            Save();
            if (LastSaveFailed)
            {
                _inner.Clear();
                foreach (var kv in snapshot)
                    _inner[kv.Key] = kv.Value;
            }
        }
    }

    public IEnumerator<KeyValuePair<string, T>> GetEnumerator()
    {
        List<KeyValuePair<string, T>> snapshot;
        // Callers enumerate a copy, so the lock is not held during iteration and other threads can
        // keep writing.
        lock (_lock) snapshot = _inner.ToList();
        return snapshot.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
