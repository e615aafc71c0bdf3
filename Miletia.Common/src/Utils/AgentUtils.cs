/*
 * Detects the running platform through RuntimeInformation and maps Windows, Linux or macOS to the
 * matching enum value. It logs that value's device-type description and returns it.
 */
using System.Runtime.InteropServices;
using Miletia.Toolkit.Logging;

namespace Miletia.Common.Utils
{
    using Miletia.Common.Agent;

    public static class AgentUtils
    {
        public static OperatingSystemType GetOperatingSystemType()
        {
            // The value stays Null, described as "unknown", on a platform that none of the three
            // checks match, such as FreeBSD.
            var operatingSystemType = OperatingSystemType.Null;
            // Only the three generic kinds come out of this method; vendor-specific values such as
            // LinuxVxl are not produced here.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                operatingSystemType = OperatingSystemType.Windows;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                operatingSystemType = OperatingSystemType.Linux;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                operatingSystemType = OperatingSystemType.MacOSX;
            }

            Logger.GetLogger(typeof(AgentUtils), "MiletiaLogger").Info("Set the Operating System type to {0}", new object[] { DeviceType.GetDescription(operatingSystemType) });
            return operatingSystemType;
        }
    }
}
