/*
 * Reads command elements into a static registry keyed by the resolved type name, linking each one
 * to an adapter that has already been parsed. The adapter attribute is looked up in the adapter
 * registry, so the adapters section must come before the commands section in the file. Commands
 * whose adapter is unknown are dropped.
 */
using System.Collections.Generic;
using System.Xml;
using Miletia.Common.Logging;
using Miletia.Common.Models;

namespace Miletia.Agent.Core.Configuration
{
    internal class ConfigCommand
    {
        /// <summary>
        /// Single instance reference for the lifespan of the instance
        /// </summary>
        private static readonly IDictionary<string, ConfigCommand> configCommands =
            new Dictionary<string, ConfigCommand>();

        public string Type { get; set; }
        /// <summary>
        /// This is the adapter entry whose Name equals the command's adapter attribute.
        /// </summary>
        public ConfigAdapter Adapter { get; set; }

        public static void ParseCommands(XmlNode commands)
        {
            if (commands.ChildNodes.Count > 0)
            {
                foreach (XmlNode childNode in commands.ChildNodes)
                    if (childNode.Name.ToLower() == ConfigurationHelper.XML_COMMAND)
                    {
                        var command = ParseCommand(childNode);
                        // The first command with a given resolved type wins.
                        if (command != null && !configCommands.ContainsKey(command.Type))
                            configCommands.Add(command.Type, command);
                    }
            }
            else
                Logger.GetLogger().Info("Found no commands to load");
        }

        private static ConfigCommand ParseCommand(XmlNode command)
        {
            var configCommand = new ConfigCommand();
            if (command.Attributes != null)
                foreach (XmlAttribute attribute in command.Attributes)
                    switch (attribute.Name.ToLower())
                    {
                        case ConfigurationHelper.XML_COMMAND_ADAPTER:
                            if (ConfigAdapter.GetConfigAdapters().ContainsKey(attribute.Value))
                                configCommand.Adapter = ConfigAdapter.GetConfigAdapters()[attribute.Value];
                            break;
                        case ConfigurationHelper.XML_COMMAND_TYPE:
                            configCommand.Type = attribute.Value;
                            break;
                    }
            // The command type is qualified with its adapter's assembly; for example, "Foo.Run"
            // under an adapter from assembly "Plugins" becomes "Foo.Run, Plugins".
            if (configCommand.Adapter != null)
                configCommand.Type = ConfigurationHelper.GetFullNameType(configCommand.Type,
                    configCommand.Adapter.Assembly);
            // An unknown adapter or a type that resolves to empty discards the command.
            if (configCommand.Adapter == null || string.IsNullOrEmpty(configCommand.Type))
                configCommand = null;
            return configCommand;
        }

        public static IDictionary<string, ConfigCommand> GetConfigCommands()
        {
            return configCommands;
        }
    }
}
