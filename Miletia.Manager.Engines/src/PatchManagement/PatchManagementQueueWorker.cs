/*
 * Runs queued work on one lazily started background thread: each Signal wakes it, and it calls the
 * supplied callback until that returns false. When the callback throws, the worker reports the
 * exception, failure count and delay to the failure callback, then waits before retrying. The
 * delay is the initial delay times 2^(failures-1), capped at the maximum; with 1s and 30s that
 * gives 1s, 2s, 4s, and the sixth failure gets 30s instead of 32s. Dispose stops the loop and
 * waits for the thread, and later Signal calls do nothing.
 */
using System;
using System.Threading;

namespace Miletia.Manager.Engines.PatchManagement
{
    /// <summary>
    /// Owns the patch-management dequeue thread: a queue worker signalled on patch submission.
    /// After a failed drain pass it retries after an exponentially backed-off delay (capped).
    /// </summary>
    internal sealed class PatchManagementQueueWorker : IDisposable
    {
        private readonly Func<bool> _processNext;
        private readonly Action<Exception, int, TimeSpan> _onFailure;
        private readonly TimeSpan _initialRetryDelay;
        private readonly TimeSpan _maximumRetryDelay;

        private readonly object _gate = new object();
        private readonly AutoResetEvent _pending = new AutoResetEvent(false);
        private readonly ManualResetEvent _stopping = new ManualResetEvent(false);
        private Thread _thread;
        private bool _disposed;

        internal PatchManagementQueueWorker(
            Func<bool> processNext,
            Action<Exception, int, TimeSpan> onFailure,
            TimeSpan initialRetryDelay,
            TimeSpan maximumRetryDelay)
        {
            _processNext = processNext;
            _onFailure = onFailure;
            _initialRetryDelay = initialRetryDelay;
            _maximumRetryDelay = maximumRetryDelay;
        }

        internal void Signal()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                if (_thread == null)
                {
                    _thread = new Thread(Run) { Name = "PatchManagement_Dequeue", IsBackground = true };
                    _thread.Start();
                }

                // Setting the event inside the lock means Dispose, which marks disposal under the
                // same lock, cannot dispose it first.
                _pending.Set();
            }
        }

        private void Run()
        {
            var handles = new WaitHandle[] { _stopping, _pending };
            // WaitAny returns the lowest signalled index, so a pending stop (index 0) wins over
            // new work and ends the loop.
            while (WaitHandle.WaitAny(handles) == 1)
            {
                DrainQueue();
            }
        }

        private void DrainQueue()
        {
            var consecutiveFailures = 0;

            while (!_stopping.WaitOne(0))
            {
                try
                {
                    if (!_processNext())
                    {
                        break;
                    }

                    // A successful item resets the backoff, so the next failure starts again at
                    // the initial delay.
                    consecutiveFailures = 0;
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // The cap keeps the counter from overflowing during endless failures.
                    consecutiveFailures = Math.Min(consecutiveFailures + 1, 31);
                    var retryDelay = TimeSpan.FromMilliseconds(
                        Math.Min(_maximumRetryDelay.TotalMilliseconds, _initialRetryDelay.TotalMilliseconds * Math.Pow(2, consecutiveFailures - 1)));

                    _onFailure(ex, consecutiveFailures, retryDelay);

                    // Waiting on the stop event instead of sleeping lets Dispose end a long retry
                    // delay at once.
                    if (_stopping.WaitOne(retryDelay))
                    {
                        break;
                    }
                }
            }
        }

        public void Dispose()
        {
            Thread thread;

            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _stopping.Set();
                thread = _thread;
            }

            // The join happens outside the lock so Signal callers are not blocked, and the events
            // are disposed only after the thread has exited.
            thread?.Join();
            _pending.Dispose();
            _stopping.Dispose();
        }
    }
}
