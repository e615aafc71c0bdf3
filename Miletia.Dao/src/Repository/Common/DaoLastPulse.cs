/*
 * Queries LastPulsePoco rows through the session field: lookups by agent or by agent identifier,
 * and counts of online agents split by MQTT connection. It also returns a capped list of online,
 * MQTT-connected agent ids whose ProViewer details call for an install or update. Lookups match on
 * agent_Id rather than on a loaded agent, so agent rows are only reached through a subquery or a
 * join.
 */
namespace Miletia.Dao.Repository.Common
{
    using NHibernate;
    using NHibernate.Criterion;
    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Dao.Utils;
    using Miletia.Common.Logging;
    using System;
    using Miletia.Manager.Common.Domain;
    using System.Collections.Generic;
    using NHibernate.Linq;
    using System.Linq;
    using Miletia.Manager.Common.Domain.Config.ReadOnly;
    using NHibernate.Transform;
    using Miletia.Manager.Common.Domain.RemoteServices;
    using Miletia.Manager.Common.Domain.RemoteServices.ReadOnly;
    using System.Collections;

    public class DaoLastPulse : DaoCommon<LastPulsePoco, int>, IDao
    {
        public DaoLastPulse(DaoTransaction transaction) : base(transaction)
        {
        }

        #region BaseDao

        /// <summary>
        /// Rejects a null agent and an Id of 0, then matches on agent_Id; it returns null when no
        /// row exists, and UniqueResult throws if several rows share the id.
        /// </summary>
        public virtual LastPulsePoco Get(AgentPoco agentPoco)
        {
            if (agentPoco == null)
            {
                throw new ArgumentNullException("agentPoco");
            }

            if (agentPoco.Id == 0)
            {
                throw new ArgumentException("Unable to retrieve LastPulsePoco from AgentPoco with Id = 0");
            }

            LastPulsePoco entity = null;
            return QueryUtils.CreateCriteria<LastPulsePoco>(session, () => entity)
                .Add(Restrictions.Eq(Projections.Property(() => entity.agent_Id), agentPoco.Id))
                .UniqueResult<LastPulsePoco>();
        }

        public virtual LastPulsePoco GetByAgentIdentifier(Guid guid)
        {
            // The subquery selects the Id of agents with this identifier, so the pulse row is
            // found in one statement without loading the agent; the result is null when nothing
            // matches.
            var subQuery = QueryOver.Of<AgentPoco>()
                .Select(x => x.Id)
                .Where(x => x.AgentIdentifier == guid);

            return session.QueryOver<LastPulsePoco>()
                .WithSubquery
                .WhereProperty(x => x.agent_Id)
                .Eq(subQuery)
                .SingleOrDefault();
        }

        /// <summary>
        /// Counts online rows with a live MQTT connection and leaves out the row whose agent_Id is
        /// 1; unlike the next count, it applies no enrollment or licence filter.
        /// </summary>
        public virtual int CountMqttConnectedAndOnline()
        {
            return session.QueryOver<LastPulsePoco>()
               .Where(x => x.IsOnline)
               .And(x => x.MqttConnected)
               .And(x => x.agent_Id != 1)
               .RowCount();
        }

        public virtual int CountMqttNotConnectedAndOnline()
        {
            // The LINQ join to AgentPoco limits the count to enrolled agents with a Full licence,
            // and Count runs in the database.
            return (from lp in session.Query<LastPulsePoco>()
                    join a in session.Query<AgentPoco>() on lp.agent_Id equals a.Id
                    where !lp.MqttConnected
                          && lp.IsOnline
                          && a.EnrollementState == EnrollementState.ENROLLED
                          && a.Licence == LicenseType.Full
                    select lp)
                .Count();
        }

        /// <summary>
        /// Returns up to top distinct agent ids that are online and MQTT-connected and have a
        /// details row that is either not of ProViewer type or is a ProViewer at a version other
        /// than engineVersion.
        /// </summary>
        public virtual IList<int> GetDevicesReadyNeedProViewerInstallOrUpdate(int top, string engineVersion)
        {
            ProViewerDetailsPoco detailsPoco = null;
            LastPulseConnectivityPoco lastPulseDetails = null;

            ICriterion agentTypeCriterion = Restrictions.Eq(Projections.Property(() => detailsPoco.Type),
                                                            RemoteServiceType.ProViewer.ToString());

            // Example with engineVersion "2.1": a ProViewer row at "2.0" passes, while a ProViewer
            // row at "2.1" does not.
            ICriterion removeDeprecationOrVersionCriterion = Restrictions.Conjunction()
                .Add(agentTypeCriterion)
                .Add(Restrictions.Not(Restrictions.Eq(Projections.Property(() => detailsPoco.Version), engineVersion)));

            // Rows of any other type pass through the first branch regardless of version.
            ICriterion checkNeededVersionToUpdateCriterion = Restrictions.Disjunction()
                .Add(Restrictions.Not(agentTypeCriterion))
                .Add(removeDeprecationOrVersionCriterion);

            // Starts from ProViewerDetailsPoco and joins its LastPulseDetails for the connectivity
            // flags. The distinct agent_Id projection makes an agent with several matching detail
            // rows count once toward top.
            return QueryUtils.CreateCriteria<LastPulseConnectivityPoco>(QueryUtils
                .CreateCriteria<ProViewerDetailsPoco>(session, () => detailsPoco)
                .Add(checkNeededVersionToUpdateCriterion),
                () => detailsPoco.LastPulseDetails,
                () => lastPulseDetails)
                .Add(Restrictions.Eq(Projections.Property(() => lastPulseDetails.MqttConnected), true))
                .Add(Restrictions.Eq(Projections.Property(() => lastPulseDetails.IsOnline), true))
                .SetProjection(Projections.Distinct(Projections.Property(() => lastPulseDetails.agent_Id)))
                .SetFirstResult(0)
                .SetMaxResults(top)
                .List<int>();
        }
        #endregion
    }
}
