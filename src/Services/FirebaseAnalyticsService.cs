/*
 * Keeps one Firestore document per signed-in user per UTC day under analyticsDaily, holding event
 * counters and the latest context, plus a userProfiles document per user, and writes them over the
 * Firestore REST API. Each public tracking call waits on one gate, loads the day's document into
 * the shared in-memory state once per day and user, changes the counters and context, and then
 * PATCHes the whole state back. Before and after every await the account is checked again, so a
 * sign-out or user switch mid-call stops the write. Failures after the gate is taken are written
 * to a local log file and never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// Holds mutable shared state, so all reads and writes of that state happen inside the gate.
/// </summary>
public sealed class FirebaseAnalyticsService : IAnalyticsService {
	private readonly IAuthService _auth;
	private readonly IHttpClientFactory _httpFactory;
	private readonly AuthConfig _config;
	/// <summary>
	/// Lets one tracking call at a time load, change and write the shared daily state; without it,
	/// two calls could each increment a stale copy and one write would overwrite the other.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);
	/// <summary>
	/// Flight ids already counted as started for the life of this instance, compared
	/// case-insensitively, so "AB12" and "ab12" count once.
	/// </summary>
	private readonly HashSet<string> _startedFlightIds = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> _completedFlightIds = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Reset to false whenever a new day or user is loaded, so the first session call after that
	/// adds one to Sessions and later calls on the same day add none.
	/// </summary>
	private bool _sessionRecordedForLoadedDay;
	/// <summary>
	/// The "uid\ncanonicalName" key for which the profile document was last upserted; a new key
	/// forces a new upsert.
	/// </summary>
	private string _profileLoadedForContext = string.Empty;
	/// <summary>
	/// The "day/uid" key of the daily document now held in _daily; empty until the first load.
	/// </summary>
	private string _dailyLoadedForKey = string.Empty;
	private AnalyticsDailyState _daily = new();
	private static readonly string[] RetiredIdentityFieldPaths = BuildRetiredIdentityFieldPaths();
	private static readonly JsonSerializerOptions JsonOptions = new() {
		PropertyNameCaseInsensitive = true,
		WriteIndented = false
	};

	/// <summary>
	/// The configuration is read once here, so later changes to it are not seen by this instance.
	/// </summary>
	public FirebaseAnalyticsService(IAuthService auth, IHttpClientFactory httpFactory) {
		_auth = auth;
		_httpFactory = httpFactory;
		_config = AuthConfig.Load();
	}

	/// <summary>
	/// Only says whether analytics could run at all; per-call checks on the account and user are
	/// done in CanWrite.
	/// </summary>
	public bool IsAvailable => _auth.IsSignedIn &&
							   !string.IsNullOrWhiteSpace(_config.FirebaseApiKey) &&
							   !string.IsNullOrWhiteSpace(_config.EffectiveProjectId);

	/// <summary>
	/// A repeat call on the same day and user does not add another session; it only refreshes the
	/// page, airline and timestamps.
	/// </summary>
	public async Task TrackSessionAsync(AuthUser account, User user, string currentPage, CancellationToken ct = default) {
		if (!CanWrite(account, user)) {
			return;
		}

		// Cancellation while waiting reaches the caller, since this wait is outside the try; once
		// inside, cancellation and other errors are logged and swallowed.
		await _gate.WaitAsync(ct);
		try {
			// Repeated because the account may have changed while this call waited for the gate.
			if (!CanWrite(account, user)) {
				return;
			}

			DateTime now = DateTime.UtcNow;
			string day = DayKey(now);

			// The profile is upserted again only when the uid or its canonical username changes,
			// not on every session.
			string profileContext = AnalyticsProfileContext(account.Uid, user?.Username);
			if (!string.Equals(_profileLoadedForContext, profileContext, StringComparison.OrdinalIgnoreCase)) {
				await UpsertUserProfileAsync(account, user, currentPage, now, ct);
				if (!CanWrite(account, user)) {
					return;
				}
				// Recorded only after the upsert, so if it throws, the next session call tries the
				// upsert again.
				_profileLoadedForContext = profileContext;
			}

			// Must come before the session counter, because loading a new day replaces _daily and
			// resets the session flag.
			await EnsureDailyLoadedAsync(account, day, now, ct);
			if (!CanWrite(account, user)) {
				return;
			}

			if (!_sessionRecordedForLoadedDay) {
				_daily.Sessions++;
				_sessionRecordedForLoadedDay = true;
			}

			ApplyContext(_daily, account, user, currentPage, now);

			if (!CanWrite(account, user)) {
				return;
			}

			// Writes every field of the day's state, not just the ones changed by this call.
			await WriteDailyAsync(account, day, _daily, ct);
		} catch (Exception ex) {
			LogAnalyticsFailure("session", ex);
		} finally {
			_gate.Release();
		}
	}

	/// <summary>
	/// The account is taken from the auth service at call time; any event name not listed in
	/// ApplyCounter writes nothing.
	/// </summary>
	public async Task TrackEventAsync(string eventName, User user = null, Flight flight = null, string currentPage = "", CancellationToken ct = default) {
		AuthUser account = _auth.CurrentUser;
		if (!CanWrite(account, user)) {
			return;
		}

		await _gate.WaitAsync(ct);
		try {
			if (!CanWrite(account, user)) {
				return;
			}

			DateTime now = DateTime.UtcNow;
			string day = DayKey(now);
			await EnsureDailyLoadedAsync(account, day, now, ct);

			if (!CanWrite(account, user)) {
				return;
			}

			// Unknown event names return here before any context is changed or written, though the
			// day document may already have been loaded.
			if (!ApplyCounter(_daily, eventName)) {
				return;
			}

			ApplyContext(_daily, account, user, currentPage, now);
			ApplyFlightContext(_daily, flight);

			if (!CanWrite(account, user)) {
				return;
			}

			await WriteDailyAsync(account, day, _daily, ct);
		} catch (Exception ex) {
			LogAnalyticsFailure(eventName, ex);
		} finally {
			_gate.Release();
		}
	}

	/// <summary>
	/// The flight must belong to the given user and have a non-blank id. The id is recorded in the
	/// set before the event is tracked, so a repeat call for it returns at once.
	/// </summary>
	public Task TrackFlightStartedAsync(Flight flight, User user, string currentPage = "FlightMap", CancellationToken ct = default) {
		if (!CanWrite(_auth.CurrentUser, user) || !string.Equals(flight.UserId, user.Id, StringComparison.Ordinal) ||
			string.IsNullOrWhiteSpace(flight.Id) || !_startedFlightIds.Add(flight.Id)) {
			return Task.CompletedTask;
		}

		return TrackEventAsync("flightsStarted", user, flight, currentPage, ct);
	}

	public Task TrackFlightCompletedAsync(Flight flight, User user, string currentPage = "FlightMap", CancellationToken ct = default) {
		if (!CanWrite(_auth.CurrentUser, user) || !string.Equals(flight.UserId, user.Id, StringComparison.Ordinal) ||
			string.IsNullOrWhiteSpace(flight.Id) || !_completedFlightIds.Add(flight.Id)) {
			return Task.CompletedTask;
		}

		return TrackEventAsync("flightsCompleted", user, flight, currentPage, ct);
	}

	/// <summary>
	/// Adds one purchase and its amount in whole cents to the day's totals. Example: 19.995 becomes
	/// 1999.5 and rounds away from zero to 2000 cents; a negative amount adds 0 cents.
	/// </summary>
	public async Task TrackPurchaseAsync(decimal amountUsd, string productId, User user = null, string currentPage = "Store", CancellationToken ct = default) {
		AuthUser account = _auth.CurrentUser;
		if (!CanWrite(account, user)) {
			return;
		}

		await _gate.WaitAsync(ct);
		try {
			if (!CanWrite(account, user)) {
				return;
			}

			DateTime now = DateTime.UtcNow;
			string day = DayKey(now);
			await EnsureDailyLoadedAsync(account, day, now, ct);

			if (!CanWrite(account, user)) {
				return;
			}

			_daily.Purchases++;
			_daily.RevenueCents += (long)Math.Round(Math.Max(0m, amountUsd) * 100m, MidpointRounding.AwayFromZero);
			// A blank product id leaves the last stored product id as it was.
			if (!string.IsNullOrWhiteSpace(productId)) {
				_daily.LastProductId = productId.Trim();
			}

			ApplyContext(_daily, account, user, currentPage, now);

			if (!CanWrite(account, user)) {
				return;
			}

			await WriteDailyAsync(account, day, _daily, ct);
		} catch (Exception ex) {
			LogAnalyticsFailure("purchase", ex);
		} finally {
			_gate.Release();
		}
	}

	/// <summary>
	/// Requires the account to match the user and the currently signed-in uid, a valid canonical
	/// username, and an available service. Callers check it again after every await, because
	/// sign-out or a switch of user can happen while a request is in flight.
	/// </summary>
	private bool CanWrite(AuthUser account, User user) {
		AuthUser current = _auth.CurrentUser;
		return account is not null &&
			   current is not null &&
			   !string.IsNullOrWhiteSpace(account.Uid) &&
			   !string.IsNullOrWhiteSpace(account.IdToken) &&
			   user is not null &&
			   string.Equals(account.Uid, user.Id, StringComparison.Ordinal) &&
			   string.Equals(current.Uid, account.Uid, StringComparison.Ordinal) &&
			   IsEligibleUserForAnalytics(user) &&
			   IsAvailable;
	}

	/// <summary>
	/// A user whose username fails the canonical check is never tracked.
	/// </summary>
	internal static bool IsEligibleUserForAnalytics(User user) {
		return user is not null && UsernamePolicy.TryValidateCanonical(user.Username, user.Id, out _, out _);
	}

	/// <summary>
	/// Keeps the first-seen time from the existing profile and refreshes the rest of the profile
	/// from the current account, user and app.
	/// </summary>
	private async Task UpsertUserProfileAsync(
		AuthUser account,
		User user,
		string currentPage,
		DateTime now,
		CancellationToken ct) {
		string path = "userProfiles/" + account.Uid;
		System.Text.Json.JsonElement? existing = await GetFirestoreFieldsAsync(path, ct);
		if (!CanWrite(account, user)) {
			return;
		}
		// Accepts the stored value as either a string or a timestamp field; when neither is
		// present, the profile counts as first seen now.
		string first = FirestoreString(existing, "firstSeenAtUtc");
		if (string.IsNullOrWhiteSpace(first)) {
			first = now.ToString("o", CultureInfo.InvariantCulture);
		}

		Dictionary<string, object> fields = new() {
			["uid"] = S(account.Uid),
			["email"] = S(account.Email),
			["firstSeenAtUtc"] = S(first),
			["lastSeenAtUtc"] = S(now.ToString("o", CultureInfo.InvariantCulture)),
			["lastPage"] = S(currentPage),
			["currentAirlineId"] = S(user?.CurrentAirlineId),
			["currentAirlineName"] = S(user?.CurrentAirline?.Name),
			["pilotLevel"] = S(user?.CurrentLevel.DisplayName()),
			["appVersion"] = S(AppVersion()),
			["catalogVersion"] = S(CatalogVersion()),
			["os"] = S(Environment.OSVersion.VersionString)
		};
		// With no valid username the field is left out of the body, but the patch mask still lists
		// it, so any stored username is cleared.
		AddUsernameIfValid(fields, user?.Username, user?.Id);
		await PatchFirestoreDocumentAsync(path, fields, ct);
	}

	/// <summary>
	/// Loads from the server only when the day or uid differs from what is already held. A day
	/// change while the app runs therefore starts a fresh document for the new day.
	/// </summary>
	private async Task EnsureDailyLoadedAsync(AuthUser account, string day, DateTime now, CancellationToken ct) {
		string path = "analyticsDaily/" + day + "/users/" + account.Uid;
		string key = day + "/" + account.Uid;
		if (string.Equals(_dailyLoadedForKey, key, StringComparison.OrdinalIgnoreCase)) {
			return;
		}

		// A document that does not exist yet comes back as null and starts an empty state with
		// first-seen set to now.
		System.Text.Json.JsonElement? existing = await GetFirestoreFieldsAsync(path, ct);
		_daily = existing.HasValue ? AnalyticsDailyState.FromFirestore(existing.Value) : new AnalyticsDailyState {
			Uid = account.Uid,
			Date = day,
			FirstSeenAtUtc = now.ToString("o", CultureInfo.InvariantCulture)
		};
		// Uid and date are forced to the requested ones, whatever the stored document holds.
		_daily.Uid = account.Uid;
		_daily.Date = day;
		if (string.IsNullOrWhiteSpace(_daily.FirstSeenAtUtc)) {
			_daily.FirstSeenAtUtc = now.ToString("o", CultureInfo.InvariantCulture);
		}
		_dailyLoadedForKey = key;
		_sessionRecordedForLoadedDay = false;
	}

	/// <summary>
	/// Builds the full field set from the state; field names must match those read back in
	/// FromFirestore, or counters restart from zero on the next load.
	/// </summary>
	private async Task WriteDailyAsync(AuthUser account, string day, AnalyticsDailyState state, CancellationToken ct) {
		string path = "analyticsDaily/" + day + "/users/" + account.Uid;
		Dictionary<string, object> fields = new() {
			["uid"] = S(account.Uid),
			["email"] = S(account.Email),
			["date"] = S(day),
			["firstSeenAtUtc"] = S(state.FirstSeenAtUtc),
			["lastSeenAtUtc"] = S(state.LastSeenAtUtc),
			["currentPage"] = S(state.CurrentPage),
			["currentAirlineId"] = S(state.CurrentAirlineId),
			["currentAirlineName"] = S(state.CurrentAirlineName),
			["appVersion"] = S(state.AppVersion),
			["catalogVersion"] = S(state.CatalogVersion),
			["sessions"] = I(state.Sessions),
			["flightsStarted"] = I(state.FlightsStarted),
			["flightsCompleted"] = I(state.FlightsCompleted),
			["routeUpdateSeen"] = I(state.RouteUpdateSeen),
			["routeUpdateApplied"] = I(state.RouteUpdateApplied),
			["discordFeedbackClicks"] = I(state.DiscordFeedbackClicks),
			["feedbackSubmitted"] = I(state.FeedbackSubmitted),
			["routeSearchMisses"] = I(state.RouteSearchMisses),
			["careerProgressionStalls"] = I(state.CareerProgressionStalls),
			["purchases"] = I(state.Purchases),
			["revenueCents"] = I(state.RevenueCents),
			["lastProductId"] = S(state.LastProductId),
			["checkoutStarted"] = I(state.CheckoutStarted),
			["hireSucceeded"] = I(state.HireSucceeded),
			["ftuxCompleted"] = I(state.FtuxCompleted),
			["lastFlightNumber"] = S(state.LastFlightNumber),
			["lastRoute"] = S(state.LastRoute),
			["lastAircraft"] = S(state.LastAircraft),
			["lastDistanceNm"] = I(state.LastDistanceNm)
		};
		// The username is taken from the state, which ApplyContext sets to empty when invalid, so
		// an invalid name removes the stored field.
		AddUsernameIfValid(fields, state.Username, state.Uid);
		await PatchFirestoreDocumentAsync(path, fields, ct);
	}

	/// <summary>
	/// Username and versions are always overwritten. Page and airline keep their old values when
	/// the new ones are blank or null.
	/// </summary>
	private static void ApplyContext(AnalyticsDailyState state, AuthUser account, User user, string currentPage, DateTime now) {
		state.Username = UsernamePolicy.TryValidateCanonical(user?.Username, user?.Id, out string canonicalName, out _)
			? canonicalName
			: string.Empty;
		state.LastSeenAtUtc = now.ToString("o", CultureInfo.InvariantCulture);
		if (!string.IsNullOrWhiteSpace(currentPage)) {
			state.CurrentPage = currentPage;
		}
		state.CurrentAirlineId = user?.CurrentAirlineId ?? state.CurrentAirlineId;
		state.CurrentAirlineName = user?.CurrentAirline?.Name ?? state.CurrentAirlineName;
		state.AppVersion = AppVersion();
		state.CatalogVersion = CatalogVersion();
	}

	/// <summary>
	/// Only the last flight's details are kept. The flight's own airline overrides the user's when
	/// it is set and is not the "—" placeholder.
	/// </summary>
	private static void ApplyFlightContext(AnalyticsDailyState state, Flight flight) {
		if (flight is null) {
			return;
		}

		state.LastFlightNumber = flight.FlightNumber;
		state.LastRoute = flight.DepartureAirport + "-" + flight.ArrivalAirport;
		state.LastAircraft = flight.AircraftType;
		// A negative distance is stored as 0.
		state.LastDistanceNm = Math.Max(0, flight.Distance);
		if (!string.IsNullOrWhiteSpace(flight.AirlineId)) {
			state.CurrentAirlineId = flight.AirlineId;
		}
		if (!string.IsNullOrWhiteSpace(flight.AirlineName) && flight.AirlineName != "—") {
			state.CurrentAirlineName = flight.AirlineName;
		}
	}

	/// <summary>
	/// Each case name matches a field name written by WriteDailyAsync; returns false for any other
	/// name so the caller writes nothing.
	/// </summary>
	private static bool ApplyCounter(AnalyticsDailyState state, string eventName) {
		switch (eventName) {
			case "discordFeedbackClicks":
				state.DiscordFeedbackClicks++;
				return true;
			case "feedbackSubmitted":
				state.FeedbackSubmitted++;
				return true;
			case "flightsStarted":
				state.FlightsStarted++;
				return true;
			case "flightsCompleted":
				state.FlightsCompleted++;
				return true;
			case "routeUpdateSeen":
				state.RouteUpdateSeen++;
				return true;
			case "routeUpdateApplied":
				state.RouteUpdateApplied++;
				return true;
			case "routeSearchMisses":
				state.RouteSearchMisses++;
				return true;
			case "careerProgressionStalls":
				state.CareerProgressionStalls++;
				return true;
			case "checkoutStarted":
				state.CheckoutStarted++;
				return true;
			case "hireSucceeded":
				state.HireSucceeded++;
				return true;
			case "ftuxCompleted":
				state.FtuxCompleted++;
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Returns null when the document does not exist or has no fields, and throws with a readable
	/// message on any other failure.
	/// </summary>
	private async Task<System.Text.Json.JsonElement?> GetFirestoreFieldsAsync(string documentPath, CancellationToken ct) {
		string projectId = Uri.EscapeDataString(_config.EffectiveProjectId);
		string url = $"{_config.FirestoreBaseUrl.TrimEnd('/')}/projects/{projectId}/databases/(default)/documents/{documentPath}";
		using HttpResponseMessage resp = await SendWithAuthRetryAsync(token => new HttpRequestMessage(HttpMethod.Get, url) {
			Headers = {
				Authorization = new AuthenticationHeaderValue("Bearer", token)
			}
		}, ct);
		// The body is read before the status checks because an error response also needs it for
		// the message.
		string body = await resp.Content.ReadAsStringAsync(ct);
		if (resp.StatusCode == HttpStatusCode.NotFound) {
			return null;
		}
		if (!resp.IsSuccessStatusCode) {
			throw new InvalidOperationException(FriendlyFirebaseError(body));
		}

		using JsonDocument doc = JsonDocument.Parse(body);
		// Cloned because the parsed document is disposed when this method returns.
		return doc.RootElement.TryGetProperty("fields", out System.Text.Json.JsonElement fields)
			? fields.Clone()
			: null;
	}

	/// <summary>
	/// Sends only the given fields plus the masked paths; any masked path missing from the body is
	/// deleted on the server.
	/// </summary>
	private async Task PatchFirestoreDocumentAsync(string documentPath, Dictionary<string, object> fields, CancellationToken ct) {
		string projectId = Uri.EscapeDataString(_config.EffectiveProjectId);
		string url = BuildPatchUrl($"{_config.FirestoreBaseUrl.TrimEnd('/')}/projects/{projectId}/databases/(default)/documents/{documentPath}", fields.Keys);

		// The request is built by a factory so a retry after a 401 gets a new request message
		// carrying the fresh token.
		string json = JsonSerializer.Serialize(new FirestoreDocument<Dictionary<string, object>>(fields), JsonOptions);
		using HttpResponseMessage resp = await SendWithAuthRetryAsync(token => new HttpRequestMessage(HttpMethod.Patch, url) {
			Headers = {
				Authorization = new AuthenticationHeaderValue("Bearer", token)
			},
			Content = new StringContent(json, Encoding.UTF8, "application/json")
		}, ct);

		if (!resp.IsSuccessStatusCode) {
			string body = await resp.Content.ReadAsStringAsync(ct);
			throw new InvalidOperationException(FriendlyFirebaseError(body));
		}
	}

	// Firestore document PATCH replaces the entire document when updateMask is absent,
	// so the mask also lists the username and retired identity fields.
	internal static string BuildPatchUrl(string documentUrl, IEnumerable<string> writtenFields) {
		// Sorted and without duplicates, so the same field set always gives the same URL. Each
		// path is quoted when needed and then URI-escaped.
		IEnumerable<string> maskedFields = writtenFields
			.Append("username")
			.Concat(RetiredIdentityFieldPaths)
			.Where(path => !string.IsNullOrWhiteSpace(path))
			.Distinct(StringComparer.Ordinal)
			.OrderBy(path => path, StringComparer.Ordinal)
			.Select(path => "updateMask.fieldPaths=" + Uri.EscapeDataString(ToFirestoreFieldPath(path)));
		// Joins with "&" if the URL already has a query string, otherwise starts one with "?".
		return documentUrl + (documentUrl.Contains('?') ? "&" : "?")
			+ string.Join("&", maskedFields);
	}

	/// <summary>
	/// For each token group it adds camelCase, PascalCase, joined, underscore and hyphen forms. For
	/// example, first+name gives firstName, FirstName, firstname, first_name and first-name; the
	/// single token "name" gives only name and Name.
	/// </summary>
	private static string[] BuildRetiredIdentityFieldPaths() {
		string[][] tokenGroups = {
			new[] { "first", "name" }, new[] { "last", "name" }, new[] { "full", "name" },
			new[] { "display", "name" }, new[] { "auth", "display", "name" },
			new[] { "given", "name" }, new[] { "family", "name" }, new[] { "surname" },
			new[] { "legal", "name" }, new[] { "name" }, new[] { "pilot", "name" }, new[] { "photo", "url" }
		};
		HashSet<string> paths = new(StringComparer.Ordinal);
		foreach (string[] tokens in tokenGroups) {
			string upper = string.Concat(tokens.Select(Capitalize));
			paths.Add(char.ToLowerInvariant(upper[0]) + upper[1..]);
			paths.Add(upper);
			paths.Add(string.Concat(tokens));
			paths.Add(string.Join('_', tokens));
			paths.Add(string.Join('-', tokens));
		}
		paths.Add("photoURL");
		// Sorted so the mask order is stable from run to run.
		return paths.OrderBy(path => path, StringComparer.Ordinal).ToArray();
	}

	private static string Capitalize(string value) =>
		char.ToUpperInvariant(value[0]) + value[1..];

	/// <summary>
	/// Plain identifiers (a letter or underscore, then letters, digits or underscores) pass as they
	/// are. Others, such as "first-name", are wrapped in backticks with backslashes and backticks
	/// escaped.
	/// </summary>
	private static string ToFirestoreFieldPath(string field) {
		bool isSimple = field.Length > 0 &&
			(char.IsLetter(field[0]) || field[0] == '_') &&
			field.Skip(1).All(ch => char.IsLetterOrDigit(ch) || ch == '_');
		return isSimple
			? field
			: $"`{field.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("`", "\\`", StringComparison.Ordinal)}`";
	}

	/// <summary>
	/// Retries once after a 401, after trying to restore the session; it throws if there is no
	/// token before the first try or after the restore.
	/// </summary>
	private async Task<HttpResponseMessage> SendWithAuthRetryAsync(Func<string, HttpRequestMessage> createRequest, CancellationToken ct) {
		string idToken = _auth.CurrentUser?.IdToken;
		if (string.IsNullOrWhiteSpace(idToken)) {
			throw new InvalidOperationException("Firebase session has no ID token.");
		}

		using HttpClient http = _httpFactory.CreateClient();
		HttpResponseMessage first = await http.SendAsync(createRequest(idToken), ct);
		if (first.StatusCode != HttpStatusCode.Unauthorized) {
			return first;
		}

		// The first response is disposed here because only the retry's response goes back to the
		// caller.
		first.Dispose();
		await _auth.TryRestoreSessionAsync();
		idToken = _auth.CurrentUser?.IdToken;
		if (string.IsNullOrWhiteSpace(idToken)) {
			throw new InvalidOperationException("Firebase session expired.");
		}

		return await http.SendAsync(createRequest(idToken), ct);
	}

	/// <summary>
	/// Null strings are sent as empty strings.
	/// </summary>
	private static object S(string value) => new FirestoreValue<string>(value ?? string.Empty);
	/// <summary>
	/// The integer is sent as a decimal string formatted with the invariant culture.
	/// </summary>
	private static object I(long value) => new FirestoreIntegerValue<string>(value.ToString(CultureInfo.InvariantCulture));
	/// <summary>
	/// Returns empty when the fields are absent or the value is neither a string nor a timestamp.
	/// </summary>
	private static string FirestoreString(System.Text.Json.JsonElement? fields, string name) {
		if (!fields.HasValue || !fields.Value.TryGetProperty(name, out System.Text.Json.JsonElement value)) {
			return string.Empty;
		}
		if (value.TryGetProperty("stringValue", out System.Text.Json.JsonElement stringValue)) {
			return stringValue.GetString() ?? string.Empty;
		}
		if (value.TryGetProperty("timestampValue", out System.Text.Json.JsonElement timestampValue)) {
			return timestampValue.GetString() ?? string.Empty;
		}
		return string.Empty;
	}

	private static long FirestoreInteger(System.Text.Json.JsonElement fields, string name) {
		if (!fields.TryGetProperty(name, out System.Text.Json.JsonElement value)) {
			return 0;
		}
		if (value.TryGetProperty("integerValue", out System.Text.Json.JsonElement integerValue)) {
			// Accepts the integer whether it arrives as a JSON string or a raw number; unparsable
			// text gives 0.
			string raw = integerValue.ValueKind == System.Text.Json.JsonValueKind.String ? integerValue.GetString() : integerValue.GetRawText();
			return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed) ? parsed : 0;
		}
		return 0;
	}

	private static string AppVersion() => AppVersionInfo.Current;

	/// <summary>
	/// Read from disk on every call; a missing or unreadable file gives an empty version.
	/// </summary>
	private static string CatalogVersion() {
		try {
			string versionFile = Path.Combine(AppPaths.Root, "airlines.version");
			return File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : string.Empty;
		} catch {
			return string.Empty;
		}
	}

	/// <summary>
	/// An eight-digit year-month-day key of the UTC date, used as the daily collection segment.
	/// </summary>
	private static string DayKey(DateTime utc) => utc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

	/// <summary>
	/// Prefers error as a string, then error.message; otherwise returns the raw body cut to 300
	/// characters. Parse failures fall through to that raw text.
	/// </summary>
	private static string FriendlyFirebaseError(string json) {
		if (string.IsNullOrWhiteSpace(json)) {
			return "Firebase request failed.";
		}
		try {
			using JsonDocument doc = JsonDocument.Parse(json);
			if (doc.RootElement.TryGetProperty("error", out System.Text.Json.JsonElement error)) {
				if (error.ValueKind == System.Text.Json.JsonValueKind.String) {
					return error.GetString() ?? "Firebase request failed.";
				}
				if (error.TryGetProperty("message", out System.Text.Json.JsonElement message)) {
					return message.GetString() ?? "Firebase request failed.";
				}
			}
		} catch {
		}
		return json.Length <= 300 ? json : json[..300];
	}

	/// <summary>
	/// Any failure while writing the log is ignored, so logging never throws out of a tracking
	/// call.
	/// </summary>
	private static void LogAnalyticsFailure(string action, Exception ex) {
		try {
			string dir = Path.Combine(AppPaths.Root, "logs");
			Directory.CreateDirectory(dir);
			File.AppendAllText(
				Path.Combine(dir, "analytics.log"),
				$"[{DateTime.UtcNow:u}] {action}: {ex.Message}{Environment.NewLine}");
		} catch {
		}
	}
	/// <summary>
	/// Mirrors the fields of one user's daily document; Sessions and the other counters build up
	/// across calls for the loaded day.
	/// </summary>
	private sealed class AnalyticsDailyState {
		public string Uid { get; set; } = string.Empty;
		public string Date { get; set; } = string.Empty;
		public string Username { get; set; } = string.Empty;
		public string FirstSeenAtUtc { get; set; } = string.Empty;
		public string LastSeenAtUtc { get; set; } = string.Empty;
		public string CurrentPage { get; set; } = string.Empty;
		public string CurrentAirlineId { get; set; } = string.Empty;
		public string CurrentAirlineName { get; set; } = string.Empty;
		public string AppVersion { get; set; } = string.Empty;
		public string CatalogVersion { get; set; } = string.Empty;
		public long Sessions { get; set; }
		public long FlightsStarted { get; set; }
		public long FlightsCompleted { get; set; }
		public long RouteUpdateSeen { get; set; }
		public long RouteUpdateApplied { get; set; }
		public long DiscordFeedbackClicks { get; set; }
		public long FeedbackSubmitted { get; set; }
		public long RouteSearchMisses { get; set; }
		public long CareerProgressionStalls { get; set; }
		public long Purchases { get; set; }
		public long RevenueCents { get; set; }
		public string LastProductId { get; set; } = string.Empty;
		public long CheckoutStarted { get; set; }
		public long HireSucceeded { get; set; }
		public long FtuxCompleted { get; set; }
		public string LastFlightNumber { get; set; } = string.Empty;
		public string LastRoute { get; set; } = string.Empty;
		public string LastAircraft { get; set; } = string.Empty;
		public int LastDistanceNm { get; set; }

		/// <summary>
		/// Any missing field reads as empty or 0; the stored distance is narrowed to int.
		/// </summary>
		public static AnalyticsDailyState FromFirestore(System.Text.Json.JsonElement fields) => new() {
			Uid = FirestoreString(fields, "uid"),
			Date = FirestoreString(fields, "date"),
			Username = FirestoreString(fields, "username"),
			FirstSeenAtUtc = FirestoreString(fields, "firstSeenAtUtc"),
			LastSeenAtUtc = FirestoreString(fields, "lastSeenAtUtc"),
			CurrentPage = FirestoreString(fields, "currentPage"),
			CurrentAirlineId = FirestoreString(fields, "currentAirlineId"),
			CurrentAirlineName = FirestoreString(fields, "currentAirlineName"),
			AppVersion = FirestoreString(fields, "appVersion"),
			CatalogVersion = FirestoreString(fields, "catalogVersion"),
			Sessions = FirestoreInteger(fields, "sessions"),
			FlightsStarted = FirestoreInteger(fields, "flightsStarted"),
			FlightsCompleted = FirestoreInteger(fields, "flightsCompleted"),
			RouteUpdateSeen = FirestoreInteger(fields, "routeUpdateSeen"),
			RouteUpdateApplied = FirestoreInteger(fields, "routeUpdateApplied"),
			DiscordFeedbackClicks = FirestoreInteger(fields, "discordFeedbackClicks"),
			FeedbackSubmitted = FirestoreInteger(fields, "feedbackSubmitted"),
			RouteSearchMisses = FirestoreInteger(fields, "routeSearchMisses"),
			CareerProgressionStalls = FirestoreInteger(fields, "careerProgressionStalls"),
			Purchases = FirestoreInteger(fields, "purchases"),
			RevenueCents = FirestoreInteger(fields, "revenueCents"),
			LastProductId = FirestoreString(fields, "lastProductId"),
			CheckoutStarted = FirestoreInteger(fields, "checkoutStarted"),
			HireSucceeded = FirestoreInteger(fields, "hireSucceeded"),
			FtuxCompleted = FirestoreInteger(fields, "ftuxCompleted"),
			LastFlightNumber = FirestoreString(fields, "lastFlightNumber"),
			LastRoute = FirestoreString(fields, "lastRoute"),
			LastAircraft = FirestoreString(fields, "lastAircraft"),
			LastDistanceNm = (int)FirestoreInteger(fields, "lastDistanceNm")
		};
	}

	/// <summary>
	/// Stores the canonical form, not the raw value, and returns whether a username was added.
	/// </summary>
	internal static bool AddUsernameIfValid(IDictionary<string, object> fields, string value, string uid) {
		if (!UsernamePolicy.TryValidateCanonical(value, uid, out string canonical, out _)) {
			return false;
		}

		fields["username"] = S(canonical);
		return true;
	}

	/// <summary>
	/// An invalid username gives the uid followed by a bare newline, so a later valid name changes
	/// the key and triggers a new profile upsert.
	/// </summary>
	private static string AnalyticsProfileContext(string uid, string value) {
		return UsernamePolicy.TryValidateCanonical(value, uid, out string canonical, out _)
			? uid + "\n" + canonical
			: uid + "\n";
	}
}
