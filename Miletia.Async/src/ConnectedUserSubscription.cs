/*
 * Instant subscription for connected-user events that is scoped to one device. DeviceIdentifier is
 * part of both the Key and the Equals test, so one session can hold separate subscriptions for
 * different devices. Check, required by IEntitySubscription, asks DaoAgent whether that device
 * exists, inside its own DAO context and session.
 */
using System;
using Newtonsoft.Json.Linq;
using Miletia.Async.EventArgs;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;

namespace Miletia.Async
{
    /// <summary>
    /// Connected user subscription.
    /// </summary>
    internal class ConnectedUserSubscription : InstantSubscription<ConnectedUserEventArgs>, IEntitySubscription
    {
        public Guid DeviceIdentifier { get; set; }
        /// <summary>
        /// The device Guid follows the base key after a colon in its default hyphenated form, so
        /// subscriptions for different devices get distinct keys.
        /// </summary>
        protected override string Key { get { return String.Format("{0}:{1}", base.Key, DeviceIdentifier); } }


        /// <summary>
        /// ConnectedUserSubscription ctor.
        /// </summary>
        public ConnectedUserSubscription()
            : base(AsyncEventType.ConnectedUser)
        {
        }

        public override bool Equals<TU>(TU other)
        {
            var otherst = other as ConnectedUserSubscription;

            // Matches only when both objects are ConnectedUserSubscription with equal type,
            // session id and device; a null or different-class argument gives false.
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
                    // The transaction is opened before the query. The finally block closes the
                    // session whether Exists returns or throws, and any exception still reaches
                    // the caller.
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
