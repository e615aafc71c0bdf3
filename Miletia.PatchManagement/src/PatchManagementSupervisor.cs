/*
 * Keeps an agent-side picture of Windows Update and syncs it with a web API and a message broker.
 * One lazily created instance watches the System event log for start-type changes of the update
 * service and reports service state through a throttled send that a timer can defer or retry.
 * Search and history results are diffed against a LiteDB store and a server list inside one
 * transaction, and the transaction commits only after the server takes the delta. Broker messages
 * arrive through the static ProcessMessage and either start a check, which reports its outcome, or
 * queue installs that one worker thread drains in turn.
 */
namespace Miletia.PatchManagement
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using Common.Agent;
    using Common.Logging;
    using Common.Mqtt.PatchManagement;
    using Common.NativeModels;
    using Common.PatchManagement;
    using Common.ThreadUtils;
    using Common.Utils;
    using Common.Windows;
    using Dao;
    using LiteDB;
    using Newtonsoft.Json;
    using Web.Api.Models.PatchManagement;
    using Web.Api.Models.PatchManagement.WindowsUpdate;
    using ServiceStartMode = Common.NativeModels.ServiceStartMode;
    using WindowsUpdate = Common.PatchManagement.WindowsUpdate;

#pragma warning disable SA1024 // CommentsMustContainText

    /// <summary>
    /// Runs as a single shared instance held in the static field. Its event-log, timer and
    /// worker-thread callbacks all read and change the same WindowsUpdateInfo and throttle fields.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class PatchManagementSupervisor : IPatchManagementSupervisor
#pragma warning restore SA1024 // CommentsMustContainText
    {
        private const string PATCH_MANAGEMENT_DB_NAME = "patch-management";
        private const string WINDOWS_UPDATE_SERVICE = "wuauserv";
        private const string SERVICE_CONTROL_MANAGER_SOURCE = "Service Control Manager";
        private const long SERVICE_EVENT_ID_START_TYPE_CHANGED = 7040;
        /// <summary>
        /// The shortest gap between two info sends triggered by start-type events, and the delay
        /// before a failed send is retried.
        /// </summary>
        private readonly TimeSpan _windowsUpdateInfoMinInterval = TimeSpan.FromSeconds(30);
        private readonly object _windowsUpdateInfoLocker = new object();
        /// <summary>
        /// Time of the last send the API accepted, in UTC. It stays null until the first success,
        /// so the throttle never blocks before then.
        /// </summary>
        private DateTime? _lastWindowsUpdateInfoSent;
        /// <summary>
        /// True while a deferred or retry send is armed on the timer. It stops repeated events from
        /// re-arming the timer.
        /// </summary>
        private bool _pendingWindowsUpdateInfo;
        /// <summary>
        /// One-shot timer. It is always armed with an infinite period, so each Change call
        /// schedules at most one callback.
        /// </summary>
        private readonly Timer _windowsUpdateInfoTimer;

        private static PatchManagementSupervisor _supervisorInstance;
        private readonly EventLog _systemEventLog;
        private readonly ILogger _logger;
        private readonly IAgentService _agentService;
        private readonly ServiceController _windowsUpdateService;
        private readonly CheckUpdatesJob _checkUpdatesJob;
        private readonly ILiteDatabase _database;
        /// <summary>
        /// When the stored UserVersion differs from this number, in either direction, the
        /// constructor drops the local collections.
        /// </summary>
        private const int CURRENT_DATABASE_VERSION = 2;
        private readonly IUpdateManager _updateManager;
        private readonly object _updateIdentifiersLock = new object();
        /// <summary>
        /// Queue of update identifiers waiting for the install worker. It is guarded by
        /// _updateIdentifiersLock and has no duplicates, because InstallUpdate checks Contains
        /// before it adds.
        /// </summary>
        private readonly IList<Guid> _updateIdentifiers = new List<Guid>();
        /// <summary>
        /// One mutable object that holds every field sent to the API. Both SendWindowsUpdateInfo
        /// overloads fill it, so fields that a call does not set keep their earlier values.
        /// </summary>
        private readonly WindowsUpdateInfo _windowsUpdateInfo;
        private readonly PatchManagementSettings _settings;
        /// <summary>
        /// The current install worker. It is reset to null once the queue is empty, which lets the
        /// next InstallUpdate start a new one.
        /// </summary>
        private ThreadX<Guid> _installationThread;

        public static void Initialize(IAgentService agentService)
        {
            try
            {
                // EnsureInitialized builds the supervisor only when the field is still null. Start
                // then subscribes to the API key event on that instance. A constructor exception
                // is logged, and in that case the instance stays null.
                LazyInitializer.EnsureInitialized(ref _supervisorInstance, () =>
                {
                    return new PatchManagementSupervisor(agentService);
                }).Start();
            }
            catch (Exception exception)
            {
                Logger.GetLogger(typeof(PatchManagementSupervisor)).Error("Unable to initialize the Patch Management", exception);
            }
        }

        public PatchManagementSettings Settings => _settings;

        private void OnSystemEventLogEntryWritten(object sender, EntryWrittenEventArgs eventArgs)
        {
            try
            {
                var record = eventArgs.Entry;
                // Filters in three steps: entries must come from the Service Control Manager,
                // carry the start-type-changed id, and name the update service. Any other system
                // log entry is ignored cheaply.
                if (record.Source != SERVICE_CONTROL_MANAGER_SOURCE)
                {
                    return;
                }

                // InstanceId holds more than the event ID shown in the viewer, so only its low 16
                // bits are compared with the constant.
                if ((record.InstanceId & 0xffff) != SERVICE_EVENT_ID_START_TYPE_CHANGED)
                {
                    return;
                }

                if (!record.ReplacementStrings.Contains(WINDOWS_UPDATE_SERVICE))
                {
                    return;
                }

                // The check and send run on a separate thread, so the event log callback returns
                // at once and does not wait on WMI or the web API.
                var thread = ThreadManager.CreateThread(ProcessWindowsUpdateEventLog, "WindowsUpdate.ServiceStartType.Changed");
                thread.Start(false);
            }
            catch (Exception exception)
            {
                _logger.Warn("Exception in OnSystemEventLogEntryWritten: " + exception.Message);
            }
        }

        private void ProcessWindowsUpdateEventLog()
        {
            if (IsEventBlockedByAntiSpam())
            {
                return;
            }

            _logger.Info("Windows Update service start type change detected.");
            SendWindowsUpdateInfo();
        }

        /// <summary>
        /// Example with the 30 s interval: the last send was 10 s ago and nothing is pending, so
        /// the timer is armed for the remaining 20 s, the flag is set, and true is returned. A
        /// second event 5 s later finds the flag set and is dropped. The timer then sends once for
        /// both events.
        /// </summary>
        private bool IsEventBlockedByAntiSpam()
        {
            if (_lastWindowsUpdateInfoSent == null)
            {
                return false;
            }

            // Elapsed time is measured in UtcNow, which matches how _lastWindowsUpdateInfoSent is
            // stored.
            var elapsedTime = DateTime.UtcNow - _lastWindowsUpdateInfoSent.Value;
            if (elapsedTime >= _windowsUpdateInfoMinInterval)
            {
                return false;
            }

            if (_pendingWindowsUpdateInfo)
            {
                _logger.Info($"Windows Update service start type change ignored, sending info already deferred.");
                return true;
            }

            var intervalLeft = _windowsUpdateInfoMinInterval - elapsedTime;
            _ = _windowsUpdateInfoTimer.Change(intervalLeft, Timeout.InfiniteTimeSpan);
            _logger.Info($"Windows Update service start type change ignored, defer sending info in {intervalLeft.TotalSeconds:F1}s.");
            // Sets the flag and returns its new value, true, in a single statement. The event is
            // handled by the deferred send rather than sent now.
            return _pendingWindowsUpdateInfo = true;
        }

        private PatchManagementSupervisor(IAgentService agentService)
        {
            _logger = Logger.GetLogger(this);
            _logger.Info("#=> Instantiating PatchManagement Supervisor");
            _agentService = agentService;
            _settings = new PatchManagementSettings();
            _windowsUpdateService = new ServiceController(WINDOWS_UPDATE_SERVICE);
            // EnableRaisingEvents must be true for EntryWritten to fire. Otherwise the handler
            // subscribed below is never called.
            _systemEventLog = new EventLog("System")
            {
                EnableRaisingEvents = true,
            };
            _systemEventLog.EntryWritten += OnSystemEventLogEntryWritten;
            _updateManager = new UpdateManager(this);
            _checkUpdatesJob = new CheckUpdatesJob(this);
            // The job passes only the exception, so the lambda adds the job to the call, and the
            // failure is logged under its name.
            _checkUpdatesJob.OnFailure += exception => OnCheckUpdatesFailure(_checkUpdatesJob, exception);

            var databaseFile = Utils.GetDatabase(PATCH_MANAGEMENT_DB_NAME);
            // A shared connection lets more than one LiteDatabase instance open the file at the
            // same time, rather than one holding an exclusive lock.
            var connectionString = new ConnectionString
            {
                Filename = databaseFile.FullName,
                Connection = ConnectionType.Shared,
                ReadOnly = false,
            };

            // UtcDate makes LiteDB return stored dates as UTC. CheckpointSize 0 turns off
            // automatic checkpoints of the log file.
            _database = new LiteDatabase(connectionString)
            {
                UtcDate = true,
                CheckpointSize = 0,
            };

            if (_database.UserVersion != CURRENT_DATABASE_VERSION)
            {
                UpgradeDatabase();
            }

            // Seeded with the manager's current values so the object is complete before the first
            // send. SendWindowsUpdateInfo refreshes these fields each time.
            _windowsUpdateInfo = new WindowsUpdateInfo
            {
                AccessDisabled = _updateManager.AccessDisabled,
                LastAutomaticUpdatesSearchDate = _updateManager.LastAutomaticUpdatesSearch,
            };

            _windowsUpdateInfoTimer = new Timer(_ =>
            {
                // A successful send clears the pending flag, so a timer that fires after that send
                // does nothing. The failure retry path arms the timer and sets the flag, so
                // that retry goes out as well.
                if (!_pendingWindowsUpdateInfo)
                {
                    return;
                }

                Utils.SetThreadName("WindowsUpdateInfo.DeferredSend");
                SendWindowsUpdateInfo();
            });
        }

        private ServiceStartMode? GetWindowsUpdateServiceStartMode()
        {
            // Reads the service through WMI, not ServiceController, to get its StartMode text. A
            // missing service or a value that does not parse gives null, so the info is still sent
            // with no start mode.
            if (!UtilsWMI.TryGetService(WINDOWS_UPDATE_SERVICE, out var service))
            {
                _logger.Warn("Unable to find the Windows Update service");
                return null;
            }

            if (!Enum.TryParse(service.StartMode, out ServiceStartMode serviceStartMode))
            {
                _logger.Warn("Unable to parse the start mode from value: " + service.StartMode);
                return null;
            }

            _logger.Info($"Windows Update service start mode : {serviceStartMode}");
            return serviceStartMode;
        }

        /// <summary>
        /// There is no migration. Both collections are dropped, so the next history and update sync
        /// find nothing stored locally and save every entry again as added.
        /// </summary>
        private void UpgradeDatabase()
        {
            if (_database.UserVersion > CURRENT_DATABASE_VERSION)
            {
                _logger.Warn("Database is newer than required version, drop it!");
            }
            else
            {
                _logger.Info("Database is older than required version, drop it!");
            }

            using (var history = new DaoWindowsUpdateHistory(_database))
            {
                _ = history.Drop();
            }

            using (var updates = new DaoWindowsUpdate(_database))
            {
                _ = updates.Drop();
            }

            // The new version is written only after both drops, so the upgrade runs again at the
            // next start if a drop throws first.
            _database.UserVersion = CURRENT_DATABASE_VERSION;
        }

        private void OnCheckUpdatesFailure(CheckUpdatesJob job, Exception exception)
        {
            _logger.Error($"Job {job.Name} failure", exception);
        }

        public ServiceControllerStatus WindowsUpdateServiceStatus
        {
            get
            {
                // Refresh is needed because ServiceController caches Status from the last query.
                _windowsUpdateService.Refresh();
                return _windowsUpdateService.Status;
            }
        }

        private void Start()
        {
            _logger.Info("#=> Starting PatchManagement Supervisor");
            // The first info send waits until the agent has an API key. The API requests built by
            // ApiHelper use that key.
            _agentService.ApiKeyInitialized += () =>
            {
                _logger.Info("Process Patch Management start");
                SendWindowsUpdateInfo();
            };
        }

        private void SendWindowsUpdateInfo()
        {
            _logger.Info("Sending Windows Update info");
            // The lock makes the refresh of the shared info object, the API call and the changes
            // to the throttle state one step. Two sends from the event thread, the timer and the
            // check path cannot interleave.
            lock (_windowsUpdateInfoLocker)
            {
                _windowsUpdateInfo.WindowsUpdateServiceStartMode = GetWindowsUpdateServiceStartMode();
                _windowsUpdateInfo.AccessDisabled = _updateManager.AccessDisabled;
                _windowsUpdateInfo.LastAutomaticUpdatesSearchDate = _updateManager.LastAutomaticUpdatesSearch;
                _windowsUpdateInfo.AutomaticUpdatesServiceEnabled = _updateManager.AutomaticUpdatesServiceEnabled;
                var exception = _updateManager.AutomaticUpdatesLastError;
                if (exception != null)
                {
                    // The HResult is written as eight lowercase hex digits in two's complement.
                    // For example, -2147467259 becomes "0x80004005".
                    _windowsUpdateInfo.AutomaticUpdatesLastErrorCode = $"0x{exception.HResult:x8}";
                    _windowsUpdateInfo.AutomaticUpdatesLastErrorMessage = exception.Message;
                }
                else
                {
                    _windowsUpdateInfo.AutomaticUpdatesLastErrorCode = null;
                    _windowsUpdateInfo.AutomaticUpdatesLastErrorMessage = null;
                }

                // Success resets the throttle window and cancels any deferred send. Failure rearms
                // the timer for a full interval and sets the pending flag.
                if (ApiHelper.SendWindowsUpdateInfo(_windowsUpdateInfo))
                {
                    _lastWindowsUpdateInfoSent = DateTime.UtcNow;
                    _pendingWindowsUpdateInfo = false;
                    _ = _windowsUpdateInfoTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    _logger.Warn($"Windows Update info sending failed, retry in {_windowsUpdateInfoMinInterval.TotalSeconds:F1}s");
                    _pendingWindowsUpdateInfo = true;
                    _ = _windowsUpdateInfoTimer.Change(_windowsUpdateInfoMinInterval, Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>
        /// Records the outcome of an updates search and then sends the full info. When
        /// SkipCheckUpdates is set, the search fields are left untouched but the info is still
        /// sent.
        /// </summary>
        public void SendWindowsUpdateInfo(DateTime date, Exception exceptionRaised)
        {
            if (!Settings.SkipCheckUpdates)
            {
                _windowsUpdateInfo.LastSearchDate = date;
                // Scheduler failures wrap the real error, so its InnerException is reported. Any
                // other exception, or null, is used as given.
                var exception = (exceptionRaised as Engine.Scheduler.SchedulerException)?.InnerException ?? exceptionRaised;
                _windowsUpdateInfo.LastSearchSucceeded = exception == null;

                if (exception == null)
                {
                    _windowsUpdateInfo.LastSearchSucceeded = true;
                    _windowsUpdateInfo.LastSearchErrorMessageNumber = null;
                    _windowsUpdateInfo.LastSearchErrorMessageParams = null;
                }
                else if (exception is PatchManagementException patchManagementException)
                {
                    _windowsUpdateInfo.LastSearchSucceeded = false;
                    // A PatchManagementException reports its model's message number. Its
                    // parameters, when present, are sent as a JSON string.
                    _windowsUpdateInfo.LastSearchErrorMessageNumber = (int)patchManagementException.Model.MessageNumber;
                    if (patchManagementException.Model.MessageParams is { } messageParams)
                    {
                        _windowsUpdateInfo.LastSearchErrorMessageParams = JsonConvert.SerializeObject(messageParams);
                    }
                }
                else if (exception is COMException comException)
                {
                    _windowsUpdateInfo.LastSearchSucceeded = false;
                    // A COM failure reports its ErrorCode, which is its HRESULT, as the message
                    // number, with no parameters.
                    _windowsUpdateInfo.LastSearchErrorMessageNumber = comException.ErrorCode;
                }
                else
                {
                    if (exception.Message is string message)
                    {
                        // Any other exception uses message number 1, with the exception text as
                        // the only element of a JSON array. For example, a message of "boom" is
                        // sent as ["boom"].
                        _windowsUpdateInfo.LastSearchErrorMessageNumber = 1;
                        _windowsUpdateInfo.LastSearchErrorMessageParams = JsonConvert.SerializeObject(new[] { message });
                    }
                }
            }

            SendWindowsUpdateInfo();
        }

        /// <summary>
        /// Hides broker errors from callers. A failed publish is logged and returns false, and
        /// every call in this class discards that result.
        /// </summary>
        public bool Publish<T>(string topic, T payload, bool retain = false)
        {
            try
            {
                return _agentService.Publish(topic, payload, retain);
            }
            catch (Exception exception)
            {
                _logger.Warn(exception.Message);
                return false;
            }
        }

        public void Stop()
        {
            _logger.Info("#=> Stopping PatchManagement Supervisor");
            _ = Engine.Scheduler.Scheduler.Delete(_checkUpdatesJob);
        }

        public void StartWindowsUpdateService(TimeSpan timeout = default)
        {
            try
            {
                _windowsUpdateService.Start();
                WaitWindowsUpdateService(timeout);
            }
            catch (Exception exception)
            {
                _logger.Error("An error occurred while trying to start the Windows Update service", exception);
                // A failed start, or a wait that times out, is turned into a
                // PatchManagementException with this message number. Callers see one error type.
                throw new PatchManagementException(0x03000015u, exception);
            }
        }

        public void WaitWindowsUpdateService(TimeSpan timeout = default)
        {
            // The default TimeSpan, which is zero, means 30 seconds. Passing TimeSpan.Zero
            // therefore also waits 30 seconds, never zero. WaitForStatus throws when the service
            // is not running within that time.
            var timeoutValue = timeout != default ? timeout : TimeSpan.FromSeconds(30);
            _windowsUpdateService.WaitForStatus(ServiceControllerStatus.Running, timeoutValue);
        }

        public void StopWindowsUpdateService(TimeSpan timeout = default)
        {
            // Unlike the start call, errors here are only logged, so a failed stop or a stop that
            // times out does not reach the caller.
            try
            {
                var timeoutValue = timeout != default ? timeout : TimeSpan.FromSeconds(30);
                _windowsUpdateService.Stop();
                _windowsUpdateService.WaitForStatus(ServiceControllerStatus.Stopped, timeoutValue);
            }
            catch (Exception exception)
            {
                _logger.Error("An error occurred while trying to stop the Windows Update service", exception);
            }
        }

        public ApiHelper ApiHelper
        {
            get
            {
                // A new helper is built on each access, so each use picks up the agent's current
                // API key.
                var apiHelper = Utils.GetApiRequestHelper(_agentService, _agentService.ApiKey);
                return new ApiHelper(_agentService, apiHelper);
            }
        }

        /// <inheritdoc/>
        [HandleProcessCorruptedStateExceptions]
        public bool UpdateHistory(DateTime updateTime, Guid? updateId = default)
        {
            try
            {
                _logger.Info("Starting to query Windows Update history");
                UpdateHistoryEntry[] updates;
                try
                {
                    // do not update search status when updating history for a given update identifier
                    if (updateId == null)
                    {
                        // For a full listing the broker sees ListingUpdateHistory, then
                        // ListingUpdateHistoryFinished, and Off from the finally block, even when
                        // processing throws.
                        _ = Publish("/patch-management/searchStatus", SearchStatus.ListingUpdateHistory, false);
                    }

                    updates = _updateManager.GetHistory();
                }
                catch (AccessViolationException exception)
                {
                    _logger.Warn("Unable to retrieve history", exception);
                    // An access violation while reading history is treated as a soft failure. The
                    // method returns false, no error is raised, and the finally block still
                    // publishes Off.
                    return false;
                }

                if (updateId != null)
                {
                    // GetHistory takes no identifier, so a run for one update filters the full
                    // history down to that update here.
                    updates = updates.Where(x => x.UpdateIdentifier == updateId.Value).ToArray();
                }

                _logger.Info((updates.Length == 0 ? "No" : $"{updates.Length}") + " Windows Update history entries found");

                // do not update search status when updating history for a given update identifier
                if (updateId == null)
                {
                    _ = Publish("/patch-management/searchStatus", SearchStatus.ListingUpdateHistoryFinished, false);
                }

                return ProcessHistory(updates, updateTime, updateId);
            }
            finally
            {
                // do not update search status when updating history for a given update identifier
                if (updateId == null)
                {
                    _ = Publish("/patch-management/searchStatus", SearchStatus.Off, false);
                }
            }
        }

        /// <summary>
        /// Builds a delta from three sets: local rows, the current search results, and the
        /// thumbprints the server already has. Example: local {A,B}, search {B,C}, server {B,D}. A
        /// is deleted locally and sent as deleted. B is stored and known to the server, so it is
        /// updated. C is new, so it is added. D is on the server but nowhere else, so it is
        /// deleted. The result is deleted {A,D}, updated {B}, added {C}.
        /// </summary>
        private bool ProcessHistory(UpdateHistoryEntry[] history, DateTime updateTime, Guid? updateId)
        {
            var @delta = new HistoryDeltaExtended(updateId);
            var searchResults = history.Select(x => x.Thumbprint).ToArray();
            // The server list is fetched before the transaction opens. When an identifier is
            // given, the request asks only about that update.
            var thumbprints = ApiHelper.GetHistory(updateId);

            using var dao = new DaoWindowsUpdateHistory(_database);
            // When no transaction can be started, the method returns false with nothing changed
            // and nothing sent.
            if (!dao.BeginTransaction())
            {
                return false;
            }

            try
            {
                // deleted
                var deleted = updateId != null
                    ? dao.Get(x => x.Identifier == updateId.Value && !searchResults.Contains(x.Thumbprint)).Select(x => x.Thumbprint).ToArray()
                    : dao.Get(x => !searchResults.Contains(x.Thumbprint)).Select(x => x.Thumbprint).ToArray();
                foreach (var thumbprint in deleted)
                {
                    if (dao.Delete(thumbprint))
                    {
                        @delta.InsertDeleted(thumbprint);
                    }
                }

                _logger.Info($"History: {delta.Deleted.Length} entries added to delete list");

                // save result
                foreach (var entry in history)
                {
                    if (dao.Exists(x => x.Thumbprint == entry.Thumbprint))
                    {
                        var raiseEvent = Array.Exists(thumbprints, x => x == entry.Thumbprint);
                        // An entry is updated only when its stored row changed and the server
                        // already has it. An entry the server lacks is sent as added, so the
                        // server catches up. An unchanged entry the server has is not sent.
                        if (dao.Update(entry, updateTime) && raiseEvent)
                        {
                            @delta.InsertUpdated(entry);
                        }
                        else if (!raiseEvent)
                        {
                            @delta.InsertAdded(entry);
                        }
                    }
                    else
                    {
                        if (dao.Save(entry, updateTime))
                        {
                            @delta.InsertAdded(entry);
                        }
                    }
                }

                _logger.Info($"History: {delta.Updated.Length} entries added to updated list");
                _logger.Info($"History: {delta.Added.Length} entries added to added list");

                // get non updated items from local database
                foreach (var thumbprint in thumbprints)
                {
                    // A server thumbprint that is not stored locally and is not being added or
                    // updated in this run has gone from the machine, so the server is told to
                    // delete it.
                    if (!dao.Exists(x => x.Thumbprint == thumbprint) && @delta.Added.All(x => x.Thumbprint != thumbprint) && @delta.Updated.All(x => x.Thumbprint != thumbprint))
                    {
                        // add thumbprints of non found entries to the deleted list
                        @delta.InsertDeleted(thumbprint);
                    }
                }

                _logger.Info($"History: {delta.Deleted.Length} total entries added to delete list");

                // send changes to web api
                if (!delta.Empty)
                {
                    // The local changes stay uncommitted until the API accepts the delta. A
                    // rejected delta throws, and the catch rolls back, so the next run diffs again
                    // from the same local state.
                    if (!ApiHelper.UpdateHistory(delta))
                    {
                        throw new PatchManagementException(0x03000034u, null);
                    }
                }

                return dao.Commit();
            }
            catch (Exception exception)
            {
                _logger.Error("Unable to process history: " + exception.Message);
                dao.Rollback();
                // An existing PatchManagementException is thrown again as is. Any other error is
                // wrapped with the generic history-processing message number.
                throw exception is PatchManagementException patchManagementException ? patchManagementException : new PatchManagementException(0x03000036u, exception);
            }
        }

        /// <inheritdoc/>
        [HandleProcessCorruptedStateExceptions]
        public bool UpdateWindowsUpdates(DateTime updateTime, Guid? updateId = default)
        {
            // Set to true when the search throws, when no transaction could be started, or when
            // the delta is empty. It decides whether Off is published in the finally block.
            var deprecatedThumbprints = false;

            try
            {
                _logger.Info("Starting to search available updates from Windows Update");
                Update[] updates;
                try
                {
                    // do not update search status when updating windows updates for a given update identifier
                    if (updateId == null)
                    {
                        _ = Publish("/patch-management/searchStatus", SearchStatus.ListingUpdates, false);
                    }

                    // Unlike history, the manager receives the identifier here. The result is
                    // still filtered below so that only that update remains.
                    updates = _updateManager.GetUpdates(updateId);
                }
                catch (AccessViolationException exception)
                {
                    _logger.Warn("Unable to retrieve updates", exception);
                    return false;
                }

                if (updateId != null)
                {
                    updates = updates.Where(x => x.Identifier == updateId.Value).ToArray();
                }

                _logger.Info((updates.Length == 0 ? "No" : $"{updates.Length}") + " Windows Update found");

                // do not update search status when updating windows updates for a given update identifier
                if (updateId == null)
                {
                    _ = Publish("/patch-management/searchStatus", SearchStatus.ListingUpdatesFinished, false);
                }

                return ProcessWindowsUpdates(updates, updateTime, updateId, out deprecatedThumbprints);
            }
            catch
            {
                deprecatedThumbprints = true;
                throw;
            }
            finally
            {
                // Off is published for a full run only when the flag is set. When an access
                // violation ended the search, or a non-empty delta was sent, the last published
                // status stays in place.
                if (updateId == null && deprecatedThumbprints)
                {
                    _ = Publish("/patch-management/searchStatus", SearchStatus.Off, false);
                }
            }
        }

        /// <summary>
        /// Follows the same diff and commit steps as ProcessHistory, keyed by update identifier
        /// instead of thumbprint. It also reports through ignored whether nothing was sent.
        /// </summary>
        private bool ProcessWindowsUpdates(Update[] updates, DateTime updateTime, Guid? updateId, out bool ignored)
        {
            var @delta = new WindowsUpdatesDelta();
            var searchResults = updates.Select(x => x.Identifier).ToArray();
            var identifiers = ApiHelper.GetWindowsUpdates(updateId);

            using var dao = new DaoWindowsUpdate(_database);
            if (!dao.BeginTransaction())
            {
                ignored = true;
                return false;
            }

            try
            {
                // deleted
                var deleted = updateId != null
                    ? dao.Get(x => x.Identifier == updateId.Value && !searchResults.Contains(x.Identifier)).Select(x => x.Identifier).ToArray()
                    : dao.Get(x => !searchResults.Contains(x.Identifier)).Select(x => x.Identifier).ToArray();
                foreach (var identifier in deleted)
                {
                    if (dao.Delete(identifier))
                    {
                        @delta.InsertDeleted(identifier);
                    }
                }

                _logger.Info($"Updates: {delta.Deleted.Length} entries added to delete list");

                // save result
                foreach (var update in updates)
                {
                    if (dao.Exists(x => x.Identifier == update.Identifier))
                    {
                        var raiseEvent = Array.Exists(identifiers, x => x == update.Identifier);
                        // The same rule as for history: a changed row the server knows is updated,
                        // a row the server lacks is sent as added, and an unchanged known row is
                        // not sent.
                        if (dao.Update(update, updateTime) && raiseEvent)
                        {
                            @delta.InsertUpdated(update);
                        }
                        else if (!raiseEvent)
                        {
                            @delta.InsertAdded(update);
                        }
                    }
                    else
                    {
                        if (dao.Save(update, updateTime))
                        {
                            @delta.InsertAdded(update);
                        }
                    }
                }

                _logger.Info($"Updates: {delta.Updated.Length} entries added to updated list");

                _logger.Info($"Updates: {delta.Added.Length} entries added to added list");

                // get non updated items from local database
                foreach (var identifier in identifiers)
                {
                    if (!dao.Exists(x => x.Identifier == identifier) && @delta.Added.All(x => x.Identifier != identifier) && @delta.Updated.All(x => x.Identifier != identifier))
                    {
                        // add identifiers of non found entries to the deleted list
                        @delta.InsertDeleted(identifier);
                    }
                }

                // Set only when the process gets this far. An exception thrown earlier in the try
                // leaves it unassigned, and the caller sets its own flag in its catch instead.
                ignored = @delta.Empty;

                _logger.Info($"Updates: {delta.Deleted.Length} total entries added to delete list");

                // send changes to web api
                if (!ignored)
                {
                    if (!ApiHelper.UpdateWindowsUpdates(delta))
                    {
                        throw new PatchManagementException(0x03000035u, null);
                    }
                }

                return dao.Commit();
            }
            catch (Exception exception)
            {
                _logger.Error("Unable to process Windows Updates: " + exception.Message);
                dao.Rollback();
                throw exception is PatchManagementException patchManagementException ? patchManagementException : new PatchManagementException(0x03000037u, exception);
            }
        }

        /// <summary>
        /// Recreated for each check run in CheckUpdates. The run waits on it to learn whether the
        /// scheduled job signalled in time.
        /// </summary>
        internal ManualResetEvent CheckUpdatesResetEvent { get; private set; }

        /// <summary>
        /// Returns right away with the same model. The check runs on its own worker thread. If
        /// creating or starting that thread throws, an error model with this message number is
        /// returned instead.
        /// </summary>
        public static Common.Models.IModel CheckUpdates(Common.Models.PatchManagement.CheckWindowsUpdatesModel model)
        {
            try
            {
                var thread = ThreadManager.CreateThread(_supervisorInstance.CheckUpdates, "CheckUpdates_Worker");
                thread.Start(false);

                return model;
            }
            catch
            {
                return new Common.Models.ModelError
                {
                    MessageNumber = 0x03000016,
                };
            }
        }

        /// <summary>
        /// Runs one check: it stops if the job is already running, applies the server settings,
        /// starts the job and waits. Every failure, including a skip forced by the timeout, is
        /// reported through SendWindowsUpdateInfo as a failed search.
        /// </summary>
        private void CheckUpdates()
        {
            try
            {
                if (_checkUpdatesJob.IsRunning)
                {
                    _logger.Info("Windows updates check is already running");
                    return;
                }

                // When the server returns no settings, the check goes ahead with the timeout
                // already in the local settings.
                var webApiSettings = ApiHelper.GetSettings();
                if (webApiSettings != null)
                {
                    if (webApiSettings.SkipCheckUpdates)
                    {
                        _logger.Info("Windows updates check has been skipped as it's set");
                        return;
                    }

                    _settings.CheckUpdatesTimeout = webApiSettings.CheckUpdatesTimeout;
                }

                // The using disposes the event when the method exits, including after the timeout
                // throw. A new event is assigned for every run.
                using var resetEvent = CheckUpdatesResetEvent = new ManualResetEvent(false);

                Engine.Scheduler.Scheduler.Trigger(_checkUpdatesJob);
                var timeout = TimeSpan.FromSeconds(90);
                // After the 90 seconds, the job is stopped and a timeout error is raised. If the
                // job signalled in time but recorded an InitializationException, that exception is
                // rethrown so the catch reports it.
                if (CheckUpdatesResetEvent.WaitOne(timeout))
                {
                    if (_checkUpdatesJob.InitializationException is { } exception)
                    {
                        throw exception;
                    }
                }
                else
                {
                    _ = Engine.Scheduler.Scheduler.Stop(_checkUpdatesJob);
                    throw new PatchManagementException(0x03000010u, null);
                }
            }
            catch (Exception exception)
            {
                SendWindowsUpdateInfo(DateTime.UtcNow, exception);
                _logger.Error("An error occurs while processing Check Updates command", exception);
            }
        }

        private void InstallUpdate(Guid updateIdentifier)
        {
            // While a write filter is enabled, installing is refused at once. The broker gets
            // InstallationNotAllowed with a localized message, and the identifier is not queued.
            var writeFilter = _agentService.EnabledWriteFilter;
            if (writeFilter != null)
            {
                _logger.Error(writeFilter + " write filter is enabled, update cannot be installed");
                var update = new UpdateStatus(updateIdentifier, WindowsUpdate.AgentUpdateStatus.InstallationNotAllowed)
                {
                    ErrorMessage = Localization.Instance[$"Model_0x{0x03000032:x8}"],
                };

                _ = Publish("/patch-management/updateStatus", update, false);
                return;
            }

            lock (_updateIdentifiersLock)
            {
                if (_updateIdentifiers.Contains(updateIdentifier))
                {
                    _logger.Info($"Update {updateIdentifier} is already in the list of updates to install");
                    return;
                }

                // The identifier is queued before the running check. When a worker is already
                // active, it picks this identifier up from the queue after its current install, so
                // nothing is lost by returning.
                _updateIdentifiers.Add(updateIdentifier);

                // Only one worker runs at a time. The check and the creation of the thread are
                // under the lock, so two callers arriving at the same moment start one worker.
                if (_installationThread != null && _installationThread.IsRunning)
                {
                    _logger.Error("Installation process is already running");
                    return;
                }

                _installationThread = ThreadManager.CreateThread<Guid>(TryInstallUpdate, "InstallUpdate_Worker");
                _installationThread.Start(updateIdentifier, false);
            }
        }

        /// <summary>
        /// Installs the given update, then takes the next queued identifier and calls itself on the
        /// same worker thread until the queue is empty. Guid.Empty acts as the empty-queue marker
        /// because FirstOrDefault returns it for an empty list.
        /// </summary>
        private void TryInstallUpdate(Guid updateIdentifier)
        {
            if (updateIdentifier == Guid.Empty)
            {
                throw new ArgumentException($"A valid identifier must be given for update installation", "updateIdentifier");
            }

            _logger.Info($"An update is available for installation: {updateIdentifier}");
            // The broker is told the update was taken before installing starts. A failed install
            // is then reported with updateStatus and does not stop the queue.
            _ = Publish("/patch-management/updateTaken", updateIdentifier, false);

            try
            {
                _updateManager.Install(updateIdentifier, true);
            }
            catch (Exception exception)
            {
                var update = new UpdateStatus(updateIdentifier, WindowsUpdate.AgentUpdateStatus.InstallationFailed)
                {
                    ErrorMessage = exception.Message,
                    ErrorCode = $"0x{exception.HResult:x8}",
                };

                _ = Publish("/patch-management/updateStatus", update, false);
            }

            lock (_updateIdentifiersLock)
            {
                if (_updateIdentifiers.Contains(updateIdentifier))
                {
                    _ = _updateIdentifiers.Remove(updateIdentifier);
                }

                // The next identifier is chosen under the same lock as the removal. When the queue
                // is empty, the worker field is cleared under that lock too, so InstallUpdate
                // either queues for this worker or starts a new one.
                updateIdentifier = _updateIdentifiers.FirstOrDefault();
                if (updateIdentifier == Guid.Empty)
                {
                    _installationThread = null;
                }
            }

            if (updateIdentifier != Guid.Empty)
            {
                TryInstallUpdate(updateIdentifier);
            }
        }

        public static void ProcessMessage(string topic, byte[] bytes)
        {
            string payload = null;
            // A null or empty body gives a null payload instead of an empty string.
            if (bytes != null && bytes.Length > 0)
            {
                payload = Encoding.UTF8.GetString(bytes);
            }

            // Dispatches on the shared instance, so messages are handled only after Initialize has
            // built it.
            _supervisorInstance.ProcessMessage(topic, payload);
        }

        private void ProcessMessage(string topic, string payload)
        {
            if (topic == "/patch-management/action/checkUpdates")
            {
                _logger.Info("Launch check updates");
                // Calls the private CheckUpdates directly, so the check blocks the thread handling
                // the message for up to the 90-second wait.
                CheckUpdates();
            }
            else if (topic == "/patch-management/action/installUpdate")
            {
                _logger.Info("Launch install updates");
                try
                {
                    // The payload must be a JSON string holding a GUID. If deserializing it or
                    // queuing the install throws, the error is logged and the message is dropped.
                    // Topics other than these two are ignored.
                    var identifier = JsonConvert.DeserializeObject<Guid>(payload);
                    InstallUpdate(identifier);
                }
                catch (Exception exception)
                {
                    _logger.Error("Unable to install updates from given payload", exception);
                }
            }
        }
    }
}
