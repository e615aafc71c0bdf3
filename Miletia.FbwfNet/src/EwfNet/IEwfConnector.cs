/*
 * Abstraction over write-filter volume operations, which EwfConnector implements. Most members
 * identify the volume by a string. GetProtectedVolumeConfig takes a native handle instead, and the
 * volume-name list members take the pointer returned by GetProtectedVolumeList.
 */
using System.IO;

namespace Miletia.EwfNet
{
	public interface IEwfConnector
    {
        void Checkpoint(string volume);

        void ClearCommand(string volume);

        void Close(string volume);

        void Commit(string volume);

        void CommitAndDisableLive(string volume);

        void CommitFile(string volume, FileInfo file);

        void Disable(string volume, bool commit);

        void Enable(string volume);

        string GetDriveLetterFromVolumeName(string volumeName);

        byte[] GetPeristentData(string volume);

        nint GetProtectedVolumeConfig(nint handleVolume);

        nint OpenProtected(string lpVolume);

        void Restore(string volume);

        void SetLevel(string volume, string description, int level, bool deleteLevel);

        /// <summary>
        /// Takes one byte and a separate byte count rather than an array.
        /// </summary>
        void SetPeristentData(string volume, byte lpPersistentData, uint cbPersistentData);

        nint GetOverlayStoreConfig(string volume);

        /// <summary>
        /// Takes no volume and returns an nint for the overlay store.
        /// </summary>
        nint OpenOverlayStore(bool openForAsyncIO);

        void RegisterLowSpaceNotification(string volume, long freeBytesRemaining, nint overlapped);

        nint GetProtectedVolumeList();

        void VolumeNameEntryPop(nint volumeNameList);

        void VolumeNameListDelete(nint volumeNameList);

        bool VolumeNameListIsEmpty(nint volumeNameList);

        void ActivateHORM(string volume);

        void DeactivateHORM(string volume);

        bool IsHORMActivated(string volume);

        bool IsEnabledOnCurrentSession(string volume);
    }
}
