/*
 * Declares the contract for flight scheduling, lifecycle, completion and reward operations, plus
 * the value types passed through it. Lifecycle-changing calls carry an owner token and sometimes
 * an expected revision. A completion is tracked by a receipt with methods to register, seal with
 * an award snapshot, check, cancel and consume it. Several members have default bodies, so an
 * implementation that omits them gets a no-op, a delegation, a null result or a
 * NotSupportedException.
 */
using Melsavio.Models;
using Melsavio.Services;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace Melsavio.Services
{
    /// <summary>
    /// Identifies one completion by flight, user, lifecycle owner token and lifecycle revision; the
    /// same token and revision pair appears in the restart and reset calls below.
    /// </summary>
    public readonly record struct FlightCompletionReceipt(
        string ReceiptId,
        string FlightId,
        string UserId,
        string LifecycleOwnerToken,
        long LifecycleRevision)
    {
        /// <summary>
        /// A default receipt has null strings and revision 0, so it reports false, and a revision
        /// of 0 or below invalidates an otherwise filled receipt.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(ReceiptId) &&
            !string.IsNullOrWhiteSpace(FlightId) &&
            !string.IsNullOrWhiteSpace(UserId) &&
            !string.IsNullOrWhiteSpace(LifecycleOwnerToken) &&
            LifecycleRevision > 0;
    }

    /// <summary>
    /// Mutable award record handed to TrySealFlightCompletionReceipt; its string members start as
    /// empty strings rather than null.
    /// </summary>
    public sealed class FlightCompletionAwardSnapshot
    {
        public int FinalXp { get; set; }
        public decimal FinalMoney { get; set; }
        public double GradePercent { get; set; }
        public FlightFailureTier FailureTier { get; set; }
        public bool WasAssisted { get; set; }
        public bool WasTimeAccelerated { get; set; }
        public bool WasPaused { get; set; }
        public bool WasDiversion { get; set; }
        public double ObservedActiveFlightSeconds { get; set; }
        public double ObservedRouteCoverage { get; set; }
        public double RewardFactor { get; set; }
        public int AircraftMatchSamples { get; set; }
        public int AircraftMatchExactSamples { get; set; }
        public int AircraftMatchFamilySamples { get; set; }
        public int AircraftMatchXpBonus { get; set; }
        public decimal AircraftMatchMoneyBonus { get; set; }
        public string AircraftMatchTier { get; set; } = string.Empty;
        public string RecordedFlightQuote { get; set; } = string.Empty;
    }
    /// <summary>
    /// Public interface for flight operations
    /// </summary>
    public interface IFlightService
    {
        Task<Schedule?> GetCurrentScheduleAsync(string userId);
        Task<Schedule?> GenerateScheduleAsync(string userId, string airlineId);
        Task<Flight?> GetFlightAsync(string flightId);
        Task<Flight?> UpdateFlightAsync(Flight flight);
        Task SetActiveFlightAsync(string userId, string flightId, string? lifecycleOwnerToken = null);
        Task<Flight?> GetActiveFlightAsync(string userId);
        Task StartFlightAsync(string flightId, string? lifecycleOwnerToken = null);
        /// <summary>
        /// Takes the expected owner token and revision rather than a receipt, so callers must pass
        /// the values obtained from a lifecycle claim.
        /// </summary>
        Task<bool> RestartFlightAsync(string flightId, string expectedLifecycleOwnerToken, long expectedLifecycleRevision);
        Task<long?> ClaimFlightLifecycleAsync(string userId, string flightId, string lifecycleOwnerToken);
        Task<bool> PrepareFlightLifecycleClaimAsync(string userId, string flightId);
        /// <summary>
        /// Synchronous, unlike the claim and prepare calls beside it, and returns a nullable
        /// revision; it takes the same user and flight ids as PrepareFlightLifecycleClaimAsync.
        /// </summary>
        long? TryCommitPreparedFlightLifecycleClaim(string userId, string flightId, string lifecycleOwnerToken);
        Task CompleteFlightAsync(string flightId, LandingQuality? landingQuality = null);
        Task CancelFlightAsync(string flightId, bool authorityAlreadyAbandoned = false);
        Task<bool> ResetFlightToScheduledAsync(string flightId, string expectedLifecycleOwnerToken, long expectedLifecycleRevision);
        FlightCompletionReceipt TryRegisterFlightCompletionReceipt(string userId, string flightId, string lifecycleOwnerToken, long lifecycleRevision);
        bool TrySealFlightCompletionReceipt(FlightCompletionReceipt receipt, FlightCompletionAwardSnapshot snapshot);
        bool IsFlightCompletionReceiptSealed(FlightCompletionReceipt receipt);
        void CancelUnsealedFlightCompletionReceipt(FlightCompletionReceipt receipt);
        /// <summary>
        /// Returns the same (BonusXP, BrandBonusMoney) tuple shape as AwardFlightOutcomeAsync.
        /// </summary>
        Task<(int BonusXP, decimal BrandBonusMoney)> ConsumeFlightCompletionReceiptAsync(FlightCompletionReceipt receipt);
        Task<List<Flight>> GetFlightHistoryAsync(string userId, int pageSize = 50, int page = 0);
        Task<FlightStatistics> GetFlightStatisticsAsync(string userId);
        Task<Schedule?> SaveRosterAsync(string userId, List<Flight> flights, string duration, string type, int numberOfLegs);
        Task<Schedule?> CreateTestFlightAsync(string userId);

        Task SeedFlightsAsync(IReadOnlyList<Flight> flights);

        Task<int> MergeMissingFlightsAsync(IReadOnlyList<Flight> flights);

        Task<List<Flight>> GetCompletedFlightsAsync(string userId);

        Task<(int BonusXP, decimal BrandBonusMoney)> AwardFlightOutcomeAsync(string flightId, int gradingBonusXP, decimal gradingBonusMoney, double gradePercent = -1);

        Task ReconcilePendingAwardsAsync(string userId);
        /// <summary>
        /// The default add and remove accessors are empty, so subscriptions are discarded unless
        /// the implementing class declares its own event.
        /// </summary>
        event Action<Guid, string>? PendingAwardsReconciling { add { } remove { } }
        event Action<Guid, IReadOnlyList<Flight>>? PendingAwardsReconciled { add { } remove { } }
        /// <summary>
        /// The default body does nothing and completes at once.
        /// </summary>
        Task ResetRostersAfterJobChangeAsync(User user) => Task.CompletedTask;
        /// <summary>
        /// By default recovery is just GetActiveFlightAsync, with no extra recovery step.
        /// </summary>
        Task<Flight?> RecoverActiveFlightAsync(string userId) => GetActiveFlightAsync(userId);
        Task<bool> ReleaseRecoveryOnlyActiveFlightAsync(string userId, string localFlightId) => Task.FromResult(false);
        /// <summary>
        /// The default ignores every argument and yields a null schedule.
        /// </summary>
        Task<Schedule?> HandleFreshStartGroundRejectionAsync(
            string userId,
            string flightId,
            string flightAttemptId,
            string telemetryGeneration,
            bool completionOwnsCleanup = false) => Task.FromResult<Schedule?>(null);
        /// <summary>
        /// Without an override, this and InsertWorldEventFlightAsync throw NotSupportedException
        /// instead of returning null, so callers must be ready for the exception.
        /// </summary>
        Task<Schedule?> AppendCustomFlightAsync(string userId, Flight flight, string requestId)
            => throw new NotSupportedException("Custom-flight queueing is not available.");
        Task<EventRosterResult?> InsertWorldEventFlightAsync(string userId, Flight flight, EventRosterPosition position)
            => throw new NotSupportedException("Event roster flights are not available.");
    }

    /// <summary>
    /// Flight statistics summary
    /// </summary>
    public class FlightStatistics
    {
        public int TotalFlights { get; set; }
        public int CompletedFlights { get; set; }
        public TimeSpan TotalFlightTime { get; set; }
        public decimal TotalEarnings { get; set; }
        public int TotalXP { get; set; }
        public double OnTimePercentage { get; set; }
        public int GradedFlights { get; set; }
        public double AverageGradePercent { get; set; }
        public double AverageLandingQuality { get; set; }
        public int FlightStreak { get; set; }
        /// <summary>
        /// Both a minute and a second figure are exposed for the longest flight; the string members
        /// default to empty.
        /// </summary>
        public int LongestFlightMinutes { get; set; }
        public long LongestFlightSeconds { get; set; }
        public string FavoriteAircraft { get; set; } = string.Empty;
        public string FavoriteAircraftProviderFamily { get; set; } = string.Empty;
        public string MostFlownRoute { get; set; } = string.Empty;
    }
}
