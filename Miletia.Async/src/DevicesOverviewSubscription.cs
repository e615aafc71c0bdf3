/*
 * Non-generic delayed subscription whose constructor fixes the event type to
 * AsyncEventType.DevicesOverview and which adds no further state.
 */
using Miletia.Async.EventArgs;
using Miletia.Dao;

namespace Miletia.Async
{
    internal class DevicesOverviewSubscription : DelayedSubscription
    {
        /// <summary>
        /// DevicesOverviewSubscription ctor.
        /// </summary>
        public DevicesOverviewSubscription()
            : base(AsyncEventType.DevicesOverview)
        {
        }
    }
}
