/*
 * Finds a landscape photo of a given airport on Wikimedia Commons and checks its licence, size,
 * aspect and file name. It then downloads a scaled copy into a local cache folder and returns the
 * file path with a credit line. TryGetBackgroundAsync drives the whole path. It consults a JSON
 * index of per-ICAO entries, then gets a Commons file name from the override table, from Wikidata
 * lookups by ICAO and IATA code, or from a Wikipedia page summary, fetches that file's metadata
 * and downloads it once it passes IsUsable. The index lives in memory behind one lock and is
 * rewritten to disk after each outcome, so later runs can skip the network. Exceptions are logged
 * and record nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio.Services
{
    /// <summary>
    /// Airport departure/arrival backdrop source: a real photo of the actual
    /// airport, sourced from Wikimedia Commons and license-checked
    /// (CC/PDM/KOGL only). The credit is returned with the image.
    ///
    /// Resolution (cached): hardcoded overrides win, then the Wikidata item's
    /// photo, then the Wikipedia lead image.
    ///
    /// Every step can fail → null → UI keeps the generic picture.
    /// </summary>
    public sealed class AirportImageService : IAirportImageService
    {
        /// <summary>
        /// Each lookup creates its own client from this factory and sets that client's timeout and
        /// User-Agent.
        /// </summary>
        private readonly IHttpClientFactory _httpFactory;
        /// <summary>
        /// Holds one "&lt;ICAO&gt;.jpg" per resolved airport next to the index file.
        /// </summary>
        private static readonly string CacheDir = Path.Combine(AppPaths.Root, "airport-images");
        /// <summary>
        /// Persisted form of the in-memory index: a JSON object keyed by upper-case ICAO code.
        /// </summary>
        private static readonly string IndexPath = Path.Combine(CacheDir, "_index.json");

        /// <summary>Commons User-Agent policy: app name + contact.</summary>
        private const string UserAgent = "Melsavio/1.0 (airport image client; https://melsavio-app.example)";

        /// <summary>
        /// Airports pinned to a specific Commons file instead of the automatic
        /// Wikidata/Wikipedia lookup.
        /// </summary>
        private static readonly Dictionary<string, string> Overrides = new(StringComparer.OrdinalIgnoreCase)
        {
            ["EGLL"] = "Heathrow Airport Terminal 2, London, England - Diliff.jpg",
        };

        /// <summary>
        /// Compared against the width Commons reports for the original file; for example, an 800
        /// px-wide original is rejected.
        /// </summary>
        private const int MinWidth = 1000;      // ignore thumbnails/diagrams
        /// <summary>
        /// Only used to build the download URL; IsUsable never compares against it.
        /// </summary>
        private const int ThumbWidth = 1280;    // request a scaled-down copy

        // Commons licence gate: very permissive only.
        private static readonly Regex LicenseAllow = new(
            @"^(CC0|Public domain|CC BY([- ]SA)? ?\d|KOGL Type 1)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// LicenseAllow is anchored to the start of the short licence name, so "CC BY-SA 4.0" and
        /// "CC BY 2.0" pass, while "CC BY-NC 2.0" fails because a digit must follow "BY" or
        /// "BY-SA". LicenseDeny then rejects any name containing one of its words anywhere in it.
        /// </summary>
        private static readonly Regex LicenseDeny = new(
            @"GFDL|non-?free|fair use|all rights", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matched anywhere in the Commons file name, case-insensitively, so "Terminal layout.jpg"
        /// or any ".svg" file is refused even with an allowed licence.
        /// </summary>
        private static readonly Regex BadName = new(
            @"(?i)\.svg$|diagram|schematic|map|layout|plan|logo|seal", RegexOptions.Compiled);

        /// <summary>One cache index entry.</summary>
        private sealed class Entry
        {
            /// <summary>
            /// Status strings are compared literally in TryGetBackgroundAsync; any other value
            /// falls through the cache checks and is resolved again.
            /// </summary>
            public string Status { get; set; } = "";   // Resolved | Missing | Failed
            /// <summary>
            /// Recorded with the entry, but cache hits read the image from
            /// CacheDir/&lt;ICAO&gt;.jpg, not from this name.
            /// </summary>
            public string? File { get; set; }
            public string? License { get; set; }
            /// <summary>
            /// Already HTML-stripped and cut to 80 characters by StripHtml before it is stored.
            /// </summary>
            public string? Artist { get; set; }
            public string? CreditUrl { get; set; }
            public bool AttributionRequired { get; set; }
            /// <summary>
            /// Drives the 30-day retry window for Failed entries; for other statuses it is only
            /// recorded.
            /// </summary>
            public DateTime FetchedUtc { get; set; }
        }

        public AirportImageService(IHttpClientFactory httpFactory)
        {
            _httpFactory = httpFactory;
        }

        /// <summary>
        /// Null until EnsureIndexLoaded runs; after that, all calls share it and only read or
        /// change it while holding _indexLock.
        /// </summary>
        private Dictionary<string, Entry>? _index;
        private readonly object _indexLock = new();

        public async Task<AirportImageResult?> TryGetBackgroundAsync(Models.Airport? airport,
            CancellationToken ct = default)
        {
            // Without an ICAO code there is no cache key, so nothing is looked up or stored.
            if (airport == null || string.IsNullOrWhiteSpace(airport.IcaoCode)) return null;
            // Normalised so " egll" and "EGLL" share one index entry and one cached file.
            string icao = airport.IcaoCode.Trim().ToUpperInvariant();

            try
            {
                // 1) cache
                EnsureIndexLoaded();
                var cached = GetEntry(icao);
                if (cached != null)
                {
                    // Missing entries have no expiry, so an airport that once yielded no usable
                    // photo is not looked up again while the index keeps that entry.
                    if (cached.Status == "Missing") return null;
                    if (cached.Status == "Resolved")
                    {
                        string cachedFile = Path.Combine(CacheDir, icao + ".jpg");
                        // The index and the folder can disagree, for example when the file was
                        // deleted. A Resolved entry without its file falls through and is resolved
                        // again.
                        if (File.Exists(cachedFile))
                            return new AirportImageResult(cachedFile, BuildCredit(cached), cached.CreditUrl);
                    }
                    else if (cached.Status == "Failed" && (DateTime.UtcNow - cached.FetchedUtc).TotalDays < 30)
                    {
                        // Example: a Failed entry written 10 days ago returns null here; at 31
                        // days the check fails and the code goes on to the network.
                        return null; // recent failure — don't hammer the network
                    }
                    // file missing or old failure → re-resolve
                }

                // The 8-second timeout applies per request. A timeout surfaces as an exception
                // caught below, which logs and stores nothing, so the next call tries again.
                var client = _httpFactory.CreateClient();
                client.Timeout = TimeSpan.FromSeconds(8);
                // If the structured parse is refused, the header is added by name instead.
                if (!client.DefaultRequestHeaders.UserAgent.TryParseAdd(UserAgent))
                    client.DefaultRequestHeaders.Add("User-Agent", UserAgent);

                // 2) resolve a photo File: — overrides take priority
                string? file = Overrides.TryGetValue(icao, out var forced)
                    ? forced
                    : await ResolveViaWikidataAsync(client, icao, airport.IataCode, ct);
                // Reached when Wikidata finds no item or no photo; override names are non-empty,
                // so an override skips this fallback.
                if (string.IsNullOrWhiteSpace(file))
                    file = await ResolveViaWikipediaLeadAsync(client, airport.Name, ct);
                if (string.IsNullOrWhiteSpace(file))
                {
                    // No source gave a candidate file; storing Missing stops all three lookups
                    // from repeating on later calls.
                    SaveEntry(icao, new Entry { Status = "Missing", FetchedUtc = DateTime.UtcNow });
                    return null;
                }

                // 3) license + size gate (CC/PDM/KOGL only)
                var meta = await GetImageInfoAsync(client, file, ct);
                // An overridden file goes through the same gate, and failing it stores Missing
                // rather than trying the next source.
                if (meta == null || !IsUsable(meta, file))
                {
                    SaveEntry(icao, new Entry { Status = "Missing", FetchedUtc = DateTime.UtcNow });
                    return null;
                }

                // 4) download the already-thumbnailed rendition (no scaling code)
                Directory.CreateDirectory(CacheDir);
                // Same path the cache check builds, so later calls find this file.
                string dest = Path.Combine(CacheDir, icao + ".jpg");
                if (!await DownloadAsync(client, file, dest, ct))
                {
                    // Only a download problem counts as Failed and earns the 30-day retry; lookup
                    // and licence outcomes are stored as Missing.
                    SaveEntry(icao, new Entry { Status = "Failed", FetchedUtc = DateTime.UtcNow });
                    return null;
                }

                // Credit fields are persisted so a cache hit can rebuild the same credit line
                // without another metadata request.
                var entry = new Entry
                {
                    Status = "Resolved",
                    File = file,
                    License = meta.License,
                    Artist = StripHtml(meta.Artist),
                    CreditUrl = meta.DescriptionUrl,
                    AttributionRequired = meta.AttributionRequired,
                    FetchedUtc = DateTime.UtcNow,
                };
                SaveEntry(icao, entry);
                return new AirportImageResult(dest, BuildCredit(entry), entry.CreditUrl);
            }
            catch (Exception ex)
            {
                // Also catches cancellation, timeouts and network errors; the index is left
                // untouched, so the airport is retried next time.
                Console.Error.WriteLine($"[Melsavio] airport image failed for {icao}: {ex.Message}");
                return null;
            }
        }

        // ---- resolution -------------------------------------------------

        /// <summary>Best: the Wikidata item whose ICAO (P239) / IATA (P238) is
        /// this airport, then its photo (P18).</summary>
        private async Task<string?> ResolveViaWikidataAsync(HttpClient client, string icao, string? iata,
            CancellationToken ct)
        {
            // The ICAO match is tried first; the IATA code is searched only when no item carries
            // this ICAO value.
            string? qid = await FindItemByStatementAsync(client, "P239", icao, ct);
            qid ??= string.IsNullOrWhiteSpace(iata)
                ? null
                : await FindItemByStatementAsync(client, "P238", iata.Trim().ToUpperInvariant(), ct);
            return qid == null ? null : await GetP18Async(client, qid, ct);
        }

        /// <summary>
        /// Uses the search API with a haswbstatement filter, so only items holding that exact
        /// property value match, and srlimit=1 keeps just the top hit, whose title is the item id.
        /// A reply without query.search makes GetProperty throw, and that exception reaches the
        /// outer catch in TryGetBackgroundAsync.
        /// </summary>
        private async Task<string?> FindItemByStatementAsync(HttpClient client, string property, string value,
            CancellationToken ct)
        {
            string url = "https://www.wikidata.org/w/api.php?action=query&list=search&srnamespace=0&srlimit=1" +
                         "&format=json&formatversion=2&srsearch=" + Uri.EscapeDataString($"haswbstatement:{property}={value}");
            using var doc = await GetJsonAsync(client, url, ct);
            if (doc == null) return null;
            var search = doc.RootElement.GetProperty("query").GetProperty("search");
            if (search.GetArrayLength() == 0) return null;
            return search[0].GetProperty("title").GetString(); // "Q884"
        }

        private async Task<string?> GetP18Async(HttpClient client, string qid, CancellationToken ct)
        {
            string url = "https://www.wikidata.org/w/api.php?action=wbgetclaims" +
                         $"&entity={Uri.EscapeDataString(qid)}&property=P18&format=json";
            using var doc = await GetJsonAsync(client, url, ct);
            if (doc == null) return null;
            if (!doc.RootElement.TryGetProperty("claims", out var claims)) return null;
            if (!claims.TryGetProperty("P18", out var p18) || p18.GetArrayLength() == 0) return null;
            // Returns the first P18 claim whose main value is a string file name; claims without
            // such a value are skipped.
            foreach (var claim in p18.EnumerateArray())
            {
                if (claim.TryGetProperty("mainsnak", out var mainsnak) &&
                    mainsnak.TryGetProperty("datavalue", out var dataValue) &&
                    dataValue.TryGetProperty("value", out var value) &&
                    value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString(); // "Foo.jpg"
                }
            }
            return null;
        }

        /// <summary>Fallback: the Wikipedia article's own lead image (the
        /// infobox photo), via the page-summary endpoint.</summary>
        private async Task<string?> ResolveViaWikipediaLeadAsync(HttpClient client, string name,
            CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // The airport name is used unchanged as the page title, so this only finds a photo
            // when the name matches an English Wikipedia page.
            string url = "https://en.wikipedia.org/api/rest_v1/page/summary/" + Uri.EscapeDataString(name);
            using var doc = await GetJsonAsync(client, url, ct);
            if (doc == null) return null;
            try
            {
                var root = doc.RootElement;
                JsonElement img;
                // originalimage is preferred; thumbnail is read only when originalimage is absent.
                if (!root.TryGetProperty("originalimage", out img) && !root.TryGetProperty("thumbnail", out img))
                    return null;
                if (!img.TryGetProperty("source", out var src)) return null;
                string? source = src.GetString();
                if (string.IsNullOrEmpty(source)) return null;
                // .../wikipedia/commons/thumb/8/8c/Heathrow_Airport_Terminal_1_and_2.jpg/330px-X.jpg
                // or .../wikipedia/commons/3/3a/Foo.jpg — take the basename
                var parts = source.Split('/');
                // Split returns at least one element, so [^1] exists even for a source with no
                // slash.
                string basename = parts[^1];
                // Example: "330px-Foo_Bar.jpg" becomes "Foo_Bar.jpg"; a name without the size
                // prefix is kept, and percent escapes are decoded.
                return Uri.UnescapeDataString(Regex.Replace(basename, @"^\d+px-", ""));
            }
            catch
            {
                return null;
            }
        }

        // ---- metadata & download ----------------------------------------

        private sealed record ImgMeta(int Width, int Height, string? License, string? Artist,
            bool AttributionRequired, string? DescriptionUrl);

        /// <summary>
        /// One request asks for url, size and extmetadata of the File: page. Because
        /// formatversion=2 makes pages an array, pages[0] is the single requested title. A
        /// "missing" flag, absent imageinfo or any parse error gives null.
        /// </summary>
        private async Task<ImgMeta?> GetImageInfoAsync(HttpClient client, string file, CancellationToken ct)
        {
            // Commons File: page title + imageinfo (one request)
            string title = "File:" + file;
            string url =
                "https://commons.wikimedia.org/w/api.php?action=query&prop=imageinfo" +
                "&iiprop=" + Uri.EscapeDataString("url|size|extmetadata") +
                "&format=json&formatversion=2&titles=" + Uri.EscapeDataString(title);
            using var doc = await GetJsonAsync(client, url, ct);
            if (doc == null) return null;
            try
            {
                var pages = doc.RootElement.GetProperty("query").GetProperty("pages");
                if (pages.GetArrayLength() == 0) return null;
                var page = pages[0];
                if (page.TryGetProperty("missing", out _)) return null;
                if (!page.TryGetProperty("imageinfo", out var infos) || infos.GetArrayLength() == 0)
                    return null;
                var info = infos[0];

                // A missing width becomes 0 and fails the MinWidth test; a missing height becomes
                // 0 and passes the aspect test.
                int width = info.TryGetProperty("width", out var wEl) ? wEl.GetInt32() : 0;
                int height = info.TryGetProperty("height", out var hEl) ? hEl.GetInt32() : 0;
                string? desc = info.TryGetProperty("descriptionurl", out var dEl) ? dEl.GetString() : null;

                string? license = null, artist = null;
                bool attr = false;
                if (info.TryGetProperty("extmetadata", out var ext))
                {
                    license = ExtValue(ext, "LicenseShortName");
                    artist = ExtValue(ext, "Artist");  // HTML allowed; stripped on use
                    // Commons reports this flag as text; only a case-insensitive "true" sets it,
                    // and any other value or absence leaves it false.
                    attr = string.Equals(ExtValue(ext, "AttributionRequired"), "true", StringComparison.OrdinalIgnoreCase);
                }
                return new ImgMeta(width, height, license, artist, attr, desc);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each extmetadata key holds an object whose "value" property carries the text; an absent
        /// key or value gives null.
        /// </summary>
        private static string? ExtValue(JsonElement extmetadata, string key)
        {
            if (extmetadata.TryGetProperty(key, out var entry) &&
                entry.TryGetProperty("value", out var val))
                return val.GetString();
            return null;
        }

        /// <summary>
        /// Every condition must hold. Aspect example: 1200×1300 passes because 1200 ≥ 1170, while
        /// 1000×1200 fails because 1000 &lt; 1080.
        /// </summary>
        private static bool IsUsable(ImgMeta m, string file) =>
            !string.IsNullOrWhiteSpace(m.License)
            && LicenseAllow.IsMatch(m.License)
            && !LicenseDeny.IsMatch(m.License)
            && m.Width >= MinWidth
            && m.Width >= m.Height * 0.9                       // landscape-ish
            && !BadName.IsMatch(file);

        /// <summary>Download the Commons-scaled thumbnail. Stored as
        /// &lt;ICAO&gt;.jpg in the cache folder.</summary>
        private async Task<bool> DownloadAsync(HttpClient client, string file, string dest, CancellationToken ct)
        {
            try
            {
                // Commons serves scaled renditions at a real, fetchable URL —
                // request one <=ThumbWidth wide so huge originals aren't downloaded.
                string url = $"https://commons.wikimedia.org/wiki/Special:FilePath/{Uri.EscapeDataString(file)}" +
                             $"?width={ThumbWidth}";
                // ResponseHeadersRead lets the status be checked before the body is read; the
                // whole body is then buffered in memory.
                using var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!resp.IsSuccessStatusCode) return false;
                var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
                // Bodies under 2048 bytes are refused, so a tiny or empty reply becomes a Failed
                // result.
                if (bytes.Length < 2048) return false;
                // Writing to a .tmp file first means dest is replaced only after the whole image
                // is on disk; if writing fails, the old file stays and false is returned.
                string tmp = dest + ".tmp";
                await File.WriteAllBytesAsync(tmp, bytes, ct);
                // File.Move without overwrite throws when the target exists, hence the delete
                // first.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
                return true;
            }
            catch { return false; }
        }

        // ---- json / credit ----------------------------------------------

        private static async Task<JsonDocument?> GetJsonAsync(HttpClient client, string url, CancellationToken ct)
        {
            try
            {
                // Only JSON errors become null here; HTTP exceptions and cancellations propagate
                // to the caller.
                using var resp = await client.GetAsync(url, ct);
                if (!resp.IsSuccessStatusCode) return null;
                await using var stream = await resp.Content.ReadAsStreamAsync(ct);
                // The caller owns the returned document and disposes it with using.
                return await JsonDocument.ParseAsync(stream, default, ct);
            }
            catch (JsonException) { return null; }
        }

        /// <summary>"© Artist · CC BY-SA 4.0 · Wikimedia Commons".</summary>
        private static string BuildCredit(Entry e)
        {
            // With no artist the name becomes "Wikimedia Commons", and an empty licence drops its
            // segment: artist "Photographer" with no licence gives "© Photographer · Wikimedia
            // Commons".
            string who = string.IsNullOrWhiteSpace(e.Artist) ? "Wikimedia Commons" : e.Artist!;
            string lic = string.IsNullOrWhiteSpace(e.License) ? "" : $" · {e.License}";
            return $"© {who}{lic} · Wikimedia Commons";
        }

        /// <summary>Commons artist field is often HTML (&lt;a&gt; profile links).
        /// Pure-string tag strip + entity cleanup; truncated so a pathological
        /// multi-KB field can't inflate every cached entry.</summary>
        private static string? StripHtml(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return s;
            // Tags are removed by a plain pattern, so "<a href=…>Photographer</a>" becomes
            // "Photographer"; only the &amp; and &nbsp; entities are replaced.
            var stripped = Regex.Replace(s, @"<[^>]+>", "");
            stripped = stripped.Replace("&amp;", "&").Replace("&nbsp;", " ").Trim();
            // Cut at 80 characters and trimmed again, so a cut that lands after a space leaves no
            // trailing space.
            return stripped.Length <= 80 ? stripped : stripped[..80].Trim();
        }

        // ---- index ------------------------------------------------------

        private void EnsureIndexLoaded()
        {
            // The unlocked test skips the lock once the index is loaded; the second test inside
            // the lock stops two threads from loading it twice.
            if (_index != null) return;
            lock (_indexLock)
            {
                if (_index != null) return;
                try
                {
                    // A missing or unreadable index, or one that deserialises to null, starts
                    // empty; the next SaveEntry overwrites the file.
                    _index = File.Exists(IndexPath)
                        ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(IndexPath))
                          ?? new Dictionary<string, Entry>()
                        : new Dictionary<string, Entry>();
                }
                catch { _index = new Dictionary<string, Entry>(); }
            }
        }

        /// <summary>
        /// Returns the shared Entry instance held in the index, not a copy.
        /// </summary>
        private Entry? GetEntry(string icao)
        {
            lock (_indexLock)
                return _index != null && _index.TryGetValue(icao, out var e) ? e : null;
        }

        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

        /// <summary>
        /// Rewrites the whole index file on every call while holding the lock, so concurrent saves
        /// cannot interleave their writes; write errors are ignored, and the entry still lives in
        /// memory for this run.
        /// </summary>
        private void SaveEntry(string icao, Entry entry)
        {
            lock (_indexLock)
            {
                // Covers a call made before EnsureIndexLoaded assigned the dictionary.
                _index ??= new Dictionary<string, Entry>();
                _index[icao] = entry;
                try
                {
                    Directory.CreateDirectory(CacheDir);
                    File.WriteAllText(IndexPath, JsonSerializer.Serialize(_index, JsonOpts));
                }
                catch { /* cache is best-effort */ }
            }
        }
    }
}
