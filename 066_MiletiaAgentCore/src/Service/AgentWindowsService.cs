using System.ServiceProcess;
using Miletia.Common;

namespace Miletia.Agent.Core.Service
{
    /// <summary>
    /// The Windows agent service; Main hands it to the service host (mono-service here).
    /// </summary>
    public class AgentWindowsService : Service
    {
        public AgentWindowsService()
        {
            ServiceName = OemConfiguration.AgentServiceName;
        }

        public static void Main()
        {
            Run(new AgentWindowsService());
        }
    }
}
