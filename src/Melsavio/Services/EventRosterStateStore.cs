using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Melsavio.Services;

/// <summary>Event ids a career has added to its roster, as last seen on this device.</summary>
public sealed record EventRosterStateSnapshot(string Username, IReadOnlyCollection<string> EventIds)
{
    public static EventRosterStateSnapshot Empty(string username) => new(username, Array.Empty<string>());
}

/// <summary>
/// Per-account JSON file under <c>AppPaths.Root/event-roster</c>; the file name is
/// SHA-256 of the uid so the raw uid is not exposed. An unreadable file reads as empty.
/// </summary>
public static class EventRosterStateStore
{
    /// <summary>
    /// A null uid hashes the same as an empty one, so both share one file name.
    /// </summary>
    private static string PathFor(string uid) => Path.Combine(AppPaths.Root, "event-roster",
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uid ?? string.Empty))) + ".json");

    public static EventRosterStateSnapshot Load(string username, string uid)
    {
        try
        {
            var stored = JsonSerializer.Deserialize<EventRosterStateSnapshot>(File.ReadAllText(PathFor(uid)));
            // A file saved under another username reads as empty rather than leaking its ids, and
            // a missing id list becomes an empty array.
            return stored is not null && string.Equals(stored.Username, username, StringComparison.Ordinal)
                ? stored with { EventIds = stored.EventIds ?? Array.Empty<string>() }
                : EventRosterStateSnapshot.Empty(username);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return EventRosterStateSnapshot.Empty(username);
        }
    }

    public static void Save(string uid, EventRosterStateSnapshot snapshot)
    {
        var path = PathFor(uid);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing a temp file and moving it over the target means the existing file is replaced
        // only after the full text is written.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(snapshot));
        File.Move(temp, path, overwrite: true);
    }
}
