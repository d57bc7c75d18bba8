/*
 * Keeps the latest grading snapshot for each flight in memory and writes it to a persisted
 * dictionary on one background loop. Readers see a publication at once, while storage catches up
 * later. Callers Claim a flight to get a Lease, then Save, Remove or Read through that lease. Each
 * publication takes the next value of a shared revision counter and wakes the worker. The worker
 * writes outside the lock, then completes a replaceable signal that FlushAsync waits on, and _gate
 * guards all shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio.Services;

/// <summary>Gives one persisted dictionary a strict in-memory publication order.</summary>
internal sealed class OrderedGradingPersistence
{
    /// <summary>
    /// A lease is valid only while both its generation and its owner still match the entry; a later
    /// Claim or a removal makes it stale.
    /// </summary>
    internal readonly record struct Lease(string FlightId, string Generation, long Owner);

    /// <summary>
    /// Only flights that are not already pending count toward this limit, so republishing a pending
    /// flight does not add to it.
    /// </summary>
    internal const int MaximumPendingFlights = 32;
    private readonly IPersistedDictionary<FlightPerformanceService.GradingSnapshot> _store;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by flight id with ordinal comparison; the same key is the store key the worker writes.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Completed and replaced after each write attempt, so waiters take the current task under the
    /// lock and check again.
    /// </summary>
    private TaskCompletionSource _changed = NewSignal();
    /// <summary>
    /// Shared by all flights, so revisions order publications globally.
    /// </summary>
    private long _revision;
    private long _owner;
    private bool _running;
    private Exception? _queueError;

    /// <summary>Starts with durable records restored at application launch.</summary>
    internal OrderedGradingPersistence(IPersistedDictionary<FlightPerformanceService.GradingSnapshot> store)
    {
        _store = store;
        foreach (var item in store)
        {
            var snapshot = item.Value.Clone();
            // A stored record without a generation gets a fresh one, so leases can still match it.
            var generation = string.IsNullOrEmpty(snapshot.PersistenceGeneration)
                ? Guid.NewGuid().ToString("N")
                : snapshot.PersistenceGeneration;
            snapshot.PersistenceGeneration = generation;
            // Revision equals DurableRevision, so restored records start out not pending.
            _entries[item.Key] = new Entry
            {
                Generation = generation,
                Snapshot = snapshot,
                Revision = snapshot.PersistenceRevision,
                DurableRevision = snapshot.PersistenceRevision
            };
            // Seeds the counter above every stored revision; with stored revisions 3 and 9, the
            // next publication gets 10.
            _revision = Math.Max(_revision, snapshot.PersistenceRevision);
        }
    }

    /// <summary>Indicates publications waiting for storage.</summary>
    internal bool HasPending
    {
        get { lock (_gate) return _entries.Values.Any(IsPending); }
    }

    /// <summary>Gets the most recent persistence failure.</summary>
    internal string? Error
    {
        get
        {
            lock (_gate)
            {
                // A capacity failure is reported before any per-flight write error.
                return (_queueError
                    ?? _entries.Values.FirstOrDefault(e => e.Error != null)?.Error)?.Message;
            }
        }
    }

    /// <summary>Gets the number of pending checkpoints.</summary>
    internal int PendingCount
    {
        get { lock (_gate) return _entries.Values.Count(IsPending); }
    }

    /// <summary>Claims a flight generation for one session lifetime.</summary>
    internal Lease Claim(string flightId, bool reset, out FlightPerformanceService.GradingSnapshot? restored)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(flightId, out var entry))
                _entries[flightId] = entry = new Entry { Generation = Guid.NewGuid().ToString("N") };
            if (reset)
            {
                // A reset queues a removal, which makes the flight pending, so it is checked
                // against the limit like a publication.
                CheckCapacityLocked(entry);
                entry.Generation = Guid.NewGuid().ToString("N");
                entry.Snapshot = null;
                entry.Revision = ++_revision;
                entry.Error = null;
                entry.FailedRevision = 0;
            }
            // Raising the owner makes any earlier lease on this flight stale, even without a
            // reset.
            entry.Owner = ++_owner;
            restored = entry.Snapshot?.Clone();
            if (reset)
                StartWorkerLocked();
            return new Lease(flightId, entry.Generation, entry.Owner);
        }
    }

    /// <summary>Returns the owned publication, including an unpersisted one.</summary>
    internal FlightPerformanceService.GradingSnapshot? Read(Lease lease)
    {
        lock (_gate) return TryOwnedLocked(lease, out var entry) ? entry.Snapshot?.Clone() : null;
    }

    /// <summary>Records an owned publication and wakes the worker.</summary>
    internal bool Save(Lease lease, FlightPerformanceService.GradingSnapshot snapshot)
    {
        return Publish(lease, snapshot);
    }

    /// <summary>Records an owned removal and wakes the worker.</summary>
    internal bool Remove(Lease lease) => Publish(lease, null);

    private bool Publish(Lease lease, FlightPerformanceService.GradingSnapshot? snapshot)
    {
        lock (_gate)
        {
            // A stale lease returns false, while a capacity overflow throws.
            if (!TryOwnedLocked(lease, out var entry)) return false;
            CheckCapacityLocked(entry);
            var revision = ++_revision;
            if (snapshot != null)
            {
                // The worker writes this stamped copy, so later edits by the caller cannot change
                // what is stored.
                snapshot = snapshot.Clone();
                snapshot.PersistenceGeneration = entry.Generation;
                snapshot.PersistenceRevision = revision;
            }
            entry.Snapshot = snapshot;
            entry.Revision = revision;
            // A removal ends the session: owner 0 makes every lease stale and lets the worker drop
            // the entry once the removal is durable.
            if (snapshot == null)
                entry.Owner = 0;
            _queueError = null;
            StartWorkerLocked();
            return true;
        }
    }

    /// <summary>Returns after every currently pending publication is on disk.</summary>
    internal async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        KeyValuePair<Entry, long>[] targets;
        lock (_gate)
        {
            if (_queueError != null)
                _queueError = null;
            // Pairs each pending entry with its revision at this moment, so later publications are
            // not waited for.
            targets = _entries.Where(p => IsPending(p.Value)).Select(p => new KeyValuePair<Entry, long>(p.Value, p.Value.Revision)).ToArray();
            foreach (var target in targets)
                target.Key.FailedRevision = 0;
            StartWorkerLocked();
        }

        while (true)
        {
            Task completion;
            lock (_gate)
            {
                var pending = targets.Where(t => t.Key.DurableRevision < t.Value).ToArray();
                if (pending.Length == 0) return;
                foreach (var target in pending)
                {
                    var entry = target.Key;
                    // Throws only when the latest revision itself failed; after a failure, a newer
                    // publication still gives the worker something to write, so waiting goes on.
                    if (entry.FailedRevision >= target.Value && entry.FailedRevision == entry.Revision)
                        throw new IOException("The grading checkpoint could not be saved. Progress is still pending.", entry.Error);
                }
                // Taken under the lock because the worker swaps _changed under the same lock, so
                // no signal between the check and the wait is missed.
                completion = _changed.Task;
            }
            await completion.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private static bool IsPending(Entry entry) => entry.Revision > entry.DurableRevision;

    private bool TryOwnedLocked(Lease lease, out Entry entry)
    {
        if (lease.FlightId != null
            && _entries.TryGetValue(lease.FlightId, out var current)
            && current.Generation == lease.Generation
            && current.Owner == lease.Owner)
        {
            entry = current;
            return true;
        }
        entry = null!;
        return false;
    }

    private void CheckCapacityLocked(Entry entry)
    {
        // Example: with 32 flights pending, republishing one of them passes, but a first
        // publication on a 33rd flight sets the queue error and throws.
        if (IsPending(entry) || _entries.Values.Count(IsPending) < MaximumPendingFlights) return;
        _queueError = new IOException("Too many grading checkpoints are waiting for storage. Retry saving before starting another flight.");
        throw _queueError;
    }

    private void StartWorkerLocked()
    {
        // An entry whose current revision already failed is skipped until FlushAsync clears its
        // mark or a newer publication arrives, so a failing store does not keep the loop spinning.
        if (_running || !_entries.Values.Any(e => IsPending(e) && e.FailedRevision != e.Revision)) return;
        _running = true;
        Task.Run(WriteLoop);
    }

    private void WriteLoop()
    {
        while (true)
        {
            string path;
            long revision;
            FlightPerformanceService.GradingSnapshot? snapshot;
            lock (_gate)
            {
                // Writing the lowest revision first keeps the storage order the same as the
                // publication order across flights.
                var next = _entries.Where(p => IsPending(p.Value) && p.Value.FailedRevision != p.Value.Revision)
                                   .OrderBy(p => p.Value.Revision).FirstOrDefault();
                if (next.Value == null)
                {
                    _running = false;
                    break;
                }
                path = next.Key;
                revision = next.Value.Revision;
                // Only the reference is taken; Publish replaces Snapshot instead of changing it,
                // so the write can run outside the lock.
                snapshot = next.Value.Snapshot;
            }

            Exception? exception = null;
            try
            {
                // Storage runs without the lock so that publishers are not blocked; LastSaveFailed
                // turns a failed write into an exception.
                if (snapshot != null)
                {
                    _store[path] = snapshot;
                    if (_store.LastSaveFailed)
                        throw new IOException("The grading file could not be written.");
                }
                else if (_store.ContainsKey(path))
                {
                    _store.Remove(path);
                    if (_store.LastSaveFailed)
                        throw new IOException("The completed grading checkpoint could not be removed.");
                }
            }
            catch (Exception ex) { exception = ex; }

            lock (_gate)
            {
                var entry = _entries[path];
                if (exception == null)
                {
                    // If a newer revision arrived during the write, the entry stays pending and is
                    // picked on the next pass.
                    entry.DurableRevision = Math.Max(entry.DurableRevision, revision);
                    entry.Error = null;
                    entry.FailedRevision = 0;
                    // Drops the entry only if no claim or publication followed the removal;
                    // otherwise it stays for its new owner.
                    if (snapshot == null && entry.Revision == revision && entry.Owner == 0)
                        _entries.Remove(path);
                }
                else
                {
                    entry.Error = exception;
                    // Records the failed revision so the loop leaves this entry out until a retry.
                    entry.FailedRevision = revision;
                }
                // The signal is swapped before it completes, so a waiter that wakes here and loops
                // waits on the new one.
                var completed = _changed;
                _changed = NewSignal();
                completed.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Continuations run asynchronously, so code resumed in FlushAsync does not run inline on the
    /// worker while it holds _gate.
    /// </summary>
    private static TaskCompletionSource NewSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private sealed class Entry
    {
        public string Generation = "";
        public long Owner;
        public FlightPerformanceService.GradingSnapshot? Snapshot;
        /// <summary>
        /// Latest published revision; the entry is pending while this exceeds DurableRevision.
        /// </summary>
        public long Revision;
        public long DurableRevision;
        /// <summary>
        /// Revision of the last failed write, or 0 when there is none.
        /// </summary>
        public long FailedRevision;
        public Exception? Error;
    }
}
