namespace Melsavio.Services;

/// <summary>
/// Update policy published beside the release feed (<c>update-policy.json</c>): builds older
/// than <see cref="MinimumVersion"/> must update before they can be used.
/// </summary>
public sealed class AppUpdatePolicy
{
    public static AppUpdatePolicy None { get; } = new();

    public string MinimumVersion { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
