using System;

namespace Miletia.Common.Models.GeneralConfiguration.Miscellaneous
{
    /// <summary>
    /// Remote Desktop: enabled, Network Level Authentication and listening port.
    /// </summary>
    [Serializable]
    public class RemoteDesktopInfo : RemoteServiceInfo
    {
        public bool Enabled { get; set; }
        public bool NLAEnabled { get; set; }
        public int Port { get; set; }
    }
}
