/*
 * Retries a start callback on a System.Threading.Timer until it reports success or a fixed number
 * of attempts is spent. RequestStart creates the timer, or only refills the attempt budget when a
 * timer is already running. Attempt runs each try under _sync. Stop, a success or the end of the
 * budget disposes the timer.
 */
using System;
using System.Threading;

namespace Miletia.Agent.Core.Service
{
    /// <summary>
    ///     Polls the start of the notification tray while no active Windows session is available yet.
    ///     Timer-owned, bounded and with no overlapping attempt.
    /// </summary>
    internal sealed class NotificationTrayStartup
    {
        private readonly object _sync = new object();
        private readonly Func<bool> _tryStart;
        private readonly Action<Exception> _onError;
        private readonly Action _onExhausted;
        private readonly TimeSpan _interval;
        private readonly int _maxAttempts;

        private Timer _timer;
        /// <summary>
        /// Counts down from _maxAttempts, and the timer stops when it reaches zero. For example,
        /// with the service's 2 s interval and 30 attempts, the first try runs at once and the last
        /// comes about 58 s later.
        /// </summary>
        private int _attemptsRemaining;

        internal NotificationTrayStartup(
            Func<bool> tryStart,
            Action<Exception> onError,
            Action onExhausted,
            TimeSpan interval,
            int maxAttempts)
        {
            _tryStart = tryStart;
            _onError = onError;
            _onExhausted = onExhausted;
            _interval = interval;
            _maxAttempts = maxAttempts;
        }

        internal void RequestStart()
        {
            lock (_sync)
            {
                // A new request while polling gives the running timer a full budget again instead
                // of creating a second timer.
                _attemptsRemaining = _maxAttempts;

                if (_timer != null)
                {
                    return;
                }

                // This constructor passes the Timer itself as the callback state, which Attempt
                // compares with _timer.
                _timer = new Timer(Attempt);
                _timer.Change(TimeSpan.Zero, _interval);
            }
        }

        internal void Stop()
        {
            lock (_sync)
            {
                StopTimer();
            }
        }

        private void Attempt(object state)
        {
            lock (_sync)
            {
                // A callback already queued by a timer that has since been disposed sees a
                // different or null _timer and does nothing.
                if (!ReferenceEquals(state, _timer) || _timer == null)
                {
                    return;
                }

                var started = false;

                try
                {
                    started = _tryStart();
                }
                catch (Exception exception)
                {
                    // A thrown exception counts as a failed attempt.
                    _onError(exception);
                }

                _attemptsRemaining--;

                if (started || _attemptsRemaining == 0)
                {
                    StopTimer();

                    if (!started)
                    {
                        // Reached only when the budget ran out without a success. A success never
                        // calls it.
                        _onExhausted();
                    }
                }
            }
        }

        private void StopTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
