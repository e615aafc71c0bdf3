namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using System.Collections.Generic;
    using Miletia.Common.Utils;
    using Miletia.Manager.Common.Domain.Common;

    /// <summary>
    /// Plugin as reported by agents. It sorts by Title.
    /// </summary>
    [Serializable]
    public class PluginAgentPoco : Entity, IComparable
    {
        /// <summary>
        /// Default constructor that must exist with NHibernate
        /// </summary>
        public PluginAgentPoco()
        {
        }

        /// <summary>
        /// Constructor with plugin name
        /// </summary>
        /// <param name="pluginName">Name of the plugin</param>
        public PluginAgentPoco(string pluginName)
        {
            this.PluginName = pluginName;
        }

        /// <summary>
        /// Name of the plugin.
        /// </summary>
        public virtual string PluginName { get; set; }

        /// <summary>
        /// Version of the plugin
        /// </summary>
        public virtual string Version { get; set; }

        /// <summary>
        /// Description of the plugin
        /// </summary>
        public virtual string Description { get; set; }

        /// <summary>
        /// Publisher of the plugin
        /// </summary>
        public virtual string Publisher { get; set; }

        /// <summary>
        /// Copyright of the plugin
        /// </summary>
        public virtual string Copyright { get; set; }

        /// <summary>
        /// Title of the plugin
        /// </summary>
        public virtual string Title { get; set; }

        /// <summary>
        /// Agents installed with the plugin
        /// </summary>
        [NotReportingExportable]
        public virtual IList<AgentPoco> Agents { get; set; }

        /// <summary>
        /// Compare to implem
        /// </summary>
        public virtual int CompareTo(object obj)
        {
            // default one
            int toReturn = 1;
            // A null or a non-plugin argument returns 1, so this instance sorts after it.
            if (obj != null && obj is PluginAgentPoco)
            {
                // Ordering uses the culture-sensitive string comparison on Title.
                toReturn = string.Compare(this.Title, ((PluginAgentPoco)obj).Title);
            }

            return toReturn;
        }
    }
}
