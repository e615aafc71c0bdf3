/*
 * Contract for an engine that is started with an agent service and a URL, can be stopped, and
 * takes configuration updates.
 */
namespace Miletia.Common.FileTransfer
{
    using Miletia.Common.Agent;

    public interface IDistributedEngine
    {
        void Start(IAgentService agentService, string url, bool afterNetworkDown = false);

        void Stop();

        void UpdateConfiguration(AgentConfiguration configuration);
    }
}
