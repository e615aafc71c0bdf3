using System;

namespace Miletia.Common.Models.GeneralConfiguration
{
    /// <summary>
    /// File to deploy on the device.
    /// </summary>
    [Serializable]
    public class FileDeployModel : ModelTransfer
    {

        public bool IsMonitoringScript { get; set; }

        public bool PersistantCmd { get; set; }
    }
}
