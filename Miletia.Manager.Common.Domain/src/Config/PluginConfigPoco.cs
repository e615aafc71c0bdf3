namespace Miletia.Manager.Common.Domain.Config
{
    using Miletia.Manager.Common.Domain.Common;

    /// <summary>
    /// Stores a plugin's JSON configuration as a single string keyed by plugin name.
    /// </summary>
    public class PluginConfigPoco : Entity
    {
        /// <summary>
        /// Name of the plugin
        /// </summary>
        public virtual string PluginName { get; set; }

        /// <summary>
        /// Json configuration file
        /// </summary>
        public virtual string Configuration { get; set; }

        /// <summary>
        /// Protected constructor
        /// </summary>
        protected PluginConfigPoco()
        {
        }

        /// <summary>
        /// Basic Constructor.
        /// </summary>
        /// <param name="pluginName">Plugin name</param>
        public PluginConfigPoco(string pluginName)
        {
            // The configuration is left unset until it is assigned.
            this.PluginName = pluginName;
        }
    }
}
