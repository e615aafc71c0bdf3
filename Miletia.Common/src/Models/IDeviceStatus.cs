using Miletia.Common.Models.DeviceSecurity;

namespace Miletia.Common.Models
{
    /// <summary>
    /// Health and security state sent by the agent on its own.
    /// </summary>
    public interface IDeviceStatus
    {
        DeviceHealthModel Health { get; set; }

        DeviceSecurityModel Security { get; set; }
    }
}
