using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Miletia.Common;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Communication;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Utils;
using Utils = Miletia.Common.Utils;

namespace Miletia.Adapter.Common.Download
{
    /// <summary>
    /// Download adapter interface to define behaviour of all downloaders adapter.
    /// </summary>
    public abstract class Downloader : IAdapter<DownloadCommand>
    {
        /// <summary>
        /// Download buffer size must be a multiple of 1024.
        /// </summary>
        private const int BUFFER_SIZE = 1024;

        /// <summary>
        /// Gets the protocols supported by the downloader.
        /// </summary>
        public abstract IEnumerable<string> Protocols { get; }

        /// <summary>
        /// Get or set the agent service.
        /// </summary>
        public IExecutor AgentService { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Downloader" /> class.
        /// </summary>
        /// <param name="executor">The executor.</param>
        protected Downloader(IExecutor executor)
        {
            AgentService = executor;
        }

        /// <summary>
        /// Determine if this adapter is available in current context
        /// </summary>
        /// <returns>true if available</returns>
        public bool IsAvailable()
        {
            return true;
        }

        /// <summary>
        /// Actually download the file.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns>The downloaded file.</returns>
        public IModel Do(DownloadCommand command)
        {
            IModel result = null;

            if (command != null)
            {
                DownloadModel model = command.Model;
                if (model != null)
                {
                    try
                    {
                        // TLS 1.2 is ensured before any request is made, so every downloader below
                        // runs with it enabled.
                        Miletia.Common.Utils.Utils.EnsureSecurityProtocol(SecurityProtocolType.Tls12);
                        // This handler is added for the duration of the download and removed again
                        // after it, so calls do not keep stacking handlers on the process-wide
                        // ServicePointManager.
                        ServicePointManager.ServerCertificateValidationCallback += TransportHttp.ValidateRemoteCertificate;

                        // The requested path is kept here because PrepareDownload rewrites
                        // model.TargetPath to a temporary GUID path. MoveFile later uses this
                        // value as the final destination in the tunnel case.
                        string nonTemporaryFileName = model.TargetPath;
                        FileInfo currentFileNonTemp = new FileInfo(model.TargetPath ?? AgentService.AgentConfiguration.LocalFolderPath);
                        // The download is skipped only when OverwriteFile is set, the target
                        // exists, a hash is given, and the target's SHA-256 equals that hash.
                        // Without OverwriteFile the file is always downloaded. The hash is only
                        // computed when the file exists and a hash is given.
                        if (!model.OverwriteFile || !(currentFileNonTemp.Exists && !string.IsNullOrEmpty(model.Hash)) || Miletia.Common.Utils.Utils.GetThumbprint(currentFileNonTemp, HashAlgorithmType.SHA256) != model.Hash)
                        {
                            // Si le fichier n'est pas présent on le télécharge
                            PrepareDownload(model, currentFileNonTemp);

                            // This is captured before the download because a downloader may change
                            // model.Protocol, which the check below relies on.
                            string currentProtocol = model.Protocol;

                            Logger.GetLogger(this).Info("Download file through {0} protocol", model.Protocol);
                            result = DownloadFile(command);

                            if (!(result is ModelError) && result is IModelTransfer)
                            {
                                IModelTransfer transferModel = result as IModelTransfer;
                                Logger.GetLogger(this).Debug("File downloaded through {0} protocol", transferModel.Protocol);

                                // A different protocol means another downloader took over, and per
                                // the log below it already renamed and moved the file. Doing it
                                // again here would act on a path that has already moved.
                                if (transferModel.Protocol == currentProtocol)
                                {
                                    // The name must be set before moving, because MoveFile does
                                    // nothing when model.Name is empty.
                                    RenameToFinalName(transferModel);
                                    MoveFile(transferModel, nonTemporaryFileName);
                                    DownloadEnded(transferModel);

                                    //log file exists in downloadFolder
                                    if (File.Exists(model.TargetPath))
                                    {
                                        Logger.GetLogger(this).Info($"File {model.Path} has been successfully downloaded to {model.TargetPath}.");
                                    }
                                }
                                else
                                {
                                    Logger.GetLogger(this).Debug("Download Protocol was changed");
                                    Logger.GetLogger(this).Debug("No need to do the changes applied after a failed {0} download, already applied by the {1} downloader", currentProtocol, transferModel.Protocol);
                                }
                            }
                            else
                            {
                                Logger.GetLogger(this).Error(result.Message);
                            }
                        }
                        ServicePointManager.ServerCertificateValidationCallback -= TransportHttp.ValidateRemoteCertificate;
                    }
                    catch (Exception e)
                    {
                        Logger.GetLogger(this).Error(e);
                        LocalizedException le = e as LocalizedException;
                        if (le != null)
                        {
                            // MessageParams is always a non-null array, empty when the exception
                            // carries no parameters.
                            string[] messageParams = new string[0];
                            if (le.MessageParams != null && le.MessageParams.Length > 0)
                            {
                                messageParams = Array.ConvertAll(le.MessageParams, x => x.ToString());
                            }
                            result = new ModelError { Message = le.Message, MessageNumber = le.MessageNumber, MessageParams = messageParams };
                        }
                        else
                        {
                            result = new ModelError { Message = e.Message };
                        }
                    }
                }
                else
                {
                    Logger.GetLogger(this).Error("Model of DownloadCommand is null");
                    result = new ModelError { MessageNumber = (int)ModelError.ErrorEnum.CommandModelError, Message = "Model of DownloadCommand is null" };
                }
            }
            else
            {
                Logger.GetLogger(this).Error("DownloadCommand is null");
                result = new ModelError { MessageNumber = (int)ModelError.ErrorEnum.CommandCommandError, Message = "DownloadCommand is null" };
            }

            // Result is only null here when the command and model exist but nothing was produced,
            // for example when the existing target already matched its hash. The model itself is
            // returned in that case.
            if (result == null)
            {
                result = command.Model;
            }

            Logger.GetLogger(this).Debug("Download process terminated. result != null => " + (result != null));
            return result;
        }

        /// <summary>
        /// Do some pre-download logic
        /// </summary>
        /// <param name="model"></param>
        /// <param name="targetFile"></param>
        protected virtual void PrepareDownload(IModelTransfer model, FileInfo targetFile)
        {
            // Any existing target is removed first, so a failed download cannot leave the old file
            // looking current.
            if (targetFile.Exists)
            {
                targetFile.Delete();
            }

            // le path du fichier est déterminé ici en ajoutant le chemin du guid
            SetTemporaryDestinationPath(model);

            // The GUID path is itself the temporary file, so only its parent folder is created
            // here.
            FileInfo folderPath = new FileInfo(model.TargetPath);
            if (folderPath.Directory != null && !folderPath.Directory.Exists)
            {
                folderPath.Directory.Create();
            }
        }

        private void SetTemporaryDestinationPath(IModelTransfer model)
        {
            // With no target path, the agent's local folder is used.
            model.TargetPath = model.TargetPath ?? AgentService.AgentConfiguration.LocalFolderPath;
            // A trailing file name is replaced by the GUID. For example, "C:\dl\setup.exe" with
            // Name "setup.exe" becomes "C:\dl\<guid>".
            if (!string.IsNullOrEmpty(model.Name) && model.TargetPath.EndsWith(model.Name))
            {
                model.TargetPath = model.TargetPath.Remove(model.TargetPath.Length - model.Name.Length);
            }
            model.TargetPath = Path.Combine(model.TargetPath, model.ResourceGuid.ToString());
        }

        /// <summary>
        /// Rename the downloaded file to its final name
        /// </summary>
        /// <remarks>
        /// Some downloaders already set the file name (http).
        /// We can then use this method to initialize the name.
        /// </remarks>
        /// <param name="model"></param>
        protected virtual void RenameToFinalName(IModelTransfer model)
        {
            // This only fills a missing name. Backslashes are normalised so that either separator
            // works, e.g. "\\srv\share\a.msi" gives "a.msi". A slash at index 0 or at the end
            // yields no usable name.
            if (string.IsNullOrEmpty(model.Name) && !string.IsNullOrEmpty(model.Path))
            {
                string newPath = model.Path.Replace(Path.DirectorySeparatorChar, '/');
                int lastSlashIdx = newPath.LastIndexOf('/');
                if (lastSlashIdx > 0 && lastSlashIdx < newPath.Length)
                {
                    model.Name = newPath.Substring(lastSlashIdx + 1);
                }
            }
        }

        /// <summary>
        /// Moves the file.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="targetPath">The target path.</param>
        private void MoveFile(IModelTransfer model, string targetPath = null)
        {
            // With no name, the file stays at its temporary path and model.TargetPath is left
            // unchanged.
            if (!string.IsNullOrEmpty(model.Name))
            {
                Logger.GetLogger(this).Debug("Target path : {0}", targetPath);
                FileInfo currentFile = new FileInfo(model.TargetPath);
                Logger.GetLogger(this).Debug("Name : {0}\\{1}", currentFile.DirectoryName, model.Name);

                string fileName;

                // si tunnel de fichier : le model.TargetPath ne possèdant pas de nom de fichier valide, on force la valeur du fichier
                if (targetPath != null && model.RessourceId != 0 && model.Size > 0)
                {
                    fileName = targetPath;
                }
                else
                    fileName = Path.Combine(currentFile.DirectoryName, model.Name);

                Logger.GetLogger(this).Debug("Final name : {0}", fileName);
                Logger.GetLogger(this).Debug("Model Target path : {0}", model.TargetPath);

                // The resumable HTTP downloader assembles the file under LocalFolderPath with the
                // GUID name rather than at the prepared path, and this fallback finds it there.
                if (!File.Exists(model.TargetPath))//Dans le cas d'un installation de mise à jour (takeoff) le dépôt de la sauvergarde ne ssera pas présent sur le serveur websocket
                    model.TargetPath = Path.Combine(AgentService.AgentConfiguration.LocalFolderPath, currentFile.Name);

                Logger.GetLogger(this).Debug("New Model Target path : {0}", model.TargetPath);

                // If the file is found at neither place, nothing is moved, but model.TargetPath
                // still becomes the final name below.
                if (File.Exists(model.TargetPath))
                {
                    FileInfo finalFile = new FileInfo(fileName);
                    Logger.GetLogger(this).Debug("{0} directory exists : {1}", fileName, finalFile.Exists);
                    if (finalFile.Exists)
                    {
                        finalFile.Delete();
                    }
                    // A folder with the final name receives the file under its name, since
                    // File.Move and File.Copy fail when anything already occupies the destination.
                    DirectoryInfo finalDirectory = new DirectoryInfo(fileName);
                    Logger.GetLogger(this).Debug("{0} directory exists : {1}", fileName, finalDirectory.Exists);
                    if (finalDirectory.Exists)
                    {
                        fileName = Path.Combine(finalDirectory.FullName, model.Name);
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }

                    // For p2p the downloaded file is left at its source location and only copied.
                    // Every other protocol moves it.
                    if (model.Protocol == "p2p")
                    {
                        File.Copy(model.TargetPath, fileName);
                    }
                    else
                    {
                        File.Move(model.TargetPath, fileName);
                    }
                }
                Logger.GetLogger(this).Debug("Rename downloaded file to : {0}", fileName);
                model.TargetPath = fileName;
            }
        }

        protected virtual void DownloadEnded(IModelTransfer model)
        {

        }

        /// <summary>
        /// Downloads the file and write it in the targeted <see cref="FileInfo"/>
        /// </summary>
        /// <param name="stream">The stream to download the file.</param>
        /// <param name="file">The targeted <see cref="FileInfo"/>.</param>
        /// <param name="remoteThumbprint">The thumbprint of the file stream coming from the server.</param>
        /// <returns>The downloaded amount.</returns>
        protected long Download(Stream stream, FileInfo file, string remoteThumbprint)
        {
            var downloadedStream = DownloadProcess(stream, remoteThumbprint);

            // Append mode makes successive range chunks concatenate, so chunks must be written in
            // offset order.
            var fileMode = file.Exists ? FileMode.Append : FileMode.OpenOrCreate;
            using (var targetStream = file.Open(fileMode, FileAccess.Write))
            {
                // The chunk is fully buffered and hash-checked before the file is opened, so a
                // rejected chunk never reaches the file.
                downloadedStream.WriteTo(targetStream);
            }

            // This is the size of this chunk, not the file's total length.
            return downloadedStream.Length;
        }

        /// <summary>
        /// Downloads the file and returns the content of it
        /// </summary>
        /// <param name="stream">The stream to download the file.</param>
        /// <param name="remoteThumbprint">The thumbprint of the file stream coming from the server.</param>
        /// <returns>The content of the downloaded file</returns>
        protected byte[] Download(Stream stream, string remoteThumbprint)
        {
            var downloadedStream = DownloadProcess(stream, remoteThumbprint);
            return downloadedStream.ToArray();
        }

        private MemoryStream DownloadProcess(Stream stream, string remoteThumbprint)
        {
            // The configured limit is multiplied by 1024. For example, 500 gives 512,000 as the
            // throttle value.
            var maxSpeedByte = AgentService.AgentConfiguration.FileTransferDirectSpeedDownloadLimit
                               * BUFFER_SIZE;

            var downloadedStream = new System.IO.MemoryStream();
            using (var streamProtected = new Miletia.Common.IO.ThrottledStream(stream, maxSpeedByte))
            {
                int read;
                do
                {
                    byte[] buffer = new byte[BUFFER_SIZE];
                    read = streamProtected.Read(buffer, 0, BUFFER_SIZE);
                    if (read > 0)
                    {
                        downloadedStream.Write(buffer, 0, read);
                    }
                } while (read > 0);
            }

            Logger.GetLogger(this).Info("Downloaded chunk size: " + Miletia.Common.Utils.Utils.FormatSize(downloadedStream.Length));

            // Each chunk is checked on its own. A mismatch throws, and the resumable caller counts
            // that as a failed block and retries it.
            if (!string.IsNullOrWhiteSpace(remoteThumbprint))
            {
                var localThumbprint = Miletia.Common.Utils.Utils.GetThumbprint(downloadedStream, HashAlgorithmType.SHA256);
                // This is an exact, case-sensitive comparison, so the server's thumbprint must use
                // the same hex casing that GetThumbprint produces.
                if (localThumbprint != remoteThumbprint)
                {
                    throw new Exception("The thumbprint of the downloaded chunk does not match with the remote thumbprint!");
                }
                Logger.GetLogger(this).Info("The downloaded chunk is valid !");
            }
            else
            {
                Logger.GetLogger(this).Info("No remote thumbprint to validate the downloaded chunk.");
            }

            downloadedStream.Seek(0, SeekOrigin.Begin);

            return downloadedStream;
        }

        /// <summary>
        /// Downloads the input stream.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        protected abstract IModel DownloadFile(DownloadCommand command);

    }
}
