/*
 * Shares live flight positions through leases. A session starts for an expected uid and auth
 * session generation. It can start at once through StartSession, or in two steps: ReserveSession,
 * then either CommitReservedSession or CancelReservedSession, with caller-supplied Func<bool>
 * owner checks. Most later calls take the resulting LiveFlightLease, and IsLeaseCurrent and
 * TryRunLeaseAction check whether that lease is still valid. All three events pass the lease along
 * with their data.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface ILiveFlightService
{
    bool IsAvailable { get; }

    event Action<LiveFlightLease, IReadOnlyList<LiveFlight>>? OthersUpdated;
    event Action<LiveFlightLease, string>? BroadcastIssueChanged;
    event Action<LiveFlightLease, string>? SnapshotIssueChanged;

    LiveFlightLease StartSession(string expectedUid, long expectedAuthSessionGeneration, Func<bool>? tryReserveOwner = null);
    LiveFlightSessionReservation ReserveSession(string expectedUid, long expectedAuthSessionGeneration, Func<bool> tryReserveOwner);
    LiveFlightLease CommitReservedSession(LiveFlightSessionReservation reservation, Func<bool> proveReservedOwner);
    void CancelReservedSession(LiveFlightSessionReservation reservation);
    bool IsLeaseCurrent(LiveFlightLease lease);
    bool TryRunLeaseAction(LiveFlightLease lease, Action action);
    bool StartListening(LiveFlightLease lease);
    bool StartBroadcast(LiveFlightLease lease, LiveFlight initial);
    void UpdatePosition(LiveFlightLease lease, double lat, double lon, double hdg);
    bool UpdateActiveUsername(string expectedUid, string canonicalUsername);
    Task<LiveFlightTrailHistory> GetFlightTrailAsync(LiveFlightLease lease, string markerId, CancellationToken ct = default);
    Task SuspendBroadcastAsync(LiveFlightLease lease);
    Task RemovePresenceAsync(LiveFlightLease lease);
    Task StopSessionAsync(LiveFlightLease lease);
}
