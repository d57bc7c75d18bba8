/*
 * Immutable record holding a snapshot of cabin audio settings and track counts; the attributes fix
 * the camelCase JSON keys, so renaming a property does not change its serialized name.
 */
namespace Melsavio.Services;

using System.Text.Json.Serialization;

public sealed record CabinAudioSettingsSnapshot(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("languagePreference")] string LanguagePreference,
    [property: JsonPropertyName("resolvedLanguage")] string ResolvedLanguage,
    [property: JsonPropertyName("bundledCount")] int BundledCount,
    [property: JsonPropertyName("customCount")] int CustomCount,
    [property: JsonPropertyName("musicTrackCount")] int MusicTrackCount,
    [property: JsonPropertyName("announcementMuted")] bool AnnouncementMuted,
    [property: JsonPropertyName("musicMuted")] bool MusicMuted);
