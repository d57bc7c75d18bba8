using System;
using System.Collections.Generic;
using System.Linq;
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// Route network of one airline: the reviewed routes of routes.db (DbRouteSource), a career
/// division's own routes (AirlineDivisionCatalog), or the JSON route data (RouteDataLoader)
/// when the database has none for the airline.
/// </summary>
public sealed class AirlineRoutesService
{
    /// <summary>Fills <see cref="Airline.Routes"/> with the airline's routes.</summary>
    public void PopulateAirlineRoutes(Airline airline)
    {
        if (airline == null) return;
        var serviceType = airline.OperationType == AirlineOperationType.Cargo ? "cargo" : "passenger";
        airline.Routes = GetRoutesForAirline(airline.StableKey, airline.Id)
            .Select(route =>
            {
                var copy = route.WithOperation(route.ServiceType ?? serviceType, route.AircraftType);
                copy.ArchiveRoutePackId ??= airline.ArchiveRoutePackId;
                return copy;
            })
            .ToList();
    }

    /// <summary>Routes of an airline by its stable key (ICAO or division career id), else its legacy id.</summary>
    public List<Route> GetRoutesForAirline(string airlineKey, string? legacyId = null)
    {
        var division = AirlineDivisionCatalog.Current.Find(airlineKey);
        if (division != null)
            return AirlineDivisionCatalog.Current.GetRoutes(division);

        var routes = new List<Route>();
        foreach (var key in new[] { airlineKey, legacyId })
        {
            if (string.IsNullOrWhiteSpace(key)) continue;
            routes = DbRouteSource.Instance.GetRoutesForAirline(key.Trim());
            if (routes.Count == 0)
                routes = RouteDataLoader.Instance.GetRoutesForAirline(key.Trim());
            if (routes.Count > 0) break;
        }

        // Routes a division flies instead of its parent airline stay off the parent's network.
        return routes
            .Where(route => !AirlineDivisionCatalog.Current.IsExcludedBaseRoute(
                route.OperatorCode, route.DepartureAirport, route.ArrivalAirport))
            .ToList();
    }

    /// <summary>Every route departing from an airport, across all airlines (flight board).</summary>
    public List<Route> GetDeparturesFrom(string originCode)
    {
        var routes = DbRouteSource.Instance.GetDeparturesFrom(originCode);
        return routes.Count > 0 ? routes : RouteDataLoader.Instance.GetDeparturesFrom(originCode);
    }
}
