/*
 * Reads stored Pub/Sub notifications in id order, handing back one unskipped item at a time for
 * processing.
 */
using System.Linq;
using NHibernate.Criterion;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.Dao;
using Miletia.Dao.Repository;
using Miletia.Dao.Utils;

namespace Miletia.AndroidDevicesManagement.Dao.Repository
{
    public class DaoAndroidPubSubNotification
        : DaoBase<AndroidPubSubNotificationPoco, int>
    {
        public DaoAndroidPubSubNotification(DaoTransaction transaction)
            : base(transaction)
        {
        }

        public AndroidPubSubNotificationPoco GetNextItem()
        {
            AndroidPubSubNotificationPoco item = null;
            // The query filters on Skip = false, sorts by id ascending and limits to one row, so
            // it yields the lowest-id pending item. UniqueResult returns null when none remain.
            return QueryUtils.CreateCriteria(session, () => item).Add(Restrictions.Eq(Projections.Property(() => item.Skip), false))
                .SetMaxResults(1)
                .AddOrder(Order.Asc(Projections.Id()))
                .UniqueResult<AndroidPubSubNotificationPoco>();
        }
    }
}
