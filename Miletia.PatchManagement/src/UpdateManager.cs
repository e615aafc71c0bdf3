/*
 * Reads Windows Update history, searches for available updates and installs one update by
 * identifier, all through the Windows Update Agent COM API. One UpdateSession and one
 * AutomaticUpdates object, created in the constructor, serve every history query, search and
 * forced detection. Searches go through SearchUpdates. If the registry holds a stored detection
 * error, it clears that error, forces a new detection and waits for it before delegating to a
 * WindowsUpdateSearcher. Results are mapped into Update or UpdateHistoryEntry records, with COM
 * reads guarded so that one unreadable entry does not abort the whole list. Install downloads and
 * installs on a worker thread, publishes status messages to the supervisor, and then asks it to
 * refresh its history and update lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Miletia.Common;
using Miletia.Common.Logging;
using Miletia.Common.Mqtt.PatchManagement;
using Miletia.Common.PatchManagement;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Common.Utils;
using Miletia.Common.Windows.RegistryUtils;
using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;
using WUApiLib;
using Microsoft.Win32;

namespace Miletia.PatchManagement
{
    /// <summary>
    /// Implements IUpdateManager on top of the COM session. The property getters read the registry
    /// or COM on every access rather than caching, except the last search date, which keeps its
    /// last good value.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class UpdateManager : IUpdateManager
    {
        /// <summary>
        /// Key under HKLM holding the LastError DWORD of the most recent detection.
        /// AutomaticUpdatesLastError reads it, and SearchUpdates deletes it before forcing a new
        /// detection.
        /// </summary>
        private const string WU_DETECT_RESULT_REGISTRY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Detect";
        /// <summary>
        /// Policy key whose DisableWindowsUpdateAccess value decides AccessDisabled.
        /// </summary>
        private const string WU_ACCESS_DISABLED_REGISTRY_KEY = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
        /// <summary>
        /// Category names that classify an entry as a definition update in both ProcessCategories
        /// overloads. They are compared with ==, so the match is exact and case-sensitive.
        /// </summary>
        private const string WU_CATEGORY_WINDOWS_DEFENDER = "Windows Defender";
        private const string WU_CATEGORY_MICROSOFT_DEFENDER_ANTIVIRUS = "Microsoft Defender Antivirus";

        #region [Fields]

        private readonly ILogger _logger;
        private readonly IPatchManagementSupervisor _supervisor;
        /// <summary>
        /// Used for the service state, the last search date and DetectNow during error recovery in
        /// SearchUpdates.
        /// </summary>
        private readonly AutomaticUpdates _automaticUpdates;
        /// <summary>
        /// Every history searcher and every WindowsUpdateSearcher is built from this one session,
        /// so they all share its client application ID.
        /// </summary>
        private readonly UpdateSession _updateSession;

        /// <summary>
        /// Last successfully read search date. It starts at MinValue, so until a real date is read,
        /// the polling loop in SearchUpdates never sees a date later than its start time.
        /// </summary>
        private DateTime _lastAutomaticUpdatesSearch;

        #endregion

        public UpdateManager(IPatchManagementSupervisor supervisor)
        {
            _logger = Logger.GetLogger(this);
            _supervisor = supervisor;
            // Falls back to an empty string when no application name is configured.
            _updateSession = new UpdateSession { ClientApplicationID = OemConfiguration.ApplicationName ?? "" };
            _automaticUpdates = new AutomaticUpdates();
            _lastAutomaticUpdatesSearch = DateTime.MinValue;
        }

        #region [UpdateManager implementation]

        public bool AutomaticUpdatesServiceEnabled => _automaticUpdates.ServiceEnabled;

        public DateTime LastAutomaticUpdatesSearch
        {
            get
            {
                // The getter refreshes the cached field as a side effect. A read that yields a
                // date replaces it, while a non-date value or a COMException keeps the previous
                // one. For example, if the first read fails, MinValue is returned.
                _lastAutomaticUpdatesSearch = ReadLastSearchDate(() => _automaticUpdates.Results?.LastSearchSuccessDate,
                    _lastAutomaticUpdatesSearch,
                    exception => _logger.Warn($"Windows Update last search date is unavailable (HRESULT=0x{exception.ErrorCode:X8}); keeping the last known date.", exception));

                return _lastAutomaticUpdatesSearch;
            }
        }

        /// <summary>Reads the Windows Update last search date, which the WUA API may expose as an invalid COM VARIANT (<c>VT_ERROR</c>) while the date is not yet available.</summary>
        internal static DateTime ReadLastSearchDate(Func<object> readDate, DateTime lastKnownDate, Action<COMException> reportError)
        {
            try
            {
                // SpecifyKind only relabels the value as UTC and does not shift it, so 10:00 stays
                // 10:00. Any non-DateTime result, including null, falls back to the last known
                // date.
                return readDate() is DateTime lastSearchDate
                    ? DateTime.SpecifyKind(lastSearchDate, DateTimeKind.Utc)
                    : lastKnownDate;
            }
            catch (COMException exception)
            {
                // Only COMException is absorbed. Any other exception from readDate reaches the
                // caller.
                reportError(exception);
                return lastKnownDate;
            }
        }

        /// <summary>
        /// A missing policy key counts as disabled. If the key exists but the value is absent,
        /// GetValue returns the default 0, which means enabled. For a DWORD, only 1 means disabled:
        /// 0 and 2 both give false. A non-int value leaves the initial true.
        /// </summary>
        public bool AccessDisabled
        {
            get
            {
                var disabled = true;
                var registryKey = Registry.LocalMachine.OpenSubKey(WU_ACCESS_DISABLED_REGISTRY_KEY, false);

                if (registryKey != null)
                {
                    var value = registryKey.GetValue("DisableWindowsUpdateAccess", 0);
                    if (value is int val)
                    {
                        disabled = val == 1;
                    }
                    registryKey.Close();
                }

                return disabled;
            }
        }

        /// <summary>
        /// Gives null when the key is missing or LastError is absent or not an int. Otherwise the
        /// DWORD is turned into an exception by Utils.GetExceptionFromHResult.
        /// </summary>
        public Exception AutomaticUpdatesLastError
        {
            get
            {
                Exception ex = null;
                var registryKey = Registry.LocalMachine.OpenSubKey(WU_DETECT_RESULT_REGISTRY_KEY, false);

                if (registryKey != null)
                {
                    var value = registryKey.GetValue("LastError");
                    if (value is int val)
                    {
                        ex = Utils.GetExceptionFromHResult(val);
                    }
                    registryKey.Close();
                }
                return ex;
            }
        }

        /// <summary>
        /// Explicit interface member that forwards to the private implementation.
        /// </summary>
        UpdateHistoryEntry[] IUpdateManager.GetHistory()
        {
            return GetHistory();
        }

        /// <summary>
        /// Fetches the whole history in one QueryHistory call and walks it from the last index to
        /// the first. Each accepted entry is numbered with a 1-based index that feeds its
        /// thumbprint. The accepted entries are then returned sorted by date, oldest first.
        /// </summary>
        private UpdateHistoryEntry[] GetHistory()
        {
            IList<UpdateHistoryEntry> history = new List<UpdateHistoryEntry>();
            _logger.Debug("Start to retrieve the Windows Update history using wuapi");
            var updateSearcher = _updateSession.CreateUpdateSearcher();
            // With a count of zero, QueryHistory is skipped and an empty array is returned.
            int count = updateSearcher.GetTotalHistoryCount();
            _logger.Debug($"Windows Update history having {count} entries");
            if (count > 0)
            {
                var updates = updateSearcher.QueryHistory(0, count);
                for (var i = count - 1; i >= 0; i--)
                {
                    // Some COM objects may fail to be read (including VT_ERROR by WUApi)
                    IUpdateHistoryEntry entry;
                    try
                    {
                        entry = updates[i];
                    }
                    catch (COMException)
                    {
                        continue;
                    }
                    if (entry == null)
                    {
                        continue;
                    }

                    // Entries for Appx packages are left out of the history.
                    if (!PatchManagementUtils.IsAppxPackage(entry))
                    {
                        // The index counts accepted entries in walk order. If the entries at i=5
                        // and i=4 are accepted, they get 1 and 2. If i=4 is rejected instead, i=3
                        // gets 2, so filtering changes every later index.
                        if (TryCreateEntry(entry, history.Count + 1, out var historyEntry))
                        {
                            history.Add(historyEntry);
                        }
                    }
                }
            }

            _logger.Info($"End to retrieve the Windows Update history using wuapi, {history.Count} valid entries found on {count}");
            // OrderBy is stable, so entries with equal dates keep their walk order.
            return history.OrderBy(x => x.Date).ToArray();
        }

        // Some COM objects may fail to be read (including VT_ERROR by WUApi)
        private UpdateOperation GetUpdateOperation(IUpdateHistoryEntry entry)
        {
            try
            {
                return entry.Operation;
            }
            catch (COMException) { }

            return UpdateOperation.Unknown;
        }
        /// <summary>
        /// Same pattern as GetUpdateOperation: a failed COM read gives Unknown instead of dropping
        /// the entry.
        /// </summary>
        private OperationResultCode GetResultCode(IUpdateHistoryEntry entry)
        {
            try
            {
                return entry.ResultCode;
            }
            catch (COMException) { }

            return OperationResultCode.Unknown;
        }
        private ServerSelection GetServerSelection(IUpdateHistoryEntry entry)
        {
            try
            {
                return entry.ServerSelection;
            }
            catch (COMException) { }

            return ServerSelection.Unknown;
        }

        /// <summary>
        /// A null entry is the only failure thrown to the caller, because that check sits outside
        /// the try. Validation failures and COM read errors inside the try are logged at debug
        /// level and reported as false with a null output.
        /// </summary>
        private bool TryCreateEntry(IUpdateHistoryEntry entry, int index, out UpdateHistoryEntry historyEntry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }

            try
            {
                var updateIdentifier = PatchManagementUtils.GetUpdateIdentifier(entry);
                if (!updateIdentifier.HasValue)
                {
                    throw new ArgumentException($"The update identifier of the history entry is invalid", nameof(entry));
                }

                // The date is relabeled as local time without conversion. The minimum-date check
                // uses the raw value, so entries dated before Utils.UnixMinimumDateTime are
                // rejected.
                var date = DateTime.SpecifyKind(entry.Date, DateTimeKind.Local);
                if (entry.Date < Utils.UnixMinimumDateTime)
                {
                    throw new ArgumentException($"The date of the history entry is invalid", nameof(entry));
                }

                if (string.IsNullOrWhiteSpace(entry.Title))
                {
                    throw new ArgumentException($"The title of the history entry is invalid", nameof(entry));
                }

                _logger.Debug($"Create entry {entry.Title} ({updateIdentifier})");

                // These three fields use the guarded readers, so an unreadable value becomes
                // Unknown, while an unreadable or invalid identifier, date or title rejects the
                // entry.
                var operation = GetUpdateOperation(entry);
                var resultCode = GetResultCode(entry);
                var serverSelection = GetServerSelection(entry);

                // The thumbprint hashes the position index together with identifier, date,
                // operation and result code. It is therefore only as stable as the ordering and
                // filtering of the accepted entries.
                historyEntry = new UpdateHistoryEntry
                {
                    UpdateIdentifier = updateIdentifier.Value,
                    Title = entry.Title,
                    Date = date,
                    ResultCode = resultCode,
                    Operation = operation,
                    Description = entry.Description,
                    ServerSelection = serverSelection,
                    Thumbprint = Utils.GetThumbprint(HashAlgorithmType.SHA256, index, updateIdentifier, date, operation, resultCode)
                };

                // A null or unparseable support URL leaves SupportUrl unset.
                if (Uri.TryCreate(entry.SupportUrl, UriKind.RelativeOrAbsolute, out var supportUri))
                {
                    historyEntry.SupportUrl = supportUri;
                }

                // An empty GUID is treated as no service identifier.
                if (Guid.TryParse(entry.ServiceID, out var serviceID) && serviceID != Guid.Empty)
                {
                    historyEntry.ServiceIdentifier = serviceID;
                }

                var errorException = Utils.GetExceptionFromHResult(entry.HResult);
                if (errorException != null)
                {
                    // Formatted as lowercase, zero-padded hex. An HResult of -1 becomes
                    // "0xffffffff".
                    historyEntry.ErrorCode = $"0x{errorException.HResult:x8}";
                    historyEntry.ErrorMessage = errorException.Message;
                }

                // Entries that do not implement IUpdateHistoryEntry2 pass null for the categories.
                ProcessCategories((entry as IUpdateHistoryEntry2)?.Categories, ref historyEntry);
                return true;
            }
            catch (Exception exception)
            {
                _logger.Debug("Unable to create entry", exception);
            }

            historyEntry = null;
            return false;
        }

        /// <summary>
        /// Classifies a history entry. It becomes Driver when FindKbArticle finds nothing in the
        /// title. Otherwise, while the category is still Unknown, a matching category name gives
        /// Definition. Any other entry with categories gives Optional, and an entry with no
        /// categories gives Critical.
        /// </summary>
        private void ProcessCategories(ICategoryCollection categories, ref UpdateHistoryEntry entry)
        {
            if (!PatchManagementUtils.FindKbArticle(entry.Title, out _))
            {
                entry.Category = UpdateCategory.Driver;
            }

            if (categories.Count > 0)
            {
                foreach (ICategory category in categories)
                {
                    // Once a category is set, including Driver from the title check, later
                    // categories cannot overwrite it.
                    if (entry.Category == UpdateCategory.Unknown)
                    {
                        var name = category.Name;
                        if (name == WU_CATEGORY_WINDOWS_DEFENDER || name == WU_CATEGORY_MICROSOFT_DEFENDER_ANTIVIRUS)
                        {
                            entry.Category = UpdateCategory.Definition;
                        }
                    }
                }

                if (entry.Category == UpdateCategory.Unknown)
                {
                    entry.Category = UpdateCategory.Optional;
                }
            }
            else
            {
                // Critical is used only when the collection is empty and nothing earlier has set a
                // category.
                if (entry.Category == UpdateCategory.Unknown)
                {
                    entry.Category = UpdateCategory.Critical;
                }
            }
        }

        Update[] IUpdateManager.GetUpdates(Guid? updateId)
        {
            return GetUpdates(updateId);
        }

        /// <summary>
        /// Searches by update ID and keeps only results whose identity parses back to the requested
        /// GUID. Among those, it returns the one with the highest revision; a missing identity
        /// counts as revision 0. For example, matches at revisions 200 and 201 give the 201 update.
        /// It returns null when nothing matches, and an empty GUID is rejected before searching.
        /// </summary>
        private IUpdate SearchUpdate(Guid identifier, TimeSpan timeout = default)
        {
            if (identifier == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(identifier));
            }

            // DeploymentAction=* includes updates in any deployment state for this ID.
            var criterion = $"(UpdateID='{identifier}' AND DeploymentAction=*)";
            var searchResult = SearchUpdates(criterion, timeout);
            var matchedUpdates = new List<IUpdate>();

            // Unfortunately a bug in Windows API case the update is not reported with identifier with the value of criterion (new revision)
            // So we have to enumerate result (if any) to detect the one (by revision) to use
            foreach (IUpdate update in searchResult)
            {
                if (Guid.TryParse(update.Identity?.UpdateID, out var updateIdentifier) && updateIdentifier == identifier)
                {
                    matchedUpdates.Add(update);
                }
            }

            if (matchedUpdates.Count == 0)
            {
                return null;
            }

            var maxRevisions = matchedUpdates.Select(u => u.Identity?.RevisionNumber ?? 0).Max();

            // SingleOrDefault expects exactly one match at the top revision.
            return matchedUpdates.SingleOrDefault(x => x.Identity.RevisionNumber == maxRevisions);
        }

        /// <summary>
        /// A default timeout is replaced by the CheckUpdatesTimeout setting. When a stored
        /// detection error exists, the error is deleted and DetectNow is called. The method then
        /// polls until the last search date passes the detection start, a new error appears or ten
        /// minutes elapse, and only after that does the actual search run.
        /// </summary>
        private IUpdateCollection SearchUpdates(string criterion, TimeSpan timeout = default)
        {
            if (timeout == default)
            {
                timeout = _supervisor.Settings.CheckUpdatesTimeout;
            }

            var lastError = AutomaticUpdatesLastError;
            if (lastError != null)
            {
                _logger.Info($"Automatic updates raise an error on the last search : {lastError.Message}");
                _logger.Info($"Delete the error and start a new detection.");
                // Opened writable so that the stale LastError can be deleted. Because it is gone,
                // any LastError seen while polling belongs to the new detection.
                var registryKey = Registry.LocalMachine.OpenSubKey(WU_DETECT_RESULT_REGISTRY_KEY, true);
                if (registryKey != null)
                {
                    registryKey.DeleteValue("LastError");
                    registryKey.Close();
                }

                // Captured in UTC before DetectNow, to be compared with the UTC-labeled date from
                // LastAutomaticUpdatesSearch.
                var lastDetection = DateTime.UtcNow;
                var stopwatch = Stopwatch.StartNew();
                _automaticUpdates.DetectNow();

                var timestamp = TimeSpan.FromMinutes(10);
                // The check comes after each 10-second sleep, so waiting can run to about 10
                // minutes 10 seconds, roughly 60 polls.
                while (stopwatch.Elapsed < timestamp)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(10));

                    // Each access to this property re-reads the COM date and updates the cached
                    // field.
                    if (LastAutomaticUpdatesSearch > lastDetection)
                    {
                        _logger.Info($"Detection duration: {stopwatch.Elapsed:g}");
                        break;
                    }

                    var lastDetectError = AutomaticUpdatesLastError;
                    if (lastDetectError != null)
                    {
                        stopwatch.Stop();
                        // A new detection error aborts the search with SearchUpdatesFailed and
                        // wraps that error.
                        throw new PatchManagementException(PatchManagementError.SearchUpdatesFailed, lastDetectError);
                    }
                }

                // On timeout no exception is thrown; the search below still runs.
                stopwatch.Stop();
            }

            // Whether superseded updates are included comes from the supervisor settings.
            var searcher = new WindowsUpdateSearcher(_updateSession, _supervisor.Settings.IncludeSupersededUpdates);
            return searcher.SearchUpdates(criterion, timeout);
        }

        /// <summary>
        /// With an ID, searches that update in any install state; without one, searches all updates
        /// that are not installed. Each result is mapped by CreateFrom. An update that fails to map
        /// is logged and skipped, and the rest are returned sorted by LastDeploymentChangeTime.
        /// </summary>
        private Update[] GetUpdates(Guid? updateId = null, TimeSpan timeout = default)
        {
            IList<Update> updates = new List<Update>();
            _logger.Debug("Start to retrieve the Windows Updates using wuapi");

            var criterion = updateId.HasValue ? $"(UpdateID='{updateId}' AND DeploymentAction=*)" : "(IsInstalled=0 AND DeploymentAction=*)";
            IUpdateCollection searchResult;
            try
            {
                searchResult = SearchUpdates(criterion, timeout);
            }
            catch (COMException exception)
            {
                // The search is reported as unavailable only when this specific HRESULT coincides
                // with the access-disabled policy. The same code without the policy is rethrown
                // unchanged.
                if (exception.ErrorCode == unchecked((int)0x8024002E) && AccessDisabled)
                {
                    throw new PatchManagementException(PatchManagementError.SearchUpdatesUnavailable, exception);
                }

                // A bare throw keeps the original stack trace.
                throw;
            }

            foreach (IUpdate update in searchResult)
            {
                try
                {
                    var item = CreateFrom(update);
                    updates.Add(item);
                }
                catch (Exception exception)
                {
                    _logger.Error("Unable to create update from Windows Update API", exception);
                }
            }

            _logger.Debug($"End to retrieve the Windows Update history using wuapi, {updates.Count} entries found");
            return updates.OrderBy(x => x.LastDeploymentChangeTime).ToArray();
        }

        /// <summary>
        /// Fails with CreateUpdateFailed before reading any other property when the identifier is
        /// empty. Fields that come from the optional IUpdate2 and IUpdate5 interfaces stay null
        /// when the COM object lacks them. An AccessViolationException is wrapped with the update
        /// ID and title; other exceptions go unchanged to GetUpdates, which logs and skips the
        /// update.
        /// </summary>
        private Update CreateFrom(IUpdate update)
        {
            if (update == null)
            {
                throw new ArgumentNullException(nameof(update));
            }

            var identifier = PatchManagementUtils.GetIdentifier(update);
            if (identifier == Guid.Empty)
            {
                throw new PatchManagementException(PatchManagementError.CreateUpdateFailed, null);
            }

            try
            {
                var update2 = update as IUpdate2;
                var update5 = update as IUpdate5;

                var eula = update.EulaText?.Trim();
                // Relabeled as local time without conversion, matching how history dates are
                // handled.
                var lastDeploymentChange = DateTime.SpecifyKind(update.LastDeploymentChangeTime, DateTimeKind.Local);

                var result = new Update
                {
                    Culture = System.Globalization.CultureInfo.CurrentCulture,
                    EulaAccepted = update.EulaAccepted,
                    Eula = eula,
                    Identifier = identifier,
                    Title = update.Title,
                    AutoSelectOnWebSites = update.AutoSelectOnWebSites,
                    LastDeploymentChangeTime = lastDeploymentChange,
                    IsDownloaded = update.IsDownloaded,
                    IsInstalled = update.IsInstalled,
                    Description = update.Description,
                    DeploymentAction = update.DeploymentAction,
                    IsMandatory = update.IsMandatory,
                    IsUninstallable = update.IsUninstallable,
                    MaxDownloadSize = Convert.ToDouble(update.MaxDownloadSize),
                    RebootRequired = update2?.RebootRequired,
                    IsPresent = update2?.IsPresent,
                    Type = update.Type
                };

                ProcessCategories(update.Categories, ref result);

                var kbArticles = new List<string>();
                foreach (string kb in update.KBArticleIDs)
                {
                    // Adds the KB prefix, so "5005565" becomes "KB5005565".
                    kbArticles.Add($"KB{kb}");
                }

                // An empty list is stored as null rather than an empty array. The same rule
                // applies to the other lists built below.
                result.KBArticles = kbArticles.Count == 0 ? null : kbArticles.ToArray();

                IList<Uri> moreInfoUrls = new List<Uri>();
                foreach (var url in update.MoreInfoUrls)
                {
                    // The COM collection yields objects, so each is cast to string before parsing.
                    // Unparseable entries are dropped.
                    if (Uri.TryCreate((string)url, UriKind.RelativeOrAbsolute, out var uri))
                    {
                        moreInfoUrls.Add(uri);
                    }
                }

                result.MoreInfoUrls = moreInfoUrls.Count == 0 ? null : moreInfoUrls.ToArray();

                if (update5 != null)
                {
                    result.AutoDownload = update5.AutoDownload;
                    result.AutoSelection = update5.AutoSelection;
                }

                if (update.InstallationBehavior != null)
                {
                    result.InstallationCanRequestUserInput = update.InstallationBehavior.CanRequestUserInput;
                    result.InstallationImpact = update.InstallationBehavior.Impact;
                    result.InstallationRebootBehavior = update.InstallationBehavior.RebootBehavior;
                }

                // Enum.TryParse is case-sensitive here, so a null or unmatched severity string
                // becomes Unspecified.
                if (update.MsrcSeverity != null && Enum.TryParse<MSRCSeverity>(update.MsrcSeverity, out var severity))
                {
                    result.Severity = severity;
                }
                else
                {
                    result.Severity = MSRCSeverity.Unspecified;
                }

                if (update.SupersededUpdateIDs.Count > 0)
                {
                    IList<Guid> supersededUpdates = new List<Guid>();
                    foreach (var superseded in update.SupersededUpdateIDs)
                    {
                        // Unparseable or empty GUIDs are dropped. If all are dropped,
                        // SupersededUpdates is null.
                        if (Guid.TryParse((string)superseded, out var supersededUpdateId) && supersededUpdateId != Guid.Empty)
                        {
                            supersededUpdates.Add(supersededUpdateId);
                        }
                    }
                    result.SupersededUpdates = supersededUpdates.Count == 0 ? null : supersededUpdates.ToArray();
                }

                // When update2 is null, the lifted comparison null > 0 is false, so the CVE block
                // is skipped.
                if (update2?.CveIDs.Count > 0)
                {
                    IList<string> cves = new List<string>();
                    foreach (string cve in update2.CveIDs)
                    {
                        if (!string.IsNullOrWhiteSpace(cve))
                        {
                            cves.Add(cve);
                        }
                    }
                    result.CommonVulnerabilitiesAndExposures = cves.Count == 0 ? null : cves.ToArray();
                }

                // Uninstall behavior is copied only for uninstallable updates that expose a
                // behavior object.
                if (update.IsUninstallable && update.UninstallationBehavior != null)
                {
                    result.UninstallationCanRequestUserInput = update.UninstallationBehavior.CanRequestUserInput;
                    result.UninstallationImpact = update.UninstallationBehavior.Impact;
                    result.UninstallationRebootBehavior = update.UninstallationBehavior.RebootBehavior;
                }

                return result;
            }
            catch (AccessViolationException exception)
            {
                throw new PatchManagementException(PatchManagementError.CreateUpdateProcessFailed, new object[] { update.Identity.UpdateID, update.Title }, exception);
            }
        }

        /// <summary>
        /// Classifies an update: Driver comes from the update type, not the title. It also builds
        /// Category records only for categories whose ID parses to a non-empty GUID, filling the
        /// array from the front. Enum.Parse throws for a type string that is not in CategoryType,
        /// and that ends CreateFrom for the update. Definition, Optional and Critical follow the
        /// same precedence as the history overload.
        /// </summary>
        private void ProcessCategories(ICategoryCollection categories, ref Update update)
        {
            if (update.Type == UpdateType.Driver)
            {
                update.Category = UpdateCategory.Driver;
            }

            if (categories.Count > 0)
            {
                var index = 0;
                // The array is sized to the full category count, even though categories with
                // invalid IDs get no record.
                var list = new Category[categories.Count];

                foreach (ICategory category in categories)
                {
                    if (Guid.TryParse(category.CategoryID, out var guid) && guid != Guid.Empty)
                    {
                        list[index++] = new Category
                        {
                            Culture = System.Globalization.CultureInfo.CurrentCulture,
                            Description = category.Description,
                            Identifier = guid,
                            Name = category.Name,
                            Type = (CategoryType)(Enum.Parse(typeof(CategoryType), category.Type)),
                        };
                    }

                    if (update.Category == UpdateCategory.Unknown)
                    {
                        var name = category.Name;
                        if (name == WU_CATEGORY_WINDOWS_DEFENDER || name == WU_CATEGORY_MICROSOFT_DEFENDER_ANTIVIRUS)
                        {
                            update.Category = UpdateCategory.Definition;
                        }
                    }
                }

                if (update.Category == UpdateCategory.Unknown)
                {
                    update.Category = UpdateCategory.Optional;
                }

                if (list.Length > 0)
                {
                    update.Categories = list.ToArray();
                }
            }
            else
            {
                if (update.Category == UpdateCategory.Unknown)
                {
                    update.Category = UpdateCategory.Critical;
                }
            }
        }

        /// <summary>
        /// Resolves the newest revision of the update and accepts its EULA on the calling thread.
        /// Download and install then run on a worker thread. With waitEnd false, the method returns
        /// at once, and failures on the worker are only logged and published, never thrown to the
        /// caller.
        /// </summary>
        public void Install(Guid updateId, bool waitEnd = false)
        {
            var update = SearchUpdate(updateId);
            if (update == null)
            {
                // Thrown on the calling thread before any worker thread starts.
                throw new PatchManagementException(PatchManagementError.InstallUpdateNotFound, new object[] { updateId }, null);
            }

            if (!update.EulaAccepted)
            {
                update.AcceptEula();
            }

            var mainHandle = new ManualResetEvent(false);
            Thread thread = new Thread(new ThreadStart(() =>
            {
                var identifier = PatchManagementUtils.GetIdentifier(update);
                try
                {
                    _logger.Info($"Starting installation of update {update.Title} ({identifier})");
                    // An update that is already downloaded skips straight to installation. The
                    // published sequence is then Installing and Installed instead of Downloading,
                    // Downloaded, Installing and Installed.
                    if (!update.IsDownloaded)
                    {
                        try
                        {
                            var status = new UpdateStatus(updateId, AgentUpdateStatus.Downloading);
                            _supervisor.Publish("/patch-management/updateStatus", status, false);
                            var downloader = new WindowsUpdateDownloader();
                            downloader.DownloadUpdate(update);
                            var downloadedStatus = new UpdateStatus(updateId, AgentUpdateStatus.Downloaded);
                            _supervisor.Publish("/patch-management/updateStatus", downloadedStatus, false);

                        }
                        catch (Exception exception)
                        {
                            var message = new UpdateStatus(updateId, AgentUpdateStatus.DownloadError)
                            {
                                ErrorMessage = exception.Message,
                                ErrorCode = $"0x{exception.HResult:x8}"
                            };

                            _supervisor.Publish("/patch-management/updateStatus", message, false);
                            // Rethrowing skips the install step and lands in the outer catch,
                            // which logs the error.
                            throw;
                        }
                    }

                    try
                    {
                        var status = new UpdateStatus(updateId, AgentUpdateStatus.Installing);
                        _supervisor.Publish("/patch-management/updateStatus", status, false);
                        var installer = new WindowsUpdateInstaller();
                        installer.InstallUpdate(update);
                        var installedStatus = new UpdateStatus(updateId, AgentUpdateStatus.Installed);
                        _supervisor.Publish("/patch-management/updateStatus", installedStatus, false);
                    }
                    catch (Exception exception)
                    {
                        var message = new UpdateStatus(updateId, AgentUpdateStatus.InstallError)
                        {
                            ErrorMessage = exception.Message,
                            ErrorCode = $"0x{exception.HResult:x8}"
                        };

                        _supervisor.Publish("/patch-management/updateStatus", message, false);
                        // Rethrown after the InstallError status is published, so the outer catch
                        // logs the failure too.
                        throw;
                    }
                }
                catch (Exception exception)
                {
                    _logger.Error($"An unexpected error occurs while processing installation of the update {update.Title} ({identifier})", exception);
                }
                finally
                {
                    try
                    {
                        // One timestamp is shared by both refresh calls. It runs whether the
                        // install succeeded or failed.
                        var now = DateTime.UtcNow;
                        _supervisor.UpdateHistory(now, identifier);
                        _supervisor.UpdateWindowsUpdates(now, identifier);
                    }
                    catch (Exception exception)
                    {
                        _logger.Error($"An unexpected error occurs while processing update history of the update `{identifier}`", exception);
                    }

                    // Set in the finally block, so a caller waiting with waitEnd wakes up even
                    // when the download, install or refresh failed.
                    mainHandle.Set();
                }
            }))
            { Name = $"InstallUpdate_{updateId}_Worker" };

            // A new Thread is a foreground thread by default, so the process does not end while an
            // installation is running.
            thread.Start();

            if (waitEnd)
            {
                mainHandle.WaitOne();
            }
        }

        #endregion
    }
}
