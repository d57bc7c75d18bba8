/*
 * Stores the interface language choice as a small JSON object at a caller-given path and turns it
 * into a concrete language. Normalize folds any input to "en", "ko" or "auto". Load and Save both
 * pass through it. Resolve maps "auto" to "ko" only when the current UI culture is Korean, and to
 * "en" otherwise.
 */
using System.Globalization;
using System.Text.Json;

namespace Melsavio.Services;

// The user's interface language choice: "auto" follows the system, or "en" / "ko".
public sealed class LanguagePreferences
{
    private readonly string _path;

    public LanguagePreferences(string path) => _path = path;

    /// <summary>
    /// Case and surrounding spaces are ignored, so " KO " gives "ko". Null, empty or any other
    /// value gives "auto".
    /// </summary>
    public static string Normalize(string? preference) =>
        preference?.Trim().ToLowerInvariant() switch
        {
            "en" => "en",
            "ko" => "ko",
            _ => "auto"
        };

    public string Load()
    {
        try
        {
            if (!File.Exists(_path)) return "auto";
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path));
            return Normalize(saved?.Language);
        }
        catch
        {
            // A missing, unreadable or malformed file falls back to "auto" instead of throwing.
            return "auto";
        }
    }

    public string Resolve(string preference) =>
        Normalize(preference) switch
        {
            "auto" => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko" ? "ko" : "en",
            var language => language
        };

    public void Save(string preference)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(new Saved { Language = Normalize(preference) }));
    }

    private sealed class Saved
    {
        public string? Language { get; set; }
    }
}
