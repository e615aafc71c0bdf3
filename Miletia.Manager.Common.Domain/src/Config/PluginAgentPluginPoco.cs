/*
 * Persisted link between one agent and one plugin. Its identity is the pair of agent Id and plugin
 * Id rather than its own Id, and the Equals overloads and GetHashCode all use that pair.
 */
namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using Miletia.Manager.Common.Domain.Common;

    [Serializable]
    public class PluginAgentPluginPoco : Entity
    {
        /// <summary>
        /// Agent installed with the plugin
        /// </summary>
        public virtual AgentPoco Agent { get; set; }

        /// <summary>
        /// Plugin installed on the agent
        /// </summary>
        public virtual PluginAgentPoco Plugin { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Exact type match, so an instance of any derived type never equals this one, even
            // with the same pair.
            if (obj.GetType() != typeof(PluginAgentPluginPoco))
            {
                return false;
            }
            return Equals((PluginAgentPluginPoco)obj);
        }

        public virtual bool Equals(PluginAgentPluginPoco other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // A link missing its agent or its plugin equals only itself by reference.
            if (other.Agent == null || other.Plugin == null)
            {
                return false;
            }
            if (this.Agent == null || this.Plugin == null)
            {
                return false;
            }

            // Unsaved agents and plugins both have Id 0, so two such links compare equal.
            return Equals(other.Agent.Id, this.Agent.Id) && Equals(other.Plugin.Id, this.Plugin.Id);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null side counts as 0. For example, Agent.Id 2 and Plugin.Id 5 give (2*397)^5
                // = 794^5 = 799.
                return ((Agent?.Id ?? 0) * 397) ^ (Plugin?.Id ?? 0);
            }
        }

    }
}
