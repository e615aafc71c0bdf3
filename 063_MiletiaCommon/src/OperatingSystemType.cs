using System.ComponentModel;

namespace Miletia.Common
{
    ///<summary>Operating system type</summary>
    public enum OperatingSystemType
    {
        /// <summary>
        /// Value 0, so an unset field reads as unknown.
        /// </summary>
        [Description("unknown")]
        Null = 0,
        [Description("linux")]
        Linux = 1,
        [Description("windows")]
        Windows = 2,
        [Description("macos")]
        MacOSX = 3,
        [Description("linux-vxl")]
        LinuxVxl = 4,
        [Description("windows-vxl")]
        WindowsVxl = 5,
        [Description("windows-chippc")]
        WindowsChipPc = 6,
        [Description("linux-chippc")]
        LinuxChipPc = 7,
        [Description("android")]
        Android = 8,
        [Description("windows")]
        NT = Windows,
        [Description("linux")]
        LinuxEmbedded = Linux,
        [Description("macos")]
        Mac = MacOSX
    }
}
