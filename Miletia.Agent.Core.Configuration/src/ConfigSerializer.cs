/*
 * Reads serializer elements into a static registry keyed by the resolved, assembly-qualified type
 * name. Each serializer must name an assembly already present in the assembly registry, so the
 * assemblies section has to be parsed first. CoreFactory later turns these names into types.
 */
using System.Collections.Generic;
using System.Xml;
using Miletia.Common.Logging;
using Miletia.Common.Models;

namespace Miletia.Agent.Core.Configuration
{
    internal class ConfigSerializer
    {
        /// <summary>
        /// Single instance reference for the lifespan of the instance
        /// </summary>
        private static readonly IDictionary<string, ConfigSerializer> configSerializers =
            new Dictionary<string, ConfigSerializer>();

        public string Type { get; set; }
        /// <summary>
        /// Set only when the assembly attribute matches a registered assembly name.
        /// </summary>
        public IConfigAssembly Assembly { get; set; }

        public static void ParseSerializers(XmlNode serializers)
        {
            if (serializers.ChildNodes.Count > 0)
            {
                foreach (XmlNode childNode in serializers.ChildNodes)
                    if (childNode.Name.ToLower() == ConfigurationHelper.XML_SERIALIZER)
                    {
                        var serializer = ParseSerializer(childNode);
                        // The first serializer with a given resolved type wins.
                        if (serializer != null && !configSerializers.ContainsKey(serializer.Type))
                            configSerializers.Add(serializer.Type, serializer);
                    }
            }
            else
                Logger.GetLogger().Info("Found no serializers to load");
        }

        private static ConfigSerializer ParseSerializer(XmlNode serializer)
        {
            var configSerializer = new ConfigSerializer();
            if (serializer.Attributes != null)
                foreach (XmlAttribute attribute in serializer.Attributes)
                    switch (attribute.Name.ToLower())
                    {
                        case ConfigurationHelper.XML_SERIALIZER_ASSEMBLY:
                            if (ConfigAssembly.GetConfigAssemblies().ContainsKey(attribute.Value))
                                configSerializer.Assembly = ConfigAssembly.GetConfigAssemblies()[attribute.Value];
                            break;
                        case ConfigurationHelper.XML_SERIALIZER_TYPE:
                            configSerializer.Type = attribute.Value;
                            break;
                    }
            // Example: type "Foo.Json" with assembly "Plugins" becomes "Foo.Json, Plugins".
            configSerializer.Type = ConfigurationHelper.GetFullNameType(configSerializer.Type, configSerializer.Assembly);
            // Unlike adapters, there is no fallback to an assembly named inside the type string. A
            // missing or unknown assembly attribute drops the serializer.
            if (configSerializer.Assembly == null || string.IsNullOrEmpty(configSerializer.Type))
                configSerializer = null;
            return configSerializer;
        }

        public static IDictionary<string, ConfigSerializer> GetConfigSerializers()
        {
            return configSerializers;
        }
    }
}
