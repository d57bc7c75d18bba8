/*
 * Immutable records carry route review data: approved airline routes, source-to-target airline
 * mappings per route, and a build result pairing targets with added and applied counts.
 */
using System.Collections.Generic;

namespace Melsavio.Services;

public sealed record ReviewedRouteApproval(string AirlineIcao, string Origin, string Destination);
public sealed record ReviewedRouteTarget(string SourceAirlineIcao, string TargetAirlineIcao, string Origin, string Destination)
{
    /// <summary>
    /// Null, empty or whitespace-only target codes count as unresolved.
    /// </summary>
    public bool IsResolved => !string.IsNullOrWhiteSpace(TargetAirlineIcao);
}

public sealed record ReviewedRouteCatalogBuildResult(
    IReadOnlyList<ReviewedRouteTarget> RouteTargets,
    int AddedAirlines,
    int AddedAircraftTypes,
    int AddedFleetRows,
    int AppliedRoutes);
