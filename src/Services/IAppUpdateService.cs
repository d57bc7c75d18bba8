/*
 * Exposes app-update state as properties, and UpdateChanged lets listeners react to changes. Async
 * calls check for updates, download in the background (returning a bool), or download and restart.
 * ApplyStagedOnExit is synchronous, and GetPolicyAsync fetches the update policy.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio.Services;

public interface IAppUpdateService
{
    event Action? UpdateChanged;

    AppPackageUpdate PendingUpdate { get; }
    bool IsConfigured { get; }
    bool IsInstalled { get; }
    bool IsAvailable { get; }
    string Status { get; }
    int DownloadProgress { get; }
    string CurrentVersion { get; }
    bool HasStagedUpdate { get; }

    Task CheckNowAsync(CancellationToken ct = default);
    Task<bool> DownloadInBackgroundAsync(CancellationToken ct = default);
    Task DownloadAndRestartAsync(CancellationToken ct = default);
    void ApplyStagedOnExit();
    Task<AppUpdatePolicy> GetPolicyAsync(CancellationToken ct = default);
}
