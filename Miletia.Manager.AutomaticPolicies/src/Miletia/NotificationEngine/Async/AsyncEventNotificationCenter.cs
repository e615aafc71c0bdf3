using Miletia.Async;
using Miletia.Async.Events;
using Miletia.Async.Tasks;
using Miletia.Async.Hubs;
using System.Web;
using Miletia.Manager.Commands;

namespace Miletia.NotificationEngine.Async
{
    /// <summary>
    /// Instant event tied to NotificationCenter; the type passed to the base must match the one
    /// reported by AsyncTaskNotificationCenter.Type.
    /// </summary>
    public class AsyncEventNotificationCenter : AsyncEventInstant
	{
        public AsyncEventNotificationCenter()
			:base(AsyncEventType.NotificationCenter)
		{}

        /// <summary>
        /// Builds a new callback on every call, so each hub gets its own callback bound to this
        /// event instance.
        /// </summary>
        public override AsyncEventInstantCallback GetCallback(AsyncRequestHub hub)
        {
            return new NotificationCenterCallback(this, hub);
        }

        /// <summary>
        /// Adds no behaviour; it exists so the session callback is created with this event type.
        /// </summary>
        private class NotificationCenterCallback : AsyncEventInstantSessionCallback
        {
            public NotificationCenterCallback(AsyncEventNotificationCenter asyncEvent, AsyncRequestHub hub)
                : base(asyncEvent, hub)
            {
            }
        }
	}
}
