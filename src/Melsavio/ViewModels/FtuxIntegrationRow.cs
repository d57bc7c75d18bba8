/*
 * Pairs one aircraft integration's detected state with the outcome of any setup attempt made in
 * this session, and derives a row's display values from both. Most values pass straight through
 * from Info, while the error, reload and status values also depend on SetupResult.
 */
using Melsavio.Services;

namespace Melsavio.ViewModels;

public sealed record FtuxIntegrationRow(PmdgIntegrationInfo Info)
{
    public bool HasSeparator { get; init; }

    public PmdgEnableResult? SetupResult { get; init; }

    public bool HasError => SetupResult is { Success: false };

    // Enabled during this session: the aircraft must be loaded again to pick it up.
    public bool NeedsReload => Info.IsEnabled && SetupResult is { Success: true };

    public string FamilyId => Info.FamilyId;
    public string DisplayName => Info.DisplayName;
    public bool CanEnable => Info.CanEnable;
    public bool IsEnabled => Info.IsEnabled;
    public string ActionLabel => Info.ActionLabel;

    /// <summary>
    /// Picks the first matching case in this order: a failed setup's message, the reload notice,
    /// not installed, missing options file, enabled, partly configured, and finally ready to
    /// enable.
    /// </summary>
    public string Status => SetupResult is { Success: false } failed
        ? failed.Message
        : NeedsReload
            ? "Load or reload the aircraft once."
            : !Info.IsInstalled
                ? "Not detected on this PC"
                : !Info.HasOptionsFile
                    ? "Load the aircraft once, then check again."
                    : Info.IsEnabled
                        ? "Cockpit data sharing enabled"
                        : Info.EnabledOptionsFileCount > 0
                            ? "Some simulator profiles need setup"
                            : "Ready to enable";
}
