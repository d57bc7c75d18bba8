using System.Text.Json;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Melsavio.Models;
using Melsavio.Services;
using Microsoft.Data.Sqlite;

namespace Melsavio;

public partial class FlightService : IFlightService
{
	/// <summary>
	/// Idempotent on flight.Id: a retry after the flight reached the roster returns the schedule
	/// without another server call.
	/// </summary>
	public async Task<Schedule> UpsertCustomFlightAsync(string userId, Flight flight, string requestId)
	{
		if (!flight.IsCustomFlight || flight.UserId != userId || string.IsNullOrWhiteSpace(flight.Id))
			throw new InvalidOperationException("The custom flight is missing its pilot or flight identity.");

		// This is the same lock InsertWorldEventFlightAsync takes, so roster edits never
		// interleave; it is released in finally.
		await _rosterMutationLock.WaitAsync();
		try
		{
			var currentSchedule = await GetCurrentScheduleAsync(userId);
			if (currentSchedule?.Flights.Any(candidate => candidate.Id == flight.Id) == true)
				return currentSchedule;

			// With no schedule at all, a one-flight "Custom" roster is saved locally.
			if (currentSchedule == null)
			{
				currentSchedule = await SaveRosterCoreAsync(
					userId,
					new List<Flight> { flight },
					"Custom",
					"Custom",
					1);
			}
			else if (currentSchedule.AuthorityConfirmed)
			{
				var user = await _userService.GetUserAsync(userId)
					?? throw new InvalidOperationException("Your career could not be loaded.");
				var authorityResult = await _careerAuthority.AppendCustomFlightAsync(
					currentSchedule,
					flight,
					requestId);
				var confirmed = authorityResult
					?? throw new InvalidOperationException("The custom flight was not confirmed by the server.");
				// A confirmation for any other id is rejected rather than adopted.
				if (!string.Equals(confirmed.FlightId, flight.Id, StringComparison.Ordinal))
					throw new InvalidOperationException("The server confirmed a different custom flight.");
				// The server already holds the flight here, so a failed cache refresh throws; a
				// retry then finds the flight through the check above once the cache catches up.
				if (!await TrySynchronizeRosterCacheAsync(user, currentSchedule.FlyingKey, force: true))
					throw new InvalidOperationException("Your custom flight was added. Retry to refresh your roster.");
				var refreshed = await GetCurrentScheduleAsync(userId);
				// The refreshed roster must be the same schedule and must contain the flight;
				// otherwise the roster was replaced in between.
				if (refreshed?.Id != currentSchedule.Id
					|| !refreshed.Flights.Any(candidate => candidate.Id == flight.Id))
					throw new InvalidOperationException("Your roster changed. Retry to recover the custom flight.");
				currentSchedule = refreshed;
			}
			else
			{
				// An unconfirmed roster never takes custom flights.
				throw new InvalidOperationException(
					"Refresh your roster before adding a custom flight.");
			}

			return currentSchedule;
		}
		finally
		{
			_rosterMutationLock.Release();
		}
	}

	/// <summary>
	/// Marks a flight as awarded and sets the rewards from the client-calculated result. Clients
	/// must not be able to raise salary or total-XP values after seeing their local arrival data.
	/// </summary>
	public async Task<(int XPGained, decimal SalaryGained)> AwardFlightRewardAsync(string flightId, double gradePercent, int finalXP, decimal gradingBonusMoney)
	{
		// An unknown flight or one with no owner yields (0, 0) rather than an exception.
		var flight = await GetFlightAsync(flightId);
		if (flight == null || string.IsNullOrEmpty(flight.UserId)) return (0, 0);
		if (flight.AuthorityRecoveryOnly)
			throw new InvalidOperationException(
				"A cancel-only recovery record cannot be settled or rewarded.");

		var userId = flight.UserId;
		// -1 is the only value allowed outside 0-100 and means "no grade"; NaN and infinities are
		// rejected. New awards refuse -1 further down.
		if (gradePercent != -1 && (!double.IsFinite(gradePercent) || gradePercent < 0 || gradePercent > 100))
			throw new ArgumentOutOfRangeException(nameof(gradePercent), "Flight score must be an exact percentage from 0 to 100.");
		if (flight.IsAwarded)
		{
			// Recovery path for a previous save failure after Awarded became true. The exact grade
			// (0-100) is the crash-recovery anchor; if the load failed before it was applied
			// (HasGrade still false), this caller's gradePercent is safe to adopt — this caller
			// already has a comparably good grade context at this point.
			if (gradePercent >= 0
				&& !flight.HasGrade
				&& !CareerAuthorityService.IsUngradedVerificationStatus(
					flight.AuthorityVerificationStatus))
			{
				flight.AwardedGradePercent = gradePercent;
				await UpdateFlightAsync(flight);
			}

			var previouslyAwardedXP = 0;
			var previouslyAwardedSalary = 0m;
			if (flight.RewardCreditPending)
			{
				// Once the exact percentage exists, income/XP/completion counters are paid from
				// that value. Ungraded compatibility pending rows retain their older XP-only
				// anchor while their authority-side rescue flow migrates them without reward math.
				if (!flight.HasGrade && !CareerAuthorityService.IsPendingSettlement(flight))
				{
					Console.Error.WriteLine(
						$"[Melsavio] reward reconcile deferred for {flight.Id}: " +
						"exact percentage unavailable.");
					// RewardCreditPending stays set, so a later call can retry this reconcile.
					return (0, 0);
				}

				if (string.IsNullOrWhiteSpace(flight.AuthoritySettlementRequestId))
				{
					// The request id is persisted before the credit call, so every retry of this
					// reconcile reuses it.
					flight.AuthoritySettlementRequestId = Guid.NewGuid().ToString("N");
					await UpdateFlightAsync(flight);
				}

				// Deterministic, bounded-by-sanity-constants backfill for rows saved before
				// awarded_xp / awarded_salary columns existed (0/0 under the old schema).
				var reconcileXP = Math.Clamp(flight.TotalXP, 0, MaxPerFlightXp);
				var reconcileSalary = Math.Clamp(flight.TotalEarnings, 0m, MaxPerFlightSalary);

				(int XPGained, decimal SalaryGained) reconcileResult;
				try
				{
					// A grade of 0 is sent when no exact grade exists.
					reconcileResult = await _userService.CreditFlightRewardOnceAsync(
						userId,
						flight,
						reconcileXP,
						reconcileSalary,
						flight.HasGrade ? flight.AwardedGradePercent : 0,
						flight.ObservedActiveFlightSeconds);
				}
				catch (FlightCompletionNotReadyException ex)
				{
					await RestoreUnfinishedFlightAsync(flight);
					// Throw rethrows with the original stack and never returns; the return only
					// satisfies the compiler.
					ExceptionDispatchInfo.Capture(ex).Throw();
					return default;
				}
				catch (FlightSettlementPendingException pending)
				{
					// Provisional XP is durable now; the switch resolves settlement structurally
					// after the backfilled values are written.
					await PersistPendingSettlementStateAsync(flight, pending);
					ExceptionDispatchInfo.Capture(pending).Throw();
					return default;
				}

				// Exact grade makes this whole credit final: normalize the provisional
				// calculation payout to the exact-grade result and clear the pending marker.
				flight.AwardedXP = reconcileResult.XPGained;
				flight.AwardedSalary = reconcileResult.SalaryGained;
				flight.RewardCreditPending = false;
				if (!flight.IsCompleted)
					flight.CompleteFlight();
				await UpdateFlightAsync(flight);
				DetachCompletedFlightFromSchedule(flight);
				previouslyAwardedXP = reconcileResult.XPGained;
				previouslyAwardedSalary = reconcileResult.SalaryGained;
			}
			// Guest contract still is transient local state; completing it must not depend on the
			// remote authority database or the delayed career settlement below.
			await ConsumeGuestContractLegIfNeededAsync(flight, userId);
			await TrySettleCareerProgressAsync(flight, userId);

			return (previouslyAwardedXP, previouslyAwardedSalary);
		}

		// Only the already-awarded branch above accepts -1.
		if (gradePercent < 0)
			throw new InvalidOperationException("A new flight award requires an exact percentage score.");

		// Accept the caller's final XP and salary
		var gradePercentSnapshot = flight.AwardedGradePercent;
		var flightStatusSnapshot = flight.Status;
		var actualDepartureSnapshot = flight.ActualDeparture;
		var actualArrivalSnapshot = flight.ActualArrival;
		var alreadyAwardedSnapshot = flight.IsAwarded;
		var rewardCreditPendingSnapshot = flight.RewardCreditPending;
		var settlementPendingSnapshot = flight.CareerSettlementPending;
		var settlementAppliedSnapshot = flight.CareerSettlementApplied;
		var settlementRequestSnapshot = flight.AuthoritySettlementRequestId;
		var awardedXPSnapshot = flight.AwardedXP;
		var awardedSalarySnapshot = flight.AwardedSalary;

		// Negative inputs are floored at 0.
		flight.AwardedXP = Math.Max(0, finalXP);
		flight.AwardedSalary = Math.Max(0, gradingBonusMoney);
		if (gradePercent >= 0)
			flight.AwardedGradePercent = gradePercent;

		var xpGained = flight.AwardedXP;
		var salaryGained = flight.AwardedSalary;

		// Set only after the exact grade inputs are set: the full career settlement below
		// must never run with a -1 (ungraded) sentinel in AwardedGradePercent.
		flight.IsAwarded = true;
		// The award is now a durable local intent. The remote settlement request's
		// deterministic identity is fixed before the user-credit RPC so a timeout or crash
		// can be reconciled without allowing a second salary credit under another request.
		flight.RewardCreditPending = true;
		// An existing request id is kept, so a retried award reuses the same identity.
		if (string.IsNullOrWhiteSpace(flight.AuthoritySettlementRequestId))
			flight.AuthoritySettlementRequestId = Guid.NewGuid().ToString("N");
		// No score-trusted crash anchor exists until the full grade has completed authority
		// settlement. A server-only income/XP retry must not write the exact grade into
		// AwardedGradePercent before that career settlement has actually happened.
		var considerCareerSettlement = flight.HasGrade;
		flight.CareerSettlementPending = considerCareerSettlement;
		// Completion-policy rows are local for the full settlement. Retain the client-owned
		// provisional values until the exact score completes authority settlement.
		flight.CareerSettlementApplied = !considerCareerSettlement;
		try
		{
			// This save happens before any credit. If it fails, the in-memory row is restored and
			// the error rethrown, with nothing credited.
			await UpdateFlightAsync(flight);
		}
		catch
		{
			// Nothing has been credited yet; keep local completion/display state untouched
			// (the UI won't poison this flight's CompletionProcessed/XP dedup keys before
			// the caller knows the credit failed) and let the caller surface the failure.
			// Restore the exact pre-mutation row — not hardcoded defaults, which could
			// roll back a row that was already converted/partially persisted elsewhere.
			flight.AwardedXP = awardedXPSnapshot;
			flight.AwardedSalary = awardedSalarySnapshot;
			flight.AwardedGradePercent = gradePercentSnapshot;
			flight.Status = flightStatusSnapshot;
			flight.ActualDeparture = actualDepartureSnapshot;
			flight.ActualArrival = actualArrivalSnapshot;
			flight.IsAwarded = alreadyAwardedSnapshot;
			flight.RewardCreditPending = rewardCreditPendingSnapshot;
			flight.CareerSettlementPending = settlementPendingSnapshot;
			flight.CareerSettlementApplied = settlementAppliedSnapshot;
			flight.AuthoritySettlementRequestId = settlementRequestSnapshot;
			throw;
		}

			// The user-profile RPC is move-only (stats_applied = false); retain the recorded
			// XP/salary deltas instead of replaying the flight's flat/bonus awards a second
			// time after award_flight_xp has already returned the split.
			(int XPGained, decimal SalaryGained) creditResult;
				try
				{
					// Credits the values captured above, not the flight's later fields.
					creditResult = await _userService.CreditFlightRewardOnceAsync(
						userId,
						flight,
						xpGained,
						salaryGained,
						flight.AwardedGradePercent,
						flight.ObservedActiveFlightSeconds);
				}
				catch (FlightCompletionNotReadyException ex)
				{
					await RestoreUnfinishedFlightAsync(flight);
					ExceptionDispatchInfo.Capture(ex).Throw();
					return default;
				}
				catch (FlightSettlementPendingException pending)
				{
					// The server rejected an equal/oppositely conflicting score after this
					// provisional credit was already created. Keep that durable credit, remove
					// it from the user-facing controls, and restore it when exact authority
					// settlement can prove the score matches.
					await PersistPendingSettlementStateAsync(flight, pending);
					ExceptionDispatchInfo.Capture(pending).Throw();
					return default;
				}

			// The server has now returned the precise XP/salary split awarded for this exact
			// result. Persist that moved-only authority result as the flight's immutable
			// settlement record. Do not invoke the flat/bonus role-multiplier preview helpers
			// here, and do not run the client-side out-of-sequence award guard: the RPC has
			// already recorded this award. The client still finalizes the card/schedule flags.
			flight.AwardedXP = creditResult.XPGained;
			flight.AwardedSalary = creditResult.SalaryGained;
			// The pending flag clears only after the server result. If the save below fails, the
			// stored row keeps RewardCreditPending from the earlier save, so the next call takes
			// the reconcile branch.
			flight.RewardCreditPending = false;
			if (!flight.IsCompleted)
				flight.CompleteFlight();
			await UpdateFlightAsync(flight);
			DetachCompletedFlightFromSchedule(flight);

			// The authority-side push needs the same credited/completed flight row because the
			// user-profile stats RPC is move-only. Keep career settlement independent from
			// scheduled-flight completion so guest contracts still advance when the legacy
			// roster table is unavailable.
			await ConsumeGuestContractLegIfNeededAsync(flight, userId);
			await TrySettleCareerProgressAsync(flight, userId);

			xpGained = creditResult.XPGained;
			salaryGained = creditResult.SalaryGained;

		return (xpGained, salaryGained);
	}
}
