/*
 * Operating system kinds, each tagged with the device-type string that GetDescription returns.
 */
using System.ComponentModel;

namespace Miletia.Common.Agent
{
    public enum OperatingSystemType
    {
        /// <summary>
        /// As the zero member, this is what default(OperatingSystemType) holds, so unset values are
        /// described as "unknown".
        /// </summary>
        [Description(DeviceType.DEVICE_TYPE_UNKNOWN)]
        Null = 0,
        [Description(DeviceType.DEVICE_TYPE_LINUX)]
        Linux,
        [Description(DeviceType.DEVICE_TYPE_WINDOWS)]
        Windows,
        [Description(DeviceType.DEVICE_TYPE_MAC)]
        MacOSX,
        [Description(DeviceType.DEVICE_TYPE_LINUX_VXL)]
        LinuxVxl,
        [Description(DeviceType.DEVICE_TYPE_WINDOWS_VXL)]
        WindowsVxl,
        [Description(DeviceType.DEVICE_TYPE_WINDOWS_CHIPPC)]
        WindowsChipPc,
        [Description(DeviceType.DEVICE_TYPE_LINUX_CHIPPC)]
        LinuxChipPc
    }
}
