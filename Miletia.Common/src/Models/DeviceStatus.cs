using System;
using Miletia.Common.Models.DeviceSecurity;

namespace Miletia.Common.Models
{
    [Serializable]
    public class DeviceStatus : IDeviceStatus
    {
        public DeviceHealthModel Health { get; set; }

        public DeviceSecurityModel Security { get; set; }
    }
}
