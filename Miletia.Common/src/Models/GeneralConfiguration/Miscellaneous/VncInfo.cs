using System;

namespace Miletia.Common.Models.GeneralConfiguration.Miscellaneous
{
    /// <summary>
    /// UltraVNC: listening port, service and version; ServiceEmbedded when the agent's own service is used.
    /// </summary>
    [Serializable]
    public class VncInfo : RemoteServiceInfo
    {
        public int Port { get; set; }
        public bool ServiceInstalled { get; set; }
        public bool ServiceEmbedded { get; set; }
        public string Version { get; set; }
    }
}
