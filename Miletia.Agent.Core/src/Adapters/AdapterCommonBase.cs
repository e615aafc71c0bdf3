using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Miletia.Agent.Core.PulseEngine;
using Miletia.Common;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.Inventory;
using Miletia.Common.Commands.ProfilManagement;
using Miletia.Common.Enlistment;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Models.ProfilManagement;
using Miletia.PluginEngine;
using Miletia.PluginEngine.Core;
using Miletia.Common.Models.Plugin;
using Miletia.Toolkit.Logging;
using Miletia.FileTransfer.Distributed;
using Miletia.FileTransfer.Upload;
using Miletia.Common.Utils;
using ArrayUtils = Miletia.Adapter.Common.Utils.ArrayUtils;

namespace Miletia.Agent.Core.Adapters
{
    /// <summary>
    /// This abstract class extend adapter and support the management commands for the server
    /// </summary>
    /// <remarks></remarks>
    public abstract class AdapterCommonBase : IAdapterCommon
    {
        #region Fields

        /// <summary>
        /// The executor of the command
        /// </summary>
        private IExecutor agentService;

        private readonly PluginStore pluginStore;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the AgentService executor of the command
        /// </summary>
        /// <value>Execution logic</value>
        /// <remarks></remarks>
        public IExecutor AgentService
        {
            get { return this.agentService; }
            set { this.agentService = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        ///  Initializes a new instance of the <see cref="AdapterCommonBase" /> class.
        /// </summary>
        /// <param name="executor">The executor.</param>
        /// <remarks></remarks>
        protected AdapterCommonBase(IExecutor executor) {
            this.AgentService = executor;
            this.pluginStore = new PluginStore(executor);
        }

        #endregion

        /// <summary>
        /// Get the identity of the agent including Bios, BoardBase, Ip, MAC address, etc.
        /// </summary>
        /// <param name="model">The current model to get inventory</param>
        /// <returns>
        /// The inventory of the Agent
        /// </returns>
        /// <remarks></remarks>
        public abstract IModel GenerateIdentity(IModelCommand model);

        /// <summary>
        /// Generate an UniqueID for the current Machine
        /// </summary>
        /// <returns>A new unique ID for this machine</returns>
        /// <remarks></remarks>
        protected abstract Guid GetUniqueGuid();



        #region IAdapterCommon members

        /// <summary>
        ///  Get the inventory of the Agent
        /// </summary>
        /// <param name="model">The current model to get inventory(Neded infos)</param>
        /// <returns>The inventory</returns>
        /// <remarks></remarks>
        public IModel GenerateInventory(IModelCommand model) {
            GenerateInventoryModel resultModel = model as GenerateInventoryModel;
            IModel result;
            try {
                ExportInventoryModel inventory = null;
                // Each export runs only when the request asks for it, and each one asked for must
                // produce a result, or an error is returned.
                if (resultModel != null && resultModel.DoInventory) {
                    inventory = (AgentService.ExecuteCommand(new ExportInventoryCommand())).ResponseValue as ExportInventoryModel;
                }
                ExportConfigurationModel configuration = null;
                if (resultModel != null && resultModel.DoConfiguration) {
                    configuration = (AgentService.ExecuteCommand(new ExportConfigurationCommand())).ResponseValue as ExportConfigurationModel;
                }
                if (resultModel != null && (inventory != null || !resultModel.DoInventory) && (configuration != null || !resultModel.DoConfiguration)) {
                    resultModel.ExportConfigurationModel = configuration;
                    resultModel.ExportInventoryModel = inventory;
                    result = resultModel;
                }
                else {
                    // Also reached when the model is not a GenerateInventoryModel.
                    result = new ModelError { MessageNumber = 1060870, Message = "The inventory or the configuration is null" };
                }
            }
            catch (Exception ex) {
                Logger.GetLogger(this, "MiletiaLogger").Error("Error while generating inventory", ex);
                result = new ModelError { MessageNumber = 1060871, Message = "Error during generate inventory" };
            }
            return result;
        }

        /// <summary>
        /// Update Agent settings
        /// </summary>
        /// <param name="model">Settings</param>
        /// <returns>Settings returned if the agent accept the new settings</returns>
        /// <remarks></remarks>
        public IModel UpdateSettings(IModelCommand model) {
            IModel result = null;
            SettingsModel settings = model as SettingsModel;
            if (settings != null) {
                // Enforces a floor of 30 on the requested pulse frequency, so any lower value,
                // including zero or a negative one, becomes 30 before it is compared or stored.
                settings.PulseFrequency = Math.Max(settings.PulseFrequency, 30);
                int currentPulseFrequency = this.AgentService.AgentConfiguration.PulseDelay;
                if (currentPulseFrequency != settings.PulseFrequency) {
                    // The new frequency is applied only when it differs from the current one by at
                    // least 10%. With a current delay of 60, the band is 54 to 66, so 58 is
                    // ignored while 50 or 70 is applied.
                    double limitInf = ((double)currentPulseFrequency) * 0.9;
                    double limitSup = ((double)currentPulseFrequency) * 1.1;
                    // The pulse engine is told to pick up the new delay only after the
                    // configuration has been written, because it reads the stored value.
                    if ((settings.PulseFrequency >= limitSup) || (settings.PulseFrequency <= limitInf)) {
                        this.AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.PulseDelay, settings.PulseFrequency);
                        Logger.GetLogger(this, "MiletiaLogger").Warn(String.Format("New pulse frequency is set: {0}", settings.PulseFrequency));
                        ((IAgentPulseService)this.AgentService).PulseEngine.UpdatePulseFrequency();
                    }
                }
                // An empty or null authority leaves the current MQTT authority unchanged.
                if (!string.IsNullOrEmpty(settings.MqttAuthority)) {
                    ((IAgentService)this.AgentService).UpdateMqttAuthority(settings.MqttAuthority);
                }
                // The reply carries the frequency that was in force before this call, read before
                // any update, and not the value just requested.
                result = new SettingsModel { PulseFrequency = currentPulseFrequency };
            }
            else {
                result = new ModelError { MessageNumber = 1, Message = "No settings to update", MessageParams = new[] { "No settings to update" } };
                Logger.GetLogger(this, "MiletiaLogger").Warn(result.Message);
            }

            return result;
        }

        /// <summary>
        /// Execute the upload procedure
        /// </summary>
        /// <param name="model">Class indicating the file to upload</param>
        /// <returns>Return the informations about the file uploaded</returns>
        /// <remarks></remarks>
        public IModel UploadCommand(IModelCommand model) {
            Logger.GetLogger(this, "MiletiaLogger").Info("Execute upload command");
            // A null model returns null rather than an error model.
            if (model == null) {
                return null;
            }
            UploadDispatcher uploadDispatcher = new UploadDispatcher(this.AgentService);
            IModel result = uploadDispatcher.Do(model as IModelUpload);
            Logger.GetLogger(this, "MiletiaLogger").Debug("UploadCommands result != null => " + (result != null));
            return result;
        }

        /// <summary>
        /// To stop the DistributedEngine used for distributed commands.
        /// </summary>
        public void StopDistributedEngine() {
            DistributedEngine distributedEngine = DistributedEngine.Instance;
            // Stopping an engine that is not running does nothing.
            if (!distributedEngine.Started) {
                return;
            }
            Logger.GetLogger(this, "MiletiaLogger").Info("Stop Distributed Engine");
            distributedEngine.Stop();
        }

        /// <summary>
        /// Download a file on the manager and put it in the path and with the name defined in the model
        /// </summary>
        /// <param name="model">The download model</param>
        /// <returns>The created download file</returns>
        /// <remarks></remarks>
        public IModel DownloadFile(IModelTransfer model) {
            IModel result = model;
            // Cast copies the transfer fields into a new DownloadModel, so edits to the path here
            // do not touch the caller's model until CopyModelInfo runs.
            DownloadCommand command = new DownloadCommand { Model = Cast<DownloadModel>(model) };
            // With no path given, the URL is built from the manager's scheme, host and port plus
            // the resource id.
            if (string.IsNullOrEmpty(command.Model.Path)) {
                var managerUrl = this.AgentService.AgentConfiguration.ManagerHandlerURL;
                command.Model.Path = String.Format("{0}://{1}:{2}/download/{3}",
                    managerUrl.Scheme, managerUrl.Host, managerUrl.Port, model.RessourceId);
            }
            //replace quotes
            command.Model.TargetPath = command.Model.TargetPath.Replace("\"", "");
            IModel otherResult = AgentService.ExecuteCommand(command).ResponseValue;
            DownloadModel other = otherResult as DownloadModel;
            // On success, the returned transfer info is copied back into the caller's model, which
            // is returned. Otherwise the executor's response, such as an error, is returned
            // instead.
            if (other != null) {
                this.CopyModelInfo(model, other);
            }
            else {
                result = otherResult;
            }
            return result;
        }

        /// <summary>
        /// Upload a file on the manager
        /// </summary>
        /// <param name="model">The upload model</param>
        /// <returns>The new SharedResource (Name, Path, Size, Hash)</returns>
        /// <remarks></remarks>
        public IModel UploadFile(IModelTransfer model) {
            // Guid.Empty stands for "no requesting command" in the upload URL.
            return UploadFile(model, Guid.Empty);
        }

        /// <summary>
        /// Upload a file on the manager
        /// </summary>
        /// <param name="command">The upload command</param>
        /// <returns>The new SharedResource (Name, Path, Size, Hash)</returns>
        /// <remarks></remarks>
        public IModel UploadFile(ICommandTransfer<IModelTransfer> command) {
            return UploadFile(command.Model, command.WebGuid);
        }

        /// <summary>
        /// Upload a file on the manager
        /// </summary>
        /// <param name="model">The upload model</param>
        /// <param name="commandGuid">Guid of the command requesting the upload</param>
        /// <returns>The new SharedResource (Name, Path, Size, Hash)</returns>
        /// <remarks></remarks>
        private IModel UploadFile(IModelTransfer model, Guid commandGuid) {
            IModel result = model;
            UploadCommand command = new UploadCommand { Model = Cast<UploadModel>(model) };
            if (string.IsNullOrEmpty(command.Model.Path)) {
                var managerUrl = this.AgentService.AgentConfiguration.ManagerHandlerURL;
                // The resumable upload URL carries the requesting command and the agent identifier
                // as query parameters.
                command.Model.Path = String.Format("{0}://{1}:{2}/upload/?resumable=1&commandguid={3}&agentguid={4}",
                    managerUrl.Scheme, managerUrl.Host, managerUrl.Port, commandGuid, this.AgentService.AgentInfo.AgentIdentifier);
            }
            //replace quotes
            command.Model.TargetPath = command.Model.TargetPath.Replace("\"", "");
            IModel otherResult = this.AgentService.ExecuteCommand(command).ResponseValue;
            UploadModel other = otherResult as UploadModel;
            if (other != null) {
                this.CopyModelInfo(model, other);
            }
            else {
                result = otherResult;
            }
            return result;
        }

        /// <summary>
        /// Copy the informations from the model returned by the upload/download procedures to the original model
        /// </summary>
        /// <param name="original">The original model containing "an empty" info</param>
        /// <param name="transferred">The model containing the information about the upload/download process</param>
        /// <remarks></remarks>
        private void CopyModelInfo(IModelTransfer original, IModelTransfer transferred) {
            original.Hash = transferred.Hash;
            original.Name = transferred.Name;
            original.Path = transferred.Path;
            original.ResourceGuid = transferred.ResourceGuid;
            original.RessourceId = transferred.RessourceId;
            original.Size = transferred.Size;
            original.TargetPath = transferred.TargetPath;
        }

        /// <summary>
        /// Create an instance of type T, and copy the values from the given model to the new one
        /// </summary>
        /// <param name="model">Contains informations about the other model to cast</param>
        /// <typeparam name="T">Any model that extends IModelTransfer</typeparam>
        /// <returns>An instance of model T</returns>
        /// <remarks></remarks>
        private T Cast<T>(IModelTransfer model) where T : class, IModelTransfer, new() {
            T castModel = new T();
            CopyModelInfo(castModel, model);
            return castModel;
        }

        /// <summary>
        /// Add the network card into network cards list if its mac address is not already in the list
        /// </summary>
        /// <param name="networkCards">The list of the network cards associated with the computer</param>
        /// <param name="networkCard">The network card to add</param>
        /// <remarks></remarks>
        private static void AddNetworkCardInNetworkCards(IList<NetworkCard> networkCards, NetworkCard networkCard) {
            // Compares MAC addresses with ordinal string equality, so a card is skipped only when
            // its address string matches exactly.
            if (networkCards.All(networkCardInList => networkCardInList.MacAddress != networkCard.MacAddress)) {
                networkCards.Add(networkCard);
            }
        }

        /// <summary>
        /// Detect duplicated agent based on its mac address
        /// </summary>
        /// <param name="agentMacAddresses">Mac address of the agent</param>
        /// <param name="macAddresses">Mac address that the agent try to detect</param>
        /// <returns>A boolean indicating if one of the mac addresses indicated is already used by the agent.</returns>
        /// <remarks></remarks>
        private bool DetectDuplicatedAgent(string agentMacAddresses, string macAddresses) {
            // Splits both '&'-joined MAC lists and ignores the first entry of each when comparing.
            // The first entries are compared on their own below.
            bool result = false;
            string[] macs = macAddresses.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            string[] agentMacs = agentMacAddresses.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

            var macWithoutFirstOne = ArrayUtils.Skip(macs, 1);
            var agentMacWithoutFirstOne = ArrayUtils.Skip(agentMacs, 1);

            // With no entry beyond the first in either list, the result stays false and an error
            // is logged.
            if ((macWithoutFirstOne.Length > 0) && (agentMacWithoutFirstOne.Length > 0)) {
                var extraMacs = ArrayUtils.Except(agentMacWithoutFirstOne, macWithoutFirstOne);
                var extraAgentsMacs = ArrayUtils.Except(macWithoutFirstOne, agentMacWithoutFirstOne);

                var containsExtras = ArrayUtils.ArraysEqual(agentMacWithoutFirstOne, extraMacs);
                var containsMoreAgents = ArrayUtils.ArraysEqual(macWithoutFirstOne, extraAgentsMacs);
                var sameFirstMac = agentMacs[0] == macs[0];

                // True when the two lists share no entry after the first, and their first entries
                // differ.
                result = containsExtras & containsMoreAgents && !sameFirstMac;
            }
            else {
                Logger.GetLogger(this, "MiletiaLogger").Error("An agent should have at least one network card with mac address to communicate with management server.");
            }
            return result;
        }

        /// <summary>
        /// Get the identity of the agent.
        /// </summary>
        /// <param name="agentConfiguration">The agent configuration</param>
        /// <returns>The agent and the informations needed to communicate with the manager</returns>
        /// <remarks></remarks>
        public AgentIdentity GenerateIdentity(IAgentConfiguration agentConfiguration) {
            Logger.GetLogger(this, "MiletiaLogger").Info("Generate identity for current agent");
            GenerateIdentityCommand generateIdentityCommand = new GenerateIdentityCommand();
            IModel generateIdentityModel = AgentService.ExecuteCommand(generateIdentityCommand).ResponseValue;
            // Any response other than an IdentityModel is raised as an exception carrying that
            // response's message.
            if (!(generateIdentityModel is IdentityModel)) {
                throw new Exception(generateIdentityModel.Message);
            }
            var identity = (IdentityModel)generateIdentityModel;

            // The reported agent version is the version of the assembly that defines the
            // executor's concrete type.
            var version = this.AgentService.GetType().Assembly.GetName().Version;

            return new AgentIdentity(AgentType.DESKTOP) {
                AgentIdentifier = agentConfiguration.RemoteID,
                NetworkCards = identity.NetworkCards,
                SecurityIdentifier = identity.SecurityIdentifier,
                Computer = identity.Computer,
                Motherboard = identity.Motherboard,
                Bios = identity.Bios,
                DiskDrives = identity.DiskDrives,
                Hostname = identity.Hostname,
                AgentVersion = version,
                PreviousAgentVersion = identity.PreviousAgentVersion
            };
        }

        /// <summary>
        /// Checks that a file can be created in the local folder and moved into the download's
        /// target folder. Returns false on any failure. A target folder created only for this check
        /// is removed again.
        /// </summary>
        private bool UseableFreeSpace(DownloadModel downloadModel) {
            bool result = true;
            Guid tempGuid = Guid.NewGuid();
            bool isExistingTarget = true;
            string tempPath = $"{this.AgentService.AgentConfiguration.LocalFolderPath}{tempGuid}";
            string targetFolder = Path.GetDirectoryName(downloadModel.TargetPath);
            string targetPath = Path.Combine(targetFolder, tempGuid.ToString());
            try {
                using (File.Create(tempPath)) {
                    /// We create temp file to be sure we can create file and directory only if it needed with the file version of the server
                }

                if (!Directory.Exists(targetFolder)) {
                    Directory.CreateDirectory(targetFolder);
                    isExistingTarget = false;
                }

                // Operation to test if we have enough rights to move a file on the computer.
                File.Move(tempPath, targetPath);
            }
            catch (Exception ex) {
                result = false;
                Logger.GetLogger(this, "MiletiaLogger").Error(ex.Message);
            }
            finally {
                // If the move failed, the temp file is still at its first path. If it succeeded,
                // the file sits in the target folder, so exactly one of the two copies is deleted.
                if (File.Exists(tempPath)) {
                    File.Delete(tempPath);
                }
                else {
                    targetPath = Path.Combine(targetFolder, tempGuid.ToString());
                    if (File.Exists(targetPath)) {
                        File.Delete(targetPath);
                    }
                }
                // Only a folder created by this check is deleted. A folder that already existed is
                // left alone.
                if (!isExistingTarget && (Directory.Exists(targetFolder))) {
                    Directory.Delete(targetFolder);
                }
            }

            return result;
        }

        /// <summary>
        /// Free space is compared with the bytes still missing. With Size 1000 and a partial local
        /// copy of 400, 600 bytes are required, and that figure never drops below zero.
        /// </summary>
        private bool EnoughFreeSpace(DownloadModel downloadModel) {
            bool result = false;

            if (downloadModel != null) {
                try {
                    FileInfo targetFile = new FileInfo(downloadModel.TargetPath);
                    if (targetFile.Directory != null) {
                        string localCopyPath = string.Format("{0}{1}", AgentService.AgentConfiguration.LocalFolderPath, downloadModel.ResourceGuid);
                        Logger.GetLogger(this, "MiletiaLogger").Debug("Checked path : {0}", localCopyPath);
                        long requiredSpace = downloadModel.Size;
                        if (File.Exists(localCopyPath)) {
                            FileInfo fileDownload = new FileInfo(localCopyPath);
                            requiredSpace = requiredSpace - fileDownload.Length;
                            if (requiredSpace < 0) {
                                requiredSpace = 0;
                            }
                        }
                        DriveInfo dInfo = new DriveInfo(targetFile.Directory.Root.FullName);
                        // The comparison is strict, so free space exactly equal to the requirement
                        // counts as not enough.
                        result = dInfo.AvailableFreeSpace > requiredSpace;
                    }
                }
                catch (ArgumentException) {
                    Logger.GetLogger(this, "MiletiaLogger").Warn("Cant check size of the file, download it without any control");
                    result = true;
                }
                catch (Exception ex) {
                    Logger.GetLogger(this, "MiletiaLogger").Error("There were an error during the process used to check the free space", ex);
                }
            }
            else {
                Logger.GetLogger(this, "MiletiaLogger").Error("We can't check the free space, the model is null.");
            }

            return result;
        }

        /// <summary>
        /// Drops the handler path from the manager URL, along with any trailing slash, then appends
        /// the port and a slash.
        /// </summary>
        private string ManagerUrl() {
            string url = this.AgentService.AgentConfiguration.ManagerHandlerURL.ToString().Replace("/" + this.AgentService.AgentConfiguration.ManagerHandlerPath, "");
            int length = url.Length;
            if (url.EndsWith("/")) {
                url = url.Remove(length - 1, 1);
            }
            url = string.Format("{0}:{1}/", url, this.AgentService.AgentConfiguration.ManagerHandlerURL.Port);
            return url;
        }

        public IModel ChangeCertificate(IModelCommand modelCommand) {
            var model = modelCommand as ChangeCertificateModel;
            IModel result = model;
            try {
                // Downloads to a uniquely named file first, so a failed or invalid download never
                // replaces the current pending certificate.
                string destPath = Path.Combine(Environment.CurrentDirectory, "miletia_certificate.new.cer" + Guid.NewGuid().ToString());
                File.Delete(destPath);
                var url = AgentService.AgentConfiguration.ManagerHandlerURL;
                var hostUrl = string.Format("{0}://{1}:{2}/", url.Scheme, url.Host, url.Port);
                EnlistmentHttp enlistmentConnection = new EnlistmentHttp(this.AgentService as IAgentService, hostUrl, NetworkTools.GetWebProxy(AgentService.AgentConfiguration));
                if ((model != null) && (enlistmentConnection.GetCertificat(model.CertificateSerialNumber, destPath))) {
                    bool haveBeenLoaded = false;
                    try {
                        // Parsing the bytes as an X509 certificate is the only validation. The
                        // object is discarded.
                        new X509Certificate(File.ReadAllBytes(destPath));
                        haveBeenLoaded = true;
                    }
                    catch (Exception ex) {
                        Logger.GetLogger(this, "MiletiaLogger").Debug("Cannot import certificat : ", ex);
                    }
                    if (haveBeenLoaded) {
                        var certPath = Path.Combine(Environment.CurrentDirectory, "miletia_certificate.new.cer");
                        // Deletes any earlier pending certificate, because File.Move throws when
                        // the destination file already exists.
                        File.Delete(certPath);
                        File.Move(destPath, certPath);
                    }
                    else {
                        result = new ModelError { MessageNumber = 1060878, Message = "File is not a valid certificate." };
                        File.Delete(destPath);
                    }
                }
                else {
                    // A model of the wrong type and a failed download both return the same "not a
                    // valid certificate" error.
                    result = new ModelError { MessageNumber = 1060878, Message = "File is not a valid certificate." };
                }
            }
            catch (Exception ex) {
                Logger.GetLogger(this, "MiletiaLogger").Error("Error while changing certificate", ex);
                result = new ModelError { MessageNumber = 1060879, Message = "Error while changing certificate." };
            }
            return result;
        }

        public IModel EndPersistantMode(IModelCommand modelCommand) {
            // Blocks the calling thread for 10 seconds before acting.
            Thread.Sleep(10000); // Wait to ensure that all process using the disk will be shut down
            var model = modelCommand as EndPersistantModeModel;
            IModel result = model;
            // The persistence flag is cleared before the write-filter check, so it is false even
            // when the command is then reported as not executed.
            AgentService.AgentInfo.IsInPersistance = false;
            if (AgentService.AgentInfo.WriteFilterState) {
                result = new ModelNotExecuted { MessageNumber = 1060877, Message = "WriteFilter is enable, EndPersistant Command wasn't executed." };
            }
            else if ((model != null) && (model.HasStartupCommand == false)) {
                // remove persistance state file
                FileInfo info = new FileInfo(Path.Combine(AgentService.AgentConfiguration.ParamPath, "WriteFilterState.xml"));
                if (info.Exists) {
                    info.Delete();
                }
            }
            return result;
        }

        public IModel GetPluginInventory(IModelCommand modelCommand) {
            // A missing or wrong-typed model is replaced by a new one. The plugin list is always
            // rebuilt from scratch.
            var model = modelCommand as PluginInformationsModel ?? new PluginInformationsModel();

            string[] pluginFolders = Directory.GetDirectories(this.AgentService.AgentConfiguration.PluginsFolder);
            model.plugins = new List<PluginInventoryModel>();
            foreach (var pluginFolder in pluginFolders) {
                var directory = new DirectoryInfo(pluginFolder);
                // Each plugin folder must hold a DLL with the same name as the folder. Its version
                // resource supplies the inventory fields.
                var pluginFileInfo = FileVersionInfo.GetVersionInfo(Path.Combine(pluginFolder, directory.Name + ".dll"));
                var pluginVersion = new PluginInventoryModel {
                    Version = pluginFileInfo.FileVersion,
                    PluginName = pluginFileInfo.FileDescription,
                    Title = pluginFileInfo.FileDescription,
                    Copyright = pluginFileInfo.LegalCopyright,
                    Publisher = pluginFileInfo.CompanyName,
                    Description = pluginFileInfo.Comments
                };
                model.plugins.Add(pluginVersion);
            }
            return model;
        }

        public void ExecutePluginAction(string action, object[] parameters) {
            this.pluginStore.ExecutePluginAction(action, parameters);
        }

        public IModel RunExtension(IModelCommand modelCommand) {
            IModel result = null;
            PluginModel model = modelCommand as PluginModel;

            // The model is dereferenced here without a null check, so a model that is not a
            // PluginModel throws outside the try block.
            Logger.GetLogger(this, "MiletiaLogger").Info("Plugin Management command received - pluginName: {0} - action: {1} - parameters {2}", model.PluginAgentName, model.Action, model.Parameters);

            try {
                var execution = this.pluginStore.ProcessPluginModel(model);
                if (execution != null) {
                    switch (execution.ErrorType) {
                        case ErrorType.Error:
                            result = new ModelError {
                                Message = execution.Message,
                                MessageNumber = 19922944,
                                MessageParams = new string[] { execution.Message }
                            };
                            Logger.GetLogger(this, "MiletiaLogger").Error(execution.Message);
                            if (!string.IsNullOrWhiteSpace(execution.Data)) {
                                Logger.GetLogger(this, "MiletiaLogger").Error(execution.Data);
                            }
                            break;
                        case ErrorType.DetailedError:
                            PluginModelError pluginModelError = new PluginModelError {
                                Message = execution.Message,
                                MessageNumber = 19922944,
                                MessageParams = new string[] { execution.Message },
                                Data = execution.Data
                            };
                            result = pluginModelError;
                            Logger.GetLogger(this, "MiletiaLogger").Error(execution.Message);
                            break;
                        default:
                            if (!string.IsNullOrWhiteSpace(execution.Message)) {
                                // On success, the request model is returned with the plugin's
                                // message and data filled in. MessageNumber is set to 1 only when
                                // there is a message.
                                model.MessageNumber = 1;
                                model.MessageParams = new[] { execution.Message };
                            }
                            model.Message = execution.Message;
                            model.Result = execution.Data;
                            break;
                    }
                }
                else {
                    string message = "The result of plugin action execution was null, check logs of the agent.";
                    result = new ModelError {
                        Message = message,
                        MessageNumber = 19922944,
                        MessageParams = new string[] { message }
                    };
                }

                // Only the default branch leaves result null, so only success returns the request
                // model.
                if (result == null) {
                    result = model;
                }
            }
            catch (Exception ex) {
                Logger.GetLogger("MiletiaLogger").Error("Error on PluginManagement", ex);
                result = new ModelError() {
                    Message = "Error during plugin management",
                    MessageNumber = 1064962
                };
            }

            return result;
        }

        /// <summary>
        /// Get the system uptime of the system
        /// </summary>
        /// <param name="model">The (empty) current model</param>
        /// <returns>The time since the last boot</returns>
        /// <remarks></remarks>
        public IModel GetSystemUpTime(IModelCommand model) {
            UptimeModel uptime = model as UptimeModel ?? new UptimeModel();
            // Stopwatch timestamps are treated as time since boot. Dividing by Frequency gives
            // seconds, the uptime the model holds.
            TimeSpan ts = TimeSpan.FromSeconds(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
            uptime.Uptime = ts;
            return uptime;
        }
        #endregion

        #region IAdapter members

        public bool IsAvailable() {
            return true;
        }

        /// <summary>
        /// Runs the management command the model stands for; other commands get an error.
        /// </summary>
        public IModel Do(ICommand<IModelCommand> command) {
            switch (command?.Model) {
                case SettingsModel _: return UpdateSettings(command.Model);
                case GenerateInventoryModel _: return GenerateInventory(command.Model);
                case IdentityModel _: return GenerateIdentity(command.Model);
                case UploadModel _: return UploadCommand(command.Model);
                case ChangeCertificateModel _: return ChangeCertificate(command.Model);
                case EndPersistantModeModel _: return EndPersistantMode(command.Model);
                case PluginInformationsModel _: return GetPluginInventory(command.Model);
                case Miletia.Common.Models.Plugin.PluginModel _: return RunExtension(command.Model);
                case UptimeModel _: return GetSystemUpTime(command.Model);
                default:
                    // The agent's own identity and plug-in inventory commands come without a model.
                    return command is GenerateIdentityCommand ? GenerateIdentity(command.Model)
                        : command is PluginInventoryCommand ? GetPluginInventory(command.Model)
                        : new ModelError { MessageNumber = 1060865, Message = "The command passed in parameters is not supported by AdapterCommon, " + command?.GetType().FullName };
            }
        }

        public void PreparePersistance() {
        }

        public IModel GetWriteFilterInfo() {
            return new ModelNotExecuted { MessageNumber = 1060877, Message = "No write filter on this platform." };
        }

        public void PluginAction(string action, string parameters) {
            this.ExecutePluginAction(action, new object[] { parameters });
        }

        #endregion
    }
}
