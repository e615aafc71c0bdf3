/*
 * A device status subscription, delivered immediately without throttling and tied to one device.
 * Equality adds DeviceIdentifier to type and session, so one session can hold subscriptions for
 * several devices. Check lets AsyncRequestEngine.Subscribe reject devices that DaoAgent.Exists
 * does not find.
 */
using System;
using Miletia.Async.EventArgs;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;

namespace Miletia.Async
{
    internal class DeviceStatusSubscription : InstantSubscription<DeviceStatusEventArgs>, IEntitySubscription
    {
        #region Public members

        public Guid DeviceIdentifier { get; set; }

        protected override string Key => $"{base.Key}:{DeviceIdentifier}";

        #endregion

        #region Ctor

        public DeviceStatusSubscription() : base(AsyncEventType.DeviceStatus)
        {
        }

        #endregion

        #region Public members

        public override bool Equals<TU>(TU other)
        {
            var subscription = other as DeviceStatusSubscription;
            return subscription != null
                   && Type == subscription.Type
                   && SessionId == subscription.SessionId
                   && DeviceIdentifier == subscription.DeviceIdentifier;
        }

        public bool Check()
        {
            using (var ctx = DaoContext.Create(true))
            {
                try
                {
                    ctx.Transaction.Begin(false);
                    return ctx.Create<DaoAgent>().Exists(DeviceIdentifier);
                }
                finally
                {
                    // Runs even when Exists throws, so the DAO session is closed on every path.
                    ctx.Transaction.CloseSession();
                }
            }
        }

        #endregion
    }
}
