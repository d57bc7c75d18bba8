/*
 * Decides whether route catalog overrides may apply at runtime. With local admin overrides fixed
 * off, AllowRuntimeOverrides depends only on HasBoundActivation. That method reuses
 * ShouldAllowRuntimeOverrides for its version check, then ties the recorded database path to the
 * active update target.
 */
using System.IO;

namespace Melsavio.Services;

internal static class RouteCatalogOverridePolicy
{
    internal const string LocalCatalogEnvironmentVariable = "MELSAVIO_USE_LOCAL_ROUTE_CATALOG";

    internal static bool AllowLocalAdminOverrides => false;

    internal static bool AllowRuntimeOverrides => AllowLocalAdminOverrides ||
        HasBoundActivation(AppPaths.Root, RouteUpdateState.Load(), AppVersionInfo.Current);

    internal static bool HasBoundActivation(string root, RouteUpdateState state, string clientVersion)
    {
        // With development off and public updates on, this passes only when the current version is
        // non-blank and ordinally equals the applied one.
        if (!ShouldAllowRuntimeOverrides(false, true, null, state.AppliedClientVersion, clientVersion) ||
            string.IsNullOrWhiteSpace(state.AppliedDbPath))
            return false;
        try
        {
            // Paths compare case-insensitively after full-path expansion, and any exception while
            // resolving counts as unbound.
            return DbRouteSource.TryResolveActiveUpdateTarget(Path.Combine(root, "Admin"), out var active) &&
                   string.Equals(Path.GetFullPath(state.AppliedDbPath), active, System.StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    internal static bool ShouldAllowRuntimeOverrides(
        bool isDevelopment,
        bool publicRouteUpdatesEnabled,
        string localCatalogSetting,
        string appliedClientVersion = null,
        string currentClientVersion = null)
    {
        // A trimmed setting of "1" or "true" in any case enables overrides only in development, so
        // " TRUE " counts and "yes" falls through to the version check.
        if (isDevelopment &&
            (string.Equals(localCatalogSetting?.Trim(), "1", System.StringComparison.OrdinalIgnoreCase) ||
             string.Equals(localCatalogSetting?.Trim(), "true", System.StringComparison.OrdinalIgnoreCase)))
            return true;
        return publicRouteUpdatesEnabled &&
               !string.IsNullOrWhiteSpace(currentClientVersion) &&
               string.Equals(appliedClientVersion, currentClientVersion, System.StringComparison.Ordinal);
    }
}
