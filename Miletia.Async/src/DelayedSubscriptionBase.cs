/*
 * Throttles notifications for each subscription. The first change is delivered at once, and a
 * one-shot timer then opens a window of AsyncSleepTime in which later changes are only flagged.
 * When the timer fires, notifications are allowed again; if a change was flagged, one notification
 * is sent and a new window starts. All state changes happen under _notifyLocker, which orders
 * caller threads and the timer thread.
 */
using System;
using System.Threading;
using Miletia.Async.EventArgs;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.Async
{
    internal abstract class DelayedSubscriptionBase : SubscriptionBase
    {
        private readonly object _notifyLocker = new object();

        /// <summary>
        /// Notifying the JS must be delayed?
        /// </summary>
        private readonly Timer _timer;

        private bool _canNotify;

        private bool _hasEventToNotify;
        
        protected abstract void OnNotify();

        protected DelayedSubscriptionBase(AsyncEventType type) : base(type)
        {
            _canNotify = true;
            _hasEventToNotify = false;
            // Created with no due time, so the timer stays idle until the first notification arms
            // it.
            _timer = new Timer(state => OnTimeElapsed());
        }

        protected void TryToNotify()
        {
            TryToNotify(false);
        }

        /// <summary>
        /// Example with a 10 s window: a change at 0 s notifies and starts the window. Changes at 2
        /// s and 5 s only set _hasEventToNotify. The timer at 10 s reopens the window, sends once
        /// and restarts. If nothing arrives before 20 s, that firing only reopens the window.
        /// </summary>
        private void TryToNotify(bool calledByTimer)
        {
            lock (_notifyLocker)
            {
                if (!_canNotify & calledByTimer)
                {
                    _canNotify = true;
                }
                else if (!calledByTimer)
                {
                    _hasEventToNotify = true;
                }
                if (_canNotify && _hasEventToNotify)
                {
                    OnNotify();

                    // A period of -1 ms turns repetition off, so each window fires the timer once.
                    _timer.Change(AsyncRequestEngine.AsyncSleepTime, TimeSpan.FromMilliseconds(-1));
                    _logger.LogDebug($"{Type}", "Start timer for delaying future notifications");
                    _canNotify = false;
                    _hasEventToNotify = false;
                }
            }
        }

        private void OnTimeElapsed()
        {
            Miletia.Common.Utils.Utils.SetThreadName($"AsyncSubscription - {Type}");
            TryToNotify(true);
        }

        public override void Dispose()
        {
            if (_timer != null)
            {
                // If dispose is called after the timer has completed execution, the timer can be re-launched.
                _timer.Change(TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
                _logger.LogDebug($"{Type}", "Disposing timer");
                _timer.Dispose();
            }
        }
    }
}
