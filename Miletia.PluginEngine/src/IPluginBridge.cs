using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Commands.Plugin;
using Miletia.PluginEngine.Core;

namespace Miletia.PluginEngine
{
    /// <summary>
    /// Access from plugins back to the agent for generic and plugin commands.
    /// </summary>
    public interface IPluginBridge
    {
        AgentInfo AgentInfo { get; }

        CommandResponse ExecuteCommand( ICommand<IModelCommand> command );

        PluginResult ExecutePluginCommand( PluginCommand command );
    }
}
