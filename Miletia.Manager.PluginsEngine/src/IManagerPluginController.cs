using System;

namespace Miletia.Manager.PluginsEngine
{
    /// <summary>
    /// An advanced dialog to parametrized remote device plugin.
    /// </summary>
    public interface IManagerPluginController
    {
        /// <summary>
        /// Get the plugin parent
        /// </summary>
        IManagerPlugin Plugin { get; }

        /// <summary>
        /// Execute some actions remotly on some managements clients.
        /// </summary>
        /// <returns>true if during the executions some unexecutable remote commands were plugin</returns>
        bool ExecuteActions(Object[] parameters);
    }
}
