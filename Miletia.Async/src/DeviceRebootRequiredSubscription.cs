/*
 * Instant subscription for device reboot-required events, limited to one device through
 * DeviceIdentifier. That id is appended to the Key and compared in Equals, so the same session can
 * watch several devices separately. Check queries DaoAgent in a fresh DAO context to report
 * whether the device still exists.
 */
using System;
using Miletia.Async.EventArgs;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;

namespace Miletia.Async
{
    /// <summary>
    /// Device Reboot Required - subscription class
    /// </summary>
    internal class DeviceRebootRequiredSubscription : InstantSubscription<DeviceRebootRequiredEventArgs>, IEntitySubscription
    {
        public Guid DeviceIdentifier { get; set; }
        /// <summary>
        /// The key takes the form "baseKey:deviceGuid", so each device gets its own key within the
        /// same event type.
        /// </summary>
        protected override string Key { get { return String.Format("{0}:{1}", base.Key, DeviceIdentifier); } }

        public DeviceRebootRequiredSubscription()
            : base(AsyncEventType.DeviceRebootRequired)
        {
        }

        public override bool Equals<TU>(TU other)
        {
            var otherSubscription = other as DeviceRebootRequiredSubscription;

            // True only for another DeviceRebootRequiredSubscription with the same type, session
            // id and device identifier; null or other classes give false.
            return otherSubscription != null
                && Type == otherSubscription.Type
                && SessionId == otherSubscription.SessionId
                && DeviceIdentifier == otherSubscription.DeviceIdentifier;
        }

        public bool Check()
        {
            using (DaoContext daoContext = DaoContext.Create(true))
            {
                try
                {
                    // The session is closed in the finally block even when Exists throws, and the
                    // exception is not caught here. The using block then disposes the context.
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
