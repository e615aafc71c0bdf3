/*
 * Runs NHibernate queries over registered applications (ApplicationGlobalPoco), the agents linked
 * to them and per-device administrator and USB data. Most application queries follow one pattern:
 * a QueryUtils root query on the application, a join to its enrolled agents, then the shared
 * extensions for user scope, breadcrumb group or device, and Android exclusion, and finally a
 * projection or result transformer. The two report methods build QueryOver projections and return
 * untyped rows whose column order is fixed by their select lists. All queries and deletes go
 * through the session and transaction inherited from DaoBase.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect.Function;
using NHibernate.Impl;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using NHibernate.Type;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao.Grids;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Utils;
using Miletia.Dao.Utils.Models;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.ReadOnly;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;

namespace Miletia.Dao.Repository.Inventory
{
    /// <summary>
    /// Repository keyed on ApplicationGlobalPoco with int ids; every method reads or deletes
    /// through the inherited session.
    /// </summary>
    public class DaoInventoryMulti : DaoBase<ApplicationGlobalPoco, int>
    {
	    public DaoInventoryMulti(DaoTransaction transaction)
	      : base(transaction, null)
	    {
	    }

        /// <summary>
        /// Returns the list of devices where the application is installed
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="user"></param>
        /// <param name="breadcrumbGroup"></param>
        /// <param name="breadcrumbDevice"></param>
        /// <param name="excludeAndroidAgents"></param>
        /// <returns></returns>
        public IList<int> GetDevicesIdForInstalledApplication(int appId, UserPoco user, 
			int? breadcrumbGroup, Guid breadcrumbDevice, bool excludeAndroidAgents)
        {
            // These locals are never assigned; NHibernate reads only their names from the lambdas
            // and uses them as query aliases.
            ApplicationGlobalPoco entity = null;
            AgentEnrolledViewPoco agentEntity = null;

            // The root query is limited to the single application whose Id equals appId, so the
            // join below only reaches that application's agents.
            var query = QueryUtils
								.CreateQuery(() => entity)
								.Add(Restrictions.Eq(Projections.Property(() => entity.Id), appId));

						// The agent filters are added before SetProjection, which replaces the
						// selected columns with the agent id alone. Each result row is then one
						// linked agent that is enrolled, within the user's scope, inside the
						// breadcrumb and not an excluded Android agent.
						var criteria = QueryUtils
	                        .CreateCriteria(query, () => entity.Agents, () => agentEntity) //agent details
													.ApplyAgentEnrolledRestriction(() => agentEntity)
	                        .ApplyUserScope(() => agentEntity, user)
	                        .ApplyBreadcrumb(() => agentEntity, breadcrumbGroup, breadcrumbDevice)
													.ApplyAndroidRestrictions(() => agentEntity, excludeAndroidAgents)
												  .SetProjection(Projections.ProjectionList()
														  .Add(Projections.Property(() => agentEntity.Id)));

						// QueryUtils.List needs an out total, but this method discards it.
						int count;
            // Returns the agent ids, not application ids; an application with no matching agents
            // gives an empty list.
            return QueryUtils.List<ApplicationGlobalPoco, int>(criteria, () => entity, session, out count);

        }

        /// <summary>
        /// Every DeviceAdministratorPoco whose joined AgentGroupView has this id is loaded and then
        /// deleted through the session, one Delete per record. If no records match, nothing
        /// happens.
        /// </summary>
        public void ClearAdministratorsForAgent(int agentId)
        {
            DeviceAdministratorPoco record = null;
	        AgentGroupViewPoco AgentGroupView = null;

            foreach (var item in session.QueryOver(() => record)
                .JoinAlias(x => x.AgentGroupView, () => AgentGroupView)
                .Where(() => AgentGroupView.Id == agentId)
                .List())
            {
                session.Delete(item);
            }
        }

		/// <summary>
		/// Returns the list of applications that have been already registered before
		/// All applications should have also some details that can be retrieved from "Winget" repository
		/// </summary>
		/// <returns></returns>
        public IList<ApplicationGlobalPoco> GetAllApplications()
        {
            // Cacheable lets NHibernate answer repeat calls from its query cache when that cache
            // is enabled.
            var entity = session.QueryOver<ApplicationGlobalPoco>();
            entity.Cacheable();

            return entity.List();
        }

        /// <summary>
        /// Returns at most top agents that have application data rows but are not linked to any
        /// registered application yet. No ordering is applied, so the database decides which rows
        /// fill the limit.
        /// </summary>
        public IList<AgentLightWithAppDetailsPoco> GetAllExistingApplicationsNotProcessed(int top)
        {
	        AgentGroupViewPoco Agents = null;
            AgentLightWithAppDetailsPoco AgentLightWithAppDetailsPoco = null;

            // Correlated subquery: it points at the outer alias's InventoryId, so the EXISTS holds
            // only for agents with at least one ApplicationDataReadOnlyPoco row.
            var subQueryApps = QueryOver.Of<ApplicationDataReadOnlyPoco>()
                                        .Where(x => x.InventoryId == AgentLightWithAppDetailsPoco.InventoryId)
                                        .Select(x => x.InventoryId);

            // Distinct ids of every agent already linked to any application; the NOT IN below
            // drops those agents.
            var appsProcessedQueryOver = QueryOver.Of<ApplicationGlobalPoco>()
                             .JoinAlias(x => x.Agents, () => Agents)
                             .Select(Projections.Distinct(Projections.Property<ApplicationGlobalPoco>(s => Agents.Id)));


            return session.QueryOver(() => AgentLightWithAppDetailsPoco)
                .WithSubquery.WhereProperty(() => AgentLightWithAppDetailsPoco.Id).NotIn(appsProcessedQueryOver)
                .WithSubquery.WhereExists(subQueryApps)
                .Take(top)
                .List();
        }

        /// <summary>
        /// Returns the installed applications grouped by application with the number of devices having each one
        /// </summary>
        /// <returns></returns>
        public IList<InstalledAppsMultiBean> GetAllApplications(UserPoco user, GridParameters gridParameters, out int totalRows,
			int? breadcrumbGroup, Guid breadcrumbDevice, bool excludeAndroidAgents)
        {
            // The bean is only an alias source for WithAlias; AliasToBean later fills real
            // instances by matching those alias names to its properties.
            InstalledAppsMultiBean model = null;
            ApplicationGlobalPoco entity = null;
            AgentEnrolledViewPoco agentEntity = null;

            // Maps grid column names to projections for QueryUtils.List. A column named "Count"
            // resolves to the same agent-id count the select list uses, and every other name is
            // looked up as a property of the application.
            var projectionBuilder = new ProjectionBuilder(field => field != "Count"
                ? QueryUtils.FindProperty(() => entity, field)
                : new TypedProjection(Projections.Count(() => agentEntity.Id), typeof(AgentEnrolledViewPoco)));

            // Grouping on all seven application columns while counting agent ids yields one row
            // per application with its number of matching agents. For example, an application
            // linked to three enrolled, in-scope agents gives Count 3. Applications with no
            // matching agents are dropped by the inner join.
            var criteria = QueryUtils
                            .CreateCriteria(QueryUtils.CreateQuery(() => entity), () => entity.Agents, () => agentEntity) //agent details
                            .ApplyAgentEnrolledRestriction(() => agentEntity)
                            .ApplyUserScope(() => agentEntity, user)
                            .ApplyBreadcrumb(() => agentEntity, breadcrumbGroup, breadcrumbDevice)
                            .ApplyAndroidRestrictions(() => agentEntity, excludeAndroidAgents)
                            .SetProjection(Projections.ProjectionList()
                                .Add(Projections.GroupProperty(Projections.Property(() => entity.Id)).WithAlias(() => model.Id))
                                .Add(Projections.GroupProperty(Projections.Property(() => entity.Publisher)).WithAlias(() => model.Publisher))
                                .Add(Projections.GroupProperty(Projections.Property(() => entity.Name)).WithAlias(() => model.Name))
                                .Add(Projections.GroupProperty(Projections.Property(() => entity.Version)).WithAlias(() => model.Version))
                                .Add(Projections.GroupProperty(Projections.Property(() => entity.WingetAvailablePackageName)).WithAlias(() => model.WingetAvailablePackageName))
                                .Add(Projections.GroupProperty(Projections.Property(() => entity.WingetAvailableVersion)).WithAlias(() => model.WingetAvailableVersion))
                                .Add(Projections.GroupProperty(Projections.Property(() => entity.WingetAvailableUpdate)).WithAlias(() => model.WingetAvailableUpdate))
                                .Add(Projections.Count(() => agentEntity.Id).WithAlias(() => model.Count)))
                            .SetResultTransformer(Transformers.AliasToBean<InstalledAppsMultiBean>());

            // QueryUtils.List applies the grid parameters, sets totalRows and returns the
            // transformed beans.
            return QueryUtils.List<ApplicationGlobalPoco, InstalledAppsMultiBean>(criteria, () => entity, session, out totalRows, gridParameters, projectionBuilder);
        }

		/// <summary>
		/// When the user cannot see all devices, adds an IN condition on the query's Id. The
		/// subquery lists the distinct AgentGroupView ids reached from ApplicationDataReadOnlyPoco
		/// rows, narrowed by QueryUtils.FilterOnUserScope. Users who can see everything get no
		/// extra condition. The AgentGroupView argument is used only as an alias.
		/// </summary>
		private void AddSubQueryFilterForUserScope(UserPoco user, AgentGroupViewPoco AgentGroupView, IQueryOver<ApplicationGlobalPoco, ApplicationGlobalPoco> query)
		{
           if (!ManagerCommon.CanSeeAllDevicesIncludingNotAssigned(user))
            {

                var subQuery = QueryOver.Of<ApplicationDataReadOnlyPoco>()
                                              .JoinAlias(x => x.AgentGroupView, () => AgentGroupView)
                                              .Select(Projections.Distinct(Projections.Property<ApplicationDataReadOnlyPoco>(s => AgentGroupView.Id)));

                QueryUtils.FilterOnUserScope(subQuery, user, AgentGroupView, transaction);

                query.WithSubquery.WhereProperty(x => x.Id).In(subQuery);
            }

		}

		/// <summary>
		/// Returns all Applications installed on all Windows agents
		/// </summary>
		/// <returns></returns>
        public IList<ApplicationGlobalPoco> GetAllWindowsApplications()
        {
            ApplicationGlobalPoco entity = null;
            AgentEnrolledViewPoco agentEntity = null;

						// The join returns one row per application and Windows agent pair.
						// DistinctRootEntity collapses these, so an application on five Windows
						// agents appears once rather than five times.
						var list = QueryUtils
	                        .CreateCriteria(QueryUtils.CreateQuery(() => entity), () => entity.Agents, () => agentEntity)  //agent details
                            .ApplyAgentEnrolledRestriction(() => agentEntity)
													.Add(Restrictions.Eq(Projections.Property(() => agentEntity.OSFamily), OSFamily.Windows))  //Windows only                        
							.SetResultTransformer(CriteriaSpecification.DistinctRootEntity)
							.GetExecutableCriteria(session);

            return list.List<ApplicationGlobalPoco>();
        }

        /// <summary>
        /// Returns all Applications installed on Windows agents filtering out the ones that come from Microsoft Store
        /// </summary>
        /// <returns></returns>
        public IList<ApplicationGlobalPoco> GetAllWindowsApplicationsExceptStore()
        {
            ApplicationGlobalPoco entity = null;
            AgentEnrolledViewPoco agentEntity = null;

						// Same query as GetAllWindowsApplications, plus an exact-match exclusion
						// of the publisher "Microsoft Store". In SQL, NOT (Publisher = value) is
						// unknown when Publisher is null, so applications with no publisher are
						// excluded as well.
						var list = QueryUtils
																.CreateCriteria(QueryUtils.CreateQuery(() => entity), () => entity.Agents, () => agentEntity) //agent details
                                                                .ApplyAgentEnrolledRestriction(() => agentEntity)
                                                                .Add(Restrictions.Eq(Projections.Property(() => agentEntity.OSFamily), OSFamily.Windows)) //Windows only
																.Add(Restrictions.Not(
                                                                        Restrictions.Eq(Projections.Property(() => entity.Publisher), "Microsoft Store")
                                                                    ))
																.SetResultTransformer(CriteriaSpecification.DistinctRootEntity)
																.GetExecutableCriteria(session);

            return list.List<ApplicationGlobalPoco>();
        }

        /// <summary>
        /// Returns all devices in the Admin scope having member of administrator groups on the device
        /// </summary>
        /// <returns></returns>
        public IList<object> GetDevicesLocalAdministratorsAccounts(int? group, Guid deviceIdentifier, bool excludeAndroid)
        {
            DeviceAdministratorPoco deviceAdministrator = null;
            AgentGroupViewPoco AgentGroupView = null;

            // Starts from administrator records joined to their AgentGroupView and keeps only
            // enrolled agents, leaving out Android agents when excludeAndroid is set.
            var query = session.QueryOver(() => deviceAdministrator)
                .JoinAlias(x => x.AgentGroupView, () => AgentGroupView)
                .AddAgentEnrolledRestriction(AgentGroupView)
                .ApplyAndroidRestrictions(AgentGroupView, excludeAndroid);

            // Narrows the rows to the breadcrumb device or group passed by the caller.
            query.AddSubQueryFilter(AgentGroupView, deviceIdentifier, group);

            // The name filter is optional. If reading or parsing the config throws, the error is
            // logged and the report runs without the filter.
            try
            {
                var manager = new DaoManagerConfiguration(transaction);
                var list = manager.RetrieveConfig("QUICK_REPORT.DEVICE_ADMINISTRATORS_FILTER");
                // The config value must be a JSON array of strings. Each entry adds a NOT-equal
                // condition on FullName, so ["A","B"] drops administrators whose full name is
                // exactly A or B. A missing or empty value adds no condition.
                if (!string.IsNullOrEmpty(list))
                {
                    var words = JsonConvert.DeserializeObject<string[]>(list);
                    foreach (var value in words)
                    {
                        query.Where(Restrictions.Not(Restrictions.Eq(Projections.Property(() => deviceAdministrator.FullName), value)));
                    }
                }
            }
            catch(Exception exc)
            {
                Logger.GetLogger(this).Error("Error while retrieving config", exc);
            }

            

            // Each returned element holds these eight values in this order: machine name, the
            // group's name from a scalar GroupManual subquery, the group hierarchy joined with
            // ">", then the administrator's name, membership, full name, description and status.
            query.SelectList(list => list
                .Select(Projections.Property(() => AgentGroupView.MachineName))
                .SelectSubQuery(QueryOver.Of<GroupManual>()
                    .Select(x => x.Name)
                    .Where(x => x.Id == AgentGroupView.Group))
                .Select(BreadcrumbUtils.BuildGroupHierarchy(group, () => AgentGroupView, ">"))
                .Select(Projections.Property(() => deviceAdministrator.Name))
                .Select(Projections.Property(() => deviceAdministrator.Membership))
                .Select(Projections.Property(() => deviceAdministrator.FullName))
                .Select(Projections.Property(() => deviceAdministrator.Description))
                .Select(Projections.Property(() => deviceAdministrator.Status))
            );

			return query.List<object>();
        }

        /// <summary>
        /// Returns all devices in the Admin scope having usb permissions
        /// </summary>
        /// <returns></returns>
        public IList<object> GetDevicesUsbPermissions(int? group, Guid deviceIdentifier, bool excludeAndroid)
        {
            // USB report over AgentPoco. The default inner join on Group keeps only agents that
            // have a group.
            AgentPoco agent = null;
						GroupManual groupManual = null;

						var query = session.QueryOver(() => agent)
                .JoinAlias(x => x.Group, () => groupManual)
                .AddAgentEnrolledRestriction(agent)
                .ApplyAndroidRestrictions(agent, excludeAndroid);

						GroupManual groupLevel1 = null;
						GroupManual groupLevel2 = null;
						GroupManual groupLevel3 = null;
						GroupManual groupLevel4 = null;
						GroupManual groupLevel5 = null;
						GroupManual groupLevel6 = null;
						GroupManual groupLevel7 = null;

						// The seven group levels are joined with left outer joins, so an agent
						// with fewer levels still appears, with nulls for the missing ones.
						query.JoinAlias(() => agent.GroupLevel1, () => groupLevel1, JoinType.LeftOuterJoin)
						  .JoinAlias(() => agent.GroupLevel2, () => groupLevel2, JoinType.LeftOuterJoin)
						  .JoinAlias(() => agent.GroupLevel3, () => groupLevel3, JoinType.LeftOuterJoin)
						  .JoinAlias(() => agent.GroupLevel4, () => groupLevel4, JoinType.LeftOuterJoin)
						  .JoinAlias(() => agent.GroupLevel5, () => groupLevel5, JoinType.LeftOuterJoin)
						  .JoinAlias(() => agent.GroupLevel6, () => groupLevel6, JoinType.LeftOuterJoin)
						  .JoinAlias(() => agent.GroupLevel7, () => groupLevel7, JoinType.LeftOuterJoin);

						// Narrows the rows to the breadcrumb device or group, as in the
						// administrators report.
						query.AddSubQueryFilter(agent, deviceIdentifier, group);

            // Each row holds MAC address, IP address, machine name, group name, hierarchy string,
            // a USB-storage-allowed flag and the read-only flag. The allowed flag inverts
            // UsbStorageDisable: true gives false, and false or null gives true.
            query.SelectList(list => list
                .Select(x => x.MacAddress)
                .Select(x => x.IpAddress)
                .Select(Projections.Property(() => agent.MachineName))
                .Select(Projections.Property(() => groupManual.Name))
                .Select(BreadcrumbUtils.BuildGroupHierarchy(group, agent, ">"))

								.Select(Projections.Conditional(
									 Restrictions.Eq(Projections.Property(() => agent.UsbStorageDisable), true), 
									 Projections.Constant(false), 
									 Projections.Constant(true)))

                .Select(Projections.Property(() => agent.UsbStorageReadOnly))
            );

            return query.List<object>();
        }

        /// <summary>
        /// Looks up one application by exact name, version and publisher. SingleOrDefault returns
        /// null when nothing matches and throws when more than one row matches.
        /// </summary>
        public virtual ApplicationGlobalPoco GetFromData(string name, string version, string publisher)
        {
            return session.QueryOver<ApplicationGlobalPoco>()
                .Where(x => x.Name == name)
                .And(x => x.Version == version)
                .And(x => x.Publisher == publisher)
                .Cacheable()
                .SingleOrDefault();
        }
    }
}
