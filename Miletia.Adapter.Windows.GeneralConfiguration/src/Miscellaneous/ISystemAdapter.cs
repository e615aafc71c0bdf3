/*
 * Exposes operating-system facts, namely bitness, name and per-drive size and free space, which
 * may be null.
 */
namespace Miletia.Adapter.Windows.GeneralConfiguration.Miscellaneous
{
    public interface ISystemAdapter
    {
        bool Is64BitOperatingSystem { get; }

        string OperatingSystemName { get; }

        long? GetDriveSize(string driveName);

        long? GetDriveFreeSpace(string driveName);
    }
}
