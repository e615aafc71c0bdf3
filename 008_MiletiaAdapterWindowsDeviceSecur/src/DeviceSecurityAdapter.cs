using System;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.DeviceSecurity;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Windows.DeviceSecurity
{
    /// <summary>
    /// Device security adapter: reports the Windows security providers' health read by
    /// SecurityProvider.
    /// </summary>
    [Guid("69D9F157-F651-4569-AAAB-8DA097114098")]
    [CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
    public class DeviceSecurityAdapter : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        public IExecutor AgentService { get; private set; }

        public DeviceSecurityAdapter(IExecutor agentService)
        {
            AgentService = agentService;
        }

        public bool IsAvailable()
        {
            return true;
        }

        public IModel Do(ICommand<IModelCommand> command)
        {
            if (command == null)
            {
                Logger.GetLogger(this).Error("The command passed in parameters is null");
                return new ModelError { MessageNumber = 8392706, Message = "The command passed in parameters is null" };
            }
            if (command is DeviceSecurityCommand)
                return GetDeviceSecurity(command.RunForMonitoring);
            Logger.GetLogger(this).Error("The command passed in parameters is not supported by DeviceSecurityAdapter");
            return new ModelError { MessageNumber = 8392705, Message = "The command passed in parameters is not supported by DeviceSecurityAdapter" };
        }

        /// <summary>
        /// A monitoring query logs to the monitoring logger, as SecurityProvider does.
        /// </summary>
        private IModel GetDeviceSecurity(bool runForMonitoring)
        {
            var provider = new SecurityProvider(runForMonitoring);
            return new DeviceSecurityModel
                   {
                       Firewall = provider.Firewall,
                       AutoUpdate = provider.AutoUpdate,
                       Antivirus = provider.Antivirus,
                       Antispyware = provider.Antispyware,
                       InternetSettings = provider.InternetSettings,
                       UACControl = provider.UserAccountControl,
                       WSCService = provider.WindowsSecurityCenterService
                   };
        }
    }
}
