using System.ServiceProcess;
using Miletia.Common;
using Miletia.Common.Logging;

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
            // log4net.config beside the program: a service starts in another directory.
            Logger.ConfigureBeside(typeof(AgentWindowsService).Assembly);
            // No NTP server is configured: the toolkit's log writes its entries at once instead of buffering them.
            Miletia.Toolkit.Time.NtpClient.Disabled = true;
            Run(new AgentWindowsService());
        }
    }
}
