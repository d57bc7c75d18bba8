namespace Melsavio.Services;

/// <summary>E-mail handling for account identity checks.</summary>
public static class AuthEmail
{
    /// <summary>
    /// The address in the form used to compare identities (trimmed, lower case),
    /// or null when the account carries no usable address.
    /// </summary>
    public static string? NormalizeForIdentity(string? email)
    {
        var trimmed = email?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        var at = trimmed.IndexOf('@');
        if (at <= 0 || at != trimmed.LastIndexOf('@') || at == trimmed.Length - 1) return null;
        return trimmed.ToLowerInvariant();
    }
}
