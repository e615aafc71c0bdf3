/*
 * Turns the parsed configuration into cached maps from "FullName, AssemblyName" strings to Type
 * objects for adapters, commands and serializers. The first call to any getter parses the
 * configuration file and loads the listed assembly files, and this happens once per process. Each
 * getter then resolves configured names with Type.GetType and keeps only types implementing the
 * expected interface. A command is kept only when its adapter's resolved type name is already a
 * key in the adapter map, so GetAdaptersTypes must run before GetCommandsTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Adapter;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Serialization;
using Miletia.Common.Utils;

namespace Miletia.Agent.Core.Configuration
{
    public static class CoreFactory
    {
        /// <summary>
        /// AdaptersType
        /// </summary>
        private static readonly IDictionary<string, Type> adaptersTypes = new Dictionary<string, Type>();

        /// <summary>
        /// CommandsType
        /// </summary>
        private static readonly IDictionary<string, Type> commandsTypes = new Dictionary<string, Type>();

        /// <summary>
        /// SerializersType
        /// </summary>
        private static readonly IDictionary<string, Type> serializersTypes = new Dictionary<string, Type>();

        /// <summary>
        /// Bool for checking for assemblies loaded
        /// </summary>
        private static bool assembliesLoaded;

        /// <summary>
        /// Load referenced assemblies
        /// </summary>
        private static void LoadAssemblies()
        {
            // The flag makes the file be parsed and the assemblies loaded only on the first call.
            if (!assembliesLoaded)
            {
                Logger.GetLogger().Debug("Load assemblies");
                ConfigurationHelper.ParseConfigXml();
                // Loading must follow parsing, because only parsed entries are in the assembly
                // registry.
                ConfigAssembly.LoadAssemblies();
                assembliesLoaded = true;
            }
        }

        /// <summary>
        /// GetAdptersTypes
        /// </summary>
        /// <returns>IDictionary<string, Type></returns>
        public static IDictionary<string, Type> GetAdaptersTypes()
        {
            // An empty map is treated as not yet built, so a configuration that yields no adapters
            // is rescanned on every call.
            if (adaptersTypes.Count == 0)
            {
                LoadAssemblies();
                foreach (var configAdapter in ConfigAdapter.GetConfigAdapters().Values)
                {
                    // Type.GetType returns null when the name cannot be resolved, for example when
                    // the assembly file was missing; such entries are skipped.
                    var type = Type.GetType(configAdapter.Type);
                    if (type != null && !string.IsNullOrEmpty(type.ToString()))
                        Logger.GetLogger().Debug("Found : {0}", type);
                    // GetInterface with the generic definition's full name matches any IAdapter<T>
                    // the type implements. The type must also be a non-interface with at least one
                    // public constructor, and CompatiblePlatforms.AdapterIsAvailable must return
                    // true for it.
                    if (type != null && type.IsInterface == false &&
                        type.GetInterface(typeof (IAdapter<>).FullName) != null && type.GetConstructors().Count() > 0 &&
                        CompatiblePlatforms.AdapterIsAvailable(type) && type.FullName != null &&
                        !adaptersTypes.ContainsKey(type.FullName))
                        adaptersTypes.Add(string.Format("{0}, {1}", type.FullName, type.Assembly.GetName().Name),
                            type);
                }
            }
            return adaptersTypes;
        }

        /// <summary>
        /// GetCommandsTypes
        /// </summary>
        /// <returns>IDictionary<string, Type></returns>
        public static IDictionary<string, Type> GetCommandsTypes()
        {
            if (commandsTypes.Count == 0)
            {
                LoadAssemblies();
                foreach (var configCommand in ConfigCommand.GetConfigCommands().Values)
                {
                    var type = Type.GetType(configCommand.Type);
                    if (type != null)
                    {
                        var deriveCommand =
                            type.GetInterface(typeof (ICommand<>).FullName);
                        // Adapter.Type is compared against the adapter map's keys, which exist
                        // only after GetAdaptersTypes has run. The string must equal "FullName,
                        // AssemblyName" exactly, including the comma and the space.
                        if (deriveCommand != null && adaptersTypes.ContainsKey(configCommand.Adapter.Type) &&
                            type.FullName != null && !commandsTypes.ContainsKey(type.FullName))
                            commandsTypes.Add(
                                string.Format("{0}, {1}", type.FullName, type.Assembly.GetName().Name), type);
                    }
                }
            }
            return commandsTypes;
        }

        /// <summary>
        /// GetSerializersTypes
        /// </summary>
        /// <returns>IDictionary<string, Type></returns>
        public static IDictionary<string, Type> GetSerializersTypes()
        {
            // Serializers are built lazily in the same way as the other maps; they need
            // ISerializer and face no constructor or platform check.
            if (serializersTypes.Count == 0)
            {
                LoadAssemblies();
                foreach (var configSerializer in ConfigSerializer.GetConfigSerializers().Values)
                {
                    var type = Type.GetType(configSerializer.Type);
                    if (type != null && type.GetInterface(typeof (ISerializer).FullName) != null &&
                        type.FullName != null && !serializersTypes.ContainsKey(type.FullName))
                        serializersTypes.Add(
                            string.Format("{0}, {1}", type.FullName, type.Assembly.GetName().Name), type);
                }
            }
            return serializersTypes;
        }
    }
}
