/*
 * Non-generic delayed subscription bound to AsyncEventType.DevicesList by its constructor, with no
 * added state.
 */
using Miletia.Async.EventArgs;
using Miletia.Dao;

namespace Miletia.Async
{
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
