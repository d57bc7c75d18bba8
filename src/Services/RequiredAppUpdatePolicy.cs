using Velopack;

namespace Melsavio.Services;

/// <summary>Decides whether the launch waits behind the update gate.</summary>
public static class RequiredAppUpdatePolicy
{
    /// <summary>
    /// True when the running version is below the policy's minimum, whatever update is
    /// pending (a staged one still needs the restart the gate offers). A build whose version
    /// is unknown is never gated.
    /// </summary>
    public static bool IsRequiredAtLaunch(AppUpdatePolicy? policy, string? currentVersion, string? pendingVersion)
    {
        if (policy == null
            || !SemanticVersion.TryParse(policy.MinimumVersion?.Trim() ?? string.Empty, out var minimum)
            || !SemanticVersion.TryParse(currentVersion?.Trim() ?? string.Empty, out var current))
            return false;
        return current < minimum;
    }
}
