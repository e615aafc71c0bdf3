/*
 * Loads Android operation records through NHibernate criteria on the session inherited from
 * DaoBase, either every operation of one device or a single operation looked up by name.
 */
namespace Miletia.AndroidDevicesManagement.Dao.Repository
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;

    using NHibernate.Criterion;

    using Miletia.AndroidDevicesManagement.Dao.Pocos;
    using Miletia.Dao.Repository;
    using Miletia.Dao.Utils;

    #endregion Using Directives

    /// <summary>
    /// Class DaoAndroidOperation.
    /// </summary>
    public class DaoAndroidOperation : DaoBase<AndroidOperationPoco, int>
    {
        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public DaoAndroidOperation(Miletia.Dao.DaoTransaction transaction)
            : base(transaction)
        {
        }

        #endregion Constructor
        #region Methods

        /// <summary>
        /// Gets all.
        /// </summary>
        /// <param name="androidDevicePoco">The android device poco.</param>
        /// <returns>IList&lt;AndroidOperationPoco&gt;.</returns>
        /// <exception cref="ArgumentNullException">androidDevicePoco</exception>
        public virtual IList<AndroidOperationPoco> GetAll(AndroidDevicePoco androidDevicePoco)
        {
            if (androidDevicePoco == null)
            {
                throw new ArgumentNullException("androidDevicePoco");
            }

            // Null on purpose; it only names the alias and its AndroidDevice property inside the
            // lambdas.
            AndroidOperationPoco androidOperationPoco = null;

            // No ordering is set, so the list order is whatever the database returns.
            return QueryUtils.
                CreateCriteria<
                AndroidOperationPoco>(
                this.session,
                () => androidOperationPoco).
                Add(Restrictions.Eq(Projections.Property(() => androidOperationPoco.AndroidDevice), androidDevicePoco)).List<AndroidOperationPoco>();
        }
        public AndroidOperationPoco Get(string operationName)
        {
            // Empty and whitespace-only names are rejected with ArgumentNullException as well, not
            // only null.
            if (string.IsNullOrWhiteSpace(operationName))
            {
                throw new ArgumentNullException("operationName");
            }
            AndroidOperationPoco androidOperationPoco = null;
           // UniqueResult returns null when no operation has this name and throws when several do,
           // so names are expected to be unique.
           return QueryUtils.CreateCriteria<AndroidOperationPoco>(this.session, () => androidOperationPoco).Add(Restrictions.Eq(Projections.Property(() => androidOperationPoco.Name), operationName)).UniqueResult<AndroidOperationPoco>();



        }

        #endregion Methods
    }
}
