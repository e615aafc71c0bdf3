using System;
using Google.Apis.Json;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Reported hardware readings for one measurement time. Each temperature, fan or usage array
    /// holds one entry per sensor, fan or core, so arrays can differ in length. An empty array
    /// means no such hardware or no support. A missing field leaves the property null.
    /// </summary>
    [Serializable]
    public class HardwareStatus
    {
        /// <summary>
        /// Output only. The time of hardware status measurement.
        /// </summary>
        [JsonProperty(PropertyName = "createTime")]
        [JsonConverter(typeof(RFC3339DateTimeConverter))]
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// Output only. Battery temperature in Celsius for each battery on the device.
        /// </summary>
        [JsonProperty(PropertyName = "batteryTemperatures")]
        public double[] BatteryTemperatures { get; set; }

        /// <summary>
        /// Output only. CPU temperature in Celsius for each CPU on the device.
        /// </summary>
        [JsonProperty(PropertyName = "cpuTemperatures")]
        public double[] CpuTemperatures { get; set; }

        /// <summary>
        /// Output only. GPU temperature in Celsius for each GPU on the device.
        /// </summary>
        [JsonProperty(PropertyName = "gpuTemperatures")]
        public double[] GpuTemperatures { get; set; }

        /// <summary>
        /// Output only. Device skin temperature in Celsius for each skin temperature sensor
        /// on the device.
        /// </summary>
        [JsonProperty(PropertyName = "skinTemperatures")]
        public double[] SkinTemperatures { get; set; }

        /// <summary>
        /// Output only. Fan speed in RPM for each fan on the device. Empty array means that
        /// there are no fans on the device.
        /// </summary>
        [JsonProperty(PropertyName = "fanSpeeds")]
        public double[] FanSpeeds { get; set; }

        /// <summary>
        /// Output only. CPU usages in percentage for each core available on the device.
        /// Usage is 0 for each unplugged core. Empty array implies that CPU usage is not
        /// supported in the system.
        /// </summary>
        [JsonProperty(PropertyName = "cpuUsages")]
        public double[] CpuUsages { get; set; }
    }
}
