using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO;
using Melsavio.Models;

namespace Melsavio.Services;

public sealed class CloudCareerService(IAuthService auth, IHttpClientFactory httpFactory, IServiceProvider services, IMelsavioBackendClient backend) : ICloudCareerService
{
    /// <summary>
    /// This is written with every backup. Restore accepts versions 1 and 2.
    /// </summary>
    internal const int SchemaVersion = 2;
    private const int MaxPayloadBytes = 300000;
    private const int MaxFlightsBytes = 600000;
    private const int MaxDocBytes = 950000;

    private static readonly TimeSpan MinWriteInterval = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions PayloadOptions = new() { PropertyNameCaseInsensitive = true };

    // The cloud Flight mirror is a pilot-selected logbook backup, not a general diagnostics
    // export. SimBrief/OFP attachments can be very large and are never needed to reconstruct
    // the logbook on another install.
    private static readonly JsonSerializerOptions FlightBackupOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                static (System.Text.Json.Serialization.Metadata.JsonTypeInfo ti) =>
                {
                    // Properties are walked backwards because RemoveAt shifts the later indexes.
                    if (ti.Type != typeof(Flight)) return;
                    for (var i = ti.Properties.Count - 1; i >= 0; i--)
                    {
                        var p = ti.Properties[i];
                        // A property without a setter could not be restored on deserialize, so it
                        // is left out of the backup along with the route JSON.
                        if (p.Set == null || string.Equals(p.Name, "SimBriefRouteJson", StringComparison.OrdinalIgnoreCase))
                            ti.Properties.RemoveAt(i);
                    }
                },
            },
        },
    };

    // Latest-snapshot one-slot queue. Only one flush runs at a time; redundant requests
    // coalesce to the newest snapshot.
    private volatile CareerSnapshot? _pending;
    private int _flushScheduled;      // 0/1 debounced flusher running
    private long _snapshotSequence;   // assigned synchronously on the caller thread
    private long _lastCommittedSequence;
    private volatile string? _confirmedUid;

    private readonly AuthConfig _config = AuthConfig.Load();
    private DateTime _lastWriteUtc = DateTime.MinValue;
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public bool IsConfigured => _config is { IsConfigured: true }
                                && !string.IsNullOrWhiteSpace(_config.EffectiveProjectId);

    /// <summary>
    /// Snapshot the user into a single opaque JSON string. Everything non-scalar
    /// (savings stash, trail log, hub/route competition state, etc.) travels inside it.
    /// </summary>
    private static CareerSnapshot? Snapshot(User user)
    {
        // Any serialization failure yields null, and the request is silently skipped.
        try
        {
            // This sets the timestamp on the caller's User object itself before serializing.
            user.LastUpdatedUtc ??= DateTime.UtcNow;
            var payload = SerializeCareerPayload(user);
            return new CareerSnapshot(
                Sequence: 0,
                Uid: user.Id,
                Payload: payload,
                Level: (long)user.CurrentLevel,
                Xp: user.CurrentXP,
                TotalEarnings: user.TotalEarnings.ToString(System.Globalization.CultureInfo.InvariantCulture),
                MemberNumber: user.MemberNumber);
        }
        catch { return null; }
    }

    internal static string SerializeCareerPayload(User user)
    {
        var json = JsonSerializer.Serialize(user, PayloadOptions);
        return StripLocalOnlyCareerFields(IdentityPrivacyMigration.ScrubCloudCareerObjectJson(json));
    }

    private CareerSnapshot? SequencedSnapshot(User user)
    {
        var snap = Snapshot(user);
        // The sequence is taken here, on the caller's thread, so call order decides which snapshot
        // is newest. A write that reaches the gate after a newer one has committed is dropped as
        // already covered.
        return snap is null ? null : snap with { Sequence = Interlocked.Increment(ref _snapshotSequence) };
    }

    public void RequestBackup(User user)
    {
        if (!IsConfigured || user is null || string.IsNullOrWhiteSpace(user.Id)) return;
        var snap = SequencedSnapshot(user);          // caller thread: ordering fixed here
        if (snap is null) return;
        // Overwriting the slot drops any older unwritten snapshot; only the newest is ever
        // written.
        _pending = snap;
        EnsureFlushScheduled();
    }

    // Starts the single debounced flusher if one is not already running. On an I/O
    // failure the pending snapshot is kept and retried after another 30s.
    private void EnsureFlushScheduled()
    {
        // Exchange returns the previous value. Only the caller that flips 0 to 1 starts a flusher,
        // so at most one runs at a time.
        if (Interlocked.Exchange(ref _flushScheduled, 1) == 1) return; // already running
        _ = RunDebouncedFlushAsync();
    }

    private async Task RunDebouncedFlushAsync()
    {
        try
        {
            // For example, a last write 10s ago gives a wait of 20s. The initial DateTime.MinValue
            // gives a negative wait, so the first flush runs at once.
            var wait = (_lastWriteUtc + MinWriteInterval) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
            // The stamp is set before the write. A failed or deferred attempt still makes the next
            // flush wait a full 30s instead of retrying straight away.
            _lastWriteUtc = DateTime.UtcNow;
            var snap = _pending;
            // The snapshot is read after the delay, so every request that arrived during the wait
            // is folded into this one write.
            if (snap is not null && await WriteSnapshotAsync(snap, CancellationToken.None))
                Interlocked.CompareExchange(ref _pending, null, snap);  // keep if a newer one arrived
        }
        catch { /* ignore — keep _pending, retry on next request or before sign-out */ }
        finally
        {
            // The flag is released before _pending is re-checked. A RequestBackup landing in
            // between either finds the flag at 0 and starts its own flusher, or leaves a snapshot
            // this check sees. So a queued snapshot is never stranded without a flusher.
            Interlocked.Exchange(ref _flushScheduled, 0);
            // A DEFERRED write (conflict of another logbook/recovery-pending state) returns
            // false WITHOUT throwing, leaving it pending. The request that queued it was the
            // one that claimed _flushScheduled; the re-arm must live on THIS deterministic
            // path, not in a write-returned-false branch inside the try (which faults on a
            // network/write exception and can be lost). Re-arm whenever _pending is non-null.
            if (_pending is not null) EnsureFlushScheduled();
        }
    }

    // Only path allowed to wait for I/O; bounded by the caller's token.
    // Runs the same serialized, sequence-checked write as the debounced flusher.
    public async Task FlushAsync(User user, CancellationToken ct = default)
    {
        if (!IsConfigured || user is null || string.IsNullOrWhiteSpace(user.Id)) return;
        var snap = SequencedSnapshot(user);
        if (snap is null) return;
        _pending = snap;
        _lastWriteUtc = DateTime.UtcNow; // final sync flush; keeps the debounce honest. Deliberately
                                        // set even on a DEFERRED write: a deferral is not an error, and
                                        // a later in-session backup should back off rather than retry.
        if (await WriteSnapshotAsync(snap, ct))
            Interlocked.CompareExchange(ref _pending, null, snap);  // keep (rearm) if a newer snapshot arrived while writing
        else
            EnsureFlushScheduled();
    }

    private async Task<bool> WriteSnapshotAsync(CareerSnapshot snap, CancellationToken ct)
    {
        // Payload cap: soft-skip oversize payloads
        if (Encoding.UTF8.GetByteCount(snap.Payload) > MaxPayloadBytes)
        {
            Console.WriteLine($"[Melsavio] cloud career backup skipped for {snap.Uid}: payload {snap.Payload.Length} chars exceeds cap.");
            // Returning true clears this snapshot from _pending. The oversize data is not retried
            // until a new request produces another snapshot.
            return true; // skip is not a failure; do not back off the retry loop
        }
        // The gate also makes the sequence check, the confirmation check and the POST one unit.
        // This keeps them from interleaving with FetchResultAsync.
        await _writeGate.WaitAsync(ct);
        try
        {
            // A newer snapshot (sequence assigned on the caller thread) already durably committed.
            if (snap.Sequence <= Volatile.Read(ref _lastCommittedSequence)) return true;
            // Only write once this uid's cloud state is confirmed (restored, or no remote career).
            // A new/different user's backup (or an account with cloud data this install has not
            // read) must never overwrite another user's remote logbook.
            if (!string.Equals(_confirmedUid, snap.Uid, StringComparison.Ordinal)
                && !await EnsureConfirmedAsync(snap.Uid, ct))
            {
                Console.WriteLine($"[Melsavio] cloud career backup deferred for {snap.Uid}: cloud state still unconfirmed (will retry).");
                return false;
            }
            // Serialized per write (not cached across flushes) so a newly logged flight
            // is always included; a local read failure omits the logbook instead of
            // failing the career write.
            var flights = await BuildFlightsPayloadAsync(snap.Uid);
            var fields = new Dictionary<string, object?>
            {
                ["userId"] = snap.Uid,
                ["payload"] = snap.Payload,
                ["updatedAtUtc"] = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                ["schemaVersion"] = SchemaVersion,
            };
            AddFlightsPayloadField(fields, snap.Payload, flights, snap.Uid);
            await backend.PostAsync<JsonElement>("career/backup", fields, ct);
            // The committed sequence only advances after the POST returns. Any exception leaves it
            // unchanged, and the snapshot stays pending.
            Volatile.Write(ref _lastCommittedSequence, snap.Sequence);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Melsavio] cloud career backup failed for {snap.Uid}: {ex.GetType().Name}");
            return false; // keep pending; retried later
        }
        finally { _writeGate.Release(); }
    }

    public async Task<CloudCareer?> FetchAsync(string uid, CancellationToken ct = default)
        => (await FetchResultAsync(uid, ct)).Value;

    public async Task<CloudCareerFetchResult> FetchResultAsync(string uid, CancellationToken ct = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(uid))
            return new CloudCareerFetchResult { Status = CloudCareerFetchStatus.Unavailable };
        // Serialize against WriteSnapshotAsync: an unserialized read would overlap an in-flight
        // write of a DIFFERENT profile and could read that profile's confirmation state,
        // authorizing an overwrite of the remote logbook by the wrong uid. The read itself is
        // also kept inside the gate so its confirmation state is applied without interleaving.
        await _writeGate.WaitAsync(ct);
        try
        {
            // A status read replaces the document authority for this uid. Revoke old
            // confirmation before the network read, so any exception cannot leave the
            // previous authorization valid for a later backup of the same uid.
            if (string.Equals(_confirmedUid, uid, StringComparison.Ordinal)) _confirmedUid = null;

            // A non-2xx status other than 404, or a 200 without fields, throws here. The outer
            // catch then returns Unavailable, with the confirmation already revoked.
            var doc = await GetAsync($"careers/{Uri.EscapeDataString(uid)}", ct);
            if (doc is null)
            {
                _confirmedUid = uid; // status read: no remote document, safe to first-backup
                return new CloudCareerFetchResult { Status = CloudCareerFetchStatus.NotFound };
            }
            // A missing schemaVersion reads as 1 and an unparseable one as -1. The unsupported
            // check below then rejects -1.
            var schema = ReadSchemaVersion(doc.Value);
            if (!IsSupportedSchemaVersion(schema)) return new CloudCareerFetchResult { Status = CloudCareerFetchStatus.Unavailable };
            var payload = ReadString(doc.Value, "payload");
            if (string.IsNullOrWhiteSpace(payload)) return new CloudCareerFetchResult { Status = CloudCareerFetchStatus.Unavailable };
            var user = JsonSerializer.Deserialize<User>(NormalizeCareerPayloadForRestore(payload, schema), PayloadOptions);
            // A payload whose Id is not this uid is never restored and never grants confirmation.
            if (user is null || string.IsNullOrWhiteSpace(user.Id) || !string.Equals(user.Id, uid, StringComparison.Ordinal)) return new CloudCareerFetchResult { Status = CloudCareerFetchStatus.Unavailable };
            user.SanitizeOnLoad();
            var flights = new List<Flight>();
            var flightsPayload = ReadString(doc.Value, "flightsPayload");
            if (!string.IsNullOrWhiteSpace(flightsPayload))
            {
                try
                {
                    // A malformed flights payload is swallowed. The career is still restored and
                    // confirmed, with an empty logbook.
                    var list = JsonSerializer.Deserialize<List<Flight>>(flightsPayload, PayloadOptions);
                    if (list is not null)
                        flights = list.Where(f => f is not null
                                                  && !string.IsNullOrWhiteSpace(f.Id)
                                                  && string.Equals(f.UserId, uid, StringComparison.Ordinal))
                                     .ToList();
                }
                catch {}
            }
            var result = new CloudCareer { Career = user, Flights = flights };
            // Confirmation is granted only after schema, payload and uid checks have all passed.
            _confirmedUid = uid; // only a successful restore authorizes overwriting later
            return new CloudCareerFetchResult { Status = CloudCareerFetchStatus.Found, Value = result };
        }
        catch
        {
            // A transient failure must not authorize over written data later in the session.
            return new CloudCareerFetchResult { Status = CloudCareerFetchStatus.Unavailable };
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public void ResetSession(string uid)
    {
        if (string.IsNullOrWhiteSpace(uid)) return;

        // A staged final flush can still be in _pending. Cancel only this uid's unwritten
        // staged snapshot; never write stale data for an account we are leaving.
        var pending = _pending;
        if (pending is not null && string.Equals(pending.Uid, uid, StringComparison.Ordinal))
            Interlocked.CompareExchange(ref _pending, null, pending);
        if (string.Equals(_confirmedUid, uid, StringComparison.Ordinal))
            _confirmedUid = null; // sign-out/account switch: re-confirm before any next overwrite
    }

    // Does a document already exist at careers/{uid}? A status read, not an authority read:
    // it sends the freshly confirmed token in the Authorization header.
    private async Task<bool> EnsureConfirmedAsync(string uid, CancellationToken ct)
    {
        // This is called with _writeGate held, so it cannot interleave with FetchResultAsync
        // changing _confirmedUid.
        if (string.Equals(_confirmedUid, uid, StringComparison.Ordinal)) return true;
        try
        {
            var doc = await GetAsync($"careers/{Uri.EscapeDataString(uid)}", ct);
            // An existing document that this session has not read defers the backup every pass.
            // Only a successful FetchResultAsync can confirm this uid then.
            if (doc is not null)
            {
                Console.WriteLine($"[Melsavio] cloud career backup deferred for {uid}: an unread remote career exists; sign in again to reconcile it.");
                return false;
            }
            // Confirmed no document. _confirmedUid is the gate that lets this snapshot be written.
            _confirmedUid = uid;
            return true;
        }
        catch { return false; }      // unconfirmed -> deferred this pass
    }

    private async Task<CloudFlightsPayloadUpdate> BuildFlightsPayloadAsync(string uid)
    {
        try
        {
            // The flight service is resolved on every write. Without one registered, the logbook
            // field is omitted.
            if (services.GetService(typeof(IFlightService)) is not IFlightService flights)
                return CloudFlightsPayloadUpdate.Omit;
            var logged = await flights.GetCompletedFlightsAsync(uid);
            return SerializeFlightsPayload(uid, logged);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Melsavio] cloud logbook left unchanged for {uid}: local read failed ({ex.GetType().Name}).");
            // Omitting the field leaves the already-mirrored cloud logbook unchanged.
            return CloudFlightsPayloadUpdate.Omit;
        }
    }
    internal static CloudFlightsPayloadUpdate SerializeFlightsPayload(string uid, IReadOnlyCollection<Flight> flights)
    {
        // An empty local logbook is omitted rather than sent as "[]".
        if (flights.Count == 0) return CloudFlightsPayloadUpdate.Omit;

        // Newest first, with ScheduledArrival standing in when there is no ActualArrival, so
        // capping keeps the most recent flights.
        var newestFirst = flights.OrderByDescending(f => f.ActualArrival ?? f.ScheduledArrival);
        var encoded = new List<string>(flights.Count);
        // Every element is counted with a trailing comma, one more than the join emits. The count
        // is one byte high and errs under the cap. For example, two 100-byte flights count
        // 2+101+101=204 bytes for a 203-byte array.
        var bytes = 2L; // array brackets
        foreach (var flight in newestFirst)
        {
            string element;
            try { element = JsonSerializer.Serialize(flight, FlightBackupOptions); }
            catch (Exception ex)
            {
                Console.WriteLine($"[Melsavio] cloud logbook left unchanged because a flight could not be serialized: {ex.GetType().Name}");
                return CloudFlightsPayloadUpdate.Omit;
            }
            var elementBytes = Encoding.UTF8.GetByteCount(element) + 1; // separator comma
            // This is a break, not a skip. The kept set is always a contiguous newest-first
            // prefix, even if smaller older flights would still fit.
            if (bytes + elementBytes > MaxFlightsBytes)
            {
                // Whole-flight capping only, never partial truncation.
                if (encoded.Count == 0)
                {
                    Console.WriteLine($"[Melsavio] cloud logbook left unchanged for {uid}: its newest flight alone exceeds the {MaxFlightsBytes / 1000}KB cap.");
                    return CloudFlightsPayloadUpdate.Omit;
                }
                Console.WriteLine($"[Melsavio] cloud logbook for {uid} was capped at {encoded.Count} newest flights ({MaxFlightsBytes / 1000}KB limit).");
                break;
            }
            encoded.Add(element);
            bytes += elementBytes;
        }
        return CloudFlightsPayloadUpdate.Replace("[" + string.Join(',', encoded) + "]");
    }
    internal static bool AddFlightsPayloadField(IDictionary<string, object?> fields, string careerPayload,
                                                  CloudFlightsPayloadUpdate update, string uid = "")
    {
        // The return value tells whether flightsPayload was added to the fields.
        if (!update.ShouldUpdate) return false;
        // Document cap: never lose the logbook mirror to fit a large career. Omit
        // flightsPayload when carrying both would cross the cap; the career write still proceeds.
        if (Encoding.UTF8.GetByteCount(careerPayload) + Encoding.UTF8.GetByteCount(update.Payload) > MaxDocBytes)
        {
            Console.WriteLine($"[Melsavio] cloud logbook left unchanged{(string.IsNullOrWhiteSpace(uid) ? string.Empty : $" for {uid}")}: career+logbook would exceed the doc cap.");
            return false;
        }

        fields["flightsPayload"] = update.Payload;
        return true;
    }

    private async Task<JsonElement?> GetAsync(string documentPath, CancellationToken ct)
    {
        var url = DocUrl(documentPath);
        using var resp = await SendWithAuthRetryAsync(
            token => new HttpRequestMessage(HttpMethod.Get, url)
                { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } },
            ct);
        // A 404 body is never read; only the status matters.
        var body = resp.StatusCode == HttpStatusCode.NotFound ? string.Empty : await resp.Content.ReadAsStringAsync(ct);
        return ParseFirestoreGetResponse(resp.StatusCode, body);
    }

    internal static JsonElement? ParseFirestoreGetResponse(HttpStatusCode statusCode, string json)
    {
        // Only an explicit 404 means "no document". Every other non-2xx status throws, so no
        // caller treats it as an empty career.
        if (statusCode == HttpStatusCode.NotFound) return null;
        if ((int)statusCode is < 200 or >= 300)
            throw new HttpRequestException($"Firestore career GET returned HTTP {(int)statusCode}");

        using var doc = JsonDocument.Parse(json);
        // Rule failures, network proxies, HTML intercept pages, and body-less error envelopes
        // can all produce a 200. Never interpret them as "no career yet": that would license
        // a subsequent first-backup write into an existing logbook. Only an EXPLICIT 404 is
        // the no-document authority state.
        if (!doc.RootElement.TryGetProperty("fields", out var fields) ||
            fields.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Firestore returned a career document without fields.");
        }
        // Clone is required because the JsonDocument is disposed when this method returns.
        return fields.Clone();
    }

    internal static string AppendUpdateMask(string url, IEnumerable<string> fieldNames)
    {
        // Blank names are dropped, duplicates are removed, and the names are sorted ordinally, so
        // the same field set always builds the same URL. For example, ["b","a","a"] appends
        // ?updateMask.fieldPaths=a&updateMask.fieldPaths=b.
        var distinct = fieldNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        // With no field names the URL is returned unchanged, with no empty mask.
        if (distinct.Length == 0) return url;
        var separator = url.Contains('?') ? "&" : "?";
        return url + separator + string.Join("&", distinct.Select(name => "updateMask.fieldPaths=" + Uri.EscapeDataString(name)));
    }
    internal static bool IsSupportedSchemaVersion(int schemaVersion) => schemaVersion is 1 or 2;

    internal static string NormalizeCareerPayloadForRestore(string payload, int schemaVersion)
    {
        if (!IsSupportedSchemaVersion(schemaVersion))
            throw new InvalidDataException($"Unsupported cloud career schema version {schemaVersion}.");
        // Restore runs the same scrub and strip as backup, so local-only fields never come back
        // from the cloud.
        return StripLocalOnlyCareerFields(IdentityPrivacyMigration.ScrubCloudCareerObjectJson(payload));
    }

    private static string StripLocalOnlyCareerFields(string payload)
    {
        var root = JsonNode.Parse(payload)?.AsObject()
            ?? throw new InvalidDataException("Cloud career payload is not a JSON object.");
        // The match ignores case, like PayloadOptions, so a differently cased key is stripped too.
        var localOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            nameof(User.OfflineStartupVerifiedUid),
            nameof(User.OfflineStartupVerifiedAtUtc),
        };
        // The names are copied with ToArray first, because removing from the JsonObject while
        // enumerating it would throw.
        foreach (var name in root.Select(property => property.Key).Where(localOnly.Contains).ToArray())
            root.Remove(name);
        return root.ToJsonString(PayloadOptions);
    }

    private string DocUrl(string documentPath)
    {
        var project = Uri.EscapeDataString(_config.EffectiveProjectId);
        return $"{_config.FirestoreBaseUrl.TrimEnd('/')}/projects/{project}/databases/(default)/documents/{documentPath}";
    }

    // One transparent retry after EnsureFreshSessionAsync.
    private async Task<HttpResponseMessage> SendWithAuthRetryAsync(
        Func<string, HttpRequestMessage> createRequest, CancellationToken ct)
    {
        var token = (await auth.EnsureFreshSessionAsync(ct))?.IdToken;
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("No Firebase session.");
        var http = httpFactory.CreateClient();
        var resp = await http.SendAsync(createRequest(token), ct);
        // Any status other than 401 is returned to the caller unchanged. After one refresh, the
        // second response is returned whatever its status.
        if (resp.StatusCode != HttpStatusCode.Unauthorized) return resp;

        resp.Dispose();
        token = (await auth.EnsureFreshSessionAsync(ct))?.IdToken;
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Firebase session expired.");
        // The request is rebuilt through createRequest, with the new token, because an
        // HttpRequestMessage cannot be sent twice.
        return await http.SendAsync(createRequest(token), ct);
    }

    /// <summary>
    /// Firestore wraps each field as {"stringValue": ...}. A missing field or a different value
    /// type reads as empty.
    /// </summary>
    private static string ReadString(JsonElement fields, string name)
        => fields.TryGetProperty(name, out var f) && f.TryGetProperty("stringValue", out var v)
            ? v.GetString() ?? string.Empty : string.Empty;

    private static int ReadSchemaVersion(JsonElement fields)
    {
        if (!fields.TryGetProperty("schemaVersion", out var f)) return 1;
        // Firestore's REST encoding carries integerValue as a string. A bare number is accepted
        // too.
        return f.TryGetProperty("integerValue", out var iv) &&
               int.TryParse(
                   iv.ValueKind == JsonValueKind.String ? iv.GetString() : iv.GetRawText(),
                   System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out var schemaVersion)
            ? schemaVersion : -1;
    }

    private sealed record CareerSnapshot(
        long Sequence,
        string Uid,
        string Payload,
        long Level,
        long Xp,
        string TotalEarnings,
        long MemberNumber);
}
