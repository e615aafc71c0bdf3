/*
 * Reads agent pulse records through the session field: a lookup and an existence check by agent,
 * and a criteria query that picks online agents whose last pulse is overdue. The overdue query
 * joins each pulse record to its agent and its LastPulsePoco. It then chooses the short or the
 * long delay for each row from that row's MqttConnected flag.
 */
namespace Miletia.Dao.Repository.Common
{
    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Dao.Utils;
    using NHibernate.Criterion;
    using System;
    using System.Collections.Generic;
    using Miletia.Common.Logging;
    using System.Data.Common;
    using NHibernate;
    using System.Linq;
    using Miletia.Manager.Common.Domain;
    using Miletia.Manager.Common.Domain.Config.ReadOnly;
    using System.Collections;

    public class DaoAgentPulse : DaoBase<AgentPulsePoco, int>
    {
        public DaoAgentPulse(DaoTransaction transaction) : base(transaction)
        {
        }
           
        /// <summary>
        /// Loads the pulse records of the given agent and returns one only when exactly one
        /// matches; with none or several matches it returns null rather than throwing.
        /// </summary>
        public virtual AgentPulsePoco Get(AgentPoco agentPoco)
        {
            AgentPulsePoco entity = null;
            IList<AgentPulsePoco> results = session.QueryOver<AgentPulsePoco>()
             .Where(x => x.Agent == agentPoco)
             .List();


            if (results.Count == 1)
            {
                entity = results[0];
            }

            return entity;
        }

        public virtual bool Exists(AgentPoco agent)
        {
            // Counts matching rows in the database instead of loading them, so true means at least
            // one pulse record points to the agent.
            return session.QueryOver<AgentPulsePoco>()
            .Where(x => x.Agent == agent)
            .RowCount() != 0;
        }

        /// <summary>
        /// This function will get all enrolled, non-server devices still marked online
        /// whose last pulse is older than the expected delay (short delay when MQTT is not connected,
        /// long delay when it is), widened by the given ratio in percent.
        /// It will return the list of agents and their pulse informations
        /// </summary>
        public virtual IList<AgentPulsePoco> GetAllToSetOffline(int ratio, int shortPulseDelay, int longPulseDelay)
        {
            // These null variables only give the lambdas below alias names that NHibernate
            // resolves; they are never dereferenced.
            AgentPulsePoco entity = null;
            AgentPoco agentEntity = null;
            LastPulsePoco pulseEntity = null;

            //Calculate The Ratio
            double computedRatio = 1 + (ratio / 100d);

            // The delays are multiplied by 1000 to get milliseconds, so they are taken as seconds:
            // shortPulseDelay 60 with ratio 20 gives 1000 × 60 × 1.2 = 72000, truncated to a long
            // before the cutoff is built from the current date.
            IProjection shortPulseCutoff =  QueryUtils.GetLocalDateAddMillisecondsProjection((long)Math.Truncate(1000d * shortPulseDelay * computedRatio), QueryUtils.CurrentDateProjection);
            // Rows without an MQTT connection are judged only against the short cutoff.
            AbstractCriterion mqttShortPulse = Restrictions.And(
                        Restrictions.Eq(Projections.Property(() => pulseEntity.MqttConnected), false),
                        Restrictions.LeProperty(Projections.Property(() => pulseEntity.LastPulse), shortPulseCutoff));

            // Same computation with longPulseDelay, e.g. 300 with ratio 20 gives 360000 ms.
            IProjection longPulseCutoff = QueryUtils.GetLocalDateAddMillisecondsProjection((long)Math.Truncate(1000d * longPulseDelay * computedRatio), QueryUtils.CurrentDateProjection);

            ICriterion mqttLongPulse = Restrictions.And(
                        Restrictions.Eq(Projections.Property(() => pulseEntity.MqttConnected), true),
                        Restrictions.LeProperty(Projections.Property(() => pulseEntity.LastPulse), longPulseCutoff));

            // Each row can match at most one branch, because the two sides require opposite
            // MqttConnected values.
            ICriterion or = Restrictions.Or(mqttShortPulse, mqttLongPulse);

            // The chain starts at the AgentPulsePoco root and joins Agent, where it applies the
            // enrollment restriction and drops SERVER devices. It then joins PulseInfo and keeps
            // online rows that meet either cutoff; the list holds the root pulse entities.
            return QueryUtils.CreateCriteria<LastPulsePoco>(
                    QueryUtils.ApplyAgentEnrolledRestriction<AgentPoco>(
                        QueryUtils.CreateCriteria<AgentPoco>(QueryUtils.CreateCriteria<AgentPulsePoco>(session, () => entity), () => entity.Agent, () => agentEntity),
                        () => agentEntity)
                    .Add(Restrictions.Not(Restrictions.Eq(Projections.Property(() => agentEntity.OSFamily), OSFamily.SERVER))),
                    () => entity.PulseInfo, () => pulseEntity)
                .Add(Restrictions.Eq(Projections.Property(() => pulseEntity.IsOnline), true))
                .Add(or)
                .List<AgentPulsePoco>();
        }
    }

}
