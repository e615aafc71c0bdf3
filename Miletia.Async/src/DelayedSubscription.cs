/*
 * Adds the callback layer on top of the throttle in DelayedSubscriptionBase. The non-generic form
 * only signals that something changed and runs a parameterless callback. The generic form stores
 * the event args of each call and overwrites any not yet sent, so when a delay window ends only
 * the latest args reach the callback. TryToNotify decides when OnNotify runs.
 */
using System;
using Miletia.Async.EventArgs;

namespace Miletia.Async
{
    internal abstract class DelayedSubscription : DelayedSubscriptionBase, ISubscription
    {
        /// <summary>
        /// Callback function
        /// </summary>
        public Action Callback { get; set; }

        protected DelayedSubscription(AsyncEventType type) : base(type)
        {
        }

        public void Notify()
        {
            TryToNotify();
        }

        protected override void OnNotify()
        {
            Callback();
        }
    }

    internal abstract class DelayedSubscription<T> : DelayedSubscriptionBase, ISubscription<T> where T: AsyncEventArgs
    {
        private readonly object _eventArgsLocker = new object();

        /// <summary>
        /// Args waiting to be sent; null means nothing is pending.
        /// </summary>
        private T _eventArgs;

        /// <summary>
        /// Callback function
        /// </summary>
        public Action<T> Callback { get; set; }

        protected DelayedSubscription(AsyncEventType type) : base(type)
        {
        }

        public void Notify(T eventArgs)
        {
            lock (_eventArgsLocker)
            {
                // Example: Notify(a) followed by Notify(b) inside one window delivers only b.
                _eventArgs = eventArgs;
            }
            TryToNotify();
        }

        protected override void OnNotify()
        {
            lock (_eventArgsLocker)
            {
                if (_eventArgs == null)
                {
                    return;
                }

                // Runs while _eventArgsLocker is held, so a concurrent Notify waits until the
                // callback returns before it replaces the args.
                Callback(_eventArgs);

                // Values must be nulled after sending notification to the JS client
                _eventArgs = null;
            }
        }

        protected virtual string Key => $"{Type}";

        public override string ToString()
        {
            return Key + " [" + SessionId + "]";
        }
    }
}
