using System.Collections.Generic;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Repository.Groups
{
    /// <summary>
    /// Class to access data of any kind of <see cref="Group"/>.
    /// </summary>
    public class DaoGroup : DaoBase<Group, int>
    {
        public DaoGroup(DaoTransaction transaction) : base(transaction)
        {
        }

        public IList<Group> GetAll(ICollection<int> ids)
        {
            return session.QueryOver<Group>().WhereIn(x => x.Id, ids).List();
        }

        /// <summary>
        /// True when at least one group other than the hidden root group exists.
        /// </summary>
        public bool HasGroupOnServer()
        {
            return session.QueryOver<Group>().Where(x => x.Name != GroupManual.ROOT_GROUP).RowCount() > 0;
        }
    }
}
