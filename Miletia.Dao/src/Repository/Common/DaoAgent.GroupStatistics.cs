/*
 * Reads agent reporting data through NHibernate criteria: the ProViewer remote-service record for
 * one agent, a count and a paged list of agents in chosen groups, agent counts per OS name, and a
 * per-device update status summary. Each method roots a criteria at an alias, adds restrictions
 * directly or through QueryUtils helpers (group membership, Android handling, user scope), then
 * sets a projection and often a result transformer. All queries run on the shared session
 * inherited by this partial class. Three methods catch every exception, log it and return 0 or an
 * empty list. Their callers therefore see the same result for a failure as for no matching agents,
 * while GetProViewerDetails and GetAgentsInGroups let exceptions propagate.
 */
using Miletia.Dao.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Miletia.Common;
using Miletia.Common.Logging;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Dao.Grids;
using Miletia.Dao.Models.Breadcrumb;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.PatchManagement;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Manager.Common.Domain.RemoteServices;
using Miletia.Manager.Common.Domain.RemoteServices.ReadOnly;
using Miletia.Manager.Common.Domain.WebManager;
using InventoryPoco = Miletia.Manager.Common.Domain.Inventory.InventoryPoco;

namespace Miletia.Dao.Repository.Common
{
    public partial class DaoAgent : DaoBase<AgentPoco, int>
    {
        /// <summary>
        /// Matches only records whose Type is the ProViewer name and whose joined last-pulse record
        /// has agent_Id equal to agentId. UniqueResult gives null when nothing matches and throws
        /// when more than one row matches.
        /// </summary>
        public ProViewerDetailsPoco GetProViewerDetails(int agentId)
        {
            // These stay null; they exist only so the lambda expressions can name aliases, and are
            // never dereferenced at runtime.
            ProViewerDetailsPoco details = null;
            LastPulseConnectivityPoco lastPulseDetails = null;

            // The enum is compared as its string name, so the column must hold text such as
            // "ProViewer" and not a number.
            ICriteria proViewerDetailsPocos = QueryUtils.CreateCriteria(session, () => details)
                                                        .Add(Restrictions.Eq(Projections.Property(() => details.Type), RemoteServiceType.ProViewer.ToString()));

            // The second CreateCriteria joins LastPulseDetails under its own alias, so the agent
            // filter below applies to the joined pulse record and not to the details root.
            return QueryUtils.CreateCriteria(proViewerDetailsPocos, () => details.LastPulseDetails, () => lastPulseDetails)
                             .Add(Restrictions.Eq(Projections.Property(() => lastPulseDetails.agent_Id), agentId))
                             .UniqueResult<ProViewerDetailsPoco>();
        }

        /// <summary>
        /// groups may be null; the null-conditional call then passes a null array on to
        /// WithAgentInGroups together with includeUnassigned.
        /// </summary>
        public int CountAgentsInGroups(UserPoco user, ICollection<GroupManual> groups, bool includeUnassigned, bool excludeAndroidAgents)
        {
            try
            {
                AgentEnrolledViewPoco entity = null;

                // Each QueryUtils helper returns a criteria that is reassigned, so every later
                // step must keep building on the returned value.
                var criteria = QueryUtils.CreateCriteria(session, () => entity);
                criteria = QueryUtils.ApplyAgentEnrolledRestriction(criteria, () => entity);
                criteria = QueryUtils.ApplyAndroidRestrictions(criteria, excludeAndroidAgents);
                criteria = QueryUtils.ApplyUserScope(criteria, () => entity, user);
                criteria = QueryUtils.WithAgentInGroups(criteria, () => entity, groups?.ToArray(), includeUnassigned);

                // CountDistinct on AgentIdentifier counts an agent once even if joins yield it in
                // several rows, e.g. one agent in two matching groups counts as 1.
                return criteria
                    .SetProjection(Projections.CountDistinct(() => entity.AgentIdentifier))
                    .UniqueResult<int>();
            }
            catch (Exception ex)
            {
                // On any failure the error is logged and 0 is returned, the same value as for no
                // matching agents.
                Logger.GetLogger(this).Error("Unable to count devices in matching groups", ex);
                return 0;
            }
        }

        /// <summary>
        /// totalRows is filled by the List call; gridParameters and the projector are passed
        /// through to it, with no try/catch here, so query errors reach the caller.
        /// </summary>
        public IList<DeviceInfo> GetAgentsInGroups(UserPoco user, GridParameters gridParameters, out int totalRows, ICollection<GroupManual> groups, bool includeUnassigned, bool excludeAndroidAgents)
        {
            AgentEnrolledNetworkViewPoco entity = null;
            DeviceInfo model = null;

            // The projector resolves a grid field name to a property of the network view through
            // QueryUtils.FindProperty on the entity alias.
            var projector = new ProjectionBuilder(field =>
                QueryUtils.FindProperty<AgentEnrolledNetworkViewPoco>(() => entity, field)
            );

            return QueryUtils
                .CreateQuery(() => entity)
                .ApplyAndroidRestrictions(() => entity, excludeAndroidAgents)
                .ApplyUserScope(() => entity, user)
                .WithAgentInGroups(() => entity, groups?.ToArray(), includeUnassigned)
                .SetProjection(Projections.ProjectionList()
                 .Add(Projections.Property(() => entity.AgentIdentifier).WithAlias(() => model.AgentIdentifier))
                 .Add(Projections.Property(() => entity.OSFamily).WithAlias(() => model.OSFamily))
                 .Add(Projections.Property(() => entity.MachineName).WithAlias(() => model.MachineName))
                 .Add(Projections.Property(() => entity.IpAddress).WithAlias(() => model.IpAddress))
                )
                .SetResultTransformer(Transformers.AliasToBean<DeviceInfo>())
                .List<AgentEnrolledNetworkViewPoco, DeviceInfo>(() => entity, session, out totalRows, gridParameters, projector, null);
        }

        /// <summary>
        /// Returns one object[] per distinct OsName, holding the name and the number of distinct
        /// agent ids, e.g. three agents sharing one OS name give a single row [name, 3].
        /// </summary>
        public IList<object[]> CountOperatingSystemsInGroups(GroupManual[] groups, bool includeUnassigned, bool excludeAndroidAgents)
        {
            try
            {
                AgentPoco agentAlias = null;
                InventoryPoco inventoryAlias = null;
                OperatingSystemPoco osAlias = null;

                // Only enrolled, fully licensed, not removed agents whose OSFamily is OSX are
                // counted.
                var criteria =
                    QueryUtils.CreateCriteria(session, () => agentAlias)
                              .Add(Restrictions.Eq(Projections.Property(() => agentAlias.EnrollementState), EnrollementState.Enrolled))
                              .Add(Restrictions.Eq(Projections.Property(() => agentAlias.Licence), LicenseType.Full))
                              .Add(Restrictions.Eq(Projections.Property(() => agentAlias.Removed), false))
                              .Add(Restrictions.Eq(Projections.Property(() => agentAlias.OSFamily), OSFamily.OSX));

                criteria = QueryUtils.WithAgentInGroups(criteria, () => agentAlias, groups, includeUnassigned);
                criteria = QueryUtils.ApplyAndroidRestrictions(criteria, excludeAndroidAgents);

                // The OperatingSystem alias is built from the Inventory alias, so these two joins
                // must stay in this order.
                criteria = QueryUtils.CreateAlias(criteria, () => agentAlias.Inventory, () => inventoryAlias);
                criteria = QueryUtils.CreateAlias(criteria, () => inventoryAlias.OperatingSystem, () => osAlias);

                // Element order in each object[] follows the projection list: group value first,
                // count second.
                return criteria
                      .SetProjection(
                            Projections.ProjectionList()
                                       .Add(Projections.Group(() => osAlias.OsName))
                                       .Add(Projections.CountDistinct(() => agentAlias.Id)))
                      .List<object[]>();
            }
            catch (Exception ex)
            {
                // Logged and turned into an empty list, which callers cannot tell apart from no
                // matching agents.
                Logger.GetLogger(this).Error("Unable to get devices status for matching groups", ex);

                return new List<object[]>();
            }
        }

        /// <summary>
        /// Returns one DeviceStatus per matching agent; four of its fields come from correlated
        /// subqueries evaluated against each outer agent row.
        /// </summary>
        public IList<DeviceStatus> GetDevicesStatus(GroupManual[] groups, bool includeUnassigned, bool excludeAndroidAgents)
        {
            try
            {
                // Each subquery joins its own agent alias, so separate alias variables keep the
                // joined names distinct from the outer agentAlias and from each other.
                DeviceStatus deviceStatus = null;
                AgentPoco agentAlias = null;
                AgentPoco agentUpdateAgentAlias = null;
                AgentPoco agentInfoAgentAlias = null;
                AgentPoco agentInfo2AgentAlias = null;
                AgentUpdatePoco agentUpdateAlias = null;
                UpdatePoco updateAlias = null;
                PatchManagementAgentInfoPoco agentInfoAlias = null;
                PatchManagementAgentInfoPoco agentInfo2Alias = null;

                // Counts distinct update identifiers for the outer agent that are not installed,
                // not NotApplicable, and whose deployment action is not Remove; EqProperty on
                // agentAlias.Id correlates it to the outer row.
                var updatesAvailableCriteria =
                    QueryUtils
                        .CreateCriteria(QueryUtils.CreateSubQuery<AgentUpdatePoco>(() => agentUpdateAlias)
                                                  .Add(Restrictions.Eq(Projections.Property(() => agentUpdateAlias.IsInstalled), false))
                                                  .Add(Restrictions.Not(Restrictions.Eq(Projections.Property(() => agentUpdateAlias.Status), AgentUpdateStatus.NotApplicable))),
                                        () => agentUpdateAlias.Agent, () => agentUpdateAgentAlias)
                                .Add(Restrictions.EqProperty(Projections.Property(() => agentAlias.Id), Projections.Property(() => agentUpdateAgentAlias.Id)))
                                .CreateCriteria(() => agentUpdateAlias.Update, () => updateAlias)
                                .Add(Restrictions.Not(Restrictions.Eq(Projections.Property(() => updateAlias.DeploymentAction), DeploymentAction.Remove)))
                                .SetProjection(Projections.CountDistinct(() => updateAlias.Identifier));

                // Same filters except the deployment action must be Optional; since Optional is
                // not Remove, every optional update is also counted in UpdatesAvailable, e.g. 5
                // available with 2 optional means 3 non-optional.
                var optionalUpdatesAvailableCriteria =
                    QueryUtils
                        .CreateCriteria(QueryUtils.CreateSubQuery<AgentUpdatePoco>(() => agentUpdateAlias)
                                                  .Add(Restrictions.Eq(Projections.Property(() => agentUpdateAlias.IsInstalled), false))
                                                  .Add(Restrictions.Not(Restrictions.Eq(Projections.Property(() => agentUpdateAlias.Status), AgentUpdateStatus.NotApplicable))),
                                        () => agentUpdateAlias.Agent, () => agentUpdateAgentAlias)
                                .Add(Restrictions.EqProperty(Projections.Property(() => agentAlias.Id), Projections.Property(() => agentUpdateAgentAlias.Id)))
                                .CreateCriteria(() => agentUpdateAlias.Update, () => updateAlias)
                                .Add(Restrictions.Eq(Projections.Property(() => updateAlias.DeploymentAction), DeploymentAction.Optional))
                                .SetProjection(Projections.CountDistinct(() => updateAlias.Identifier));

                // Projects the agent's LastUpdatesCheckStatus into LastSearchSucceeded through a
                // left outer join to the agent; with no info row for the agent the subquery yields
                // no value.
                var lastSearchStatus =
                   QueryUtils
                        .CreateCriteria(QueryUtils.CreateSubQuery<PatchManagementAgentInfoPoco>(() => agentInfoAlias), () => agentInfoAlias.Agent, () => agentInfoAgentAlias, NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                .Add(Restrictions.EqProperty(Projections.Property(() => agentAlias.Id), Projections.Property(() => agentInfoAgentAlias.Id)))
                                .SetProjection(Projections.Property(() => agentInfoAlias.LastUpdatesCheckStatus));

                // Mirrors the previous subquery with its own aliases to read
                // WindowsUpdateServiceDisabled for the outer agent.
                var windowsUpdateServiceDisabled =
                   QueryUtils
                        .CreateCriteria(QueryUtils.CreateSubQuery<PatchManagementAgentInfoPoco>(() => agentInfo2Alias), () => agentInfo2Alias.Agent, () => agentInfo2AgentAlias, NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                .Add(Restrictions.EqProperty(Projections.Property(() => agentAlias.Id), Projections.Property(() => agentInfo2AgentAlias.Id)))
                                .SetProjection(Projections.Property(() => agentInfo2Alias.WindowsUpdateServiceDisabled));


                // Same enrolled, full-licence, not-removed filter as the OS count, but without the
                // OSX restriction, so every OS family is included.
                var criteria =
                    QueryUtils.CreateCriteria(session, () => agentAlias)
                              .Add(Restrictions.Eq(Projections.Property(() => agentAlias.EnrollementState), EnrollementState.Enrolled))
                              .Add(Restrictions.Eq(Projections.Property(() => agentAlias.Licence), LicenseType.Full))
                              .Add(Restrictions.Eq(Projections.Property(() => agentAlias.Removed), false));

                criteria = QueryUtils.WithAgentInGroups(criteria, () => agentAlias, groups, includeUnassigned);
                criteria = QueryUtils.ApplyAndroidRestrictions(criteria, excludeAndroidAgents);

                // Plain columns and subquery results are aliased to DeviceStatus property names
                // and filled into beans by AliasToBean.
                return criteria
                    .SetProjection(Projections.ProjectionList()
                                        .Add(Projections.Property(() => agentAlias.AgentIdentifier).WithAlias(() => deviceStatus.AgentIdentifier))
                                        .Add(Projections.Property(() => agentAlias.DeviceAgentVersion).WithAlias(() => deviceStatus.AgentVersion))
                                        .Add(Projections.Property(() => agentAlias.OSFamily).WithAlias(() => deviceStatus.OSFamily))
                                        .Add(Projections.SubQuery(updatesAvailableCriteria).WithAlias(() => deviceStatus.UpdatesAvailable))
                                        .Add(Projections.SubQuery(optionalUpdatesAvailableCriteria).WithAlias(() => deviceStatus.OptionalUpdatesAvailable))
                                        .Add(Projections.SubQuery(lastSearchStatus).WithAlias(() => deviceStatus.LastSearchSucceeded))
                                        .Add(Projections.SubQuery(windowsUpdateServiceDisabled).WithAlias(() => deviceStatus.WindowsUpdateServiceDisabled))
                                )
                    .SetResultTransformer(Transformers.AliasToBean<DeviceStatus>())
                    .List<DeviceStatus>();
            }
            catch (Exception ex)
            {
                // Failures are logged and an empty list is returned rather than rethrown.
                Logger.GetLogger(this).Error("Unable to get devices status for matching groups", ex);

                return new List<DeviceStatus>();
            }
        }
    }
}
