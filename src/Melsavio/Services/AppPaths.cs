namespace Melsavio.Services;

// Where Melsavio keeps its per-user data (careers, sessions, logs, caches).
public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Melsavio");

    // Every data directory that may hold identity data written by this app.
    public static IReadOnlyList<string> KnownIdentityDataRoots { get; } = new[] { Root };

    // A profile photo copied into "<root>/profile" keeps an absolute path. When the data
    // directory moved, point the photo at the same file under the current root.
    public static bool TryRebaseOwnedProfilePhoto(string? photoPath, string root, out string rebased)
    {
        rebased = photoPath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(photoPath) || !Path.IsPathRooted(photoPath)) return false;
        var fileName = Path.GetFileName(photoPath);
        if (!fileName.StartsWith("avatar_", StringComparison.Ordinal) ||
            !string.Equals(Path.GetFileName(Path.GetDirectoryName(photoPath)), "profile", StringComparison.OrdinalIgnoreCase))
            return false;
        var candidate = Path.Combine(root, "profile", fileName);
        if (string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(photoPath), StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(candidate))
            return false;
        rebased = candidate;
        return true;
    }
}
