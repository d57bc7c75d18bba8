using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Melsavio.Services;

/// <summary>
/// Tamper-DETECTION for the economy save files. Each save is tagged with an HMAC whose key is derived
/// from a per-install random salt that never leaves %APPDATA%. That salt is stored under DPAPI for the
/// current user, and a backup copy is kept beside it.
///
/// This is deliberately detection-only: for a fully client-resident desktop app it CANNOT stop someone
/// driving the running process's memory. Unsigned saves are accepted only as a one-time legacy
/// migration, and only while the data directory shows no sign of having been protected.
/// </summary>
internal static class SaveIntegrity
{
    static readonly string DataDir = Path.Combine(AppPaths.Root, "data");
    static readonly byte[] Pepper = Encoding.UTF8.GetBytes("JS-econ-integrity-v1-7f3a9c2e51b4");
    static readonly byte[] ProtectedSaltMagic = Encoding.ASCII.GetBytes("JSDP2\0");
    /// <summary>
    /// Created once per process on the first Tag or Verify. If CreateKeyMaterial throws, Lazy
    /// caches that exception and rethrows it on every later access, so a failed load is not retried
    /// until restart.
    /// </summary>
    static readonly Lazy<KeyMaterial> KeyMaterialValue = new(CreateKeyMaterial);
    /// <summary>
    /// Captured on the first IsAuthorizedLegacyFile call. Files created or changed after that
    /// snapshot are never authorized.
    /// </summary>
    static readonly Lazy<IReadOnlyDictionary<string, byte[]>> LegacyMigrationFilesValue = new(CaptureLegacyMigrationFiles);

    internal static bool IsDiskKeyMaterialInitialized => KeyMaterialValue.IsValueCreated;

    static IReadOnlyDictionary<string, byte[]> CaptureLegacyMigrationFiles()
    {
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // A legacy allow-list must match the complete directory population. A planted tag or envelope
        // therefore cannot make its mutable copy pass a file-specific hash check.
        if (!IsLegacyMigrationAllowed(DataDir)) return files;
        // Any enumeration or read failure empties the whole list, so a partial list is never used.
        try
        {
            if (!Directory.Exists(DataDir)) return files;
            foreach (var file in Directory.EnumerateFiles(DataDir, "*.json*", SearchOption.TopDirectoryOnly))
            {
                // The "*.json*" pattern also matches other suffixes, so only plain .json and
                // .json.bak are kept.
                if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) &&
                    !file.EndsWith(".json.bak", StringComparison.OrdinalIgnoreCase)) continue;
                var bytes = File.ReadAllBytes(file);
                // Empty files and signed envelopes are never recorded, so they can never be
                // authorized as legacy.
                if (bytes.Length == 0 || LooksLikeSignedEnvelope(bytes)) continue;
                // Keys are full paths compared case-insensitively, so a differently cased path to
                // the same file still matches.
                files[Path.GetFullPath(file)] = SHA256.HashData(bytes);
            }
        }
        catch { files.Clear(); }
        return files;
    }

    internal static bool IsAuthorizedLegacyFile(string path)
    {
        try
        {
            if (!LegacyMigrationFilesValue.Value.TryGetValue(Path.GetFullPath(path), out var expected)) return false;
            var actual = SHA256.HashData(File.ReadAllBytes(path));
            // The file must be byte-identical to its snapshot. Any edit since capture makes it
            // unauthorized.
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch { return false; }
    }

    internal static bool IsLegacyMigrationAllowed(string directory)
    {
        try
        {
            // A missing directory counts as a fresh install, so migration stays allowed.
            if (!Directory.Exists(directory)) return true;
            // Keys, envelopes, or temporary envelopes are evidence that this is a protected install.
            // Absence of one authenticated file must not make a neighboring legacy file look legacy.
            if (Directory.EnumerateFileSystemEntries(directory, ".integrity*", SearchOption.TopDirectoryOnly).Any()) return false;
            if (Directory.EnumerateFileSystemEntries(directory, "*.signed", SearchOption.TopDirectoryOnly).Any()) return false;
            foreach (var file in Directory.EnumerateFiles(directory, "*.json*", SearchOption.TopDirectoryOnly))
                if (LooksLikeSignedEnvelope(File.ReadAllBytes(file))) return false;
            return true;
        }
        catch { return false; }
    }

    private static bool LooksLikeSignedEnvelope(byte[] bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // Only the shape is checked: an object with a non-blank string "mac" and a string
            // "data". "v" is ignored, and unparseable JSON is not an envelope.
            return root.ValueKind == JsonValueKind.Object &&
                   root.TryGetProperty("mac", out var mac) && mac.ValueKind == JsonValueKind.String &&
                   !string.IsNullOrWhiteSpace(mac.GetString()) &&
                   root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.String;
        }
        catch { return false; }
    }

    private static KeyMaterial CreateKeyMaterial()
    {
        var materials = LoadOrCreateSalt();
        byte[] active = DeriveKey(materials.ActiveSalt);
        // The active salt and duplicate salts are dropped here. Each derivation runs 50000 PBKDF2
        // iterations, and Verify would otherwise recompute the active tag.
        byte[][] recovery = materials.RecoverySalts
            .Where(s => !s.SequenceEqual(materials.ActiveSalt))
            .Distinct(ByteArrayComparer.Instance)
            .Select(DeriveKey)
            .ToArray();
        return new KeyMaterial(active, recovery);
    }

    private sealed record SaltMaterial(byte[] ActiveSalt, IReadOnlyList<byte[]> RecoverySalts);

    private static SaltMaterial LoadOrCreateSalt()
    {
        var primaryPath = Path.Combine(DataDir, ".integrity");
        var recoveryPath = primaryPath + ".bak";
        try
        {
            Directory.CreateDirectory(DataDir);
            if (TryReadValidSalt(primaryPath, out var primary, out var primaryNeedsProtection))
            {
                if (TryReadValidSalt(recoveryPath, out var recovery, out var recoveryNeedsProtection))
                {
                    if (primary.SequenceEqual(recovery))
                    {
                        UpgradePlaintextSaltCopy(primaryPath, primary, primaryNeedsProtection);
                        UpgradePlaintextSaltCopy(recoveryPath, recovery, recoveryNeedsProtection);
                        return WithRecovery(primary, Array.Empty<byte[]>());
                    }

                    // Both are valid but different. Do NOT delete the recovery copy: with tag-only
                    // envelopes it may be the only salt that still authenticates the previous files.
                    int primaryMatches = CountAuthenticatedEnvelopes(primary);
                    int recoveryMatches = CountAuthenticatedEnvelopes(recovery);
                    // On a tie, including zero matches for both, the primary stays active.
                    var active = SelectAuthenticatingSalt(primary, recovery, primaryMatches, recoveryMatches);
                    Console.Error.WriteLine(
                        $"[Melsavio] save-integrity salt copies disagree; preserving both and using the copy matching {Math.Max(primaryMatches, recoveryMatches)} signed save(s).");
                    UpgradePlaintextSaltCopy(primaryPath, primary, primaryNeedsProtection);
                    UpgradePlaintextSaltCopy(recoveryPath, recovery, recoveryNeedsProtection);
                    // Both copies are passed as recovery candidates. CreateKeyMaterial filters out
                    // whichever one became active.
                    return WithRecovery(active, new[] { primary, recovery });
                }

                // A present but unreadable backup is copied to .corrupt before the primary
                // overwrites it.
                if (File.Exists(recoveryPath)) PreserveInvalidSalt(recoveryPath);
                UpgradePlaintextSaltCopy(primaryPath, primary, primaryNeedsProtection);
                try { PersistSaltAtomically(recoveryPath, primary); }
                catch (Exception ex) { Console.Error.WriteLine("[Melsavio] could not refresh save-integrity salt backup: " + ex.Message); }
                return WithRecovery(primary, Array.Empty<byte[]>());
            }

            // Reached when the primary is missing or unreadable.
            bool primaryExisted = File.Exists(primaryPath);
            bool recoveryExisted = File.Exists(recoveryPath);
            // An empty or truncated primary is the real AV failure mode. Preserve it for forensics,
            // then try the recovery copy. Never replace key material when a previously used copy
            // exists but none of the copies can be read.
            bool preservedPrimary = !primaryExisted || PreserveInvalidSalt(primaryPath);
            if (primaryExisted) Console.Error.WriteLine("[Melsavio] save-integrity salt was truncated; attempting recovery from its backup.");

            if (TryReadValidSalt(recoveryPath, out var recoveredSalt, out var backupNeedsProtection))
            {
                // The primary is rewritten only if its bad bytes were first copied aside.
                if (preservedPrimary)
                {
                    try { PersistSaltAtomically(primaryPath, recoveredSalt); }
                    catch (Exception ex) { Console.Error.WriteLine("[Melsavio] could not restore save-integrity salt primary: " + ex.Message); }
                }
                UpgradePlaintextSaltCopy(recoveryPath, recoveredSalt, backupNeedsProtection);
                return WithRecovery(recoveredSalt, Array.Empty<byte[]>());
            }

            if (!preservedPrimary) throw new IOException("The invalid save-integrity key could not be preserved; refusing to replace it.");
            if (primaryExisted || recoveryExisted)
            {
                if (recoveryExisted) PreserveInvalidSalt(recoveryPath);
                throw new InvalidDataException("Existing save-integrity key material could not be recovered; refusing to replace it with a new key.");
            }

            // A new salt is generated only when neither copy existed on disk.
            return WithRecovery(CreateAndPersistSalt(primaryPath, recoveryPath), Array.Empty<byte[]>());
        }
        catch (Exception ex)
        {
            // Every failure surfaces as this exception. Through the Lazy it then applies to all
            // later Tag and Verify calls.
            throw new InvalidOperationException("Save-integrity key material is unavailable; refusing to read or write signed saves.", ex);
        }
    }

    private static SaltMaterial WithRecovery(byte[] active, params byte[][] candidates)
    {
        var recovery = new List<byte[]>(candidates.Length);
        recovery.AddRange(candidates);
        return new SaltMaterial(active, recovery);
    }

    static int CountAuthenticatedEnvelopes(byte[] salt) => CountAuthenticatedEnvelopes(salt, DataDir);

    /// <summary>
    /// Ties go to the primary.
    /// </summary>
    internal static byte[] SelectAuthenticatingSalt(byte[] primary, byte[] backup, int primaryMatches, int backupMatches) =>
        backupMatches > primaryMatches ? backup : primary;

    internal static int CountAuthenticatedEnvelopes(byte[] salt, string directory)
    {
        var key = DeriveKey(salt);
        int matches = 0;
        try
        {
            // Only signed store files can identify the complete key lineage. Recovery salts still
            // remain available to Verify so a recovered backup copy can authenticate old files.
            foreach (var file in Directory.EnumerateFiles(directory, "*.json*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    // Unparseable files, non-string properties and bad base64 all throw into the
                    // inner catch and are simply not counted. .json.bak files count too.
                    using var doc = JsonDocument.Parse(File.ReadAllText(file));
                    var root = doc.RootElement;
                    if (!root.TryGetProperty("mac", out var macElement) ||
                        !root.TryGetProperty("data", out var dataElement)) continue;
                    var mac = macElement.GetString();
                    var data = dataElement.GetString();
                    if (string.IsNullOrEmpty(mac) || data is null) continue;
                    var provided = Convert.FromBase64String(mac);
                    using var hmac = new HMACSHA256(key);
                    var expected = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
                    if (provided.Length == expected.Length &&
                        CryptographicOperations.FixedTimeEquals(provided, expected)) matches++;
                }
                catch { }
            }
        }
        catch { }
        return matches;
    }

    private static byte[] DeriveKey(byte[] salt)
    {
        // Pepper is the password and the salt is the per-install salt. This yields a 32-byte
        // HMAC-SHA256 key. The cost is paid on every call, so callers cache the result.
        using var pbkdf2 = new Rfc2898DeriveBytes(Pepper, salt, 50000, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(32);
    }

    internal static bool TryRetagForDataDirectory(
        string dataDirectory,
        string originalData,
        string originalMac,
        string replacementData,
        out string replacementMac)
    {
        replacementMac = string.Empty;
        // Blank inputs fail with replacementMac left empty.
        if (string.IsNullOrWhiteSpace(dataDirectory) || string.IsNullOrWhiteSpace(originalMac)) return false;
        byte[] provided;
        try { provided = Convert.FromBase64String(originalMac); }
        catch { return false; }

        // Salts are read from the given directory, not from DataDir or the cached keys. The
        // primary is tried before the backup, and the first salt that authenticates originalData
        // signs the replacement.
        foreach (var saltPath in new[] { Path.Combine(dataDirectory, ".integrity"), Path.Combine(dataDirectory, ".integrity.bak") })
        {
            if (!TryReadValidSalt(saltPath, out var salt, out _)) continue;
            var key = DeriveKey(salt);
            var expected = ComputeTag(key, originalData);
            if (provided.Length != expected.Length || !CryptographicOperations.FixedTimeEquals(provided, expected)) continue;
            replacementMac = Convert.ToBase64String(ComputeTag(key, replacementData));
            return true;
        }
        return false;
    }

    internal static string TagWithSaltForTests(byte[] salt, string data) =>
        Convert.ToBase64String(ComputeTag(DeriveKey(salt), data));

    static byte[] ComputeTag(byte[] key, string data)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
    }

    private sealed record KeyMaterial(byte[] ActiveKey, byte[][] RecoveryKeys);

    private sealed class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        public static readonly ByteArrayComparer Instance = new();
        /// <summary>
        /// Identical references, including two nulls, are equal. Otherwise both must be non-null
        /// with the same bytes.
        /// </summary>
        public bool Equals(byte[]? x, byte[]? y) => x == y || (x is not null && y is not null && x.SequenceEqual(y));
        public int GetHashCode(byte[] obj)
        {
            var h = new HashCode();
            foreach (var b in obj) h.Add(b);
            return h.ToHashCode();
        }
    }

    private static bool TryReadValidSalt(string path, [NotNullWhen(true)] out byte[]? salt, out bool needsProtection)
    {
        salt = null;
        needsProtection = false;
        try
        {
            if (!File.Exists(path)) return false;
            var bytes = File.ReadAllBytes(path);
            // With the magic prefix, the rest is a DPAPI blob. Without it, the whole file is taken
            // as a raw salt.
            if (bytes.AsSpan().StartsWith(ProtectedSaltMagic))
            {
                var protectedBytes = bytes.AsSpan(ProtectedSaltMagic.Length).ToArray();
                // Unprotect fails for another Windows user, different entropy or corrupt bytes.
                // The catch turns that into "invalid".
                salt = ProtectedData.Unprotect(protectedBytes, Pepper, DataProtectionScope.CurrentUser);
            }
            else
            {
                // One-version migration only: pre-DPAPI installs stored the raw salt in plain text.
                salt = bytes;
                needsProtection = true;
            }
            // Salts under 8 bytes are rejected, so an empty or truncated file reads as invalid.
            // New salts are 16 bytes.
            if (salt.Length < 8) return false;
            return true;
        }
        catch { return false; }
    }

    private static void UpgradePlaintextSaltCopy(string path, byte[] salt, bool needsProtection)
    {
        if (!needsProtection) return;
        try { PersistSaltAtomically(path, salt); }
        catch (Exception ex) { Console.Error.WriteLine("[Melsavio] could not protect legacy save-integrity key material at " + path + ": " + ex.Message); }
    }

    private static bool PreserveInvalidSalt(string path)
    {
        try
        {
            var corruptPath = path + ".corrupt";
            // Overwrite means only the most recent bad copy is kept.
            File.Copy(path, corruptPath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[Melsavio] could not preserve truncated save-integrity salt: " + ex.Message);
            return false;
        }
    }

    private static byte[] CreateAndPersistSalt(string path, string backupPath)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        try
        {
            PersistSaltAtomically(path, salt);
            // Success requires an exact read-back of the primary copy.
            if (!TryReadValidSalt(path, out var readBack, out _) ||
                !CryptographicOperations.FixedTimeEquals(salt, readBack)) throw new IOException("The save-integrity salt could not be verified after writing.");
            // Backup failure is logged, not converted into an all-data reset.
            try { PersistSaltAtomically(backupPath, readBack); }
            catch (Exception ex) { Console.Error.WriteLine("[Melsavio] save-integrity salt backup could not be created: " + ex.Message); }
            // Hidden is a mild deterrent only. A user/malware that controls AppData can delete both copies.
            try { File.SetAttributes(path, FileAttributes.Hidden); } catch { }
            try { File.SetAttributes(backupPath, FileAttributes.Hidden); } catch { }
            return readBack;
        }
        catch (Exception ex)
        {
            throw new IOException("The save-integrity salt could not be persisted.", ex);
        }
    }

    private static void PersistSaltAtomically(string path, byte[] salt)
    {
        // DPAPI CurrentUser protects key material at rest from a different Windows account. Pepper is
        // non-secret additional entropy that also binds the blob to this application.
        var protectedSalt = ProtectedData.Protect(salt, Pepper, DataProtectionScope.CurrentUser);
        var fileBytes = new byte[ProtectedSaltMagic.Length + protectedSalt.Length];
        Buffer.BlockCopy(ProtectedSaltMagic, 0, fileBytes, 0, ProtectedSaltMagic.Length);
        Buffer.BlockCopy(protectedSalt, 0, fileBytes, ProtectedSaltMagic.Length, protectedSalt.Length);
        // The unique temp name plus CreateNew means concurrent writers never share a temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(fileBytes);
                stream.Flush(flushToDisk: true);
            }
            // The target is replaced in one move, so readers see either the old file or the
            // complete new one.
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // The temp file is removed on failure and the original exception is rethrown.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            throw;
        }
    }

    public static string Tag(string data)
    {
        // New tags always use the active key. Recovery keys are only ever used for verification.
        using var hmac = new HMACSHA256(KeyMaterialValue.Value.ActiveKey);
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
    }

    // Constant-time comparison.
    public static bool Verify(string data, string mac)
    {
        // An empty or non-base64 mac fails without touching key material.
        if (string.IsNullOrEmpty(mac)) return false;
        byte[] provided;
        try { provided = Convert.FromBase64String(mac); }
        catch { return false; }
        var key = KeyMaterialValue.Value;
        var expected = ComputeTag(key.ActiveKey, data);
        if (provided.Length == expected.Length && CryptographicOperations.FixedTimeEquals(expected, provided))
            return true;

        // Fallback allows the app to recover files written while  the salt had gone missing
        // (or had been replaced). We allow it only after the primary key failed; the attacker
        // who can control the salt file can already forge anything and this fallback doesn't widen
        // the attack surface beyond "the user deleted their own salt".
        foreach (var recoveryKey in key.RecoveryKeys)
        {
            var recoveryExpected = ComputeTag(recoveryKey, data);
            if (provided.Length == recoveryExpected.Length
                && CryptographicOperations.FixedTimeEquals(recoveryExpected, provided))
                return true;
        }
        return false;
    }
}

internal sealed class SaveEnvelope
{
    /// <summary>
    /// Defaults to 1. The shown code never reads it.
    /// </summary>
    public int v { get; set; } = 1;
    public string mac { get; set; } = "";
    public string data { get; set; } = ""; // the exact JSON string that was tagged
}
