/*
 * Adds read-only NHibernate queries to the agent data access object, all run through the class's
 * shared session. They cover missing-patch counts by severity, agent identifier lookup, agent
 * version counts per OS, Wake-on-LAN MAC addresses and dashboard breakdowns. The patch and
 * dashboard queries catch every exception and return an empty list, so callers see a failure the
 * same way as an empty result. The dashboard methods share one entry point, InitBreadcrumbQuery,
 * which applies the user, group and device scope before each method adds its own projection.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Dao.Grids;
using Miletia.Dao.Utils;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Identity;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Manager.Common.Domain.WebManager;

#endregion

namespace Miletia.Dao.Repository.Common
{
    /// <summary>
    /// Data Access Object for <see cref="AgentPoco"/>.
    /// </summary>
    public partial class DaoAgent
    {
        /// <summary>
        /// Returns one row per update severity as [severity, number of distinct updates], highest
        /// severity first. It counts updates that are not installed and not failed, on agents that
        /// are enrolled, TrialLimited, not removed, at or above the patch-management minimal agent
        /// version, and within the given groups. Because the count is distinct on update Id, one
        /// update missing on five agents counts once.
        /// </summary>
        public IList<object[]> GetMissingPatchesStatus(GroupManual[] groups, bool includeUnassigned,
            bool excludeAndroidAgents)
        {
            try
            {
                // These aliases stay null and are only read inside expression lambdas, where
                // NHibernate turns them into alias names; they are never dereferenced at run time.
                AgentUpdatePoco agentUpdateAlias = null;
                AgentPoco agentAlias = null;
                UpdatePoco updateAlias = null;

                // Both sides of the version test go through QueryUtils' version-number conversion,
                // so the column and the configured minimum use the same numeric encoding. The
                // UpdatePoco join is created only after the agent filters, and grouping by
                // severity is what makes the distinct count per severity.
                return
                    session.CreateCriteria<AgentUpdatePoco>(() => agentUpdateAlias)
                        .Add(Restrictions.Eq(Projections.Property(() => agentUpdateAlias.IsInstalled), false))
                        .Add(Restrictions.Not(Restrictions.Eq(Projections.Property(() => agentUpdateAlias.Status), AgentUpdateStatus.Failed)))
                        .CreateCriteria<AgentPoco>(() => agentUpdateAlias.Agent, () => agentAlias)
                        .Add(Restrictions.Eq(Projections.Property(() => agentAlias.EnrollementState), EnrollementState.Enrolled))
                        .Add(Restrictions.Eq(Projections.Property(() => agentAlias.Licence), LicenseType.TrialLimited))
                        .Add(Restrictions.Eq(Projections.Property(() => agentAlias.Removed), false))
                        .Add(
                            Restrictions.Ge(QueryUtils.GetVersionNumberProjection(Projections.Property(() => agentAlias.DeviceAgentVersion)),
                                QueryUtils.GetVersionNumber(GlobalManagerData.PatchManagementMinimalVersion)))
                        .WithAgentInGroups(() => agentAlias, groups, includeUnassigned)
                        .ApplyAndroidRestrictions(excludeAndroidAgents)
                        .CreateCriteria<UpdatePoco>(() => agentUpdateAlias.Update, () => updateAlias)
                        .AddOrder(Projections.Property(() => updateAlias.Severity), SortOrder.Descending)
                        .SetProjection(
                            Projections.ProjectionList()
                                .Add(Projections.Group(() => updateAlias.Severity))
                                .Add(Projections.CountDistinct(() => updateAlias.Id))
                        )
                        .List<object[]>();
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed; the empty list is indistinguishable from
                // "no missing patches".
                Miletia.Common.Logging.Logger.GetLogger(this).Error("Unable to get devices status for matching groups", ex);
                return new List<object[]>();
            }
        }

        /// <summary>
        /// Uses the same filters as the group overload, but narrows to a single agent Id instead of
        /// applying group and Android restrictions.
        /// </summary>
        public IList<object[]> GetMissingPatchesStatus(AgentPoco agent)
        {
            try
            {
                AgentUpdatePoco agentUpdateAlias = null;
                AgentPoco agentAlias = null;
                UpdatePoco updateAlias = null;

                // agent.Id is read inside the try, so a null agent ends in the catch below and
                // yields an empty list rather than an exception.
                return
                    session.CreateCriteria<AgentUpdatePoco>(() => agentUpdateAlias)
                        .Add(Restrictions.Eq(Projections.Property(() => agentUpdateAlias.IsInstalled), false))
                        .Add(Restrictions.Not(Restrictions.Eq(Projections.Property(() => agentUpdateAlias.Status), AgentUpdateStatus.Failed)))
                        .CreateCriteria<AgentPoco>(() => agentUpdateAlias.Agent, () => agentAlias)
                        .Add(Restrictions.Eq(Projections.Property(() => agentAlias.EnrollementState), EnrollementState.Enrolled))
                        .Add(Restrictions.Eq(Projections.Property(() => agentAlias.Licence), LicenseType.TrialLimited))
                        .Add(Restrictions.Eq(Projections.Property(() => agentAlias.Removed), false))
                        .Add(
                            Restrictions.Ge(QueryUtils.GetVersionNumberProjection(Projections.Property(() => agentAlias.DeviceAgentVersion)),
                                QueryUtils.GetVersionNumber(GlobalManagerData.PatchManagementMinimalVersion)))
                        .Add(Restrictions.Eq(Projections.Property(() => agentAlias.Id), agent.Id))
                        .CreateCriteria<UpdatePoco>(() => agentUpdateAlias.Update, () => updateAlias)
                        .AddOrder(Projections.Property(() => updateAlias.Severity), SortOrder.Descending)
                        .SetProjection(
                            Projections.ProjectionList()
                                .Add(Projections.Group(() => updateAlias.Severity))
                                .Add(Projections.CountDistinct(() => updateAlias.Id))
                        )
                        .List<object[]>();
            }
            catch (Exception ex)
            {
                // Same message as the group overload, so log entries do not reveal which overload
                // failed.
                Miletia.Common.Logging.Logger.GetLogger(this).Error("Unable to get devices status for matching groups", ex);
                return new List<object[]>();
            }
        }

        /// <summary>
        /// Returns the agent's AgentIdentifier only if the agent is not removed, is TrialLimited
        /// and is enrolled; otherwise it returns null. Unlike the patch queries there is no try, so
        /// database errors reach the caller. UniqueResult throws if more than one row matches.
        /// </summary>
        public Guid? GetAgentIdentifier(int agentId)
        {
            return session.CreateCriteria<AgentPoco>()
                .Add(Restrictions.WhereNot((AgentPoco x) => x.Removed))
                .Add(Restrictions.Where((AgentPoco x) => x.Id == agentId))
                .Add(Restrictions.Where((AgentPoco x) => x.Licence == LicenseType.TrialLimited))
                .Add(Restrictions.Where((AgentPoco x) => x.EnrollementState == EnrollementState.Enrolled))
                .SetProjection(Projections.Property<AgentPoco>(x => x.AgentIdentifier))
                .UniqueResult<Guid?>();
        }

        #region Patch management - version distribution

        /// <summary>
        /// Gets agent ids for which automatic updates are required
        /// </summary>
        /// <param name="user">issuing user</param>
        /// <param name="osFamily">Device os family</param>
        /// <param name="versions">device versions to search for</param>
        /// <returns>Agent ids as list</returns>
        public virtual IList<int> GetAgentIdsForAutomaticUpdateVersions(UserPoco user, OSFamily osFamily, string[] versions)
        {
            // A null or empty version list returns at once without building a query, so no empty
            // IN clause is ever sent.
            if (versions == null || versions.Length == 0)
            {
                return Array.Empty<int>();
            }

            AgentEnrolledViewPoco entity = null;
            // Works on the enrolled-agent view. It applies the shared enrollment restriction and
            // the user's scope, then keeps rows of the given OS family whose agent version is one
            // of the requested strings, returning only their Ids.
            return QueryUtils.CreateQuery<AgentEnrolledViewPoco>(() => entity)
                .ApplyAgentEnrolledRestriction(() => entity)
                .ApplyUserScope(() => entity, user)
                .Add(Restrictions.Eq(Projections.Property(() => entity.OSFamily), osFamily))
                .Add(QueryUtils.In(() => entity.DeviceAgentVersion, versions))
                .SetProjection(Projections.Property(() => entity.Id))
                .List<AgentEnrolledViewPoco, int>(() => entity, session);
        }

        /// <summary>
        /// Gets all windows agent versions and the associated agent count
        /// </summary>
        /// <param name="user">issuing user</param>
        /// <returns>List of <see cref="VersionDetails"/></returns>
        public virtual IList<VersionDetails> GetAllWindowsAgentVersions(UserPoco user)
        {
            // model is a null alias target. WithAlias names the projected columns Version and
            // Count, so AliasToBean can fill VersionDetails. For example, three Windows agents on
            // 1.2 and one on 1.3 give two rows: (1.2, 3) and (1.3, 1).
            VersionDetails model = null;
            AgentEnrolledViewPoco entity = null;

            return
                QueryUtils.CreateQuery<AgentEnrolledViewPoco>(() => entity)
                    .ApplyAgentEnrolledRestriction(() => entity)
                    .ApplyUserScope(() => entity, user)
                    .Add(Restrictions.Eq(Projections.Property(() => entity.OSFamily), OSFamily.Windows))
                    .SetProjection(
                        Projections.ProjectionList()
                            .Add(Projections.GroupProperty(Projections.Property(() => entity.DeviceAgentVersion))
                                .WithAlias(() => model.Version))
                            .Add(Projections.Count(Projections.Property(() => entity.Id)).WithAlias(() => model.Count))
                    )
                    .SetResultTransformer(Transformers.AliasToBean<VersionDetails>())
                    .List<AgentEnrolledViewPoco, VersionDetails>(() => entity, session);
        }

        /// <summary>
        /// Gets all linux agent versions and the associated agent count
        /// </summary>
        /// <param name="user">issuing user</param>
        /// <returns>List of <see cref="VersionDetails"/></returns>
        public virtual IList<VersionDetails> GetAllLinuxAgentVersions(UserPoco user)
        {
            // Same query as the Windows variant, differing only in the OS family filter.
            VersionDetails model = null;
            AgentEnrolledViewPoco entity = null;

            return
                QueryUtils.CreateQuery<AgentEnrolledViewPoco>(() => entity)
                    .ApplyAgentEnrolledRestriction(() => entity)
                    .ApplyUserScope(() => entity, user)
                    .Add(Restrictions.Eq(Projections.Property(() => entity.OSFamily), OSFamily.Linux))
                    .SetProjection(
                        Projections.ProjectionList()
                            .Add(Projections.GroupProperty(Projections.Property(() => entity.DeviceAgentVersion)).WithAlias(() => model.Version))
                            .Add(Projections.Count(Projections.Property(() => entity.Id)).WithAlias(() => model.Count))
                    )
                    .SetResultTransformer(Transformers.AliasToBean<VersionDetails>())
                    .List<AgentEnrolledViewPoco, VersionDetails>(() => entity, session);
        }
        #endregion
        #region Device - Wake on Lan

        /// <summary>
        /// Get mac addresses for provided agents list.
        /// </summary>
        /// <param name="agents">Agents to query, <see cref="IList{T}"/> of <see cref="AgentPoco"/>.</param>
        /// <returns><see cref="IList{T}"/> of <see cref="string"/> representing distinct mac addresses for selected agents.</returns>
        public virtual IList<string> GetWolMacAddresses(IList<AgentPoco> agents)
        {
            // Select is deferred and runs when QueryUtils.In consumes ids. A null agents list
            // throws ArgumentNullException here, and it is not caught.
            var ids = agents.Select(x => x.Id);

            AgentPoco agentPoco = null;

            AgentIdentityPoco agentIdentityPoco = null;
            NetworkCardIdentityPoco networkCardIdentityPoco = null;

            // Only Windows, Linux and Mac agents can contribute MAC addresses; agents of any other
            // family are dropped in the subquery.
            var cardOsCondition = Restrictions.Disjunction()
                .Add(Restrictions.Eq(Projections.Property(() => agentPoco.OSFamily), OSFamily.Windows))
                .Add(Restrictions.Eq(Projections.Property(() => agentPoco.OSFamily), OSFamily.Linux))
                .Add(Restrictions.Eq(Projections.Property(() => agentPoco.OSFamily), OSFamily.Mac));
            // Identity records are matched by AgentIdentifier rather than by agent Id, so the
            // subquery translates the requested Ids into identifiers.
            var subqueryAgentIds =
                QueryUtils.CreateSubQuery<AgentPoco>(() => agentPoco)
                    .Add(cardOsCondition)
                    .Add(QueryUtils.In(() => agentPoco.Id, ids))
                    .SetProjection(Projections.Property(() => agentPoco.AgentIdentifier)); // result should be agent identifier

            // Only network cards whose Type is 0 or 2 are kept.
            var restrictions = Restrictions.Disjunction()
                .Add(Restrictions.Eq(Projections.Property(() => networkCardIdentityPoco.Type), 2))
                .Add(Restrictions.Eq(Projections.Property(() => networkCardIdentityPoco.Type), 0));

            // One projection is reused for the not-null filter, the not-empty filter and the
            // selected value. Distinct collapses a MAC address reported by several cards or agents
            // into a single entry.
            var projection = Projections.Property(() => networkCardIdentityPoco.MacAddress);
            return
                session.CreateCriteria<AgentIdentityPoco>(() => agentIdentityPoco)
                .Add(QueryUtils.PropertyIn(() => agentIdentityPoco.AgentIdentifier, subqueryAgentIds))
                    .CreateAlias(() => agentIdentityPoco.NetworkCards, () => networkCardIdentityPoco)
                    .Add(restrictions)
                    .Add(Restrictions.IsNotNull(projection))
                    .Add(Restrictions.Not(Restrictions.Eq(projection, string.Empty)))
                    .SetProjection(
                        Projections.Distinct(projection)
                    )
                    .List<string>();
        }

        #endregion
        #region Dashboard

        /// <summary>
        /// Returns whole dashboard rows scoped by user, breadcrumb group and breadcrumb device,
        /// with no projection. Any exception is swallowed without logging and yields an empty list.
        /// </summary>
        public IList<OnOffDashboardPoco> GetOnOffStatusesForDashboard(UserPoco user, int? breadcrumbGroup, Guid breadcrumbDevice)
        {
            OnOffDashboardPoco onOffDashboard = null;
            try
            {
                return
                    InitBreadcrumbQuery(() => onOffDashboard, user, breadcrumbGroup, breadcrumbDevice)
                        .List<OnOffDashboardPoco>();
            }
            catch (Exception)
            {
                return new List<OnOffDashboardPoco>();
            }
        }

        /// <summary>
        /// Groups the scoped dashboard rows by OS family and counts their Ids, mapping each group
        /// into OsDetails through the aliases. Example: four Windows rows and one Linux row give
        /// (Windows, 4) and (Linux, 1).
        /// </summary>
        public IList<OsDetails> GetOsFamilyRepartitionForDashboard(UserPoco user, int? breadcrumbGroup, Guid breadcrumbDevice)
        {
            OsDashboardPoco osDashboard = null;
            OsDetails osDetails = null;

            try
            {
                return
                    InitBreadcrumbQuery(() => osDashboard, user, breadcrumbGroup, breadcrumbDevice)
                        .SetProjection(
                            Projections.ProjectionList()
                                .Add(Projections.Group(() => osDashboard.OSFamily).WithAlias(() => osDetails.OsFamily))
                                .Add(Projections.Count(() => osDashboard.Id).WithAlias(() => osDetails.Count))
                        )
                        .SetResultTransformer(Transformers.AliasToBean<OsDetails>())
                        .List<OsDetails>();
            }
            catch (Exception)
            {
                return new List<OsDetails>();
            }
        }

        /// <summary>
        /// Projects the FreeSpace column into a HealthStatus for each scoped row. There is no
        /// grouping, so the caller receives one value per device row and must aggregate them
        /// itself.
        /// </summary>
        public IList<HealthStatus> GetDevicesFreeSpaceLevelForDashboard(UserPoco user, int? breadcrumbGroup, Guid breadcrumbDevice)
        {
            DeviceHealthDashboardPoco deviceHealthDashboard = null;

            try
            {
                return
                    InitBreadcrumbQuery(() => deviceHealthDashboard, user, breadcrumbGroup, breadcrumbDevice)
                        .SetProjection(Projections.Property(() => deviceHealthDashboard.FreeSpace))
                        .List<HealthStatus>();
            }
            catch (Exception)
            {
                return new List<HealthStatus>();
            }
        }

        #endregion
    }
}
