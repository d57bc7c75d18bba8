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
		Dictionary<string, Flight> dictionary = (existing?.Flights ?? new List<Flight>())
			.Where((Flight flight) => !string.IsNullOrWhiteSpace(flight.Id))
			.GroupBy((Flight flight) => flight.Id, StringComparer.OrdinalIgnoreCase)
			.ToDictionary((IGrouping<string, Flight> group) => group.Key, (IGrouping<string, Flight> group) => group.First(), StringComparer.OrdinalIgnoreCase);
		List<CareerAuthorityRosterFlight> source = (snapshot.Flights ?? new List<CareerAuthorityRosterFlight>())
			.Where((CareerAuthorityRosterFlight flight) => !string.IsNullOrWhiteSpace(flight.RosterFlightId))
			.OrderBy((CareerAuthorityRosterFlight flight) => flight.Position)
			.ThenBy((CareerAuthorityRosterFlight flight) => flight.RosterFlightId, StringComparer.OrdinalIgnoreCase)
			.ToList();
		List<CareerAuthorityRosterFlight> list = (from flight in source
			where string.Equals(flight.Status?.Trim(), "started", StringComparison.OrdinalIgnoreCase)
			select flight).ToList();
		CareerAuthorityActiveDispatch activeDispatch = snapshot.ActiveDispatch;
		if (list.Count > 0)
		{
			CareerAuthorityRosterFlight careerAuthorityRosterFlight = ((list.Count == 1) ? list[0] : null);
			bool flag = string.Equals(activeDispatch?.TelemetryContract, "authoritative-telemetry-v2", StringComparison.Ordinal);
			bool flag2 = string.Equals(activeDispatch?.TelemetryContract, "authoritative-telemetry-v1", StringComparison.Ordinal);
			if (careerAuthorityRosterFlight == null || activeDispatch == null || string.IsNullOrWhiteSpace(activeDispatch.FlightAttemptId) || !CareerAuthorityService.IsTelemetryGeneration(activeDispatch.TelemetryGeneration) || !string.Equals(snapshot.ActiveFlightId?.Trim(), careerAuthorityRosterFlight.RosterFlightId, StringComparison.Ordinal) || !string.Equals(activeDispatch.RosterFlightId?.Trim(), careerAuthorityRosterFlight.RosterFlightId, StringComparison.Ordinal) || ((!flag && !flag2) || (flag && activeDispatch.UpgradeRequired) || (flag2 && !activeDispatch.UpgradeRequired)))
			{
				throw new InvalidOperationException("The server roster is missing its exact active dispatch receipt.");
			}
		}
		else if (activeDispatch != null || !string.IsNullOrWhiteSpace(snapshot.ActiveFlightId))
		{
			throw new InvalidOperationException("The server roster returned an active dispatch without a started flight.");
		}
		string text = ResolveAuthorityNextRosterFlightId(snapshot);
		DateTime dateTime = NormalizeUtc(snapshot.UpdatedAtUtc) ?? NormalizeUtc(existing?.CreatedDate) ?? DateTime.UtcNow;
		DateTime dateTime2 = dateTime.AddHours(12.0);
		List<Flight> list2 = new List<Flight>(source.Count);
		foreach (CareerAuthorityRosterFlight item in source)
		{
			if (!localFlights.TryGetValue(item.RosterFlightId, out var value) && !dictionary.TryGetValue(item.RosterFlightId, out value))
			{
				value = new Flight
				{
					Id = item.RosterFlightId
				};
			}
			TimeSpan timeSpan = TimeSpan.FromMinutes(Math.Clamp(item.ScheduledDurationMinutes, 5.0, 2880.0));
			DateTime dateTime3 = (NormalizeUtc(item.ScheduledDepartureUtc) ?? ((value.ScheduledDeparture != default(DateTime)) ? value.ScheduledDeparture.ToUniversalTime() : dateTime2));
			DateTime value2 = (NormalizeUtc(item.ScheduledArrivalUtc) ?? ((!(value.ScheduledArrival > dateTime3)) ? dateTime3.Add(timeSpan) : value.ScheduledArrival.ToUniversalTime()));
			if (value2 <= dateTime3)
			{
				value2 = dateTime3.Add(timeSpan);
			}
			dateTime2 = value2.AddHours(12.0);
			value.Id = item.RosterFlightId;
			value.UserId = userId;
			value.RosterResetVersion = snapshot.RosterResetVersion;
			value.DepartureAirport = item.DepartureAirport;
			value.ArrivalAirport = item.ArrivalAirport;
			item.ApplyDispatchSnapshot(value);
			value.FlightNumber = item.FlightNumber;
			string? archiveAircraftType = item.ArchiveAircraftType?.Trim();
			value.AircraftType = (string.IsNullOrEmpty(archiveAircraftType) ? (item.AircraftType ?? string.Empty) : archiveAircraftType);
			value.Distance = Math.Clamp(item.DistanceNm, 10, 12000);
			value.ScheduledDuration = timeSpan;
			value.ScheduledDeparture = dateTime3;
			value.ScheduledArrival = value2;
			value.AirlineId = item.AirlineId;
			value.RewardStarTierOverride = Math.Clamp(item.AirlineTier, 1, 5);
			value.ArchiveRoutePackId = (string.IsNullOrWhiteSpace(item.ArchivePackId) ? null : item.ArchivePackId.Trim());
			value.IsGuestContractFlight = item.UseContractGig;
			value.IsCustomFlight = item.IsCustomFlight;
			value.WorldEventId = item.WorldEventId;
			if (!string.IsNullOrWhiteSpace(item.CustomFeeReceiptId))
			{
				value.CustomFlightFeeReceiptId = item.CustomFeeReceiptId.Trim();
			}
			value.AuthorityRosterContextKey = snapshot.ContextKey;
			value.AuthorityRosterId = snapshot.RosterId;
			ApplyServerStatus(value, item.Status);
			if (string.Equals(item.Status?.Trim(), "settlement_pending", StringComparison.OrdinalIgnoreCase))
			{
				ApplyPendingSettlementCoordinator(value, item.Settlement);
			}
			if (string.Equals(item.Status?.Trim(), "started", StringComparison.OrdinalIgnoreCase))
			{
				activeDispatch.ApplyDispatchSnapshot(value);
				value.AuthorityFlightAttemptId = activeDispatch.FlightAttemptId.Trim();
				value.AuthorityTelemetryGeneration = activeDispatch.TelemetryGeneration.Trim();
				value.AuthorityUpgradeRequired = activeDispatch.UpgradeRequired;
				if (activeDispatch.UpgradeRequired)
				{
					value.AuthorityRestartRequestId = string.Empty;
				}
				DateTime? dateTime4 = NormalizeUtc(activeDispatch.StartedAtUtc);
				if (dateTime4.HasValue)
				{
					value.ActualDeparture = dateTime4;
				}
			}
			list2.Add(value);
		}
		string text2 = User.CanonicalizeFlyingKey(flyingKey);
		string text3 = list2.Select((Flight flight) => flight.AirlineId).FirstOrDefault((string id) => !string.IsNullOrWhiteSpace(id)) ?? existing?.AirlineId ?? string.Empty;
		bool isGuestContractSchedule = source.Any((CareerAuthorityRosterFlight flight) => flight.UseContractGig);
		string? activeFlightId = (string.IsNullOrWhiteSpace(snapshot.ActiveFlightId) ? null : snapshot.ActiveFlightId.Trim());
		if (activeFlightId != null && list2.All((Flight flight) => !string.Equals(flight.Id, activeFlightId, StringComparison.OrdinalIgnoreCase)))
		{
			activeFlightId = null;
		}
		return new Schedule
		{
			Id = snapshot.RosterId,
			UserId = userId,
			AirlineId = text3,
			FlyingKey = text2,
			AuthorityContextKey = snapshot.ContextKey,
			AuthorityConfirmed = true,
			AuthorityRevision = Math.Max(0L, snapshot.Revision),
			RosterResetVersion = snapshot.RosterResetVersion,
			AuthorityNextRosterFlightId = text,
			IsGuestContractSchedule = isGuestContractSchedule,
			GuestContractAirlineId = (isGuestContractSchedule ? text3 : null),
			Flights = list2,
			CreatedDate = dateTime,
			ValidUntil = DateTime.MaxValue,
			ActiveFlightId = activeFlightId
		};
	}

	internal static string? ResolveAuthorityNextRosterFlightId(CareerAuthorityRosterSnapshot snapshot)
	{
		ArgumentNullException.ThrowIfNull(snapshot, "snapshot");
		List<CareerAuthorityRosterFlight> source = snapshot.Flights ?? new List<CareerAuthorityRosterFlight>();
		if (source.Any((CareerAuthorityRosterFlight flight) => string.Equals(flight.Status?.Trim(), "started", StringComparison.OrdinalIgnoreCase)))
		{
			return string.Empty;
		}
		if (!snapshot.NextIndex.HasValue)
		{
			return null;
		}
		int value = snapshot.NextIndex.Value;
		if (value < 0 || value > source.Count)
		{
			throw new InvalidOperationException("The server roster returned an invalid next-flight position.");
		}
		if (value == source.Count)
		{
			if (source.Any((CareerAuthorityRosterFlight flight) => string.Equals(flight.Status?.Trim(), "scheduled", StringComparison.OrdinalIgnoreCase)))
			{
				throw new InvalidOperationException("The server roster marked itself complete while startable flights remain.");
			}
			return string.Empty;
		}
		CareerAuthorityRosterFlight careerAuthorityRosterFlight = source[value];
		if (string.IsNullOrWhiteSpace(careerAuthorityRosterFlight.RosterFlightId) || !string.Equals(careerAuthorityRosterFlight.Status?.Trim(), "scheduled", StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException("The server roster's next-flight position is not startable.");
		}
		return careerAuthorityRosterFlight.RosterFlightId.Trim();
	}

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
			ClearPendingSettlementCoordinator(flight, preserveAttemptIdentity: true);
			break;
		case "skipped":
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
		default:
			throw new InvalidOperationException("The server roster returned an unsupported flight status.");
		}
	}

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
		string text = coordinator.SettlementAttemptId?.Trim() ?? string.Empty;
		string text2 = coordinator.SettlementRequestId?.Trim() ?? string.Empty;
		string text3 = coordinator.SettlementTelemetryGeneration?.Trim() ?? string.Empty;
		string text4 = coordinator.SettlementPendingReason?.Trim() ?? string.Empty;
		if (!CareerAuthorityService.IsSafeEntityId(text) || !CareerAuthorityService.IsSafeEntityId(text2) || !CareerAuthorityService.IsTelemetryGeneration(text3) || !IsSafePendingSettlementReason(text4))
		{
			ClearPendingSettlementCoordinator(flight, preserveAttemptIdentity: false);
			return;
		}
		flight.AuthorityFlightAttemptId = text;
		flight.AuthoritySettlementRequestId = text2;
		flight.AuthorityTelemetryGeneration = text3;
		flight.AuthoritySettlementReasonCode = text4;
	}

	private static bool HasValidPendingSettlementCoordinator(Flight flight)
	{
		if (CareerAuthorityService.IsSafeEntityId(flight.AuthorityFlightAttemptId) && CareerAuthorityService.IsSafeEntityId(flight.AuthoritySettlementRequestId) && CareerAuthorityService.IsTelemetryGeneration(flight.AuthorityTelemetryGeneration))
		{
			return IsSafePendingSettlementReason(flight.AuthoritySettlementReasonCode);
		}
		return false;
	}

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
