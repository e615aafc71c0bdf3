using System;

namespace Miletia.Common.Models.GeneralConfiguration.Miscellaneous
{
    /// <summary>
    /// State of one remote-access tool on the device: installed, usable, service running.
    /// </summary>
    [Serializable]
    public abstract class RemoteServiceInfo
    {
        public bool FeatureInstalled { get; set; }
        public bool FeatureAvailable { get; set; }
        public bool ServiceRunning { get; set; }
    }
}
