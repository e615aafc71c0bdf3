/*
 * Delayed subscription for patch management events on a single device. DeviceIdentifier is folded
 * into the Key and compared in Equals, so subscriptions from one session for different devices
 * stay distinct. Check opens its own DAO context and asks DaoAgent whether the device exists,
 * closing the session afterwards.
 */
using System;
using Newtonsoft.Json.Linq;
using Miletia.Async.EventArgs;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;

namespace Miletia.Async
{
    /// <summary>
    /// PatchManagement (Device) - subscription class
    /// </summary>
    internal class PatchManagementDeviceSubscription : DelayedSubscription<PatchManagementDeviceEventArgs>, IEntitySubscription
    {
        public Guid DeviceIdentifier { get; set; }
        /// <summary>
        /// Produces "baseKey:deviceGuid", so each device has its own key for this event type.
        /// </summary>
        protected override string Key { get { return String.Format("{0}:{1}", base.Key, DeviceIdentifier); } }

        public PatchManagementDeviceSubscription()
            : base(AsyncEventType.PatchManagementDevice)
        {
        }

        public override bool Equals<TU>(TU other)
        {
            var otherst = other as PatchManagementDeviceSubscription;

            // Equal only to another PatchManagementDeviceSubscription with the same type, session
            // id and device; a null or different-class argument gives false.
            return otherst != null
                && Type == otherst.Type
                && SessionId == otherst.SessionId
                && DeviceIdentifier == otherst.DeviceIdentifier;
        }

        public bool Check()
        {
            using (DaoContext daoContext = DaoContext.Create(true))
            {
                try
                {
                    // The session is closed in finally whether the lookup returns or throws.
                    // Exceptions are not caught, and the context is disposed when the using block
                    // ends.
                    daoContext.Transaction.Begin();

                    var _DaoAgent = daoContext.Create<DaoAgent>();
                    return _DaoAgent.Exists(DeviceIdentifier);
                }
                finally
                {
                    daoContext.Transaction.CloseSession();
                }
            }
        }
    }
}
