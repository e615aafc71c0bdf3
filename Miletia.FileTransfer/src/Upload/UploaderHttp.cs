using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using Miletia.Common.Agent;
using Miletia.Common.IO;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.FileTransfer.Download;
using Miletia.Toolkit.Logging;

namespace Miletia.FileTransfer.Upload
{
    public class UploaderHttp : Uploader
    {

        public override IEnumerable<string> Protocols { get; } = new List<string> { "http", "https" };
        private const int BUFFER_SIZE = 1024;
        private const int PITCH = 1024000;

        public UploaderHttp(IExecutor executor) : base(executor) { }

        /// <summary>
        /// Upload File through HTTP process
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        protected override bool UploadFile(IModelUpload model)
        {
            var isSucceed = false;
            Logger.GetLogger(this).Info("Upload file '{0}' to '{1}'", model.TargetPath , model.Path);
            var file = new FileInfo(model.TargetPath);

            if (!file.Exists)
            {
                Logger.GetLogger(this).Warn("File to upload, doesn't exists, {0}", file.FullName);
            }
            else
            {
                if (AgentService.AgentInfo.IsLocalServer)
                {
                    model.Path = model.TargetPath = string.Format("{0}&hf=true", model.TargetPath.Replace(Path.DirectorySeparatorChar.ToString(), "%2F"));
                }
                else
                {
                    var queryIndex = model.Path.IndexOf("?", StringComparison.Ordinal);
                    var resume = queryIndex >= 0 ? ParseQueryString(model.Path.Substring(queryIndex), "resumable") : null;
                    var isResumeUpload = !string.IsNullOrEmpty(resume) && (resume == "1" || resume.ToLower() == "true");
                    model.Size = file.Length;
                    model.Name = file.Name;

                    if (!isResumeUpload)
                    {
                        Logger.GetLogger(this).Debug("Use UploadSimple (NOT IMPLEMENTED IN MANAGER SIDE!");
                        UploadSimple(file, model.Path);
                    }
                    else
                    {
                        Logger.GetLogger(this).Debug("Send Create resumable upload request");
                        var uploadId = UploadResumableCreate(file, model.Path, file.Length).UploadId;
                        model.ResourceGuid = new Guid(uploadId);
                        var newUrl = $"{model.Path}&{"upload_id"}={uploadId}";
                        Logger.GetLogger(this).Debug("Request resume upload : {0}", newUrl);
                        UploadResume(file, newUrl, 0, 0);
                    }
                    isSucceed = true;
                }
            }
            return isSucceed;
        }

        private UploadResumableParams UploadResumableCreate(FileInfo file, string url, long fileLength)
        {
            var result = new UploadResumableParams();

            var proxy = NetworkTools.GetWebProxy(AgentService.AgentConfiguration);
            var request = NetworkTools.CreateWebRequest(url, proxy);
            request.Headers.Add("Content-Disposition", $"attachment; filename=\"{file.Name}\"; name=\"{file.Name}\"");
            request.Headers.Add("X-Upload-Content-Length", fileLength.ToString(CultureInfo.InvariantCulture));
            using (var response = request.GetResponse())
            {
                result = GetUploadResumableParams(response.Headers["Location"]);
            }
            return result;
        }

        private void UploadSimple(FileInfo file, string url)
        {
            UploadResume(file, url, 0, file.Length - 1);
        }

        private void UploadResume(FileInfo file, string url, long offsetStart, long offsetEnd)
        {
            if (offsetEnd == 0)
            {
                offsetEnd = file.Length <= PITCH ? file.Length - 1 : PITCH;
            }

            // Manage proxy config
            var proxy = NetworkTools.GetWebProxy(AgentService.AgentConfiguration);

            while (true)
            {
                var fileLength = file.Length.ToString(CultureInfo.InvariantCulture);
                var fileHeader = $"attachment; filename={file.Name};";
                var request = NetworkTools.CreateWebRequest(url, proxy);
                request.Method = "POST";
                request.Headers.Add("X-Upload-Content-Length", fileLength);
                request.Headers.Add("Content-Disposition", fileHeader);
                RequestUtility.AddRange(request, offsetStart, offsetEnd);

                Logger.GetLogger(this).Debug("UploadResume, Header FileLength = {0}", fileLength);
                Logger.GetLogger(this).Debug("UploadResume, Header FileName = {0}", fileHeader);
                Logger.GetLogger(this).Debug("UploadResume, Header OffsetStart = {0}", offsetStart);
                Logger.GetLogger(this).Debug("UploadResume, Header OffsetEnd = {0}", offsetEnd);
                var isComplete = Upload(request, file, offsetStart, offsetEnd);
                if (isComplete)
                {
                    break;
                }
                offsetStart = offsetEnd;
                offsetEnd = offsetStart + PITCH;
                if (offsetEnd >= file.Length)
                {
                    offsetEnd = file.Length - 1;
                }
            }
        }

        private bool Upload(HttpWebRequest request, FileInfo file, long offsetStart, long offsetEnd)
        {
            var isCompleted = false;
            var speedLimit = AgentService.AgentConfiguration.FileTransferDirectSpeedUploadLimit * BUFFER_SIZE;
            using (var fileToUpload = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
            {
                using (var requestStream = new ThrottledStream(request.GetRequestStream(), speedLimit))
                {
                    var bytes = BUFFER_SIZE;
                    var buffer = new byte[bytes];
                    var continueReading = true;

                    fileToUpload.Seek(offsetStart, SeekOrigin.Begin);
                    while (continueReading)
                    {
                        if (fileToUpload.Position + bytes >= offsetEnd)
                        {
                            bytes = (int)(offsetEnd + 1 - fileToUpload.Position);
                            buffer = new byte[bytes];
                        }
                        var size = fileToUpload.Read(buffer, 0, bytes);

                        if (fileToUpload.Position <= offsetEnd + 1 && size > 0)
                        {
                            requestStream.Write(buffer, 0, size);
                            requestStream.Flush();
                            buffer = new byte[bytes];
                        }
                        else
                        {
                            continueReading = false;
                        }

                    }
                    requestStream.Close();
                }
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                isCompleted = response.StatusCode == HttpStatusCode.Created || file.Length == (offsetEnd + 1);
            }
            return isCompleted;
        }

        private UploadResumableParams GetUploadResumableParams(string headerLocation)
        {
            var result = new UploadResumableParams();
            if (!string.IsNullOrEmpty(headerLocation))
            {
                string query = headerLocation.Substring(headerLocation.IndexOf("?", StringComparison.Ordinal));
                result.UploadId = ParseQueryString(query, "upload_id");
            }
            return result;
        }

        private string ParseQueryString(string query, string key)
        {
            string result = null;
            if (query.Length > 0)
            {
                var length = query.Length;
                var position = 0;
                var isFirstPair = true;
                while (position <= length)
                {
                    var valueStart = -1;
                    var valueEnd = -1;
                    for (var index = position; index < length; index++)
                    {
                        if (valueStart == -1 && query[index] == '=')
                        {
                            valueStart = index + 1;
                        }
                        else if (query[index] == '&')
                        {
                            valueEnd = index;
                            break;
                        }
                    }

                    // Skip the leading question mark of the query
                    if (isFirstPair)
                    {
                        isFirstPair = false;
                        if (query[position] == '?')
                        {
                            position++;
                        }
                    }

                    string currentKey;
                    if (valueStart == -1)
                    {
                        currentKey = null;
                        valueStart = position;
                    }
                    else
                    {
                        currentKey = query.Substring(position, valueStart - position - 1);
                    }

                    var isLastPair = valueEnd < 0;
                    if (isLastPair)
                    {
                        valueEnd = length;
                    }

                    var value = query.Substring(valueStart, valueEnd - valueStart);
                    if (currentKey == key)
                    {
                        result = value;
                    }
                    if (isLastPair)
                    {
                        break;
                    }
                    position = valueEnd + 1;
                }
            }
            return result;
        }

        private class UploadResumableParams
        {
            public string UploadId { get; set; }
        }
    }
}
