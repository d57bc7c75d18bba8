/*
 * Translates English interface text into Korean from an embedded JSON catalog when the resolved
 * language is "ko", and otherwise returns the English unchanged. The constructor builds exact
 * source-to-Korean pairs, key-to-source pairs and placeholder templates compiled into anchored
 * regexes. Translate tries an exact match, then a cache, then the templates, then paragraph by
 * paragraph. SetPreference persists a new choice, clears the cache and raises PropertyChanged for
 * Revision so bound views can re-read their text.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Melsavio.Services;

// English in code is the canonical translation key. If the active catalog is
// missing an entry, the English source is displayed rather than a missing key.
public sealed class LocalizationService : INotifyPropertyChanged
{
    /// <summary>
    /// Shared instance built on first use; its preference file is language.json under
    /// AppPaths.Root.
    /// </summary>
    private static readonly Lazy<LocalizationService> Default = new(() =>
        new LocalizationService(new LanguagePreferences(Path.Combine(AppPaths.Root, "language.json"))));

    private readonly LanguagePreferences _preferences;
    private readonly Dictionary<string, string> _translations;
    private readonly Dictionary<string, string> _cache = new(StringComparer.Ordinal);
    private readonly object _cacheLock = new();
    private readonly Dictionary<string, string> _keys;
    /// <summary>
    /// Each template holds its compiled pattern, the longest literal fragment of its English source
    /// (a cheap substring check before matching), and the Korean text with {n} placeholders.
    /// </summary>
    private readonly (Regex Pattern, string Source, string Korean)[] _templates;

    public static LocalizationService Instance => Default.Value;
    public event PropertyChangedEventHandler? PropertyChanged;

    public LocalizationService(LanguagePreferences preferences)
    {
        _preferences = preferences;
        Preference = preferences.Load();
        Language = preferences.Resolve(Preference);
        using var stream = typeof(LocalizationService).Assembly
            .GetManifestResourceStream("Melsavio.Localization.Korean.json")
            ?? throw new InvalidOperationException("The embedded Korean language catalog is missing.");
        var entries = JsonSerializer.Deserialize<TranslationEntry[]>(stream)!;
        // ToDictionary throws on a repeated normalized Source or repeated Key, so such a catalog
        // makes construction fail.
        _translations = entries.ToDictionary(
            e => NormalizeLines(e.Source), e => e.Korean, StringComparer.Ordinal);
        _keys = entries.ToDictionary(e => e.Key, e => e.Source, StringComparer.Ordinal);
        // Only entries with {n} placeholders and a different Korean text become templates, sorted
        // by literal length so the most specific is tried first; "{0}h {1}m" has a literal length
        // of 3.
        _templates = entries
            .Where(e => e.Source != e.Korean && Regex.IsMatch(e.Source, @"\{\d+\}"))
            .OrderByDescending(e => Regex.Replace(e.Source, @"\{\d+\}", "").Length)
            .Select(e => (CreatePattern(NormalizeLines(e.Source)),
                Regex.Split(NormalizeLines(e.Source), @"\{\d+\}")
                    .OrderByDescending(part => part.Length).First(), e.Korean))
            .ToArray();
    }

    public string Preference { get; private set; }
    public string Language { get; private set; }
    public int Revision { get; private set; }
    public bool IsKorean => Language == "ko";
    /// <summary>
    /// An unknown key is treated as English source text itself.
    /// </summary>
    public string this[string key] => Translate(_keys.GetValueOrDefault(key, key));
    public IReadOnlyDictionary<string, string> Translations => _translations;

    public void SetPreference(string preference)
    {
        var normalized = LanguagePreferences.Normalize(preference);
        _preferences.Save(normalized);
        Preference = normalized;
        Language = _preferences.Resolve(normalized);
        // Cached results belong to the previous language, so they are dropped before Revision
        // announces the change.
        lock (_cacheLock) _cache.Clear();
        Revision++;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Revision)));
    }

    public string Translate(string source)
    {
        if (string.IsNullOrEmpty(source) || !IsKorean) return source ?? string.Empty;
        var normalized = NormalizeLines(source);
        // The exact dictionary is never written after construction, so this lookup runs outside
        // the lock.
        if (_translations.TryGetValue(normalized, out var exact)) return exact;
        lock (_cacheLock)
        {
            // The cache is keyed by the raw source, so CRLF and LF copies of one text are cached
            // separately.
            if (_cache.TryGetValue(source, out var cached)) return cached;
            var translated = TranslateTemplate(normalized);
            // With no template match, text containing blank-line breaks is split into paragraphs,
            // each passed through Translate again (the lock is re-entrant), and rejoined; "A\n\nB"
            // becomes the translations of "A" and "B" joined by a blank line.
            if (translated is null && normalized.Contains("\n\n", StringComparison.Ordinal))
                translated = string.Join("\n\n", normalized.Split("\n\n").Select(Translate));
            translated ??= source;
            // The cache is capped by clearing it wholesale at 2048 entries; untranslated text is
            // cached too, as itself.
            if (_cache.Count >= 2048) _cache.Clear();
            _cache[source] = translated;
            return translated;
        }
    }

    // The committed catalog uses LF. Normalize only transient CRLF copied from
    // clipboards, generated text, or content supplied by a data file.
    private static string NormalizeLines(string source) =>
        source.Replace("\r\n", "\n", StringComparison.Ordinal);

    private string? TranslateTemplate(string source)
    {
        foreach (var (regex, prefix, korean) in _templates)
        {
            // The regex runs only if the template's longest literal fragment appears in the text.
            if (!source.Contains(prefix, StringComparison.Ordinal)) continue;
            try
            {
                var match = regex.Match(source);
                if (!match.Success) continue;
                // Fills each {n} in the Korean text with the matching pN capture; for "{0}h {1}m"
                // and input "3h 20m", {0} becomes "3" and {1} becomes "20".
                return Regex.Replace(korean, @"\{(\d+)\}",
                    value => match.Groups["p" + value.Groups[1].Value].Value);
            }
            catch (RegexMatchTimeoutException)
            {
                // A match that exceeds the 100 ms timeout counts as no match, and the next
                // template is tried.
                continue;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds a pattern anchored at both ends: literal text is escaped, each {n} becomes a named
    /// group pn, and a repeated {n} becomes a backreference, so both occurrences must match the
    /// same text.
    /// </summary>
    private static Regex CreatePattern(string source)
    {
        // In date templates, a numeric alternative before another numeric
        // alternative could consume the first digit of a two-digit day. Keep
        // this as an additional month-only constraint.
        bool dayNumbers = source is "Jan {0}" or "Jun {0}" or "Feb {0}" or "Mar {0}" or "Apr {0}" or
            "May {0}" or "Jul {0}" or "Aug {0}" or "Sep {0}" or "Oct {0}" or "Nov {0}" or "Dec {0}";
        // Some templates combine a number with a quantity or descriptor. Constrain
        // only the exact patterns consumed by code, preserving unrelated numbers.
        bool timeDuration = source is "{0}m" or "{0}h {1}m";
        bool transactionAmount = source is "{0} more {1}" or "{0} flights" ||
            source.StartsWith("{0} networking credit", StringComparison.Ordinal);
        var groups = new HashSet<string>();
        var pattern = @"\A";
        var position = 0;
        foreach (Match token in Regex.Matches(source, @"\{(\d+)\}"))
        {
            pattern += Regex.Escape(source[position..token.Index]);
            var group = "p" + token.Groups[1].Value;
            // Month templates accept only days 1 to 31 with an optional leading zero; durations
            // and the first value of transaction templates need a digit followed by digits,
            // separators or spaces; every other placeholder matches lazily.
            var value = dayNumbers
                ? @"(?:0?[1-9]|[12][0-9]|3[01])"
                : timeDuration || (transactionAmount && group == "p0") ? @"[0-9][0-9.,\u00a0\u202f ]*" : ".*?";
            pattern += groups.Add(group)
                ? $"(?<{group}>{value})"
                : $@"\k<{group}>";
            position = token.Index + token.Length;
        }
        pattern += Regex.Escape(source[position..]) + @"\z";
        return new Regex(pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    }

    public sealed record TranslationEntry(string Key, string Source, string Korean);
}
