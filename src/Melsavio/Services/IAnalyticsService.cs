/*
 * Defines the analytics calls for sessions, generic events, flights, purchases, cabin audio and
 * world events, and supplies an implementation that records nothing. The cabin audio and world
 * event calls have default bodies that return a completed task, so implementers need not define
 * them. NoOpAnalyticsService relies on those defaults and defines only the other five methods.
 */
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>
/// Product analytics for sessions, flights, purchases and other app events.
/// </summary>
public interface IAnalyticsService
{
    bool IsAvailable { get; }

    Task TrackSessionAsync(AuthUser account, User user, string currentPage, CancellationToken ct = default);

    /// <summary>
    /// Only the event name is required; user and flight default to null, and the page defaults to
    /// an empty string.
    /// </summary>
    Task TrackEventAsync(string eventName, User user = null, Flight flight = null,
        string currentPage = "", CancellationToken ct = default);

    Task TrackFlightStartedAsync(Flight flight, User user, string currentPage = "FlightMap",
        CancellationToken ct = default);

    Task TrackFlightCompletedAsync(Flight flight, User user, string currentPage = "FlightMap",
        CancellationToken ct = default);

    Task TrackPurchaseAsync(decimal amountUsd, string productId, User user = null, string currentPage = "Store",
        CancellationToken ct = default);

    /// <summary>Cabin audio settings signal; does nothing by default.</summary>
    Task TrackCabinAudioAsync(CabinAudioSettingsSnapshot settings, string signal = "settings",
        string playbackSource = "", CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// The default body ignores every argument, including the token, and finishes at once.
    /// </summary>
    Task TrackWorldEventAsync(string signal, string eventId = "", string source = "events",
        CancellationToken ct = default)
        => Task.CompletedTask;
}

/// <summary>Analytics service that records nothing.</summary>
public sealed class NoOpAnalyticsService : IAnalyticsService
{
    /// <summary>
    /// Always false, matching methods that record nothing.
    /// </summary>
    public bool IsAvailable => false;

    /// <summary>
    /// Each method returns an already completed task, so awaiting it never waits and all arguments,
    /// the cancellation token included, go unused.
    /// </summary>
    public Task TrackSessionAsync(AuthUser account, User user, string currentPage, CancellationToken ct = default)
        => Task.CompletedTask;

    public Task TrackEventAsync(string eventName, User user = null, Flight flight = null,
        string currentPage = "", CancellationToken ct = default) => Task.CompletedTask;

    public Task TrackFlightStartedAsync(Flight flight, User user, string currentPage = "FlightMap",
        CancellationToken ct = default) => Task.CompletedTask;

    public Task TrackFlightCompletedAsync(Flight flight, User user, string currentPage = "FlightMap",
        CancellationToken ct = default) => Task.CompletedTask;

    public Task TrackPurchaseAsync(decimal amountUsd, string productId, User user = null,
        string currentPage = "Store", CancellationToken ct = default) => Task.CompletedTask;
}
