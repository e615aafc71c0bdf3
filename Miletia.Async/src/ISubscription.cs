/*
 * Subscriptions with a callback: one form for events without a payload, and one typed by payload.
 * Because T is contravariant, an ISubscription<AsyncEventArgs> also serves as
 * ISubscription<DeviceStatusEventArgs>.
 */
using Miletia.Async.EventArgs;
using System;

namespace Miletia.Async
{
    internal interface ISubscription : IAsyncSubscription
    {
        new Action Callback { get; }

        void Notify();
    }

    internal interface ISubscription<in T> : IAsyncSubscription where T : AsyncEventArgs
    {
        new Action<T> Callback { get; }

        void Notify(T eventArgs);
    }
}
