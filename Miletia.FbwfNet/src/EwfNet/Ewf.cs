/*
 * Wraps the EWF native calls in static methods that take a volume name instead of a handle. Most
 * commands go through Run, which opens a protected-volume handle, makes one call, closes the
 * handle in a finally block, and turns a false result into a Win32Exception through Check.
 * IsEnableOnCurrentSession and IsHORMActivated open and close the handle themselves and return the
 * answer instead of throwing. The methods that return an nint, and the volume-list helpers, hand
 * back native pointers unchanged. The overlay-store methods open the store handle rather than a
 * volume handle.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Miletia.EwfNet.Api;

namespace Miletia.EwfNet
{
    internal class Ewf
    {
        /// <summary>
        /// Returns a pointer into native memory. IsEnableOnCurrentSession copies the structure out
        /// before it closes the handle it passed here.
        /// </summary>
        internal static nint GetProtectedVolumeConfig(nint handleVolume)
        {
            return EwfApi.EwfMgrGetProtectedVolumeConfig(handleVolume);
        }

        /// <summary>
        /// The returned handle is not checked here. Callers in this class pass it to EwfMgrClose in
        /// a finally block.
        /// </summary>
        internal static nint OpenProtected(string lpVolume)
        {
            return EwfApi.EwfMgrOpenProtected(lpVolume);
        }

        internal static bool IsEnableOnCurrentSession(string volume)
        {
            // Opens the volume, fetches its configuration and copies the native structure into
            // managed memory, then closes the volume again. Only State is read.
            var handle = OpenProtected(volume);
            try
            {
                var config = (EwfVolumeConfig)Marshal.PtrToStructure(GetProtectedVolumeConfig(handle), typeof(EwfVolumeConfig));
                // EWF_ENABLED is 0, so a zeroed State field also reads as enabled.
                return config.State == EwfState.EWF_ENABLED;
            }
            finally
            {
                EwfApi.EwfMgrClose(handle);
            }
        }

        internal static void Checkpoint(string volume)
        {
            // A null description is marshalled as a null string pointer to the native call.
            Run(volume, handle => EwfApi.EwfMgrCheckpoint(handle, null));
        }

        internal static void ClearCommand(string volume)
        {
            Run(volume, EwfApi.EwfMgrClearCommand);
        }

        internal static void Close(string volume)
        {
            // Opens a new handle and closes it at once, throwing only if the close itself fails.
            Check(EwfApi.EwfMgrClose(OpenProtected(volume)));
        }

        internal static void Commit(string volume)
        {
            Run(volume, EwfApi.EwfMgrCommit);
        }

        internal static void CommitAndDisableLive(string volume)
        {
            Run(volume, EwfApi.EwfMgrCommitAndDisableLive);
        }

        internal static void CommitFile(string volume, FileInfo file)
        {
            // FullName gives the native call an absolute path even when the FileInfo was built
            // from a relative one.
            Run(volume, handle => EwfApi.EwfMgrCommitFile(handle, file.FullName));
        }

        internal static void Disable(string volume, bool commit)
        {
            Run(volume, handle => EwfApi.EwfMgrDisable(handle, commit));
        }

        internal static void Enable(string volume)
        {
            Run(volume, EwfApi.EwfMgrEnable);
        }

        internal static string GetDriveLetterFromVolumeName(string volumeName)
        {
            // The single returned char becomes a one-character string, so 'C' gives "C".
            return EwfApi.EwfMgrGetDriveLetterFromVolumeName(volumeName).ToString();
        }

        internal static byte[] GetPeristentData(string volume)
        {
            // The buffer is sized to the fixed native maximum of 32 bytes.
            var data = new byte[EwfApi.EWF_MAX_PERSISTENT_DATA];
            // The lambda captures data, so the native call fills the same array that is returned.
            // If the call fails, Run throws before the return is reached.
            Run(volume, handle => EwfApi.EwfMgrGetPeristentData(handle, data, (uint)data.Length));
            return data;
        }

        internal static void Restore(string volume)
        {
            Run(volume, EwfApi.EwfMgrRestore);
        }

        internal static void SetLevel(string volume, string description, int level, bool deleteLevel)
        {
            Run(volume, handle => EwfApi.EwfMgrSetLevel(handle, description, level, deleteLevel));
        }

        internal static void SetPeristentData(string volume, byte lpPersistentData, uint cbPersistentData)
        {
            Run(volume, handle => EwfApi.EwfMgrSetPeristentData(handle, ref lpPersistentData, cbPersistentData));
        }

        /// <summary>
        /// The native call takes the overlay store handle, not a protected volume handle.
        /// </summary>
        internal static nint GetOverlayStoreConfig(string volume)
        {
            return EwfApi.EwfMgrGetOverlayStoreConfig(OpenOverlayStore(false));
        }

        internal static nint OpenOverlayStore(bool openForAsyncIO)
        {
            return EwfApi.EwfMgrOpenOverlayStore(openForAsyncIO);
        }

        /// <summary>
        /// The store handle stays open, since the notification completes on it later.
        /// </summary>
        internal static void RegisterLowSpaceNotification(string volume, long freeBytesRemaining, nint overlapped)
        {
            // The store is opened with async I/O set to true, because the registration takes an
            // overlapped pointer.
            Check(EwfApi.EwfMgrRegisterLowSpaceNotification(OpenOverlayStore(true), freeBytesRemaining, overlapped));
        }

        internal static nint GetProtectedVolumeList()
        {
            return EwfApi.EwfMgrGetProtectedVolumeList();
        }

        /// <summary>
        /// Call VolumeNameListIsEmpty before each pop, and call VolumeNameListDelete once the list
        /// is done.
        /// </summary>
        internal static void VolumeNameEntryPop(nint volumeNameList)
        {
            EwfApi.EwfMgrVolumeNameEntryPop(volumeNameList);
        }

        internal static void VolumeNameListDelete(nint volumeNameList)
        {
            EwfApi.EwfMgrVolumeNameListDelete(volumeNameList);
        }

        internal static bool VolumeNameListIsEmpty(nint volumeNameList)
        {
            return EwfApi.EwfMgrVolumeNameListIsEmpty(volumeNameList);
        }

        internal static void ActivateHORM(string volume)
        {
            Run(volume, EwfApi.EwfMgrActivateHORM);
        }

        internal static void DeactivateHORM(string volume)
        {
            Run(volume, EwfApi.EwfMgrDeactivateHORM);
        }

        internal static bool IsHORMActivated(string volume)
        {
            var handle = OpenProtected(volume);
            try
            {
                // The native result is returned as it is, without Check, so a false result raises
                // no exception.
                return EwfApi.EwfMgIsHORMActivated(handle);
            }
            finally
            {
                EwfApi.EwfMgrClose(handle);
            }
        }

        /// <summary>
        /// Opens the volume, makes the call and closes the handle again; a failed call throws
        /// with the Win32 error it left.
        /// </summary>
        private static void Run(string volume, Func<nint, bool> call)
        {
            var handle = OpenProtected(volume);
            try
            {
                // Check runs before the finally block, so GetLastWin32Error reads the error left
                // by the call before EwfMgrClose can overwrite it.
                Check(call(handle));
            }
            finally
            {
                EwfApi.EwfMgrClose(handle);
            }
        }

        private static void Check(bool succeeded)
        {
            // A failed call that left error 5 throws a Win32Exception whose NativeErrorCode is 5.
            if (!succeeded)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
