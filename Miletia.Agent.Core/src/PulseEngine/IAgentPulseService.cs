/*
 * Contract exposing agent identity, configuration, the pulse engine and the queued-command count,
 * plus calls that refresh the server (optionally with inventory) and fetch queued tasks.
 */
using System.Security.Cryptography.X509Certificates;
using Miletia.Common.Agent;
using Miletia.Common.Cryptography;
using Miletia.Common.Models.GeneralConfiguration;

namespace Miletia.Agent.Core.PulseEngine
{
    public interface IAgentPulseService
    {
        AgentInfo AgentInfo { get; }

        AgentConfiguration AgentConfiguration { get; }

        bool RefreshServer(bool doInventory = false);

        void GetTasksQueue();

        IAgentPulseEngine PulseEngine { get; }

        int CommandInQueue { get; }
    }

}
