namespace Melsavio.Services;

/// <summary>Atomic JSON file of saved event ids.</summary>
public sealed class WorldEventSavedStore : IWorldEventSavedStore
{
    private readonly string _path;

    public WorldEventSavedStore(string path) => _path = path;

    public IReadOnlyCollection<string> Load()
    {
        try
        {
            // A missing file raises an IOException subtype and a JSON "null" deserializes to null;
            // both yield an empty set.
            return System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(_path)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return []; // an unreadable file never blocks opening Events
        }
    }

    public void Save(IReadOnlyCollection<string> eventIds)
    {
        // A relative path resolves against the working directory, so the parent is never empty.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // Writing to a sibling temp file and then moving it over the target means an interrupted
        // write leaves the previous file intact.
        var temp = _path + ".tmp";
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(eventIds));
        File.Move(temp, _path, overwrite: true);
    }
}
