/*
 * Looks up localized strings where a row with a null Culture serves as the culture-neutral entry.
 * Both queries accept rows either for the requested culture or with no culture. They do this
 * through the same disjunction on the Culture projection.
 */
using System.Collections.Generic;
using NHibernate.Criterion;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Repository.WebManager
{
    public class DaoLocalization : DaoBase<LocalizationPoco, int>
    {
        #region Constructor

        public DaoLocalization(DaoTransaction transaction)
            : base(transaction)
        {
        }

        #endregion

        public LocalizationPoco GetByKey(string key, string culture)
        {
            LocalizationPoco loc = null;
            IProjection projectionCulture = Projections.Property(() => loc.Culture);
            Junction checkCulture = Restrictions.Disjunction().Add(Restrictions.Eq(projectionCulture, culture)).Add(Restrictions.IsNull(projectionCulture));
            // SetMaxResults(1) keeps only the first row ordered by Culture descending. Whether the
            // culture-specific row or the null-culture row wins therefore follows how the database
            // places nulls in descending order. The result is null when the key has neither.
            return QueryUtils.CreateCriteria<LocalizationPoco>(session, () => loc)
                .SetMaxResults(1)
                .Add(Restrictions.Eq(Projections.Property(() => loc.ItemKey), key))
                .Add(checkCulture)
                .AddOrder(Order.Desc(projectionCulture))
                .UniqueResult<LocalizationPoco>();
        }

        public IList<LocalizationPoco> GetByCulture(string culture)
        {
            LocalizationPoco loc = null;
            IProjection projectionCulture = Projections.Property(() => loc.Culture);
            Junction checkCulture = Restrictions.Disjunction().Add(Restrictions.Eq(projectionCulture, culture)).Add(Restrictions.IsNull(projectionCulture));

            // Returns both culture-specific and null-culture rows ordered by Culture ascending, so
            // a key present in both forms appears twice and the caller chooses between them.
            return QueryUtils.CreateCriteria<LocalizationPoco>(session, () => loc)
                .Add(checkCulture)
                .AddOrder(Order.Asc(projectionCulture))
                .List<LocalizationPoco>();
        }
    }
}
