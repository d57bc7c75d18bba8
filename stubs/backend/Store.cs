/*
 * Keeps all backend state in plain in-memory collections, so it lasts only as long as the process,
 * and handlers lock Gate because none of these dictionaries is thread-safe.
 */
using System.Text.Json.Nodes;

namespace Melsavio.BackendStandIn;

/// <summary>All state of the stand-in, in memory. Every handler works under <see cref="Gate"/>.</summary>
public sealed class Store
{
    private readonly ILogger _logger;
    private readonly Dictionary<string, (string Kind, string Email)> _codes = new(StringComparer.Ordinal);

    public Store(StubOptions options, ILogger logger)
    {
        Options = options;
        Tokens = new TokenSigner(options.ProjectId);
        _logger = logger;
    }

    public object Gate { get; } = new();
    public StubOptions Options { get; }
    public TokenSigner Tokens { get; }

    public Dictionary<string, Account> Accounts { get; } = new(StringComparer.Ordinal);
    public List<MailLink> Mail { get; } = [];
    public Dictionary<string, Career> Careers { get; } = new(StringComparer.Ordinal);
    /// <summary>Username by uid, exactly as claimed.</summary>
    public Dictionary<string, string> Usernames { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, CountryProfile> Countries { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Checkout> Checkouts { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, (int Number, string Cohort)> Members { get; } = new(StringComparer.Ordinal);
    /// <summary>Firestore documents by path below documents/ (e.g. careers/{uid}): their fields.</summary>
    public Dictionary<string, FirestoreDocument> Documents { get; } = new(StringComparer.Ordinal);
    /// <summary>Realtime Database nodes by path (e.g. liveFlights/{uid}/current).</summary>
    public Dictionary<string, JsonNode> RtdbNodes { get; } = new(StringComparer.Ordinal);
    /// <summary>Positions each live-presence session has sent, by uid.</summary>
    public Dictionary<string, LiveTrail> Trails { get; } = new(StringComparer.Ordinal);
    /// <summary>scheme://host of the request being handled, for links the reply carries.</summary>
    public string RequestBaseUrl { get; set; } = "";
    public Dictionary<string, int> AnalyticsEvents { get; } = new(StringComparer.Ordinal);
    /// <summary>Google authorization codes not yet exchanged at the token endpoint.</summary>
    public Dictionary<string, GoogleGrant> GoogleCodes { get; } = new(StringComparer.Ordinal);

    public void Log(string format, params object[] args) =>
        _logger.LogInformation("{Message}", string.Format(format, args));

    public Account? FindAccount(string email) =>
        Accounts.Values.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    public Career CareerOf(string uid)
    {
        if (!Careers.TryGetValue(uid, out var career))
            Careers[uid] = career = new Career { Uid = uid };
        return career;
    }

    /// <summary>"Sends" a mail: records it and prints its link, which works when opened.</summary>
    public void SendMail(Account account, string kind, string baseUrl)
    {
        var code = Ids.Code();
        _codes[code] = (kind, account.Email);
        var mode = kind == "VERIFY_EMAIL" ? "verifyEmail" : "resetPassword";
        var link = $"{baseUrl}/_stub/action?mode={mode}&oobCode={Uri.EscapeDataString(code)}";
        Mail.Add(new MailLink(account.Email, kind, code, link, DateTime.UtcNow));
        Log("mail to {0} ({1}): {2}", account.Email, kind, link);
    }

    /// <summary>
    /// Codes here never expire and stay valid until consumed, whereas Firebase action codes expire.
    /// </summary>
    public string? PeekCode(string code, string kind) =>
        _codes.TryGetValue(code ?? string.Empty, out var entry) && entry.Kind == kind ? entry.Email : null;

    public string? ConsumeCode(string code, string kind)
    {
        var email = PeekCode(code, kind);
        if (email is not null) _codes.Remove(code);
        return email;
    }

    public string ResetPassword(string code, string newPassword)
    {
        if (PeekCode(code, "PASSWORD_RESET") is not { } email || FindAccount(email) is not { } account)
            throw StubError.Firebase("INVALID_OOB_CODE");
        if (newPassword.Length < 6) throw StubError.Firebase("WEAK_PASSWORD : Password should be at least 6 characters");
        _codes.Remove(code);
        account.SetPassword(newPassword);
        account.RefreshTokens.Clear();
        Log("password reset: {0}", email);
        return email;
    }
}

public sealed class CountryProfile
{
    public string HomeCountryCode { get; set; } = "";
    public DateTime? CountryChangedAtUtc { get; set; }
}

public sealed class FirestoreDocument
{
    public JsonObject Fields { get; set; } = new();
    public DateTime CreateTime { get; set; } = DateTime.UtcNow;
    public DateTime UpdateTime { get; set; } = DateTime.UtcNow;
}

public sealed class LiveTrail
{
    public string SessionId { get; set; } = "";
    public string MarkerId { get; set; } = Ids.Hex32();
    public List<(double Lat, double Lon, long AtMs)> Points { get; } = [];
}
