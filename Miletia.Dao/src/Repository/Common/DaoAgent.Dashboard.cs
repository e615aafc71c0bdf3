using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Miletia.Common;
using Miletia.Common.Logging;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Repository.Common
{
    /// <summary>
    /// Data-access object for <see cref="AgentPoco"/>.
    /// </summary>
    public partial class DaoAgent : DaoBase<AgentPoco, int>
    {
        /// <summary>
        /// Gets the consumption levels summary.
        /// </summary>
        /// <param name="user">The user that is performing the query.</param>
        /// <param name="breadcrumbGroup">The breadcrumb group to restrict the query with. Can be NULL.</param>
        /// <param name="breadcrumbDevice">The breadcrumb device identifier to restrict the query with. Can be EMPTY.</param>
        /// <returns>Returns the consumption levels summary.</returns>
        public IList<HealthStatus> GetDevicesCpuConsumptionLevelForDashboard(UserPoco user, int? breadcrumbGroup, Guid breadcrumbDevice)
        {
            DeviceHealthDashboardPoco deviceHealthDashboard = null;

            try
            {
                // The breadcrumb query narrows to the user's scope and to the selected group or
                // device; only the processor load column is projected.
                return InitBreadcrumbQuery(() => deviceHealthDashboard, user, breadcrumbGroup, breadcrumbDevice)
                    .SetProjection(Projections.Property(() => deviceHealthDashboard.CpuConsumption))
                    .List<HealthStatus>();
            }
            catch (Exception)
            {
                // Any query failure yields an empty list, so the dashboard shows no data instead
                // of an error; the exception is not logged here.
                return new List<HealthStatus>();
            }
        }

        /// <summary>
        /// Gets the consumption levels summary.
        /// </summary>
        /// <param name="user">The user that is performing the query.</param>
        /// <param name="breadcrumbGroup">The breadcrumb group to restrict the query with. Can be NULL.</param>
        /// <param name="breadcrumbDevice">The breadcrumb device identifier to restrict the query with. Can be EMPTY.</param>
        /// <returns>Returns the consumption levels summary.</returns>
        public IList<HealthStatus> GetDevicesRamConsumptionLevelForDashboard(UserPoco user, int? breadcrumbGroup, Guid breadcrumbDevice)
        {
            DeviceHealthDashboardPoco deviceHealthDashboard = null;

            try
            {
                // Same shape as the processor query, projecting the memory load column instead.
                return InitBreadcrumbQuery(() => deviceHealthDashboard, user, breadcrumbGroup, breadcrumbDevice)
                    .SetProjection(Projections.Property(() => deviceHealthDashboard.RamConsumption))
                    .List<HealthStatus>();
            }
            catch (Exception)
            {
                return new List<HealthStatus>();
            }
        }

        /// <summary>
        /// Gets the security summary for the dashboard.
        /// </summary>
        /// <param name="user">The user that is performing the query.</param>
        /// <param name="breadcrumbGroup">The breadcrumb group to restrict the query with. Can be NULL.</param>
        /// <param name="breadcrumbDevice">The breadcrumb device identifier to restrict the query with. Can be EMPTY.</param>
        /// <returns>Returns the security summary for the dashboard.</returns>
        public IList<DeviceSecurityDashboardPoco> GetSecurityForDashboard(UserPoco user, int? breadcrumbGroup, Guid breadcrumbDevice)
        {
            DeviceSecurityDashboardPoco deviceSecurityDashboard = null;

            try
            {
                // Returns whole security rows for each device in the user's scope and breadcrumb.
                return InitBreadcrumbQuery(() => deviceSecurityDashboard, user, breadcrumbGroup, breadcrumbDevice)
                    .List<DeviceSecurityDashboardPoco>();
            }
            catch (Exception)
            {
                return new List<DeviceSecurityDashboardPoco>();
            }
        }

        /// <summary>
        /// Gets the updates summary for the dashboard.
        /// </summary>
        /// <param name="user">The user that is performing the query.</param>
        /// <param name="breadcrumbGroup">The breadcrumb group to restrict the query with. Can be NULL.</param>
        /// <param name="breadcrumbDevice">The breadcrumb device identifier to restrict the query with. Can be EMPTY.</param>
        /// <returns>Returns the updates summary for the dashboard.</returns>
        public IList<UpdateDetails> GetUpdatesForDashboard(UserPoco user, int? breadcrumbGroup, Guid breadcrumbDevice)
        {
            // The dashboard row being read; both subqueries below are correlated to it by Id, so
            // each agent's counts are computed on its own row only.
            UpdatesDashboardPoco poco = null;

            #region +++ Interface Amenities: Pending Updates and Critical Updates +++
            UpdatesDashboardPoco subPoco1 = null;
            AgentUpdatePoco subAgentUpdate1 = null;
            UpdatePoco subUpdate1 = null;

            UpdatesDashboardPoco subPoco2 = null;
            AgentUpdatePoco subAgentUpdate2 = null;
            UpdatePoco subUpdate2 = null;
            #endregion

            UpdateDetails updateDetails = null;

            try
            {
                #region +++ Interface CountCriticalAgentsForUpdateDashboard +++
                // Counts, for the current dashboard row only, updates that are definition or
                // security updates, marked for installation, and rated Critical.
                DetachedCriteria query1 = QueryUtils.CreateSubQuery(() => subPoco1)
                    .CreateCriteria(() => subPoco1.Updates, () => subAgentUpdate1)
                    .CreateCriteria(() => subAgentUpdate1.Update, () => subUpdate1)
                    .Add(Restrictions.EqProperty(Projections.Property(() => poco.Id), Projections.Property(() => subPoco1.Id)))
                    .Add(Restrictions.Disjunction()
                        .Add(Restrictions.Eq(Projections.Property(() => subAgentUpdate1.Category), UpdateCategory.DefinitionUpdate))
                        .Add(Restrictions.Eq(Projections.Property(() => subAgentUpdate1.Category), UpdateCategory.SecurityUpdate)))
                    .Add(Restrictions.Eq(Projections.Property(() => subUpdate1.DeploymentAction), DeploymentAction.Install))
                    .Add(Restrictions.Eq(Projections.Property(() => subUpdate1.Severity), MSRCSeverity.Critical))
                    .SetProjection(Projections.Count(() => subUpdate1.Id));
                #endregion +++ Interface CountCriticalAgentsForUpdateDashboard +++


                #region +++ Interface CountPendingAgentsForUpdateDashboard +++
                // Same as the critical count but without the severity filter, so any pending
                // definition or security update to install makes the device count as having
                // updates.
                DetachedCriteria query2 = QueryUtils.CreateSubQuery(() => subPoco2)
                    .CreateCriteria(() => subPoco2.Updates, () => subAgentUpdate2)
                    .CreateCriteria(() => subAgentUpdate2.Update, () => subUpdate2)
                    .Add(Restrictions.Disjunction()
                        .Add(Restrictions.Eq(Projections.Property(() => subAgentUpdate2.Category), UpdateCategory.DefinitionUpdate))
                        .Add(Restrictions.Eq(Projections.Property(() => subAgentUpdate2.Category), UpdateCategory.SecurityUpdate)))
                    .Add(Restrictions.Eq(Projections.Property(() => subUpdate2.DeploymentAction), DeploymentAction.Install))
                    .Add(Restrictions.EqProperty(Projections.Property(() => poco.Id), Projections.Property(() => subPoco2.Id)))
                    .SetProjection(Projections.Count(() => subUpdate2.Id));
                #endregion +++ Interface CountPendingAgentsForUpdateDashboard +++

                // Each count is folded to 0 or 1 and cast to Boolean, so the result says whether
                // updates exist, not how many; the aliases must match UpdateDetails property names
                // for AliasToBean to fill them.
                return InitBreadcrumbQuery(() => poco, user, breadcrumbGroup, breadcrumbDevice)
                    .SetProjection(
                        Projections.Cast(NHibernateUtil.Boolean, Projections.Conditional(Restrictions.Eq(Projections.SubQuery(query1), 0), Projections.Constant(0), Projections.Constant(1))).WithAlias(() => updateDetails.HasCriticalUpdates),
                        Projections.Cast(NHibernateUtil.Boolean, Projections.Conditional(Restrictions.Eq(Projections.SubQuery(query2), 0), Projections.Constant(0), Projections.Constant(1))).WithAlias(() => updateDetails.HasUpdates),
                        Projections.Property(() => poco.Id).WithAlias(() => updateDetails.AgentId),
                        Projections.Property(() => poco.OSFamily).WithAlias(() => updateDetails.OsFamily)
                    ).SetResultTransformer(Transformers.AliasToBean<UpdateDetails>())
                    .List<UpdateDetails>();
            }
            catch (Exception)
            {
                // Failures return an empty list without logging, matching the other dashboard
                // queries.
                return new List<UpdateDetails>();
            }
        }

        /// <summary>
        /// Gets the online / offline devices.
        /// </summary>
        /// <param name="breadcrumbGroup">The breadcrumb group to restrict the query with. Can be NULL.</param>
        /// <param name="breadcrumbDevice">The breadcrumb device identifier to restrict the query with. Can be EMPTY.</param>
        /// <param name="excludeAndroidAgents">True for not taking into account android agents.</param>
        /// <returns>Returns the online / offline devices.</returns>
        public IList<object> GetOnlineOfflineDevices(int? breadcrumbGroup, Guid breadcrumbDevice, bool excludeAndroidAgents)
        {
            OnOffQuickReportPoco onOffQuickReport = null;

            try
            {
                // Builds a per-row status inside the query: Unknown wins and maps to value 0;
                // otherwise any connection state other than Offline maps to that state's value
                // plus 2; only Offline rows fall through to the incident check, which gives
                // InIncident or Offline as OnOffDashboardPoco.Status does.
                var onOffStatus = Projections.Conditional(
                    Restrictions.Eq(Projections.Property(() => onOffQuickReport.Unknown), true),
                    Projections.Cast(NHibernateUtil.Enum(typeof(OnOffStatus)), Projections.Constant(0)),
                    Projections.Conditional(
                        Restrictions.Not(Restrictions.Eq(Projections.Property(() => onOffQuickReport.AgentConnectionState), AgentConnectionState.Offline)),
                        Projections.Cast(NHibernateUtil.Enum(typeof(OnOffStatus)), QueryUtils.CreateAdditionProjection(Projections.Property(() => onOffQuickReport.AgentConnectionState), Projections.Constant(2))),
                        Projections.Conditional(
                            Restrictions.Eq(Projections.Property(() => onOffQuickReport.InIncident), true),
                            Projections.Cast(NHibernateUtil.Enum(typeof(OnOffStatus)), Projections.Constant(OnOffStatus.InIncident)),
                            Projections.Cast(NHibernateUtil.Enum(typeof(OnOffStatus)), Projections.Constant(OnOffStatus.Offline)))
                    )
                );

                // Unlike the other dashboard queries this one takes no user, so it is not narrowed
                // to the groups a user may manage.
                var query = QueryUtils.CreateCriteria(session, () => onOffQuickReport);
                // Restrictions are applied before the projection; the breadcrumb narrows to a
                // group when one is given and to a device when the identifier is not empty.
                query = QueryUtils.ApplyBreadcrumb(query, () => onOffQuickReport, breadcrumbGroup, breadcrumbDevice);
                query = QueryUtils.ApplyAndroidRestrictions(query, () => onOffQuickReport, excludeAndroidAgents);
                // Result rows are object arrays whose element order is fixed by this projection
                // list: MAC, IP, machine name, group name, group hierarchy and status; callers
                // index by position, so reordering breaks them.
                query.SetProjection(
                        Projections.Property(() => onOffQuickReport.MacAddress),
                        Projections.Property(() => onOffQuickReport.IpAddress),
                        Projections.Property(() => onOffQuickReport.MachineName),
                        BreadcrumbUtils.GetGroupNameSubQuery<OnOffQuickReportPoco>(() => onOffQuickReport),
                        BreadcrumbUtils.BuildGroupHierarchy<OnOffQuickReportPoco>(breadcrumbGroup, () => onOffQuickReport, ">"),
                        onOffStatus
                );

                return query.List<object>();
            }
            catch (Exception)
            {
                // Failures return an empty list, which callers cannot tell apart from no devices.
                return new List<object>();
            }
        }

        /// <summary>
        /// Returns the enrolled agents identifiers in what the user specified is allowed to manage.
        /// </summary>
        /// <param name="grantable">The scope to restrict which groups will take into account for the "in scope" notion.</param>
        /// <param name="excludeAndroidAgents">True for not taking into account android agents.</param>
        /// <returns>Returns a list containing the enrolled agent identifiers.</returns>
        public IList<int> GetEnrolledInScope(IGrantable grantable, bool excludeAndroidAgents)
        {
            AgentEnrolledViewPoco entity = null;

            try
            {
                // Enrolled agents only, then narrowed to the groups the grantable may manage;
                // unassigned devices are never included for this scope.
                var query = QueryUtils.CreateCriteria(session, () => entity);
                query = QueryUtils.ApplyAgentEnrolledRestriction(query, () => entity);
                query = QueryUtils.ApplyAndroidRestrictions(query, () => entity, excludeAndroidAgents);
                // GroupsGranted must not be null, or ToArray throws inside the try and the method
                // logs and returns an empty list.
                query = QueryUtils.WithAgentInGroups(query, () => entity, grantable.GroupsGranted.ToArray(), false);
                query.SetProjection(Projections.Property(() => entity.Id));

                return query.List<int>();
            }
            catch (Exception ex)
            {
                // Unlike the dashboard queries, failures here are logged before the empty list is
                // returned.
                Logger.GetLogger(this).Error(ex);

                return new List<int>();
            }
        }

        /// <summary>
        /// Returns the enrolled agents identifiers in the specified scope via group identifiers parameter.
        /// </summary>
        /// <param name="groups">The groups to restrict which groups will take into account for the "in scope" notion. If no group is specified, just returns all devices.</param>
        /// <param name="includeUnassigned">True for taking into account unassigned groups.</param>
        /// <param name="excludeAndroidAgents">True for not taking into account android agents.</param>
        /// <returns>Returns a list containing the enrolled agent identifiers.</returns>
        public IList<int> GetEnrolledInGroups(IList<GroupManual> groups, bool includeUnassigned, bool excludeAndroidAgents)
        {
            AgentEnrolledViewPoco entity = null;

            try
            {
                var query = QueryUtils.CreateCriteria(session, () => entity);
                query = QueryUtils.ApplyAgentEnrolledRestriction(query, () => entity);
                query = QueryUtils.ApplyAndroidRestrictions(query, () => entity, excludeAndroidAgents);
                // A null group list is passed on as null, which per the parameter description
                // returns devices from every group.
                query = QueryUtils.WithAgentInGroups(query, () => entity, groups == null ? null : groups.ToArray(), includeUnassigned);
                query.SetProjection(Projections.Property(() => entity.Id));

                return query.List<int>();
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);

                return new List<int>();
            }
        }

        /// <summary>
        /// Returns the not enrolled agents identifiers in what the user specified is allowed to manage.
        /// </summary>
        /// <param name="grantable">The scope to restrict which groups will take into account for the "in scope" notion.</param>
        /// <param name="excludeAndroidAgents">True for not taking into account android agents.</param>
        /// <returns>Returns a list containing the not enrolled agent identifiers.</returns>
        public IList<int> GetNotEnrolledInScope(IGrantable grantable, bool excludeAndroidAgents)
        {
            AgentEnrolledViewPoco entity = null;

            try
            {
                // Mirrors GetEnrolledInScope with the not-enrolled restriction in place of the
                // enrolled one.
                var query = QueryUtils.CreateCriteria(session, () => entity);
                query = QueryUtils.ApplyAgentNotEnrolledRestriction(query, () => entity);
                query = QueryUtils.ApplyAndroidRestrictions(query, () => entity, excludeAndroidAgents);
                query = QueryUtils.WithAgentInGroups(query, () => entity, grantable.GroupsGranted.ToArray(), false);
                query.SetProjection(Projections.Property(() => entity.Id));

                return query.List<int>();
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);

                return new List<int>();
            }
        }

        /// <summary>
        /// Returns the not enrolled agents identifiers in the specified scope via group identifiers parameter.
        /// </summary>
        /// <param name="groups">The groups to restrict which groups will take into account for the "in scope" notion. If no group is specified, just returns all devices.</param>
        /// <param name="includeUnassigned">True for taking into account unassigned groups.</param>
        /// <param name="excludeAndroidAgents">True for not taking into account android agents.</param>
        /// <returns>Returns a list containing the not enrolled agent identifiers.</returns>
        public IList<int> GetNotEnrolledInGroups(IList<GroupManual> groups, bool includeUnassigned, bool excludeAndroidAgents)
        {
            AgentEnrolledViewPoco entity = null;

            try
            {
                // Mirrors GetEnrolledInGroups with the not-enrolled restriction in place of the
                // enrolled one.
                var query = QueryUtils.CreateCriteria(session, () => entity);
                query = QueryUtils.ApplyAgentNotEnrolledRestriction(query, () => entity);
                query = QueryUtils.ApplyAndroidRestrictions(query, () => entity, excludeAndroidAgents);
                query = QueryUtils.WithAgentInGroups(query, () => entity, groups == null ? null : groups.ToArray(), includeUnassigned);
                query.SetProjection(Projections.Property(() => entity.Id));

                return query.List<int>();
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);

                return new List<int>();
            }
        }

        /// <summary>
        /// Gets the number of enrolled devices.
        /// </summary>
        /// <param name="user">The user that is performing the query.</param>
        /// <param name="breadcrumbGroup">The breadcrumb group to restrict the query with. Can be NULL.</param>
        /// <param name="breadcrumbDevice">The breadcrumb device identifier to restrict the query with. Can be EMPTY.</param>
        /// <returns>Returns the number of enrolled devices.</returns>
        public int CountEnrolledForDashboard(UserPoco user, int? breadcrumbGroup, Guid breadcrumbDevice)
        {
            AgentEnrolledViewPoco entity = null;

            try
            {
                // The enrolled restriction is applied on top of the user and breadcrumb scope, and
                // only the row count is read.
                return QueryUtils
                    .ApplyAgentEnrolledRestriction(InitBreadcrumbQuery(() => entity, user, breadcrumbGroup, breadcrumbDevice), () => entity)
                    .SetProjection(Projections.RowCount())
                    .UniqueResult<int>();
            }
            catch (Exception)
            {
                // A failure reports zero enrolled devices, with nothing logged.
                return 0;
            }
        }
    }
}
