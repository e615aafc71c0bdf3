/*
 * Inherits the Unix general configuration unchanged, except that VNC proxy and remote services
 * requests are answered with a not-executed model instead of being carried out.
 */
using Miletia.Agent.Unix.Adapters;
using Miletia.Common.Agent;
using Miletia.Common.Models;

namespace Miletia.Agent.MacOS.Adapters
{
    /// <summary>
    /// The Unix general configuration; macOS has no VNC proxy or remote services to drive.
    /// </summary>
    public class AdapterGeneralConfigurationMacOs : AdapterGeneralConfigurationUnix
    {
        public AdapterGeneralConfigurationMacOs(IExecutor executor)
            : base(executor)
        {
        }

        public override IModel VncProxy(IModelCommand modelCommand)
        {
            // Both overrides return the same message number, so only the message text tells the
            // two refusals apart.
            return new ModelNotExecuted { MessageNumber = 1060865, Message = "The VNC proxy is not supported on macOS." };
        }

        public override IModel RemoteServices(IModelCommand modelCommand)
        {
            return new ModelNotExecuted { MessageNumber = 1060865, Message = "The remote services are not supported on macOS." };
        }
    }
}
