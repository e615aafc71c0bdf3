using Miletia.Async.Events;
using Miletia.Async.Tasks;
using Miletia.Async.Hubs;
using Miletia.Common.Tasks;
using System.Web;
using Miletia.Common.Entities.Config;
using Miletia.Common.XMLEntities;
using Miletia.Common.Entities;
using Miletia.Common.UserProfiles;
using Miletia.Manager.Commands;
using Miletia.Async.Events.Management;
using Miletia.Manager.Services;
using Miletia.Common.Session;

namespace Miletia.NotificationEngine.Async
{
    /// <summary>
    /// Instant event tied to NOTIFICATION_CENTER; the type passed to the base must match the one
    /// reported by AsyncTaskNotificationCenter.Type.
    /// </summary>
    public class AsyncEventNotificationCenter : AsyncEventInstant
	{
        public AsyncEventNotificationCenter()
			:base(AsyncEventType.NOTIFICATION_CENTER)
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
