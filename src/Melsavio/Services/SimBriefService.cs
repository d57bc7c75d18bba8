/*
 * Defines the data taken from a SimBrief plan (fixes, endpoint codes, display strings) and a sync
 * helper that decides whether a fetched plan may be applied to a flight. SimBriefRouteSync runs
 * fetches one at a time through a single-slot semaphore and keeps two counters. DispatchOpened
 * bumps a dispatch revision, and each FetchAsync call that passes its first checks bumps an
 * activity revision. A result is dropped once a newer dispatch or call appears. Dispose cancels a
 * shared lifetime token, which ends both queued waits and the fetch in progress.
 */
namespace Melsavio.Services;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Melsavio.Models;

public sealed class SimBriefFix
{
    public string Ident { get; set; } = "";
    public double Lat { get; set; }
    public double Lon { get; set; }
}

/// <summary>
/// FetchAsync compares Origin, Destination and both IATA codes against the flight's airports and
/// requires at least two entries in Fixes.
/// </summary>
public sealed class SimBriefRoute
{
    public DateTime GeneratedUtc { get; set; }
    public string Origin { get; set; } = "";
    public string Destination { get; set; } = "";
    public string OriginIata { get; set; } = "";
    public string DestIata { get; set; } = "";
    public string OriginRunway { get; set; } = "";
    public string DestRunway { get; set; } = "";
    public List<SimBriefFix> Fixes { get; } = new();
}

/// <summary>
/// Every display string defaults to a dash so unset values show a placeholder. The four airport
/// code fields are the exception and default to empty.
/// </summary>
public sealed class SimBriefBriefing
{
    // ids:
    // SimBrief values remain display-only identifiers/reference metadata.
    public string FlightNumber { get; set; } = "—";
    public string Callsign { get; set; } = "—";
    public string Departure { get; set; } = "—";
    public string Arrival { get; set; } = "—";
    public string Alternate { get; set; } = "—";
    public string Aircraft { get; set; } = "—";

    // times:
    public string DepartureDate { get; set; } = "—";
    public string DepartureTime { get; set; } = "—";
    public string ArrivalTime { get; set; } = "—";
    public string AirTime { get; set; } = "—";
    public string BlockTime { get; set; } = "—";

    // route/atc values remain single display strings derived from existing SimBrief metadata.
    public string Airframe { get; set; } = "—";
    public string InitialAltitude { get; set; } = "—";
    public string CruiseProfile { get; set; } = "—";
    public string RouteDistance { get; set; } = "—";
    public string AverageWind { get; set; } = "—";
    public string WindComponent { get; set; } = "—";
    public string IsaDeviation { get; set; } = "—";
    public string ReleaseNumber { get; set; } = "—";
    public string AiracCycle { get; set; } = "—";
    public string OfpLayout { get; set; } = "—";
    public string Units { get; set; } = "—";
    public string Navlog { get; set; } = "—";
    public string Etops { get; set; } = "—";

    // fuel/load are briefing metadata only.
    public string EnrouteBurn { get; set; } = "—";
    public string PassengerCount { get; set; } = "—";
    public string EmptyWeight { get; set; } = "—";
    public string EstZfw { get; set; } = "—";
    public string EstTow { get; set; } = "—";
    public string EstLw { get; set; } = "—";
    public string BlockFuel { get; set; } = "—";
    public string Baggage { get; set; } = "—";
    public string Payload { get; set; } = "—";
    public string MaxZfw { get; set; } = "—";
    public string MaxTow { get; set; } = "—";
    public string MaxLw { get; set; } = "—";

    // enrich:
    public string Route { get; set; } = "—";
    public string OriginIcao { get; set; } = "";
    public string OriginIata { get; set; } = "";
    public string DestIcao { get; set; } = "";
    public string DestIata { get; set; } = "";
}

/// <summary>Optional-route acquisition state, separate from old/different selected data.</summary>
internal enum SimBriefSyncStatus
{
    Ready,
    NoAccount,
    AwaitingGeneration,
    ExistingPlan,
    DifferentFlight,
    MissingWaypoints,
    Unavailable,
    /// <summary>
    /// FetchAsync returns Stale after disposal, cancellation, isCurrent turning false, or a newer
    /// dispatch or call arriving during the fetch. It returns Skipped when a newer call queued
    /// while this one waited, when onlyIfMissing finds a stored route, or when the plan is older
    /// than the one already held.
    /// </summary>
    Stale,
    Skipped,
}

internal sealed record SimBriefSyncResult(
    SimBriefSyncStatus Status,
    SimBriefRoute? Route = null);

/// <summary>UI-thread snapshot of the route currently displayed in the cockpit.</summary>
internal readonly record struct SimBriefDisplayedRoute(
    bool HasRoute,
    DateTime? GeneratedUtc);

/// <summary>Performs one cancellable, disposable refresh stream. Eligibility stays UI-owned and synchronous.</summary>
internal sealed class SimBriefRouteSync : IDisposable
{
    private readonly ISimBriefService _service;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Allows only one FetchAsync body at a time. Queued callers wait here until the lifetime token
    /// is cancelled.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The flight waiting for a new plan after DispatchOpened. It is cleared when a Ready result is
    /// produced for that flight, so later fetches stop applying the dispatch time window.
    /// </summary>
    private string? _dispatchFlightId;
    private DateTime _dispatchOpenedUtc;

    /// <summary>
    /// A fetch captures this value and returns Stale if a new dispatch changes it before the fetch
    /// finishes.
    /// </summary>
    private long _dispatchRevision;
    /// <summary>
    /// Incremented atomically per call. A call whose number is no longer the latest gives up, so
    /// only the newest request does the work.
    /// </summary>
    private long _activityRevision;
    private bool _disposed;

    public SimBriefRouteSync(
        ISimBriefService service,
        Func<DateTime>? utcNow = null)
    {
        _service = service;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>Mark the intentional SimBrief dispatch boundary for a flight.</summary>
    public void DispatchOpened(string? flightId)
    {
        // Replaces any earlier pending flight, so only one flight can be awaiting a dispatch at a
        // time.
        _dispatchFlightId = flightId;
        _dispatchOpenedUtc = _utcNow();
        _dispatchRevision++;
    }

    /// <summary>
    /// Fetch the latest plan, prove origin/destination identity before merge, and enforce
    /// existing-route/generation-time guards.
    /// Optional acquisition failure or absence never throws.
    /// </summary>
    public async Task<SimBriefSyncResult> FetchAsync(
        Flight flight,
        string? alias,
        Func<bool> isCurrent,
        bool onlyIfMissing = false,
        Func<SimBriefDisplayedRoute>? displayedRoute = null)
    {
        if (_disposed || !isCurrent())
            return new SimBriefSyncResult(SimBriefSyncStatus.Stale);
        if (string.IsNullOrWhiteSpace(alias))
            return new SimBriefSyncResult(SimBriefSyncStatus.NoAccount);

        // The call is numbered only after the early exits, so stale or account-less calls cannot
        // displace a queued call.
        var activity = Interlocked.Increment(ref _activityRevision);

        try
        {
            // The wait uses the lifetime token, so Dispose releases queued callers as Stale. The
            // gate is not held on that path, so no Release is owed.
            await _gate.WaitAsync(_lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return new SimBriefSyncResult(SimBriefSyncStatus.Stale);
        }

        try
        {
            // Checked again because disposal or isCurrent can change while the call waits for the
            // gate.
            if (_disposed || !isCurrent())
                return new SimBriefSyncResult(SimBriefSyncStatus.Stale);

            if (activity != Volatile.Read(ref _activityRevision))
                return new SimBriefSyncResult(SimBriefSyncStatus.Skipped);

            var pending = string.Equals(_dispatchFlightId, flight.Id, StringComparison.Ordinal);

            // With onlyIfMissing, a flight that already stores a route is left alone unless it is
            // the one awaiting dispatch.
            if (onlyIfMissing && !pending
                && !string.IsNullOrWhiteSpace(flight.SimBriefRouteJson))
            {
                return new SimBriefSyncResult(SimBriefSyncStatus.Skipped);
            }

            var revision = _dispatchRevision;

            // Plans generated up to 30 seconds before the dispatch opened still count as new. For
            // a dispatch at 12:00:00, a plan stamped 11:59:40 is accepted and one stamped 11:59:20
            // is treated as old.
            var generatedAfter = pending
                ? _dispatchOpenedUtc.AddSeconds(-30)
                : DateTime.MinValue;

            SimBriefRoute? route;

            try
            {
                route = await _service.FetchLatestAsync(
                    alias.Trim(),
                    _lifetime.Token);
            }
            catch (OperationCanceledException)
                when (_lifetime.IsCancellationRequested)
            {
                return new SimBriefSyncResult(SimBriefSyncStatus.Stale);
            }
            catch
            {
                // Any other failure, including cancellation from another source, is treated as no
                // plan and reported as Unavailable.
                route = null;
            }

            // A dispatch or a newer call during the network round trip makes this result obsolete.
            if (_disposed || !isCurrent()
                || revision != _dispatchRevision
                || activity != Volatile.Read(ref _activityRevision))
            {
                return new SimBriefSyncResult(SimBriefSyncStatus.Stale);
            }

            if (route is null)
                return new SimBriefSyncResult(SimBriefSyncStatus.Unavailable);

            // A plan proves the same route only when both endpoints agree.
            if (!AirportMatches(route.Origin, route.OriginIata, flight.DepartureAirport)
                || !AirportMatches(route.Destination, route.DestIata, flight.ArrivalAirport))
            {
                return new SimBriefSyncResult(
                    SimBriefSyncStatus.DifferentFlight);
            }

            // A route with zero or one fix is rejected even when both endpoints match.
            if (route.Fixes.Count < 2)
                return new SimBriefSyncResult(
                    SimBriefSyncStatus.MissingWaypoints);

            var flightHasRoute = !string.IsNullOrWhiteSpace(
                flight.SimBriefRouteJson);

            // A caller-provided snapshot of what is on screen takes priority. Without one, the
            // flight's stored route stands in for it.
            var displayed = displayedRoute?.Invoke()
                ?? new SimBriefDisplayedRoute(
                    flightHasRoute,
                    flight.SimBriefGeneratedUtc);

            // Repeated because the snapshot callback ran caller code after the previous check.
            if (_disposed || !isCurrent()
                || revision != _dispatchRevision
                || activity != Volatile.Read(ref _activityRevision))
            {
                return new SimBriefSyncResult(SimBriefSyncStatus.Stale);
            }

            var routeGenerated = NormalizeGeneratedUtc(route.GeneratedUtc);

            var flightGenerated = flightHasRoute
                ? NormalizeGeneratedUtc(flight.SimBriefGeneratedUtc)
                : null;

            var displayedGenerated = displayed.HasRoute
                ? NormalizeGeneratedUtc(displayed.GeneratedUtc)
                : null;

            // Takes the later of the stored and displayed timestamps, and a null on either side
            // yields the other. For example, stored 10:00 and displayed 09:00 give 10:00, while
            // stored null and displayed 09:00 give 09:00.
            var currentGenerated =
                flightGenerated > displayedGenerated
                || !displayedGenerated.HasValue
                    ? flightGenerated
                    : displayedGenerated;

            // A plan with no timestamp, or one older than the current route, never replaces a
            // route already held. An equal timestamp passes.
            if (currentGenerated is not null
                && (!routeGenerated.HasValue
                    || routeGenerated.Value < currentGenerated.Value))
            {
                return new SimBriefSyncResult(SimBriefSyncStatus.Skipped);
            }

            // While a dispatch is pending, a plan older than the window is not the requested one.
            // It is returned as ExistingPlan with the route only if it has a timestamp and neither
            // the flight nor the screen has a route. Otherwise the caller keeps waiting.
            if (pending
                && (!routeGenerated.HasValue
                    || routeGenerated.Value < generatedAfter))
            {
                // An older/archive plan is never presented as dispatch progress.
                return !routeGenerated.HasValue
                    || flightHasRoute
                    || displayed.HasRoute
                    ? new SimBriefSyncResult(
                        SimBriefSyncStatus.AwaitingGeneration)
                    : new SimBriefSyncResult(
                        SimBriefSyncStatus.ExistingPlan,
                        route);
            }

            if (pending)
            {
                // The dispatch is satisfied, so later fetches treat this flight as not pending.
                _dispatchFlightId = null;
            }

            return new SimBriefSyncResult(
                SimBriefSyncStatus.Ready,
                route);
        }
        finally
        {
            // Runs on every path after the gate was acquired, including the early returns above.
            _gate.Release();
        }
    }

    /// <summary>Treat default timestamps as absent; non-UTC instants are normalized.</summary>
    internal static DateTime? NormalizeGeneratedUtc(DateTime? value)
    {
        // Both null and the DateTime default mean the plan has no timestamp.
        if (value is not { } generatedUtc || generatedUtc == default)
            return null;

        // UTC values are kept and Local values are converted. Unspecified values are relabelled as
        // UTC without shifting, so 14:00 Unspecified becomes 14:00 UTC.
        return generatedUtc.Kind == DateTimeKind.Utc
            ? generatedUtc
            : generatedUtc.Kind == DateTimeKind.Local
                ? generatedUtc.ToUniversalTime()
                : DateTime.SpecifyKind(generatedUtc, DateTimeKind.Utc);
    }

    /// <summary>Match the selected departure/arrival ICAO or IATA to the SimBrief endpoint.</summary>
    private static bool AirportMatches(
        string icao,
        string iata,
        string code)
    {
        // An empty selected code never matches, even against an empty SimBrief code. Otherwise
        // either the ICAO or the IATA code must be equal, ignoring case but without trimming.
        return !string.IsNullOrWhiteSpace(code)
            && (string.Equals(icao, code, StringComparison.OrdinalIgnoreCase)
                || string.Equals(iata, code, StringComparison.OrdinalIgnoreCase));
    }

    public void Dispose()
    {
        // A second call returns here without touching the token source.
        if (_disposed)
            return;

        _disposed = true;
        // Makes any waiting or fetching FetchAsync end as Stale, either through the cancellation
        // catch or through the disposed check after the fetch.
        _lifetime.Cancel();
    }
}
