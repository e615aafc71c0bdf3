/*
 * Handles device-level FTP update commands for the agent by reading and writing the FTP settings
 * held in AgentService.AgentConfiguration. Do accepts only commands whose model is an
 * FtpUpdateModel and passes them to ConfigurationFtpUpdate, which picks a private handler by the
 * model's Action. The handlers save settings, probe the server, check for an update, or hand off
 * to the UpdateEngine that a subclass supplies through GetUpdateEngine. When a handler returns
 * null, the incoming model is echoed back so callers always receive a model.
 */
using System;
using System.IO;
using Miletia.Agent.Core.Utils;
using Miletia.Common.Adapter;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.Core.Adapters
{
    /// <summary>
    /// Base for device configuration adapters; subclasses only decide which UpdateEngine runs the
    /// StartUpdate action.
    /// </summary>
    public abstract class AdapterDeviceConfigurationBase : IAdapterDeviceConfiguration
    {
        public Common.Agent.IExecutor AgentService { get; set; }

        protected AdapterDeviceConfigurationBase(Common.Agent.IExecutor executor)
        {
            AgentService = executor;
        }

        /// <summary>
        /// An FtpUpdateModel is dispatched on its Action, and any other input returns the stored
        /// FTP settings as a fresh FtpUpdateModel; Do never reaches that second branch, so only
        /// direct callers see it.
        /// </summary>
        public IModel ConfigurationFtpUpdate(IModelCommand modelCommand)
        {
            IModel result = null;
            if (modelCommand is FtpUpdateModel model)
            {
                switch (model.Action)
                {
                    case FtpUpdateAction.UpdateFile:
                        Logger.GetLogger(this).Debug("FtpUpdateAction : UpdateFile");
                        result = UpdateFtpConfiguration(model);
                        break;
                    case FtpUpdateAction.TestConnection:
                        Logger.GetLogger(this).Debug("FtpUpdateAction : TestConnection");
                        result = TestFtpConnection(model);
                        break;
                    case FtpUpdateAction.ForceUpdate:
                        Logger.GetLogger(this).Debug("FtpUpdateAction : ForceUpdate");
                        result = ForceUpdate(model);
                        break;
                    case FtpUpdateAction.StartUpdate:
                        Logger.GetLogger(this).Debug("FtpUpdateAction : StartUpdate");
                        result = GetUpdateEngine().DoUpdate(model);
                        break;
                }
                // ForceUpdate returns null on success and an unlisted Action leaves result null,
                // so in both cases the caller gets back the same model, possibly with CheckUpdate
                // filled in.
                if (result == null)
                {
                    result = model;
                }
            }
            else
            {
                result = GetInitialFtpInformation();
            }
            return result;
        }

        /// <summary>
        /// An empty or null FtpPort becomes 0; a non-numeric one makes int.Parse throw a
        /// FormatException, which is not caught here.
        /// </summary>
        private IModel GetInitialFtpInformation()
        {
            var configuration = AgentService.AgentConfiguration;
            return new FtpUpdateModel
            {
                Address = configuration.FtpAddress,
                Port = string.IsNullOrEmpty(configuration.FtpPort) ? 0 : int.Parse(configuration.FtpPort),
                Login = configuration.FtpLogin,
                Password = configuration.FtpPassword,
                Path = configuration.FtpPath,
                FtpUpdateAutoEnabled = Convert.ToBoolean(configuration.FtpUpdateAutoEnabled)
            };
        }

        /// <summary>
        /// Writes all six FTP keys, even unchanged ones, and returns the model unchanged as
        /// confirmation.
        /// </summary>
        private IModel UpdateFtpConfiguration(FtpUpdateModel model)
        {
            AgentService.AgentConfiguration.UpdateConfiguration(Common.Agent.AgentConfigurationKey.FtpAddress, model.Address);
            AgentService.AgentConfiguration.UpdateConfiguration(Common.Agent.AgentConfigurationKey.FtpPort, model.Port);
            AgentService.AgentConfiguration.UpdateConfiguration(Common.Agent.AgentConfigurationKey.FtpLogin, model.Login);
            AgentService.AgentConfiguration.UpdateConfiguration(Common.Agent.AgentConfigurationKey.FtpPassword, model.Password);
            AgentService.AgentConfiguration.UpdateConfiguration(Common.Agent.AgentConfigurationKey.FtpPath, model.Path);
            AgentService.AgentConfiguration.UpdateConfiguration(Common.Agent.AgentConfigurationKey.FtpUpdateAutoEnabled,
                model.FtpUpdateAutoEnabled);

            return model;
        }

        /// <summary>
        /// Address, port and credentials come from the request, but path and file info come from
        /// the saved configuration, so a test run before UpdateFile checks the new server against
        /// the old path.
        /// </summary>
        private IModel TestFtpConnection(FtpUpdateModel ftpModel)
        {
            var ftpRequest = new FtpRequest(
                ftpModel.Address,
                ftpModel.Port,
                ftpModel.Login, ftpModel.Password);
            return ftpRequest.TestConnection(AgentService.AgentConfiguration.FtpPath, AgentService.AgentConfiguration.FtpFileInfo);
        }

        /// <summary>
        /// The update check uses the model's Path together with the stored FtpFileInfo; on success
        /// the helper is attached to the model for later use.
        /// </summary>
        private IModel ForceUpdate(FtpUpdateModel ftpModel)
        {
            IModel result = null;
            var helper = new Common.Ftp.FtpUpdateHelper();
            if (helper.CheckUpdate(AgentService.AgentInfo, ftpModel.Path, AgentService.AgentConfiguration.FtpFileInfo))
            {
                ftpModel.CheckUpdate = helper;
            }
            else
            {
                // CheckUpdate is cleared so a failed check cannot leave an earlier helper attached
                // to the model.
                ftpModel.CheckUpdate = null;
                var error = helper.GetError();
                if (error != null)
                {
                    result = error;
                }
                else
                {
                    result = new ModelError
                    {
                        Message = "Unknown error occured during check update.",
                        MessageNumber = 4210709
                    };
                }
            }
            return result;
        }

        protected abstract UpdateEngine GetUpdateEngine();

        public bool IsAvailable()
        {
            return true;
        }

        /// <summary>
        /// A null command also ends in the ModelError branch; its message then ends with an empty
        /// type name.
        /// </summary>
        public IModel Do(Common.Command.ICommand<IModelCommand> command)
        {
            return command?.Model is FtpUpdateModel
                ? ConfigurationFtpUpdate(command.Model)
                : new ModelError { MessageNumber = 1060865, Message = "The command is not supported by the device configuration adapter, " + command?.GetType().FullName };
        }
    }
}
