using Miletia.Async.EventArgs;
using Miletia.Dao;
using Miletia.Dao.Filter;
using Miletia.Dao.Repository.Devices;
using Miletia.Manager.Common.Dao.Filter;

namespace Miletia.Async
{
    /// <summary>
    /// Delayed subscription with no event args type and no entity id, so one entry is kept per base
    /// match.
    /// </summary>
    internal class DevicesListSubscription : DelayedSubscription
    {
        /// <summary>
        /// DevicesListSubscription ctor.
        /// </summary>
        public DevicesListSubscription()
            : base(AsyncEventType.DevicesList)
        {
        }
    }
}
