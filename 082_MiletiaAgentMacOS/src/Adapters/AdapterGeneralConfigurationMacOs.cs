using Miletia.Agent.Unix.Adapters;
using Miletia.Common.Agent;

namespace Miletia.Agent.MacOS.Adapters
{
    /// <summary>
    /// Adds nothing to the Unix general configuration; macOS uses its behaviour as is.
    /// </summary>
    public class AdapterGeneralConfigurationMacOs : AdapterGeneralConfigurationUnix
    {
        public AdapterGeneralConfigurationMacOs(IExecutor executor)
            : base(executor)
        {
        }
    }
}
