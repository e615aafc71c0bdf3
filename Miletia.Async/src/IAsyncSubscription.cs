/*
 * Common contract for an event subscription, tied to one session and one event type, and released
 * through Dispose.
 */
using Miletia.Async.EventArgs;
using System;

namespace Miletia.Async
{
    internal interface IAsyncSubscription : IDisposable
    {
        String SessionId { get; }

        AsyncEventType Type { get; }

        Boolean Equals<T>(T other) where T : IAsyncSubscription;
    }
}
