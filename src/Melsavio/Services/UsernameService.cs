/*
 * Each call takes the signed-in uid from the auth service and posts it to a profile path. Replies
 * pass through Validate, which blanks unclaimed profiles and rejects claimed ones whose display
 * name or normalized form fails UsernamePolicy. Claim and change check the name locally first,
 * then require the server to confirm exactly the name that was sent.
 */
namespace Melsavio.Services;

/// <summary>
/// Reads, claims and changes the pilot's public username on the Melsavio backend.
/// The server owns uniqueness; every reply is checked before it is used.
/// </summary>
public sealed class UsernameService : IUsernameService
{
    private readonly IMelsavioBackendClient _backend;
    private readonly IAuthService _auth;

    public UsernameService(
        IMelsavioBackendClient backend,
        IAuthService auth)
    {
        _backend = backend;
        _auth = auth;
    }

    public bool IsConfigured => _backend.IsConfigured;

    public async Task<UsernameProfile> ReadAsync(CancellationToken ct = default)
    {
        // Throws before any request is made when nobody is signed in.
        var uid = RequireUid();
        return Validate(await _backend.PostAsync<UsernameProfile>(
                "profile/username/read", new { uid }, ct) ??
            throw new InvalidOperationException(
                "Melsavio returned an empty username profile."));
    }

    public Task<UsernameProfile> ClaimAsync(string username, CancellationToken ct = default)
        => SubmitAsync("profile/username/claim", username, ct);

    public Task<UsernameProfile> ChangeAsync(string username, CancellationToken ct = default)
        => SubmitAsync("profile/username/change", username, ct);

    private async Task<UsernameProfile> SubmitAsync(
        string path, string username, CancellationToken ct)
    {
        // The local policy check runs first. requested is the policy's form of the name, and it is
        // both what gets sent and what the reply is compared against.
        if (!UsernamePolicy.TryValidate(username, out var requested, out var error))
            throw new ArgumentException(error, nameof(username));
        var uid = RequireUid();
        var profile = Validate(await _backend.PostAsync<UsernameProfile>(
                path, new { uid, username = requested }, ct) ??
            throw new InvalidOperationException(
                "Melsavio did not confirm the username."));
        // A reply that passes validation but is unclaimed, or carries a different name even if it
        // differs only in case, counts as not confirmed.
        if (!profile.Claimed ||
            !string.Equals(profile.Username, requested, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Melsavio did not confirm the username.");
        }
        return profile;
    }

    private string RequireUid()
    {
        // The uid is trimmed, so surrounding whitespace is never sent; a blank uid throws.
        var uid = _auth.CurrentUser?.Uid?.Trim();
        if (string.IsNullOrWhiteSpace(uid))
        {
            throw new InvalidOperationException(
                "Firebase authentication is required.");
        }
        return uid;
    }

    private static UsernameProfile Validate(UsernameProfile profile)
    {
        // Unclaimed profiles are normalized to having no username rather than rejected.
        if (!profile.Claimed)
        {
            profile.Username = null;
            profile.NormalizedUsername = string.Empty;
            return profile;
        }
        // The reply's normalized name must equal, ordinally, the policy's normalization of the
        // validated display name.
        if (!UsernamePolicy.TryValidateAuthoritativeDisplay(profile.Username, out var username, out _) ||
            !string.Equals(
                profile.NormalizedUsername,
                UsernamePolicy.Normalize(username),
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Melsavio returned an invalid username profile.");
        }
        return profile;
    }
}
