namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using Miletia.Manager.Common.Domain.Common;

    /// <summary>
    /// Plugin known to the server, identified by name and GUID. It sorts by Title.
    /// </summary>
    [Serializable]
    public class PluginPoco : Entity, IComparable
    {
        /// <summary>
        /// Name of the plugin.
        /// </summary>
        public virtual string PluginName { get; set; }

        /// <summary>
        /// Plugin identifier.
        /// </summary>
        public virtual Guid PluginIdentifier { get; set; }

        /// <summary>
        /// Tells if the plugin is enabled among plugin core.
        /// </summary>
        public virtual bool Enabled { get; set; }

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
        /// A boolean telling if the plugin has finished its installation on agent.
        /// </summary>
        public virtual bool Installed { get; set; }

        /// <summary>
        /// Copyright of the plugin
        /// </summary>
        public virtual string Copyright { get; set; }

        /// <summary>
        /// Title of the plugin
        /// </summary>
        public virtual string Title { get; set; }

        /// <summary>
        /// Protected constructor.
        /// </summary>
        protected PluginPoco()
        {
        }

        /// <summary>
        /// Basic Constructor.
        /// </summary>
        /// <param name="pluginName">Name of the plugin.</param>
        /// <param name="pluginIdentifier">Plugin unique identifier.</param>
        public PluginPoco(string pluginName, Guid pluginIdentifier)
        {
            this.PluginName = pluginName;
            this.PluginIdentifier = pluginIdentifier;
        }

        /// <summary>
        /// Compare to implem
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual int CompareTo(object obj)
        {
            int toReturn = 1; // default one
            // A null or a non-plugin argument returns 1, so this instance sorts after it.
            if (obj != null && obj is PluginPoco)
            {
                // Ordering uses the culture-sensitive string comparison on Title. PluginName and
                // version play no part.
                toReturn = string.Compare(this.Title, ((PluginPoco)obj).Title);
            }
            return toReturn;
        }
    }
}
