/*
 * Provides shared handling for general configuration commands: fetching a file from the agent
 * machine, deploying a file onto it, and checking local TCP state. Do routes each command by its
 * model type to FileArchive, FileDeploy or the abstract RemoteServices. VncProxy is the exception:
 * it is chosen by the command's type name. FileArchive either uploads the file through
 * AgentService.ExecuteCommand or, on a local server, rewrites the model's Path into a query-style
 * reference. FileDeploy resolves the destination path and delegates the transfer to
 * AgentService.AdapterTransfer. It removes the destination file whenever the result is an error.
 * The two protected TCP helpers are for subclasses and are not called here.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using Miletia.Common.Models;
using Miletia.Common.Adapter;
using System.Collections.Generic;
using Miletia.Common.Commands.Common;
using Miletia.Common.Enum;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Utils;
using Logger = Miletia.Toolkit.Logging.Logger;

namespace Miletia.Agent.Core.Adapters
{
    /// <summary>
    /// Subclasses supply VncProxy and RemoteServices and may use the protected TCP helpers.
    /// </summary>
    public abstract class AdapterGeneralConfigurationBase : IAdapterGeneralConfiguration
    {
        public Common.Agent.IExecutor AgentService { get; set; }

        public abstract IModel VncProxy(IModelCommand modelCommand);

		public abstract IModel RemoteServices(IModelCommand modelCommand);

        protected AdapterGeneralConfigurationBase(Common.Agent.IExecutor executor)
        {
            AgentService = executor;
        }

        /// <summary>
        /// Files that exist get their Size set before either branch, so both the uploaded copy and
        /// the returned model carry the current length.
        /// </summary>
        public IModel FileArchive(IModelCommand fileArchiveModel = null)
        {
            IModel result;
            if (fileArchiveModel is FileArchiveModel model)
            {
                var fi = new FileInfo(model.TargetPath);
                if (fi.Exists)
                {
                    model.Size = fi.Length;

                    if(!AgentService.AgentInfo.IsLocalServer)
                    {
                        // Copies every field of the archive model into a new UploadModel, so the
                        // upload command works on its own object and not the caller's.
                        var cmd = new UploadCommand
                        {
                            Model = new UploadModel
                            {
                                Path = model.Path,
                                Message = model.Message,
                                Size = model.Size,
                                Hash = model.Hash,
                                MessageNumber = model.MessageNumber,
                                MessageParams = model.MessageParams,
                                Name = model.Name,
                                Protocol = model.Protocol,
                                ResourceGuid = model.ResourceGuid,
                                RessourceId = model.RessourceId,
                                TargetPath = model.TargetPath
                            }
                        };

                        result = AgentService.ExecuteCommand(cmd).ResponseValue;
                    }
                    else
                    {
                        // Each directory separator is replaced with "%2F" and "&hf=true" is
                        // appended; on Linux "/var/log/a.zip" becomes
                        // "%2Fvar%2Flog%2Fa.zip&hf=true".
                        model.Path = $"{model.TargetPath.Replace(Path.DirectorySeparatorChar.ToString(), "%2F")}&hf=true";
                        result = model;
                    }
                }
                else
                {
                    // The "{0}" placeholder is filled from MessageParams, which holds the missing
                    // TargetPath.
                    result = new ModelError
                    {
                        MessageNumber = 6295557,
                        Message = "The file {0} not exist",
                        MessageParams = new[] { model.TargetPath }
                    };
                    Logger.GetLogger(this).Error(result.Message);
                }
            }
            else
            {
                result = new ModelError
                {
                    MessageNumber = 6295558,
                    Message = "Model of DownloadFileCommand is null"
                };
                Logger.GetLogger(this).Error(result.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns the transfer adapter's response, or a ModelError if configuration is missing or
        /// an exception is thrown.
        /// </summary>
        public IModel FileDeploy(IModelCommand fileDeployModel = null)
        {
            Logger.GetLogger(this).Info("Execute fileDeployCommand command");
            if (fileDeployModel == null)
            {
                // This error is only logged and execution continues; a null or wrong-typed model
                // reaches DownloadFile as null.
                var result = new ModelError
                {
                    MessageNumber = 6295562,
                    Message = "Model of UploadFileCommand is null"
                };
                Logger.GetLogger(this).Error(result.Message);
            }

            var deployModel = fileDeployModel as FileDeployModel;
            if (deployModel == null)
            {
                Logger.GetLogger(this).Error("Model of UploadFileCommand is null!");
            }

            IModel response;
            try
            {
                if (AgentService.AgentConfiguration != null)
                {
                    if (deployModel != null)
                    {
                        // Taking FileInfo.Name drops any directory part, so "scripts/run.ps1"
                        // becomes "run.ps1"; an empty name makes the later Path.Combine return the
                        // folder itself.
                        deployModel.Name = !string.IsNullOrEmpty(deployModel.Name)
                            ? new FileInfo(deployModel.Name).Name
                            : string.Empty;

                        string tarPath;

                        // Order matters: monitoring scripts always go under the rules folder, even
                        // with an empty TargetPath. Because Path.Combine discards the folder when
                        // TargetPath is absolute, an absolute path replaces the rules folder.
                        if (deployModel.IsMonitoringScript)
                        {
                            tarPath = Path.Combine(AgentService.AgentConfiguration.MiletiaMonitoringRulesFolder,
                                deployModel.TargetPath);
                        }
                        else if (string.IsNullOrEmpty(deployModel.TargetPath))
                        {
                            tarPath = AgentService.AgentConfiguration.LocalFolderPath;
                        }
                        else if (deployModel.TargetPath == "#managerCertificate#")
                        {
                            tarPath = Miletia.Common.Utils.Utils.SetCurrentDirectoryFromAssembly();
                        }
                        else
                        {
                            tarPath = deployModel.TargetPath;
                        }

                        deployModel.TargetPath = Path.Combine(tarPath, deployModel.Name);
                    }

                    response = AgentService.AdapterTransfer.DownloadFile(deployModel);
                }
                else
                {
                    response = new ModelError
                    {
                        MessageNumber = 6295559,
                        Message = "AgentConfiguration is null"
                    };
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                Logger.GetLogger(this).Error("Error while deploy file", ex);
                response = new ModelError
                {
                    MessageNumber = 6295560,
                    Message = ex.Message
                };
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error during upload file", ex);
                response = new ModelError
                {
                    MessageNumber = 6295561,
                    Message = "Error during upload file"
                };
            }
            // Any error result, including one returned by DownloadFile without an exception,
            // removes whatever file exists at the computed TargetPath.
            if (response is IModelError && deployModel != null)
            {
                Logger.GetLogger(this).Debug("Error while uploading file, delete it");
                if (deployModel.TargetPath != null && File.Exists(deployModel.TargetPath))
                {
                    try
                    {
                        File.Delete(deployModel.TargetPath);
                    }
                    catch (Exception ex)
                    {
                        string message = $"Error while deleting file {deployModel.TargetPath}";
                        Logger.GetLogger(this).Warn(message, ex);
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Returns the remote port of every connection in the Established state. Duplicates are
        /// kept, and the list is empty when none exist.
        /// </summary>
        protected IList<int> EstablishedConnectionsRemotePort()
        {
            var connections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections();
            IList<int> result = new List<int>();
            foreach (var connection in connections)
            {
                var validState = connection.State == TcpState.Established;
                var remoteEndPoint = $"Remote end point : {connection.RemoteEndPoint}";
                var localEndPoint = $"Local end point : {connection.LocalEndPoint}";
                var state = $"State : {connection.State}";
                // Every connection is logged, including rejected ones, so debug logs show why a
                // port was or was not counted.
                Logger.GetLogger(this).Debug($"{remoteEndPoint} / {localEndPoint} / {state} -> ADD ? {validState}");
                if (validState)
                {
                    var port = connection.RemoteEndPoint.Port;
                    result.Add(port);
                }
            }
            return result;
        }

        /// <summary>
        /// Matches the port number against all active TCP listeners on any local address and stops
        /// at the first match.
        /// </summary>
        protected bool PortIsListening(int port)
        {
            bool result = false;
            var _listenPorts = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            foreach (var listenPort in _listenPorts)
            {
                if (listenPort.Port == port)
                {
                    result = true;
                    break;
                }
            }
            Logger.GetLogger(this).Debug($"Check if port {port} is listening: {result}");
            return result;
        }

        public bool IsAvailable()
        {
            return true;
        }

        public IModel Do(Common.Command.ICommand<IModelCommand> command)
        {
            switch (command?.Model)
            {
                case FileArchiveModel _: return FileArchive(command.Model);
                case FileDeployModel _: return FileDeploy(command.Model);
                case RemoteAssistanceModel _: return RemoteServices(command.Model);
                default:
                    // VncProxy is matched by the command's type name, not by its model, so any
                    // other command type carrying an unmatched model ends in the error branch.
                    return command != null && command.GetType().Name == "VncProxyCommand"
                        ? VncProxy(command.Model)
                        : new ModelError { MessageNumber = 1060865, Message = "The command is not supported by the general configuration adapter, " + command?.GetType().FullName };
            }
        }
    }
}
