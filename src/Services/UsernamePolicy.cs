using System;
using System.Linq;

namespace Melsavio.Services;

/// <summary>
/// Rules for public pilot usernames: 3–20 characters of letters, digits and underscores.
/// Uniqueness is case-insensitive, so the normalized form is lower case.
/// </summary>
public static class UsernamePolicy
{
    public const int MinLength = 3;
    public const int MaxLength = 20;

    /// <summary>Validates user input; <paramref name="normalized"/> is the trimmed entry.</summary>
    public static bool TryValidate(string? value, out string normalized, out string error)
    {
        normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
        {
            error = "Enter a username.";
            return false;
        }
        if (normalized.Length < MinLength || normalized.Length > MaxLength)
        {
            error = $"Usernames are {MinLength}–{MaxLength} characters long.";
            return false;
        }
        if (!normalized.All(IsAllowedCharacter))
        {
            error = "Use only letters, numbers and underscores.";
            return false;
        }
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// A username confirmed for an account: valid, exactly as stored (no surrounding
    /// whitespace), and bound to a signed-in account uid.
    /// </summary>
    public static bool TryValidateCanonical(string? username, string? uid, out string canonical, out string? error)
    {
        canonical = string.Empty;
        if (string.IsNullOrWhiteSpace(uid))
        {
            error = "A signed-in account is required to confirm a username.";
            return false;
        }
        if (!TryValidateAuthoritativeDisplay(username, out var display, out error))
            return false;
        canonical = display;
        return true;
    }

    /// <summary>A username received from the server that is safe to display as-is.</summary>
    public static bool TryValidateAuthoritativeDisplay(string? username, out string display, out string? error)
    {
        display = string.Empty;
        if (!TryValidate(username, out var normalized, out var message))
        {
            error = message;
            return false;
        }
        if (!string.Equals(normalized, username, StringComparison.Ordinal))
        {
            error = "The username is not in its confirmed form.";
            return false;
        }
        display = normalized;
        error = null;
        return true;
    }

    public static string Normalize(string? username) =>
        (username ?? string.Empty).Trim().ToLowerInvariant();

    private static bool IsAllowedCharacter(char c) =>
        c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_';
}
