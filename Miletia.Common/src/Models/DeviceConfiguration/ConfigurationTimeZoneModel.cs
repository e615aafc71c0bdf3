using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    /// <summary>
    /// Time zone of the device.
    /// </summary>
    [Serializable]
    public class ConfigurationTimeZoneModel : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public TimeZoneModel CurrentTimeZone { get; set; }
    }
}
