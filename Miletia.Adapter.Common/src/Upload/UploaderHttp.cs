/*
 * Uploads the local file named by TargetPath to the HTTP or HTTPS URL in Path. The "resumable"
 * query parameter chooses the mode. In simple mode the whole file goes in one ranged POST. In
 * resumable mode a first request returns a Location header holding an upload_id, and the file is
 * then posted in chunks of about PITCH bytes to the URL with that id appended, until the server
 * answers Created or the last byte has gone. Each chunk is copied in BUFFER_SIZE pieces through a
 * ThrottledStream limited by the configured upload speed. ParseQueryString reads both the flag and
 * the id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using Miletia.Adapter.Common.Download;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.IO;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Common.Upload
{
    public class UploaderHttp : Uploader
    {
        /// <summary>
        /// Also used as the multiplier that turns the configured speed limit into the
        /// ThrottledStream rate.
        /// </summary>
        private const int BUFFER_SIZE = 1024;
        /// <summary>
        /// size of each uploaded chunk
        /// </summary>
        private const int PITCH = 1024000;

        private readonly IEnumerable<string> protocols = new List<string> { "http", "https"};

        public override IEnumerable<string> Protocols => protocols;

        private class UploadResumableParams
        {
            public string UploadId { get; set; }
        }

        public UploaderHttp( IExecutor executor) : base(executor)
        {
        }

        protected override IModel UploadFile(UploadModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            FileInfo targetFile = new FileInfo(model.TargetPath);

            // check if the file to upload exists
            if (!targetFile.Exists)
            {
                IModel missingFileError = Miletia.Common.Utils.Utils.CreateModelError(1056788, targetFile.FullName);
                Logger.GetLogger(this).Error(missingFileError.Message);
                return missingFileError;
            }

            // Path must contain '?': otherwise IndexOf gives -1, Substring throws, and Uploader.Do
            // reports the exception. The extracted query keeps its leading '?'.
            string action = model.Path.Substring(model.Path.IndexOf("?", StringComparison.Ordinal));

            string resumable = ParseQueryString(action, "resumable");

            // Only "1" or "true" in any letter case turns resumable mode on; any other value or no
            // value gives the simple upload.
            bool isResumable = !string.IsNullOrEmpty(resumable) && (resumable == "1" || resumable.ToLower() == "true");

            // Size and Name are written into the same model that is returned on success.
            model.Size = targetFile.Length;
            model.Name = targetFile.Name;

            if (!isResumable)
            {
                Logger.GetLogger(this).Debug("Use UploadSimple (NOT IMPLEMENTED IN MANAGER SIDE!");
                UploadSimple(targetFile, model.Path);
            }
            else
            {
                var uploadResumableParams =
                    UploadResumableCreate(targetFile, model.Path, targetFile.Length);
                // UploadId must be GUID text; when the Location header is missing it is null, the
                // Guid constructor throws, and Do turns that into an error.
                model.ResourceGuid = new Guid(uploadResumableParams.UploadId);
                // Joined with '&' because Path is already known to carry a query string.
                string urlResumable = model.Path + "&upload_id=" + uploadResumableParams.UploadId;
                // Passing 0 as offsetEnd lets UploadResume choose the end of the first chunk.
                UploadResume(targetFile, urlResumable, 0, 0);
            }
            return model;
        }

        /// <summary>
        /// Create a resumable upload and return its parameters
        /// </summary>
        /// <param name="url">Resumable url</param>
        private UploadResumableParams UploadResumableCreate(FileInfo file, string url, long fileLength)
        {
            var webProxy = NetworkTools.GetWebProxy(AgentService.AgentConfiguration);
            // This request sends only the file name and total length, not file data; the upload_id
            // comes back in the response's Location header.
            var request = NetworkTools.CreateWebRequest(url, webProxy);

            request.Headers.Add("Content-Disposition", string.Format("attachment; filename=\"{0}\"; name=\"{0}\"", file.Name));
            request.Headers.Add("X-Upload-Content-Length", fileLength.ToString(CultureInfo.InvariantCulture));

            using (var response = request.GetResponse())
            {
               return  GetUploadResumableParams(response.Headers["Location"]);
            }
        }

        private void UploadSimple(FileInfo file, string url)
        {
            // An end offset of Length-1 sends the whole file as one range in a single request.
            UploadResume(file, url, 0, file.Length - 1);
        }

        private void UploadResume(FileInfo file, string url, long offsetStart, long offsetEnd)
        {
            if (file == null) throw new ArgumentNullException("file");
            if (!file.Exists) throw new FileNotFoundException();
            // open input file stream
            using (var fileStream = file.OpenRead())
            {
                if (offsetEnd == 0)
                {
                    // Offsets are inclusive: a 500-byte file gives 0..499, while a 3,000,000-byte
                    // file starts with 0..1,024,000.
                    offsetEnd = (file.Length <= PITCH) ? file.Length - 1 : PITCH;
                }

                WebProxy webProxy = NetworkTools.GetWebProxy(AgentService.AgentConfiguration);

                // A new request is built for each chunk; the file stream stays open for the whole
                // loop and Upload seeks it each time.
                while (true)
                {
                    // resumable upload
                    string sourceLength = file.Length.ToString(CultureInfo.InvariantCulture);

                    string contentDispo = "attachment; filename=" + file.Name + ";";

                    var request = NetworkTools.CreateWebRequest(url, webProxy);
                    request.Method = "POST";
                    request.Headers.Add("X-Upload-Content-Length", sourceLength);
                    request.Headers.Add("Content-Disposition", contentDispo);
                    // The range values match the inclusive span that Upload copies.
                    RequestUtility.AddRange(request, offsetStart, offsetEnd);

                    // open output stream
                    using (var requestStream = request.GetRequestStream())
                    {
                        Upload(requestStream, fileStream, offsetStart, offsetEnd);
                    }

                    // Stops when the server answers 201 Created or when the chunk just sent ended
                    // on the file's last byte.
                    using (var response = (HttpWebResponse)request.GetResponse())
                        if (response.StatusCode == HttpStatusCode.Created
                            || file.Length == offsetEnd + 1)
                        {
                            break;
                        }

                    offsetStart = offsetEnd;
                    offsetEnd = offsetStart + PITCH;
                    // Clamping keeps the last chunk inside the file: for 3,000,000 bytes the third
                    // end would be 3,072,000, becomes 2,999,999, and then matches Length-1 so the
                    // loop ends.
                    if (offsetEnd >= file.Length) offsetEnd = file.Length - 1;
                }
            }
        }

        private void Upload(Stream requestStream, Stream fileStream, long offsetStart, long offsetEnd)
        {
            if (requestStream == null)
                throw new ArgumentNullException("requestStream");

            if (fileStream == null)
                throw new ArgumentNullException("fileStream");

            // The configured limit times 1024 is the rate given to ThrottledStream.
            long speed = AgentService.AgentConfiguration.FileTransferDirectSpeedUploadLimit * BUFFER_SIZE;

            using (ThrottledStream ts = new ThrottledStream(requestStream, speed))
            {
                int count = BUFFER_SIZE;
                byte[] buffer = new byte[count];
                bool isSrcStreamcontinue = true;

                // start at the beginning
                fileStream.Seek(offsetStart, SeekOrigin.Begin);

                // read the content into the server stream buffer
                while (isSrcStreamcontinue)
                {
                    // adjust the size of the remaining bytes to read to the specified limit
                    // not to exceed the buffer size
                    if (fileStream.Position + count >= offsetEnd)
                    {
                        count = (int)(offsetEnd + 1 - fileStream.Position);
                        buffer = new byte[count];
                    }
                    int bytesRead = fileStream.Read(buffer, 0, count);
                    
                    // write out bytes read if less than the pitch size
                    if (fileStream.Position <= (offsetEnd + 1) && bytesRead > 0)
                    {
                        ts.Write(buffer, 0, bytesRead);
                        ts.Flush();
                        buffer = new byte[count];
                    }
                    else
                    {
                        isSrcStreamcontinue = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns an object with a null UploadId when the header is absent; a header without '?'
        /// makes Substring throw.
        /// </summary>
        private UploadResumableParams GetUploadResumableParams(string headerLocation)
        {
            UploadResumableParams result = new UploadResumableParams();
            if (!String.IsNullOrEmpty(headerLocation))
            {
                string query = headerLocation.Substring(headerLocation.IndexOf("?", StringComparison.Ordinal));

                result.UploadId = ParseQueryString(query, "upload_id");

            }

            return result;
        }

        /// <summary>
        /// Splits the query into pairs at '&amp;', cuts each pair at its first '=', and drops a
        /// leading '?' from the first pair. Keys are compared case-sensitively. It returns the
        /// value of the last matching pair, or null. A pair with no '=' has a null key and never
        /// matches. Example: "?resumable=1&amp;x=2" with key "resumable" yields "1".
        /// </summary>
        private string ParseQueryString(string query, string key)
        {
            string result = null;

            if (query.Length != 0)
            {
                int start = 0;
                int len = query.Length;

                int firstEqualSignIndex;    // the first index of '='
                int delimiterIndex;         // '&' index
                // The loop ends through the i == -1 break after the last pair, not through its
                // condition.
                for (int i = start; i <= len; )
                {
                    firstEqualSignIndex = -1;
                    delimiterIndex = -1;

                    for (int j = i; j < len; j++)
                    {
                        if ((firstEqualSignIndex == -1) && (query[j] == '='))
                        {
                            firstEqualSignIndex = j + 1;
                        }
                        else if (query[j] == '&')
                        {
                            delimiterIndex = j;
                            break;
                        }
                    }

                    bool isFirstParam = i == start;

                    if (isFirstParam)
                    {
                        // remove the '?' symbol
                        if (query[i] == '?') i++;
                    }

                    string resultKey;
                    if (firstEqualSignIndex == -1)
                    {
                        resultKey = null;
                        firstEqualSignIndex = i;
                    }
                    else
                    {
                        // The key runs from i up to the character before '='; firstEqualSignIndex
                        // already points one past '='.
                        resultKey = query.Substring(i, firstEqualSignIndex - i - 1);
                    }

                    string resultValue;
                    if (delimiterIndex < 0)
                    {
                        // -1 marks the last pair; its value runs to the end of the query.
                        i = -1;
                        delimiterIndex = query.Length;
                    }
                    else
                    {
                        i = delimiterIndex + 1;
                    }

                    resultValue = query.Substring(firstEqualSignIndex, delimiterIndex - firstEqualSignIndex);


                    if (resultKey == key)
                        result = resultValue;

                    if (i == -1) // no more
                        break;
                }
            }

            return result;
        }
    }
}
