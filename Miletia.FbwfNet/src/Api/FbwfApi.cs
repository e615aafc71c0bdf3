using System;
using System.Runtime.InteropServices;

namespace Miletia.FbwfNet.Api {
    /// <summary>
    /// P/Invoke surface for fbwflib.dll. Every entry returns a raw status code rather than
    /// throwing, so callers must check each result against FBWF_STATUS_SUCCESS themselves.
    /// SetLastError is set on all of them, so Marshal.GetLastWin32Error is available straight after
    /// a call.
    /// </summary>
    internal static class FbwfApi {
        /// <summary>
        /// Enables the File-Based Write Filter for the specified drive or disk partition.
        /// </summary>
        /// <returns>
        /// FBWF_STATUS_SUCCESS: The function succeeds.
        /// A specified number multiplied by 4 KB is less than the minimum cache size.
        /// FBWF_STATUS_NOT_FOUND: Drive does not exist, has no os.
        /// FBWF_STATUS_ALREADY_EXISTS: This drive is already protected by the File-Based Write Filter.
        /// FBWF_STATUS_IN_DIFFERENT_FORMAT:
        /// FBWF_STATUS_NOT_ENOUGH_MEMORY:
        /// FBWF_STATUS_UNKNOWN_ERROR
        /// </returns>
        public static UInt64 FbwfEnableFilter() {
            return FbwfEnableFilterNative();
        }

        [DllImport("fbwflib.dll", EntryPoint = "FbwfEnableFilter", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 FbwfEnableFilterNative();


        /// <summary>
        /// Disables the File-Based Write Filter for the boot partition. This will restart the device immediately if successful!
        /// </summary>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// FBWF_STATUS_NOT_INSTALLED
        /// </returns>
        public static UInt64 FbwfDisableFilter() {
            return FbwfDisableFilterNative();
        }

        [DllImport("fbwflib.dll", EntryPoint = "FbwfDisableFilter", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 FbwfDisableFilterNative();


        /// <summary>
        /// Checks whether the File-Based Write Filter has been enabled in the current session and whether the File-Based Write Filter is protecting the boot partition in the current session.
        /// </summary>
        /// <param name="currentSession">Currently enabled?</param>
        /// <param name="nextSession">Will be enabled next time?</param>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// FBWF_STATUS_NOT_INSTALLED
        /// </returns>
        public static UInt64 FbwfIsFilterEnabled(out bool currentSession, out bool nextSession) {
            return FbwfIsFilterEnabledNative(out currentSession, out nextSession);
        }

        [DllImport("fbwflib.dll", EntryPoint = "FbwfIsFilterEnabled", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 FbwfIsFilterEnabledNative(out bool currentSession, out bool nextSession);


        /// <summary>
        /// Sets the size of the memory allocated for the cache. This function was made obsolete in Windows Embedded Standard 2009. Additionally, pre-allocation is not supported in the current version.
        /// </summary>
        /// <param name="threshold">Size of the memory to allocate from 32-bit systems' nonpaged pool for the File-Based Write Filter during the current Windows session.</param>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// FBWF_STATUS_NOT_INSTALLED
        /// FBWF_STATUS_INVALID_VOLUME_SIZE
        /// </returns>
        /// <remarks>
        /// 93KB x 2 >= threshold < 1335552KB?
        /// </remarks>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfSetCacheThreshold([MarshalAs(UnmanagedType.U4)] UInt32 threshold);


        /// <summary>
        /// Sets the size of the memory allocated for the cache. This function was made to protect volumes larger than 2^32.
        /// </summary>
        /// <param name="threshold">Size of the memory to allocate from 32-bit systems' nonpaged pool for the File-Based Write Filter during the current Windows session.</param>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// FBWF_STATUS_NOT_INSTALLED
        /// FBWF_STATUS_INVALID_VOLUME_SIZE
        /// </returns>
        /// <remarks>
        /// 93KB x 2 >= threshold < 1335552KB?
        /// </remarks>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfSetCacheThresholdEx([MarshalAs(UnmanagedType.U8)] UInt64 threshold);


        /// <summary>
        /// Registers an event notification in Event Viewer for when the amount of space available in the memory used to cache protected volumes is less than or equal to the specified percentage.
        /// </summary>
        /// <param name="threshold">Percent of allocated memory available remaining.</param>
        /// <param name="eventNotification">False to disable notification.</param>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// FBWF_STATUS_NOT_ENOUGH_MEMORY
        /// </returns>
        /// <remarks>
        /// Requires FbwfInitializeNotifications to have been called
        /// </remarks>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfCacheThresholdNotification([MarshalAs(UnmanagedType.U4)] UInt32 threshold, IntPtr eventNotification);


        /// <summary>
        /// Initialize struct and event.
        /// </summary>
        /// <remarks>
        /// Important: Your thread must call FbwfUninitializeNotifications before returning. Without calling this function, FbwfSetCacheThresholdCallBack will eventually corrupt memory.
        /// </remarks>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfInitializeNotifications();


        /// <summary>
        /// Close cpp event registration from from FbwfInitializeNotifications. (Required!)
        /// </summary>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfUninitializeNotifications();


        /// <summary>
        /// Enables cache pre-allocation.
        /// </summary>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// FBWF_STATUS_FAIL
        /// </returns>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfEnableCachePreAllocation();


        /// <summary>
        /// Disables cache pre-allocation.
        /// </summary>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// FBWF_STATUS_FAIL
        /// </returns>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfDisableCachePreAllocation();


        /// <summary>
        /// Reports pre-allocation for the current session and for the next one separately; a change
        /// made through the enable or disable calls may show only in nextSession until restart. The
        /// result is read as UInt64 here, unlike the UInt32 the enable and disable calls use.
        /// </summary>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern UInt64 FbwfIsCachePreAllocationEnabled(out bool currentSession, out bool nextSession);


        /// <summary>
        /// Retrieves a snapshot of memory statistics of the cache allocation and consumption for the File-Based Write Filter.
        /// </summary>
        /// <param name="memoryUsage">Thresholds and nonpaged pool usage.</param>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// FBWF_STATUS_INVALID_DATA
        /// </returns>
        /// <remarks>
        /// All figures are in 32-bit.
        /// </remarks>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfGetMemoryUsage(out FbwfMemoryUsage memoryUsage);


        /// <summary>
        /// See `FbwfGetMemoryUsage`. This function was made to protect volumes larger than 2^32.
        /// </summary>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfGetMemoryUsageEx(out FbwfMemoryUsageEx memoryUsage);


        /// <summary>
        /// Enables compression.
        /// </summary>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// </returns>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfEnableCompression();


        /// <summary>
        /// Disables compression.
        /// </summary>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfDisableCompression();


        /// <summary>
        /// Same two-flag pattern as the pre-allocation query: currentSession and nextSession can
        /// differ after a toggle until the next restart.
        /// </summary>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern UInt64 FbwfIsCompressionEnabled(out bool currentSession, out bool nextSession);


        /// <summary>
        /// Adds a volume to the list of protected volumes. This function affects both the current session and the next session.
        /// </summary>
        /// <param name="volume">Volume name.</param>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// FBWF_STATUS_SOURCE_DEST_PRESENT
        /// FBWF_STATUS_TOO_MANY_VOLUMES
        /// FBWF_STATUS_NOT_SUPPORTED
        /// </returns>
        /// <example>
        /// FbwfProtectVolume(L"\\Device\\HarddiskVolume2");
        /// FbwfProtectVolume("\\??\\Volume{670e70f6-bc89-11d9-b745-806e6f6e6963}");
        /// </example>
        /// <remarks>
        /// The length of the volume string must not exceed 512 characters.
        /// The volume must be a valid dos device name or volume GUID.
        /// To see a list of unprotected volumes, use WMI (call Win32_Volume) or use QueryDosDevice.
        /// </remarks>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfProtectVolume(string volume);


        /// <summary>
        /// Removes a volume from the list of protected volumes starting with the next session.
        /// </summary>
        /// <param name="volume">Volume name.</param>
        /// <param name="removeExclusions">If true, remove all exclusions on the volume.</param>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfUnprotectVolume(string volume, bool removeExclusions);


        /// <param name="currentSession">If true: Returns a list of currently protected volumes starting with the current session or FBWF_STATUS_BUFFER_TOO_SMALL. If false: Returns a list of currently protected volumes starting with the next session or FBWF_STATUS_BUFFER_TOO_SMALL.</param>
        /// <param name="volumeList">Buffer of volume names; volumes are NULL-terminated.</param>
        /// <param name="size">Size of volumeList below.</param>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// FBWF_STATUS_INVALID_PARAMETER
        /// FBWF_STATUS_BUFFER_TOO_SMALL
        /// FBWF_STATUS_INVALID_DATA
        /// </returns>
        public static UInt64 FbwfGetVolumeList(bool currentSession, byte[] volumeList, ref UInt64 size) {
            return FbwfGetVolumeListNative(currentSession, volumeList, ref size);
        }

        [DllImport("fbwflib.dll", EntryPoint = "FbwfGetVolumeList", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 FbwfGetVolumeListNative(bool currentSession, [MarshalAs(UnmanagedType.LPArray)] byte[] volumeList, [In, Out] ref UInt64 size);


        /// <summary>
        /// Takes the same volume name forms accepted by FbwfProtectVolume; the two out flags
        /// separate the current session from the next, since protecting and unprotecting can take
        /// effect at different times.
        /// </summary>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern UInt64 FbwfIsVolumeProtected(string volume, out bool currentSession, out bool nextSession);


        /// <summary>
        /// Enumerates the contents of the specified volume in the write cache of the filter.
        /// </summary>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfFindFirst([MarshalAs(UnmanagedType.LPWStr)] string volume, out FbwfCacheDetail cacheDetail, [In, Out] ref UInt64 size);


        /// <summary>
        /// Handle-based enumeration; findHandle must be passed to every FbwfFindNextEx call and
        /// finally released with FbwfFindCloseEx. size is in and out, so reset it to the buffer
        /// size before each call.
        /// </summary>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfFindFirstEx([MarshalAs(UnmanagedType.LPWStr)] string volume, out FbwfCacheDetailEx cacheDetail, [In, Out] ref UInt64 size, out IntPtr findHandle);


        /// <summary>
        /// Continues the enumeration started with `FbwfFindFirst`.
        /// </summary>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfFindNext(out FbwfCacheDetail cacheDetail, [In, Out] ref UInt64 size);


        /// <summary>
        /// Continues the enumeration tied to findHandle from FbwfFindFirstEx; the same handle must
        /// be passed unchanged on every call.
        /// </summary>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfFindNextEx(IntPtr findHandle, out FbwfCacheDetailEx cacheDetail, [In, Out] ref UInt64 size);


        /// <summary>
        /// Ends the enumeration begun by FbwfFindFirst. It takes no handle, so only one such
        /// enumeration can be open at a time.
        /// </summary>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern UInt64 FbwfFindClose();


        /// <summary>
        /// Releases the handle returned by FbwfFindFirstEx; call it once the enumeration ends,
        /// whether or not it ran to completion.
        /// </summary>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern UInt64 FbwfFindCloseEx(IntPtr findHandle);


        /// <summary>
        /// Adds a file or directory on a protected volume to the exclusion list, so writes to it
        /// bypass the cache. The path is relative to the volume named in the first argument.
        /// </summary>
        public static UInt64 FbwfAddExclusion(string volume, string path) {
            return FbwfAddExclusionNative(volume, path);
        }

        [DllImport("fbwflib.dll", EntryPoint = "FbwfAddExclusion", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 FbwfAddExclusionNative(string volume, string path);


        /// <summary>
        /// Removes file or directory exclusion
        /// </summary>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// FBWF_STATUS_INVALID_PARAMETER
        /// FBWF_STATUS_VOLUME_NOT_PROTECTED
        /// FBWF_STATUS_BUFFER_TOO_SMALL
        /// FBWF_STATUS_INVALID_DATA
        /// </returns>
        public static UInt64 FbwfRemoveExclusion(string volume, string path) {
            return FbwfRemoveExclusionNative(volume, path);
        }

        [DllImport("fbwflib.dll", EntryPoint = "FbwfRemoveExclusion", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 FbwfRemoveExclusionNative(string volume, string path);


        /// <summary>
        /// Retrieves the list of current exclusions on the specific volume.
        /// </summary>
        /// <param name="volume">The full volume name (returns from FbwfGetVolumeList).</param>
        /// <param name="currentSession">If true, returns a list of currently protected volumes starting with the current session or FBWF_STATUS_BUFFER_TOO_SMALL. If false: Returns a list of currently protected volumes starting with the next session or FBWF_STATUS_BUFFER_TOO_SMALL.</param>
        /// <param name="exclusionList">The buffer that is populated with exclusion list.</param>
        /// <param name="size">Size of the buffer.</param>
        /// <returns>
        /// 0 = SUCCESS
        /// FBWF_STATUS_INVALID_PARAMETER = 0x01,
        /// FBWF_STATUS_VOLUME_NOT_PROTECTED = 0x19,
        /// FBWF_STATUS_BUFFER_TOO_SMALL = 0x13,
        /// FBWF_STATUS_INVALID_DATA = 0x0D
        /// </returns>
        public static UInt64 FbwfGetExclusionList(string volume, int currentSession, byte[] exclusionList, out int size) {
            return FbwfGetExclusionListNative(volume, currentSession, exclusionList, out size);
        }

        [DllImport("fbwflib.dll", EntryPoint = "FbwfGetExclusionList", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 FbwfGetExclusionListNative(string volume, int currentSession, [MarshalAs(UnmanagedType.LPArray)] byte[] exclusionList, out int size);


        /// <summary>
        /// Commits a file or directory, and all files and subdirectories within it to non-volatile memory (write back). Normally, this would not be helpful as commited files are merely unlinked.
        /// </summary>
        /// <param name="volume">Absolute path of drive.</param>
        /// <param name="path">Path on the drive to be commited or unlinked.</param>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// FBWF_STATUS_INVALID_PATH
        /// </returns>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfCommitFile(string volume, string path);


        /// <summary>
        /// Restores a file or directory, and all files that it contains, to a state before any file or directory changes were made to it during the current session.
        /// </summary>
        /// <param name="volume">Absolute path of drive.</param>
        /// <param name="path">Path on the drive to be restored.</param>
        /// <returns>
        /// FBWF_STATUS_SUCCESS
        /// FBWF_STATUS_INVALID_PATH
        /// </returns>
        [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 FbwfRestoreFile(string volume, string path);
    }
}
