using System;
using System.Net.NetworkInformation;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.VncProxyEngine
{
    /// <summary>
    /// Subset of manager operations, by agent, for callers that only refresh or stop sessions.
    /// </summary>
    public interface IVncProxyManager
    {

        /// <summary>
        /// Refresh a VNC connection
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="repeaterId"></param>
        void Refresh(AgentPoco agent, string repeaterId = "");

        /// <summary>
        /// Stop VNC connection
        /// </summary>
        /// <param name="agentIdentifier"></param>
        void StopVncProxy(Guid agentIdentifier);

    }
}
