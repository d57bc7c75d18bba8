/*
 * Describes published route-catalog updates and keeps the local files that let an update be
 * applied and rolled back. RouteActivationJournal saves the prior database pointer, the airlines
 * map bytes and the prior applied and dismissed state as JSON. Later it can restore the map, or it
 * is quarantined when it cannot be read. RouteUpdateState persists which version was applied or
 * dismissed. Journal, marker, map-restore and state writes go through RouteUpdateAtomicFile, which
 * writes a flushed temporary file and renames it over the target.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melsavio.Utils;

namespace Melsavio.Services;

public sealed class RouteCatalogUpdate
{
    public string Version { get; set; } = string.Empty;
    public string Title { get; set; } = "New routes available";
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// Computed for display only and excluded from JSON, so it is neither written nor read in
    /// payloads.
    /// </summary>
    [JsonIgnore]
    public string DisplaySummary
    {
        get
        {
            // Keeps only the text before the first "Catalog:" in any letter case, so "Adds 12
            // routes. Catalog: v5" becomes "Adds 12 routes.". If nothing readable remains, the
            // route counts are used, and if all three are zero a fixed sentence is returned.
            var summary = Summary.Trim();
            var databaseSummaryIndex = summary.IndexOf("Catalog:", StringComparison.OrdinalIgnoreCase);
            if (databaseSummaryIndex >= 0)
                summary = summary[..databaseSummaryIndex].Trim();
            if (!string.IsNullOrWhiteSpace(summary))
                return summary;
            if (AddedRoutes > 0 || ChangedRoutes > 0 || RemovedRoutes > 0)
                return $"{AddedRoutes:N0} added, {ChangedRoutes:N0} changed, {RemovedRoutes:N0} removed.";
            return "New airline routes are available.";
        }
    }
    public long RoutesDbBytes { get; set; }
    public long CompressedBytes { get; set; }
    public int AddedRoutes { get; set; }
    public int ChangedRoutes { get; set; }
    public int RemovedRoutes { get; set; }
    public int TotalDiffs { get; set; }
    public string PublishedAtUtc { get; set; } = string.Empty;
    public string PublishedByUid { get; set; } = string.Empty;
    public string PackagePath { get; set; } = string.Empty;
    public string StorageBucket { get; set; } = string.Empty;
    public string StorageObject { get; set; } = string.Empty;
    public string MapStorageObject { get; set; } = string.Empty;
    public string RoutesDbSha256 { get; set; } = string.Empty;
}

public sealed class CatalogUpdateManifestResponse
{
    public bool Available { get; set; }
    public string? Title { get; set; }
    public string? Summary { get; set; }
    public string? PublishedAtUtc { get; set; }
    public string? RoutesDbSha256 { get; set; }
    public long RoutesDbBytes { get; set; }
    public long CompressedBytes { get; set; }
    public int AddedRoutes { get; set; }
    public int ChangedRoutes { get; set; }
    public int RemovedRoutes { get; set; }
    public string MinimumClientVersion { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}

internal sealed record DownloadedRoutePackage(
    string Version, byte[] CompressedDatabase, string AirlinesMapJson);

internal sealed record DisabledRouteUpdateRetirementResult(
    string Status, string BackupDirectory,
    string TargetDatabase,
    IReadOnlyList<string> Errors);

/// <summary>
/// Rollback record for a route activation: what is needed to return the pointer, map and update
/// state to their earlier values, stored as one JSON file under AppPaths.Root.
/// </summary>
internal sealed class RouteActivationJournal
{
    private const string FileName = "route-update-transaction.json";
    private const string RecoveryBlockFileName = "route-update-recovery-blocked.txt";
    public string PreviousPointer { get; set; } = null!;
    public string PreviousResolvedDbPath { get; set; } = string.Empty;
    public DateTime? PreviousPointerLastWriteUtc { get; set; }
    public bool PreviousMapExisted { get; set; }
    public string PreviousMapBase64 { get; set; } = string.Empty;
    public string PreviousAppliedVersion { get; set; } = string.Empty;
    public string PreviousAppliedPublishedAtUtc { get; set; } = string.Empty;
    public string PreviousDismissedVersion { get; set; } = string.Empty;
    public string PreviousDismissedPublishedAtUtc { get; set; } = string.Empty;
    public string PreviousAppliedDbPath { get; set; } = string.Empty;
    public string PreviousAppliedDbSha256 { get; set; } = string.Empty;
    public string PreviousAppliedClientVersion { get; set; } = string.Empty;

    private static string JournalPath => Path.Combine(AppPaths.Root, FileName);
    private static string RecoveryBlockPath => Path.Combine(AppPaths.Root, RecoveryBlockFileName);
    private static string MapPath => Path.Combine(AppPaths.Root, "airlines_map.json");
    public static bool HasRecoveryBlock => File.Exists(RecoveryBlockPath);

    /// <summary>
    /// The map's existence and bytes are read at call time, so this must run before a new map is
    /// written. A missing map is recorded as PreviousMapExisted false with an empty Base64 string
    /// rather than as an error.
    /// </summary>
    public static RouteActivationJournal Capture(
        DbRouteSource.ActiveRouteDbPointerSnapshot previousPointer,
        string mapPath, string previousAppliedVersion,
        string previousAppliedPublishedAtUtc,
        string previousDismissedVersion,
        string previousDismissedPublishedAtUtc,
        string previousAppliedDbPath,
        string previousAppliedDbSha256,
        string previousAppliedClientVersion = "")
    {
        var mapExisted = File.Exists(mapPath);
        return new RouteActivationJournal
        {
            PreviousPointer = previousPointer.RawPointer,
            PreviousPointerLastWriteUtc = previousPointer.LastWriteUtc,
            PreviousResolvedDbPath = previousPointer.ResolvedDbPath,
            PreviousMapExisted = mapExisted,
            PreviousMapBase64 = mapExisted
                ? Convert.ToBase64String(File.ReadAllBytes(mapPath))
                : string.Empty,
            PreviousAppliedVersion = previousAppliedVersion,
            PreviousAppliedPublishedAtUtc = previousAppliedPublishedAtUtc,
            PreviousDismissedVersion = previousDismissedVersion,
            PreviousDismissedPublishedAtUtc = previousDismissedPublishedAtUtc,
            PreviousAppliedDbPath = previousAppliedDbPath,
            PreviousAppliedDbSha256 = previousAppliedDbSha256,
            PreviousAppliedClientVersion = previousAppliedClientVersion
        };
    }

    /// <summary>
    /// Rebuilds the pointer snapshot from the saved fields; with verifyResolvedPath false the
    /// recorded resolved database path is replaced by an empty string.
    /// </summary>
    public DbRouteSource.ActiveRouteDbPointerSnapshot PreviousPointerSnapshot(
        bool verifyResolvedPath = true)
    {
        return new DbRouteSource.ActiveRouteDbPointerSnapshot(
            PreviousPointer, PreviousPointerLastWriteUtc,
            verifyResolvedPath ? PreviousResolvedDbPath : string.Empty);
    }

    public void Save() => RouteUpdateAtomicFile.WriteAllText(
        JournalPath, JsonSerializer.Serialize(this, JsonOptions.Default));
    /// <summary>
    /// Returns null when no journal exists. A file holding the JSON literal null raises
    /// InvalidDataException and malformed JSON raises the serializer's exception, so absence and
    /// damage are told apart.
    /// </summary>
    public static RouteActivationJournal? Load()
        => File.Exists(JournalPath)
            ? JsonSerializer.Deserialize<RouteActivationJournal>(
                File.ReadAllText(JournalPath), JsonOptions.Default)
                ?? throw new InvalidDataException("Route activation recovery journal was empty.")
            : null;
    public static void QuarantineCorrupt()
    {
        try
        {
            if (!File.Exists(JournalPath)) return;
            // The suffix is a UTC timestamp to the second, and the move overwrites, so two
            // quarantines within one second keep only the later file.
            var quarantinePath = JournalPath + ".corrupt-" +
                                 DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            // The marker is written before the journal is moved, so the journal is not moved aside
            // without a marker naming it. HasRecoveryBlock stays true until the marker is deleted.
            RouteUpdateAtomicFile.WriteAllText(RecoveryBlockPath,
                "Route activation recovery is blocked by " +
                Path.GetFileName(quarantinePath) +
                ". Repair/remove it before clearing this marker.");
            File.Move(JournalPath, quarantinePath, true);
        }
        catch { }
    }
    /// <summary>
    /// Restores the fixed AppPaths.Root map: saved bytes are rewritten atomically if a map existed,
    /// otherwise any map created since capture is deleted.
    /// </summary>
    public void RestoreMap()
    {
        if (PreviousMapExisted)
        {
            var bytes = Convert.FromBase64String(PreviousMapBase64);
            RouteUpdateAtomicFile.WriteAllBytes(MapPath, bytes);
        }
        else if (File.Exists(MapPath))
        {
            File.Delete(MapPath);
        }
    }
    public void Delete() { if (File.Exists(JournalPath)) File.Delete(JournalPath); }
}

internal static class RouteUpdateAtomicFile
{
    public static void WriteAllText(string path, string content)
        => WriteAllBytes(path, System.Text.Encoding.UTF8.GetBytes(content));

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        var directory = Path.GetDirectoryName(path) ?? Environment.CurrentDirectory;
        Directory.CreateDirectory(directory);
        // The temporary file sits beside the target, so the final move is a rename within one
        // directory. The GUID keeps concurrent writers apart, and CreateNew fails rather than
        // reuse an existing file.
        var temp = Path.Combine(directory,
            Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew,
                       FileAccess.Write, FileShare.None, 81920,
                       FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                // Flush(true) with WriteThrough puts the bytes on disk before the rename makes
                // them visible at the target path.
                stream.Flush(true);
            }
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // Cleanup of the temporary file is best effort and the original exception is rethrown.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            throw;
        }
    }
}

internal sealed class RouteUpdateState
{
    private const string StateFileName = "route-update-state.json";
    public string AppliedVersion { get; set; } = string.Empty;
    public string AppliedPublishedAtUtc { get; set; } = string.Empty;
    public string DismissedVersion { get; set; } = string.Empty;
    public string DismissedPublishedAtUtc { get; set; } = string.Empty;
    public string AppliedDbPath { get; set; } = string.Empty;
    public string AppliedDbSha256 { get; set; } = string.Empty;
    public string AppliedClientVersion { get; set; } = string.Empty;

    public static RouteUpdateState Load()
        => Load(AppPaths.Root);

    /// <summary>
    /// Never throws: a missing, unreadable or null-valued file yields a fresh state with empty
    /// strings.
    /// </summary>
    internal static RouteUpdateState Load(string root)
    {
        try { var path = StatePath(root); if (File.Exists(path)) return JsonSerializer.Deserialize<RouteUpdateState>(File.ReadAllText(path), JsonOptions.Default) ?? new(); }
        catch { }
        return new();
    }
    public void Save()
        => Save(AppPaths.Root);

    /// <summary>
    /// Unlike Load, failures surface, wrapped in IOException with the original as inner exception.
    /// </summary>
    internal void Save(string root)
    {
        try
        {
            RouteUpdateAtomicFile.WriteAllText(StatePath(root),
                JsonSerializer.Serialize(this, JsonOptions.Default));
        }
        catch (Exception exception)
        {
            throw new IOException("Route update state could not be saved.", exception);
        }
    }
    private static string StatePath(string root)
        => Path.Combine(root, StateFileName);
}

/// <summary>
/// Shared by the journal and state: property names match regardless of case when reading, and
/// output is compact.
/// </summary>
internal static class JsonOptions { public static readonly JsonSerializerOptions Default = new() { PropertyNameCaseInsensitive = true, WriteIndented = false }; }
