using Miletia.Common.Communication;

namespace Miletia.Common.Agent
{
    /// <summary>
    /// The manager the agent is enrolled on, reached through its communication.
    /// </summary>
    public class Manager
    {
        public ICommunication ManagerCommunication { get; set; }
    }
}
