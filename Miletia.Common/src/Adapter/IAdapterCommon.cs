/*
 * Defines the common adapter contract: an adapter of agent commands that can also prepare
 * persistence, report write-filter information, run named plugin actions and build an agent
 * identity.
 */
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Models;
using System;
using System.Runtime.InteropServices;

namespace Miletia.Common.Adapter
{
    [Guid("16314C2A-BC5B-4834-B5F8-0DC2123FEC66")]
    public interface IAdapterCommon : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        void PreparePersistance();
        IModel GetWriteFilterInfo();
        void PluginAction(string action, string parameters);
        AgentIdentity GenerateIdentity(IAgentConfiguration agentConfiguration);
    }
}
