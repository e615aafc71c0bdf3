using System;
using System.Collections.Generic;

namespace Miletia.Async.Events
{
    /// <summary>
    /// The instant events, one instance per event type.
    /// </summary>
    public static class EventManager
    {
        public static readonly Dictionary<AsyncEventType, AsyncEventInstant> Events = new Dictionary<AsyncEventType, AsyncEventInstant>();

        public static void AddInstantEvent(AsyncEventType type, Type eventType)
        {
            lock (Events)
            {
                if (!Events.ContainsKey(type))
                {
                    Events[type] = (AsyncEventInstant)Activator.CreateInstance(eventType);
                }
            }
        }
    }
}
