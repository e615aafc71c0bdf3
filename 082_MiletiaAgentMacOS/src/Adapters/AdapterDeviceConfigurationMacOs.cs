using Miletia.Agent.Unix.Adapters;
using Miletia.Common.Agent;

namespace Miletia.Agent.MacOS.Adapters
{
    /// <summary>
    /// Adds nothing to the Unix device configuration; macOS uses its behaviour as is.
    /// </summary>
    public class AdapterDeviceConfigurationMacOs : AdapterDeviceConfigurationUnix
    {
        public AdapterDeviceConfigurationMacOs(IExecutor executor)
            : base(executor)
        {
        }
    }
}
