/*
 * Serves Firestore document GET and PATCH and Realtime Database GET, PUT, PATCH and DELETE from
 * the Store's in-memory dictionaries, each request checked against its ID token under the store's
 * lock. Writes under liveFlights/{uid} also feed LivePresence, whose List and Trail build the
 * live-flight map and one flight's encoded trail from those nodes and trails.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Melsavio.BackendStandIn;

/// <summary>
/// Firestore REST documents and the Realtime Database. Access follows the app's security model:
/// a signed-in user reads and writes only documents/nodes keyed by their own uid.
/// </summary>
public static class DataHostEndpoints
{
    public static void Map(WebApplication app, Store store)
    {
        // Firestore: GET / PATCH projects/{project}/databases/(default)/documents/{path}
        app.MapMethods("/firestore/v1/projects/{project}/databases/{database}/documents/{**path}", ["GET", "PATCH"],
            async (HttpContext context, string project, string path) =>
            {
                var body = context.Request.Method == "PATCH" ? await Json.ReadObjectAsync(context.Request) : null;
                lock (store.Gate)
                {
                    if (project != store.Options.ProjectId)
                        throw FirestoreError(404, "NOT_FOUND", $"Project {project} does not exist.");
                    var header = context.Request.Headers.Authorization.ToString();
                    var claims = header.StartsWith("Bearer ", StringComparison.Ordinal)
                        ? store.Tokens.Verify(header["Bearer ".Length..].Trim())
                        : null;
                    if (claims?.Str("user_id") is not { } uid)
                        throw FirestoreError(401, "UNAUTHENTICATED", "Request had invalid authentication credentials.");
                    path = Uri.UnescapeDataString(path).Trim('/');
                    var segments = path.Split('/');
                    if (segments.Length % 2 != 0 || segments[^1] != uid)
                        throw FirestoreError(403, "PERMISSION_DENIED", "Missing or insufficient permissions.");
                    // The database segment of the route is never read and every name is built with
                    // (default), whereas Firestore answers only for the database that was asked
                    // for.
                    var name = $"projects/{project}/databases/(default)/documents/{path}";
                    if (body is null)
                    {
                        return store.Documents.TryGetValue(path, out var found)
                            ? Json.Reply(Document(name, found))
                            : throw FirestoreError(404, "NOT_FOUND", $"No document to update: {name}");
                    }
                    if (path.StartsWith("careers/", StringComparison.Ordinal))
                        throw FirestoreError(403, "PERMISSION_DENIED", "Careers are written by the Melsavio server.");
                    var document = store.Documents.GetValueOrDefault(path) ?? new FirestoreDocument();
                    var fields = body["fields"] as JsonObject ?? new JsonObject();
                    // Each mask entry is used as one top-level key of the fields; Firestore reads
                    // dotted field paths into nested maps, which this code does not.
                    var mask = context.Request.Query["updateMask.fieldPaths"].Where(f => !string.IsNullOrEmpty(f)).ToArray();
                    if (mask.Length == 0) document.Fields = (JsonObject)fields.DeepClone();
                    else
                        foreach (var field in mask)
                        {
                            if (fields[field!] is { } value) document.Fields[field!] = value.DeepClone();
                            else document.Fields.Remove(field!);
                        }
                    document.UpdateTime = DateTime.UtcNow;
                    store.Documents[path] = document;
                    return Json.Reply(Document(name, document));
                }
            });

        // Realtime Database: /rtdb/{path}.json?auth={idToken}
        app.MapMethods("/rtdb/{**path}", ["GET", "PUT", "PATCH", "DELETE"], async (HttpContext context, string path) =>
        {
            JsonNode? body = null;
            if (context.Request.Method is "PUT" or "PATCH")
            {
                try { body = await JsonNode.ParseAsync(context.Request.Body); }
                catch (System.Text.Json.JsonException) { return RtdbError(400, "Invalid data; couldn't parse JSON object, array, or value."); }
            }
            lock (store.Gate)
            {
                if (!path.EndsWith(".json", StringComparison.Ordinal)) return RtdbError(404, "Not found.");
                path = Uri.UnescapeDataString(path[..^".json".Length]).Trim('/');
                var claims = store.Tokens.Verify(context.Request.Query["auth"]);
                if (claims?.Str("user_id") is not { } uid) return RtdbError(401, "Unauthorized request.");
                var segments = path.Split('/');
                if (segments.Length < 2 || segments[0] != "liveFlights" || segments[1] != uid)
                    return RtdbError(401, "Permission denied");
                var current = store.RtdbNodes.GetValueOrDefault(path);
                var etag = ETag(current);
                switch (context.Request.Method)
                {
                    case "GET":
                        if (context.Request.Headers["X-Firebase-ETag"] == "true") context.Response.Headers.ETag = etag;
                        return Results.Content(current?.ToJsonString() ?? "null", "application/json");
                    case "DELETE":
                        if (context.Request.Headers.IfMatch.Count > 0 && context.Request.Headers.IfMatch.ToString() != etag)
                        {
                            context.Response.Headers.ETag = etag;
                            return RtdbError(412, "ETag mismatch");
                        }
                        store.RtdbNodes.Remove(path);
                        store.Trails.Remove(uid);
                        return Results.Content("null", "application/json");
                    default:
                        var now = Ids.NowMs();
                        // Only the timestamp server value is recognised here, unlike the Realtime
                        // Database, which also has an increment server value.
                        var value = ResolveServerValues(body, now);
                        if (context.Request.Method == "PATCH" && current is JsonObject existing && value is JsonObject patch)
                        {
                            foreach (var (key, node) in patch.ToList()) existing[key] = node?.DeepClone();
                            value = existing;
                        }
                        if (value is null) store.RtdbNodes.Remove(path);
                        else store.RtdbNodes[path] = value;
                        LivePresence.Record(store, uid, value as JsonObject, now);
                        return context.Request.Query["print"] == "silent"
                            ? Results.NoContent()
                            : Results.Content(value?.ToJsonString() ?? "null", "application/json");
                }
            }
        });
    }

    private static object Document(string name, FirestoreDocument document) => new
    {
        name,
        fields = document.Fields,
        createTime = document.CreateTime.ToString("O"),
        updateTime = document.UpdateTime.ToString("O")
    };

    private static StubError FirestoreError(int code, string status, string message) =>
        new(code, new { error = new { code, message, status } });

    private static IResult RtdbError(int status, string message) =>
        Results.Json(new { error = message }, statusCode: status);

    private static string ETag(JsonNode? node) =>
        Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(node?.ToJsonString() ?? "null")));

    /// <summary>{".sv":"timestamp"} becomes the server's time, as the Realtime Database does.</summary>
    private static JsonNode? ResolveServerValues(JsonNode? node, long now)
    {
        switch (node)
        {
            case JsonObject obj when obj.Count == 1 && obj[".sv"]?.GetValue<string>() == "timestamp":
                return JsonValue.Create(now);
            case JsonObject obj:
                var copy = new JsonObject();
                foreach (var (key, child) in obj) copy[key] = ResolveServerValues(child?.DeepClone(), now);
                return copy;
            default:
                return node?.DeepClone();
        }
    }
}

/// <summary>The live-presence API: the map of flights in the air, built from the Realtime Database nodes.</summary>
public static class LivePresence
{
    private const long StaleMs = 300_000;

    public static void Record(Store store, string uid, JsonObject? node, long now)
    {
        if (node is null) return;
        var sid = node.Str("sid") ?? "";
        if (!store.Trails.TryGetValue(uid, out var trail) || trail.SessionId != sid)
            store.Trails[uid] = trail = new LiveTrail { SessionId = sid };
        if (node.Double("lat") is double lat && node.Double("lon") is double lon
            && lat is >= -90 and <= 90 && lon is >= -180 and <= 180)
            trail.Points.Add((lat, lon, now));
        if (trail.Points.Count > 2000) trail.Points.RemoveAt(0);
    }

    public static object List(Store store, Caller caller, JsonObject body)
    {
        var now = Ids.NowMs();
        var flights = new List<JsonObject>();
        foreach (var (path, node) in store.RtdbNodes)
        {
            var segments = path.Split('/');
            if (segments.Length != 3 || segments[0] != "liveFlights" || node is not JsonObject f) continue;
            var uid = segments[1];
            var at = f.Long("t") ?? 0;
            if (now - at > StaleMs || !store.Trails.TryGetValue(uid, out var trail)) continue;
            var username = store.Usernames.GetValueOrDefault(uid);
            if (username is null) continue;
            var member = store.Members.GetValueOrDefault(uid);
            var entry = new JsonObject
            {
                ["i"] = trail.MarkerId,
                ["u"] = username,
                ["c"] = Clip(f.Str("cs"), 24),
                ["x"] = Math.Clamp(f.Double("lat") ?? 0, -90, 90),
                ["y"] = Math.Clamp(f.Double("lon") ?? 0, -180, 180),
                ["h"] = ((f.Double("hdg") ?? 0) % 360 + 360) % 360,
                ["d"] = Airport(f.Str("dep")),
                ["a"] = Airport(f.Str("arr")),
                ["p"] = Clip(f.Str("ac"), 80),
                ["r"] = Clip(f.Str("rank"), 32),
                ["n"] = member.Number,
            };
            if (body.Long("memberBadges") == 1) entry["mc"] = member.Cohort ?? "";
            entry["dc"] = Country(f.Str("depc"));
            entry["ac"] = Country(f.Str("arrc"));
            entry["t"] = at;
            flights.Add(entry);
            if (flights.Count == 500) break;
        }
        return new { v = 1, at = now, ttl = StaleMs, f = flights };
    }

    public static object Trail(Store store, JsonObject body)
    {
        var markerId = body.Str("markerId");
        var trail = store.Trails.Values.FirstOrDefault(t => t.MarkerId == markerId)
            ?? throw StubError.Backend(404, "marker_not_found", "That flight is no longer live.");
        var last = trail.Points.Count == 0 ? 0 : trail.Points[^1].AtMs;
        return new { v = 1, count = trail.Points.Count, trail = Encode(trail.Points), updatedAtMs = last, capturedAtMs = last };
    }

    private static string Clip(string? value, int max) => (value ?? "").Length <= max ? value ?? "" : value![..max];

    private static string Airport(string? code)
    {
        var upper = (code ?? "").Trim().ToUpperInvariant();
        return upper.Length <= 4 && upper.All(char.IsAsciiLetterOrDigit) ? upper : "";
    }

    private static string Country(string? code)
    {
        var lower = (code ?? "").Trim().ToLowerInvariant();
        return lower.Length == 2 && lower.All(c => c is >= 'a' and <= 'z') ? lower : "";
    }

    /// <summary>Google encoded polyline, 5 decimals, latitude first.</summary>
    private static string Encode(IEnumerable<(double Lat, double Lon, long AtMs)> points)
    {
        var text = new StringBuilder();
        long lastLat = 0, lastLon = 0;
        foreach (var (lat, lon, _) in points)
        {
            long la = (long)Math.Round(lat * 1e5), lo = (long)Math.Round(lon * 1e5);
            Write(text, la - lastLat);
            Write(text, lo - lastLon);
            lastLat = la;
            lastLon = lo;
        }
        return text.ToString();

        static void Write(StringBuilder text, long delta)
        {
            var value = delta < 0 ? ~(delta << 1) : delta << 1;
            while (value >= 0x20)
            {
                text.Append((char)((0x20 | (value & 0x1f)) + 63));
                value >>= 5;
            }
            text.Append((char)(value + 63));
        }
    }
}
