/*
 * Serializes script strings through a single asynchronous pump, so the execute delegate never runs
 * two scripts at once. Enqueue adds entries under _gate and starts PumpAsync only when no pump is
 * running. PumpAsync takes the head under the same lock, awaits execute outside it, and loops
 * until the list is empty or the queue is disposed. The _pumping, _unblocking and _disposed flags
 * are shared by both paths and only change under _gate. Callbacks run outside the lock, and any
 * exception they throw is swallowed so the pump keeps going.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Melsavio.Controls;

/// <summary>
/// Runs map scripts one at a time, in publish order. Ordered scripts all run; a keyed
/// script replaces the still-pending script of the same key (only the latest state
/// matters). When more than <c>capacity</c> scripts wait, the oldest are dropped and
/// the queue reports that it is unblocking itself until it has drained.
/// </summary>
public sealed class BoundedMapScriptQueue : IDisposable
{
    private readonly object _gate = new();
    private readonly Func<string, Task> _execute;
    private readonly Action<Exception> _reportFailure;
    private readonly int _capacity;
    private readonly Action<bool> _onUnblockingChanged;
    /// <summary>
    /// A null Key marks an ordered script. A non-null key appears at most once, because Enqueue
    /// removes the earlier entry with that key before adding the new one.
    /// </summary>
    private readonly LinkedList<(string? Key, string Script)> _pending = new();
    private bool _pumping;
    private bool _unblocking;
    private bool _disposed;

    public BoundedMapScriptQueue(
        Func<string, Task> execute,
        Action<Exception> reportFailure,
        int capacity,
        Action<bool> onUnblockingChanged)
    {
        _execute = execute;
        _reportFailure = reportFailure;
        // A capacity of zero or less becomes 1, so the newest script always survives the trim
        // below.
        _capacity = Math.Max(1, capacity);
        _onUnblockingChanged = onUnblockingChanged;
    }

    public void PublishOrdered(string script) => Enqueue(null, script);

    public void PublishLatest(string key, string script) => Enqueue(key, script);

    private void Enqueue(string? key, string script)
    {
        if (string.IsNullOrEmpty(script)) return;
        var startPump = false;
        var nowUnblocking = false;
        lock (_gate)
        {
            if (_disposed) return;
            if (key != null)
            {
                for (var node = _pending.First; node != null; node = node.Next)
                {
                    if (node.Value.Key == key)
                    {
                        _pending.Remove(node);
                        break;
                    }
                }
            }
            _pending.AddLast((key, script));
            // Overflow drops entries from the head. For example, with capacity 3 and a fourth
            // script waiting, the oldest is removed. Only the first drop of a backlog sets
            // nowUnblocking.
            while (_pending.Count > _capacity)
            {
                _pending.RemoveFirst();
                if (!_unblocking)
                {
                    _unblocking = true;
                    nowUnblocking = true;
                }
            }
            // A pump that is already running picks this entry up on its next loop, so at most one
            // PumpAsync runs at a time.
            if (!_pumping)
            {
                _pumping = true;
                startPump = true;
            }
        }
        // Both the notification and the pump start happen after the lock is released.
        if (nowUnblocking) Notify(true);
        if (startPump) _ = PumpAsync();
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            string script;
            var drained = false;
            lock (_gate)
            {
                if (_disposed || _pending.Count == 0)
                {
                    _pumping = false;
                    // False is reported only if true was reported earlier. Clearing the flag lets
                    // the next overflow notify again.
                    drained = _unblocking;
                    _unblocking = false;
                    script = string.Empty;
                }
                else
                {
                    script = _pending.First!.Value.Script;
                    _pending.RemoveFirst();
                }
            }
            // An empty script is the stop signal here; Enqueue rejects empty scripts, so a real
            // script never looks like it.
            if (script.Length == 0)
            {
                if (drained) Notify(false);
                return;
            }
            try
            {
                await _execute(script);
            }
            catch (Exception ex)
            {
                // Neither a failing script nor a failing reporter stops the pump; the next pending
                // script still runs.
                try { _reportFailure(ex); } catch { }
            }
        }
    }

    private void Notify(bool unblocking)
    {
        try { _onUnblockingChanged(unblocking); } catch { }
    }

    /// <summary>
    /// A script that is already executing finishes, and the pump exits at its next check. Publishes
    /// after this call are ignored.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _pending.Clear();
        }
    }
}
