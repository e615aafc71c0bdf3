/*
 * Reads manager elements into a static registry keyed by the name attribute, storing the handler
 * and serializer attributes as raw strings. Unlike the other sections, nothing here resolves types
 * or looks up assemblies. That means this section's position in the file does not affect what it
 * records.
 */
using System.Collections.Generic;
using System.Xml;
using Miletia.Common.Logging;

namespace Miletia.Agent.Core.Configuration
{
    internal class ConfigManager
    {
        private static readonly IDictionary<string, ConfigManager> configManagers = new Dictionary<string, ConfigManager>();
        public string Name { get; set; }
        /// <summary>
        /// Handler and Serializer are stored exactly as written. Nothing here checks them against
        /// the serializer registry or against loaded types.
        /// </summary>
        public string Handler { get; set; }
        public string Serializer { get; set; }

        public static IEnumerable<ConfigManager> ParseManagers(XmlNode managers)
        {
            if (managers.ChildNodes.Count > 0)
            {
                foreach (XmlNode childNode in managers.ChildNodes)
                    if (childNode.Name.ToLower() == ConfigurationHelper.XML_MANAGER)
                    {
                        var value = ParseManager(childNode);
                        // A manager with no name attribute is dropped.
                        if (value != null && value.Name != null && !configManagers.ContainsKey(value.Name))
                            configManagers.Add(value.Name, value);
                    }
            }
            else Logger.GetLogger().Info("Found no managers to load");
            // Returns all managers registered so far, including those added by earlier calls.
            return configManagers.Values;
        }

        private static ConfigManager ParseManager(XmlNode manager)
        {
            // Attribute names are matched case-insensitively by lowering them, and unrecognised
            // attributes are ignored.
            var configManager = new ConfigManager();
            if (manager.Attributes != null)
                foreach (XmlAttribute attribute in manager.Attributes)
                    switch (attribute.Name.ToLower())
                    {
                        case ConfigurationHelper.XML_MANAGER_NAME:
                            configManager.Name = attribute.Value;
                            break;
                        case ConfigurationHelper.XML_MANAGER_HANDLER:
                            configManager.Handler = attribute.Value;
                            break;
                        case ConfigurationHelper.XML_MANAGER_SERIALIZER:
                            configManager.Serializer = attribute.Value;
                            break;
                    }
            // Always returns an object, even when no attribute matched.
            return configManager;
        }

        public static IDictionary<string, ConfigManager> GetConfigManagers()
        {
            return configManagers;
        }
    }
}
