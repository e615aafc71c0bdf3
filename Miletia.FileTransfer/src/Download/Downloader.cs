using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Communication;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Utils;
using Miletia.Toolkit.Logging;

namespace Miletia.FileTransfer.Download
{
    public abstract class Downloader : IAdapter<DownloadCommand>
    {
        public IExecutor AgentService { get; private set; }

        protected Downloader(IExecutor executor)
        {
            AgentService = executor;
        }

        public abstract IEnumerable<string> Protocols { get; }

        /// <summary>
        /// Flag value returned by IsAvailable() for determining whether ot not the transport is ready to deliver the response.
        /// </summary>
        public bool IsAvailable()
        {
            // All plugins should be able to do their job
            return true;
        }

        /// <summary>
        /// Do download file process
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public IModel Do(DownloadCommand command)
        {
            IModel result = null;
            if (command != null)
            {
                var model = command.Model;
                if (model != null)
                {
                    try
                    {
                        ServicePointManager.ServerCertificateValidationCallback +=
                            TransportHttp.ValidateRemoteCertificate;

                        var originalDownloadingFolder = model.TargetPath;
                        var file = new FileInfo(model.TargetPath ?? AgentService.AgentConfiguration.LocalFolderPath);
                        if (!file.Exists || string.IsNullOrEmpty(model.Hash) || Miletia.Common.Utils.Utils.GetMD5Hash(model.TargetPath) != model.Hash)
                        {
                            PrepareDownload(model, file);

                            var protocol = model.Protocol;

                            Logger.GetLogger(this).Info("Download file through {0} protocol", model.Protocol);

                            result = DownloadFile(command);

                            if (!(result is ModelError) && result is IModelTransfer)
                            {
                                var downloadedModel = result as IModelTransfer;

                                Logger.GetLogger(this).Debug("File downloaded through {0} protocol",
                                    downloadedModel.Protocol);
                                if (downloadedModel.Protocol == protocol)
                                {
                                    RenameToFinalName(downloadedModel);
                                    MoveFile(downloadedModel, originalDownloadingFolder);
                                    DownloadEnded(downloadedModel);
                                }
                                else
                                {
                                    Logger.GetLogger(this).Debug("Download Protocol was changed");
                                    Logger.GetLogger(this).Debug(
                                        "No need to do the changes applied after a failed {0} download, already applied by the {1} downloader",
                                        protocol, downloadedModel.Protocol);
                                }
                            }
                            else
                            {
                                Logger.GetLogger(this).Error(result.Message);
                            }
                        }

                        ServicePointManager.ServerCertificateValidationCallback -=
                            TransportHttp.ValidateRemoteCertificate;
                    }
                    catch (Exception e)
                    {
                        Logger.GetLogger(this).Error("Error while processing download file", e);
                        result = new ModelError
                        {
                            Message = e.Message
                        };
                    }
                }
                else
                {
                    Logger.GetLogger(this).Error("Model of DownloadCommand is null");
                    result = new ModelError
                    {
                        MessageNumber = (int)ModelError.ErrorEnum.CommandModelError,
                        Message = "Model of DownloadCommand is null",
                    };
                }
            }
            else
            {
                Logger.GetLogger(this).Error("DownloadCommand is null");
                result = new ModelError
                {
                    MessageNumber = (int) ModelError.ErrorEnum.CommandCommandError,
                    Message = "DownloadCommand is null",
                };
            }
            if (result == null)
            {
                result = command.Model;
            }
            Logger.GetLogger(this).Debug("Download process terminated. result != null => " + (result != null));
            return result;
        }

        /// <summary>
        /// Prepare download file vars and temporary repository
        /// </summary>
        /// <param name="model"></param>
        /// <param name="targetFile"></param>
        protected virtual void PrepareDownload(IModelTransfer model, FileInfo targetFile)
        {

            if (targetFile.Exists)
            {
                targetFile.Delete();
            }
            SetTemporaryDestinationPath(model);
            // Verify if target folder exist
            var targetFolder = new FileInfo(model.TargetPath);
            if (targetFolder.Directory != null && !targetFolder.Directory.Exists)
            {
                targetFolder.Directory.Create();
            }
        }

        private void SetTemporaryDestinationPath(IModelTransfer model)
        {
            model.TargetPath = model.TargetPath ?? AgentService.AgentConfiguration.LocalFolderPath;
            if (!string.IsNullOrEmpty(model.Name) && model.TargetPath.EndsWith(model.Name))
            {
                model.TargetPath = model.TargetPath.Remove(model.TargetPath.Length - model.Name.Length);
            }
            model.TargetPath = Path.Combine(model.TargetPath, model.ResourceGuid.ToString());
        }

        /// <summary>
        /// Rename only file that is named with CRC
        /// </summary>
        protected virtual void RenameToFinalName(IModelTransfer model)
        {
            // Just Name the file if Name is null and Path is not null
            if (!string.IsNullOrEmpty(model.Name) || string.IsNullOrEmpty(model.Path))
            {
                return;
            }

            // Extract filename from path
            var path = model.Path.Replace(Path.DirectorySeparatorChar, '/');
            var lastSeparatorIndex = path.LastIndexOf('/');
            if (lastSeparatorIndex > 0 && lastSeparatorIndex < path.Length)
            {
                model.Name = path.Substring(lastSeparatorIndex + 1);
            }
        }

        /// <summary>
        /// Move the downloaded file from temporary repository to final repository
        /// </summary>
        /// <param name="model"></param>
        /// <param name="targetPath"></param>
        private void MoveFile(IModelTransfer model, string targetPath = null)
        {
            // Move only file that is named with CRC
            if (string.IsNullOrEmpty(model.Name))
            {
                return;
            }

            Logger.GetLogger(this).Debug("Target path : {0}", targetPath);
            var temporaryFile = new FileInfo(model.TargetPath);

            Logger.GetLogger(this).Debug("Name : {0}\\{1}", temporaryFile.DirectoryName, model.Name);
            string finalName;

            if (targetPath != null && model.RessourceId != 0 && model.Size > 0)
            {
                finalName = targetPath;

            }
            else
            {
                finalName = Path.Combine(temporaryFile.DirectoryName, model.Name);
            }
            Logger.GetLogger(this).Debug("Final name : {0}", finalName);
            Logger.GetLogger(this).Debug("Model Target path : {0}", model.TargetPath);

            // If the file cannot be find on model.targetPath link, use the basic download agent link 
            if (!File.Exists(model.TargetPath))
            {
                model.TargetPath = Path.Combine(AgentService.AgentConfiguration.LocalFolderPath, temporaryFile.Name);
            }
            Logger.GetLogger(this).Debug("New Model Target path : {0}", model.TargetPath);

            if (File.Exists(model.TargetPath))
            {
                var finalFile = new FileInfo(finalName);
                Logger.GetLogger(this).Debug("{0} directory exists : {1}", finalName, finalFile.Exists);
                if (finalFile.Exists)
                {
                    finalFile.Delete();
                }

                var dir = new DirectoryInfo(finalName);
                Logger.GetLogger(this).Debug("{0} directory exists : {1}", finalName, dir.Exists);
                if (dir.Exists)
                {
                    finalName = Path.Combine(dir.FullName, model.Name);
                    if (File.Exists(finalName))
                    {
                        File.Delete(finalName);
                    }
                }
                File.Move(model.TargetPath, finalName);
            }
            Logger.GetLogger(this).Debug("Rename downloaded file to : {0}", finalName);
            model.TargetPath = finalName;
        }

        /// <summary>
        /// Process to do after download is complete.
        /// </summary>
        /// <param name="model">Model of Downloaded File</param>
        protected virtual void DownloadEnded(IModelTransfer model)
        {
            
        }

        /// <summary>
        /// Download File
        /// Need to be implement on all kind of files download process
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        protected abstract IModel DownloadFile(DownloadCommand command);
    }
}
