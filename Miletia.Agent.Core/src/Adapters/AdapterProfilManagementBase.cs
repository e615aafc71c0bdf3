/*
 * Exports the agent's configuration and inventory by running other commands through the executor
 * and storing each command, with its response set as its Model, in an export model. Do sends
 * ExportConfigurationCommand and ExportInventoryCommand to the two export methods. Any other
 * command, including null, gets a ModelError numbered 1060865. Both export methods ignore their
 * argument and run their commands one after another. Each command has its own catch, so the export
 * is returned with only the commands that succeeded, possibly none.
 */
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Commands.Inventory;
using Miletia.Common.Commands.ProfilManagement;
using Miletia.Common.Models;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Models.ProfilManagement;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.Core.Adapters
{
    public abstract class AdapterProfilManagementBase : IAdapterProfilManagement
    {

        /// <summary>
        /// Set once in the constructor; both exports route every command through it via
        /// AgentService.
        /// </summary>
        private readonly IExecutor _agentService;

        public IExecutor AgentService => _agentService;

        protected AdapterProfilManagementBase(IExecutor executor)
        {
            this._agentService = executor;
        }

        /// <summary>
        /// Each exported section is optional: a failing or mistyped command is logged as a warning
        /// and left out instead of failing the export.
        /// </summary>
        public IModel ExportConfiguration(IModelCommand commandModel)
        {
            var exportModel = new ExportConfigurationModel();

            // ICommand for exporting PluginInventory
            try
            {
                var pluginInventoryCommand = new PluginInventoryCommand();
                // A direct cast, unlike "as" below, throws on a response of another type, and that
                // exception leaves this command out of the export.
                pluginInventoryCommand.Model = (PluginInformationsModel)this.AgentService.ExecuteCommand(pluginInventoryCommand).ResponseValue;
                // The command is added only after its response has been cast, so a failing section
                // leaves no entry, and Commands keeps the order of the try blocks.
                exportModel.Commands.Add(pluginInventoryCommand);

            }
            catch (System.Exception ex)
            {
                Logger.GetLogger(this).Warn("ERROR on GetPlugins Inventory", ex);
            }

            // ICommand for exporting RemoteService
            try
            {
                var remoteServicesCommand = new RemoteServicesCommand();
                // A null ResponseValue passes the direct cast and adds the command with a null
                // Model. A null result from ExecuteCommand throws on .ResponseValue and is caught
                // below.
                remoteServicesCommand.Model = (RemoteServicesModel)this.AgentService.ExecuteCommand(remoteServicesCommand).ResponseValue;
                exportModel.Commands.Add(remoteServicesCommand);

            }
            catch (System.Exception ex)
            {
                // Logged as a warning because the export still completes without this section.
                Logger.GetLogger(this).Warn("ERROR on GetRemoteServices Configuration", ex);
            }


            return exportModel;
        }

        /// <summary>
        /// The argument is ignored; hardware, system and network sections are always attempted, in
        /// that order.
        /// </summary>
        public IModel ExportInventory(IModelCommand commandModel)
        {
            var exportModel = new ExportInventoryModel();

            // ICommand for exporting HardwareInformations
            try
            {
                var hardwareInformationCommand = new HardwareInformationCommand();
                // With "as" a response of the wrong type still adds the command, with a null
                // Model.
                hardwareInformationCommand.Model = this.AgentService.ExecuteCommand(hardwareInformationCommand).ResponseValue as HardwareInformationModel;
                exportModel.Commands.Add(hardwareInformationCommand);

            }
            catch (System.Exception ex)
            {
                // The message carries the command type name, e.g. "ERROR on Export :
                // HardwareInformationCommand".
                var messageError = string.Format("ERROR on Export : {0}", typeof(HardwareInformationCommand).Name);
                Logger.GetLogger(this).Warn(messageError, ex);
            }

            // ICommand for exporting SystemInfo
            try
            {
                var systemInformationsCommand = new SystemInformationsCommand();
                systemInformationsCommand.Model = this.AgentService.ExecuteCommand(systemInformationsCommand).ResponseValue as SystemInformationsModel;
                exportModel.Commands.Add(systemInformationsCommand);

            }
            catch (System.Exception ex)
            {
                var messageError = string.Format("ERROR on Export : {0}", typeof(SystemInformationsCommand).Name);
                Logger.GetLogger(this).Warn(messageError, ex);
            }

            // ICommand for exporting NetworkInformations
            try
            {
                var networkInformationsCommand = new NetworkInformationsCommand();
                networkInformationsCommand.Model = this.AgentService.ExecuteCommand(networkInformationsCommand).ResponseValue as NetworkInterfacesModel;
                exportModel.Commands.Add(networkInformationsCommand);

            }
            catch (System.Exception ex)
            {
                var messageError = string.Format("ERROR on Export : {0}", typeof(NetworkInformationsCommand).Name);
                Logger.GetLogger(this).Warn(messageError, ex);
            }

            // Returned even when all three sections failed, in which case it holds no commands.
            return exportModel;
        }

        public bool IsAvailable()
        {
            return true;
        }

        public IModel Do(ICommand<IModelCommand> command)
        {
            // The type patterns use discards because each export method is given only
            // command.Model. A null command matches no case and reaches default, where
            // command?.GetType() yields null, so the message ends right after the comma.
            switch (command)
            {
                case ExportConfigurationCommand _: return ExportConfiguration(command.Model);
                case ExportInventoryCommand _: return ExportInventory(command.Model);
                default:
                    // 1060865 is the same number the inventory and monitor adapters return for
                    // unsupported commands.
                    return new ModelError { MessageNumber = 1060865, Message = "The command is not supported by the profile management adapter, " + command?.GetType().FullName };
            }
        }
    }

}
