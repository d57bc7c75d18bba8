namespace Melsavio.Services;

/// <summary>The pilot's public username as the server has recorded it.</summary>
public sealed class UsernameProfile
{
    public bool Claimed { get; set; }

    public string? Username { get; set; }

    public string NormalizedUsername { get; set; } = string.Empty;
}
