/*
 * Lists an agent's lifecycle states and the reasons it can stop.
 */
namespace Miletia.Common.Agent
{
    public enum AgentStatus
    {
        Starting,
        Started,
        Stopping,
        Stopped
    }

    public enum AgentStopReason
    {
        /// <summary>
        /// Unknown is pinned to 0, which is the value of an unset AgentStopReason.
        /// </summary>
        Unknown = 0,
        ServiceStop,
        Shutdown,
        Suspend,
        ServiceStartError
    }
}
