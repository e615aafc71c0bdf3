using System;
using System.Net;
using System.Threading;
using Miletia.Common.Logging;
using Miletia.Common.Serialization;

namespace Miletia.Common.Communication
{
    /// <summary>
    /// Calls the agent's synchronization listener (an HTTP POST of one serialized bool).
    /// </summary>
    public static class CommunicationUtils
    {
        /// <summary>
        /// Asks the agent at url for a pulse (forced: a new hello) without waiting for it;
        /// a failure is only logged.
        /// </summary>
        public static void Synchronization(string url, bool forced, bool compress)
        {
            var body = JsonSerializer.GetSerializer().Serialize(forced, compress);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        client.UploadData(url, "POST", body);
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetLogger(typeof(CommunicationUtils)).Warn($"Synchronization of {url} failed: {ex.Message}");
                }
            });
        }
    }
}
