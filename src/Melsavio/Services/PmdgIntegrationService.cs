/*
 * Holds the install and broadcast-setup status of one aircraft family and of each simulator
 * profile, with display text derived from the counts, plus a success-and-message result for an
 * enable attempt.
 */
namespace Melsavio.Services;

public sealed class PmdgIntegrationInfo
{
    public string FamilyId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public bool IsInstalled { get; init; }
    public bool HasOptionsFile { get; init; }
    public bool IsEnabled { get; init; }
    public bool IsPromptSuppressed { get; init; }
    public int OptionsFileCount { get; init; }
    public int EnabledOptionsFileCount { get; init; }
    public IReadOnlyList<PmdgIntegrationTargetInfo> Targets { get; init; } =
        Array.Empty<PmdgIntegrationTargetInfo>();
    public bool NeedsSetup => IsInstalled && HasOptionsFile && !IsEnabled;
    public bool CanEnable => NeedsSetup;
    /// <summary>
    /// Shows "Enable" when no profile is enabled yet and "Repair" when some already are.
    /// </summary>
    public string ActionLabel =>
        EnabledOptionsFileCount <= 0 ? "Enable" : "Repair";
    /// <summary>
    /// Arms are tried in order, e.g. installed with an options file and 1 of 3 enabled gives "1 of
    /// 3 simulator profiles enabled · setup required"; a single fully enabled profile reads
    /// "profile" without the s.
    /// </summary>
    public string Status => IsInstalled switch
    {
        false => "Not installed",
        true when !HasOptionsFile => "Installed · launch the aircraft once to create its settings",
        true when !IsEnabled =>
            $"{EnabledOptionsFileCount} of {OptionsFileCount} simulator profiles enabled · setup required",
        _ => $"Broadcast enabled in {OptionsFileCount} simulator profile{(OptionsFileCount == 1 ? "" : "s")}"
    };
}

public sealed class PmdgIntegrationTargetInfo
{
    public string ProfileName { get; init; } = string.Empty;
    public string OptionsPath { get; init; } = string.Empty;
    public bool IsEnabled { get; init; }
    public string Status => IsEnabled ? "Broadcast enabled" : "Setup required";
}

public readonly record struct PmdgEnableResult(bool Success, string Message);
