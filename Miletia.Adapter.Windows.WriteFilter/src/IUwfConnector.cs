using System.Collections.Generic;
using System.IO;
using Miletia.Common.Command;
using Miletia.Common.Models.WriteFilter;

namespace Miletia.Adapter.Windows.WriteFilter;

public interface IUwfConnector
{
    CommandResponse AddExclusion(string exclusionPath);

    /// <summary>
    /// Writes the file from the overlay through to the protected volume, so the change outlasts a
    /// restart.
    /// </summary>
    CommandResponse CommitFile(string filePath);

    CommandResponse DisableFilter();

    CommandResponse EnableFilter();

    WriteFilterExclusions GetFileExclusions(string driveLetter);

    /// <summary>
    ///     Returns a list of files added to the Overlay Cache
    /// </summary>
    IList<string> GetFilesCache(string volume);

    /// <summary>
    /// The flag selects whether the list reflects the current session or the configuration that
    /// applies after the next restart.
    /// </summary>
    IList<string> GetVolumeList(bool currentSession);

    bool IsFilterCurrentSessionEnabled();

    bool IsFilterNextSessionEnabled();

    bool IsVolumeCurrentSessionProtected(string volume);

    bool IsVolumeNextSessionProtected(string volume);

    bool IsHormEnabled();

    UwfOverlayType GetOverlayType();

    /// <summary>
    /// HORM is the hibernate-once mode that the filter can switch on or off.
    /// </summary>
    CommandResponse EnableHorm();

    CommandResponse DisableHorm();

    CommandResponse ProtectVolume(string volume);

    /// <summary>
    /// When removeExclusions is true, the volume's file exclusions are removed along with its
    /// protection.
    /// </summary>
    CommandResponse UnprotectVolume(string volume, bool removeExclusions);

    CommandResponse RemoveExclusion(string exclusionPath);

    /// <summary>
    ///     Restore the exact version of the specified file if it is in the manually committed files
    /// </summary>
    /// <param name="file">The specified file to be restored</param>
    CommandResponse RestoreFile(FileInfo file);

    /// <summary>
    ///     When any file is requested to be included in the overlay, but the total overlay
    ///     size goes over the configured threshold, the file will be added to the FIFO cache.
    ///     This method is used to get how much said threshold is percentually, and returns
    ///     its value as int, example "80"
    /// </summary>
    int GetCacheThreshold();

    int GetOverlayConsumption();

    /// <summary>
    /// Critical, cache and warning thresholds are each set on their own; this interface does not
    /// enforce any order among them.
    /// </summary>
    CommandResponse SetCriticalThreshold(long threshold);

    CommandResponse SetCacheThreshold(long threshold);

    CommandResponse SetWarningThreshold(long threshold);

    /// <summary>
    ///     Removes all exclusions. If volume name null, removes from all non system volumes
    /// </summary>
    /// <param name="volumeName">Volume name, example 'C:'</param>
    bool RemoveAllExclusions(string volumeName = null);

    CommandResponse AddRegistryExclusion(string key);

    CommandResponse RemoveRegistryExclusion(string key);

    CommandResponse CommitRegistryChange(string key, string value);

    /// <summary>
    ///     Sets current UWF overlay type to ram or disk overlay (UWF 3 and above).
    /// </summary>
    CommandResponse SetOverlayType(UwfOverlayType overlayType);

    /// <summary>
    /// Returns the registry exclusions without a volume argument, unlike GetFileExclusions, which
    /// is scoped to one drive letter.
    /// </summary>
    WriteFilterExclusions GetRegistryExclusions();
}
