// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI, a separate NuGet package
// that throws PlatformNotSupportedException on Linux). This stand-in really encrypts: AES-256-GCM
// under a random 32-byte key kept in a per-user key file,
//   <ApplicationData>/melsavio-dpapi/key   (~/.config/melsavio-dpapi/key on Linux; 0600, dir 0700)
// created on first use. The scope byte and the optional entropy are bound in as associated data,
// so a blob only opens with the same entropy and scope. Output: nonce(12) | tag(16) | ciphertext.
// Unprotect throws CryptographicException on a wrong entropy/scope, a tampered blob or another key.
// Both scopes use the per-user key here (LocalMachine is not machine-wide in this stand-in).
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly object KeyGate = new();
    private static (string Path, byte[] Key)? _cachedKey;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        CheckScope(scope);

        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        var tag = output.AsSpan(NonceSize, TagSize);
        var ciphertext = output.AsSpan(NonceSize + TagSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
        aes.Encrypt(nonce, userData, ciphertext, tag, AssociatedData(optionalEntropy, scope));
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        CheckScope(scope);
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is not a protected blob (too short).");
        }

        var plaintext = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
        // AuthenticationTagMismatchException (a CryptographicException) on any mismatch.
        aes.Decrypt(
            encryptedData.AsSpan(0, NonceSize),
            encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize),
            plaintext,
            AssociatedData(optionalEntropy, scope));
        return plaintext;
    }

    private static void CheckScope(DataProtectionScope scope)
    {
        if (scope is not (DataProtectionScope.CurrentUser or DataProtectionScope.LocalMachine))
        {
            throw new ArgumentOutOfRangeException(nameof(scope));
        }
    }

    private static byte[] AssociatedData(byte[]? entropy, DataProtectionScope scope)
    {
        var data = new byte[1 + (entropy?.Length ?? 0)];
        data[0] = (byte)scope;
        entropy?.CopyTo(data, 1);
        return data;
    }

    private static byte[] LoadOrCreateKey()
    {
        var root = Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrEmpty(root))
        {
            throw new CryptographicException("There is no per-user application-data folder for the key.");
        }
        var directory = Path.Combine(root, "melsavio-dpapi");
        var path = Path.Combine(directory, "key");

        lock (KeyGate)
        {
            if (_cachedKey is { } cached && cached.Path == path && File.Exists(path))
            {
                return cached.Key;
            }
            if (!File.Exists(path))
            {
                CreateKeyFile(directory, path);
            }
            var key = File.ReadAllBytes(path);
            if (key.Length != KeySize)
            {
                throw new CryptographicException($"The key file '{path}' is damaged.");
            }
            _cachedKey = (path, key);
            return key;
        }
    }

    private static void CreateKeyFile(string directory, string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
        }
        else
        {
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // Written under a unique name, then moved into place without overwriting: a racing
        // process either wins or reads the key that won.
        var temporary = Path.Combine(directory, $"key.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp");
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        try
        {
            using (var stream = new FileStream(temporary, options))
            {
                stream.Write(RandomNumberGenerator.GetBytes(KeySize));
                stream.Flush(flushToDisk: true);
            }
            try
            {
                File.Move(temporary, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another process created the key first; use that one.
            }
        }
        finally
        {
            try { File.Delete(temporary); } catch (IOException) { }
        }
    }
}
