/*
 * Turns adapter elements of the configuration XML into ConfigAdapter entries held in one static
 * registry, keyed by the type attribute as written. Each entry's type is resolved to an
 * assembly-qualified name through ConfigurationHelper.GetFullNameType. That uses the assembly
 * named by the assembly attribute or, failing that, the one named after the comma inside the type
 * string. The assemblies section must be parsed first, because both lookups go to the shared
 * assembly registry, and entries that cannot be resolved are skipped.
 */
using System.Collections.Generic;
using System.Xml;
using Miletia.Common.Adapter;
using Miletia.Common.Command;
using Miletia.Common.Logging;

namespace Miletia.Agent.Core.Configuration
{
    internal class ConfigAdapter
    {
        /// <summary>
        /// Single instance reference for the lifespan of the instance
        /// </summary>
        private static readonly IDictionary<string, ConfigAdapter> configAdapters = new Dictionary<string, ConfigAdapter>();

        /// <summary>
        /// Registry key: the type attribute before resolution, which is the text a command's
        /// adapter attribute must match.
        /// </summary>
        public string Name { get; set; }
        public string Type { get; set; }
        public IConfigAssembly Assembly { get; set; }

        public static IEnumerable<ConfigAdapter> ParseAdapters(XmlNode adapters)
        {
            if (adapters.ChildNodes.Count > 0)
            {
                foreach (XmlNode childNode in adapters.ChildNodes)
                    if (childNode.Name.ToLower() == ConfigurationHelper.XML_ADAPTER)
                    {
                        var adapter = ParseAdapter(childNode);
                        // For duplicate names the first entry is kept and later ones are
                        // discarded.
                        if (adapter != null && !configAdapters.ContainsKey(adapter.Name))
                            configAdapters.Add(adapter.Name, adapter);
                    }
            }
            else
                Logger.GetLogger().Info("Found no adapters to load");
            // Returns every adapter registered so far, not only those found under this node.
            return configAdapters.Values;
        }

        private static ConfigAdapter ParseAdapter(XmlNode adapter)
        {
            var configAdapter = new ConfigAdapter();
            if (adapter.Attributes != null)
                foreach (XmlAttribute attribute in adapter.Attributes)
                    switch (attribute.Name.ToLower())
                    {
                        case ConfigurationHelper.XML_ADAPTER_ASSEMBLY:
                            if (ConfigAssembly.GetConfigAssemblies().ContainsKey(attribute.Value))
                                configAdapter.Assembly = ConfigAssembly.GetConfigAssemblies()[attribute.Value];
                            break;
                        case ConfigurationHelper.XML_ADAPTER_TYPE:
                            // Name keeps the raw value while Type is overwritten with the resolved
                            // form below.
                            configAdapter.Name = configAdapter.Type = attribute.Value;
                            break;
                    }
            // Example: type "Foo.Bar" with an assembly named "Plugins" becomes "Foo.Bar, Plugins";
            // with no comma and no known assembly the result is empty.
            configAdapter.Type = ConfigurationHelper.GetFullNameType(configAdapter.Type, configAdapter.Assembly);
            // With no usable assembly attribute, the text after the first comma of the type,
            // spaces removed, is looked up in the assembly registry instead.
            if (configAdapter.Assembly == null)
                configAdapter.Assembly = ConfigurationHelper.GetAssembly(configAdapter.Type);
            if (string.IsNullOrEmpty(configAdapter.Type) ||
                (configAdapter.Assembly == null && configAdapter.Type.Split(',').Length <= 1))
                configAdapter = null;
            return configAdapter;
        }

        public static IDictionary<string, ConfigAdapter> GetConfigAdapters()
        {
            return configAdapters;
        }
    }
}
