/*
 * Builds per-airport aviation weather briefings from a public weather API's METAR, TAF and airport
 * endpoints, and caches successful results for ten minutes per ICAO code. GetBriefingsAsync serves
 * fresh cache hits first. It then sends the three requests once for all remaining codes together,
 * indexes each returned array by station id, and hands each airport's three JSON objects to Build.
 * Build derives the runway list, the favored runway end from the wind, and display strings through
 * the Format helpers, which all read JSON through the tolerant Str, Int, Long and Dbl accessors.
 * Network, HTTP and parse failures become null arrays and logged lines, so a failure yields a
 * briefing with HasData false rather than an exception.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// The free NOAA Aviation Weather Center API (aviationweather.gov/data/api — no key): decoded
/// METAR, TAF and airport info (paved runways) for the selected airports. Small in-memory
/// cache so re-selecting an airport doesn't re-hit the API; calls fail soft (a briefing with
/// HasData=false) rather than throwing.
/// </summary>
public sealed class AviationWeatherService : IAviationWeatherService
{
    /// <summary>
    /// Endpoint paths such as "metar?ids=..." are appended after a slash in FetchArrayAsync.
    /// </summary>
    private const string Base = "https://aviationweather.gov/api/data";
    /// <summary>METAR/TAF change slowly; the API asks consumers to be polite (cache periodically).</summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);

    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Shared across calls and threads and keyed by the upper-cased ICAO code. It holds only
    /// briefings with HasData true, each stamped with its UTC build time so GetBriefingsAsync can
    /// test it against CacheTtl.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime At, AirportBriefing Data)> _cache = new();

    public AviationWeatherService(IHttpClientFactory httpFactory) => _httpFactory = httpFactory;

    public async Task<IReadOnlyDictionary<string, AirportBriefing>> GetBriefingsAsync(
        IReadOnlyList<string> icaos, CancellationToken ct = default)
    {
        // Normalizes input so " kjfk" and "KJFK" count as one airport and hit the same cache
        // entry. Blank entries are dropped, so an all-blank list returns an empty dictionary
        // without any request.
        var wanted = icaos.Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim().ToUpperInvariant())
            .Distinct().ToList();

        var result = new Dictionary<string, AirportBriefing>(StringComparer.OrdinalIgnoreCase);
        var stale = new List<string>();
        foreach (var icao in wanted)
        {
            // A hit counts only while it is younger than CacheTtl, so an entry built 11 minutes
            // ago is refetched. Expired entries are overwritten later, not removed here.
            if (_cache.TryGetValue(icao, out var c) && DateTime.UtcNow - c.At < CacheTtl) result[icao] = c.Data;
            else stale.Add(icao);
        }
        // Everything came from the cache, so no HTTP call is made.
        if (stale.Count == 0) return result;

        // One request per endpoint covers all stale airports, e.g. "KJFK,EGLL".
        var ids = string.Join(',', stale);
        // The three calls run one after another. Each returns null on failure without affecting
        // the others, so a METAR failure still leaves TAF and runway data usable.
        var metars = await FetchArrayAsync($"metar?ids={ids}&format=json", ct);
        var tafs = await FetchArrayAsync($"taf?ids={ids}&format=json", ct);
        var airports = await FetchArrayAsync($"airport?ids={ids}&format=json", ct);
        // Did we hear back from the API at all this round? If not, "No weather available" would
        // be a lie — it means *we* couldn't reach it (no network, blocked, upstream outage).
        var online = metars.HasValue || tafs.HasValue || airports.HasValue;

        // Matching uses each element's icaoId, case-insensitively, because the arrays need not
        // follow request order and may omit stations.
        var metarByIcao = IndexBy(metars, "icaoId");
        var tafByIcao = IndexBy(tafs, "icaoId");
        var apt = IndexBy(airports, "icaoId");

        foreach (var icao in stale)
        {
            AirportBriefing briefing;
            // Catching per airport keeps one malformed record from losing the briefings built for
            // the other airports.
            try
            {
                briefing = Build(icao,
                    metarByIcao.TryGetValue(icao, out var m) ? m : null,
                    tafByIcao.TryGetValue(icao, out var t) ? t : null,
                    apt.TryGetValue(icao, out var a) ? a : null,
                    online);
            }
            catch (Exception ex)
            {
                briefing = new AirportBriefing { Icao = icao, HasData = false, StatusText = "Weather unavailable for this airport." };
                Log($"Build({icao}) threw: {ex}");
            }
            // Only briefings with data are cached, so an airport that came back empty or failed is
            // retried on the next call instead of staying blank for ten minutes.
            if (briefing.HasData) _cache[icao] = (DateTime.UtcNow, briefing);
            result[icao] = briefing;
        }
        return result;
    }

    /// <summary>GET an endpoint; returns the JSON array (cloned so it outlives the response), or null when
    /// the API has nothing for us (204) / it can't be reached / it answered with something unparseable.</summary>
    private async Task<JsonElement?> FetchArrayAsync(string path, CancellationToken ct)
    {
        try
        {
            var client = _httpFactory.CreateClient();
            // A 12-second timeout surfaces as an exception, which is caught below and yields null.
            client.Timeout = TimeSpan.FromSeconds(12);
            using var req = new HttpRequestMessage(HttpMethod.Get, Base + "/" + path);
            req.Headers.UserAgent.ParseAdd("Melsavio/1.0 (flight career app)");
            using var resp = await client.SendAsync(req, ct);
            // A 204 returns null just as a failure does, so it also leaves that endpoint out of
            // the online check in GetBriefingsAsync.
            if (resp.StatusCode == HttpStatusCode.NoContent) return null;     // answered — just nothing to report
            if (!resp.IsSuccessStatusCode) { Log($"{path} -> HTTP {(int)resp.StatusCode}"); return null; }
            var json = await resp.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(json)) return null;
            using var doc = JsonDocument.Parse(json);
            // The clone is needed because the element would otherwise point into the JsonDocument
            // disposed at the end of this block. A root that is not an array, such as an error
            // object, is treated as no data.
            return doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.Clone() : null;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through ct, is logged with its type name and
            // turned into null.
            Log($"{path} -> {ex.GetType().Name}: {ex.Message}");
            return null;                                                      // offline / parse error / timeout — fail soft
        }
    }

    /// <summary>Appends to logs/weather.log under the app data root. Writes are best-effort — a full disk
    /// or a locked file mustn't turn a soft-failing weather card into a crash.</summary>
    private static void Log(string msg)
    {
        try
        {
            // The directory is ensured on every write, so a deleted logs folder is recreated.
            var dir = Path.Combine(AppPaths.Root, "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "weather.log"),
                $"[{DateTime.UtcNow:u}] {msg}{Environment.NewLine}");
        }
        catch { /* logging must never throw */ }
    }

    /// <summary>
    /// Maps station id to its JSON element, and a null array gives an empty map. Elements without
    /// the key are skipped, and for a repeated id the first element wins.
    /// </summary>
    private static Dictionary<string, JsonElement> IndexBy(JsonElement? array, string key)
    {
        var map = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        if (array == null) return map;
        foreach (var el in array.Value.EnumerateArray())
        {
            var id = Str(el, key);
            if (!string.IsNullOrEmpty(id) && !map.ContainsKey(id)) map[id] = el;
        }
        return map;
    }

    private static AirportBriefing Build(string icao, JsonElement? metar, JsonElement? taf,
                                         JsonElement? airport, bool online)
    {
        // Runways come only from the airport record, so an airport with no METAR still gets its
        // runway list.
        var runways = ParseRunways(airport);
        // The METAR's station name is preferred, and the airport record's name fills in when the
        // METAR is missing or unnamed.
        var name = Str(metar, "name");
        if (string.IsNullOrEmpty(name)) name = Str(airport, "name");
        // Field elevation comes from the world database, not from the reporting station in the feed.
        var elev = ResolveFieldElevationFt(icao);

        var hasMetar = metar != null && metar.Value.ValueKind == JsonValueKind.Object;
        var hasTaf = taf != null && taf.Value.ValueKind == JsonValueKind.Object;
        // A briefing is worth showing if any one of METAR, TAF or runways exists. With none,
        // HasData stays false, and the status text uses online to tell "nothing reported" apart
        // from "API unreachable".
        if (!hasMetar && !hasTaf && runways.Count == 0)
            return new AirportBriefing
            {
                Icao = icao, Name = name, FieldElevationFt = elev, HasData = false,
                StatusText = online ? "No weather available for this airport." : "Weather unavailable while offline.",
            };

        // Int returns null for a "VRB" direction string or a missing field. That disables the
        // favored-runway choice and lets FormatWind detect variable wind through Str.
        var windDir = Int(metar, "wdir");
        var windSpd = Int(metar, "wspd");
        var gust = Int(metar, "wgst");
        var clouds = metar != null && metar.Value.ValueKind == JsonValueKind.Object && metar.Value.TryGetProperty("clouds", out var c) ? c : (JsonElement?)null;
        var favored = ComputeFavored(runways, windDir, windSpd);
        // Marks every runway that has an end with the favored name, e.g. favored "22" flags runway
        // "04/22".
        if (favored.Length > 0)
            foreach (var r in runways)
                if (EndsOf(r.Id).Contains(favored)) r.IsFavored = true;

        return new AirportBriefing
        {
            Icao = icao,
            Name = name,
            FieldElevationFt = elev,
            HasData = true,
            HasMetar = hasMetar,
            StatusText = hasMetar ? "" : "Live weather unavailable right now.",
            FlightCategory = Str(metar, "fltCat"),
            WindDisplay = FormatWind(metar, windDir, windSpd, gust),
            VisibilityDisplay = FormatVisibility(metar),
            TempDisplay = FormatTemp(metar),
            AltimeterDisplay = FormatAltimeter(metar),
            CeilingDisplay = FormatCeiling(clouds),
            WeatherDisplay = Str(metar, "wxString"),
            ObservedDisplay = FormatObserved(metar),
            RawMetar = Str(metar, "rawOb"),
            HasTaf = hasTaf,
            RawTaf = Str(taf, "rawTAF"),
            Runways = runways,
            FavoredRunwayEnd = favored,
        };
    }

    /// <summary>The airport's field elevation from the world database, or null when the airport
    /// isn't known — never a gauge zero.</summary>
    internal static int? ResolveFieldElevationFt(string? icao) =>
        string.IsNullOrWhiteSpace(icao) ? null : Airport.GetByIcao(icao)?.Elevation;

    /// <summary>
    /// Reads the airport record's runways array into RunwayInfo items. Entries without an id are
    /// dropped, missing dimensions become 0 by 0, and a missing alignment becomes 0.
    /// </summary>
    private static List<RunwayInfo> ParseRunways(JsonElement? airport)
    {
        var list = new List<RunwayInfo>();
        if (airport == null || airport.Value.ValueKind != JsonValueKind.Object) return list;
        if (!airport.Value.TryGetProperty("runways", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var r in arr.EnumerateArray())
        {
            var id = Str(r, "id");
            if (string.IsNullOrWhiteSpace(id)) continue;
            var (length, width) = ParseDimension(Str(r, "dimension"));
            list.Add(new RunwayInfo
            {
                Id = id,
                LengthFt = length,
                WidthFt = width,
                SurfaceCode = Str(r, "surface"),
                Alignment = Int(r, "alignment") ?? 0,
            });
        }
        // Sorts the longest runway first, so runways with unknown length (0) go to the end.
        list.Sort((a, b) => b.LengthFt.CompareTo(a.LengthFt));
        return list;
    }

    /// <summary>"3600x75" → (3600, 75).</summary>
    private static (int, int) ParseDimension(string? dim)
    {
        if (string.IsNullOrWhiteSpace(dim)) return (0, 0);
        // Missing or non-numeric parts parse to 0: "3600" gives (3600, 0) and "abc" gives (0, 0).
        var parts = dim.Split('x', 'X');
        _ = int.TryParse(parts.ElementAtOrDefault(0)?.Trim(), out var length);
        _ = int.TryParse(parts.ElementAtOrDefault(1)?.Trim(), out var width);
        return (length, width);
    }

    /// <summary>
    /// End of the runway whose heading best faces the wind ("04", "22").
    /// Returns "" for missing wind or wind under 3 kt.
    /// </summary>
    private static string ComputeFavored(IReadOnlyList<RunwayInfo> rwys, int? windDir, int? windSpd)
    {
        // Below 3 kt, or with no numeric direction (calm or variable wind), no end is favored.
        if (rwys.Count == 0 || windDir is null || (windSpd ?? 0) < 3) return "";
        double best = double.NegativeInfinity;
        var bestEnd = "";
        foreach (var r in rwys)
        {
            var ends = EndsOf(r.Id);
            for (var i = 0; i < ends.Count; i++)
            {
                // alignment is to the first-named end; the reciprocal end faces 180° off that.
                var heading = (r.Alignment + (i == 0 ? 0 : 180)) % 360;
                var headwind = Math.Cos((windDir.Value - heading) * Math.PI / 180.0);
                // Strictly greater keeps the first end seen on a tie, and the runway list is
                // already sorted longest first.
                if (headwind > best) { best = headwind; bestEnd = ends[i]; }
            }
        }
        return bestEnd;
    }

    /// <summary>"04/22" → ["04","22"].</summary>
    private static List<string> EndsOf(string id) =>
        id.Split('/').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    // ---------- Formatting ----------

    private static string FormatWind(JsonElement? m, int? dir, int? spd, int? gst)
    {
        if (m == null) return "";
        // The raw string is checked here because Int cannot parse "VRB".
        if (string.Equals(Str(m, "wdir"), "VRB", StringComparison.OrdinalIgnoreCase))
            return spd is null or <= 0 ? "Variable" : $"Variable {spd} kt";
        // A METAR with no speed field also shows as calm.
        if (spd is null or 0) return "Calm";
        // Direction is zero-padded to three digits: dir 50, spd 12 and gust 20 give "050° 12 kt,
        // gusts 20".
        var s = dir is null ? $"{spd} kt" : $"{dir:000}° {spd} kt";
        if (gst is > 0) s += $", gusts {gst}";
        return s;
    }

    private static string FormatVisibility(JsonElement? m)
    {
        if (m == null || !m.Value.TryGetProperty("visib", out var v)) return "";
        // The gov API sometimes returns visibility as a *number* ("visib":1.5) instead of a
        // string — guard the kind.
        var s = v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
              : v.ValueKind == JsonValueKind.Number ? v.GetDouble().ToString("0.#", CultureInfo.InvariantCulture)
              : "";
        // Results look like "1.5 SM" from a number or "10+ SM" from a string value.
        if (string.IsNullOrEmpty(s)) return "";
        return $"{s} SM";
    }

    private static string FormatTemp(JsonElement? m)
    {
        var t = Dbl(m, "temp");
        var d = Dbl(m, "dewp");
        if (t is null) return "";
        // Math.Round uses banker's rounding by default: 21.6 gives 22, and 12.5 gives 12.
        var s = $"{Math.Round(t.Value)}°C";
        if (d is not null) s += $"  ·  dew {Math.Round(d.Value)}°C";
        return s;
    }

    private static string FormatAltimeter(JsonElement? m)
    {
        var hpa = Dbl(m, "altim");
        if (hpa is null) return "";
        // Converts hectopascals to inches of mercury: 1013 hPa gives "1013 hPa · 29.91 inHg".
        var inHg = hpa.Value * 0.0295299830714;
        return $"{Math.Round(hpa.Value)} hPa  ·  {inHg:0.00} inHg";
    }

    /// <summary>Lowest broken/overcast/obscured ("BKN"/"OVC"/"OVX") base.</summary>
    private static string FormatCeiling(JsonElement? clouds)
    {
        // Null or missing clouds yields an empty string, which differs from the "Sky clear"
        // returned for an empty array.
        if (clouds is null || clouds.Value.ValueKind != JsonValueKind.Array) return "";
        int? lowest = null;
        var type = "";
        var anyLayer = false;
        foreach (var l in clouds.Value.EnumerateArray())
        {
            anyLayer = true;
            var cover = Str(l, "cover");
            var b = Int(l, "base");
            // FEW and SCT layers never form a ceiling, and neither do layers without a numeric
            // base.
            if (cover is not ("BKN" or "OVC" or "OVX") || b is null) continue;
            if (lowest is null || b < lowest) { lowest = b; type = cover; }
        }
        // Example: FEW at 3000, BKN at 5000 and OVC at 2500 give "OVC 2,500 ft", with the
        // thousands separator set by the current culture.
        if (lowest is not null) return $"{type} {lowest:N0} ft";
        return anyLayer ? "No ceiling" : "Sky clear";
    }

    private static string FormatObserved(JsonElement? m)
    {
        var t = Long(m, "obsTime");
        if (t is null or <= 0) return "";
        // obsTime is read as Unix seconds. An observation time slightly in the future gives a
        // negative age and reads as "just now".
        var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(t.Value);
        if (age.TotalMinutes < 1) return "Observed just now";
        if (age.TotalMinutes < 60) return $"Observed {(int)age.TotalMinutes} min ago";
        // Hours are truncated, not rounded, so an age of 90 minutes shows as "1 h ago".
        if (age.TotalHours < 24) return $"Observed {(int)age.TotalHours} h ago";
        return "Observed >1 day ago";
    }

    // ---------- JSON helpers ----------

    private static string Str(JsonElement? el, string prop) =>
        el is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(prop, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            _ => "",
        } : "";

    /// <summary>
    /// Accepts a number that fits in Int32 or a numeric string. Fractional numbers such as 5.5
    /// return null because TryGetInt32 fails.
    /// </summary>
    private static int? Int(JsonElement? el, string prop)
    {
        if (el is not { ValueKind: JsonValueKind.Object } e || !e.TryGetProperty(prop, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var d)) return d;
        return null;
    }

    private static long? Long(JsonElement? el, string prop)
    {
        // Accepts only JSON numbers, so a numeric string returns null.
        if (el is not { ValueKind: JsonValueKind.Object } e || !e.TryGetProperty(prop, out var v)) return null;
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
    }

    private static double? Dbl(JsonElement? el, string prop)
    {
        if (el is not { ValueKind: JsonValueKind.Object } e || !e.TryGetProperty(prop, out var v)) return null;
        // As with Long, only JSON numbers are read and numeric strings return null.
        return v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n) ? n : null;
    }
}
