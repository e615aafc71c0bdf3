/*
 * Answers system queries: OS bitness and name come from UtilsWMI, and drive total and free sizes
 * come from the matching DriveInfo, or null when no drive name matches.
 */
namespace Miletia.Adapter.Windows.GeneralConfiguration.Miscellaneous
{
    using System.IO;
    using System.Linq;
    using Miletia.Common.Windows;

    /// <summary>
    /// System adapter.
    /// </summary>
    public class SystemAdapter : ISystemAdapter
    {
        /// <inheritdoc/>
        public bool Is64BitOperatingSystem
        {
            get
            {
                return UtilsWMI.Is64BitOperatingSystem;
            }
        }

        /// <inheritdoc/>
        public string OperatingSystemName
        {
            get
            {
                return UtilsWMI.GetOperatingSystem(true).OsName;
            }
        }

        /// <inheritdoc/>
        public long? GetDriveSize(string driveName)
        {
            return GetDrive(driveName)?.TotalSize;
        }

        /// <inheritdoc/>
        public long? GetDriveFreeSpace(string driveName)
        {
            return GetDrive(driveName)?.TotalFreeSpace;
        }

        private static DriveInfo GetDrive(string driveName)
        {
            // The name must equal DriveInfo.Name exactly and case-sensitively, so on Windows "C:\"
            // finds the drive while "C:" gives null.
            return DriveInfo.GetDrives().SingleOrDefault(x => x.Name == driveName);
        }
    }
}
