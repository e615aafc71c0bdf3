/*
 * Maps the plugin-agent join table wp_plugin_agent_plugin as an entity whose identity is the pair
 * of agent and plugin. Links can then be loaded or stored directly, alongside the inverse
 * many-to-many in PluginAgentMap.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Mapping.Config
{
    /// <summary>
    /// Map for table 'wp_plugin_agent_plugin'
    /// </summary>
    internal sealed class PluginAgentPluginMap: ClassMap<PluginAgentPluginPoco>
    {
        #region Fields
        /// <summary>
        /// suffixe name
        /// </summary>
        private const string suffixe = "plugin_agent_plugin";
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor for PluginAgentPluginMap
        /// </summary>
        public PluginAgentPluginMap()
        {
            this.Table("wp_plugin_agent_plugin");

            // The composite key is made of the two references, so each agent-plugin pair appears
            // at most once. NHibernate compares such keys through the entity's Equals and
            // GetHashCode.
            this.CompositeId()
                .KeyReference(x => x.Agent, "Agent_Id")
                .KeyReference(x => x.Plugin, "Plugin_Agent_Id");
        }
        #endregion
    }
}
