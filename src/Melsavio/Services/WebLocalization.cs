using System.Text.Json;
using System.Text.Json.Nodes;
using WebViewControl;

namespace Melsavio.Services;

/// <summary>
/// Carries the app language into the embedded web maps: the map page reads
/// <c>window.melsavioLocale</c> and, when defined, <c>setMapLanguage(locale)</c> re-labels its UI.
/// </summary>
public static class WebLocalization
{
    /// <summary>Script that hands the current language and its catalog to the map page.</summary>
    public static string MapScript
    {
        get
        {
            var loc = LocalizationService.Instance;
            // Only Korean sends its catalog; other languages get an empty one and keep the page's
            // own labels.
            var locale = JsonSerializer.Serialize(new
            {
                language = loc.Language,
                strings = loc.IsKorean ? loc.Translations : new Dictionary<string, string>()
            });
            return "window.melsavioLocale = " + locale + ";"
                + "if (typeof setMapLanguage === 'function') setMapLanguage(window.melsavioLocale);";
        }
    }

    /// <summary>Localises the map page of <paramref name="view"/> after every top-level navigation.</summary>
    public static void AttachMap(WebView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        view.Navigated += (_, frameName) =>
        {
            // A non-empty frame name means a subframe load; only the top document gets the script.
            if (!string.IsNullOrEmpty(frameName)) return;
            try { view.ExecuteScript(MapScript); }
            catch { /* the map stays in English */ }
        };
    }

    /// <summary>Translates the display texts of a grading HUD payload; codes and numbers are kept.</summary>
    public static string TranslateGrading(string hudJson)
    {
        if (string.IsNullOrEmpty(hudJson) || !LocalizationService.Instance.IsKorean) return hudJson;
        try
        {
            var node = JsonNode.Parse(hudJson);
            if (node is null) return hudJson;
            Translate(node);
            return node.ToJsonString();
        }
        catch (JsonException)
        {
            return hudJson;
        }
    }

    private static void Translate(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
                // Snapshot first: replacing obj[key] while enumerating the object would throw.
                foreach (var (key, value) in obj.ToList())
                {
                    if (value is JsonValue v && v.TryGetValue<string>(out var text))
                    {
                        // Values under "k" are kept. Numbers and booleans fail the string check,
                        // recurse, and match no case, so they stay unchanged.
                        if (key != "k") obj[key] = LocalizationService.Instance.Translate(text);
                    }
                    else if (value is not null)
                    {
                        Translate(value);
                    }
                }
                break;
            case JsonArray array:
                // Strings directly inside an array match no case and are not translated.
                foreach (var item in array)
                    if (item is not null) Translate(item);
                break;
        }
    }
}
