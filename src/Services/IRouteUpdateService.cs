/*
 * Route catalog updates: UpdateAvailable carries a RouteCatalogUpdate and PendingUpdate exposes
 * one. Apply and dismiss take the update the caller expects to act on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio.Services;

public interface IRouteUpdateService
{
    event Action<RouteCatalogUpdate>? UpdateAvailable;

    RouteCatalogUpdate PendingUpdate { get; }
    bool IsAvailable { get; }

    void Start();
    void Stop();
    Task CheckNowAsync(CancellationToken ct = default);
    Task ApplyPendingUpdateAsync(RouteCatalogUpdate expectedUpdate, CancellationToken ct = default);
    void DismissPendingUpdate(RouteCatalogUpdate expectedUpdate);
}
