/*
 * Maps agent plugins to wp_plugin_agent and links them to agents through the join table
 * wp_plugin_agent_plugin. PluginAgentPluginMap maps that same join table as its own entity.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Mapping.Config
{
    /// <summary>
    /// Map for PluginAgentPoco class
    /// </summary>
    internal sealed class PluginAgentMap: ClassMap<PluginAgentPoco>
    {
        #region Fields
        /// <summary>
        /// suffixe name
        /// </summary>
        private const string suffixe = "plugin_agent";
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor for PluginAgentMap
        /// </summary>
        public PluginAgentMap()
        {
            this.Table("wp_plugin_agent");
            this.Id(x => x.Id);

            // PluginName and Version share the unique key "uniqueConstraint", so only the pair
            // must be unique. For example, one plugin name may be stored at versions 1.0 and 2.0,
            // but not twice at 1.0.
            this.Map(x => x.PluginName).Not.Nullable().UniqueKey("uniqueConstraint").Length(255);
            
            this.Map(x => x.Title);
            this.Map(x => x.Publisher);
            this.Map(x => x.Copyright);
            // This is the second column of the composite unique key, capped at 32 characters.
            this.Map(x => x.Version).Not.Nullable().UniqueKey("uniqueConstraint").Length(32);
            this.Map(x => x.Description);
            // Inverse() stops this side from writing join-table rows, so changes to Agents made
            // here are not persisted from this side. Cascade.None() leaves the agents untouched
            // when a plugin is saved or deleted.
            this.HasManyToMany<AgentPoco>(x => x.Agents).Table("wp_plugin_agent_plugin").ParentKeyColumn("Plugin_Agent_Id").ChildKeyColumn("Agent_Id").Cascade.None().Inverse();
        }
        #endregion
    }
}
