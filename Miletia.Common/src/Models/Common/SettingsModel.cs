using System;

namespace Miletia.Common.Models.Common
{
    /// <summary>
    /// Agent communication settings; the pulse frequency is in seconds.
    /// </summary>
    [Serializable()]
    public class SettingsModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public String Message { get; set; }

        public int PulseFrequency { get; set; }

        public string MqttAuthority { get; set; }
    }
}
