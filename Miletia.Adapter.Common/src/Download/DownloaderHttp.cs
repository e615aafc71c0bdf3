/*
 * Downloads HTTP and HTTPS resources for the base Downloader, which calls DownloadFile between
 * PrepareDownload and RenameToFinalName. Requests to the local download handler, or models with a
 * zero RessourceId, are fetched in one WebClient call with an optional SHA256 check. Other
 * downloads are fetched in ranged blocks appended to a temporary file, each block checked against
 * a thumbprint header and retried after growing pauses. Each response stores its
 * Content-Disposition header on the instance, and RenameToFinalName later reads it to name the
 * file, falling back to the model name and then to the URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.IO;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Utils = Miletia.Common.Utils;

namespace Miletia.Adapter.Common.Download
{
    /// <summary>
    /// Downloader for Http and Https Protocols
    /// </summary>
    [Serializable]
    public class DownloaderHttp : Downloader
    {
        /// <summary>
        /// Suffix of the partial file that DownloadResumable fills block by block and renames only
        /// after the last block arrives.
        /// </summary>
        private const string TEMPORARY_EXTENSION = ".wpt";

        /// <summary>
        /// Download buffer size must be a multiple of 1024.
        /// </summary>
        private const int BUFFER_SIZE = 1024;

        /// <summary>
        /// The pitch size for a resumable download block.
        /// </summary>
        private const int PITCH = 1024 * 1000; // 1 Mo = Dimension by file block

        /// <summary>
        /// Gets the protocols supported by the downloader.
        /// </summary>
        public override IEnumerable<string> Protocols
        {
            get { return protocols; }
        }
        private readonly IEnumerable<string> protocols = new List<string> { "http", "https" };

        /// <summary>
        /// Holds the header of the latest response seen by DownloadSimple or Request. Because it
        /// lives on the instance, RenameToFinalName must follow the download it belongs to on the
        /// same downloader. A failed simple download leaves the previous value in place.
        /// </summary>
        private string contentDispositionHeader;

        /// <summary>
        /// Initializes a new instance of the <see cref="DownloaderHttp" /> class.
        /// </summary>
        /// <param name="executor">The executor.</param>
        public DownloaderHttp(IExecutor executor) : base(executor) { }

        /// <summary>
        /// Downloads the file.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        protected override IModel DownloadFile(DownloadCommand command)
        {
            try
            {
                // The local handler (or an agent flagged as the local server) and models without a
                // resource id take the single-request path. Everything else uses ranged requests.
                if (IsLocalServer(command.Model) || command.Model.RessourceId == 0)
                {
                    return DownloadSimple(command.Model);
                }
                else
                {
                    return DownloadResumable(command.Model);
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse webResponse && webResponse.StatusCode == HttpStatusCode.NotFound)
            {
                // Only Request lets a 404 escape, so this branch serves the resumable path.
                // DownloadSimple turns its own WebException into a ModelError with number 1
                // instead.
                ModelError errorModel = new ModelError();
                errorModel.MessageNumber = 0x102003;
                errorModel.MessageParams = new string[] { command.Model.Name };
                return errorModel;
            }
        }

        /// <summary>
        /// Determines whether the model's path is served by the local server.
        /// </summary>
        /// <param name="model">The transfer model, whose Path is checked.</param>
        /// <returns></returns>
        private bool IsLocalServer(IModelTransfer model)
        {
            bool result = false;
            try
            {
                // A null or invalid path throws here and leaves the result false. If AgentInfo is
                // null, the second check throws only after the first was computed, and the catch
                // keeps the first check's value.
                Uri uri = new Uri(model.Path);
                result = (uri.Host == @"127.0.0.1" || uri.Host == "localhost") && uri.PathAndQuery.ToLower().StartsWith("/handler.ashx/download");
                result = result || AgentService.AgentInfo.IsLocalServer;
            }
            catch
            { }
            return result;
        }

        /// <summary>
        /// Downloads the file with a classic webclient (using http protocol).
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private IModel DownloadSimple(IModelTransfer model)
        {
            Logger.GetLogger(this).Info("Download file '{0}' to '{1}'", model.Path, model.TargetPath);

            IModel result;

            FileInfo currentFile = new FileInfo(model.TargetPath);
            if (currentFile.Exists) currentFile.Delete();

            using (WebClient webClient = new WebClient())
            {
                var path = model.Path;

                // The parameter is added only when the agent reports the write-filter state and
                // the URL already has a query. For example, "…/download?id=5" becomes
                // "…/download?id=5&hf=true", while a URL without "?" is sent unchanged.
                if (AgentService.AgentInfo != null && AgentService.AgentInfo.WriteFilterState && path.Contains("?"))
                {
                    path = $"{path}&hf=true";
                }
                try
                {
                    Logger.GetLogger(this).Debug("Path before downloadfile : {0}", path);
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    webClient.DownloadFile(new Uri(path), model.TargetPath);
                    stopwatch.Stop();
                    FileInfo targetFile = new FileInfo(model.TargetPath);
                    var size = Miletia.Common.Utils.Utils.FormatSize(targetFile.Length);
                    var speed = Miletia.Common.Utils.Utils.FormatSpeed(targetFile.Length, stopwatch.Elapsed.TotalSeconds);
                    Logger.GetLogger(this).Info("{0} successfully downloaded in {1:F3} seconds ({2})", size, stopwatch.Elapsed.TotalSeconds, speed);

                    // Integrity check
                    if (!string.IsNullOrWhiteSpace(model.Hash))
                    {
                        var computedHash = Miletia.Common.Utils.Utils.GetThumbprint(targetFile, HashAlgorithmType.SHA256);
                        // Hashes are compared ignoring case. On a mismatch the file is deleted (a
                        // failed delete only logs a warning), and the error carries the name, the
                        // computed hash and the expected hash as parameters.
                        if (!string.Equals(computedHash, model.Hash, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.GetLogger(this).Error($"The integrity check failed for the file: {targetFile.Name}. Downloaded file SHA256: {computedHash}. Expected SHA256: {model.Hash}");
                            try { targetFile.Delete(); } catch { Logger.GetLogger(this).Warn("Error while deleting the downloaded file after hash mismatch."); }
                            return new ModelError { MessageNumber = 0x302004, MessageParams = new string[] { model.Name, computedHash, model.Hash } };
                        }
                        else
                        {
                            Logger.GetLogger(this).Info("Hash verification succeeded for downloaded file.");
                        }
                    }
                    // Read only after the download and the hash check succeed, so the header is
                    // kept only for a file that is accepted.
                    contentDispositionHeader = webClient.ResponseHeaders["Content-Disposition"];
                    result = model;
                }
                catch (WebException exception)
                {
                    Logger.GetLogger(this).Warn("Error during download file (Http)");
                    result = new ModelError { Message = exception.Message, MessageNumber = 1, MessageParams = new string[] { exception.Message } };
                }
                catch (Exception exception)
                {
                    Logger.GetLogger(this).Warn("Error during download file (Http)");
                    result = new ModelError { Message = exception.Message };
                }
            }
            return result;
        }

        /// <summary>
        /// Downloads the file in a resumable way (Http only)
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private IModel DownloadResumable(IModelTransfer model)
        {
            IModel result = null;

            // After the base PrepareDownload, TargetPath ends with the resource GUID, so both
            // files are named after it inside the agent's local folder. MoveFile in the base class
            // falls back to that folder when TargetPath holds no file.
            var fileName = new FileInfo(model.TargetPath).Name;
            var targetedFile = new FileInfo(Path.Combine(AgentService.AgentConfiguration.LocalFolderPath, fileName));
            var tempFile = new FileInfo(Path.Combine(AgentService.AgentConfiguration.LocalFolderPath, fileName + TEMPORARY_EXTENSION));

            // Download appends when the file exists, so a stale partial file must be removed first
            // or its bytes would precede the new ones.
            if (tempFile.Exists)
            {
                tempFile.Delete();
            }

            // Both offsets start at zero. The first response's Content-Range supplies
            // totalFileLength, and until then the loop condition keeps the loop running.
            long offsetStart = 0;
            long offsetEnd = 0;
            long? totalFileLength = null;
            long totalBytesDownloaded = 0;

            var proxy = NetworkTools.GetWebProxy(AgentService.AgentConfiguration);

            int failedLoopCount = 0;
            while (!totalFileLength.HasValue || totalBytesDownloaded < totalFileLength)
            {
                /* Dowload block by block */
                var bytesDownloaded = this.Request(model.Path, tempFile, offsetStart, offsetEnd, ref totalFileLength, proxy);

                if (bytesDownloaded > 0)
                {
                    totalBytesDownloaded += bytesDownloaded;

                    /* Update file refs */
                    tempFile.Refresh();
                    // The next range starts at the bytes already on disk and spans PITCH more,
                    // clipped to the last byte. With a total of 1,500,000 and 1,024,000 bytes
                    // written, the end would be 2,048,000, so it is clipped to 1,499,999.
                    offsetStart = tempFile.Length;
                    offsetEnd = offsetStart + PITCH;

                    /* Max block Not overpass File Length */
                    if (totalFileLength.HasValue && offsetEnd >= totalFileLength) offsetEnd = totalFileLength.Value - 1;

                    /* Reset fail counter */
                    failedLoopCount = 0;
                }
                else if (bytesDownloaded == -1)
                {
                    /* In case of failure, get current file refs and wait for periodic time before re-downloading */
                    failedLoopCount++;
                    // Offsets stay unchanged, so the same block is requested again. Pauses grow as
                    // 10, 20, … 100 seconds, and the eleventh consecutive failure gives up after
                    // 550 seconds of waiting.
                    if (failedLoopCount > 10)
                    {
                        result = new ModelError { Message = "Download failed to get the same block 10 times" };
                        Logger.GetLogger(this).Error("Download failed to get the same block 10 times");
                        break;
                    }

                    // Wait for
                    Logger.GetLogger(this).Warn(string.Format("Failed to get the block {0}-{1}, wait {2} seconds before re-downloading it", offsetStart, offsetEnd, failedLoopCount * 10));
                    System.Threading.Thread.Sleep(failedLoopCount * 10 * 1000);

                    /* Ask for reburst */
                    continue;
                }

                /* Early End */
                if (bytesDownloaded == 0 || totalBytesDownloaded == totalFileLength)
                {
                    // An empty block also counts as completion, so a response with no body ends
                    // the loop with the model as the result.
                    result = model;
                    break;
                }
            }
            if (result is ModelError)
            {
                tempFile.Delete();
                Logger.GetLogger(this).Error("DownloadResumable failed");
            }
            else
            {
                try
                {
                    // If the delete throws, the finally still runs but finds the old file. The
                    // partial file then keeps its temporary name, and the exception reaches the
                    // base Do, which turns it into a ModelError.
                    if (targetedFile.Exists) targetedFile.Delete();
                }
                finally
                {
                    targetedFile.Refresh();
                    if (!targetedFile.Exists) tempFile.MoveTo(targetedFile.FullName);
                }
            }

            return result;
        }

        /// <summary>
        /// Asks the server for a file blockwhile keeping the
        /// http context.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="tempFile"></param>
        /// <param name="offsetStart"></param>
        /// <param name="offsetEnd"></param>
        /// <param name="totalFileLength"></param>
        /// <param name="proxy"></param>
        /// <returns></returns>
        private long Request(string url, FileInfo tempFile, long offsetStart, long offsetEnd, ref long? totalFileLength, WebProxy proxy)
        {
            long result;
            try
            {
                HttpWebRequest webRequest = NetworkTools.CreateWebRequest(url, proxy);
                RequestUtility.AddRange(webRequest, offsetStart, offsetEnd);

                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    // Download receives this header and throws when the block's SHA256 differs.
                    // The catch below turns that into -1, so the block is retried.
                    var remoteThumbprint = webResponse.Headers["X-Download-WP-Thumbprint"];
                    contentDispositionHeader = webResponse.Headers["Content-Disposition"];
                    if (totalFileLength == null)
                    {
                        // get total file length from the header response
                        string[] ranges = webResponse.Headers[HttpResponseHeader.ContentRange].Substring("bytes".Length + 1).Split('-');
                        var dimension = ranges[1].Split('/');
                        totalFileLength = long.Parse(dimension[1]);
                    }
                    using (Stream downloadStream = webResponse.GetResponseStream())
                    {
                        // Yields the number of bytes the block added to the temporary file; zero
                        // ends the loop as a completed download.
                        result = this.Download(downloadStream, tempFile, remoteThumbprint);
                    }

                    /* Refresh the tempFile properties (just in case) */
                    tempFile.Refresh();
                }
            }
            catch (Exception e)
            {
                if (e is WebException webEx && webEx.Response is HttpWebResponse httpWebResponse && httpWebResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    // A 404 is rethrown so DownloadFile can answer with its not-found error; every
                    // other failure becomes -1.
                    throw;
                }
                Logger.GetLogger(this).Error(e);
                result = -1; //Error while downloading block so return -1
            }
            return result;
        }

        /// <summary>
        /// Extract filename from Content-Disposition header
        /// </summary>
        /// <param name="contentDisposition"></param>
        /// <returns></returns>
        private string ExtractFileName(string contentDisposition)
        {
            if (string.IsNullOrWhiteSpace(contentDisposition)) return null;
            // The structured parse comes first and prefers the extended filename* value over
            // filename. The regexes below handle headers the parser rejects or finds nameless; for
            // example, "filename*=UTF-8''my%20file.zip" yields "my file.zip".
            if (ContentDispositionHeaderValue.TryParse(contentDisposition, out var parsed))
            {
                if (!string.IsNullOrWhiteSpace(parsed.FileNameStar))
                    return GetLastSegment(Uri.UnescapeDataString(parsed.FileNameStar));
                if (!string.IsNullOrWhiteSpace(parsed.FileName))
                    return GetLastSegment(Uri.UnescapeDataString(parsed.FileName.Trim('"')));
            }
            Match match = Miletia.Common.Utils.Utils.MatchRegex(contentDisposition, "filename\\*=(?:UTF-8'')?\"?([^;\"]+)\"?", RegexOptions.IgnoreCase);
            if (match != null && match.Success)
            {
                return GetLastSegment(Uri.UnescapeDataString(match.Groups[1].Value));
            }
            match = Miletia.Common.Utils.Utils.MatchRegex(contentDisposition, "filename=\"?([^;\"]+)\"?", RegexOptions.IgnoreCase);
            if (match == null || !match.Success) return null;
            return GetLastSegment(Uri.UnescapeDataString(match.Groups[1].Value));
        }

        /// <summary>
        /// Keeps only the last segment of a name so that it stays a plain file name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns>The file name, or null if none remains.</returns>
        private static string GetLastSegment(string name)
        {
            if (name == null) return null;
            // Everything up to the last slash, backslash or colon is dropped, so "dir/sub/a.txt"
            // gives "a.txt" and "C:report.pdf" gives "report.pdf". A remainder made only of dots
            // and spaces, such as "..", yields null; otherwise the untrimmed remainder is
            // returned.
            int idx = name.LastIndexOfAny(new[] { '/', '\\', ':' });
            string fileName = idx >= 0 ? name.Substring(idx + 1) : name;
            return fileName.Trim().Trim('.').Trim().Length == 0 ? null : fileName;
        }

        /// <summary>
        /// Rename the downloaded file to its final name
        /// </summary>
        /// <param name="model"></param>
        protected override void RenameToFinalName(IModelTransfer model)
        {
            Logger.GetLogger(this).Debug("Rename downloaded file");
            //if Content-Disposition exist use it as name else use url to find name
            if (!string.IsNullOrEmpty(contentDispositionHeader))
            {
                // A usable header name replaces any name the model already has. Only when none is
                // found does an existing model.Name survive, and the URL is consulted last.
                var fileNameFromHeader = ExtractFileName(contentDispositionHeader);
                if (fileNameFromHeader != null)
                {
                    model.Name = fileNameFromHeader;
                    Logger.GetLogger(this).Info("File name found in Content-Disposition header: " + fileNameFromHeader);
                    return;
                }
            }
            if (!string.IsNullOrEmpty(model.Name))
                return;

            //try to find filename from url
            Logger.GetLogger(this).Debug("Content-Disposition header does not contain a valid filename, try to get it from url");
            var fileName = GetFilenameFromUrl(model.Path);
            if (fileName != null && !string.IsNullOrWhiteSpace(fileName))
            {
                model.Name = fileName;
                Logger.GetLogger(this).Info("File name found from URL path: " + fileName);
            }
            Logger.GetLogger(this).Debug("Unable to find a new name for downloaded file");
        }

        private string GetFilenameFromUrl(string url)
        {
            try
            {
                var uri = new Uri(url);
                string fileName = System.IO.Path.GetFileName(uri.LocalPath);

                fileName = Uri.UnescapeDataString(fileName);
                int queryIndex = fileName.IndexOf('?');
                if (queryIndex > 0)
                    fileName = fileName.Substring(0, queryIndex);

                fileName = GetLastSegment(fileName);
                return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
            }
            catch
            {
                return null;
            }
        }
    }
}
