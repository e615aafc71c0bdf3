/*
 * Links one agent to one monitoring rule, carries a Removed flag, and bases equality on the Ids of
 * that agent and rule.
 */
using System;

namespace Miletia.Manager.Common.Domain.Monitoring
{
    [Serializable]
    public class MonitoringRuleAssignedPoco : Common.Entity
    {
        #region Protected Constructors

        /// <summary>
        /// Protected and parameterless, so Agent and MonitoringRule stay null; outside code must
        /// use the two-argument constructor.
        /// </summary>
        protected MonitoringRuleAssignedPoco()
        {
        }

        public MonitoringRuleAssignedPoco(Config.AgentPoco agent, MonitoringRulePoco monitoringRule)
        {
            Agent = agent;
            MonitoringRule = monitoringRule;
        }

        #endregion Protected Constructors

        #region Public Properties

        public virtual Config.AgentPoco Agent { get; set; }

        public virtual MonitoringRulePoco MonitoringRule { get; set; }

        public virtual bool Removed { get; set; }

        #endregion Public Properties

        #region Public Methods

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires exactly this type, so an instance of a derived type is never equal.
            if (obj.GetType() != typeof(MonitoringRuleAssignedPoco)) return false;
            return Equals((MonitoringRuleAssignedPoco)obj);
        }

        public virtual bool Equals(MonitoringRuleAssignedPoco other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;

            // An assignment missing its agent or its rule is equal only to itself, and Removed
            // plays no part in equality.
            if (other.Agent is null || other.MonitoringRule is null) return false;
            if (Agent is null || MonitoringRule is null) return false;

            return Equals(other.Agent.Id, Agent.Id) && Equals(other.MonitoringRule.Id, MonitoringRule.Id);
        }

        /// <summary>
        /// Combines the hash codes of Agent and MonitoringRule themselves, not their Ids: with
        /// hashes a and b the result is (a * 397) ^ b, wrapping on overflow. A missing Agent leaves
        /// just b, and a missing rule leaves just a.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 0;

            if (Agent != null)
                hashCode = Agent.GetHashCode();

            if (MonitoringRule != null)
                hashCode = (hashCode * 397) ^ MonitoringRule.GetHashCode();

            return hashCode;
        }

        #endregion Public Methods
    }
}
