/*
 * Holds the display data for one offered release, and VersionLabel and FormatSize turn the raw
 * fields into the text that is shown.
 */
namespace Melsavio.Services;

/// <summary>An app release offered by the update feed (shown in the update panel, banner and gate).</summary>
public sealed class AppPackageUpdate
{
    public string Version { get; set; } = string.Empty;
    public string CurrentVersion { get; set; } = string.Empty;
    public string Title { get; set; } = "Melsavio update";
    public string Summary { get; set; } = string.Empty;
    public string SizeLabel { get; set; } = string.Empty;
    public bool IsReadyToRestart { get; set; }

    public string VersionLabel => string.IsNullOrWhiteSpace(CurrentVersion)
        ? $"Version {Version}"
        : $"Version {CurrentVersion} → {Version}";

    /// <summary>
    /// Sizes under 1 MiB show whole KB with a floor of 1, so 500 bytes gives "1 KB" and 2048 gives
    /// "2 KB". 5,242,880 bytes gives "5 MB", and zero or negative gives an empty string.
    /// </summary>
    internal static string FormatSize(long bytes) => bytes switch
    {
        <= 0 => string.Empty,
        < 1024 * 1024 => $"{System.Math.Max(1, bytes / 1024):N0} KB",
        _ => $"{bytes / (1024d * 1024d):N0} MB",
    };
}
