/*
 * Reads and extends a signed-in career's event roster. WorldEventRosterService confirms the
 * session before and after each awaited backend call, so results never land in a session that
 * changed meanwhile. It reads the server's event program to check that an event is offered and not
 * yet completed, then builds a scheduled Flight with a per-account id. WorldEventRosterPlanner
 * holds the pure steps: stamping the operating airline's callsign and slotting the event flight
 * into the active schedule.
 */
namespace Melsavio.Services;

using System.Net;
using System.Security.Cryptography;
using System.Text;
using Melsavio.Models;

/// <summary>
/// AlreadyAdded reports whether the flight service found the event already on the roster.
/// </summary>
public sealed record EventRosterResult(string FlightId, bool AlreadyAdded);

public interface IWorldEventRosterService
{
    Task<IReadOnlyList<Flight>> ReadAsync();
    Task<EventRosterResult> InsertAsync(WorldEvent item, EventRosterPosition position);

    /// <summary>
    /// Completed event ids; implementations without a server list report none.
    /// </summary>
    Task<IReadOnlyCollection<string>> ReadCompletedEventIdsAsync() =>
        Task.FromResult<IReadOnlyCollection<string>>(Array.Empty<string>());
}

/// <summary>
/// The signed-in career's event roster.
/// </summary>
public sealed class WorldEventRosterService(
    string userId,
    IFlightService flights,
    ICareerAuthorityService authority,
    Func<bool> isCurrentSession) : IWorldEventRosterService
{
    private readonly string _userId = userId;
    private readonly IFlightService _flights = flights;
    /// <summary>
    /// Checked on both sides of every await; a false result throws instead of returning data.
    /// </summary>
    private readonly Func<bool> _isCurrentSession = isCurrentSession;
    private readonly ICareerAuthorityService _authority = authority;

    public async Task<IReadOnlyCollection<string>> ReadCompletedEventIdsAsync()
    {
        if (!_isCurrentSession()) throw new InvalidOperationException("Reopen Events from your signed-in career.");
        WorldEventProgram? service;
        try { service = await _authority.ReadWorldEventProgramAsync(_userId); }
        // An older server or an unproxied local stack has no program resource.
        catch (MelsavioBackendException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return []; }
        if (!_isCurrentSession()) throw new InvalidOperationException("Your signed-in career changed. Reopen Events.");
        return service?.CompletedEventIds ?? Array.Empty<string>();
    }

    public async Task<IReadOnlyList<Flight>> ReadAsync()
    {
        if (!_isCurrentSession()) throw new InvalidOperationException("Reopen Events from your signed-in career.");
        var schedule = await _flights.GetCurrentScheduleAsync(_userId);
        if (!_isCurrentSession()) throw new InvalidOperationException("Your signed-in career changed. Reopen Events.");
        // Only scheduled, on-time or delayed flights count as the roster; a null schedule yields
        // an empty list.
        return schedule?.Flights.Where(f => f.Status is FlightStatus.Scheduled or FlightStatus.OnTime or FlightStatus.Delayed).ToArray() ?? [];
    }

    public async Task<EventRosterResult> InsertAsync(WorldEvent item, EventRosterPosition position)
    {
        if (!_isCurrentSession()) throw new InvalidOperationException("Reopen Events from your signed-in career.");
        WorldEventProgram? service;
        try
        {
            service = await _authority.ReadWorldEventProgramAsync(_userId);
        }
        catch (MelsavioBackendException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException("Event roster flights aren’t enabled on this server yet.", ex);
        }

        // The event must be listed in an enabled program whose contract string matches exactly,
        // compared ordinally.
        if (service is not { Enabled: true, Contract: "world-events-v1" }
            || !service.EventIds.Contains(item.AuthorityId, StringComparer.Ordinal))
            throw new InvalidOperationException("Event roster flights aren’t enabled on this server yet.");
        if (!_isCurrentSession()) throw new InvalidOperationException("Your signed-in career changed. Reopen Events.");
        // Completed events are refused before any flight is built.
        if (service.CompletedEventIds.Contains(item.AuthorityId, StringComparer.Ordinal))
            throw new InvalidOperationException("Event completed. Your event reward has already been earned.");

        var distance = RouteDataLoader.GreatCircleNm(item.Origin.Icao, item.Airport.Icao);
        // A zero or negative distance means an airport code did not resolve.
        if (distance <= 0) throw new InvalidOperationException("The event airports could not be resolved.");
        // Account-scoped and deterministic.
        var localId = "event_" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes($"{_userId}|{item.AuthorityId}"))).ToLowerInvariant()[..32];
        // Hashing user and event ids means inserting the same event twice yields the same Id.
        // Aircraft and airline fields stay empty here; ApplyOperatingAirline fills the airline
        // ones.
        var flight = new Flight
        {
            Id = localId, UserId = _userId, WorldEventId = item.AuthorityId,
            DepartureAirport = item.Origin.Icao, ArrivalAirport = item.Airport.Icao,
            DepartureCity = item.Origin.City, ArrivalCity = item.Airport.City,
            AircraftType = string.Empty, Distance = distance,
            ScheduledDuration = RouteDataLoader.EstimateBlockTime(distance),
            Status = FlightStatus.Scheduled
        };
        return await _flights.InsertWorldEventFlightAsync(_userId, flight, position);
    }
}

/// <summary>
/// Server description of the event program: whether it is on, its contract name, the offered event
/// ids and the ids this career has completed.
/// </summary>
public sealed class WorldEventProgram
{
    public bool Enabled { get; set; }
    public string Contract { get; set; } = string.Empty;
    public string[] EventIds { get; set; } = Array.Empty<string>();
    public string[] CompletedEventIds { get; set; } = Array.Empty<string>();
}

/// <summary>UI-free insertion rules for the event roster.</summary>
public static class WorldEventRosterPlanner
{
    public static void ApplyOperatingAirline(Flight flight, Airline airline)
    {
        // SingleOrDefault also throws if the catalog holds two entries with this id.
        var item = F1EventCatalog.Events.SingleOrDefault(e => e.AuthorityId == flight.WorldEventId)
                   ?? throw new InvalidOperationException("This event is no longer available.");
        // Number is the season's last two digits times 100 plus the round, so a season ending in
        // 31 with round 5 gives 3105.
        var callsign = CallsignService.Build(airline.IcaoCode, airline.Id, null, item.Season % 100 * 100 + item.Round);
        if (!CallsignService.IsValidForAirline(callsign, airline.IcaoCode))
            throw new InvalidOperationException("Your airline’s callsign could not be resolved.");
        flight.AirlineId = airline.StableKey;
        flight.AirlineNameSnapshot = airline.Name;
        flight.FlightNumber = callsign;
    }

    public static List<Flight> Insert(
        IReadOnlyList<Flight> existing, Flight flight, EventRosterPosition position, DateTime now)
    {
        // Non-active flights are dropped, so the returned list holds only the active roster.
        var list = existing.Where(f => f.Status is FlightStatus.Scheduled or FlightStatus.OnTime or FlightStatus.Delayed).ToList();
        // An event already present returns the list without adding the new flight.
        if (list.Any(f => f.WorldEventId == flight.WorldEventId)) return list;
        // Front inserts after the last on-time or delayed flight, or at index 0 when there is
        // none.
        var index = position == EventRosterPosition.Back
            ? list.Count
            : list.FindLastIndex(f => f.Status is FlightStatus.OnTime or FlightStatus.Delayed) + 1;
        // Departure is 30 minutes after the previous arrival, so arrival at 10:00 gives 10:30 and
        // a 2-hour block arrives 12:30; at the front it is one minute before the first departure,
        // or now when empty.
        flight.ScheduledDeparture = index > 0 ? list[index - 1].ScheduledArrival.AddMinutes(30)
            : list.Count == 0 ? now : list[0].ScheduledDeparture.AddMinutes(-1);
        flight.ScheduledArrival = flight.ScheduledDeparture + flight.ScheduledDuration;
        list.Insert(index, flight);
        return list;
    }
}
