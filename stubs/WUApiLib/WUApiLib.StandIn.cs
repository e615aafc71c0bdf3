// Stand-in for the Windows Update Agent API type library (WUApiLib, wuapi.dll COM), which no
// package registry serves. It declares the members the patch management (017) and the Windows
// adapter (057) call, next to the interop part that 017 holds in src/WUApiLib/WUApiLib.cs. The update collection is a working in-memory list; every
// call that needs the Windows Update service reports that the service is not available here.
using System;
using System.Collections;
using System.Collections.Generic;
using Miletia.Common.PatchManagement.WindowsUpdate;

namespace WUApiLib
{
    public interface IUpdateIdentity
    {
        string UpdateID { get; }
        int RevisionNumber { get; }
    }

    public interface IStringCollection : IEnumerable
    {
        int Count { get; }
        string this[int index] { get; }
    }

    public interface IUpdate
    {
        IUpdateIdentity Identity { get; }
        string Title { get; }
        string Description { get; }
        bool AutoSelectOnWebSites { get; }
        ICategoryCollection Categories { get; }
        DeploymentAction DeploymentAction { get; }
        bool EulaAccepted { get; }
        string EulaText { get; }
        IInstallationBehavior InstallationBehavior { get; }
        IInstallationBehavior UninstallationBehavior { get; }
        bool IsDownloaded { get; }
        bool IsInstalled { get; }
        bool IsMandatory { get; }
        bool IsUninstallable { get; }
        IStringCollection KBArticleIDs { get; }
        DateTime LastDeploymentChangeTime { get; }
        decimal MaxDownloadSize { get; }
        IStringCollection MoreInfoUrls { get; }
        string MsrcSeverity { get; }
        IStringCollection SupersededUpdateIDs { get; }
        UpdateType Type { get; }
        void AcceptEula();
    }

    public interface IUpdate2 : IUpdate
    {
        bool RebootRequired { get; }
        bool IsPresent { get; }
        IStringCollection CveIDs { get; }
    }

    public interface IUpdate5 : IUpdate2
    {
        AutoDownloadMode AutoDownload { get; }
        AutoSelectionMode AutoSelection { get; }
    }

    public interface IUpdateCollection : IEnumerable
    {
        int Count { get; }
        IUpdate this[int index] { get; }
        int Add(IUpdate update);
    }

    /// <summary>
    /// An ordered list of updates, as given to a downloader or an installer.
    /// </summary>
    public class UpdateCollection : IUpdateCollection
    {
        private readonly List<IUpdate> _updates = new List<IUpdate>();

        public int Count => _updates.Count;

        public IUpdate this[int index] => _updates[index];

        public int Add(IUpdate update)
        {
            _updates.Add(update);
            return _updates.Count - 1;
        }

        public IEnumerator GetEnumerator() => _updates.GetEnumerator();
    }

    public interface IUpdateHistoryEntry
    {
        UpdateOperation Operation { get; }
        OperationResultCode ResultCode { get; }
        int HResult { get; }
        DateTime Date { get; }
        IUpdateIdentity UpdateIdentity { get; }
        string Title { get; }
        string Description { get; }
        string ClientApplicationID { get; }
        ServerSelection ServerSelection { get; }
        string ServiceID { get; }
        string SupportUrl { get; }
    }

    public interface IUpdateHistoryEntry2 : IUpdateHistoryEntry
    {
        ICategoryCollection Categories { get; }
    }

    public interface IUpdateHistoryEntryCollection : IEnumerable
    {
        int Count { get; }
        IUpdateHistoryEntry this[int index] { get; }
    }

    public interface IUpdateSearcher
    {
        bool IncludePotentiallySupersededUpdates { get; set; }
        ISearchResult Search(string criteria);
        int GetTotalHistoryCount();
        IUpdateHistoryEntryCollection QueryHistory(int startIndex, int count);
    }

    public interface IDownloadCompletedCallbackArgs
    {
    }

    public interface IInstallationCompletedCallbackArgs
    {
    }

    /// <summary>
    /// The Windows Update reboot state of the machine (created from its CLSID by the callers).
    /// </summary>
    public interface SystemInformation
    {
        bool RebootRequired { get; }
    }

    /// <summary>
    /// Raised by every call that needs the Windows Update service.
    /// </summary>
    internal static class WindowsUpdateAgent
    {
        internal static Exception NotAvailable()
        {
            return new PlatformNotSupportedException("The Windows Update Agent is not available on this system");
        }
    }

    public class UpdateSession
    {
        public string ClientApplicationID { get; set; }

        public IUpdateSearcher CreateUpdateSearcher() => throw WindowsUpdateAgent.NotAvailable();
    }

    public class AutomaticUpdates
    {
        public bool ServiceEnabled => throw WindowsUpdateAgent.NotAvailable();

        public IAutomaticUpdatesResults Results => throw WindowsUpdateAgent.NotAvailable();

        public void DetectNow() => throw WindowsUpdateAgent.NotAvailable();
    }

    public class UpdateDownloader
    {
        public string ClientApplicationID { get; set; }

        public UpdateCollection Updates { get; set; }

        public IDownloadJob BeginDownload(object onProgressChanged, object onCompleted, object state) => throw WindowsUpdateAgent.NotAvailable();

        public IDownloadResult EndDownload(IDownloadJob job) => throw WindowsUpdateAgent.NotAvailable();
    }

    public class UpdateInstaller
    {
        public string ClientApplicationID { get; set; }

        public UpdateCollection Updates { get; set; }

        public IInstallationJob BeginInstall(object onProgressChanged, object onCompleted, object state) => throw WindowsUpdateAgent.NotAvailable();

        public IInstallationResult EndInstall(IInstallationJob job) => throw WindowsUpdateAgent.NotAvailable();
    }
}
