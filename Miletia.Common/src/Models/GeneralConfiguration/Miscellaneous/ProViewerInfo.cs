using System;

namespace Miletia.Common.Models.GeneralConfiguration.Miscellaneous
{
    /// <summary>
    /// proViewer: service and version.
    /// </summary>
    [Serializable]
    public class ProViewerInfo : RemoteServiceInfo
    {
        public bool ServiceInstalled { get; set; }
        public string Version { get; set; }
    }
}
