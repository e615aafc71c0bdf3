/*
 * Runs a background loop that, every sleepTime milliseconds, starts a thread for each attached
 * observer that is available and due by its Ratio against a wrapping tick counter. The observer
 * list is also the lock shared by attach, detach, manual notification and the loop. Start launches
 * the loop; Stop clears the flag, then joins, interrupts or aborts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Miletia.Engine.Pulse
{
    public abstract class PulseEngine : IPulseEngine
    {
        public const int DEFAULT_RATIO = 1;
        private const int DEFAULT_SLEEP_TIME = 5000;
        /// <summary>
        /// Observers list
        /// </summary>
        private readonly IList<IPulseObserver> observers = new List<IPulseObserver>();

        /// <summary>
        /// Wait thread status
        /// </summary>
        private bool started;
        /// <summary>
        /// Wait thread
        /// </summary>
        private Thread pulseThread;
        /// <summary>
        /// Wait Thread Name
        /// </summary>
        private string threadName;
        /// <summary>
        /// Wait time
        /// </summary>
        private int sleepTime;

        /// <summary>
        /// A null, empty or unparsable sleep string leaves timeSleep at 0, which InitializePulse
        /// maps to 5000 ms; "250" gives 250 ms.
        /// </summary>
        protected PulseEngine(string name = null, string sleep = null)
        {
            var timeSleep = 0;
            if (!string.IsNullOrEmpty(sleep))
                int.TryParse(sleep, out timeSleep);
            this.InitializePulse(name, timeSleep);
        }

        protected PulseEngine(string name = null, int sleep = DEFAULT_SLEEP_TIME)
        {
            this.InitializePulse(name, sleep);
        }

        private void InitializePulse(string name = null, int sleep = DEFAULT_SLEEP_TIME)
        {
            this.sleepTime = sleep == 0 ? DEFAULT_SLEEP_TIME : sleep;
            this.threadName = name ?? string.Format("Miletia_Pulse_{0}", Guid.NewGuid());
        }

        #region IPulseEngine Interface

        public void Attach(IPulseObserver observer)
        {
            lock (this.observers)
            {
                this.observers.Add(observer);
            }
        }

        public void Detach(IPulseObserver observer)
        {
            lock (this.observers)
            {
                this.observers.Remove(observer);
            }
        }

        /// <summary>
        /// Ticks every observer synchronously on the caller's thread, ignoring Ratio and
        /// IsAvailable and discarding Tick's result.
        /// </summary>
        public void Notify()
        {
            lock (this.observers)
            {
                foreach (var observer in observers)
                {
                    observer.Tick();
                }
            }
        }

        public void Notify(Type observerType)
        {
            lock (this.observers)
            {
                // Matches the exact runtime type, so subclasses are not found, and only the first
                // match is ticked.
                var observer = observers.FirstOrDefault(x => x.GetType() == observerType);
                if (observer != null)
                    observer.Tick();
            }
        }

        public void Start()
        {
            // Setting the flag first lets a loop still sleeping after Stop keep running instead of
            // a second thread starting.
            started = true;
            if (pulseThread == null || !pulseThread.IsAlive)
            {
                pulseThread = new Thread(Pulse) { Name = threadName };
                pulseThread.Start();
            }
        }

        public void Stop()
        {
            started = false;
            if (pulseThread != null)
            {
                // if system hangs then force thread to close
                if (!pulseThread.Join(2000))
                {
                    // Join usually times out while the loop sleeps its default 5000 ms; Interrupt
                    // wakes Thread.Sleep so the loop can re-check started and exit.
                    pulseThread.Interrupt();
                }
                if (pulseThread.IsAlive)
                    pulseThread.Abort();
            }
        }
        #endregion

        /// <summary>
        /// Takes object so it fits ParameterizedThreadStart; Thread.Start passes the observer.
        /// </summary>
        private static void Tick(object observer)
        {
            var pulseObserver = observer as IPulseObserver;
            if (pulseObserver != null)
                pulseObserver.Tick();
        }

        private void Pulse()
        {
            var tick = -1;
            while (started)
            {
                try
                {
                    // The counter runs 0 to 17280, then resets to -1 and is incremented back to 0.
                    if (tick == 17280)
                        tick = -1;
                    tick++;
                    lock (this.observers)
                    {
                        try
                        {
                            var observersCopy = new List<IPulseObserver>(observers);
                            foreach (var observer in observersCopy)
                            {
                                // Tick 0 is due for every observer; with Ratio 3 an observer fires
                                // on ticks 0, 3, 6 and so on.
                                if (tick % observer.Ratio == 0 && observer.IsAvailable)
                                {
                                    // Each due observer runs on its own thread, so a slow Tick
                                    // does not delay the sleep cycle.
                                    var thread = new Thread(Tick) { Name = "Thread_Observer" };
                                    thread.Start(observer);
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                    try
                    {
                        Thread.Sleep(this.sleepTime);
                    }
                    catch (ThreadInterruptedException) { }
                }
                catch (ThreadAbortException) { }
            }
        }
        
    }
}
