/*
 * Looks up the signup URL stored for an enterprise by its Guid identifier.
 */
using System;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.Dao;
using Miletia.Dao.Repository;
using Miletia.Dao.Utils;

namespace Miletia.AndroidDevicesManagement.Dao.Repository
{
    public class DaoAndroidSignupUrl : DaoBase<AndroidSignupUrlPoco, int>
    {
        public DaoAndroidSignupUrl(DaoTransaction transaction)
            : base(transaction)
        {
        }

        public AndroidSignupUrlPoco Get(Guid enterpriseIdentifier)
        {
            // An empty Guid is rejected with ArgumentNullException before any query runs.
            if (enterpriseIdentifier == Guid.Empty)
                throw new ArgumentNullException(nameof(enterpriseIdentifier));

            AndroidSignupUrlPoco poco = null;
            // UniqueResult returns null when no row matches and throws when more than one row has
            // this identifier, so each enterprise identifier is expected to appear at most once.
            return QueryUtils.CreateCriteria(session, () => poco)
                .Add(NHibernate.Criterion.Restrictions.Eq(
                    NHibernate.Criterion.Projections.Property(() => poco.EnterpriseIdentifier), enterpriseIdentifier))
                .UniqueResult<AndroidSignupUrlPoco>();
        }
    }
}
