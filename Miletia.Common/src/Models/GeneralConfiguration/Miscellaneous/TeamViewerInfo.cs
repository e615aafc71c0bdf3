using System;

namespace Miletia.Common.Models.GeneralConfiguration.Miscellaneous
{
    /// <summary>
    /// TeamViewer: client id, service and version.
    /// </summary>
    [Serializable]
    public class TeamViewerInfo : RemoteServiceInfo
    {
        public string ClientId { get; set; }
        public bool ServiceInstalled { get; set; }
        public string Version { get; set; }
    }
}
