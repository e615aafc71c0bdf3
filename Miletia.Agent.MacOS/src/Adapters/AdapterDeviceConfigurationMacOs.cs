using Miletia.Agent.Core;
using Miletia.Agent.Unix.Adapters;
using Miletia.Common.Agent;

namespace Miletia.Agent.MacOS.Adapters
{
    /// <summary>
    /// The Unix device configuration, with the macOS update engine.
    /// </summary>
    public class AdapterDeviceConfigurationMacOs : AdapterDeviceConfigurationUnix
    {
        public AdapterDeviceConfigurationMacOs(IExecutor executor)
            : base(executor)
        {
        }

        protected override UpdateEngine GetUpdateEngine()
        {
            return new UpdateEngineMacOs((IAgentService)AgentService);
        }
    }
}
