/*
 * Downloads http and https URLs in one of two ways. DownloadFile uses DownloadSimple, a single
 * WebClient request straight to TargetPath, for a local server or a model without a resource id.
 * Otherwise it uses DownloadResumable, which fetches ranges into a temporary ".wpt" file in the
 * agent's local folder with throttled writes and then moves the file into place. DownloadResumable
 * falls back to DownloadSimple when a range request fails. Both paths store the last
 * Content-Disposition header in _contentDispositionHeader, which RenameToFinalName later reads to
 * set the model's Name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.IO;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Toolkit.Logging;

namespace Miletia.FileTransfer.Download
{
    public class DownloaderHttp : Downloader
    {
        #region Properties

        public override IEnumerable<string> Protocols { get; } = new List<string> {"http", "https"};

        #endregion

        #region Members

        const string TEMPORARY_EXTENSION = ".wpt";
        /// <summary>
        /// BUFFER_SIZE is both the read buffer size and the multiplier that turns the configured
        /// speed limit into a rate; PITCH is the range step, 1,024,000 bytes.
        /// </summary>
        const int BUFFER_SIZE = 1024;
        const int PITCH = BUFFER_SIZE * 1000;

        /// <summary>
        /// Shared between a download and the later RenameToFinalName call on the same instance, so
        /// each response overwrites it.
        /// </summary>
        private string _contentDispositionHeader;

        #endregion

        #region Ctor

        public DownloaderHttp(IExecutor executor) : base(executor)
        {
        }

        #endregion

        #region Methods

        protected override IModel DownloadFile(DownloadCommand command)
        {
            IModel result;

            var model = command.Model;

            if (IsLocalServer(model) || command.Model.RessourceId == 0)
            {
                result = DownloadSimple(model);
            }
            else
            {
                result = DownloadResumable(model);
            }

            return result;
        }

        private bool IsLocalServer(IModelTransfer model)
        {
            var result = false;

            try
            {
                var uri = new Uri(model.Path);

                result = (uri.Host == "127.0.0.1" || uri.Host == "localhost") && uri.PathAndQuery.ToLower().StartsWith("/handler.ashx/download");

                result |= AgentService.AgentInfo.IsLocalServer;
            }
            catch
            {
            }

            return result;
        }

        private IModel DownloadSimple(IModelTransfer model)
        {
            Logger.GetLogger(this, "MiletiaLogger").Info("Download file '{0}' to '{1}'", model.Path, model.TargetPath);
            IModel result;
            var targetFile = new FileInfo(model.TargetPath);
            // An existing target is deleted before the request.
            if (targetFile.Exists)
            {
                targetFile.Delete();
            }

            using (var webClient = new CompressWebClient())
            {
                var modelPath = model.Path;
                // With the write filter state on, "&hf=true" is appended only to a URL that
                // already has a query string; a URL without '?' is left as is.
                if (AgentService.AgentInfo != null && AgentService.AgentInfo.WriteFilterState)
                {
                    if (modelPath.Contains("?"))
                    {
                        modelPath = string.Format("{0}&hf=true", modelPath);
                    }
                }

                try
                {
                    Logger.GetLogger(this, "MiletiaLogger").Debug("Path before downloadfile : {0}", modelPath);

                    webClient.DownloadFile(new Uri(modelPath), model.TargetPath);
                    // Read after DownloadFile returns, so the header belongs to this response.
                    _contentDispositionHeader = webClient.ResponseHeaders["Content-Disposition"];

                    result = model;
                }
                catch (WebException err)
                {
                    Logger.GetLogger(this, "MiletiaLogger").Warn("Error during download file (Http)");
                    var error = new ModelError();
                    error.Message = err.Message;
                    // Web failures get message number 1 with the message as its parameter; other
                    // exceptions carry only the message.
                    error.MessageNumber = 1;
                    error.MessageParams = new string[] {err.Message};

                    result = error;
                }
                catch (Exception ex)
                {
                    Logger.GetLogger(this, "MiletiaLogger").Warn("Error during download file (Http)");
                    result = new ModelError {Message = ex.Message};
                }
            }

            return result;
        }

        private IModel DownloadResumable(IModelTransfer model)
        {
            IModel result = null;

            // Only the file name of TargetPath is kept; both the temporary and the final file live
            // in the configured LocalFolderPath.
            var target = new FileInfo(model.TargetPath).Name;

            var finalFile = new FileInfo(Path.Combine(AgentService.AgentConfiguration.LocalFolderPath, target));
            var tempFile = new FileInfo(Path.Combine(AgentService.AgentConfiguration.LocalFolderPath, target + TEMPORARY_EXTENSION));
            // Deleting any leftover temporary file means every call starts again from byte zero.
            if (tempFile.Exists)
            {
                tempFile.Delete();
            }

            // The first request asks for range 0 to 0, and its Content-Range reply supplies the
            // total length used by later steps.
            long rangeStart = 0;
            long rangeEnd = 0;
            long? length = null;

            long totalDownloaded = 0;

            var proxy = NetworkTools.GetWebProxy(AgentService.AgentConfiguration);

            long downloadResult;
            do
            {
                downloadResult = Request(model.Path, tempFile, rangeStart, rangeEnd, ref length, proxy);
                if (downloadResult >= 0)
                {
                    totalDownloaded += downloadResult;
                    tempFile.Refresh();
                    rangeStart = tempFile.Length;
                    // Each next range starts at the current temp file size and spans PITCH bytes,
                    // clamped to the last byte: with a length of 1,500,000 and 1,200,000 bytes on
                    // disk, the next range is 1,200,000 to 1,499,999.
                    rangeEnd = rangeStart + PITCH;
                    if (length.HasValue && rangeEnd >= length.Value)
                    {
                        rangeEnd = length.Value - 1;
                    }
                }

                // result is recomputed on every pass and is the model only when the counted bytes
                // exactly equal the total length; an unknown length compares against -1 and never
                // matches.
                if (totalDownloaded == (length ?? -1))
                {
                    result = model;
                }
                else
                {
                    result = new ModelError {Message = "Downloaded bytes is different than file length"};
                }
            } while ((!length.HasValue || totalDownloaded < length.Value) && downloadResult >= 0);

            if (result is ModelError)
            {
                tempFile.Delete();
                // Only a failed request triggers the fallback to DownloadSimple; a count that ends
                // above the length returns the error once the temp file is deleted.
                if (downloadResult == -1)
                {
                    result = DownloadSimple(model);
                }
            }
            else
            {
                try
                {
                    if (finalFile.Exists)
                    {
                        finalFile.Delete();
                    }
                }
                finally
                {
                    // The move happens only if no file remains at the final path, so a file that
                    // could not be deleted is never replaced; an exception from Delete still
                    // propagates after this block.
                    finalFile.Refresh();
                    if (!finalFile.Exists)
                    {
                        tempFile.MoveTo(finalFile.FullName);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the bytes written for one range, or -1 on any exception, including a missing or
        /// malformed Content-Range header. The header is parsed only while totalFileLength is
        /// unknown: "bytes 0-0/2500000" becomes "0-0/2500000", then "0/2500000", giving a length of
        /// 2500000.
        /// </summary>
        private long Request(string url, FileInfo tempFile, long offsetStart, long offsetEnd, ref long? totalFileLength, WebProxy proxy)
        {
            long result;
            try
            {
                var request = NetworkTools.CreateWebRequest(url, proxy);
                RequestUtility.AddRange(request, offsetStart, offsetEnd);
                using (var response = request.GetResponse())
                {
                    _contentDispositionHeader = response.Headers["Content-Disposition"];

                    if (!totalFileLength.HasValue)
                    {
                        var responseRange = response.Headers[HttpResponseHeader.ContentRange];
                        var rangeInfo = responseRange.Substring("bytes".Length + 1);
                        var rangeEndAndLength = rangeInfo.Split('-')[1].Split('/');
                        totalFileLength = long.Parse(rangeEndAndLength[1]);
                    }

                    using (var stream = response.GetResponseStream())
                    {
                        result = Download(stream, tempFile);
                    }

                    tempFile.Refresh();
                }
            }
            catch (Exception)
            {
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// Appends when the file exists and creates it otherwise, then returns the number of bytes
        /// read from the stream until Read returns 0.
        /// </summary>
        private long Download(Stream stream, FileInfo file)
        {
            long result = 0;
            var fileMode = FileMode.OpenOrCreate;
            if (file.Exists)
            {
                fileMode = FileMode.Append;
            }

            // The configured limit is multiplied by 1024 and given to ThrottledStream as its rate:
            // a limit of 500 gives 512,000.
            var bytesPerSecond = AgentService.AgentConfiguration.FileTransferDirectSpeedDownloadLimit * BUFFER_SIZE;

            using (var target = new FileStream(file.FullName, fileMode))
            {
                using (var throttled = new ThrottledStream(target, bytesPerSecond))
                {
                    var buffer = new byte[BUFFER_SIZE];
                    var downloading = true;
                    while (downloading)
                    {
                        var bytesRead = stream.Read(buffer, 0, BUFFER_SIZE);
                        result += bytesRead;
                        if (bytesRead > 0)
                        {
                            throttled.Write(buffer, 0, bytesRead);
                            throttled.Flush();
                            buffer = new byte[BUFFER_SIZE];
                        }
                        else
                        {
                            downloading = false;
                        }
                    }
                }
            }

            return result;
        }

        #endregion

        #region FinalName

        /// <summary>
        /// Uses the header from the most recent response. With no header, the existing model Name
        /// is kept or a name is taken from the URL. With a header that lacks "filename=", filename
        /// stays null and Name is left unchanged.
        /// </summary>
        protected override void RenameToFinalName(IModelTransfer model)
        {
            Logger.GetLogger(this, "MiletiaLogger").Debug("Rename downloaded file");
            // Try to extract filename from http header response
            string filename = null;
            if (!string.IsNullOrEmpty(_contentDispositionHeader))
            {
                var start = _contentDispositionHeader.IndexOf("filename=", StringComparison.CurrentCultureIgnoreCase);
                if (start >= 0)
                {
                    // The value after "filename=" is kept up to the next ';', without quotes.
                    // Unescaping is followed by GetFileName so directory parts are dropped, and
                    // "." or ".." is rejected.
                    filename = _contentDispositionHeader.Substring(start + "filename=".Length);
                    var end = filename.IndexOf(';');
                    if (end >= 0)
                    {
                        filename = filename.Substring(0, end);
                    }
                    // Example: attachment; filename="a%20b.zip"; size=10 yields "a b.zip".
                    filename = filename.Trim().Trim('"');
                    filename = Uri.UnescapeDataString(filename);
                    filename = Path.GetFileName(filename);
                    if (filename == "." || filename == "..")
                    {
                        filename = null;
                    }
                    Logger.GetLogger(this, "MiletiaLogger").Debug("New file name is : {0}", filename);
                }
                else
                {
                    Logger.GetLogger(this, "MiletiaLogger").Debug("Header filename is empty.");
                }
            }
            else
            {
                Logger.GetLogger(this, "MiletiaLogger").Debug("Header of the http request doesn't contain filename");

                Logger.GetLogger(this, "MiletiaLogger").Debug("Get final filename from url");
                filename = !string.IsNullOrEmpty(model.Name) ? model.Name : GetFilenameFromUrl(model.Path);
            }

            if (!string.IsNullOrEmpty(filename))
            {
                model.Name = filename;
            }
        }

        private static string GetFilenameFromUrl(string url)
        {
            url = url.Substring(url.LastIndexOf("/", StringComparison.Ordinal) + 1);

            var queryParamsIndex = url.IndexOf("?", StringComparison.Ordinal);
            if (queryParamsIndex > 0)
            {
                url = url.Substring(0, queryParamsIndex);
            }

            return url;
        }

        #endregion
    }
}
