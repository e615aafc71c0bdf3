/*
 * Maps an OperatingSystemType to its broader OSFamily. Windows_7, Windows_10 and Windows_XP map to
 * Windows, Mac_OS to MacOS, Ubuntu, Debian and Raspbian to Linux, and Android to Android.
 */
namespace Miletia.Manager.Common.Domain.Config
{
    using Miletia.Common;

    public static class OSFamilyExtensions
    {
        public static OSFamily GetOSFamily(this OperatingSystemType osType)
        {
            switch (osType)
            {
                case OperatingSystemType.Windows_7:
                    return OSFamily.Windows;
                
                case OperatingSystemType.Windows_10:
                    return OSFamily.Windows;
                
                case OperatingSystemType.Windows_XP:
                    return OSFamily.Windows;
                
                case OperatingSystemType.Mac_OS:
                    return OSFamily.MacOS;

                case OperatingSystemType.Ubuntu:
                    return OSFamily.Linux;

                case OperatingSystemType.Debian:
                    return OSFamily.Linux;

                case OperatingSystemType.Raspbian:
                    return OSFamily.Linux;
                
                case OperatingSystemType.Android:
                    return OSFamily.Android;

                // Any value not listed, including enum members added later or casts of undefined
                // integers, yields Unspecified, so a new OS type must be added here to get a
                // family.
                default:
                    return OSFamily.Unspecified;
            }
        }
    }
}
