/*
 * Reads assembly elements of the configuration XML into the shared
 * ConfigurationHelper.ConfigAssemblies registry, keyed by name. Later, each registered file is
 * loaded into the current application domain. Parsing must come before the adapter and serializer
 * sections, since those look assemblies up by name here. LoadAssemblies acts only on what parsing
 * has added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Miletia.Agent.Core;
using Miletia.Common.Logging;

namespace Miletia.Agent.Core.Configuration
{
    public class ConfigAssembly : IConfigAssembly
    {
        public string Name { get; set; }
        public string File { get; set; }

        internal static void ParseAssemblies(XmlNode assemblies)
        {
            // If the node is null, is not an assemblies element or has no children, this only logs
            // and adds nothing.
            if (assemblies != null && assemblies.Name.ToLower() == ConfigurationHelper.XML_ASSEMBLIES &&
                assemblies.ChildNodes.Count > 0)
            {
                foreach (XmlNode childNode in assemblies.ChildNodes)
                    if (childNode.Name.ToLower() == ConfigurationHelper.XML_ASSEMBLY)
                    {
                        var assembly = ParseAssembly(childNode);
                        // The first entry for a name wins; duplicates are dropped.
                        if (assembly != null && !ConfigurationHelper.ConfigAssemblies.ContainsKey(assembly.Name))
                            ConfigurationHelper.ConfigAssemblies.Add(assembly.Name, assembly);
                    }
            }
            else Logger.GetLogger().Info("Found no assembly to load in the xml stream");
        }

        internal static void LoadAssemblies()
        {
            foreach (var assembly in ConfigurationHelper.ConfigAssemblies.Values)
                assembly.LoadAssembly();
        }

        private static IConfigAssembly ParseAssembly(XmlNode assembly)
        {
            IConfigAssembly configAssembly = new ConfigAssembly();
            if (assembly != null && assembly.Attributes != null && assembly.Name.ToLower() == ConfigurationHelper.XML_ASSEMBLY)
                foreach (XmlAttribute attribute in assembly.Attributes)
                    switch (attribute.Name.ToLower())
                    {
                        case ConfigurationHelper.XML_ASSEMBLY_NAME:
                            configAssembly.Name = attribute.Value;
                            break;
                        case ConfigurationHelper.XML_ASSEMBLY_FILE:
                            configAssembly.File = attribute.Value;
                            break;
                    }
            
            // Both name and file are required; an entry missing either is discarded.
            if (string.IsNullOrEmpty(configAssembly.Name) || string.IsNullOrEmpty(configAssembly.File))
                configAssembly = null;
            return configAssembly;
        }

        public void LoadAssembly()
        {
            // A relative path resolves against the process's current directory. A missing file is
            // only logged, so type names pointing into it will later fail to resolve.
            if (System.IO.File.Exists(File))
                Assembly.LoadFrom(File);
            else
                Logger.GetLogger(this).Info("The assembly file doesn't exist or not founded, {0}", File);
        }

        /// <summary>
        /// This is the same dictionary instance as ConfigurationHelper.ConfigAssemblies, so
        /// additions through either are visible to both.
        /// </summary>
        internal static IDictionary<string, IConfigAssembly> GetConfigAssemblies()
        {
            return ConfigurationHelper.ConfigAssemblies;
        }
    }
}
