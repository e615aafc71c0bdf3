/*
 * Data access for agent records, built on an NHibernate session inherited from DaoBase. It answers
 * lookups by numeric id, identifier GUID, previous identifier, group membership and OS family.
 * Queries that only need ids or identifiers project those columns rather than loading whole
 * agents. Several methods add an enrolled-agent restriction from shared query helpers, and others
 * filter on the online and MQTT-connected flags of the last pulse. Some methods catch and log any
 * query exception and then return null or Guid.Empty instead of throwing, so callers must check
 * for those values.
 */
using Miletia.Manager.Common.Domain.Conformity.ReadOnly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Groups;
using System.Collections;
using NHibernate;
using NHibernate.Criterion;
using System.Data;

namespace Miletia.Dao.Repository.Common
{
    public partial class DaoAgent : DaoBase<AgentPoco, int>
    {
        /// <summary>
        /// Passes null as the second base-constructor argument; all queries below run on the
        /// session the base class provides for this transaction.
        /// </summary>
        public DaoAgent(DaoTransaction transaction)
            : base(transaction, null)
        {
        }

        /// <summary>
        /// True when at least one non-removed agent is legacy, on the Free licence and not yet
        /// enrolled; it counts matching rows and compares the count with zero.
        /// </summary>
        public bool HavingLegacy
        {
            get
            {
                return session.QueryOver<AgentPoco>()
                    .Where(x => x.IsLegacy)
                    .And(x => x.Licence == LicenseType.Free)
                    .And(x => x.EnrollementState != EnrollementState.ENROLLED)
                    .AndNot(x => x.Removed)
                    .RowCount() > 0;
            }
        }

        /// <summary>
        /// Returns up to top ids of enrolled, non-removed Free-licence agents whose agent version
        /// differs from fileVersion and which are currently connected, lowest version first. For
        /// example, with top 10 and twelve matches, the ten with the lowest version strings come
        /// back.
        /// </summary>
        public IList<int> GetAllConnectedAndOutdated(string fileVersion, int top, OSFamily osFamily)
        {
            // Only Windows and Linux set a filter expression; for any other family the variable
            // stays null when it is passed to And below.
            Expression<Func<AgentIdentifierLightPoco, bool>> familyFilter = null;
            switch (osFamily)
            {
                case OSFamily.Windows:
                    familyFilter = x => x.OSFamily == OSFamily.Windows;
                    break;
                case OSFamily.Linux:
                    familyFilter = x => x.OSFamily == OSFamily.Linux;
                    break;
            }
            // Detached subquery giving the agent ids whose last pulse is both MQTT-connected and
            // online; the main query keeps only ids found in this set.
            QueryOver<LastPulseConnectivityPoco, LastPulseConnectivityPoco> query = QueryOver.Of<LastPulseConnectivityPoco>()
                .Where(c => c.MqttConnected && c.IsOnline)
                .Select(c => c.agent_Id);

            return session.QueryOver<AgentIdentifierLightPoco>()
                    .Where(x => !x.Removed)
                    .And(x => x.EnrollementState == EnrollementState.ENROLLED)
                    .And(x => x.Licence == LicenseType.Free)
                    .And(x => x.DeviceAgentVersion != fileVersion)
                    .And(familyFilter)
                    .OrderBy(x => x.DeviceAgentVersion).Asc
                    .Select(x => x.Id)
                    .WithSubquery.WhereProperty(x => x.Id).In(query)
                    .Take(top)
                    .List<int>();
        }

        /// <summary>
        /// Counts rows that match both the id and the Linux family, so the result is true only when
        /// that agent exists and is Linux, and false for an unknown id.
        /// </summary>
        public bool IsLinuxAgent(int agentId)
        {
            AgentPoco agent = null;
            return QueryUtils.CreateCriteria<AgentPoco>(session, () => agent)
                .Add(Restrictions.Eq(Projections.Property(() => agent.Id), agentId))
                .Add(Restrictions.Eq(Projections.Property(() => agent.OSFamily), OSFamily.Linux))
                .SetProjection(Projections.RowCount())
                .SetMaxResults(1)
                .UniqueResult<int>() == 1;
        }

        /// <summary>
        /// True only when the row count is exactly one, so a count of zero gives false.
        /// </summary>
        public virtual bool Exists(Guid agentIdentifier)
        {
            return session.QueryOver<AgentPoco>()
                     .Where(x => x.AgentIdentifier == agentIdentifier)
                     .RowCount() == 1;
        }

        /// <summary>
        /// Accepts a textual GUID. If it does not parse, TryParse leaves Guid.Empty, so no query
        /// runs and null is returned. The empty GUID itself is treated the same way.
        /// </summary>
        public AgentPoco Get(string guid)
        {
            AgentPoco agent = null;
            Guid agentIdentifier;
            Guid.TryParse(guid, out agentIdentifier);
            if (agentIdentifier != Guid.Empty)
            {
                agent = Get(agentIdentifier);
            }
            return agent;
        }


        /// <summary>
        /// SingleOrDefault gives null when nothing matches and throws when more than one agent has
        /// this identifier.
        /// </summary>
        public virtual AgentPoco Get(Guid guid)
        {
            return session.QueryOver<AgentPoco>()
                    .Where(a => a.AgentIdentifier == guid)
                    .SingleOrDefault();
        }

        public virtual IList<AgentPoco> Get(ICollection<Guid> guids)
        {
            return QueryUtils.WhereIn(session.QueryOver<AgentPoco>(), x => x.AgentIdentifier, guids).List();
        }

        /// <summary>
        /// Starts from the agent-pulse entity, joins its agent and its pulse info, and keeps
        /// enrolled, non-Android agents in guids whose pulse is online and MQTT-connected. The
        /// agents are then read back from each pulse row.
        /// </summary>
        public virtual IList<AgentPoco> GetForSync(ICollection<Guid> guids)
        {
            AgentPulsePoco entity = null;
            AgentPoco agentEntity = null;
            LastPulsePoco pulseEntity = null;


            IList<AgentPulsePoco> list = QueryUtils.CreateCriteria<AgentPulsePoco>(session, () => entity)
                .CreateCriteria(() => entity.Agent, () => agentEntity)
                .ApplyAgentEnrolledRestriction(() => agentEntity)
                .Add(QueryUtils.In(Projections.Property(() => agentEntity.AgentIdentifier), guids))
                .Add(Restrictions.Not(Restrictions.Eq(Projections.Property(() => agentEntity.OSFamily), OSFamily.Android)))
                .CreateCriteria(() => entity.PulseInfo, () => pulseEntity)
                .Add(Restrictions.Eq(Projections.Property(() => pulseEntity.IsOnline), true))
                .Add(Restrictions.Eq(Projections.Property(()=> pulseEntity.MqttConnected),true))
                .List<AgentPulsePoco>();
            // Projects each pulse row to its Agent, so the result has one entry per matching pulse
            // row.
            return list.ToList().Select(x => x.Agent).ToList();
        }

        /// <summary>
        /// All already enrolled guids will be in result
        /// </summary>
        /// <param name="guids">agent guids</param>
        /// <returns>IList of agents</returns>
        public virtual IList<AgentPoco> GetForSyncAndroid(ICollection<Guid> guids)
        {
            // Unlike GetForSync, this applies no online or MQTT-connection condition; the agent
            // only has to be enrolled, Android and in guids.
            AgentPoco entity = null;
            return QueryUtils.CreateCriteria<AgentPoco>(session, () => entity).ApplyAgentEnrolledRestriction(() => entity)
                .Add(QueryUtils.In(Projections.Property(() => entity.AgentIdentifier), guids))
                .Add(Restrictions.Eq(Projections.Property(() => entity.OSFamily), OSFamily.Android))
                .List<AgentPoco>();
        }

        public virtual ConformityAgentDetailPoco GetConformityAgentLight(int id)
        {
            ConformityAgentDetailPoco agentPoco = session.QueryOver<ConformityAgentDetailPoco>()
                    .Where(a => a.Id == id)
                    .SingleOrDefault();

            // Logged after the query, so the message appears whether or not an agent was found.
            Miletia.Common.Logging.Logger.GetLogger(this).Debug("Gets agent light from id (" + id + ")");

            return agentPoco;
        }
        /// <summary>
        /// Loads through the base class by primary key; it exists to give callers a virtual, named
        /// entry point for that lookup.
        /// </summary>
        public virtual AgentPoco GetById(int id)
        {
            return base.Get(id);
        }


        /// <summary>
        /// Get agent which represents deployer.
        /// </summary>
        /// <returns>Agent deployer</returns>
        public virtual AgentPoco GetManager()
        {
            // The deployer is stored as an ordinary agent row under a fixed all-F identifier. The
            // string is parsed on every call, and a missing row gives null.
            AgentPoco agent = session.QueryOver<AgentPoco>()
                    .Where(a => a.AgentIdentifier == Guid.Parse("ffffffff-ffff-ffff-ffff-ffffffffffff"))
                    .SingleOrDefault();

            Miletia.Common.Logging.Logger.GetLogger(this).Debug("Gets manager from guid ffffffff-ffff-ffff-ffff-ffffffffffff");

            return agent;
        }

        /// <summary>
        /// Returns only the identifiers, out of those given, that belong to enrolled agents. The
        /// base query and projection come from InitQuery.
        /// </summary>
        public virtual IList<Guid> GetAllAgentIdentifiersEnrolledNotRemoved(IList<Guid> guids)
        {
            return QueryUtils.WhereIn(this.InitQuery().Select(x => x.AgentIdentifier), x => x.AgentIdentifier, guids).And(x=>x.EnrollementState == EnrollementState.ENROLLED).List<Guid>();
        }

        public virtual IList<AgentPoco> GetAll(IList<Guid> guids)
        {
            return QueryUtils.WhereIn(session.QueryOver<AgentPoco>(), x => x.AgentIdentifier, guids).List();
        }

        /// <summary>
        /// Same lookup as GetAll(IList&lt;Guid&gt;), but it projects only the numeric ids.
        /// </summary>
        public virtual ICollection<int> GetAll(Guid[] guids)
        {
            return QueryUtils.WhereIn(session.QueryOver<AgentPoco>().Select(x => x.Id), x => x.AgentIdentifier, guids).List<int>();
        }

        public virtual ICollection<Guid> GetAllAgentidentifiers(Guid[] guids)
        {
            return QueryUtils.WhereIn(session.QueryOver<AgentPoco>().Select(x => x.AgentIdentifier), x => x.AgentIdentifier, guids).List<Guid>();
        }

        public virtual IList<AgentPoco> GetAll(ICollection<int> ids)
        {
            return QueryUtils.WhereIn(session.QueryOver<AgentPoco>(), x => x.Id, ids).List();
        }

        /// <summary>
        /// With guids null or empty, every enrolled agent is returned; otherwise the result is
        /// limited to those identifiers. Any exception is logged and the method returns null rather
        /// than an empty list.
        /// </summary>
        public virtual IList<AgentPoco> GetEnrolled(ICollection<Guid> guids = null)
        {
            IList<AgentPoco> agents = null;
            try
            {
                var query = session.QueryOver<AgentPoco>().AddAgentEnrolledRestriction();
                if (guids != null && guids.Count > 0)
                {
                    query.WhereIn(x => x.AgentIdentifier, guids);
                }
                agents = query.List();
            }
            catch (Exception ex)
            {
                Miletia.Common.Logging.Logger.GetLogger(this).Error(ex);
            }
            return agents;
        }

        /// <summary>
        /// Projects only the ids of enrolled agents in the given groups. As in GetEnrolled, a
        /// failure is logged and null is returned.
        /// </summary>
        public virtual IList<int> GetEnrolledInGroups(ICollection<int> groups)
        {
            IList<int> ids = null;
            try
            {
                ids = session.QueryOver<AgentPoco>().Select(x => x.Id)
                                .AddAgentEnrolledRestriction()
                                .AddGroupsRestriction(groups).List<int>();
            }
            catch (Exception ex)
            {
                Miletia.Common.Logging.Logger.GetLogger(this).Error(ex);
            }
            return ids;
        }

        public virtual IList<AgentPoco> GetEnrolledInGroups(ICollection<GroupManual> groupsManual)
        {
            IList<AgentPoco> ids = null;
            // The group ids are taken before the try block, so a null groupsManual throws to the
            // caller instead of being logged.
            var groups = groupsManual.Select(x => x.Id).ToArray();
            try
            {
                ids = session.QueryOver<AgentPoco>()
                                .AddAgentEnrolledRestriction()
                                .AddGroupsRestriction(groups).List<AgentPoco>();
            }
            catch (Exception ex)
            {
                Miletia.Common.Logging.Logger.GetLogger(this).Error(ex);
            }
            return ids;
        }


        public virtual IList<AgentPoco> GetAll(IList<string> hashes)
        {
            return QueryUtils.WhereIn(session.QueryOver<AgentPoco>(), x => x.AgentIdentifier, hashes).List();
        }

        /// <summary>
        /// Get AgentIdentifer value of Previous Agent Identifier for an enrolled agent
        /// </summary>
        public virtual Guid GetCurrentAgentIdentifierFromPreviousID(Guid guid)
        {
            // Guid.Empty is returned both when guid is empty, which skips the query, and when the
            // lookup finds nothing or fails.
            Guid currentAgentIdentifier = Guid.Empty;
            if (guid != Guid.Empty)
            {
                try
                {
                    // Looks for the enrolled agent whose previous identifier equals guid and reads
                    // a Guid from the projection InitQuery sets up.
                    currentAgentIdentifier = this.InitQuery()
                                             .Where(x => x.PreviousAgentIdentifier == guid)
                                             .And(x => x.EnrollementState == EnrollementState.ENROLLED)
                                             .SingleOrDefault<Guid>();
                }
                catch (Exception ex)
                {
                    // SingleOrDefault throws when several agents match. That and any other
                    // exception land here and are logged as a warning.
                    Logger.GetLogger(this).Warn(string.Format("Too much agent found by PreviousAgentIdentifier: {0}", guid), ex);
                }
            }
            return currentAgentIdentifier;
        }

        /// <summary>
        /// Unlike the method above, this does not require the agent to be enrolled and returns the
        /// whole agent, or null on empty input, no match or failure.
        /// </summary>
        public virtual AgentPoco GetFromPreviousID(Guid guid)
        {
            AgentPoco agent = null;
            if (guid != Guid.Empty)
            {
                try
                {
                    agent = session.QueryOver<AgentPoco>()
                                             .Where(x => x.PreviousAgentIdentifier == guid)
                                             .SingleOrDefault();
                }
                catch (Exception ex)
                {
                    Logger.GetLogger(this).Warn(string.Format("Too much agent found by PreviousAgentIdentifier: {0}", guid), ex);
                }
            }
            return agent;
        }

        public IList<object> GetLight(Guid guid)
        {
            // Selects only Id and MachineName for agents with this identifier, returning the
            // projected rows as objects.
            var p = session.QueryOver<AgentPoco>()
                    .Where(a => a.AgentIdentifier == guid)
                    .Select(a => a.Id, a => a.MachineName)
                    .List<object>();

            Miletia.Common.Logging.Logger.GetLogger(this).Debug("Gets agent from guid (" + guid + ")");

            return p;
        }


        /// <summary>
        /// Loads the lighter agent-identifier mapping by id; SingleOrDefault returns null for an
        /// unknown id.
        /// </summary>
        public AgentIdentifierLightPoco GetAgentLight(int id)
        {
            return session.QueryOver<AgentIdentifierLightPoco>()
                 .Where(x => x.Id == id).SingleOrDefault<AgentIdentifierLightPoco>();
        }

    }
}
