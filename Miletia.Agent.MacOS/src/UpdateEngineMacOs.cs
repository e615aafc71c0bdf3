using Miletia.Agent.Core;
using Miletia.Common.Agent;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceConfiguration;

namespace Miletia.Agent.MacOS
{
    /// <summary>
    /// Update engine of the macOS agent: no agent installer exists for macOS, so the agent
    /// update itself is refused; imaging and profile updates go through the base engine.
    /// </summary>
    public class UpdateEngineMacOs : UpdateEngine
    {
        public UpdateEngineMacOs(IAgentService agentService) : base(agentService)
        {
        }

        protected override IModel ProcessSafeAgentUpdate(FtpUpdateModel model, string path)
        {
            return new ModelNotExecuted { MessageNumber = 4206605, Message = "The agent update is not supported on macOS." };
        }
    }
}
