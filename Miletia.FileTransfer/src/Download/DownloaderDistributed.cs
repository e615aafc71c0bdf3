/*
 * Downloads a file for "dist" URLs through the shared DistributedEngine, and falls back to an
 * HTTP-style download when distributed mode is off or the file cannot be registered. DownloadFile
 * hands the engine a descriptor path, the manager base URL from GetUrlManager, the local folder
 * and a completion callback. The callback moves the finished file to the model's TargetPath
 * through RenameFile, then either sets the result or clears the success flag. The calling thread
 * polls those captured locals every two seconds, and the engine is stopped in finally whenever
 * distributed mode is enabled. PrepareDownload runs first and rewrites the scheme with
 * ChangeScheme.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;
using Miletia.FileTransfer.Distributed;
using Miletia.Toolkit.Logging;

namespace Miletia.FileTransfer.Download
{
    public class DownloaderDistributed : Downloader
    {
        #region Properties

        public override IEnumerable<string> Protocols { get; } = new List<string> {"dist"};

        #endregion

        #region Constructors

        public DownloaderDistributed(IExecutor executor, IAdapterCommon adapterCommon) : base(executor)
        {
        }

        #endregion

        #region Methods

        protected override IModel DownloadFile(DownloadCommand command)
        {
            // result, addedSuccessful and error are captured by the completion callback, which
            // writes them when the engine reports completion while DownloadFile polls them below.
            IModel result = null;
            bool addedSuccessful = false;
            Exception error = null;

            // A null model skips all work and returns null, since error also stays null.
            if (command.Model != null)
            {
                var model = command.Model;

                DistributedEngine distributedEngine = null;

                try
                {
                    // Taken before the mode check so the finally block can stop the engine
                    // whenever distributed mode is enabled.
                    distributedEngine = DistributedEngine.Instance;

                    if (AgentService.AgentConfiguration.FileTransferDistributedEnabled)
                    {
                        var logger = Logger.GetLogger(this, "MiletiaLogger");

                        logger.Info("Download file with distributed mode");

                        if (!distributedEngine.Started)
                        {
                            logger.Debug("Distributed engine not started, start it.");
                        }

                        var filenameArray = model.Path.Split('/');
                        var targetFileName = filenameArray[filenameArray.Length - 1];
                        var torrentFile = Path.Combine(DistributedEngine.DownloadPath, targetFileName) + ".dfm";
                        // A malformed path makes the Uri constructor throw, and the catch below
                        // turns that into a ModelError.
                        var torrentUrl = new Uri(command.Model.Path);

                        logger.Debug("Add torrent file to download : {0}", model.Path);
                        var urlManager = GetUrlManager();

                        // A false return sends the command to SwitchToHttpDownloader below and
                        // skips the wait loop.
                        addedSuccessful = distributedEngine.AddDistributedFile(
                            urlManager,
                            torrentFile,
                            AgentService.AgentConfiguration.LocalFolderPath,
                            delegate (string filename)
                            {
                                logger.Debug("Distributed download has finised.");

                                // A missing or empty file name from the engine clears
                                // addedSuccessful, which ends the wait loop with a null result.
                                if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                                {
                                    logger.Debug("Download was finished successfuly");

                                    logger.Debug("Next step move file to his final destination");
                                    // A failed move leaves error set; result is still assigned so
                                    // the loop exits, and the error check after the try replaces
                                    // it with a ModelError.
                                    RenameFile(model, filename, out error);
                                    result = model;
                                }
                                else
                                {
                                    addedSuccessful = false;
                                }
                            },
                            torrentUrl
                        );
                    }

                    Logger.GetLogger(this, "MiletiaLogger").Debug("Error while downloading distributed file", error);

                    // Also reached when distributed mode is disabled, because addedSuccessful then
                    // keeps its initial false.
                    if (!addedSuccessful)
                    {
                        Logger.GetLogger(this, "MiletiaLogger").Info("Can't download in distributed mode, use http downloader");

                        result = SwitchToHttpDownloader(command);
                    }

                    // Exits once the callback sets result or clears addedSuccessful; no timeout is
                    // applied, so the thread waits here until the engine calls back.
                    while (result == null && addedSuccessful)
                    {
                        Thread.Sleep(2000);
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger(this, "MiletiaLogger").Error("Error while downloading distributed file", err);
                    // The exception becomes the returned ModelError unless a rename error, checked
                    // after this block, replaces it.
                    result = new ModelError {Message = err.Message};
                }
                finally
                {
                    if (distributedEngine != null && AgentService.AgentConfiguration.FileTransferDistributedEnabled)
                    {
                        distributedEngine.Stop();
                    }
                }
            }

            if (error != null)
            {
                result = new ModelError {Message = error.Message};
            }

            return result;
        }

        private string GetUrlManager()
        {
            var url = AgentService.AgentConfiguration.ManagerHandlerUrl.ToString().Replace("/" + AgentService.AgentConfiguration.ManagerHandlerPath, "");

            var length = url.Length;
            if (url.EndsWith("/"))
            {
                url = url.Remove(length - 1, 1);
            }

            // Add port
            url = AgentService.AgentConfiguration.ManagerHandlerUrl.IsDefaultPort
                ? $"{url}:{AgentService.AgentConfiguration.ManagerHandlerUrl.Port}/"
                : $"{url}/";
            return url;
        }

        /// <summary>
        /// Left empty: the distributed download places the file through RenameFile instead.
        /// </summary>
        protected override void RenameToFinalName(IModelTransfer model)
        {
        }

        /// <summary>
        /// Moves the finished file to model.TargetPath. File.Move also fails when a file already
        /// exists there; any failure is returned through error and the downloaded file is deleted.
        /// </summary>
        private void RenameFile(IModelTransfer model, string downloadedFile, out Exception error)
        {
            error = null;
            try
            {
                var logger = Logger.GetLogger(this, "MiletiaLogger");
                logger.Debug("Move downloaded file to temporary target path : " + model.TargetPath);

                File.Move(downloadedFile, model.TargetPath);
            }
            catch(Exception err)
            {
                error = err;
                var logger = Logger.GetLogger(this, "MiletiaLogger");
                logger.Error("Error while renaming file", err);

                if (File.Exists(downloadedFile))
                {
                    File.Delete(downloadedFile);
                }
            }
        }

        protected override void DownloadEnded(IModelTransfer model)
        {
            var logger = Logger.GetLogger(this, "MiletiaLogger");
            logger.Info("Download ended");
        }

        /// <summary>
        /// Rewrites the dist scheme before the base preparation runs; when the target file already
        /// exists, the engine's torrent for this model is stopped first.
        /// </summary>
        protected override void PrepareDownload(IModelTransfer model, FileInfo targetFile)
        {
            model.Path = ChangeScheme(model.Path);

            if (targetFile.Exists)
            {
                DistributedEngine.Instance.StopTorrent(model);
            }

            base.PrepareDownload(model, targetFile);
        }

        private IModel SwitchToHttpDownloader(DownloadCommand command)
        {
            // Remove multiple folder and only keep target folder 
            command.Model.TargetPath = command.Model.TargetPath.Remove(command.Model.TargetPath.LastIndexOf(@"\", StringComparison.Ordinal) + 1);

            command.Model.Path = ChangeScheme(command.Model.Path);

            // Re-executes the same command through AgentService with the rewritten scheme and
            // returns its response value as this download's result.
            return AgentService.ExecuteCommand(command).ResponseValue;
        }

        private string ChangeScheme(string url)
        {
            var http = AgentService.AgentConfiguration.ManagerHandlerUrl.Scheme;
            return url.Replace("dist://", http + "://");
        }

        #endregion
    }
}
