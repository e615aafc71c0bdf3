/*
 * Delivers each event straight to the callback on the caller's thread, with no delay or merging of
 * events. Key feeds ToString, and derived classes extend it; DeviceStatusSubscription, for
 * example, appends its device id.
 */
using System;
using Miletia.Async.EventArgs;

namespace Miletia.Async
{
    internal abstract class InstantSubscription<T> : SubscriptionBase, ISubscription<T> where T : AsyncEventArgs
    {
        /// <summary>
        /// Callback function
        /// </summary>
        public Action<T> Callback { get; set; }

        protected InstantSubscription(AsyncEventType type) : base(type)
        {
        }

        public void Notify(T eventArgs)
        {
            Callback(eventArgs);
        }
        
        protected virtual string Key => $"{Type}";

        public override string ToString()
        {
            return Key + " [" + SessionId + "]";
        }
    }
}
