using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace Melsavio.Services;

/// <summary>
/// Talks to the SimBrief website (never the sim). It asks SimBrief for the pilot's most recent
/// generated flight plan over HTTP, in its JSON form, and reads it here with System.Text.Json.
/// <para>A purely numeric value is sent as the SimBrief user id; anything else is sent as the username.</para>
/// </summary>
public sealed class SimBriefService : ISimBriefService
{
    private readonly IHttpClientFactory _httpFactory;

    public SimBriefService(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    /// <param name="aliasOrUserId">The pilot's SimBrief user id (a digit string) or username/alias.</param>
    public async Task<SimBriefRoute?> FetchLatestAsync(string aliasOrUserId, CancellationToken ct = default)
    {
        // A blank or whitespace-only value never reaches the network; the caller gets null, the
        // same result as a failed lookup.
        if (string.IsNullOrWhiteSpace(aliasOrUserId)) return null;
        string alias = aliasOrUserId.Trim();

        var client = _httpFactory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(15);
        // A digit-only value is looked up as the user id, anything else as the username.
        bool numericId = alias.All(char.IsAsciiDigit);
        foreach (string key in new[] { numericId ? "userid" : "username" })
        {
            try
            {
                // The alias is escaped because usernames can contain spaces, '&' or '=' that would
                // otherwise break the query string.
                string url = $"https://www.simbrief.com/api/xml.fetcher.php?{key}={Uri.EscapeDataString(alias)}&json=v2&client=melsavio";
                using var resp = await client.GetAsync(url, ct);
                Debug($"GET {key} -> {(int)resp.StatusCode}");
                // A non-success status is treated like an unusable body: nothing is thrown, and
                // the method falls through to null.
                if (!resp.IsSuccessStatusCode) continue;
                string json = await resp.Content.ReadAsStringAsync(ct);
                var parsed = Parse(json);
                if (parsed is not null)
                {
                    Debug($"parsed OK: {parsed.Origin}/{parsed.OriginIata} -> {parsed.Destination}/{parsed.DestIata}, {parsed.Fixes.Count} fixes, gen {parsed.GeneratedUtc:o}");
                    return parsed;
                }
                Debug($"parse returned null (len={json.Length})");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { Debug($"{key} request failed ({ex.GetType().Name})"); }
        }
        return null;
    }

    /// <summary>
    /// Fetches the pilot's latest generated briefing: flight, airports, aircraft, times, fuel and
    /// weights. Uses the same endpoint and id/username lookup as <see cref="FetchLatestAsync"/>;
    /// returns null when no usable briefing comes back.
    /// </summary>
    public async Task<SimBriefBriefing?> FetchBriefingAsync(string aliasOrUserId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(aliasOrUserId)) return null;
        string alias = aliasOrUserId.Trim();
        var client = _httpFactory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(15);
        // Same lookup rule as FetchLatestAsync: digits go as the user id, anything else as the username.
        bool numericId = alias.All(char.IsAsciiDigit);
        foreach (string key in new[] { numericId ? "userid" : "username" })
        {
            try
            {
                string url = $"https://www.simbrief.com/api/xml.fetcher.php?{key}={Uri.EscapeDataString(alias)}&json=v2&client=melsavio";
                using var resp = await client.GetAsync(url, ct);
                if (!resp.IsSuccessStatusCode) continue;
                string json = await resp.Content.ReadAsStringAsync(ct);
                var parsed = ParseBriefing(json);
                if (parsed is not null)
                {
                    Debug($"briefing parsed OK: {parsed.Departure} -> {parsed.Arrival}");
                    return parsed;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { Debug($"briefing {key} request failed ({ex.GetType().Name})"); }
        }
        return null;
    }

    /// <summary>
    /// Maps the SimBrief retrieval document's top panels (origin, destination, atc, times, fuel,
    /// weights, general, params) onto the ordered briefing view. Pure function — no network.
    /// </summary>
    private static SimBriefBriefing? ParseBriefing(string json)
    {
        // An ICAO/IATA pair the way the briefing prints it ("ICAO / IATA"), dashed when the ICAO code is empty.
        static string Pair(JsonElement airport)
        {
            // An airport sometimes arrives as an array. Only its first entry is used, and an empty
            // array yields the dash.
            if (airport.ValueKind == JsonValueKind.Array)
                airport = airport.EnumerateArray().FirstOrDefault();
            string icao = Str(airport, "icao_code");
            string iata = Str(airport, "iata_code");
            if (string.IsNullOrWhiteSpace(icao)) return "—";
            return string.IsNullOrWhiteSpace(iata) ? icao : icao + " / " + iata;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Without an origin panel the document is not a briefing. Every other panel may be
            // missing, and its rows then fall back to dashes.
            if (!root.TryGetProperty("origin", out var originEl)) return null;
            root.TryGetProperty("destination", out var destEl);
            root.TryGetProperty("alternate", out var altEl);
            root.TryGetProperty("aircraft", out var acEl);
            root.TryGetProperty("atc", out var atcEl);
            root.TryGetProperty("general", out var gen);
            root.TryGetProperty("times", out var times);
            root.TryGetProperty("fuel", out var fuel);
            root.TryGetProperty("weights", out var weights);
            root.TryGetProperty("params", out var plan);

            // The mass and fuel unit comes from the plan itself, falling back to kg.
            string units = FirstNonEmpty(Str(plan, "units"), Str(weights, "units"), "kg");
            // The leading space lets the unit be appended directly, e.g. 62000 with "kg" renders
            // as "62,000 kg" when the current culture groups with commas.
            string un = " " + units.ToLowerInvariant();

            var b = new SimBriefBriefing
            {
                Callsign = Dash(Str(atcEl, "callsign")),
                FlightNumber = Dash(FirstNonEmpty(Str(atcEl, "callsign"), Str(gen, "flight_number"))),
                Departure = Pair(originEl), Arrival = Pair(destEl), Alternate = Pair(altEl),
                // The aircraft type name is preferred, then its ICAO code; the registration is shown separately.
                Aircraft = Dash(FirstNonEmpty(Str(acEl, "name"), Str(acEl, "icaocode"), Str(acEl, "icao_code"))),
                Airframe = Dash(Str(acEl, "reg")),
                DepartureDate = TimestampDate(times, "sched_out"),
                DepartureTime = TimestampTimeUtc(times, "sched_out"),
                ArrivalTime = TimestampTimeUtc(times, "sched_in"),
                AirTime = SecsToHhmm(times, "est_time_enroute"),
                BlockTime = SecsToHhmm(times, "est_block"),
                InitialAltitude = NumFmt(gen, "initial_altitude", " ft"),
                // SimBrief puts cost index in gen as "costindex"; surface it as the cruise profile field.
                CruiseProfile = TryD(gen, "costindex", out _) ? "CI " + Str(gen, "costindex") : "—",
                RouteDistance = NumFmt(gen, "route_distance", " nm"),
                AverageWind = WindAvg(gen),
                WindComponent = Dash(Str(gen, "avg_wind_comp")),
                IsaDeviation = Dash(Str(gen, "avg_temp_dev")),
                ReleaseNumber = Dash(FirstNonEmpty(Str(plan, "ofp_version"), Str(gen, "release"), "1")),
                AiracCycle = Dash(Str(plan, "airac")),
                OfpLayout = Dash(Str(plan, "ofp_layout")),
                Units = string.IsNullOrWhiteSpace(units) ? "—" : units.ToUpperInvariant(),
                Navlog = "Yes",
                Etops = TryD(gen, "is_etops", out double etops) && etops >= 1 ? "Yes" : "No",
                EnrouteBurn = NumFmt(fuel, "enroute_burn", un),
                PassengerCount = Dash(FirstNonEmpty(Str(weights, "pax_count_actual"), Str(weights, "pax_count"))),
                EmptyWeight = NumFmt(weights, "oew", un),
                EstZfw = NumFmt(weights, "est_zfw", un),
                EstTow = NumFmt(weights, "est_tow", un),
                EstLw = NumFmt(weights, "est_ldw", un),
                BlockFuel = NumFmt(fuel, "plan_ramp", un),
                Baggage = NumFmt(weights, "bag_weight", un),
                Payload = NumFmt(weights, "payload", un),
                MaxZfw = NumFmt(weights, "max_zfw", un),
                MaxTow = NumFmt(weights, "max_tow", un),
                MaxLw = NumFmt(weights, "max_ldw", un),
                OriginIcao = Str(originEl, "icao_code"), OriginIata = Str(originEl, "iata_code"),
                DestIcao = Str(destEl, "icao_code"), DestIata = Str(destEl, "iata_code")
            };

            // The filed route, framed by the origin and destination (with their planned runways when known).
            string filedRoute = Str(gen, "route");
            if (!string.IsNullOrWhiteSpace(filedRoute))
            {
                string originRwy = Str(originEl, "plan_rwy");
                string destRwy = Str(destEl, "plan_rwy");
                string o = string.IsNullOrWhiteSpace(originRwy) ? b.OriginIcao : $"{b.OriginIcao}/{originRwy}";
                string d = string.IsNullOrWhiteSpace(destRwy) ? b.DestIcao : $"{b.DestIcao}/{destRwy}";
                // Trim removes the leading space left when the origin ICAO code is empty, e.g. "
                // DCT ABC EGLL".
                b.Route = $"{o} {filedRoute} {d}".Trim();
            }
            return b;
        }
        catch
        {
            // Any malformed JSON or unexpected value kind ends as null rather than a partial
            // briefing.
            return null;
        }
    }

    /// <summary>The value itself, or a dash when it is blank.</summary>
    private static string Dash(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

    /// <summary>First non-blank value, or empty.</summary>
    private static string FirstNonEmpty(params string[] vals)
    {
        foreach (string v in vals)
            if (!string.IsNullOrWhiteSpace(v)) return v;
        return "";
    }

    /// <summary>One number followed by its unit, thousands-separated, dashed when SimBrief omits it.</summary>
    private static string NumFmt(JsonElement e, string prop, string suffix)
        => TryD(e, prop, out double v) ? v.ToString("N0") + suffix : "—";

    /// <summary>"direction / speed" as one briefing row, either half dashed when absent.</summary>
    private static string WindAvg(JsonElement gen)
    {
        string dir = Str(gen, "avg_wind_dir"), spd = Str(gen, "avg_wind_spd");
        // Both halves blank gives a single dash; one blank half gives e.g. "— / 25".
        return string.IsNullOrWhiteSpace(dir) && string.IsNullOrWhiteSpace(spd)
            ? "—"
            : (string.IsNullOrWhiteSpace(dir) ? "—" : dir) + " / " + (string.IsNullOrWhiteSpace(spd) ? "—" : spd);
    }


    /// <summary>Time values arrive as seconds or as a TimeSpan string ("HH:mm:ss");
    /// both land on a zero-padded hh:mm, dashed when unparseable or not positive.</summary>
    private static string SecsToHhmm(JsonElement e, string prop)
    {
        double v;
        if (!TryD(e, prop, out v))
        {
            // Duration strings arrive in "HH:mm:ss" (or "d.HH:mm:ss") form.
            string raw = Str(e, prop);
            // A TimeSpan string such as "1:30:00" becomes 5400 s before the range check.
            if (!TimeSpan.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out TimeSpan parsed))
                return "—";
            v = parsed.TotalSeconds;
        }

        // A malformed value must not overflow the integer math below into a
        // negative "hh:mm" — reject non-finite and out-of-range seconds as unparseable first.
        if (!double.IsFinite(v) || v <= 0 || v > int.MaxValue) return "—";
        int secs = (int)Math.Round(v);
        return $"{secs / 3600:00}:{(secs % 3600) / 60:00}";
    }

    /// <summary>Briefing times render in UTC: these are flight times, never ambient clock time.</summary>
    private static string TimestampTimeUtc(JsonElement e, string prop)
        => TryTimestampUtc(e, prop, out DateTime utc) ? utc.ToString("HH:mm") + " UTC" : "—";

    /// <summary>UTC calendar date of the timestamp.</summary>
    private static string TimestampDate(JsonElement e, string prop)
        => TryTimestampUtc(e, prop, out DateTime utc) ? utc.ToString("dd MMM yy") : "—";

    /// <summary>
    /// Timestamps may arrive as UNIX seconds or as ISO-8601 strings. Both are read as
    /// instants in UTC.
    /// </summary>
    private static bool TryTimestampUtc(JsonElement e, string prop, out DateTime utc)
    {
        utc = default;
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(prop, out JsonElement el)) return false;

        // Accept the value whether it is serialized as a number or as a string.
        string raw = el.ValueKind == JsonValueKind.String ? el.GetString()! : el.GetRawText();

        if (long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long unixSeconds))
        {
            // Zero or negative epoch seconds count as absent. Values beyond DateTimeOffset's range
            // throw and are turned into false below.
            if (unixSeconds <= 0) return false;
            try
            {
                utc = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        // Non-numeric strings must match one of these two ISO forms exactly. AssumeUniversal reads
        // a string without an offset as UTC, and AdjustToUniversal converts any offset to UTC.
        if (el.ValueKind != JsonValueKind.String || !DateTimeOffset.TryParseExact(raw,
                ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"],
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out DateTimeOffset offset)) return false;
        utc = offset.UtcDateTime;
        return true;
    }

    // Diagnostic log so SimBrief fetch failures are observable; writes through the shared SimBriefDiagnostics log.
    private static void Debug(string msg) => SimBriefDiagnostics.Write("svc", msg);

    /// <summary>Parses the SimBrief JSON response into a <see cref="SimBriefRoute"/>, or null if it's not a usable route.</summary>
    private static SimBriefRoute? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A response without an origin is not a route and yields null. A missing navlog still
            // yields a route with no fixes.
            if (!root.TryGetProperty("origin", out var originEl)) return null;

            root.TryGetProperty("navlog", out var navlog);

            var route = new SimBriefRoute
            {
                Origin = Str(originEl, "icao_code"),
                OriginIata = Str(originEl, "iata_code"),
                OriginRunway = Str(originEl, "plan_rwy")
            };
            // The origin element carries the airport's coordinates; they anchor the leading fix
            // when the navlog does not start at the origin.
            bool hasOriginCoords = TryD(originEl, "pos_lat", out double originLat);
            hasOriginCoords &= TryD(originEl, "pos_long", out double originLon);

            double destLat = 0, destLon = 0;
            bool hasDestCoords = false;
            if (root.TryGetProperty("destination", out var destEl))
            {
                route.Destination = Str(destEl, "icao_code");
                route.DestIata = Str(destEl, "iata_code");
                route.DestRunway = Str(destEl, "plan_rwy");
                // The destination element carries the airport's coordinates for the trailing fix.
                hasDestCoords = TryD(destEl, "pos_lat", out destLat) && TryD(destEl, "pos_long", out destLon);
            }

            // Generation time of the plan, from the params block.
            if (root.TryGetProperty("params", out var pm)
                && TryTimestampUtc(pm, "time_generated", out DateTime generated))
                route.GeneratedUtc = generated;

            // navlog.fix can arrive as an array or a single object; fixes without valid
            // coordinates are skipped.
            JsonElement fixEl = navlog;
            if (navlog.ValueKind == JsonValueKind.Object)
                navlog.TryGetProperty("fix", out fixEl);
            var fixes = fixEl.ValueKind == JsonValueKind.Array ? fixEl.EnumerateArray().ToArray()
                      : fixEl.ValueKind == JsonValueKind.Object ? new[] { fixEl }
                      : Array.Empty<JsonElement>();
            foreach (var fix in fixes)
            {
                // A fix is kept only when both coordinates parse, are finite and lie within ±90
                // latitude and ±180 longitude. Anything else is dropped silently.
                if (TryD(fix, "pos_lat", out double lat) && TryD(fix, "pos_long", out double lon)
                    && double.IsFinite(lat) && double.IsFinite(lon)
                    && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180)
                {
                    route.Fixes.Add(new SimBriefFix { Lat = lat, Lon = lon, Ident = Str(fix, "ident") });
                }
            }
            // The airports are added only around a navlog that produced at least one valid fix, so
            // a route never consists of airport fixes alone.
            if (route.Fixes.Count > 0)
            {
                // Seed the origin airport as the leading fix when the navlog does not start there.
                if (hasOriginCoords && double.IsFinite(originLat) && double.IsFinite(originLon)
                    && Math.Abs(originLat) <= 90 && Math.Abs(originLon) <= 180
                    && (originLat != 0 || originLon != 0)
                    && !string.Equals(route.Fixes[0].Ident, route.Origin, StringComparison.OrdinalIgnoreCase))
                {
                    route.Fixes.Insert(0, new SimBriefFix { Lat = originLat, Lon = originLon, Ident = route.Origin });
                }
                // Append the destination airport as the trailing fix when the navlog does not end there.
                if (hasDestCoords && double.IsFinite(destLat) && double.IsFinite(destLon)
                    && Math.Abs(destLat) <= 90 && Math.Abs(destLon) <= 180
                    && (destLat != 0 || destLon != 0)
                    && !string.Equals(route.Fixes[route.Fixes.Count - 1].Ident, route.Destination, StringComparison.OrdinalIgnoreCase))
                {
                    route.Fixes.Add(new SimBriefFix { Lat = destLat, Lon = destLon, Ident = route.Destination });
                }
            }
            return route;
        }
        catch
        {
            return null;
        }
    }

    private static string Str(JsonElement e, string prop)
    {
        // Only JSON strings are read. A number, null, object or missing property yields "", which
        // the briefing shows as a dash.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    // SimBrief sometimes spells a number as a JSON string, so accept either form.
    private static bool TryD(JsonElement e, string prop, out double val)
    {
        val = 0;
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(prop, out var v)) return false;
        // Invariant culture keeps "51.47" parsing the same on every machine locale.
        // NumberStyles.Float also accepts exponents but not group separators.
        return double.TryParse(v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out val);
    }
}
