/*
 * Declares the client contract for a career service that holds server-side state for user sync,
 * flight start, rosters, telemetry, settlement, airline applications and offers, balance and XP
 * changes, logbook and leaderboard reads, world events, flight recovery and cosmetics. Most async
 * members return a nullable result, so callers must handle null as an outcome. Many calls carry a
 * requestId or operationId string that is passed along with the request. Every member from
 * CheckRecruitingOffersAsync onward has a default body returning an empty list, false, null or a
 * completed task, so an implementation that does not override them reports no data instead of
 * failing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface ICareerAuthorityService
{
    bool IsConfigured { get; }
    event EventHandler<FlightStartGroundRejectedEventArgs>? FreshFlightStartRejected;
    Task<CareerAuthorityState?> SynchronizeAsync(User local, CancellationToken ct = default);
    Task<bool> RegisterFlightStartAsync(Flight flight, CancellationToken ct = default);
    Task<CareerAuthorityRosterResult?> CommitRosterAsync(Schedule schedule, string? requestId,
        CancellationToken ct = default);
    Task<CareerAuthorityRosterReadResult?> ReadRosterAsync(string userId, string contextKey,
        CancellationToken ct = default);
    Task<CareerAuthorityRosterResult?> SkipRosterFlightAsync(Schedule schedule, Flight flight,
        string? requestId, CancellationToken ct = default);
    Task<bool> RestartFlightAsync(Flight flight, string? requestId, CancellationToken ct = default);
    Task<bool> AbandonFlightAsync(Flight flight, string? requestId, CancellationToken ct = default);
    /// <summary>
    /// The only telemetry member that is synchronous and returns nothing, so callers have no result
    /// to await or check.
    /// </summary>
    void RecordFlightTelemetry(Flight flight, FlightData data);
    /// <summary>
    /// The client passes the XP, money, grade and active time it requests; the same result type
    /// comes back from ReadFlightSettlementStatusAsync and RequestFlightSettlementRepairAsync,
    /// which look a settlement up by user, flight and request id.
    /// </summary>
    Task<CareerAuthoritySettlementResult?> SettleFlightAsync(Flight flight, string? requestId,
        int requestedXp, decimal requestedMoney, double gradePercent, double activeSeconds,
        CancellationToken ct = default);
    Task<CareerAuthorityApplicationResult?> ApplyToAirlineAsync(User user, Airline airline,
        bool networking, string? requestId = null, CancellationToken ct = default);
    Task<CareerAuthorityState?> AcceptOfferAsync(string userId, string offerId,
        CancellationToken ct = default);
    Task<CareerAuthorityState?> DeclineOfferAsync(string userId, string offerId,
        CancellationToken ct = default);
    Task<CareerAuthorityState?> SetRecruitingOperationPreferenceAsync(string userId,
        string? preference, CancellationToken ct = default);
    Task<CareerAuthorityState?> MutateBalanceAsync(string userId, decimal delta,
        string reason, string operationId, CancellationToken ct = default);
    Task<CareerAuthorityState?> ActivateXpBoostAsync(string userId, int days,
        string operationId, CancellationToken ct = default);
    Task<CareerAuthorityDevResult?> DevMutateAsync(string userId, string action,
        string operationId, string? airlineId = null, CancellationToken ct = default);
    Task<CareerAuthorityLogbookPage?> GetLogbookPageAsync(string userId, int pageSize = 50,
        string? cursor = null, CancellationToken ct = default);
    /// <summary>
    /// The default limit must be a compile-time constant, so
    /// CareerAuthorityService.LeaderboardMaximumPilots has to stay a const.
    /// </summary>
    Task<CareerAuthorityLeaderboard?> GetLeaderboardAsync(string userId, int limit = CareerAuthorityService.LeaderboardMaximumPilots,
        CancellationToken ct = default);
    /// <summary>
    /// Default yields an empty collection, not null.
    /// </summary>
    Task<IReadOnlyList<CareerAuthorityOffer>> CheckRecruitingOffersAsync(
        string userId, CancellationToken ct = default) => Task.FromResult(
            (IReadOnlyList<CareerAuthorityOffer>)[]);
    /// <summary>
    /// Default reports false, as if the notice was not acknowledged.
    /// </summary>
    Task<bool> AcknowledgeNoticeAsync(string userId, string noticeId, int generation = 0,
        CancellationToken ct = default) => Task.FromResult(false);
    Task<WorldEventProgram?> ReadWorldEventProgramAsync(string userId,
        CancellationToken ct = default) => Task.FromResult<WorldEventProgram?>(null);
    Task<EventRosterResult?> InsertWorldEventAsync(Schedule schedule, string eventId,
        EventRosterPosition position, string? requestId, CancellationToken ct = default) =>
        Task.FromResult<EventRosterResult?>(null);
    Task<EventRosterResult?> AppendCustomFlightAsync(Schedule schedule, Flight flight,
        string? requestId, CancellationToken ct = default) =>
        Task.FromResult<EventRosterResult?>(null);

    Task<CareerAuthorityActiveFlightReadResult?> ReadActiveFlightAsync(string userId,
        CancellationToken ct = default)
        => Task.FromResult<CareerAuthorityActiveFlightReadResult?>(null);
    /// <summary>
    /// These defaults complete at once without doing anything, so callers can await them
    /// unconditionally.
    /// </summary>
    Task DiscardRejectedFlightStartTelemetryAsync(string userId, string flightAttemptId,
        string telemetryGeneration, CancellationToken ct = default)
        => Task.CompletedTask;
    Task QuarantineExpiredFlightTelemetryAsync(string userId, string flightAttemptId,
        string telemetryGeneration, CancellationToken ct = default)
        => Task.CompletedTask;
    /// <summary>
    /// Under the defaults, the synchronous queries below answer null, false or an empty path, which
    /// callers cannot tell apart from a real negative.
    /// </summary>
    AuthoritativeLiveGrade? GetLiveGrade(Flight flight) => null;
    bool HasTakeoffResumeEvidence(Flight flight) => false;
    bool HasRecordedArrivalLanding(Flight flight) => false;
    bool HasOnlyGroundTelemetry(Flight flight) => false;
    IReadOnlyList<FlightPathPoint> GetSavedFlightPath(Flight flight) => [];
    Task<FlightRecoveryPreview?> ReadFlightRecoveryAsync(Flight flight,
        CancellationToken ct = default) => Task.FromResult<FlightRecoveryPreview?>(null);
    /// <summary>
    /// Takes a preview of the type ReadFlightRecoveryAsync returns, together with the live
    /// position; the default does nothing.
    /// </summary>
    Task PrepareFlightResumeAsync(Flight flight, FlightRecoveryPreview preview,
        FlightData livePosition, CancellationToken ct = default) => Task.CompletedTask;
    Task<CareerAuthoritySettlementResult?> ReadFlightSettlementStatusAsync(string userId,
        string flightId, string requestId, CancellationToken ct = default)
        => Task.FromResult<CareerAuthoritySettlementResult?>(null);
    Task<CareerAuthoritySettlementResult?> RequestFlightSettlementRepairAsync(string userId,
        string flightId, string requestId, CancellationToken ct = default)
        => Task.FromResult<CareerAuthoritySettlementResult?>(null);
    /// <summary>
    /// legacyOwnedCosmeticIds is optional and defaults to null.
    /// </summary>
    Task<CareerAuthorityCosmeticPurchaseResult?> PurchaseCosmeticAsync(string userId,
        string cosmeticId, string requestId,
        IReadOnlyCollection<string>? legacyOwnedCosmeticIds = null,
        CancellationToken ct = default)
        => Task.FromResult<CareerAuthorityCosmeticPurchaseResult?>(null);
    Task<CareerAuthorityLeaderboardProfile?> GetLeaderboardProfileAsync(string userId,
        string username, CancellationToken ct = default)
        => Task.FromResult<CareerAuthorityLeaderboardProfile?>(null);
}
