/*
 * What a plugin gets from its host: command execution that returns a CommandResponse, plus agent
 * info and configuration.
 */
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Plugin
{
    public interface IPluginContext
    {
        CommandResponse ExecuteCommand(ICommand<IModelCommand> command);
        AgentInfo AgentInfo { get; }
        IAgentConfiguration AgentConfiguration { get; }
    }
}
