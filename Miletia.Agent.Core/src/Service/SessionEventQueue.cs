/*
 * Holds session callbacks in FIFO order and runs them only after SetReady, on whichever caller
 * thread starts a drain. _draining lets one thread run events at a time while other threads only
 * add to the queue. _generation lets Reset discard pending events and cut off a drain already in
 * progress.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Agent.Core.Service
{
    /// <summary>
    ///     Queues session transitions until the agent session handlers are ready.
    ///     It absorbs SCM/session-change callbacks that can run before plugin registration completes.
    /// </summary>
    internal sealed class SessionEventQueue
    {
        private readonly object _sync = new object();
        private readonly Queue<Action> _pending = new Queue<Action>();
        private readonly Action<Exception> _onError;

        private bool _ready;
        private bool _draining;
        /// <summary>
        /// Incremented by each Reset, and each drain stops as soon as its captured value no longer
        /// matches. For example, a generation-3 drain is running an event when Reset moves to 4.
        /// Its next TryDequeue sees 3 ≠ 4 and returns false without touching _draining, which now
        /// belongs to generation 4.
        /// </summary>
        private long _generation;

        internal SessionEventQueue(Action<Exception> onError)
        {
            _onError = onError;
        }

        internal void Enqueue(Action sessionEvent)
        {
            long generation;
            lock (_sync)
            {
                _pending.Enqueue(sessionEvent);
                // Captured under the same lock as the enqueue. If a Reset follows, this call's
                // Drain returns at once, and the event it added was already cleared.
                generation = _generation;
            }

            Drain(generation);
        }

        internal void SetReady()
        {
            long generation;
            lock (_sync)
            {
                _ready = true;
                generation = _generation;
            }

            Drain(generation);
        }

        internal void Reset()
        {
            lock (_sync)
            {
                _ready = false;
                _pending.Clear();
                _generation++;
                // Clears the flag so a drain in the new generation can start while an older one is
                // still finishing its current event.
                _draining = false;
            }
        }

        private void Drain(long generation)
        {
            lock (_sync)
            {
                if (generation != _generation || _draining)
                {
                    return;
                }

                // Events run outside the lock. An Enqueue made during an event sees _draining and
                // returns, and this loop then picks up its event.
                _draining = true;
            }

            try
            {
                while (TryDequeue(generation, out Action sessionEvent))
                {
                    Process(sessionEvent);
                }
            }
            catch
            {
                // Process already catches event errors, so this runs only if something else
                // throws. The flag is released only when no Reset has taken it over.
                lock (_sync)
                {
                    if (generation == _generation)
                    {
                        _draining = false;
                    }
                }

                throw;
            }
        }

        private bool TryDequeue(long generation, out Action sessionEvent)
        {
            lock (_sync)
            {
                if (generation != _generation)
                {
                    sessionEvent = null;
                    return false;
                }

                if (!_ready || _pending.Count == 0)
                {
                    // Clearing _draining in the same lock that found nothing to run means an
                    // Enqueue arriving just after sees no drain running and drains its own event.
                    _draining = false;
                    sessionEvent = null;
                    return false;
                }

                sessionEvent = _pending.Dequeue();
                return true;
            }
        }

        private void Process(Action sessionEvent)
        {
            try
            {
                sessionEvent();
            }
            catch (Exception ex)
            {
                _onError(ex);
            }
        }
    }
}
