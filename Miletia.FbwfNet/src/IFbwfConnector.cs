using System.Collections.Generic;
using System.IO;
using Miletia.FbwfNet.Api;
using Miletia.FbwfNet.Events;

namespace Miletia.FbwfNet {
    /// <summary>
    /// Managed surface over fbwflib.dll, so callers can supply another implementation. Paths are
    /// full paths ("c:\dir\file"); volumes are drive names such as "c:".
    /// </summary>
    public interface IFbwfConnector {
        void EnableFilter();

        void DisableFilter();

        bool IsFilterCurrentSessionEnabled();

        bool IsFilterNextSessionEnabled();

        void AddExclusion(string path);

        void AddExclusion(FileSystemInfo file);

        void RemoveExclusion(string path);

        void RemoveExclusion(FileSystemInfo file);

        List<FileSystemInfo> GetExclusionList(string volume, bool currentSession);

        List<FileSystemInfo> GetFilesCache(string volume);

        void CommitFile(FileInfo file);

        void RestoreFile(FileInfo file);

        FbwfMemoryUsage GetMemoryUsage();

        void SetCacheThreshold(uint threshold);

        void InitializeNotifications();

        void UninitializeNotifications();

        /// <summary>
        /// Registers handler on a named event that fbwflib signals once the free cache falls to
        /// threshold; dispose the returned event to stop listening.
        /// </summary>
        CacheThresholdEvent CacheThresholdNotification(string eventName, uint threshold, CacheThresholdEventHandler handler);
    }
}
