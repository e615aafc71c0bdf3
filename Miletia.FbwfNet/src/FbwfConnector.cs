using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Miletia.FbwfNet.Api;
using Miletia.FbwfNet.Events;
using Miletia.FbwfNet.Exceptions;

namespace Miletia.FbwfNet {
    /// <summary>
    /// Implements IFbwfConnector over FbwfApi; a call that does not return FBWF_STATUS_SUCCESS (0)
    /// throws.
    /// </summary>
    internal class FbwfConnector : IFbwfConnector {
        public void EnableFilter() {
            Check(FbwfApi.FbwfEnableFilter());
        }

        public void DisableFilter() {
            Check(FbwfApi.FbwfDisableFilter());
        }

        public bool IsFilterCurrentSessionEnabled() {
            bool currentSession, nextSession;
            Check(FbwfApi.FbwfIsFilterEnabled(out currentSession, out nextSession));
            return currentSession;
        }

        public bool IsFilterNextSessionEnabled() {
            bool currentSession, nextSession;
            Check(FbwfApi.FbwfIsFilterEnabled(out currentSession, out nextSession));
            return nextSession;
        }

        /// <summary>
        /// Exclusions take effect at the next session, so the filter must be enabled for it.
        /// </summary>
        public void AddExclusion(string path) {
            if (!IsFilterNextSessionEnabled())
                throw new WriteFilterDisableNextSession();
            Check(FbwfApi.FbwfAddExclusion(GetVolume(path), GetVolumePath(path)));
        }

        public void AddExclusion(FileSystemInfo file) {
            AddExclusion(file.FullName);
        }

        public void RemoveExclusion(string path) {
            if (!IsFilterNextSessionEnabled())
                throw new WriteFilterDisableNextSession();
            Check(FbwfApi.FbwfRemoveExclusion(GetVolume(path), GetVolumePath(path)));
        }

        public void RemoveExclusion(FileSystemInfo file) {
            RemoveExclusion(file.FullName);
        }

        /// <summary>
        /// The first call only asks for the buffer size. The buffer holds FbwfFSInfo records:
        /// next entry offset (0 on the last), name length in bytes, then the name relative to the
        /// volume.
        /// </summary>
        public List<FileSystemInfo> GetExclusionList(string volume, bool currentSession) {
            var result = new List<FileSystemInfo>();
            int size;
            FbwfApi.FbwfGetExclusionList(volume, currentSession ? 1 : 0, null, out size);
            if (size <= 0)
                return result;
            var buffer = new byte[size];
            Check(FbwfApi.FbwfGetExclusionList(volume, currentSession ? 1 : 0, buffer, out size));
            for (var offset = 0; offset + 8 <= size; ) {
                var next = BitConverter.ToInt32(buffer, offset);
                var length = BitConverter.ToInt32(buffer, offset + 4);
                result.Add(ToFileSystemInfo(volume, Encoding.Unicode.GetString(buffer, offset + 8, length)));
                if (next == 0)
                    break;
                offset += next;
            }
            return result;
        }

        public List<FileSystemInfo> GetFilesCache(string volume) {
            if (!IsFilterCurrentSessionEnabled())
                throw new WriteFilterDisableCurrentSession();
            var result = new List<FileSystemInfo>();
            FbwfCacheDetail detail;
            var size = (ulong)Marshal.SizeOf(typeof(FbwfCacheDetail));
            var status = FbwfApi.FbwfFindFirst(volume, out detail, ref size);
            try {
                while (status == 0) {
                    result.Add(ToFileSystemInfo(volume, new string(detail.FileName)));
                    size = (ulong)Marshal.SizeOf(typeof(FbwfCacheDetail));
                    status = FbwfApi.FbwfFindNext(out detail, ref size);
                }
            }
            finally {
                FbwfApi.FbwfFindClose();
            }
            return result;
        }

        public void CommitFile(FileInfo file) {
            if (!IsFilterCurrentSessionEnabled())
                throw new WriteFilterDisableCurrentSession();
            Check(FbwfApi.FbwfCommitFile(GetVolume(file.FullName), GetVolumePath(file.FullName)));
        }

        public void RestoreFile(FileInfo file) {
            if (!IsFilterCurrentSessionEnabled())
                throw new WriteFilterDisableCurrentSession();
            Check(FbwfApi.FbwfRestoreFile(GetVolume(file.FullName), GetVolumePath(file.FullName)));
        }

        public FbwfMemoryUsage GetMemoryUsage() {
            FbwfMemoryUsage memoryUsage;
            Check(FbwfApi.FbwfGetMemoryUsage(out memoryUsage));
            return memoryUsage;
        }

        public void SetCacheThreshold(uint threshold) {
            Check(FbwfApi.FbwfSetCacheThreshold(threshold));
        }

        public void InitializeNotifications() {
            Check(FbwfApi.FbwfInitializeNotifications());
        }

        public void UninitializeNotifications() {
            Check(FbwfApi.FbwfUninitializeNotifications());
        }

        public CacheThresholdEvent CacheThresholdNotification(string eventName, uint threshold, CacheThresholdEventHandler handler) {
            var notification = new CacheThresholdEvent(eventName);
            notification.CacheThreshold += handler;
            Check(FbwfApi.FbwfCacheThresholdNotification(threshold, new IntPtr(notification.Handle)));
            return notification;
        }

        /// <summary>
        /// "c:\dir\file" gives "c:".
        /// </summary>
        private static string GetVolume(string path) {
            return Path.GetPathRoot(path).TrimEnd('\\');
        }

        /// <summary>
        /// "c:\dir\file" gives "\dir\file", the form fbwflib takes next to the volume.
        /// </summary>
        private static string GetVolumePath(string path) {
            return path.Substring(GetVolume(path).Length);
        }

        private static FileSystemInfo ToFileSystemInfo(string volume, string volumePath) {
            var path = volume + volumePath.Split('\0')[0];
            return Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
        }

        private static void Check(ulong status) {
            if (status != 0)
                throw new InvalidOperationException(string.Format("fbwflib call failed with status 0x{0:X}", status));
        }
    }
}
