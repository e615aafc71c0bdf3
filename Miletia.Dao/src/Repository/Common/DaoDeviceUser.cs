using NHibernate.Criterion.Lambda;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Repository.Common
{
    /// <summary>
    /// Class dedicated to device users
    /// </summary>
    public class DaoDeviceUser : DaoBase<DeviceUserPoco, int>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DaoDeviceUser"/> class.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        public DaoDeviceUser(DaoTransaction transaction)
            : base(transaction, null)
        {
        }

        /// <summary>
        /// Gets the distinct device user names.
        /// </summary>
        /// <returns>IList&lt;string&gt;</returns>
        public virtual IList<string> Get()
        {
            // Grouping by Name yields each distinct name once, and the SQL sets the order. A null
            // name in the table comes back as one null entry.
            return session.QueryOver<DeviceUserPoco>()
                          .SelectList(list => list.SelectGroup(dU => dU.Name))
                          .List<string>();
        }
    }
}
