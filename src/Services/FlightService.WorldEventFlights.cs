using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio;

public partial class FlightService : IFlightService
{
	/// <summary>
	/// Adds a world event's flight to the confirmed roster through the career authority
	/// (next flight or end of roster), then refreshes the roster cache from the server.
	/// </summary>
	public async Task<EventRosterResult?> InsertWorldEventFlightAsync(string userId, Flight flight, EventRosterPosition position)
	{
		// This is the same lock as UpsertCustomFlightAsync, so the two roster mutations never
		// interleave; it is released in finally.
		await _rosterMutationLock.WaitAsync();
		try
		{
			var currentSchedule = await GetCurrentScheduleAsync(userId);
			// A missing roster and an unconfirmed roster are both rejected.
			if (currentSchedule is not { AuthorityConfirmed: true })
				throw new InvalidOperationException("Build a roster before adding an event flight.");
			var user = await _userService.GetUserAsync(userId)
				?? throw new InvalidOperationException("Your career could not be loaded.");
			// The account-scoped event flight id makes a retried insert the same request.
			var confirmed = await _careerAuthority.InsertWorldEventAsync(
				currentSchedule, flight.WorldEventId, position, flight.Id)
				?? throw new InvalidOperationException("The event flight was not confirmed by the server.");
			// The server has already inserted the event here; a failed refresh throws, and a retry
			// is the same request.
			if (!await TrySynchronizeRosterCacheAsync(user, currentSchedule.FlyingKey, force: true))
				throw new InvalidOperationException("Your event flight was added. Retry to refresh your roster.");
			return confirmed;
		}
		finally
		{
			_rosterMutationLock.Release();
		}
	}
}
