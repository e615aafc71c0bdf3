using System;

namespace Miletia.Common.Models.GeneralConfiguration.Miscellaneous
{
    /// <summary>
    /// SSH server: listening port, service and version.
    /// </summary>
    [Serializable]
    public class SecureShellInfo : RemoteServiceInfo
    {
        public int Port { get; set; }
        public bool ServiceInstalled { get; set; }
        public string Version { get; set; }
    }
}
