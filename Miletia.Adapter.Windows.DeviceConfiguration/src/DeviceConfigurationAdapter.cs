using System;
using System.Runtime.InteropServices;
using Miletia.Adapter.Windows.DeviceConfiguration.Utils;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.DeviceConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Windows.DeviceConfiguration
{
    /// <summary>
    /// Device configuration adapter for Windows: display modes, the FTP update settings, the
    /// machine's settings (DeviceConfigurationAdapter.Machine.cs) and the users' settings
    /// (DeviceConfigurationAdapter.Users.cs). Versions of Windows with their own display handling
    /// derive from it.
    /// </summary>
    [Guid("A66D711F-7AAB-49D6-874D-6BD1B834D8F2")]
    [CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
    public partial class DeviceConfigurationAdapter : IAdapterDeviceConfiguration
    {
        public IExecutor AgentService { get; private set; }

        public DeviceConfigurationAdapter(IExecutor agentService)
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
                return new ModelError { MessageNumber = 4202498, Message = "The command passed in parameters is null" };
            }
            if (command is ConfigurationDisplayCommand)
                return ConfigurationDisplay((ConfigurationDisplayCommand)command);
            if (command is ConfigurationFtpUpdateCommand || command is InitFtpUpdateConfigurationCommand)
                return ConfigurationFtpUpdate(command.Model);
            try
            {
                // Most handlers answer the current settings for a command without a model, as the Init
                // commands do.
                switch (command)
                {
                    case ConfigurationNetworkCommand network: return ConfigurationNetwork(network.Model);
                    case InitConfigurationNetworkCommand _: return GetNetworkInterfaces();
                    case ConfigurationHostnameCommand hostname: return ConfigurationHostname(hostname.Model);
                    case ConfigurationDomainCommand domain: return ConfigurationDomain(domain.Model);
                    case ConfigurationEnvironmentVariablesCommand variable: return ConfigurationEnvironmentVariable(variable.Model);
                    case ConfigurationTimeZoneCommand timeZone: return ConfigurationTimeZone(timeZone.Model);
                    case ConfigurationSystemTimeCommand systemTime: return ConfigurationSystemTime(systemTime.Model);
                    case ConfigurationNTPCommand ntp: return ConfigurationNtp(ntp.Model);
                    case ConfigurationPrinterCommand printer: return ConfigurationPrinter(printer.Model);
                    case ConfigurationTagInventoryCommand tags: return ConfigurationTagInventory(tags.Model);
                    case InitConfigurationTagInventoryCommand _: return ConfigurationTagInventory(null);
                    // The command carries nothing to run: its model is the result of the configuration script.
                    case ConfigurationScriptCommand script: return script.Model ?? new ConfigurationScriptModel();
                    case ConfigurationProxyCommand proxy: return ConfigurationUsers(proxy, proxy.Model, SetProxy, GetProxy);
                    case ConfigurationMouseCommand mouse: return ConfigurationUsers(mouse, mouse.Model, SetMouse, GetMouse);
                    case InitConfigMouseCommand _: return GetUser(GetMouse);
                    case ConfigurationKeyboardCommand keyboard: return ConfigurationUsers(keyboard, keyboard.Model, SetKeyboard, GetKeyboard);
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error during " + command.GetType().Name, ex);
                return new ModelError { MessageNumber = 0x402003, Message = "Error during " + command.GetType().Name + ": " + ex.Message, MessageParams = new[] { command.GetType().Name, ex.Message } };
            }
            Logger.GetLogger(this).Error("The command passed in parameters is not supported by DeviceConfigurationAdapter");
            return new ModelError { MessageNumber = 4202497, Message = "The command passed in parameters is not supported by DeviceConfigurationAdapter" };
        }

        /// <summary>
        /// Applies the one display mode the command carries, or returns the current mode when it
        /// carries none.
        /// </summary>
        protected virtual IModel ConfigurationDisplay(ConfigurationDisplayCommand command)
        {
            var displaySettings = new DisplaySettings();
            if (command.Model != null && command.Model.Count == 1)
            {
                var displayMode = (DisplayMode)command.Model[0];
                displaySettings.ChangeDisplayMode(displayMode);
                if (!displaySettings.Success)
                    return new ModelError { MessageNumber = 0x40300C, Message = "Error while changing display resolution" };
                DisplaySettings.ConfigurationDisplayRegistry(displayMode);
                displayMode.Current = true;
                return displayMode;
            }
            DEVMODE primary, secondary;
            string primaryName, secondaryName;
            DisplaySettings.GetDisplayInfo(out primary, out secondary, out primaryName, out secondaryName);
            var result = new ConfigurationDisplayModel();
            result.Add(new DisplayMode { Width = primary.dmPelsWidth, Height = primary.dmPelsHeight, BitColor = primary.dmBitsPerPel, Frequency = primary.dmDisplayFrequency, Current = true });
            return result;
        }

        /// <summary>
        /// Saves the FTP update settings or tests the connection; without a model, returns the
        /// settings in use.
        /// </summary>
        public IModel ConfigurationFtpUpdate(IModelCommand modelCommand)
        {
            var configuration = AgentService.AgentConfiguration;
            var model = modelCommand as FtpUpdateModel;
            if (model == null)
                return new FtpUpdateModel
                       {
                           Address = configuration.FtpAddress,
                           Port = string.IsNullOrEmpty(configuration.FtpPort) ? 0 : int.Parse(configuration.FtpPort),
                           Login = configuration.FtpLogin,
                           Password = configuration.FtpPassword,
                           Path = configuration.FtpPath,
                           FtpUpdateAutoEnabled = Convert.ToBoolean(configuration.FtpUpdateAutoEnabled)
                       };
            switch (model.Action)
            {
                case FtpUpdateAction.UpdateFile:
                    configuration.UpdateConfiguration(AgentConfigurationKey.FtpAddress, model.Address);
                    configuration.UpdateConfiguration(AgentConfigurationKey.FtpPort, model.Port);
                    configuration.UpdateConfiguration(AgentConfigurationKey.FtpLogin, model.Login);
                    configuration.UpdateConfiguration(AgentConfigurationKey.FtpPassword, model.Password);
                    configuration.UpdateConfiguration(AgentConfigurationKey.FtpPath, model.Path);
                    configuration.UpdateConfiguration(AgentConfigurationKey.FtpUpdateAutoEnabled, model.FtpUpdateAutoEnabled);
                    break;
                case FtpUpdateAction.TestConnection:
                    return new FtpRequest(model.Address, model.Port, model.Login, model.Password).TestConnection(configuration.FtpPath, configuration.FtpFileInfo);
            }
            return model;
        }
    }
}
