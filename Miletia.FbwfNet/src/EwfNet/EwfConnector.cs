/*
 * Implements IEwfConnector by forwarding every call, with its arguments unchanged and its result
 * returned as is, to the static method of the same name on Ewf. The one exception is
 * IsEnabledOnCurrentSession, which calls IsEnableOnCurrentSession. The class keeps no fields, so
 * every instance behaves the same. Code written against IEwfConnector can be given another
 * implementation instead of calling Ewf directly.
 */
using System.IO;

namespace Miletia.EwfNet
{
    internal class EwfConnector : IEwfConnector
    {
        public void Checkpoint(string volume)
        {
            Ewf.Checkpoint(volume);
        }

        public void ClearCommand(string volume)
        {
            Ewf.ClearCommand(volume);
        }

        public void Close(string volume)
        {
            Ewf.Close(volume);
        }

        public void Commit(string volume)
        {
            Ewf.Commit(volume);
        }

        public void CommitAndDisableLive(string volume)
        {
            Ewf.CommitAndDisableLive(volume);
        }

        public void CommitFile(string volume, FileInfo file)
        {
            Ewf.CommitFile(volume, file);
        }

        public void Disable(string volume, bool commit)
        {
            Ewf.Disable(volume, commit);
        }

        public void Enable(string volume)
        {
            Ewf.Enable(volume);
        }

        public string GetDriveLetterFromVolumeName(string volumeName)
        {
            return Ewf.GetDriveLetterFromVolumeName(volumeName);
        }

        /// <summary>
        /// Returns whatever byte array Ewf produces; no copy or length check happens here.
        /// </summary>
        public byte[] GetPeristentData(string volume)
        {
            return Ewf.GetPeristentData(volume);
        }

        /// <summary>
        /// Unlike most members, this takes a native handle, such as one returned by OpenProtected,
        /// rather than a volume string.
        /// </summary>
        public nint GetProtectedVolumeConfig(nint volume)
        {
            return Ewf.GetProtectedVolumeConfig(volume);
        }

        public nint OpenProtected(string volume)
        {
            return Ewf.OpenProtected(volume);
        }

        public void Restore(string volume)
        {
            Ewf.Restore(volume);
        }

        public void SetLevel(string volume, string description, int level, bool deleteLevel)
        {
            Ewf.SetLevel(volume, description, level, deleteLevel);
        }

        /// <summary>
        /// Passes a single byte value and the separate count cbPersistentData through exactly as
        /// received.
        /// </summary>
        public void SetPeristentData(string volume, byte lpPersistentData, uint cbPersistentData)
        {
            Ewf.SetPeristentData(volume, lpPersistentData, cbPersistentData);
        }

        /// <summary>
        /// Takes a volume string but returns a raw nint, which the caller must marshal, for example
        /// into EwfOverlayStoreConfig.
        /// </summary>
        public nint GetOverlayStoreConfig(string volume)
        {
            return Ewf.GetOverlayStoreConfig(volume);
        }

        public nint OpenOverlayStore(bool openForAsyncIO)
        {
            return Ewf.OpenOverlayStore(openForAsyncIO);
        }

        public void RegisterLowSpaceNotification(string volume, long freeBytesRemaining, nint overlapped)
        {
            Ewf.RegisterLowSpaceNotification(volume, freeBytesRemaining, overlapped);
        }

        public nint GetProtectedVolumeList()
        {
            return Ewf.GetProtectedVolumeList();
        }

        /// <summary>
        /// These three take the nint list pointer returned by GetProtectedVolumeList.
        /// </summary>
        public void VolumeNameEntryPop(nint volumeNameList)
        {
            Ewf.VolumeNameEntryPop(volumeNameList);
        }

        public void VolumeNameListDelete(nint volumeNameList)
        {
            Ewf.VolumeNameListDelete(volumeNameList);
        }

        public bool VolumeNameListIsEmpty(nint volumeNameList)
        {
            return Ewf.VolumeNameListIsEmpty(volumeNameList);
        }

        public void ActivateHORM(string volume)
        {
            Ewf.ActivateHORM(volume);
        }

        public void DeactivateHORM(string volume)
        {
            Ewf.DeactivateHORM(volume);
        }

        public bool IsHORMActivated(string volume)
        {
            return Ewf.IsHORMActivated(volume);
        }

        public bool IsEnabledOnCurrentSession(string volume)
        {
            return Ewf.IsEnableOnCurrentSession(volume);
        }
    }
}
