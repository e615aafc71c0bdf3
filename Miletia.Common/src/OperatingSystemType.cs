/*
 * Maps operating system types to numbers and lowercase description strings. Many names are aliases
 * that share a number with a base member, so Windows_7, NT and Windows2000 all equal Windows (2),
 * and Debian and Solaris equal LinuxVxl (4).
 */
using System.ComponentModel;

namespace Miletia.Common
{
    ///<summary>Operating system type</summary>
    public enum OperatingSystemType
    {
        /// <summary>
        /// Null is 0, the value an unset OperatingSystemType field holds, and it is described as
        /// "unknown".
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
        /// <summary>
        /// An alias has the same numeric value as its base member and repeats its Description.
        /// Enum.Parse of "NT" therefore gives 2, and ToString of 2 may return any of the names set
        /// to 2.
        /// </summary>
        [Description("windows")]
        NT = Windows,
        [Description("linux")]
        LinuxEmbedded = Linux,
        [Description("macos")]
        Mac = MacOSX,
        // Names the server's OS family switch uses, one for each device type.
        [Description("windows")]
        Windows_7 = Windows,
        /// <summary>
        /// Windows_10 is WindowsVxl, value 5, with description "windows-vxl", not "windows".
        /// </summary>
        [Description("windows-vxl")]
        Windows_10 = WindowsVxl,
        [Description("windows-chippc")]
        Windows_XP = WindowsChipPc,
        [Description("macos")]
        Mac_OS = MacOSX,
        [Description("linux")]
        Ubuntu = Linux,
        [Description("linux-vxl")]
        Debian = LinuxVxl,
        [Description("linux-chippc")]
        Raspbian = LinuxChipPc,
        // Names the web manager's database upgrade gives the device types of each family.
        [Description("windows")]
        Windows2000 = Windows,
        [Description("windows-vxl")]
        WindowsXP = WindowsVxl,
        [Description("windows-chippc")]
        Windows2003 = WindowsChipPc,
        [Description("linux-vxl")]
        Solaris = LinuxVxl,
        /// <summary>
        /// Aix is LinuxChipPc, value 7, described as "linux-chippc".
        /// </summary>
        [Description("linux-chippc")]
        Aix = LinuxChipPc
    }
}
