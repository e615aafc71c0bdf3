/*
 * Delayed subscription for patch management events on one group, identified by the integer
 * GroupId. The id is part of the Key and the Equals test, so one session can keep separate
 * subscriptions per group. Check looks the group up through DaoGroupManual in its own DAO context
 * and session.
 */
using System;
using Newtonsoft.Json.Linq;
using Miletia.Async.EventArgs;
using Miletia.Dao;
using Miletia.Dao.Repository.Groups;

namespace Miletia.Async
{
    /// <summary>
    /// PatchManagement (Group) - subscription class
    /// </summary>
    internal class PatchManagementGroupSubscription : DelayedSubscription<PatchManagementGroupEventArgs>, IEntitySubscription
    {
        public int GroupId { get; set; }
        /// <summary>
        /// For example, GroupId 42 yields "baseKey:42", giving each group its own key.
        /// </summary>
        protected override string Key { get { return String.Format("{0}:{1}", base.Key, GroupId); } }

        public PatchManagementGroupSubscription()
            : base(AsyncEventType.PatchManagementGroup)
        {
        }

        public override bool Equals<TU>(TU other)
        {
            var otherst = other as PatchManagementGroupSubscription;

            // Requires the same class, type, session id and group id; a null or other-class
            // argument gives false.
            return otherst != null
                && Type == otherst.Type
                && SessionId == otherst.SessionId
                && GroupId == otherst.GroupId;
        }

        public bool Check()
        {
            using (DaoContext daoContext = DaoContext.Create(true))
            {
                try
                {
                    // The lookup runs inside the opened transaction, and finally closes the
                    // session even if Exists throws. The exception still propagates.
                    daoContext.Transaction.Begin();

                    var _DaoAgent = daoContext.Create<DaoGroupManual>();
                    return _DaoAgent.Exists(GroupId);
                }
                finally
                {
                    daoContext.Transaction.CloseSession();
                }
            }
        }
    }
}
