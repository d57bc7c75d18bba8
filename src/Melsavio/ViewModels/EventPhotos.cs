/*
 * Reads photo credit records from a JSON resource built into the assembly and indexes them by Id.
 */
using System.Text.Json;

namespace Melsavio.ViewModels;

public sealed record EventPhoto(
    string Id,
    string Author,
    string License,
    string SourceUrl,
    string LicenseUrl);

public static class EventPhotos
{
    /// <summary>
    /// Loaded once, when the class is first used; later reads share the same dictionary.
    /// </summary>
    public static IReadOnlyDictionary<string, EventPhoto> All { get; } = Load();

    private static IReadOnlyDictionary<string, EventPhoto> Load()
    {
        using var stream = typeof(EventPhotos).Assembly.GetManifestResourceStream(
            "Melsavio.Data.EventPhotos.json")!;
        var photos = JsonSerializer.Deserialize<EventPhoto[]>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        // ToDictionary throws if two records share an Id.
        return photos.ToDictionary(p => p.Id);
    }
}
