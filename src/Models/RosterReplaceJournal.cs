/*
 * Holds two plain manifest records and two per-flight gates, plus an exception for a changed
 * roster. The manifests record a roster replacement and a flight completion. Both gates key
 * pending work by flight id, ignoring case, and keep a shared lock around their dictionary. The
 * reset gate starts the reset itself, removes its entry when the reset finishes, and hands the
 * same task to every caller that arrives meanwhile. The completion gate only records a claim by
 * receipt id, and the entry stays until `Complete` is called with that same receipt. The exception
 * builds its message from the next flight when there is one.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio
{
    /// <summary>One roster replacement's reconstruction manifest.</summary>
    internal sealed class RosterReplaceJournal
    {
        /// <summary>
        /// Every member starts as an empty string or empty collection, so a manifest built without
        /// some fields still has no null members.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public Schedule NewSchedule { get; set; } = new();
        public List<string> PreviousScheduleIds { get; set; } = new();
        public List<Flight> PreviousFlights { get; set; } = new();
        public List<string> NewFlightIds { get; set; } = new();
        public List<string> RetiredFlightIds { get; set; } = new();
    }

    /// <summary>Runs at most one reset per flight id at a time and shares its result with concurrent callers.</summary>
    internal sealed class PendingFlightResetGate
    {
        /// <summary>
        /// The first caller for an id creates the task under the lock. Any caller arriving while it
        /// is pending gets that same task back, and its own `resetFactory` is never invoked.
        /// </summary>
        public Task<bool> Register(string flightId, Func<Task<bool>> resetFactory)
        {
            TaskCompletionSource<bool> completion;
            lock (_lock)
            {
                if (_pending.TryGetValue(flightId, out var existing))
                {
                    return existing;
                }

                // Continuations run asynchronously, so awaiting callers do not resume inline
                // inside `RunAsync` before its `finally` block has removed the entry.
                completion = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _pending[flightId] = completion.Task;
            }

            // The task is started after the lock is released, so the factory never runs while the
            // lock is held. `RunAsync` routes every exception into `completion`, so callers see
            // failures by awaiting the returned task.
            _ = RunAsync(flightId, resetFactory, completion);
            return completion.Task;
        }

        /// <summary>
        /// Returns at once when no reset is pending. If the pending reset faulted, the await
        /// rethrows its exception.
        /// </summary>
        public async Task WaitAsync(string flightId)
        {
            Task<bool>? pending;
            lock (_lock)
            {
                _pending.TryGetValue(flightId, out pending);
            }
            if (pending != null)
            {
                await pending;
            }
        }

        public bool IsPending(string flightId)
        {
            lock (_lock)
            {
                return _pending.ContainsKey(flightId);
            }
        }

        private async Task RunAsync(
            string flightId,
            Func<Task<bool>> resetFactory,
            TaskCompletionSource<bool> completion)
        {
            try
            {
                // The result is set before the entry is removed, so `IsPending` can still report
                // true for a moment after the task has completed.
                completion.TrySetResult(await resetFactory());
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
            finally
            {
                lock (_lock)
                {
                    // The entry is removed only if it still holds this run's task, never an entry
                    // that belongs to another run.
                    if (_pending.TryGetValue(flightId, out var current)
                        && ReferenceEquals(current, completion.Task))
                    {
                        _pending.Remove(flightId);
                    }
                }
            }
        }

        private readonly object _lock = new();
        /// <summary>
        /// Ids are compared ignoring case, so "AB12" and "ab12" share one pending reset.
        /// </summary>
        private readonly Dictionary<string, Task<bool>> _pending =
            new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Manifest of one flight completion and the lifecycle state it belongs to.</summary>
    internal sealed class FlightCompletionJournal
    {
        public string Id { get; set; } = string.Empty;
        public string FlightId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string LifecycleOwnerToken { get; set; } = string.Empty;
        public long LifecycleRevision { get; set; }
        public long CreatedAtUnixMs { get; set; }
        public bool IsSealed { get; set; }
        public Services.FlightCompletionAwardSnapshot? Award { get; set; }

        /// <summary>
        /// The receipt carries only the identity and lifecycle fields; `CreatedAtUnixMs`,
        /// `IsSealed` and `Award` are left out.
        /// </summary>
        public Services.FlightCompletionReceipt ToReceipt() =>
            new(
                Id,
                FlightId,
                UserId,
                LifecycleOwnerToken,
                LifecycleRevision);
    }

    /// <summary>
    /// Claims a flight for one receipt id until `Complete` is called with the same receipt; nothing
    /// here releases an entry automatically.
    /// </summary>
    internal sealed class PendingFlightCompletionGate
    {
        private sealed record Entry(string ReceiptId, TaskCompletionSource<bool> Completion);

        /// <summary>
        /// Returns true when the flight is newly claimed or is already held by the same receipt,
        /// compared with case sensitivity. So a retry with receipt "r1" is accepted again, while
        /// "r2" gets false for as long as "r1" holds the flight.
        /// </summary>
        public bool Register(
            string flightId,
            string receiptId)
        {
            lock (_lock)
            {
                if (_pending.TryGetValue(flightId, out var existing))
                {
                    return string.Equals(
                        existing.ReceiptId,
                        receiptId,
                        StringComparison.Ordinal);
                }

                _pending[flightId] = new Entry(
                    receiptId,
                    new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously));
                return true;
            }
        }

        /// <summary>
        /// Returns a completed task when nothing is pending. Otherwise the returned task finishes
        /// only when `Complete` is called with the matching receipt.
        /// </summary>
        public Task WaitAsync(string flightId)
        {
            lock (_lock)
            {
                return _pending.TryGetValue(flightId, out var entry)
                    ? entry.Completion.Task
                    : Task.CompletedTask;
            }
        }

        public bool IsPending(string flightId)
        {
            lock (_lock)
            {
                return _pending.ContainsKey(flightId);
            }
        }

        /// <summary>
        /// A wrong or unknown receipt does nothing and leaves any existing claim in place.
        /// </summary>
        public void Complete(
            string flightId,
            string receiptId)
        {
            TaskCompletionSource<bool>? completion = null;
            lock (_lock)
            {
                if (_pending.TryGetValue(flightId, out var entry)
                    && string.Equals(
                        entry.ReceiptId,
                        receiptId,
                        StringComparison.Ordinal))
                {
                    completion = entry.Completion;
                    _pending.Remove(flightId);
                }
            }

            // The result is set outside the lock, after the entry has already been removed, so
            // waiters that resume see the flight as no longer pending.
            completion?.TrySetResult(true);
        }

        private readonly object _lock = new();
        private readonly Dictionary<string, Entry> _pending =
            new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The server roster changed, so no flight was started; <see cref="NextFlight"/> is the
    /// current next flight, if any.
    /// </summary>
    internal sealed class FlightRosterChangedException : InvalidOperationException
    {
        /// <summary>
        /// The message depends on whether `nextFlight` is null. With a flight, it names the flight
        /// number and route so the user can review it before starting.
        /// </summary>
        public FlightRosterChangedException(Flight? nextFlight, Exception innerException) :
            base(nextFlight == null
                ? "Your server roster changed and has no startable flight right now. " +
                  "No flight was started."
                : $"Your server roster changed. The current next flight is {nextFlight.FlightNumber} " +
                  $"({nextFlight.DepartureAirport} to {nextFlight.ArrivalAirport}). Review it, then press Start.",
                innerException)
        {
            NextFlight = nextFlight;
        }

        public Flight? NextFlight { get; }
    }
}
