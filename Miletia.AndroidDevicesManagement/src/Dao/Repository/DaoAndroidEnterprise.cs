/*
 * Runs NHibernate Criteria queries over Android enterprise records through the inherited session:
 * single lookups by identifier, name or group, a searchable, sorted and paged grid listing,
 * unpaged listings for the UI, and a few aggregate checks. The grid listing, GetForUi and
 * GetUiProjections share one projection list that maps columns onto AndroidEnterpriseModel by
 * alias, adds a localized label for the root group, and adds correlated subqueries counting
 * devices and policies per enterprise. The projection list refers to the aliases
 * androidEnterprisePoco and groupPoco by their variable names, so any query that uses it must
 * register its root and group join under those same names. Listings built as detached criteria are
 * cloned before projections, ordering or paging are added, so one filtered base can feed both a
 * data query and a count query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using Miletia.AndroidDevicesManagement.Dao.Models;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Models;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;

namespace Miletia.AndroidDevicesManagement.Dao.Repository
{
    /// <summary>
    /// Repository for AndroidEnterprisePoco; every query runs on the session supplied by the base
    /// class for the given transaction.
    /// </summary>
    public class DaoAndroidEnterprise : DaoGapi<AndroidEnterprisePoco>
    {
        public DaoAndroidEnterprise(DaoTransaction transaction) : base(transaction) { }

        /// <summary>
        /// True when the table holds no enterprise rows. Reading Value on the future runs it at
        /// once, along with any other futures still pending on the session, and the row count of
        /// ids is compared with zero.
        /// </summary>
        public Boolean IsEmpty
        {
            get
            {
                AndroidEnterprisePoco entity = null;
                return session.CreateCriteria(() => entity)
                              .SetProjection(Projections.Count(Projections.Id())).FutureValue<Int32>().Value ==
                       0;
            }
        }

        public AndroidEnterprisePoco Get(Guid identifier)
        {
            // An empty Guid is rejected with the same exception as a missing argument, so callers
            // never query for it.
            if (identifier == Guid.Empty) throw new ArgumentNullException("identifier");

            AndroidEnterprisePoco androidEnterprisePoco = null;
            // UniqueResult returns null when no enterprise has this identifier and throws if more
            // than one row matches.
            return session.CreateCriteria(() => androidEnterprisePoco).Add(Restrictions.Eq(Projections.Property(() => androidEnterprisePoco.Identifier), identifier)).UniqueResult<AndroidEnterprisePoco>();
        }

        public AndroidEnterprisePoco Get(String name)
        {
            // Null, empty and whitespace-only names are rejected before querying; other names must
            // match exactly, and the lookup returns null when nothing matches.
            if (String.IsNullOrWhiteSpace(name)) throw new ArgumentNullException("name");

            AndroidEnterprisePoco androidEnterprisePoco = null;
            return session.CreateCriteria(() => androidEnterprisePoco).Add(Restrictions.Eq(Projections.Property(() => androidEnterprisePoco.Name), name)).UniqueResult<AndroidEnterprisePoco>();
        }

        public AndroidEnterprisePoco Get(GroupManual groupManual)
        {
            if (groupManual == null) throw new ArgumentNullException("groupManual");

            // The group join uses a GroupManual alias, and the match is on the group's Id, not on
            // the passed object. Enterprises without a group have a null joined Id, so the
            // equality never holds for them.
            AndroidEnterprisePoco androidEnterprisePoco = null;
            GroupManual groupManualPoco = null;
            return session.CreateCriteria(() => androidEnterprisePoco).CreateCriteria(() => androidEnterprisePoco.Group, () => groupManualPoco, JoinType.LeftOuterJoin).Add(Restrictions.Eq(Projections.Property(() => groupManualPoco.Id), groupManual.Id)).UniqueResult<AndroidEnterprisePoco>();
        }

        /// <summary>
        /// Builds one filtered base criteria, then clones it twice: once for the projected, sorted
        /// and paged rows, once for the total count. Both are registered as futures, so reading the
        /// count's Value sends both queries to the database together.
        /// </summary>
        public PagedModel<AndroidEnterpriseModel> GetAllForUi(GridQuery gridQuery, Boolean isEndUserInstallation)
        {
            if (gridQuery == null) throw new ArgumentNullException("gridQuery");

            AndroidEnterprisePoco androidEnterprisePoco = null;
            Group groupPoco = null;
            // The group is left-joined so enterprises without a group still appear, with null
            // group columns.
            var enumerableQuery = QueryUtils.CreateQuery(() => androidEnterprisePoco).CreateCriteria(() => androidEnterprisePoco.Group, () => groupPoco, JoinType.LeftOuterJoin);

            if (!String.IsNullOrWhiteSpace(gridQuery.Search))
            {
                // Each space-separated word adds its own condition, and all of them must hold. For
                // the search "sales north", a row matches only if "sales" appears in its display
                // name or group name, and "north" does too. Matching is case-insensitive and can
                // occur anywhere in the text.
                foreach (var searchNode in gridQuery.Search.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries))
                {
                    var disjunction = Restrictions.Disjunction()
                           .Add(Restrictions.InsensitiveLike(Projections.Property(() => androidEnterprisePoco.DisplayName), searchNode, MatchMode.Anywhere))
                           .Add(Restrictions.InsensitiveLike(Projections.Property(() => groupPoco.Name), searchNode, MatchMode.Anywhere));
                    enumerableQuery.Add(disjunction);
                }
            }

            var resultProjections = GetUiProjections(isEndUserInstallation);
            // Cloning keeps the projection off enumerableQuery, which is reused unprojected for
            // the count further down.
            var dataQuery = CriteriaTransformer.Clone(enumerableQuery).SetProjection(resultProjections);

            IProjection sortColumns;
            // A secondary ordering by Id breaks ties on the chosen column, so rows with equal
            // values keep a fixed order across pages.
            IProjection defaultSortProjection = Projections.Id();

            // Only the listed sort names map to columns. Null or unknown names fall back to Id,
            // and the secondary Id ordering is then dropped because it would repeat the primary
            // one.
            switch (gridQuery.SortName)
            {
                case "identifier":
                    sortColumns = Projections.Property(() => androidEnterprisePoco.Identifier);
                    break;
                case "name":
                    sortColumns = Projections.Property(() => androidEnterprisePoco.Name);
                    break;
                case "creationDate":
                    sortColumns = Projections.Property(() => androidEnterprisePoco.CreationDate);
                    break;
                case "displayName":
                    sortColumns = Projections.Property(() => androidEnterprisePoco.DisplayName);
                    break;
                case "groupId":
                    sortColumns = Projections.Property(() => groupPoco.Id);
                    break;
                case "groupName":
                    sortColumns = Projections.Property(() => groupPoco.Name);
                    break;
                case "enabled":
                    sortColumns = Projections.Property(() => androidEnterprisePoco.Enabled);
                    break;
                case "origin":
                    sortColumns = Projections.Property(() => androidEnterprisePoco.Origin);
                    break;
                case "status":
                    sortColumns = Projections.Property(() => androidEnterprisePoco.Status);
                    break;
                default:
                    sortColumns = Projections.Id();
                    defaultSortProjection = null;
                    break;
            }
            
            // Only the exact string "desc" sorts descending; null, "DESC" or any other value sorts
            // ascending. The Id tie-breaker follows the same direction.
            dataQuery.AddOrder(gridQuery.SortOrder != "desc" ? Order.Asc(sortColumns) : Order.Desc(sortColumns));
            if (defaultSortProjection != null)
            {
                dataQuery.AddOrder(gridQuery.SortOrder != "desc" ? Order.Asc(defaultSortProjection) : Order.Desc(defaultSortProjection));
            }

            // Skip becomes the first-result offset and Take the page size. With Skip 20 and Take
            // 10, rows 21 to 30 of the sorted result are returned.
            var enumerable = dataQuery
                               .SetResultTransformer(Transformers.AliasToBean<AndroidEnterpriseModel>())
                               .SetFirstResult(gridQuery.Skip)
                               .SetMaxResults(gridQuery.Take)
                               .GetExecutableCriteria(session)
                               .Future<AndroidEnterpriseModel>();

            // The count is cloned from the unsorted, unpaged base, so it gives the number of rows
            // matching the search across all pages.
            Int32 totalCount = CriteriaTransformer.Clone(enumerableQuery).
                SetProjection(Projections.Count(Projections.Id())).GetExecutableCriteria(session).FutureValue<Int32>().Value;
            return new PagedModel<AndroidEnterpriseModel>(enumerable, totalCount);
        }

        /// <summary>
        /// Builds the column list that turns a row into AndroidEnterpriseModel, including three
        /// correlated subqueries: enrolled devices, all devices, and policies per enterprise. The
        /// local alias variables only supply alias names; they must match those registered by the
        /// calling query.
        /// </summary>
        private IProjection GetUiProjections(Boolean isEndUserInstallation)
        {
            AndroidEnterpriseModel model = null;
            AndroidEnterprisePoco androidEnterprisePoco = null;
            Group groupPoco = null;
            // The same subquery builder gives both device counts; the flag decides whether only
            // enrolled agents are counted.
            var enrolledDevicesDetachedCriteria = GetDevicesCountSubQuery(() => androidEnterprisePoco, true);
            var totalDevicesDetachedCriteria = GetDevicesCountSubQuery(() => androidEnterprisePoco, false);
            var policiesDetachedCriteria = GetPoliciesCountSubquery(Projections.Property(() => androidEnterprisePoco.Id));

            return Projections.ProjectionList()
                              .Add(Projections.Property(() => androidEnterprisePoco.Id).WithAlias(() => model.Id))
                              .Add(Projections.Property(() => androidEnterprisePoco.Identifier).WithAlias(() => model.Identifier))
                              .Add(Projections.Property(() => androidEnterprisePoco.Name).WithAlias(() => model.Name))
                              .Add(Projections.Property(() => androidEnterprisePoco.CreationDate).WithAlias(() => model.CreationDate))
                              .Add(Projections.Property(() => androidEnterprisePoco.DisplayName).WithAlias(() => model.DisplayName))
                              .Add(Projections.Property(() => groupPoco.Id).WithAlias(() => model.GroupId))
                              .Add(Projections.Conditional(Restrictions.Eq(Projections.Property(() => groupPoco.Name), GroupManual.ROOT_GROUP), Projections.Constant(Localization.Instance["GroupsController_all_devices"]), Projections.Property(() => groupPoco.Name)).WithAlias(() => model.GroupName))
                              .Add(Projections.Conditional(Restrictions.Eq(Projections.Property(() => groupPoco.Name), GroupManual.ROOT_GROUP), Projections.Constant(!isEndUserInstallation), Projections.Constant(true)).WithAlias(() => model.AllowGroupChange))
                              .Add(Projections.SubQuery(enrolledDevicesDetachedCriteria).WithAlias(() => model.EnrolledDevices))
                              .Add(Projections.SubQuery(totalDevicesDetachedCriteria).WithAlias(() => model.TotalDevices))
                              .Add(Projections.SubQuery(policiesDetachedCriteria).WithAlias(() => model.Policies))
                              .Add(Projections.Property(() => androidEnterprisePoco.Enabled).WithAlias(() => model.Enabled))
                              .Add(Projections.Property(() => androidEnterprisePoco.Origin).WithAlias(() => model.Origin))
                              .Add(Projections.Property(() => androidEnterprisePoco.Status).WithAlias(() => model.Status));
        }

        /// <summary>
        /// Groups all rows by ProjectId and expects at most one distinct value. With no rows the
        /// result is null, so the method returns false. If rows hold two different ProjectIds,
        /// UniqueResult throws instead of returning.
        /// </summary>
        public Boolean IsValidProject(String projectId)
        {
            if (String.IsNullOrWhiteSpace(projectId)) throw new ArgumentNullException("projectId");

            AndroidEnterprisePoco androidEnterprisePoco = null;

            return session.CreateCriteria(() => androidEnterprisePoco)
                          .SetProjection(Projections.Group(() => androidEnterprisePoco.ProjectId))
                          .UniqueResult<string>() == projectId;
        }

        /// <summary>
        /// Only the Identifier of the passed entity is read; the row is fetched again so the
        /// computed columns and subquery counts are current. It returns null when no row has that
        /// identifier.
        /// </summary>
        public AndroidEnterpriseModel GetForUi(AndroidEnterprisePoco enterprisePoco, Boolean isEndUserInstallation)
        {
            AndroidEnterprisePoco androidEnterprisePoco = null;
            Group groupPoco = null;
            // The root and group aliases above carry the names GetUiProjections expects, which is
            // what lets the shared projection resolve here.
            var projection = GetUiProjections(isEndUserInstallation);
            return session.CreateCriteria(() => androidEnterprisePoco).CreateCriteria(() => androidEnterprisePoco.Group, () => groupPoco, JoinType.LeftOuterJoin).Add(Restrictions.Eq(Projections.Property(() => androidEnterprisePoco.Identifier), enterprisePoco.Identifier)).SetProjection(projection).SetResultTransformer(Transformers.AliasToBean<AndroidEnterpriseModel>()).UniqueResult<AndroidEnterpriseModel>();
        }

        /// <summary>
        /// Counts the policies whose enterprise Id equals the outer projection passed in, making
        /// the subquery correlated per outer row. The inner join to the enterprise means policies
        /// without an enterprise are never counted. The count comes back as a 64-bit value.
        /// </summary>
        private DetachedCriteria GetPoliciesCountSubquery(PropertyProjection enterpriseIdProjection)
        {
            AndroidPolicyPoco androidPolicyPoco = null;
            AndroidEnterprisePoco androidPolicyEnterprisePoco = null;
            return QueryUtils.CreateQuery(() => androidPolicyPoco).CreateCriteria(() => androidPolicyPoco.AndroidEnterprise, () => androidPolicyEnterprisePoco)
                             .Add(Restrictions.EqProperty(Projections.Property(() => androidPolicyEnterprisePoco.Id), enterpriseIdProjection)).SetProjection(Projections.RowCountInt64());
        }

        /// <summary>
        /// Counts device-agent links whose device belongs to the outer enterprise. With
        /// enrolledOnly false, every link is counted. With it true, the link's agent must be
        /// enrolled, not removed and on the free licence type, and all three conditions must hold.
        /// </summary>
        private DetachedCriteria GetDevicesCountSubQuery(System.Linq.Expressions.Expression<Func<AndroidEnterprisePoco>> alias, bool enrolledOnly)
        {
            AndroidDeviceAgentPoco androidDeviceAgentPoco = null;
            AgentPoco agentPoco = null;
            AndroidDevicePoco androidDevicePoco = null;
            AndroidEnterprisePoco androidDeviceEnterprisePoco = null;
            var androidDeviceAgentQuery = QueryUtils.CreateQuery(() => androidDeviceAgentPoco);
            if (enrolledOnly)
            {
                androidDeviceAgentQuery = androidDeviceAgentQuery.CreateCriteria(() => androidDeviceAgentPoco.Agent, () => agentPoco)
                                                                 .Add(Restrictions.Eq(Projections.Property(() => agentPoco.EnrollementState), EnrollementState.Enrolled))
                                                                 .Add(Restrictions.Eq(Projections.Property(() => agentPoco.Removed), false))
                                                                 .Add(Restrictions.Eq(Projections.Property(() => agentPoco.Licence), LicenseType.Free));
            }
            // Joins from the device-agent link to its device and then to the device's enterprise.
            // The Id taken from the passed alias ties the subquery to the outer enterprise row.
            var filteredAndroidEnterpriseRetrieveCondition = QueryUtils.CreateCriteria(androidDeviceAgentQuery, () => androidDeviceAgentPoco.AndroidDevice, () => androidDevicePoco)
                                                        .CreateCriteria(() => androidDevicePoco.AndroidEnterprise, () => androidDeviceEnterprisePoco)
                                                        .Add(Restrictions.EqProperty(Projections.Property(() => androidDeviceEnterprisePoco.Id), QueryUtils.GetPropertyProjection(alias, x => x.Id)));
                                                               
            return filteredAndroidEnterpriseRetrieveCondition.SetProjection(Projections.RowCountInt64());
        }

        /// <summary>
        /// Returns, without paging, only enterprises that are enabled and have Ready status. The
        /// columns are the UI model's basic fields and the same root-group label and group-change
        /// rule; device and policy counts and Origin are not filled.
        /// </summary>
        public IList<AndroidEnterpriseModel> GetAllEnabledAndReadyForUi(Boolean isEndUserInstallation)
        {
            AndroidEnterpriseModel model = null;
            AndroidEnterprisePoco entity = null;
            Group groupEntity = null;
            return session.CreateCriteria(() => entity).Add(Restrictions.Eq(Projections.Property(() => entity.Enabled), true)).Add(Restrictions.Eq(Projections.Property(() => entity.Status), EnterpriseStatus.Ready))
                          .CreateCriteria(() => entity.Group, () => groupEntity, JoinType.LeftOuterJoin).SetProjection(Projections.ProjectionList()
                                                                    .Add(Projections.Property(() => entity.Id).WithAlias(() => model.Id))
                                                                    .Add(Projections.Property(() => entity.Identifier).WithAlias(() => model.Identifier))
                                                                    .Add(Projections.Property(() => entity.Name).WithAlias(() => model.Name))
                                                                    .Add(Projections.Property(() => entity.CreationDate).WithAlias(() => model.CreationDate))
                                                                    .Add(Projections.Property(() => entity.DisplayName).WithAlias(() => model.DisplayName))
                                                                    .Add(Projections.Property(() => groupEntity.Id).WithAlias(() => model.GroupId))
                                                                    .Add(Projections.Conditional(Restrictions.Eq(Projections.Property(() => groupEntity.Name), GroupManual.ROOT_GROUP), Projections.Constant(Localization.Instance["GroupsController_all_devices"]), Projections.Property(() => groupEntity.Name)).WithAlias(() => model.GroupName))
                                                                    .Add(Projections.Conditional(Restrictions.Eq(Projections.Property(() => groupEntity.Name), GroupManual.ROOT_GROUP), Projections.Constant(!isEndUserInstallation), Projections.Constant(true)).WithAlias(() => model.AllowGroupChange))
                                                                    .Add(Projections.Property(() => entity.Enabled).WithAlias(() => model.Enabled))
                                                                    .Add(Projections.Property(() => entity.Status).WithAlias(() => model.Status)))
                          .SetResultTransformer(Transformers.AliasToBean<AndroidEnterpriseModel>()).List<AndroidEnterpriseModel>();
        }

        /// <summary>
        /// Lists all enterprises with the same basic UI columns as the enabled-and-ready listing.
        /// Users who are neither super admins nor holders of rights on all groups only see
        /// enterprises whose group Id is among their top-level groups.
        /// </summary>
        public IList<AndroidEnterpriseModel> GetAllForUi(UserPoco user, Boolean isEndUserInstallation)
        {
            AndroidEnterpriseModel model = null;
            AndroidEnterprisePoco entity = null;
            Group groupEntity = null;
            var query = QueryUtils.CreateQuery(() => entity).CreateCriteria(() => entity.Group, () => groupEntity, JoinType.LeftOuterJoin)
                          .SetProjection(Projections.ProjectionList()
                                                    .Add(Projections.Property(() => entity.Id).WithAlias(() => model.Id))
                                                    .Add(Projections.Property(() => entity.Identifier).WithAlias(() => model.Identifier))
                                                    .Add(Projections.Property(() => entity.Name).WithAlias(() => model.Name))
                                                    .Add(Projections.Property(() => entity.CreationDate).WithAlias(() => model.CreationDate))
                                                    .Add(Projections.Property(() => entity.DisplayName).WithAlias(() => model.DisplayName))
                                                    .Add(Projections.Property(() => groupEntity.Id).WithAlias(() => model.GroupId))
                                                    .Add(Projections.Conditional(Restrictions.Eq(Projections.Property(() => groupEntity.Name), GroupManual.ROOT_GROUP), Projections.Constant(Localization.Instance["GroupsController_all_devices"]), Projections.Property(() => groupEntity.Name)).WithAlias(() => model.GroupName))
                                                    .Add(Projections.Conditional(Restrictions.Eq(Projections.Property(() => groupEntity.Name), GroupManual.ROOT_GROUP), Projections.Constant(!isEndUserInstallation), Projections.Constant(true)).WithAlias(() => model.AllowGroupChange))
                                                    .Add(Projections.Property(() => entity.Enabled).WithAlias(() => model.Enabled))
                                                    .Add(Projections.Property(() => entity.Status).WithAlias(() => model.Status)))
                          .SetResultTransformer(Transformers.AliasToBean<AndroidEnterpriseModel>());
            if (!ManagerCommon.IsSuperAdmin(user) && !ManagerCommon.hasAllGroupRights(user))
            {
                var groupsIds = ManagerCommon.GetTopLevelGroups(user);
                // Because the group is left-joined, enterprises without a group have a null group
                // Id, and an IN test on null never holds. Restricted users therefore never see
                // ungrouped enterprises.
                query.Add(QueryUtils.In(() => groupEntity.Id, groupsIds));
            }
            return QueryUtils.List<AndroidEnterprisePoco, AndroidEnterpriseModel>(query, () => entity, session);
        }

        /// <summary>
        /// Returns the group of every enterprise that has one. Two enterprises sharing a group
        /// yield that group twice, since no distinct is applied.
        /// </summary>
        public IList<GroupManual> GetEnterpriseGroups()
        {
            AndroidEnterprisePoco androidEnterprisePoco = null;
            return session.CreateCriteria(() => androidEnterprisePoco).Add(Restrictions.IsNotNull(Projections.Property(() => androidEnterprisePoco.Group))).SetProjection(Projections.Property(() => androidEnterprisePoco.Group)).List<GroupManual>();
        }

        /// <summary>
        /// Counts distinct names, not rows: two rows named "A" and one named "B" give 2, and null
        /// names are not counted.
        /// </summary>
        public Int32 CountAllEnterprises()
        {
            AndroidEnterprisePoco androidEnterprisePoco = null;
            return session.CreateCriteria(() => androidEnterprisePoco).SetProjection(Projections.CountDistinct(() => androidEnterprisePoco.Name)).UniqueResult<Int32>();
        }

        /// <summary>
        /// Gives one entry per enterprise: its identifier and whether it is available. IsAvailable
        /// is true only when the row is both enabled and in Ready status. Any other combination,
        /// such as enabled but not Ready, yields false.
        /// </summary>
        public IList<EnterpriseAvailabilityModel> GetEnterprisesAvailability()
        {
            AndroidEnterprisePoco androidEnterprisePoco = null;
            EnterpriseAvailabilityModel availabilityModel = null;
            return session.CreateCriteria(() => androidEnterprisePoco)
                          .SetProjection(Projections.ProjectionList()
                                                    .Add(Projections.Property(() => androidEnterprisePoco.Identifier).WithAlias(() => availabilityModel.Identifier))
                                                    .Add(Projections.Conditional(new Conjunction().Add(Restrictions.Eq(Projections.Property(() => androidEnterprisePoco.Enabled), true))
                                                                                                  .Add(Restrictions.Eq(Projections.Property(() => androidEnterprisePoco.Status), EnterpriseStatus.Ready)),
                                                                                 Projections.Constant(true), Projections.Constant(false)).WithAlias(() => availabilityModel.IsAvailable)))
                          .SetResultTransformer(Transformers.AliasToBean<EnterpriseAvailabilityModel>()).List<EnterpriseAvailabilityModel>();
        }
    }
}
