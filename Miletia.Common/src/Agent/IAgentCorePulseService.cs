/*
 * Exposes pulse state: agent info and configuration, the long-pulse and hello flags, the engine
 * and the queued-command count, plus refreshing the server and fetching the task queue.
 */
namespace Miletia.Common.Agent
{
    public interface IAgentCorePulseService
    {
        AgentInfo AgentInfo { get; }
        bool IsOnLongPulse { get; }
        bool IsHelloSucceeded { get; }
        IAgentConfiguration AgentConfiguration { get; }
        bool RefreshServer();
        void GetTasksQueue();
        IAgentCorePulseEngine PulseEngine { get; }
        int CommandInQueue {get;}
    }
}
