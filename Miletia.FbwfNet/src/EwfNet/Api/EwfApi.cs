/*
 * Declares P/Invoke entry points into ewfapi.dll for protected volumes and the overlay store.
 * Every import uses CharSet.Unicode, so strings and the returned char travel as UTF-16. Every
 * import also sets SetLastError, so after a false or zero result Marshal.GetLastWin32Error returns
 * the error code. Handles and returned configurations are native-sized nint values that callers
 * read through the structs in this namespace.
 */
using System;
using System.Runtime.InteropServices;

namespace Miletia.EwfNet.Api
{
    internal static class EwfApi
    {
        /// <summary>
        /// Sizes shared with the struct layouts. The level-name, device-name and volume-ID lengths
        /// are used as SizeConst for fixed UTF-16 arrays, so 32 chars take 64 bytes.
        /// </summary>
        public const int EWF_MAX_PERSISTENT_DATA = 32;
        public const int EWF_MAX_LEVEL_NAME_LENGTH = 32;
        public const int EWF_MAX_DEVICE_NAME_LENGTH = 32;
        public const int EWF_VOLUME_ID_SIZE = 32;

        /// <summary>
        /// Each bool return value and bool argument marshals as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrCheckpoint(nint hDevice, string lpDescription);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrClearCommand(nint hDevice);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrClose(nint hDevice);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrCommit(nint hDevice);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrCommitAndDisableLive(nint hDevice);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrCommitFile(nint hDevice, string lpFile);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrDisable(nint hDevice, bool fCommit);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrEnable(nint hDevice);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern char EwfMgrGetDriveLetterFromVolumeName(string lpVolumeName);

        /// <summary>
        /// EntryPoint binds this differently spelled managed name to the exported
        /// EwfMgrGetPersistentData. [Out] makes the marshaller copy the native writes back into the
        /// caller's array, which is sized by cbPersistentData.
        /// </summary>
        [DllImport("ewfapi.dll", EntryPoint = "EwfMgrGetPersistentData", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrGetPeristentData(nint hDevice, [Out] byte[] lpPersistentData, uint cbPersistentData);

        /// <summary>
        /// Returns a raw pointer that the caller must marshal itself; no struct is copied here.
        /// </summary>
        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint EwfMgrGetProtectedVolumeConfig(nint hDevice);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint EwfMgrOpenProtected(String lpVolume);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrRestore(nint hDevice);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrSetLevel(nint hDevice, string lpDescription, int level, bool fDeleteLevel);

        /// <summary>
        /// ref byte passes the address of one byte, so passing ref array[0] gives native code the
        /// block of cbPersistentData bytes that starts there. EntryPoint again maps the managed
        /// spelling to the exported name.
        /// </summary>
        [DllImport("ewfapi.dll", EntryPoint = "EwfMgrSetPersistentData", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrSetPeristentData(nint hDevice, ref byte lpPersistentData, uint cbPersistentData);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint EwfMgrGetOverlayStoreConfig(nint hDevice);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint EwfMgrOpenOverlayStore(bool fOpenForAsyncIO);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrRegisterLowSpaceNotification(nint hDevice, long freeBytesRemaining, nint overlapped);

        /// <summary>
        /// The pointer returned here is what the next three imports take as volumeNameList.
        /// </summary>
        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint EwfMgrGetProtectedVolumeList();

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern void EwfMgrVolumeNameEntryPop(nint volumeNameList);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern void EwfMgrVolumeNameListDelete(nint volumeNameList);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrVolumeNameListIsEmpty(nint volumeNameList);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrActivateHORM(nint hDevice);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgrDeactivateHORM(nint hDevice);

        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EwfMgIsHORMActivated(nint hDevice);
    }
}
