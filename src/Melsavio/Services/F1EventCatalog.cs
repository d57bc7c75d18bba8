/*
 * Loads the season's event list from a JSON resource embedded in the assembly and exposes it as
 * one shared read-only list.
 */
using System.IO;
using System.Text.Json;
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// 2026 Formula 1 event catalog, loaded from an embedded JSON resource.
/// </summary>
public static class F1EventCatalog
{
    public const int Season = 2026;
    public const string CalendarUrl = "https://www.formula1.com/en/racing/2026";

    /// <summary>
    /// Filled by the static initializer on the class's first use, so a missing resource or a null
    /// result throws from there and the list is never rebuilt.
    /// </summary>
    public static IReadOnlyList<WorldEvent> Events { get; } = Load();

    private static IReadOnlyList<WorldEvent> Load()
    {
        using var stream = typeof(F1EventCatalog).Assembly.GetManifestResourceStream("Melsavio.Data.WorldEvents.json")
            ?? throw new InvalidDataException("The event catalog is missing.");
        // Property names bind case-insensitively, so keys that differ only in case still map onto
        // WorldEvent; a JSON literal null reaches the throw.
        return JsonSerializer.Deserialize<WorldEvent[]>(
                   stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? throw new InvalidDataException("The event catalog is empty.");
    }
}
