using System;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.VncProxyEngine
{
    /// <summary>
    /// Factory design pattern
    /// </summary>
    public class VncProxyFactory
    {
        /// <summary>
        /// Create new VncProxy (not already start)
        /// </summary>
        /// <param name="agentPoco"></param>
        /// <returns></returns>
        public VncProxy CreateVncProxy(AgentPoco agentPoco)
        {
            // Unix and macOS get no implementation, so the result there is null and callers that
            // use it without a check throw.
            PlatformID platform = Environment.OSVersion.Platform;
            VncProxy vncProxy = null;

            switch (platform)
            {
                case PlatformID.Unix:
                case PlatformID.MacOSX: break;
                default: vncProxy = new VncProxyWin(agentPoco); break;
            }

            return vncProxy;
        }
    }
}
