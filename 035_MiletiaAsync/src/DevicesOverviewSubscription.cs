using Miletia.Async.EventArgs;
using Miletia.Dao;
using Miletia.Dao.Filter;
using Miletia.Dao.Repository.Devices;
using Miletia.Manager.Common.Dao.Filter;

namespace Miletia.Async
{
    /// <summary>
    /// Delayed subscription with no event args type and no entity id, so Equals and Key come from
    /// the base class.
    /// </summary>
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
