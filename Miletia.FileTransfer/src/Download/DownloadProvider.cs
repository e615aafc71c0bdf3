/*
 * Serves a byte range of a file over HTTP. It writes multipart range headers, buffers the
 * requested bytes in memory, and hashes them with SHA-256 into a response header. It then copies
 * the buffer to the output through a stream throttled by the global download setting. The
 * whole-file overload delegates to the range overload and then replaces its status code. A client
 * disconnect at either check ends the call early, with no status set.
 */
using System;
using System.IO;
using System.Web;
using Miletia.Common;
using Miletia.Common.IO;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao.Repository.WebManager;
using Miletia.FileTransfer.HttpCommon;

namespace Miletia.FileTransfer.Download
{
    internal class DownloadProvider
    {
        private readonly ILogger _logger;

        public DownloadProvider()
        {
            this._logger = Logger.GetLogger(this);
        }

        public void DownloadFile(HttpResponseBase response, FileInfo file, string filename)
        {
            // The whole file is the range 0 to Length-1. The range overload sets 206, so 200 has
            // to be assigned after it returns.
            DownloadFile(response, file, filename, 0, file.Length - 1);
            response.StatusCode = 200;
        }

        public void DownloadFile(HttpResponseBase response, FileInfo file, string filename, long startOffset, long endOffset)
        {
            if (string.IsNullOrEmpty(filename))
            {
                filename = file.Name;
            }

            var header = new HttpHeaderMultiPart(file, filename, startOffset, endOffset, "multipart/byteranges;");
            header.GenerateHeaders(response.Headers);

            using (var memoryStream = new MemoryStream())
            {
                using (var fileStream = file.OpenRead())
                {
                    fileStream.Seek(startOffset, SeekOrigin.Begin);
                    // The read is chunked: for a ContentLength of 5000 it reads 2048, 2048, then
                    // 904. The loop also stops if Read returns 0 before the count runs out.
                    long bytesToRead = header.ContentLength;

                    int readLength;
                    do
                    {
                        if (!response.IsClientConnected)
                        {
                            return;
                        }

                        // Lit seulement la quantité totale de bytes restant à lire ou size du buffer.
                        var buffer = new byte[2048];
                        readLength = fileStream.Read(buffer, 0, (int)Math.Min(2048L, bytesToRead));
                        memoryStream.Write(buffer, 0, readLength);
                        bytesToRead = bytesToRead - readLength;
                    }
                    while ((bytesToRead > 0) && readLength > 0);
                }

                // The hash covers the whole buffered range, which is why all bytes are collected
                // before anything is written to the response.
                var thumbprint = Miletia.Common.Utils.Utils.GetThumbprint(memoryStream, HashAlgorithmType.Sha256);
                response.Headers.Add("X-Download-WP-Thumbprint", thumbprint);

                var overallDownloadLimit = Convert.ToInt64(DaoManagerConfiguration.GetConfig("FileTransfer.Direct.Global.Speed.DownloadLimit"));
                
                memoryStream.Seek(0, SeekOrigin.Begin);
                if (!response.IsClientConnected)
                    return;

                // The configured limit is multiplied by 1024 before it is passed as the throttle
                // rate. The same key defaults to "0".
                using (ThrottledStream throttledStream = new ThrottledStream(response.OutputStream, overallDownloadLimit * 1024))
                {
                    memoryStream.WriteTo(throttledStream);
                }
            }

            response.StatusCode = 206;
        }
    }
}
