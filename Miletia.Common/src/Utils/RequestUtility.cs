using System.Net;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// Helpers for the HTTP requests of the file transfers.
    /// </summary>
    public static class RequestUtility
    {
        /// <summary>
        /// Asks for the bytes from..to (both included), with 64-bit offsets for files over 2 GB.
        /// </summary>
        public static void AddRange(HttpWebRequest request, long from, long to)
        {
            request.AddRange(from, to);
        }
    }
}
