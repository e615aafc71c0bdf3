using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Models.Plugin;
using Miletia.PluginEngine.Core;
using IPlugin = Miletia.Common.Plugin.IPlugin;

namespace Miletia.Agent.Core
{
    /// <summary>
    /// Loads each plugin once from PluginsFolder/&lt;name&gt;/&lt;name&gt;.dll (the type implementing the agent's
    /// IPlugin, given the agent as its context) and runs its actions.
    /// </summary>
    public class PluginStore
    {
        private readonly IExecutor executor;
        private readonly IDictionary<string, IPlugin> plugins = new Dictionary<string, IPlugin>(StringComparer.OrdinalIgnoreCase);

        public PluginStore(IExecutor executor)
        {
            this.executor = executor;
        }

        public PluginResult ProcessPluginModel(PluginModel model)
        {
            var plugin = GetPlugin(model.PluginAgentName);
            if (plugin == null)
            {
                return new PluginResult { ErrorType = ErrorType.Error, Message = string.Format("The plugin {0} was not found", model.PluginAgentName) };
            }
            return ToResult(plugin.ExecuteAction(model.Action, model.Parameters));
        }

        /// <summary>
        /// Runs the action on every plugin of the plugins folder.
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
                if (plugin != null)
                {
                    var result = plugin.ExecuteAction(action, parameters == null ? null : string.Join(" ", parameters));
                    Logger.GetLogger(this).Debug("Plugin {0} action {1}: {2}", plugin.Name, action, result?.Message);
                }
            }
        }

        /// <summary>
        /// A failure the plugin reports itself is a detailed error.
        /// </summary>
        private static PluginResult ToResult(Miletia.Common.Plugin.PluginResult result)
        {
            if (result == null)
            {
                return null;
            }
            var typed = result as PluginResult ?? new PluginResult { Error = result.Error, Message = result.Message };
            if (typed.Error)
            {
                typed.ErrorType = ErrorType.DetailedError;
            }
            return typed;
        }

        private IPlugin GetPlugin(string name)
        {
            lock (plugins)
            {
                if (!plugins.TryGetValue(name ?? string.Empty, out var plugin))
                {
                    var file = new FileInfo(Path.Combine(executor.AgentConfiguration.PluginsFolder, name ?? string.Empty, name + ".dll"));
                    if (!file.Exists)
                    {
                        return null;
                    }
                    var type = Assembly.LoadFile(file.FullName).GetExportedTypes().FirstOrDefault(x => x.IsClass && !x.IsAbstract && typeof(IPlugin).IsAssignableFrom(x));
                    if (type == null)
                    {
                        return null;
                    }
                    plugin = (IPlugin)Activator.CreateInstance(type);
                    plugin.SetContext(executor);
                    plugins.Add(name, plugin);
                }
                return plugin;
            }
        }
    }
}
