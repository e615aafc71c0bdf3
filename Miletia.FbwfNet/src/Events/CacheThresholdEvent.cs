/*
 * Bridges a named manual-reset Windows event to the CacheThreshold .NET event. The constructor
 * opens or creates the named event and calls Wait. Wait starts a background thread that blocks on
 * both the named event and a closed flag, and raises CacheThreshold once, on that thread, if the
 * named event is signalled first.
 */
using System;
using System.Threading;

namespace Miletia.FbwfNet.Events
{
    public class CacheThresholdEvent : IDisposable
    {
        private readonly EventWaitHandle eventWait;
        private readonly ManualResetEvent closedEvent = new ManualResetEvent(false);

        public event CacheThresholdEventHandler CacheThreshold;

        public int Handle { get { return eventWait.SafeWaitHandle.DangerousGetHandle().ToInt32(); } }

        public CacheThresholdEvent(string eventName)
        {
            eventWait = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
            Wait();
        }

        public void Wait()
        {
            new Thread(() =>
            {
                if (WaitHandle.WaitAny(new WaitHandle[] { eventWait, closedEvent }) == 0)
                {
                    OnCacheThreshold(EventArgs.Empty);
                }
            }) { IsBackground = true }.Start();
        }

        protected virtual void OnCacheThreshold(EventArgs e)
        {
            var handler = CacheThreshold;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// The closed flag is set first so that a pending wait returns index 1 and raises nothing.
        /// </summary>
        public void Close()
        {
            closedEvent.Set();
            eventWait.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
