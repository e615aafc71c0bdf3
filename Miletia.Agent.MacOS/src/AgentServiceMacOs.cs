/*
 * Builds the macOS agent service as one shared instance, filling each adapter slot of the Unix
 * service with its macOS adapter and handing every adapter this service as its executor.
 */
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Agent.Unix;
using Miletia.Agent.MacOS.Adapters;

namespace Miletia.Agent.MacOS
{
    public class AgentServiceMacOs : AgentServiceUnix
    {
        private static AgentServiceMacOs _instance;

        /// <summary>
        /// Private, so GetAgentService is the only way to obtain an instance.
        /// </summary>
        private AgentServiceMacOs()
        {
            AdapterApplicationConfiguration = new AdapterApplicationConfigurationMacOs(this);
            AdapterCommon = new AdapterCommonMacOs(this);
            AdapterDeviceConfiguration = new AdapterDeviceConfigurationMacOs(this);
            AdapterGeneralConfiguration = new AdapterGeneralConfigurationMacOs(this);
            AdapterInventory = new AdapterInventoryMacOs(this);
            AdapterMonitor = new AdapterMonitorMacOs(this);
            AdapterProfilManagement = new AdapterProfilManagementMacOs(this);
        }

        public new static IAgentService GetAgentService()
        {
            // The first call creates and stores the instance; every later call returns that same
            // stored object.
            return _instance ?? (_instance = new AgentServiceMacOs());
        }
    }
}
