using System;
using System.Net;

namespace Miletia.FileTransfer.Download
{
    /// <summary>
    /// WebClient that accepts gzip and deflate encoded responses and decompresses them.
    /// </summary>
    public class CompressWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request is HttpWebRequest httpRequest)
                httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return request;
        }
    }
}
