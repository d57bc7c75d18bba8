using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio
{
    public partial class FlightService : IFlightService
    {
        /// <summary>
        /// Roster saves run one at a time under _rosterMutationLock. The release sits in finally so
        /// a failed save cannot leave the lock held and block every later save.
        /// </summary>
        public async Task<Schedule?> SaveRosterAsync(string userId, List<Flight> flights, string duration, string type, int numberOfLegs)
        {
            await _rosterMutationLock.WaitAsync();
            try
            {
                return await SaveRosterCoreAsync(userId, flights, duration, type, numberOfLegs);
            }
            finally
            {
                _rosterMutationLock.Release();
            }
        }

        // Callers hold the roster mutation lock.
        private Task<Schedule> SaveRosterCoreAsync(string userId, List<Flight> flights, string duration, string type, int numberOfLegs)
            => GenerateScheduleAsync(flights, userId);

        /// <summary>
        /// Only the schedule's key is canonicalized here, so flyingKey must already be in canonical
        /// form. The comparison ignores case.
        /// </summary>
        private static bool MatchesRosterFlyingKey(Schedule schedule, string flyingKey) =>
            string.Equals(User.CanonicalizeFlyingKey(schedule.FlyingKey), flyingKey, StringComparison.OrdinalIgnoreCase);

        public async Task<Schedule?> AppendCustomFlightAsync(string userId, Flight flight, string requestId)
            => await UpsertCustomFlightAsync(userId, flight, requestId);

        /// <summary>
        /// Newest first, by arrival or, without one, by scheduled departure. Negative page or
        /// pageSize count as 0, so pageSize 0 returns an empty page. Page 2 with size 50 skips 100
        /// flights.
        /// </summary>
        public Task<List<Flight>> GetFlightHistoryAsync(string userId, int pageSize = 50, int page = 0)
        {
            return Task.FromResult(_flights.Values
                .Where(f => f.UserId == userId && f.IsCompleted)
                .OrderByDescending(f => f.ActualArrival ?? f.ScheduledDeparture)
                .Skip(Math.Max(0, page) * Math.Max(0, pageSize))
                .Take(Math.Max(0, pageSize))
                .ToList());
        }

        /// <summary>
        /// Earnings and XP count only awarded flights, while flight time, on-time share and landing
        /// quality count every completed flight. Each average or percentage is 0 when there is
        /// nothing to average, because Average throws on an empty sequence.
        /// </summary>
        public Task<FlightStatistics> GetFlightStatisticsAsync(string userId)
        {
            var all = _flights.Values.Where(f => f.UserId == userId).ToList();
            var completed = all.Where(f => f.IsCompleted).ToList();
            var graded = completed.Where(f => f.HasGrade).ToList();
            var stats = new FlightStatistics
            {
                TotalFlights = all.Count,
                CompletedFlights = completed.Count,
                TotalFlightTime = TimeSpan.FromSeconds(completed.Sum(FlownSeconds)),
                TotalEarnings = completed.Where(f => f.IsAwarded).Sum(f => f.TotalEarnings),
                TotalXP = completed.Where(f => f.IsAwarded).Sum(f => f.TotalXP),
                OnTimePercentage = completed.Count > 0 ? completed.Count(f => f.IsOnTime) * 100.0 / completed.Count : 0,
                GradedFlights = graded.Count,
                AverageGradePercent = graded.Count > 0 ? graded.Average(f => f.AwardedGradePercent) : 0,
                AverageLandingQuality = completed.Count > 0 ? completed.Average(f => f.LandingQualityBonus) : 0,
                FlightStreak = DayStreak(completed),
            };
            // Max throws on an empty sequence, hence the guard. The minutes are truncated, so 5999
            // s gives 99.
            stats.LongestFlightSeconds = completed.Count > 0 ? (long)completed.Max(FlownSeconds) : 0;
            stats.LongestFlightMinutes = (int)(stats.LongestFlightSeconds / 60);

            // The detected title wins over AircraftType. A provider family is kept only with a
            // detected title, and it is taken from the group's first flight. On equal counts the
            // group seen first wins, because OrderByDescending is stable.
            var favorite = completed
                .Select(f => (Title: string.IsNullOrWhiteSpace(f.DetectedAircraftTitle) ? f.AircraftType : f.DetectedAircraftTitle,
                    Family: string.IsNullOrWhiteSpace(f.DetectedAircraftTitle) ? string.Empty : f.DetectedAircraftProviderFamily))
                .Where(a => !string.IsNullOrWhiteSpace(a.Title))
                .GroupBy(a => a.Title, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();
            stats.FavoriteAircraft = favorite?.Key ?? string.Empty;
            stats.FavoriteAircraftProviderFamily = favorite?.First().Family ?? string.Empty;
            stats.MostFlownRoute = completed
                .GroupBy(f => f.RouteDisplay, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault()?.Key ?? string.Empty;
            return Task.FromResult(stats);
        }

        /// <summary>
        /// Observed active seconds win when positive. Otherwise ActualDuration is used, floored at
        /// 0, and a missing duration counts as 0.
        /// </summary>
        private static double FlownSeconds(Flight flight) =>
            flight.ObservedActiveFlightSeconds > 0
                ? flight.ObservedActiveFlightSeconds
                : Math.Max(0, flight.ActualDuration?.TotalSeconds ?? 0);

        // Consecutive days with a completed flight, ending today or yesterday.
        private static int DayStreak(IEnumerable<Flight> completed)
        {
            // Days use the local calendar date of arrival. The streak stays alive through a day
            // with no flight yet: flights today, yesterday and three days ago give 2.
            var days = completed
                .Where(f => f.ActualArrival.HasValue)
                .Select(f => f.ActualArrival!.Value.ToLocalTime().Date)
                .ToHashSet();
            var day = DateTime.Now.Date;
            if (!days.Contains(day)) day = day.AddDays(-1);
            var streak = 0;
            while (days.Contains(day))
            {
                streak++;
                day = day.AddDays(-1);
            }
            return streak;
        }

        public async Task<(int BonusXP, decimal BrandBonusMoney)> AwardFlightOutcomeAsync(
            string flightId, int gradingBonusXP = 0, decimal gradingBonusMoney = 0, double gradePercent = -1)
        {
            // Per-flight guard: a second call for the same flight while one is running gets (0, 0)
            // and awards nothing. Removal in finally lets a failed award be retried.
            lock (_awardLock)
            {
                if (!_awardsInProgress.Add(flightId))
                    return (0, 0m);
            }
            try
            {
                var (xp, money) = await AwardFlightRewardAsync(flightId, gradePercent, gradingBonusXP, gradingBonusMoney);
                return (xp, money);
            }
            finally
            {
                lock (_awardLock) _awardsInProgress.Remove(flightId);
            }
        }

        /// <summary>
        /// Retries the server credit of flights that were awarded locally but whose
        /// credit was not confirmed (crash, timeout or pending settlement).
        /// </summary>
        public async Task ReconcilePendingAwardsAsync(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId)) return;
            // Flights marked AuthorityRecoveryOnly are left out of this retry.
            var pending = _flights.Values
                .Where(f => f.UserId == userId && f.IsAwarded && f.RewardCreditPending && !f.AuthorityRecoveryOnly)
                .Select(f => f.Id)
                .ToList();
            if (pending.Count == 0) return;

            // The same operationId ties the Reconciling and Reconciled events. Reconciled is
            // raised even when no flight settled.
            var operationId = Guid.NewGuid();
            PendingAwardsReconciling?.Invoke(operationId, userId);
            var reconciled = new List<Flight>();
            foreach (var flightId in pending)
            {
                try
                {
                    // This may return (0, 0) if another award of the same flight is running, so
                    // the reloaded flight, not the return value, decides whether it counts as
                    // reconciled.
                    await AwardFlightOutcomeAsync(flightId);
                    var flight = await GetFlightAsync(flightId);
                    if (flight is { IsAwarded: true, RewardCreditPending: false })
                        reconciled.Add(flight);
                }
                catch (Exception ex)
                {
                    // One flight's failure is logged and skipped so the remaining flights are
                    // still tried.
                    Console.Error.WriteLine($"[Melsavio] pending award reconcile failed for {flightId}: {ex.Message}");
                }
            }
            PendingAwardsReconciled?.Invoke(operationId, reconciled);
        }

        /// <summary>
        /// Undoes a local award that the server refused because the flight is not finished,
        /// so the same leg can continue and complete later.
        /// </summary>
        public static void ReopenUnfinishedFlightState(Flight flight)
        {
            // Only Completed is moved back to InProgress; any other status is kept. Nothing is
            // persisted here; RestoreUnfinishedFlightAsync saves afterwards.
            if (flight == null) return;
            if (flight.Status == FlightStatus.Completed)
                flight.Status = FlightStatus.InProgress;
            flight.ActualArrival = null;
            flight.AwardedXP = 0;
            flight.AwardedSalary = 0m;
            flight.AwardedGradePercent = -1;
            flight.IsAwarded = false;
            flight.RewardCreditPending = false;
            flight.CareerSettlementPending = false;
            flight.CareerSettlementApplied = false;
            flight.AuthoritySettlementRequestId = string.Empty;
        }

        private async Task RestoreUnfinishedFlightAsync(Flight flight)
        {
            ReopenUnfinishedFlightState(flight);
            await UpdateFlightAsync(flight);
        }

        private async Task PersistPendingSettlementStateAsync(Flight flight, FlightSettlementPendingException pending)
        {
            // IsAwarded with RewardCreditPending is exactly what ReconcilePendingAwardsAsync
            // selects, so this flight gets retried later. Null strings from the exception are
            // stored as empty.
            flight.IsAwarded = true;
            flight.RewardCreditPending = true;
            flight.CareerSettlementPending = true;
            flight.AuthoritySettlementState = CareerAuthorityService.PendingRepairSettlementState;
            flight.AuthoritySettlementEvidenceAccepted = false;
            flight.AuthoritySettlementRepairRequired = true;
            flight.AuthoritySettlementRetryable = pending.Retryable;
            flight.AuthoritySettlementRepairAction = pending.RepairAction ?? string.Empty;
            flight.AuthoritySettlementReasonCode = pending.ReasonCode ?? string.Empty;
            flight.AuthoritySettlementFailureStage = pending.FailureStage ?? string.Empty;
            await UpdateFlightAsync(flight);
        }

        // The settlement projection kept the completing leg on the active contract
        // (ApplyTo completingContractLegs); consume it there, which marks the contract's
        // completion after its last leg, and mark the flight so it is never counted again.
        private async Task ConsumeGuestContractLegIfNeededAsync(Flight flight, string userId)
        {
            // Runs only once the credit is confirmed and only for the flight's owner. The flag is
            // set even when the user is missing or no leg was consumed, so the leg is never tried
            // again.
            if (!flight.IsGuestContractFlight || flight.IsGuestLegConsumed
                || !flight.IsAwarded || flight.RewardCreditPending || flight.UserId != userId)
                return;
            var user = await _userService.GetUserAsync(userId);
            if (user != null && user.ConsumeContractGigLeg(flight.AirlineId))
                await _userService.UpdateUserAsync(user);
            flight.IsGuestLegConsumed = true;
            await UpdateFlightAsync(flight);
        }

        private async Task TrySettleCareerProgressAsync(Flight flight, string userId)
        {
            // The flags are flipped before saving and restored in memory if the save throws. The
            // next call then still sees the settlement as pending. The error is logged, not
            // rethrown.
            if (!flight.CareerSettlementPending || !flight.IsAwarded || flight.RewardCreditPending
                || flight.UserId != userId || CareerAuthorityService.IsPendingSettlement(flight))
                return;
            flight.CareerSettlementPending = false;
            flight.CareerSettlementApplied = true;
            try
            {
                await UpdateFlightAsync(flight);
            }
            catch (Exception ex)
            {
                flight.CareerSettlementPending = true;
                flight.CareerSettlementApplied = false;
                Console.Error.WriteLine($"[Melsavio] career settlement for {flight.Id} not saved: {ex.Message}");
            }
        }
    }
}
