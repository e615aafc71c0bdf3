/*
 * Reads Android device-agent links and per-user policy compliance counts through NHibernate
 * criteria queries on the session inherited from DaoBase. The two Get overloads differ only in the
 * filtered property: each builds one detached criteria and turns it into two futures, a single-row
 * entity fetch and a row count. Reading the count's Value runs the pending futures, and a warning
 * is logged when more than one link matches. GetCompliance joins link, enrolled agent and device,
 * limits the agents to the given user's scope and sums compliant and non-compliant devices into
 * one model.
 */
namespace Miletia.AndroidDevicesManagement.Dao.Repository
{
    #region Using Directives

    using System;
    using System.Linq;

    using NHibernate;
    using NHibernate.Criterion;
    using NHibernate.Linq;
    using NHibernate.Transform;

    using Miletia.AndroidDevicesManagement.Dao.Models;
    using Miletia.AndroidDevicesManagement.Dao.Pocos;
    using Miletia.AndroidDevicesManagement.Dao.Pocos.ReadOnly;
    using Miletia.Common.Logging;
    using Miletia.Dao.Repository;
    using Miletia.Dao.Utils;
    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Manager.Common.Domain.Config.ReadOnly;
    using Miletia.Manager.Common.Domain.WebManager;

    #endregion Using Directives

    /// <summary>
    /// Class DaoAndroidDeviceAgent.
    /// </summary>
    public class DaoAndroidDeviceAgent : DaoBase<AndroidDeviceAgentPoco, int>
    {
        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public DaoAndroidDeviceAgent(Miletia.Dao.DaoTransaction transaction)
            : base(transaction)
        {
        }

        #endregion Constructor
        #region Methods

        /// <summary>
        /// Gets the specified android device poco.
        /// </summary>
        /// <param name="androidDevicePoco">The android device poco.</param>
        /// <returns>AndroidDeviceAgentPoco.</returns>
        /// <exception cref="ArgumentNullException">androidDevicePoco</exception>
        public AndroidDeviceAgentPoco Get(AndroidDevicePoco androidDevicePoco)
        {
            if (androidDevicePoco == null)
            {
                throw new ArgumentNullException("androidDevicePoco");
            }

            // This local stays null and is only read inside lambdas, where it names the query
            // alias and its properties.
            AndroidDeviceAgentPoco androidDeviceAgentPoco = null;

            DetachedCriteria countCriteria = QueryUtils.CreateQuery<AndroidDeviceAgentPoco>(
                () => androidDeviceAgentPoco).
                Add(Restrictions.Eq(Projections.Property(() => androidDeviceAgentPoco.AndroidDevice), androidDevicePoco));

            // SetMaxResults(1) caps this query at one row, so it needs the separate count below to
            // tell whether more links exist.
            IFutureValue<AndroidDeviceAgentPoco> futureValue =
                countCriteria.SetMaxResults(1).GetExecutableCriteria(this.session).FutureValue<AndroidDeviceAgentPoco>();

            // The clone gets the row-count projection so the criteria behind the entity future
            // keeps selecting whole entities; reading Value here runs the pending futures.
            var countFuture =
                CriteriaTransformer.Clone(countCriteria).SetProjection(Projections.RowCount()).
                GetExecutableCriteria(this.session).FutureValue<int>().Value;

            // A count of 0 or 1 logs nothing; with 3 matching links it logs "Getting only one of 3
            // ..." and still returns the single fetched row, which no ordering here fixes.
            if (countFuture > 1)
            {
                Logger.GetLogger(this).
                    Warn(string.Format("Getting only one of {0} DeviceAgentPoco existing values", countFuture));
            }

            return futureValue.Value;
        }

        /// <summary>
        /// Gets the specified agent poco.
        /// </summary>
        /// <param name="agentPoco">The agent poco.</param>
        /// <returns>AndroidDeviceAgentPoco.</returns>
        /// <exception cref="ArgumentNullException">agentPoco</exception>
        public AndroidDeviceAgentPoco Get(AgentPoco agentPoco)
        {
            if (agentPoco == null)
            {
                throw new ArgumentNullException("agentPoco");
            }

            // Only used inside lambdas as the alias for the query root and its Agent property.
            AndroidDeviceAgentPoco androidDeviceAgentPoco = null;

            DetachedCriteria countCriteria = QueryUtils.CreateQuery<AndroidDeviceAgentPoco>(
                () => androidDeviceAgentPoco).
                Add(Restrictions.Eq(Projections.Property(() => androidDeviceAgentPoco.Agent), agentPoco));

            IFutureValue<AndroidDeviceAgentPoco> futureValue =
                countCriteria.SetMaxResults(1).GetExecutableCriteria(this.session).FutureValue<AndroidDeviceAgentPoco>();

            // Same count-then-fetch pattern as the device overload, restricted on Agent instead of
            // AndroidDevice.
            var countFuture =
                CriteriaTransformer.Clone(countCriteria).SetProjection(Projections.RowCount()).
                GetExecutableCriteria(this.session).FutureValue<int>().Value;

            if (countFuture > 1)
            {
                Logger.GetLogger(this).
                    Warn(string.Format("Getting only one of {0} DeviceAgentPoco existing values", countFuture));
            }

            return futureValue.Value;
        }

        /// <summary>
        /// Gets the compliance.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>AndroidComplianceModel.</returns>
        /// <exception cref="ArgumentNullException">user</exception>
        public AndroidComplianceModel GetCompliance(UserPoco user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            // These null locals only supply alias and property names to the lambdas; model gives
            // the aliases that AliasToBean maps onto AndroidComplianceModel properties.
            AndroidComplianceModel model = null;
            AndroidDeviceAgentReadOnlyPoco entity = null;
            AgentEnrolledViewPoco agentEntity = null;
            AndroidDevicePoco androidDeviceEntity = null;

            // Built once and reused negated, so each device row falls into exactly one of the two
            // sums whenever this equality evaluates to true or false.
            SimpleExpression compliantCondition = Restrictions.Eq(Projections.Property(() => androidDeviceEntity.PolicyCompliant), true);

            // Each device adds 1 to one sum and 0 to the other: with 3 devices of which 2 are
            // compliant, CompliantDevices is 2 and NotCompliantDevices is 1.
            IProjection compliantCountOver = Projections.Sum(Projections.Conditional(
                compliantCondition, Projections.Constant(1), Projections.Constant(0))).WithAlias(
                    () => model.CompliantDevices);
            IProjection notCompliantCountOver = Projections.Sum(Projections.Conditional(
                Restrictions.Not(compliantCondition), Projections.Constant(1), Projections.Constant(0))).WithAlias(
                    () => model.NotCompliantDevices);

            IProjection projection = Projections.ProjectionList().
                Add(compliantCountOver).Add(notCompliantCountOver);

            // Built inside out: the link root joins its Agent as agentEntity, the enrolled-agent
            // restriction and the user's scope are both applied to that agent alias, and the
            // device is joined last so the sums see only in-scope devices.
            return
                //DeviceAgent x AndroidDevice
                QueryUtils.CreateCriteria<AndroidDevicePoco>(
                    QueryUtils.ApplyUserScope(
                        QueryUtils.ApplyAgentEnrolledRestriction(
                            QueryUtils.CreateCriteria<AgentEnrolledViewPoco>(
                                QueryUtils.CreateQuery<AndroidDeviceAgentReadOnlyPoco>(() => entity),
                                () => entity.Agent, () => agentEntity),
                            () => agentEntity),
                        () => agentEntity, user),
                    () => entity.AndroidDevice, () => androidDeviceEntity).
                    SetProjection(projection).SetMaxResults(1).
                    SetResultTransformer(Transformers.AliasToBean<AndroidComplianceModel>()).
                    GetExecutableCriteria(this.session).UniqueResult<AndroidComplianceModel>();
        }

        #endregion Methods
    }
}
