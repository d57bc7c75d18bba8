/*
 * Turns a server roster snapshot into a local Schedule whose flights reuse the caller's local
 * Flight objects or the existing schedule's flights where ids match, and new ones otherwise.
 * Project first checks the snapshot's identity and its started-flight and active-dispatch receipt,
 * then walks the roster in position order, filling in times, roster fields and status for each
 * flight. ResolveAuthorityNextRosterFlightId checks the server's next-flight index separately.
 * Status handling runs through ApplyServerStatus and the pending-settlement helpers, which set or
 * clear one shared group of settlement fields on each Flight. Any inconsistent roster throws
 * InvalidOperationException instead of producing a partial schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melsavio.Models;

namespace Melsavio.Services;

public static class RosterCacheProjection
{
	public static Schedule Project(string userId, string flyingKey, CareerAuthorityRosterSnapshot snapshot, Schedule? existing, IReadOnlyDictionary<string, Flight>? localFlights = null)
	{
		ArgumentNullException.ThrowIfNull(snapshot, "snapshot");
		if (string.IsNullOrWhiteSpace(snapshot.RosterId) || string.IsNullOrWhiteSpace(snapshot.ContextKey))
		{
			throw new InvalidOperationException("The server roster is missing its durable identity.");
		}
		localFlights = localFlights ?? new Dictionary<string, Flight>(StringComparer.OrdinalIgnoreCase);
		// Indexes the existing schedule's flights by id, ignoring case and skipping blank ids.
		// When ids repeat, the first one in list order is kept.
		Dictionary<string, Flight> cachedFlightsById = (existing?.Flights ?? new List<Flight>())
			.Where((Flight flight) => !string.IsNullOrWhiteSpace(flight.Id))
			.GroupBy((Flight flight) => flight.Id, StringComparer.OrdinalIgnoreCase)
			.ToDictionary((IGrouping<string, Flight> group) => group.Key, (IGrouping<string, Flight> group) => group.First(), StringComparer.OrdinalIgnoreCase);
		// Flights without a roster id are dropped here, so they never reach the projection.
		// Sorting by Position and then by id gives a stable order that the chained fallback times
		// below depend on.
		List<CareerAuthorityRosterFlight> rosterFlights = (snapshot.Flights ?? new List<CareerAuthorityRosterFlight>())
			.Where((CareerAuthorityRosterFlight flight) => !string.IsNullOrWhiteSpace(flight.RosterFlightId))
			.OrderBy((CareerAuthorityRosterFlight flight) => flight.Position)
			.ThenBy((CareerAuthorityRosterFlight flight) => flight.RosterFlightId, StringComparer.OrdinalIgnoreCase)
			.ToList();
		List<CareerAuthorityRosterFlight> startedFlights = (from flight in rosterFlights
			where string.Equals(flight.Status?.Trim(), "started", StringComparison.OrdinalIgnoreCase)
			select flight).ToList();
		CareerAuthorityActiveDispatch activeDispatch = snapshot.ActiveDispatch;
		// A started flight must come with exactly one matching receipt. There must be one started
		// flight, a dispatch with an attempt id and a valid telemetry generation, and an
		// ActiveFlightId and a dispatch RosterFlightId both equal to it. The contract and
		// UpgradeRequired must also agree: v2 needs no upgrade and v1 must require one.
		if (startedFlights.Count > 0)
		{
			CareerAuthorityRosterFlight startedFlight = ((startedFlights.Count == 1) ? startedFlights[0] : null);
			bool isTelemetryV2 = string.Equals(activeDispatch?.TelemetryContract, "authoritative-telemetry-v2", StringComparison.Ordinal);
			bool isTelemetryV1 = string.Equals(activeDispatch?.TelemetryContract, "authoritative-telemetry-v1", StringComparison.Ordinal);
			if (startedFlight == null || activeDispatch == null || string.IsNullOrWhiteSpace(activeDispatch.FlightAttemptId) || !CareerAuthorityService.IsTelemetryGeneration(activeDispatch.TelemetryGeneration) || !string.Equals(snapshot.ActiveFlightId?.Trim(), startedFlight.RosterFlightId, StringComparison.Ordinal) || !string.Equals(activeDispatch.RosterFlightId?.Trim(), startedFlight.RosterFlightId, StringComparison.Ordinal) || ((!isTelemetryV2 && !isTelemetryV1) || (isTelemetryV2 && activeDispatch.UpgradeRequired) || (isTelemetryV1 && !activeDispatch.UpgradeRequired)))
			{
				throw new InvalidOperationException("The server roster is missing its exact active dispatch receipt.");
			}
		}
		else if (activeDispatch != null || !string.IsNullOrWhiteSpace(snapshot.ActiveFlightId))
		{
			throw new InvalidOperationException("The server roster returned an active dispatch without a started flight.");
		}
		string nextRosterFlightId = ResolveAuthorityNextRosterFlightId(snapshot);
		// The base time falls back from the server's update time to the existing schedule's
		// creation date and then to now. It also becomes the schedule's CreatedDate.
		DateTime rosterUpdatedUtc = NormalizeUtc(snapshot.UpdatedAtUtc) ?? NormalizeUtc(existing?.CreatedDate) ?? DateTime.UtcNow;
		DateTime fallbackDepartureUtc = rosterUpdatedUtc.AddHours(12.0);
		List<Flight> flights = new List<Flight>(rosterFlights.Count);
		foreach (CareerAuthorityRosterFlight rosterFlight in rosterFlights)
		{
			// Caller-supplied local flights win over cached ones, so in-memory state is updated in
			// place rather than replaced.
			if (!localFlights.TryGetValue(rosterFlight.RosterFlightId, out var flight) && !cachedFlightsById.TryGetValue(rosterFlight.RosterFlightId, out flight))
			{
				flight = new Flight
				{
					Id = rosterFlight.RosterFlightId
				};
			}
			// Keeps durations between 5 minutes and 48 hours. For example, 0 becomes 5 and 5000
			// becomes 2880.
			TimeSpan scheduledDuration = TimeSpan.FromMinutes(Math.Clamp(rosterFlight.ScheduledDurationMinutes, 5.0, 2880.0));
			// Departure comes from the server time, then the reused flight's departure, then the
			// fallback. Example: roster updated at 08:00 with no times anywhere gives a 20:00
			// departure; a 90-minute duration gives a 21:30 arrival, so the next timeless flight
			// departs at 09:30 the next day.
			DateTime departureUtc = (NormalizeUtc(rosterFlight.ScheduledDepartureUtc) ?? ((flight.ScheduledDeparture != default(DateTime)) ? flight.ScheduledDeparture.ToUniversalTime() : fallbackDepartureUtc));
			// A reused arrival is kept only if it is after the departure; otherwise the arrival is
			// departure plus duration.
			DateTime arrivalUtc = (NormalizeUtc(rosterFlight.ScheduledArrivalUtc) ?? ((!(flight.ScheduledArrival > departureUtc)) ? departureUtc.Add(scheduledDuration) : flight.ScheduledArrival.ToUniversalTime()));
			// Guards against a server arrival at or before the departure.
			if (arrivalUtc <= departureUtc)
			{
				arrivalUtc = departureUtc.Add(scheduledDuration);
			}
			// Each following flight without times is placed 12 hours after this arrival, so
			// flights never overlap.
			fallbackDepartureUtc = arrivalUtc.AddHours(12.0);
			flight.Id = rosterFlight.RosterFlightId;
			flight.UserId = userId;
			flight.RosterResetVersion = snapshot.RosterResetVersion;
			flight.DepartureAirport = rosterFlight.DepartureAirport;
			flight.ArrivalAirport = rosterFlight.ArrivalAirport;
			// Runs before the field assignments below, so those assignments take precedence for
			// any field this call also writes.
			rosterFlight.ApplyDispatchSnapshot(flight);
			flight.FlightNumber = rosterFlight.FlightNumber;
			string? archiveAircraftType = rosterFlight.ArchiveAircraftType?.Trim();
			// A non-blank archive aircraft type is preferred over the plain type, and a null type
			// becomes empty.
			flight.AircraftType = (string.IsNullOrEmpty(archiveAircraftType) ? (rosterFlight.AircraftType ?? string.Empty) : archiveAircraftType);
			flight.Distance = Math.Clamp(rosterFlight.DistanceNm, 10, 12000);
			flight.ScheduledDuration = scheduledDuration;
			flight.ScheduledDeparture = departureUtc;
			flight.ScheduledArrival = arrivalUtc;
			flight.AirlineId = rosterFlight.AirlineId;
			flight.RewardStarTierOverride = Math.Clamp(rosterFlight.AirlineTier, 1, 5);
			flight.ArchiveRoutePackId = (string.IsNullOrWhiteSpace(rosterFlight.ArchivePackId) ? null : rosterFlight.ArchivePackId.Trim());
			flight.IsGuestContractFlight = rosterFlight.UseContractGig;
			flight.IsCustomFlight = rosterFlight.IsCustomFlight;
			flight.WorldEventId = rosterFlight.WorldEventId;
			// Overwritten only when the server sends a receipt; otherwise the reused flight keeps
			// its own.
			if (!string.IsNullOrWhiteSpace(rosterFlight.CustomFeeReceiptId))
			{
				flight.CustomFlightFeeReceiptId = rosterFlight.CustomFeeReceiptId.Trim();
			}
			flight.AuthorityRosterContextKey = snapshot.ContextKey;
			flight.AuthorityRosterId = snapshot.RosterId;
			// Status is applied after the roster fields; an unknown status throws and aborts the
			// whole projection.
			ApplyServerStatus(flight, rosterFlight.Status);
			// Runs after ApplyServerStatus so that the coordinator identity is written last and is
			// not reset by the status defaults.
			if (string.Equals(rosterFlight.Status?.Trim(), "settlement_pending", StringComparison.OrdinalIgnoreCase))
			{
				ApplyPendingSettlementCoordinator(flight, rosterFlight.Settlement);
			}
			// The earlier validation ensures that activeDispatch is present here, and that this is
			// the single started flight.
			if (string.Equals(rosterFlight.Status?.Trim(), "started", StringComparison.OrdinalIgnoreCase))
			{
				activeDispatch.ApplyDispatchSnapshot(flight);
				flight.AuthorityFlightAttemptId = activeDispatch.FlightAttemptId.Trim();
				flight.AuthorityTelemetryGeneration = activeDispatch.TelemetryGeneration.Trim();
				flight.AuthorityUpgradeRequired = activeDispatch.UpgradeRequired;
				// A dispatch needing an upgrade clears any restart request id on the flight.
				if (activeDispatch.UpgradeRequired)
				{
					flight.AuthorityRestartRequestId = string.Empty;
				}
				DateTime? dispatchStartedUtc = NormalizeUtc(activeDispatch.StartedAtUtc);
				if (dispatchStartedUtc.HasValue)
				{
					flight.ActualDeparture = dispatchStartedUtc;
				}
			}
			flights.Add(flight);
		}
		string canonicalFlyingKey = User.CanonicalizeFlyingKey(flyingKey);
		// Takes the first non-blank airline id in roster order, falling back to the existing
		// schedule's airline, then to empty.
		string airlineId = flights.Select((Flight flight) => flight.AirlineId).FirstOrDefault((string id) => !string.IsNullOrWhiteSpace(id)) ?? existing?.AirlineId ?? string.Empty;
		bool isGuestContractSchedule = rosterFlights.Any((CareerAuthorityRosterFlight flight) => flight.UseContractGig);
		string? activeFlightId = (string.IsNullOrWhiteSpace(snapshot.ActiveFlightId) ? null : snapshot.ActiveFlightId.Trim());
		// An active id is dropped if it matches no projected flight, for example one whose roster
		// id was blank and filtered out.
		if (activeFlightId != null && flights.All((Flight flight) => !string.Equals(flight.Id, activeFlightId, StringComparison.OrdinalIgnoreCase)))
		{
			activeFlightId = null;
		}
		return new Schedule
		{
			Id = snapshot.RosterId,
			UserId = userId,
			AirlineId = airlineId,
			FlyingKey = canonicalFlyingKey,
			AuthorityContextKey = snapshot.ContextKey,
			AuthorityConfirmed = true,
			AuthorityRevision = Math.Max(0L, snapshot.Revision),
			RosterResetVersion = snapshot.RosterResetVersion,
			AuthorityNextRosterFlightId = nextRosterFlightId,
			IsGuestContractSchedule = isGuestContractSchedule,
			GuestContractAirlineId = (isGuestContractSchedule ? airlineId : null),
			Flights = flights,
			CreatedDate = rosterUpdatedUtc,
			ValidUntil = DateTime.MaxValue,
			ActiveFlightId = activeFlightId
		};
	}

	/// <summary>
	/// Returns empty when a flight is started or the roster is complete, null when the server gives
	/// no index, and otherwise the trimmed id of the flight at NextIndex. The index is applied to
	/// snapshot.Flights in server order, unfiltered and unsorted.
	/// </summary>
	internal static string? ResolveAuthorityNextRosterFlightId(CareerAuthorityRosterSnapshot snapshot)
	{
		ArgumentNullException.ThrowIfNull(snapshot, "snapshot");
		List<CareerAuthorityRosterFlight> rosterFlights = snapshot.Flights ?? new List<CareerAuthorityRosterFlight>();
		if (rosterFlights.Any((CareerAuthorityRosterFlight flight) => string.Equals(flight.Status?.Trim(), "started", StringComparison.OrdinalIgnoreCase)))
		{
			return string.Empty;
		}
		if (!snapshot.NextIndex.HasValue)
		{
			return null;
		}
		int nextIndex = snapshot.NextIndex.Value;
		// NextIndex may equal Count, which means complete. Example: with 3 flights, 0 to 3 are
		// accepted and 4 throws.
		if (nextIndex < 0 || nextIndex > rosterFlights.Count)
		{
			throw new InvalidOperationException("The server roster returned an invalid next-flight position.");
		}
		if (nextIndex == rosterFlights.Count)
		{
			// A complete roster cannot still hold a "scheduled" flight.
			if (rosterFlights.Any((CareerAuthorityRosterFlight flight) => string.Equals(flight.Status?.Trim(), "scheduled", StringComparison.OrdinalIgnoreCase)))
			{
				throw new InvalidOperationException("The server roster marked itself complete while startable flights remain.");
			}
			return string.Empty;
		}
		CareerAuthorityRosterFlight nextFlight = rosterFlights[nextIndex];
		// Example: with NextIndex 1, flights[1] must have an id and status "scheduled", or this
		// throws.
		if (string.IsNullOrWhiteSpace(nextFlight.RosterFlightId) || !string.Equals(nextFlight.Status?.Trim(), "scheduled", StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException("The server roster's next-flight position is not startable.");
		}
		return nextFlight.RosterFlightId.Trim();
	}

	/// <summary>
	/// Maps null and the default DateTime to null, so unset times count as missing. Non-UTC values
	/// are converted with ToUniversalTime, which treats Unspecified as local time.
	/// </summary>
	private static DateTime? NormalizeUtc(DateTime? value)
	{
		if (!value.HasValue || value.Value == default(DateTime))
		{
			return null;
		}
		if (value.Value.Kind != DateTimeKind.Utc)
		{
			return value.Value.ToUniversalTime();
		}
		return value;
	}

	/// <summary>
	/// Status matching ignores case and surrounding spaces, and a null status is treated as
	/// "scheduled". Each case sets the reward, settlement and authority fields to match that
	/// status.
	/// </summary>
	private static void ApplyServerStatus(Flight flight, string? serverStatus)
	{
		switch ((serverStatus ?? "scheduled").Trim().ToLowerInvariant())
		{
		case "settled":
			flight.Status = FlightStatus.Completed;
			flight.IsAwarded = true;
			flight.AuthorityStartConfirmed = true;
			flight.RewardCreditPending = false;
			flight.CareerSettlementPending = false;
			flight.CareerSettlementApplied = true;
			flight.AuthoritySettlementState = string.Empty;
			flight.AuthoritySettlementEvidenceAccepted = false;
			// A settled flight keeps its attempt id but loses the rest of the pending-settlement
			// coordinator.
			ClearPendingSettlementCoordinator(flight, preserveAttemptIdentity: true);
			break;
		case "skipped":
		// All three cancel spellings clear actual times, rewards and the attempt identity.
		case "cancelled":
		case "canceled":
			flight.Status = FlightStatus.Cancelled;
			flight.ActualDeparture = null;
			flight.ActualArrival = null;
			flight.IsAwarded = false;
			flight.RewardCreditPending = false;
			flight.CareerSettlementPending = false;
			flight.AuthoritySettlementState = string.Empty;
			flight.AuthoritySettlementEvidenceAccepted = false;
			flight.AuthorityStartConfirmed = false;
			flight.AuthorityFlightAttemptId = string.Empty;
			flight.AuthorityTelemetryGeneration = string.Empty;
			flight.AuthorityUpgradeRequired = false;
			break;
		case "started":
			// A flight already InProgress, or Completed with a settlement still pending, keeps its
			// status; any other flight becomes Active.
			if (flight.Status != FlightStatus.InProgress && (flight.Status != FlightStatus.Completed || !flight.CareerSettlementPending))
			{
				flight.Status = FlightStatus.Active;
			}
			flight.AuthorityStartConfirmed = true;
			break;
		case "settlement_pending":
			flight.Status = FlightStatus.Completed;
			flight.IsAwarded = true;
			flight.RewardCreditPending = true;
			flight.AuthoritySettlementState = "pending_repair";
			flight.AuthoritySettlementEvidenceAccepted = false;
			flight.AuthoritySettlementRepairRequired = true;
			flight.AuthoritySettlementRetryable = true;
			flight.AuthorityStartConfirmed = false;
			flight.AuthorityRecoveryOnly = false;
			flight.CareerSettlementPending = true;
			// Drops lifecycle ownership, so the flight enters settlement repair without an owner
			// token.
			flight.LifecycleOwnerToken = string.Empty;
			flight.LifecycleRevision = 0L;
			break;
		case "scheduled":
			flight.Status = FlightStatus.Scheduled;
			flight.ActualDeparture = null;
			flight.ActualArrival = null;
			flight.AwardedXP = 0;
			flight.AwardedSalary = 0m;
			flight.IsAwarded = false;
			flight.RewardCreditPending = false;
			flight.CareerSettlementPending = false;
			flight.CareerSettlementApplied = false;
			flight.AuthoritySettlementState = string.Empty;
			flight.AuthoritySettlementEvidenceAccepted = false;
			flight.AuthorityStartConfirmed = false;
			flight.AuthorityFlightAttemptId = string.Empty;
			flight.AuthorityTelemetryGeneration = string.Empty;
			flight.AuthorityRestartRequestId = string.Empty;
			flight.AuthoritySettlementRequestId = string.Empty;
			flight.AuthorityAbandonmentRequestId = string.Empty;
			flight.AuthorityUpgradeRequired = false;
			ClearPendingSettlementCoordinator(flight, preserveAttemptIdentity: false);
			break;
		// Any other status fails the projection.
		default:
			throw new InvalidOperationException("The server roster returned an unsupported flight status.");
		}
	}

	/// <summary>
	/// Without a coordinator, the identity already on the flight is kept only if every part of it
	/// is still valid. If any server field fails validation, the whole identity is cleared rather
	/// than partly written.
	/// </summary>
	private static void ApplyPendingSettlementCoordinator(Flight flight, CareerAuthorityRosterSettlementCoordinator? coordinator)
	{
		if (coordinator == null)
		{
			if (!HasValidPendingSettlementCoordinator(flight))
			{
				ClearPendingSettlementCoordinator(flight, preserveAttemptIdentity: false);
			}
			return;
		}
		string attemptId = coordinator.SettlementAttemptId?.Trim() ?? string.Empty;
		string requestId = coordinator.SettlementRequestId?.Trim() ?? string.Empty;
		string telemetryGeneration = coordinator.SettlementTelemetryGeneration?.Trim() ?? string.Empty;
		string pendingReason = coordinator.SettlementPendingReason?.Trim() ?? string.Empty;
		if (!CareerAuthorityService.IsSafeEntityId(attemptId) || !CareerAuthorityService.IsSafeEntityId(requestId) || !CareerAuthorityService.IsTelemetryGeneration(telemetryGeneration) || !IsSafePendingSettlementReason(pendingReason))
		{
			ClearPendingSettlementCoordinator(flight, preserveAttemptIdentity: false);
			return;
		}
		flight.AuthorityFlightAttemptId = attemptId;
		flight.AuthoritySettlementRequestId = requestId;
		flight.AuthorityTelemetryGeneration = telemetryGeneration;
		flight.AuthoritySettlementReasonCode = pendingReason;
	}

	private static bool HasValidPendingSettlementCoordinator(Flight flight)
	{
		if (CareerAuthorityService.IsSafeEntityId(flight.AuthorityFlightAttemptId) && CareerAuthorityService.IsSafeEntityId(flight.AuthoritySettlementRequestId) && CareerAuthorityService.IsTelemetryGeneration(flight.AuthorityTelemetryGeneration))
		{
			return IsSafePendingSettlementReason(flight.AuthoritySettlementReasonCode);
		}
		return false;
	}

	/// <summary>
	/// Accepts 1 to 80 characters made only of ASCII letters, digits, hyphens and underscores. For
	/// example, "retry_after-2" passes, while "" and "a b" fail.
	/// </summary>
	private static bool IsSafePendingSettlementReason(string? value)
	{
		if (value == null)
		{
			return false;
		}
		int length = value.Length;
		if (length < 1 || length > 80)
		{
			return false;
		}
		return value.All((char character) => char.IsAsciiLetterOrDigit(character) || character == '-' || character == '_');
	}

	/// <summary>
	/// Blanks the settlement request, telemetry and repair fields, and clears the attempt id unless
	/// asked to preserve it. Retryable is reset to true rather than false.
	/// </summary>
	private static void ClearPendingSettlementCoordinator(Flight flight, bool preserveAttemptIdentity)
	{
		if (!preserveAttemptIdentity)
		{
			flight.AuthorityFlightAttemptId = string.Empty;
		}
		flight.AuthorityTelemetryGeneration = string.Empty;
		flight.AuthoritySettlementRequestId = string.Empty;
		flight.AuthoritySettlementRepairAction = string.Empty;
		flight.AuthoritySettlementReasonCode = string.Empty;
		flight.AuthoritySettlementFailureStage = string.Empty;
		flight.AuthoritySettlementRepairRequired = false;
		flight.AuthoritySettlementRetryable = true;
	}
}
