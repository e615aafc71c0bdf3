/*
 * Reads Android device policies through NHibernate criteria on the repository's session. Get looks
 * up one policy by its exact name. GetAllForUi builds one base criteria: each policy joined to its
 * enterprise, kept only for enabled, ready enterprises, and narrowed by an optional enterprise and
 * by search words. That base is then cloned twice. One clone projects each row into
 * AndroidPolicyModel, with correlated count subqueries, current and next flags, sorting and
 * paging. The other is a plain row count. Both run as NHibernate futures and come back together in
 * a PagedModel.
 */
using NHibernate.Transform;
using System;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using Miletia.AndroidDevicesManagement.Dao.Models;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Models;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.AndroidDevicesManagement.Dao.Repository
{
    /// <summary>
    /// device policy repository
    /// </summary>
    public class DaoAndroidPolicy : DaoGapi<AndroidPolicyPoco>
    {
        /// <summary>
        /// the constructor
        /// </summary>
        /// <param name="transaction">the transaction the created repository will work with</param>
        public DaoAndroidPolicy(DaoTransaction transaction) : base(transaction)
        {
        }

        /// <summary>
        /// return the device policy with the specified name
        /// </summary>
        /// <param name="policyName">the device policy name</param>
        /// <returns>the policy if it is found, null otherwise</returns>
        public AndroidPolicyPoco Get(string policyName)
        {
            // A blank or whitespace-only name is rejected as well as null, so the lookup never
            // runs with an empty name.
            if (string.IsNullOrWhiteSpace(policyName))
            {
                throw new ArgumentNullException(nameof(policyName));
            }
            // The null local is never read; the lambda only names the criteria alias that the
            // restriction below refers to.
            AndroidPolicyPoco policy = null;
            // UniqueResult gives null when no policy has this name and throws in NHibernate when
            // more than one row matches, so policy names are expected to be unique.
            return QueryUtils.CreateCriteria(session, () => policy)
                .Add(Restrictions.Eq(Projections.Property(() => policy.Name), policyName))
                .UniqueResult<AndroidPolicyPoco>();
        }

        /// <summary>
        /// get all policies for ui, can filtred or sorted
        /// </summary>
        /// <param name="androidEnterprisePoco">enterprise to filter policies on, if null no filter will be applied</param>
        /// <param name="gridQuery">query to filter, sort and page</param>
        /// <param name="defaultPolicyName">default policy name</param>
        /// <param name="currentPolicyName">current policy name</param>
        /// <param name="nextPolicyName">next policy name</param>
        /// <returns>list of policies</returns>
        public PagedModel<AndroidPolicyModel> GetAllForUi(
            AndroidEnterprisePoco androidEnterprisePoco,
            GridQuery gridQuery,
            string defaultPolicyName,
            string currentPolicyName,
            string nextPolicyName)
        {
            // The grid query supplies search, sort and paging, so nothing below can run without
            // it.
            if (gridQuery == null)
            {
                throw new ArgumentNullException(nameof(gridQuery));
            }
            // These null locals serve only as alias names inside lambdas. Each subquery gets its
            // own aliases so that its joins stay separate from the outer policy and enterprise
            // aliases it is correlated with.
            AndroidPolicyModel model = null;
            AndroidPolicyPoco policy = null;
            AndroidPolicyPoco androidPolicyDevicePoco = null;
            AndroidPolicyPoco androidPolicyEnrollmentTokenPoco = null;
            AndroidEnterprisePoco androidPolicyEnterprisePoco = null;
            AndroidDeviceAgentPoco androidDeviceAgentPoco = null;
            AgentPoco agentPoco = null;
            AndroidDevicePoco androidDevicePoco = null;
            AndroidDeviceAgentPoco discoveredDeviceAgentPoco = null;
            AndroidDevicePoco discoveredDevicePoco = null;
            AndroidPolicyPoco discoveredPolicyPoco = null;
            AndroidEnrollmentTokenPoco androidEnrollmentTokenPoco = null;

            // Policies whose enterprise is disabled or not yet Ready are left out of both the page
            // and the total, because both are cloned from this base.
            var baseQuery = QueryUtils.CreateCriteria(QueryUtils.CreateQuery(() => policy), () => policy.AndroidEnterprise, () => androidPolicyEnterprisePoco)
                .Add(Restrictions.Eq(Projections.Property(() => androidPolicyEnterprisePoco.Enabled), true))
                .Add(Restrictions.Eq(Projections.Property(() => androidPolicyEnterprisePoco.Status), EnterpriseStatus.Ready));

            // This is a correlated subquery: it counts the enrollment tokens whose policy id
            // equals the outer row's policy id, giving one number per listed policy.
            var enrollmentTokenCountQuery = QueryUtils.CreateCriteria(
                    QueryUtils.CreateQuery(() => androidEnrollmentTokenPoco),
                    () => androidEnrollmentTokenPoco.AndroidPolicy, () => androidPolicyEnrollmentTokenPoco)
                .Add(Restrictions.EqProperty(
                    Projections.Property(() => androidPolicyEnrollmentTokenPoco.Id),
                    Projections.Property(() => policy.Id)))
                .SetProjection(Projections.RowCountInt64());

            // It counts only device agents whose agent has finished enrollment, is not removed and
            // holds a full licence, and whose device uses the outer policy.
            var deviceCountQuery = QueryUtils.CreateCriteria(
                    QueryUtils.CreateCriteria(
                        QueryUtils.CreateCriteria(
                            QueryUtils.CreateQuery(() => androidDeviceAgentPoco), () => androidDeviceAgentPoco.Agent, () => agentPoco)
                        .Add(Restrictions.Eq(Projections.Property(() => agentPoco.EnrollementState), EnrollementState.EnrollmentDone))
                        .Add(Restrictions.Eq(Projections.Property(() => agentPoco.Removed), false))
                        .Add(Restrictions.Eq(Projections.Property(() => agentPoco.Licence), LicenseType.FullLicense)),
                        () => androidDeviceAgentPoco.AndroidDevice, () => androidDevicePoco),
                    () => androidDevicePoco.AndroidPolicy, () => androidPolicyDevicePoco)
                .Add(Restrictions.EqProperty(
                    Projections.Property(() => androidPolicyDevicePoco.Id),
                    Projections.Property(() => policy.Id)))
                .SetProjection(Projections.RowCountInt64());

            // could happen that authorization is disabled, so we have no enterprise Id.
            if (androidEnterprisePoco != null)
            {
                // The filter is added before the clones are made, so it limits both the returned
                // page and the total count.
                baseQuery.Add(Restrictions.Eq(Projections.Property(() => androidPolicyEnterprisePoco.Id), androidEnterprisePoco.Id));
            }

            // Unlike deviceCountQuery, this applies no agent state, removal or licence filter. It
            // counts every device agent whose device uses the policy, which fills TotalDevices.
            var assignedDeviceCountQuery = QueryUtils.CreateCriteria(
                    QueryUtils.CreateCriteria(
                        QueryUtils.CreateQuery(() => discoveredDeviceAgentPoco), () => discoveredDeviceAgentPoco.AndroidDevice, () => discoveredDevicePoco),
                    () => discoveredDevicePoco.AndroidPolicy, () => discoveredPolicyPoco)
                .Add(Restrictions.EqProperty(
                    Projections.Property(() => discoveredPolicyPoco.Id),
                    Projections.Property(() => policy.Id)))
                .SetProjection(Projections.RowCountInt64());

            if (!string.IsNullOrWhiteSpace(gridQuery.Search))
            {
                // The search is split on spaces, and each word adds its own restriction to the
                // base, so all words must match. For example, "id=12 wifi" keeps policy 12 only if
                // one of its text fields contains "wifi".
                foreach (var searchPart in gridQuery.Search.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var idMatch = Utils.MatchRegex(searchPart, "^id=(?<id>[0-9]+)$");
                    // "id=<digits>" becomes an exact policy id filter. A number too large for int
                    // fails TryParse and falls through to the next checks.
                    if (idMatch != null && idMatch.Success && int.TryParse(idMatch.Groups["id"].Value, out var idValue))
                    {
                        baseQuery.Add(Restrictions.Eq(Projections.Property(() => policy.Id), idValue));
                    }
                    else
                    {
                        var lowerSearch = Utils.MatchRegex(searchPart, "^enterpriseId=(?<id>[0-9]+)$");
                        if (lowerSearch != null && lowerSearch.Success && int.TryParse(lowerSearch.Groups["id"].Value, out var enterpriseIdValue))
                        {
                            // "enterpriseId=<digits>" narrows by enterprise id. It is ANDed with
                            // any enterprise filter added earlier, so two different ids give an
                            // empty result.
                            baseQuery.Add(Restrictions.Eq(Projections.Property(() => androidPolicyEnterprisePoco.Id), enterpriseIdValue));
                        }
                        else
                        {
                            // Any other word matches, case-insensitively, anywhere in the policy
                            // description, the policy display name or the enterprise display name.
                            var searchDisjunction = Restrictions.Disjunction()
                                .Add(Restrictions.InsensitiveLike(Projections.Property(() => policy.Description), searchPart, MatchMode.Anywhere))
                                .Add(Restrictions.InsensitiveLike(Projections.Property(() => policy.DisplayName), searchPart, MatchMode.Anywhere))
                                .Add(Restrictions.InsensitiveLike(Projections.Property(() => androidPolicyEnterprisePoco.DisplayName), searchPart, MatchMode.Anywhere));
                            // When the helper reports a case-insensitive match between the default
                            // policy name and the word, policies whose Name ends in "/default" are
                            // also accepted.
                            if (Utils.IsMatchingRegex(defaultPolicyName, searchPart, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                            {
                                searchDisjunction = searchDisjunction.Add(Restrictions.InsensitiveLike(Projections.Property(() => policy.Name), "/default", MatchMode.End));
                            }

                            baseQuery.Add(searchDisjunction);
                        }
                    }
                }
            }

            // When no current policy name is given, the flag is the constant false for every row,
            // so no comparison with a blank name is made.
            var countIfCurrentPolicyProjection = !string.IsNullOrWhiteSpace(currentPolicyName)
                ? Projections.Conditional(Restrictions.Eq(Projections.Property(() => policy.Name), currentPolicyName),
                    Projections.Constant(true), Projections.Constant(false))
                : Projections.Constant(false);
            var countIfNextPolicyProjection = !string.IsNullOrWhiteSpace(nextPolicyName)
                ? Projections.Conditional(Restrictions.Eq(Projections.Property(() => policy.Name), nextPolicyName),
                    Projections.Constant(true), Projections.Constant(false))
                : Projections.Constant(false);

            // The base is cloned so that the projection, ordering and paging added here stay out
            // of the count query built from the same base.
            var queryGetValues = CriteriaTransformer.Clone(baseQuery)
                .SetProjection(Projections.ProjectionList()
                    .Add(Projections.Property(() => policy.Id).WithAlias(() => model.Id))
                    .Add(Projections.Property(() => policy.Name).WithAlias(() => model.Name))
                    .Add(Projections.Property(() => androidPolicyEnterprisePoco.DisplayName).WithAlias(() => model.EnterpriseName))
                    .Add(Projections.Property(() => policy.CreationDate).WithAlias(() => model.CreationDate))
                    .Add(Projections.Property(() => policy.DisplayName).WithAlias(() => model.DisplayName))
                    .Add(Projections.Property(() => policy.Description).WithAlias(() => model.Description))
                    .Add(Projections.SubQuery(enrollmentTokenCountQuery).WithAlias(() => model.EnrollmentTokens))
                    .Add(Projections.SubQuery(deviceCountQuery).WithAlias(() => model.Devices))
                    .Add(Projections.SubQuery(assignedDeviceCountQuery).WithAlias(() => model.TotalDevices))
                    .Add(Projections.Property(() => policy.CanBeDeleted).WithAlias(() => model.CanBeDeleted))
                    .Add(countIfCurrentPolicyProjection.WithAlias(() => model.IsCurrentPolicy))
                    .Add(countIfNextPolicyProjection.WithAlias(() => model.IsNextPolicy)));

            // The id is kept as a secondary order so that rows with equal sort values come back in
            // a stable order across pages.
            var idPropertyProjection = Projections.Id();
            IProjection sortPropertyProjection;
            switch (gridQuery.SortName)
            {
                case "creationDate":
                    sortPropertyProjection = Projections.Property(() => policy.CreationDate);
                    break;
                case "displayName":
                    sortPropertyProjection = Projections.Property(() => policy.DisplayName);
                    break;
                case "description":
                    sortPropertyProjection = Projections.Property(() => policy.Description);
                    break;
                case "enterpriseName":
                    sortPropertyProjection = Projections.Property(() => androidPolicyEnterprisePoco.DisplayName);
                    break;
                default:
                    // For an unknown or missing sort name the list is ordered by id alone, so the
                    // id tiebreaker is dropped to avoid ordering by id twice.
                    sortPropertyProjection = Projections.Id();
                    idPropertyProjection = null;
                    break;
            }
            // Any SortOrder other than exactly "desc", null included, sorts ascending. The
            // tiebreaker below follows the same direction.
            queryGetValues.AddOrder(gridQuery.SortOrder != "desc" ? Order.Asc(sortPropertyProjection) : Order.Desc(sortPropertyProjection));
            if (idPropertyProjection != null)
            {
                queryGetValues.AddOrder(gridQuery.SortOrder != "desc" ? Order.Asc(idPropertyProjection) : Order.Desc(idPropertyProjection));
            }

            // AliasToBean fills AndroidPolicyModel properties from the projection aliases above.
            // Skip and Take turn into the offset and limit of the page.
            var values = queryGetValues
                .SetResultTransformer(Transformers.AliasToBean<AndroidPolicyModel>())
                .SetFirstResult(gridQuery.Skip)
                .SetMaxResults(gridQuery.Take)
                .GetExecutableCriteria(session)
                .Future<AndroidPolicyModel>();

            // Reading Value runs the pending futures, so the page query and this count go to the
            // database together. The count ignores paging and ordering and reports the total
            // number of matching policies.
            var count = CriteriaTransformer.Clone(baseQuery)
                .SetProjection(Projections.Count(Projections.Id()))
                .GetExecutableCriteria(session)
                .FutureValue<int>().Value;

            // The page and the total are returned together, so the UI gets both from one batch of
            // queries.
            return new PagedModel<AndroidPolicyModel>(values, count);
        }
    }
}
