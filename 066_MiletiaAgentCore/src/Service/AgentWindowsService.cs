using System.IO;
using System.ServiceProcess;
using log4net;
using log4net.Config;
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
            // log4net.config beside the program: a service starts in another directory.
            var assembly = typeof(AgentWindowsService).Assembly;
            XmlConfigurator.Configure(LogManager.GetRepository(assembly), new FileInfo(Path.Combine(Path.GetDirectoryName(assembly.Location), "log4net.config")));
            Run(new AgentWindowsService());
        }
    }
}
