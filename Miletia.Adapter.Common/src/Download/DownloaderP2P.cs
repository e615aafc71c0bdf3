/*
 * Downloads a file in chunks, asking peer agents through P2PEngine for each chunk first and
 * falling back to a ranged HTTP request to the manager. Chunks are picked in random order and
 * written at their offsets into a preallocated temporary file in the agent's local folder. Each
 * written chunk is marked in the chunk history. The finished temporary file's SHA-256 thumbprint
 * is compared with the model's Hash: a mismatch resets the history and restarts the whole
 * download, and a match stores transfer statistics in the model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.P2P;
using Miletia.Common.Utils;
using System.Net;
using Miletia.Common.Plugin;

namespace Miletia.Adapter.Common.Download
{
    public class DownloaderP2P : Downloader
    {
        #region params

        private const int BUFFER_SIZE = 1024;

        /// <summary>
        /// p2p is the only scheme this downloader declares.
        /// </summary>
        public override IEnumerable<string> Protocols { get; } = new List<string> { "p2p" };

        #endregion

        #region constructor

        public DownloaderP2P(IExecutor executor) : base(executor)
        {
        }

        #endregion

        #region methods

        protected override IModel DownloadFile(DownloadCommand command)
        {
            IModel model = null;

            model = DownloadP2P(command.Model);

            return model;
        }

        /// <summary>
        /// cptTry counts restarts after checksum mismatches and is passed along each recursive
        /// call.
        /// </summary>
        private IModel DownloadP2P(IModelTransfer model, int cptTry = 0)
        {

            IModel downloadedModel = null;
            // Without an expected hash the result could not be verified, so nothing is downloaded.
            if (string.IsNullOrWhiteSpace(model.Hash))
            {
                downloadedModel = new ModelError { Message = "Download cancel because file doesn't have a hash" };
                return downloadedModel;
            }

            long totalDlFromAgents = 0;
            long totalDlFromManager = 0;
            // Each chunk is 1,024,000 bytes, except possibly the last.
            int chunkSize = 1024000; //1Mo par défaut

            // Only the file name of the target path is used, both for the temporary file and as
            // the prefix of chunk history keys.
            string file = new FileInfo(model.TargetPath).Name;
            var sw = new Stopwatch();

            sw.Start();

            P2PEngine.ResetChunkHistory(file);

            // The temporary file sits in the agent's local folder, not at TargetPath.
            var fileInfoTemp = new FileInfo(Path.Combine(AgentService.AgentConfiguration.LocalFolderPath, file)); // specific agent.tmp file

            try
            {
                // A failed delete is only logged. The FileMode.Create open below still truncates
                // an existing file, or throws if the file stays locked.
                if (fileInfoTemp.Exists)
                {
                    fileInfoTemp.Delete();
                }
            }
            catch (Exception)
            {
                Logger.GetLogger(this).Warn("Try to delete file " + fileInfoTemp.FullName + " but it's locked");
            }

            using (var tempFileStream = new FileStream(fileInfoTemp.FullName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Preallocating the file to model.Size lets chunks be written at any offset in any
                // order.
                tempFileStream.SetLength(model.Size);
            }

            List<Tuple<long, long>> chunkArray = CreateChunkArray(model, chunkSize);
            // A WebException from the manager, a missing temporary file or too many fruitless
            // passes throws out of this call, and so out of DownloadFile, without reaching the
            // checksum check.
            ProcessDownloadP2P(model, chunkArray, fileInfoTemp, file, ref totalDlFromAgents, ref totalDlFromManager);
            sw.Stop();
            Logger.GetLogger(this).Info("--- DOWNLOAD COMPLETE ---");
            Logger.GetLogger(this).Info("Download from other agents: " + Miletia.Common.Utils.Utils.FormatSize(totalDlFromAgents));
            Logger.GetLogger(this).Info("Download from manager: " + Miletia.Common.Utils.Utils.FormatSize(totalDlFromManager));
            Logger.GetLogger(this).Info(string.Format("Elapsed time: {0:hh\\:mm\\:ss\\.fff}", sw.Elapsed));
            Logger.GetLogger(this).Info(string.Format("Number of reattempt: {0}", cptTry));

            // FileInfo caches file attributes, so it is refreshed before the written content is
            // hashed.
            fileInfoTemp.Refresh();
            var hashcode = Miletia.Common.Utils.Utils.GetThumbprint(fileInfoTemp, HashAlgorithmType.SHA256);

            if (model.Hash != hashcode)
            {
                Logger.GetLogger(this).Info("X- Checksum invalid, expected : " + model.Hash + " but was " + hashcode);
                P2PEngine.ResetChunkHistory(file);

                // Passes run with cptTry 0, 1, 2 and 3, and a mismatch on the pass with cptTry 3
                // returns the error below, so there are at most four full downloads.
                if (cptTry < 3)
                {
                    cptTry++;
                    return DownloadP2P(model, cptTry);
                }

                return new ModelError { Message = "Download failed 3 times, do not attempt again." };
            }
            else
            {
                // On success the same model is returned, with MessageNumber 1 and one parameter
                // holding the agent and manager byte totals, elapsed time and retry count on
                // separate lines. These figures cover only the last pass, since each recursive
                // call starts its own counters and stopwatch.
                model.MessageNumber = 1;
                model.MessageParams = new string[] { string.Format("Download from other agents: {0}{1}"
                                                                  + "Download from manager: {2}{3}"
                                                                  + "Elapsed time: {4:hh\\:mm\\:ss\\.fff}{5}"
                                                                  + "Number of reattempt: {6}",
                                                    Miletia.Common.Utils.Utils.FormatSize(totalDlFromAgents), Environment.NewLine,
                                                    Miletia.Common.Utils.Utils.FormatSize(totalDlFromManager), Environment.NewLine,
                                                    sw.Elapsed, Environment.NewLine, cptTry) };
                Logger.GetLogger(this).Info("-- Checksum valid !");
            }

            return model;
        }

        /// <summary>
        /// Empties chunkArray as chunks get written, adding each chunk's length to the agent total
        /// or the manager total according to where it came from.
        /// </summary>
        private void ProcessDownloadP2P(IModelTransfer model, List<Tuple<long, long>> chunkArray, FileInfo fileInfoTemp, string file, ref long totalDlFromAgents, ref long totalDlFromManager)
        {
            var rng = new Random();

            Logger.GetLogger(this).Info("Begin get chunks");

            // The loop continues until every chunk is written. A chunk that neither agents nor the
            // manager return is picked again, until too many attempts in a row fail.
            var failures = 0;
            while (chunkArray.Count > 0)
            {
                Logger.GetLogger(this).Info(string.Format("Remaining chunks to get: {0}", chunkArray.Count));
                var remaining = chunkArray.Count;
                // The random index points into the shrinking list and is also the number logged,
                // so the same logged number can name different chunks in different iterations.
                var randomNextChunkArray = rng.Next(chunkArray.Count);
                var chunk = chunkArray[randomNextChunkArray];
                Logger.GetLogger(this).Debug(string.Format("get chunk n°: {0}", randomNextChunkArray));

                var data = GetChunk(model, chunk.Item1, chunk.Item2, out var dlFromAgents);
                if (data != null)
                {
                    if(dlFromAgents)
                    {
                        totalDlFromAgents += data.Length;
                    } else
                    {
                        totalDlFromManager += data.Length;
                    }

                    Logger.GetLogger(this).Debug(string.Format("Write chunk data to file, chunk size = {0}", data.Length));

                    try
                    {

                        using (var fileStreamTemp = new FileStream(fileInfoTemp.FullName, FileMode.Open, FileAccess.Write, FileShare.None))
                        {
                            // Item1 is the chunk's byte offset in the file.
                            fileStreamTemp.Seek(chunk.Item1, SeekOrigin.Begin);
                            fileStreamTemp.Write(data, 0, data.Length);
                            fileStreamTemp.Flush();

                            fileStreamTemp.Close();
                        }

                        chunkArray.RemoveAt(randomNextChunkArray);
                        // The key is the file name followed by the start and end offsets as text.
                        // For "a.bin" and chunk (0, 1024000) it is "a.bin01024000", the same key
                        // form Request uses when it records a chunk fetched from the manager.
                        P2PEngine.Instance?.SetChunkHistoryStatus(file.Trim() + chunk.Item1 + (chunk.Item1 + chunk.Item2), true);
                    }
                    catch (FileNotFoundException)
                    {
                        // A vanished temporary file ends the whole download rather than counting
                        // as a failed pass.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Other write errors leave the chunk in the list, so it can be picked
                        // again.
                        Logger.GetLogger(this).Warn("Failed to write chunk to file", e);
                    }
                }

                // Any written chunk resets the counter. A fourth pass in a row with no chunk
                // written aborts the download with a DownloadFailure LocalizedException.
                if (chunkArray.Count < remaining)
                {
                    failures = 0;
                }
                else if (++failures > 3)
                {
                    throw new LocalizedException((int)LocalizedExceptionEnum.DownloadFailure, new object[] { model.Name });
                }
            }
        }

        /// <summary>
        /// Splits model.Size into consecutive (offset, length) pairs. For 2,500,000 bytes and
        /// chunks of 1,024,000 this gives (0, 1024000), (1024000, 1024000) and (2048000, 452000). A
        /// size of 0 gives an empty list, so no chunk is fetched.
        /// </summary>
        private List<Tuple<long, long>> CreateChunkArray(IModelTransfer model, int chunkSize)
        {
            var chunkArray = new List<Tuple<long, long>>();
            var totalSize = model.Size;
            long offset = 0;

            while (offset < totalSize)
            {
                var size = Math.Min(chunkSize, totalSize - offset);
                chunkArray.Add(new Tuple<long, long>(offset, size));
                offset += size;
            }

            return chunkArray;
        }

        /// <summary>
        /// dlFromAgents tells the caller which source's total the chunk counts towards.
        /// </summary>
        private byte[] GetChunk(IModelTransfer model, long offset, long length, out bool dlFromAgents)
        {
            Logger.GetLogger(this).Debug("Before asking chunk at the other agents");
            // The range is passed as start and end offsets, not start and length. If P2PEngine has
            // no instance the result is null and the manager is asked instead.
            byte[] data = P2PEngine.Instance?.RequestAgents(model, offset, offset + length);

            if (data == null)
            {
                Logger.GetLogger(this).Info("Get chunk by broadcast failed, let's get this chunk by the manager");
                data = Request(model, offset, offset + length);
                dlFromAgents = false;
            } else
            {
                dlFromAgents = true;
            }

            return data;
        }

        /// <summary>
        /// Fetches the range from offsetStart to offsetEnd of model.Path from the manager through
        /// the configured proxy and returns what Download produced from the response stream.
        /// </summary>
        private byte[] Request(IModelTransfer model, long offsetStart, long offsetEnd)
        {
            byte[] data = null;

            try
            {
                var proxy = NetworkTools.GetWebProxy(AgentService.AgentConfiguration);

                HttpWebRequest request = NetworkTools.CreateWebRequest(model.Path, proxy);

                RequestUtility.AddRange(request, offsetStart, offsetEnd);

                using (var response = request.GetResponse())
                {
                    // The thumbprint header is handed to Download together with the stream, and is
                    // stored in the chunk history entry.
                    var checksum = response.Headers["X-Download-WP-Thumbprint"];

                    using (var stream = response.GetResponseStream())
                    {
                        data = this.Download(stream, checksum);

                        if (data != null)
                        {
                            var file = new FileInfo(model.TargetPath).Name;

                            // Records the chunk as fetched but not yet written. ProcessDownloadP2P
                            // sets its status under the same key once the chunk is in the
                            // temporary file.
                            P2PEngine.Instance?.SetChunkHistory(file.Trim() + offsetStart + offsetEnd,
                                                                new ChunkState { Writed = false, Checksum = checksum.Trim() });
                        }
                    }
                }
            }
            catch (WebException webException)
            {
                Logger.GetLogger(this).Error(webException.Message);
                // A WebException becomes a DownloadFailure LocalizedException, which aborts the
                // whole download instead of retrying the chunk.
                throw new LocalizedException((int)LocalizedExceptionEnum.DownloadFailure, new object[] { model.Name });
            }
            catch (Exception e)
            {
                // Other errors are only logged and data is returned as it stood, which is null if
                // the error came before Download returned; a null result counts as a pass without
                // progress in ProcessDownloadP2P.
                Logger.GetLogger(this).Error(e);
            }

            return data;
        }

        #endregion
    }
}
