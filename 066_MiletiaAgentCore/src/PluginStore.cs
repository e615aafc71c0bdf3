using System;
using System.Collections.Generic;
using System.IO;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Models.Plugin;
using Miletia.PluginEngine.Core;

namespace Miletia.Agent.Core
{
    /// <summary>
    /// Loads each plugin once from PluginsFolder/&lt;name&gt;/&lt;name&gt;.dll and runs its actions.
    /// </summary>
    public class PluginStore
    {
        private readonly IExecutor executor;
        private readonly IDictionary<string, KeyValuePair<PluginContextLoader, IPlugin>> plugins =
            new Dictionary<string, KeyValuePair<PluginContextLoader, IPlugin>>(StringComparer.OrdinalIgnoreCase);

        public PluginStore(IExecutor executor)
        {
            this.executor = executor;
        }

        public PluginResult ProcessPluginModel(PluginModel model)
        {
            var plugin = GetPlugin(model.PluginAgentName);
            if (plugin.Value == null)
            {
                return new PluginResult { ErrorType = ErrorType.Error, Message = string.Format("The plugin {0} was not found", model.PluginAgentName) };
            }
            return plugin.Key.ExecutePluginMethod(plugin.Value, model.Action, CreateContext(model.Parameters));
        }

        /// <summary>
        /// Runs the action on every plugin of the plugins folder that has it.
        /// </summary>
        public void ExecutePluginAction(string action, object[] parameters)
        {
            var folder = executor.AgentConfiguration.PluginsFolder;
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (var directory in Directory.GetDirectories(folder))
            {
                var plugin = GetPlugin(Path.GetFileName(directory));
                if (plugin.Value != null)
                {
                    var result = plugin.Key.ExecutePluginMethod(plugin.Value, action,
                        CreateContext(parameters == null ? null : string.Join(" ", parameters)));
                    Logger.GetLogger(this).Debug("Plugin {0} action {1}: {2}", plugin.Value.Name, action, result.Message);
                }
            }
        }

        private ActionContextInfo CreateContext(string parameters)
        {
            return new ActionContextInfo { AgentIdentifier = executor.AgentInfo.AgentIdentifier, Issuer = "agent", Parameters = parameters };
        }

        private KeyValuePair<PluginContextLoader, IPlugin> GetPlugin(string name)
        {
            lock (plugins)
            {
                if (!plugins.TryGetValue(name ?? string.Empty, out var plugin))
                {
                    var file = new FileInfo(Path.Combine(executor.AgentConfiguration.PluginsFolder, name ?? string.Empty, name + ".dll"));
                    if (!file.Exists)
                    {
                        return plugin;
                    }
                    var loader = new PluginContextLoader();
                    plugin = new KeyValuePair<PluginContextLoader, IPlugin>(loader, loader.Load<IPlugin>(file));
                    plugins.Add(name, plugin);
                }
                return plugin;
            }
        }
    }
}
