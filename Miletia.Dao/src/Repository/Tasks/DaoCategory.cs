/*
 * Queries categories through the inherited session: a lookup by name, a lookup by id, or every
 * category sorted by name.
 */
using System.Collections.Generic;
using System.Linq;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Dao.Repository.Tasks
{
    public class DaoCategory : DaoBase<CategoryPoco, int>
    {
        #region Constructor

        public DaoCategory(DaoTransaction transaction)
            : base(transaction)
        {
        }

        #endregion

        /// <summary>
        /// SingleOrDefault returns null when no category has this name and throws when more than
        /// one does.
        /// </summary>
        public CategoryPoco Get(string name)
        {
            return session.QueryOver<CategoryPoco>()
                          .Where(x => x.Name == name)
                          .SingleOrDefault();
        }

        public CategoryPoco GetWithUsage(int id)
        {
            CategoryPoco category = null;
            // Filters by primary key through the category alias; the ascending name order cannot
            // change a result of at most one row.
            return session.QueryOver<CategoryPoco>(() => category)
                          .Where(() => category.Id == id)
                          .OrderBy(() => category.Name).Asc
                          .SingleOrDefault();
        }

        /// <summary>
        /// Returns every category sorted by name ascending, or an empty list when none exist.
        /// </summary>
        public IList<CategoryPoco> GetAllWithUsage()
        {
            CategoryPoco category = null;
            return session.QueryOver<CategoryPoco>(() => category)
                          .OrderBy(() => category.Name).Asc
                          .List();
        }
    }
}
