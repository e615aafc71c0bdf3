using System.Collections.Generic;
using System.Reflection;

namespace Miletia.Manager.PluginsEngine
{
    /// <summary>
    /// Permit to create relation between a IManagerPlugin, its Assembly and its Identifier
    /// </summary>
    public class PluginWrapper
    {
        public IManagerPlugin Plugin { get; set; }

        public System.Guid Identifier { get; set; }

        public Assembly Assembly { get; set; }

        /// <summary>
        /// Never filled by PluginsManager, which keeps mapping libraries in its own list.
        /// </summary>
        public IList<Assembly> MappingsAssemblies { get; set; }

        public PluginWrapper()
        {
            MappingsAssemblies = new List<Assembly>();
        }
    }
}
