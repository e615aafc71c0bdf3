/*
 * Queries VNC remote-service update status rows, joined to enrolled agents, on behalf of a user.
 * Each method builds the same criteria chain through QueryUtils: a query on the status entity, a
 * join to its agent, then enrolled, user-scope and Android restrictions, then a filter on the VNC
 * type name. The methods differ in what they return: counts grouped by installed flag and version,
 * distinct agent ids for one install and version state, or the full rows.
 */
using System.Collections.Generic;
using System.Linq;
using MonkeyCache.Webmanager;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.RemoteServices;
using Miletia.Manager.Common.Domain.RemoteServices.ReadOnly;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Dao.Grids;
using Miletia.Dao.Utils;
using System;

namespace Miletia.Dao.Repository.RemoteServices
{
    public class DaoRemoteServices : DaoBase<RemoteServicePoco, int>
    {
        public DaoRemoteServices(DaoTransaction transaction)
            : base(transaction)
        {
        }

        public IList<VncUpdateDetails> GetVncUpdateCounts(UserPoco user)
        {
            // These nulls are never read; they serve as alias targets in the lambda expressions
            // that QueryUtils and the NHibernate projections use to name entities and properties.
            RemoteServiceUpdateStatusPoco entity = null;
            AgentEnrolledViewPoco agentEntity = null;
            // Used only inside WithAlias lambdas, so the projected columns map by name onto
            // VncUpdateDetails properties.
            VncUpdateDetails model = null;

            // Groups by FeatureInstalled and Version and counts status ids in each group, so two
            // matching rows that are installed at version "2.1" yield one result with Count 2.
            return QueryUtils.List<RemoteServiceUpdateStatusPoco, VncUpdateDetails>(QueryUtils.ApplyAndroidRestrictions(QueryUtils.ApplyUserScope(QueryUtils.ApplyAgentEnrolledRestriction(QueryUtils.CreateCriteria<AgentEnrolledViewPoco>(QueryUtils.CreateQuery<RemoteServiceUpdateStatusPoco>(() => entity), () => entity.Agent, () => agentEntity), () => agentEntity), () => agentEntity, user), () => agentEntity, true)
                .Add(Restrictions.Eq(Projections.Property(() => entity.Type), (RemoteServiceType.VNC).ToString()))
             .SetProjection(Projections.ProjectionList()
                    .Add(Projections.GroupProperty(Projections.Property(() => entity.FeatureInstalled)).WithAlias(() => model.FeatureInstalled))
                    .Add(Projections.GroupProperty(Projections.Property(() => entity.Version)).WithAlias(() => model.Version))
                    .Add(Projections.Count(Projections.Property(() => entity.Id)).WithAlias(() => model.Count))
             )
                .SetResultTransformer(Transformers.AliasToBean<VncUpdateDetails>()), () => entity, session);
        }

        public IList<int> GetVncAgentIdsForUpdateStatus(UserPoco user, bool installed, bool upToDate, string version)
        {
            RemoteServiceUpdateStatusPoco entity = null;
            AgentEnrolledViewPoco agentEntity = null;

            var criteria = QueryUtils.ApplyAndroidRestrictions(QueryUtils.ApplyUserScope(QueryUtils.ApplyAgentEnrolledRestriction(QueryUtils.CreateCriteria<AgentEnrolledViewPoco>(QueryUtils.CreateQuery<RemoteServiceUpdateStatusPoco>(() => entity), () => entity.Agent, () => agentEntity), () => agentEntity), () => agentEntity, user), () => agentEntity, true)
                .Add(Restrictions.Eq(Projections.Property(() => entity.Type), (RemoteServiceType.VNC).ToString()))
                .Add(Restrictions.Eq(Projections.Property(() => entity.FeatureInstalled), installed));
            // Version is only filtered for installed rows; when installed is false, upToDate and
            // version have no effect.
            if(installed)
            {
                var prop = Projections.Property(() => entity.Version);
                // The IsNull branch is needed because Not(Eq) does not match NULL in SQL; with
                // version "2.1", rows at "2.0" and rows with no version both match.
                criteria.Add(upToDate
                    ? Restrictions.Eq(prop, version)
                    : Restrictions.Or(Restrictions.IsNull(prop), Restrictions.Not(Restrictions.Eq(prop, version))));
            }
            // Distinct, so an agent with several matching status rows appears only once.
            criteria.SetProjection(Projections.Distinct(Projections.Property(() => agentEntity.Id)));

            return QueryUtils.List<RemoteServiceUpdateStatusPoco, int>(criteria, () => entity , session);
        }

        public IList<RemoteServiceUpdateStatusPoco> GetAllVncUpdates(UserPoco user)
        {
            RemoteServiceUpdateStatusPoco entity = null;
            AgentEnrolledViewPoco agentEntity = null;
            // Required by the out parameter of this List overload; the value is discarded.
            int totalCount;

            return QueryUtils
                .List<RemoteServiceUpdateStatusPoco>(QueryUtils.ApplyAndroidRestrictions(QueryUtils
                        .ApplyUserScope(QueryUtils.ApplyAgentEnrolledRestriction(
                            QueryUtils.CreateCriteria<AgentEnrolledViewPoco>(
                                QueryUtils.CreateQuery<RemoteServiceUpdateStatusPoco>(() => entity), () => entity.Agent,
                                () => agentEntity), () => agentEntity), () => agentEntity, user), () => agentEntity , true)
                    .Add(Restrictions.Eq(Projections.Property(() => entity.Type), (RemoteServiceType.VNC).ToString())),
                    () => entity, session, out totalCount);

        }

    }

    /// <summary>
    /// Result shape for GetVncUpdateCounts; its property names must match the projection aliases
    /// for AliasToBean to fill them.
    /// </summary>
    public class VncUpdateDetails
    {
        public bool FeatureInstalled { get; set; }
        public string Version { get; set; }
        public int Count { get; set; }
    }
}
