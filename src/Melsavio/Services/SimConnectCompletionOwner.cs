/*
 * Runs posted actions one at a time, in posting order, on one background thread that starts lazily
 * on the first post or on completion. TryPost and Complete enqueue under a single lock and pulse
 * the waiting worker. Complete refuses any later posts and queues the cleanup behind all accepted
 * work, then the worker drains the queue and exits. A coalescing key rejects a new post while an
 * earlier one with that key is queued or running. Exceptions go to the error callback, and any
 * exception that callback throws is swallowed.
 */
namespace Melsavio.Services;

/// <summary>
/// Serializes a sim adapter's operations on one dedicated background thread, with optional
/// coalescing keys and a final cleanup step that runs after all accepted work.
/// </summary>
internal sealed class SimConnectOperationOwner
{
    private readonly Action<Exception> _onError;
    private readonly object _gate = new();
    private readonly Queue<(Action action, object? key, Action? afterCompletion)> _pending = new();
    /// <summary>
    /// Keys of queued or running operations; each is removed before afterCompletion runs, so
    /// afterCompletion can post the same key again.
    /// </summary>
    private readonly HashSet<object> _keys = new();
    private Thread? _thread;
    private bool _completed;

    internal SimConnectOperationOwner(Action<Exception> onError)
    {
        _onError = onError;
    }

    /// <summary>
    /// False until the worker thread exists.
    /// </summary>
    internal bool CheckAccess => Thread.CurrentThread == _thread;
    internal int PendingCount { get { lock (_gate) return _pending.Count; } }

    internal bool TryPost(Action action, object? coalescingKey = null, Action? afterCompletion = null)
    {
        lock (_gate)
        {
            if (_completed || (coalescingKey is not null && !_keys.Add(coalescingKey))) return false;
            _pending.Enqueue((action, coalescingKey, afterCompletion));
            StartThreadIfNeeded();
            Monitor.Pulse(_gate);
            return true;
        }
    }

    /// <summary>Adds native cleanup after already-accepted adapter work, then terminates this actor.</summary>
    internal void Complete(Action finalCleanup)
    {
        lock (_gate)
        {
            if (_completed) return;
            _completed = true;
            _pending.Enqueue((finalCleanup, null, null));
            StartThreadIfNeeded();
            Monitor.Pulse(_gate);
        }
    }

    private void StartThreadIfNeeded()
    {
        if (_thread is not null) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "Melsavio SimConnect" };
        _thread.Start();
    }

    private void Run()
    {
        while (true)
        {
            (Action action, object? key, Action? afterCompletion) operation;
            lock (_gate)
            {
                while (_pending.Count == 0 && !_completed) Monitor.Wait(_gate);
                // The queue is empty here only after Complete, so the thread ends once the final
                // cleanup has run.
                if (_pending.Count == 0) break;
                operation = _pending.Dequeue();
            }
            try { operation.action(); }
            catch (Exception ex) { try { _onError(ex); } catch { } }
            finally
            {
                if (operation.key is not null)
                    lock (_gate) _keys.Remove(operation.key);
                try { operation.afterCompletion?.Invoke(); }
                catch (Exception ex) { try { _onError(ex); } catch { } }
            }
        }
    }
}
