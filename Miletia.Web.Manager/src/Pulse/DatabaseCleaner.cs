/*
 * Runs a daily database cleanup from a single background instance. Start loads the configuration,
 * refuses to run when cleaning is disabled, and arms a timer through UpdateNextCleanTime. Each
 * timer callback enters CleanDatabase, which reloads the settings and calls the cleaning steps in
 * a fixed order: notifications, performance rules, monitoring alerts and rules, tasks, then orphan
 * agent files, each gated by its own configuration flag. A second, one-shot timer sets a shared
 * timeout flag that is checked before every step and after every committed item, so a long run
 * stops early. Most steps commit once per item on the shared DaoTransaction and return counts in
 * Clean*Details objects gathered into a CleanDetails.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Dialect;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Utils;
using Miletia.Dao.Utils.Models;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Web.Manager.Models;
using AlertLevel = Miletia.Manager.Common.Domain.Monitoring.MonitorRuleAlertLevel;
using TaskState = Miletia.Manager.Common.Domain.Tasks.TaskPoco.TaskResponseState;

namespace Miletia.Web.Manager.Pulse
{
    /// <summary>
    /// Implements IDaoExtension, whose Start arms the schedule, and IEngine. The constructor is
    /// private, so every instance comes from CreateInstance.
    /// </summary>
    public sealed class DatabaseCleaner : IDaoExtension, IEngine
    {
        private const string DAO_EXTENSION_NAME = "DatabaseCleaner";

        /// <summary>
        /// Tables whose constraints CleanTasks switches off with NOCHECK before deleting tasks and
        /// switches back on afterwards, for every dialect except MySQL. They are handled in the
        /// order listed.
        /// </summary>
        public static readonly string[] TablesToClean =
        {
            "wp_file_agent",
            "wp_task_command_response",
            "wp_task_command",
            "wp_agent",
            "wp_task_assigned",
            "wp_task_config_recurrent",
            "wp_task_recurrent",
            "wp_schedule_configuration",
            "wp_scheduled_task",
            "wp_task"
        };

        /// <summary>
        /// Shared singleton, written only through LazyInitializer in CreateInstance.
        /// </summary>
        private static DatabaseCleaner _instance;

        /// <summary>
        /// Returns the singleton and builds it on the first call. Under concurrent first calls
        /// LazyInitializer may run the factory more than once, but it publishes a single instance,
        /// so the constructor should do no more than create its own objects. Any exception from the
        /// constructor is logged and rethrown wrapped in a TypeInitializationException named after
        /// the extension.
        /// </summary>
        public static DatabaseCleaner CreateInstance()
        {
            try
            {
                return LazyInitializer.EnsureInitialized(ref _instance, () => new DatabaseCleaner());
            }
            catch (Exception e)
            {
                Logger.GetLogger(DAO_EXTENSION_NAME).Error("An error occurs while initializing database cleaner", e);
                throw new TypeInitializationException(DAO_EXTENSION_NAME, e);
            }
        }

        private readonly DaoFactory _daoFactory;
        private readonly ILogger _logger;
        /// <summary>
        /// Guards only _timeoutExceeded. It is kept apart from _locker so the timeout timer thread
        /// never waits on the run-state lock.
        /// </summary>
        private readonly object _timeoutExceededLocker = new object();

        /// <summary>
        /// Clean time of day last applied to the timer. UpdateNextCleanTime compares it with the
        /// configured value to decide whether to re-arm.
        /// </summary>
        private TimeSpan _cleanTime;
        /// <summary>
        /// Created with the single-argument Timer constructor, so it stays dormant until
        /// UpdateNextCleanTime calls Change.
        /// </summary>
        private readonly Timer _cleanTimer;
        /// <summary>
        /// Guards _isRunning, the flag that keeps CleanDatabase runs from overlapping.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// Next scheduled run. DateTime.MinValue marks "not yet scheduled" and makes
        /// UpdateNextCleanTime arm the timer.
        /// </summary>
        private DateTime _nextCleanTime;
        /// <summary>
        /// Set by the one-shot timeout timer in CleanDatabase and read between steps. It is
        /// accessed only through TimeoutExceeded.
        /// </summary>
        private bool _timeoutExceeded;
        private bool _isRunning;

        private DatabaseCleaner()
        {
            _logger = Logger.GetLogger(this, DAO_EXTENSION_NAME);
            _daoFactory = new DaoFactory();
            _cleanTimer = new Timer(CleanDatabase);
        }

        string Miletia.Dao.IDaoExtension.Name => DAO_EXTENSION_NAME;

        bool Miletia.Dao.IDaoExtension.RunSynchronously => false;

        /// <summary>
        /// Entry point through the DAO extension interface. Nothing is scheduled until this runs,
        /// because the clean timer is created dormant.
        /// </summary>
        void Miletia.Dao.IDaoExtension.Start()
        {
            Start();
        }

        /// <summary>
        /// The accessor locks because the timeout timer callback writes the flag on a thread-pool
        /// thread while the cleaning thread reads it.
        /// </summary>
        private bool TimeoutExceeded
        {
            get
            {
                lock (_timeoutExceededLocker)
                {
                    return _timeoutExceeded;
                }
            }
            set
            {
                lock (_timeoutExceededLocker)
                {
                    _timeoutExceeded = value;
                }
            }
        }

        /// <summary>
        /// Loads the configuration, reads clean_enabled, and either throws or schedules the first
        /// run. The load comes before the static GetConfig read, the same order every reader in
        /// this class follows.
        /// </summary>
        private void Start()
        {
            var transaction = _daoFactory.CreateDaoTransaction();
            transaction.Begin(false);

            var daoConfiguration = _daoFactory.CreateDaoManagerConfiguration(transaction);
            daoConfiguration.LoadOrReloadConfiguration();

            bool cleanEnabled;
            DaoManagerConfiguration.GetConfig("clean_enabled", out cleanEnabled, value => false);

            // When cleanEnabled comes back false, Start throws here and the clean timer is never
            // armed.
            if (!cleanEnabled)
            {
                throw new DisabledExtensionException("Database cleaning is not enabled.");
            }

            _logger.Warn("Database cleaning is enabled, beware for using it on very huge database.");

            // Resetting to the sentinel makes UpdateNextCleanTime treat this as the first
            // scheduling and always call Change on the timer, even when clean_time equals
            // _cleanTime.
            _nextCleanTime = DateTime.MinValue;
            UpdateNextCleanTime();
        }

        /// <summary>
        /// Timer callback that runs on a thread-pool thread once per day. A callback that arrives
        /// while a run is still going finds _isRunning set and returns without doing anything. All
        /// steps share one transaction object, whose session is closed in the finally block.
        /// </summary>
        private void CleanDatabase(object stateObject)
        {
            bool doWork;
            lock (_locker)
            {
                doWork = !_isRunning;
            }

            if (doWork)
            {
                lock (_locker)
                {
                    _isRunning = true;
                }

                Miletia.Common.Utils.Utils.SetThreadName("Database Cleaner");
                _logger.Info("################################# Clean Database #################################");

                // Collects the details each step returns. A step skipped by its flag or by the
                // timeout leaves its property at the default.
                var cleanDetails = new CleanDetails();
                var transaction = _daoFactory.CreateDaoTransaction();
                Timer timeoutTimer = null;
                try
                {
                    transaction.Begin(false);
                    // On the Express engine edition, the summed size of the database files is
                    // compared with the fixed limit below, and the administrator is mailed when it
                    // is exceeded. This check runs before any cleaning, on every run. A null or
                    // empty file list skips it.
                    if (DatabaseUtils.GetServerInfo(transaction, _logger).EngineEdition == EngineType.Express)
                    {
                        var filesInfo = DatabaseUtils.GetDatabaseFilesInfo(transaction, _logger);
                        if (filesInfo != null && filesInfo.Count > 0)
                        {
                            long databaseSize = filesInfo.Sum(x => x.Size);
                            if (databaseSize > 9437184)
                            {
                                var mailUtils = new MailUtils(_daoFactory, transaction);
                                mailUtils.SendExpressEditionDatabaseSizeToAdmin(databaseSize, _logger);
                            }
                        }
                    }
                    transaction.Begin(false);
                    // The configuration is reloaded on every run, so changed flags and limits take
                    // effect at the next callback without a restart.
                    var daoConfiguration = _daoFactory.CreateDaoManagerConfiguration(transaction);
                    daoConfiguration.LoadOrReloadConfiguration();

                    int cleanTimeout;
                    // The lambda passed here turns zero or negative hours into 4.
                    DaoManagerConfiguration.GetConfig(
                        "clean_timeout_hours",
                        out cleanTimeout,
                        value => value <= 0 ? 4 : value);

                    // The flag is cleared before the timeout timer starts, so a flag left set by
                    // an earlier run cannot end this one at once. The timer fires once, after
                    // cleanTimeout hours. For example, with 4 hours and a run starting at 2:00, no
                    // new step or item starts after 6:00, though the step in progress finishes its
                    // current item.
                    TimeoutExceeded = false;
                    timeoutTimer = new Timer(state => { TimeoutExceeded = true; }, null, TimeSpan.FromHours(cleanTimeout), new TimeSpan(-1));

                    int notificationMaxDays;
                    DaoManagerConfiguration.GetConfig(
                        "clean_notification_max_days",
                        out notificationMaxDays,
                        value => 30);

                    // Perform cleaning.
                    if (!TimeoutExceeded)
                    {
                        _logger.Info("Start clean notifications");
                        // Runs on the transaction opened above; CleanNotification neither begins
                        // nor commits it.
                        cleanDetails.Notifications = CleanNotification(transaction, notificationMaxDays);
                    }

                    if (!TimeoutExceeded)
                    {
                        _logger.Info("Start clean performance rules");
                        // Performance rules are removed whole and with no age limit, unlike the
                        // monitoring rules below.
                        cleanDetails.PerformanceRules = CleanPerformanceRules(transaction);
                    }

                    bool monitoringEnabled;
                    // This GetConfig call has no lambda. The flags below are read only when
                    // monitoring cleaning is on, and every alert step uses alertsMaxDays as its
                    // age limit.
                    DaoManagerConfiguration.GetConfig("clean_monitoring", out monitoringEnabled);
                    if (monitoringEnabled && !TimeoutExceeded)
                    {
                        int alertsMaxDays;
                        DaoManagerConfiguration.GetConfig("clean_alert_max_days", out alertsMaxDays, value => 90);

                        bool lowLevel;
                        DaoManagerConfiguration.GetConfig("clean_lowlevel_alerts", out lowLevel);
                        bool mediumLevel;
                        DaoManagerConfiguration.GetConfig("clean_mediumlevel_alerts", out mediumLevel);
                        bool highLevel;
                        DaoManagerConfiguration.GetConfig("clean_highlevel_alerts", out highLevel);
                        bool deletedRule;
                        DaoManagerConfiguration.GetConfig("clean_deletedrule_alerts", out deletedRule);
                        bool acked;
                        DaoManagerConfiguration.GetConfig("clean_acked_alerts", out acked);

                        // The order is: rules marked removed, then acked alerts, then high-,
                        // medium- and low-level rules. A rule that matches several flags can be
                        // visited by more than one step, and each later step finds only what the
                        // earlier ones left.
                        if (deletedRule && !TimeoutExceeded)
                        {
                            _logger.Info("Start clean removed monitoring rules");
                            cleanDetails.DeletedRules = CleanMonitoringRules(transaction, alertsMaxDays, x => x.Removed);
                        }

                        if (acked && !TimeoutExceeded)
                        {
                            _logger.Info("Start clean acked alerts");
                            cleanDetails.AckedAlerts = CleanAckedAlerts(transaction, alertsMaxDays);
                        }

                        if (highLevel && !TimeoutExceeded)
                        {
                            _logger.Info("Start clean high level monitoring rules");
                            // The level-based passes delete a rule's old alerts and incidents, but
                            // delete the rule itself only when it is also marked removed, as
                            // CleanMonitoringRules shows.
                            cleanDetails.HighLevelRules = CleanMonitoringRules(transaction, alertsMaxDays, x => x.AlertLevel == AlertLevel.HighLevel);
                        }

                        if (mediumLevel && !TimeoutExceeded)
                        {
                            _logger.Info("Start clean medium level monitoring rules");
                            cleanDetails.MediumLevelRules = CleanMonitoringRules(transaction, alertsMaxDays, x => x.AlertLevel == AlertLevel.MediumLevel);
                        }

                        if (lowLevel && !TimeoutExceeded)
                        {
                            _logger.Info("Start clean low level monitoring rules");
                            cleanDetails.LowLevelRules = CleanMonitoringRules(transaction, alertsMaxDays, x => x.AlertLevel == AlertLevel.LowLevel);
                        }
                    }

                    bool tasksEnabled;
                    DaoManagerConfiguration.GetConfig("clean_tasks", out tasksEnabled);
                    // Task flags are read only when task cleaning is on. Every task step uses
                    // taskMaxDays as its cutoff, counted back from today's midnight.
                    if (tasksEnabled && !TimeoutExceeded)
                    {
                        int taskMaxDays;
                        DaoManagerConfiguration.GetConfig("clean_task_max_days", out taskMaxDays, value => 90);

                        bool hiddenTasks;
                        DaoManagerConfiguration.GetConfig("clean_hidden_tasks", out hiddenTasks);
                        bool ackedTasks;
                        DaoManagerConfiguration.GetConfig("clean_acked_tasks", out ackedTasks);
                        bool endedTasks;
                        DaoManagerConfiguration.GetConfig("clean_ended_tasks", out endedTasks);
                        bool notPersistedTasks;
                        DaoManagerConfiguration.GetConfig("clean_notpersisted_tasks", out notPersistedTasks);
                        bool failedTasks;
                        DaoManagerConfiguration.GetConfig("clean_failed_tasks", out failedTasks);
                        bool partialFailedTasks;
                        DaoManagerConfiguration.GetConfig("clean_partialfailed_tasks", out partialFailedTasks);
                        bool stoppedTasks;
                        DaoManagerConfiguration.GetConfig("clean_stopped_tasks", out stoppedTasks);
                        bool obsoleteTasks;
                        DaoManagerConfiguration.GetConfig("clean_obsolete_tasks", out obsoleteTasks);

                        if (hiddenTasks && !TimeoutExceeded)
                        {
                            _logger.Info("Start clean hidden tasks");
                            // Each criteria expression goes to GetTaskIdsOlderThan, and CleanTasks
                            // deletes the matching ids one by one.
                            cleanDetails.HiddenTasks = CleanTasks(transaction, taskMaxDays, x => x.Hidden);
                        }

                        if (ackedTasks && !TimeoutExceeded)
                        {
                            _logger.Info("Start clean acked tasks");
                            cleanDetails.AckedTasks = CleanTasks(transaction, taskMaxDays, x => x.Acknowledgement);
                        }

                        if (endedTasks && !TimeoutExceeded)
                        {
                            _logger.Info("Start clean ended tasks");
                            cleanDetails.EndedTasks = CleanTasks(transaction, taskMaxDays, x => x.State == TaskState.Ended);
                        }

                        if (notPersistedTasks && !TimeoutExceeded)
                        {
                            _logger.Info("Start clean not persisted tasks");
                            cleanDetails.NotPersistedTasks = CleanTasks(transaction, taskMaxDays, x => x.State == TaskState.NotPersisted);
                        }

                        if (failedTasks && !TimeoutExceeded)
                        {
                            _logger.Info("Start clean failed tasks");
                            cleanDetails.FailedTasks = CleanTasks(transaction, taskMaxDays, x => x.State == TaskState.Failed);
                        }

                        if (partialFailedTasks && !TimeoutExceeded)
                        {
                            _logger.Info("Start clean partial failed tasks");
                            cleanDetails.PartialFailedTasks = CleanTasks(transaction, taskMaxDays, x => x.State == TaskState.PartialFailed);
                        }

                        if (stoppedTasks && !TimeoutExceeded)
                        {
                            _logger.Info("Start clean stopped tasks");
                            // Stopped and obsolete tasks are chosen by their own DAO queries
                            // rather than by a criteria expression.
                            cleanDetails.StoppedTasks = CleanStoppedTasks(transaction, taskMaxDays);
                        }

                        if (obsoleteTasks && !TimeoutExceeded)
                        {
                            _logger.Info("Start clean obsolete tasks");
                            cleanDetails.ObsoleteTasks = CleanObsoleteTasks(transaction, taskMaxDays);
                        }

                        // Orphan agent files are cleaned only inside the task block, so turning
                        // off clean_tasks also skips this step. It returns no details.
                        if (!TimeoutExceeded)
                        {
                            _logger.Info("Start clean orphan agents files");
                            CleanOrphanAgentsFiles(transaction);
                        }
                    }

                    // Advances the schedule and records the result. An exception in any step jumps
                    // past this call and leaves _nextCleanTime unchanged; the timer's daily period
                    // still fires the next callback.
                    UpdateNextCleanTime();
                    cleanDetails.NextCleanTime = _nextCleanTime;

                    _logger.Info("############################### End Clean Database ###############################");
                }
                catch (Exception e)
                {
                    // Any exception ends the run and skips the remaining steps. Rows removed by
                    // commits that already finished stay deleted.
                    _logger.Error(e);
                }
                finally
                {
                    // Disposing the timeout timer keeps it from firing after this run; the next
                    // run resets the flag in any case.
                    timeoutTimer?.Dispose();

                    // The flag is cleared even when a step threw, so the next callback cleans
                    // again.
                    lock (_locker)
                    {
                        _isRunning = false;
                    }

                    // Closes the session on every path, including after an exception.
                    transaction.CloseSession();
                }
            }
        }

        /// <summary>
        /// Public form for callers that need the next run time. It re-reads clean_time, re-arms the
        /// timer when needed, and hands back the result.
        /// </summary>
        public void UpdateNextCleanTime(out DateTime nextCleanTime)
        {
            UpdateNextCleanTime();
            nextCleanTime = _nextCleanTime;
        }

        /// <summary>
        /// Reads clean_time in h:mm form and schedules from it. When the key exists and differs
        /// from _cleanTime, or nothing is scheduled yet, the next run is today at that time, or
        /// tomorrow if that time has passed. For example, with 2:30 at 14:00 the next run is
        /// tomorrow at 2:30, due in 12.5 hours and then daily. When the key is missing, the first
        /// call picks tomorrow's midnight and writes it back as HH:mm so later calls find it.
        /// </summary>
        private void UpdateNextCleanTime()
        {
            var transaction = _daoFactory.CreateDaoTransaction();
            transaction.Begin(false);
            var configuration = _daoFactory.CreateDaoManagerConfiguration(transaction);
            configuration.LoadOrReloadConfiguration();

            TimeSpan cleanTime;

            var configExists = DaoManagerConfiguration.GetConfig(
                "clean_time",
                out cleanTime,
                value => TimeSpan.Zero,
                @"h\:mm");

            _logger.Info("Update the next clean time, will run at {0}", cleanTime.ToString(@"h\:mm"));

            // The timer is re-armed only here and in the missing-key branch. Its one-day period
            // carries every later run.
            if (configExists && (_cleanTime != cleanTime || _nextCleanTime == DateTime.MinValue))
            {
                _cleanTime = cleanTime;
                _nextCleanTime = DateTime.Today.Add(_cleanTime);
                if (_nextCleanTime <= DateTime.Now)
                {
                    _nextCleanTime = _nextCleanTime.AddDays(1);
                }
                _cleanTimer.Change(_nextCleanTime - DateTime.Now, TimeSpan.FromDays(1));
            }
            else if (!configExists)
            {
                if (_nextCleanTime == DateTime.MinValue)
                {
                    _nextCleanTime = DateTime.Today.AddDays(1);
                }

                _cleanTimer.Change(_nextCleanTime - DateTime.Now, TimeSpan.FromDays(1));
                // The invariant culture stores the value in a plain form such as 00:00, which
                // matches the h:mm read above.
                DaoManagerConfiguration.SetConfig("clean_time", _nextCleanTime.ToString("HH:mm", CultureInfo.InvariantCulture));
                configuration.SaveCurrentConfiguration();
            }

            // After a run, the old _nextCleanTime is the time just reached. This loop moves it
            // forward by whole days until it lies in the future; for example, a run at 2:30 moves
            // it to 2:30 the next day.
            while (_nextCleanTime < DateTime.Now)
            {
                _nextCleanTime = _nextCleanTime.AddDays(1);
            }

            // The log entry is registered as a commit handler, so it appears only when the commit
            // succeeds.
            transaction.TransactionCommitted += () =>
            {
                _logger.Info("The next clean of the database will be executed the {0} at {1}",
                             _nextCleanTime.ToString("d MMM yyyy"),
                             _nextCleanTime.ToString("t"));
            };
            transaction.Commit(_logger);

            // This method runs its own transaction, separate from the one CleanDatabase passes to
            // the steps, and closes its session here.
            transaction.CloseSession();
        }

        /// <summary>
        /// Finds the first notification older than the limit and passes its id to two bulk deletes:
        /// user notification entries first, then the notifications. When nothing is that old, both
        /// counts stay at zero. The DAOs come from a DaoContext that is disposed at the end of the
        /// using block.
        /// </summary>
        private CleanNotificationDetails CleanNotification(DaoTransaction daoTransaction, int notificationMaxDays)
        {
            var cleanDetails = new CleanNotificationDetails { DeleteSuccess = false };

            var dateTimeBegin = DateTime.Now;

            using (var context = DaoContext.Create(_daoFactory, daoTransaction))
            {
                var daoUserNotification = context.Create<DaoUserNotification>(_logger);
                var daoNotification = context.Create<DaoNotification>(_logger);

                // TimeSpan.FromDays turns the configured day count into the age limit passed to
                // the DAO.
                var notification = daoNotification.GetFirstNotificationOlderThan(TimeSpan.FromDays(notificationMaxDays));
                if (notification != null)
                {
                    long userNotificationEntriesDeleted;
                    daoUserNotification.DeleteAllForOlderNotification(notification.Id, out userNotificationEntriesDeleted);

                    long notificationsDeleted;
                    daoNotification.DeleteAllForOlderNotification(notification.Id, out notificationsDeleted);

                    cleanDetails.NotificationEntriesDeleted = notificationsDeleted;
                    cleanDetails.UserNotificationEntriesDeleted = userNotificationEntriesDeleted;
                }
            }

            TimeSpan elapsedTime = DateTime.Now - dateTimeBegin;

            cleanDetails.ElapsedTime = elapsedTime;

            _logger.Info($"Elapsed time : {cleanDetails.ElapsedTime}");
            _logger.Info($"{cleanDetails.UserNotificationEntriesDeleted} user notifications deleted");
            _logger.Info($"{cleanDetails.NotificationEntriesDeleted} notifications deleted");
            // Both flags end as true on every path that returns.
            cleanDetails.NoWork = true;
            cleanDetails.DeleteSuccess = true;
            return cleanDetails;
        }

        /// <summary>
        /// Removes every rule that GetPerformanceRules returns, one rule per transaction. For each
        /// rule it deletes the perf alerts with their results, the incidents, condition triggers
        /// and assignments, and last the rule with its group grants. A failed commit clears
        /// DeleteSuccess and is counted, but the loop goes on. The timeout check after each commit
        /// can end the loop early.
        /// </summary>
        private CleanPerformanceRuleDetails CleanPerformanceRules(DaoTransaction daoTransaction)
        {
            var cleanDetails = new CleanPerformanceRuleDetails();

            var daoMonitoringRule = _daoFactory.CreateDaoMonitoringRule(daoTransaction, _logger);
            var daoMonitoringRulePerfAlert = _daoFactory.CreateDaoMonitoringRulePerfAlert(daoTransaction, _logger);
            var daoIncidentManagement = _daoFactory.CreateDaoIncidentManagement(daoTransaction, _logger);
            var daoConditionTrigger = _daoFactory.CreateDaoConditionTrigger(daoTransaction, _logger);
            var daoMonitoringRuleAssigned = _daoFactory.CreateDaoMonitoringRuleAssigned(daoTransaction, _logger);

            var performancerules = daoMonitoringRule.GetPerformanceRules();
            if (performancerules != null && performancerules.Count > 0)
            {
                _logger.Info($"{performancerules.Count} performance rules to delete");

                var dateTimeBegin = DateTime.Now;
                cleanDetails.DeleteSuccess = true;
                var commitErrorCount = 0;
                foreach (var rule in performancerules)
                {
                    daoTransaction.Begin(false);

                    long alertResultEntriesDeleted;
                    long alertEntriesDeleted;
                    daoMonitoringRulePerfAlert.DeleteAllForMonitoringRule(rule.Id, out alertResultEntriesDeleted, out alertEntriesDeleted);
                    // Counts are added before the commit, so they include rows of a rule whose
                    // commit then failed. The totals are logged only when no commit failed.
                    cleanDetails.AlertResultEntriesDeleted += alertResultEntriesDeleted;
                    cleanDetails.AlertEntriesDeleted += alertEntriesDeleted;

                    long incidentEntriesDeleted;
                    daoIncidentManagement.DeleteAllForMonitoringRule(rule.Id, out incidentEntriesDeleted);
                    cleanDetails.IncidentEntriesDeleted += incidentEntriesDeleted;

                    long conditionTriggerEntriesDeleted;
                    daoConditionTrigger.DeleteAllForMonitoringRule(rule.Id, out conditionTriggerEntriesDeleted);
                    cleanDetails.ConditionTriggerEntriesDeleted += conditionTriggerEntriesDeleted;

                    long monitoringRuleAssignedEntriesDeleted;
                    daoMonitoringRuleAssigned.DeleteAllForMonitoringRule(rule.Id, out monitoringRuleAssignedEntriesDeleted);
                    cleanDetails.MonitoringRuleAssignedEntriesDeleted += monitoringRuleAssignedEntriesDeleted;

                    long ruleGroupsGrantedEntriesDeleted;
                    long monitoringRuleEntriesDeleted;
                    daoMonitoringRule.DeleteMonitoringRule(rule.Id, out ruleGroupsGrantedEntriesDeleted, out monitoringRuleEntriesDeleted);
                    cleanDetails.RuleGroupsGrantedEntriesDeleted += ruleGroupsGrantedEntriesDeleted;
                    cleanDetails.MonitoringRuleEntriesDeleted += monitoringRuleEntriesDeleted;

                    var committed = daoTransaction.Commit(_logger);
                    // DeleteSuccess turns false at the first failed commit and never turns back,
                    // so true means every commit succeeded.
                    if (cleanDetails.DeleteSuccess && !committed)
                    {
                        cleanDetails.DeleteSuccess = false;
                    }

                    if (!committed)
                    {
                        commitErrorCount++;
                    }

                    // The timeout is checked after the commit, so the current rule's transaction
                    // finishes before the loop stops.
                    if (TimeoutExceeded)
                    {
                        break;
                    }
                }

                TimeSpan elapsedTime = DateTime.Now - dateTimeBegin;

                cleanDetails.ElapsedTime = elapsedTime;

                if (commitErrorCount > 0)
                {
                    _logger.Info($"{commitErrorCount} commits fails");
                }
                else
                {
                    _logger.Info($"{cleanDetails.AlertResultEntriesDeleted} alert results deleted");
                    _logger.Info($"{cleanDetails.AlertEntriesDeleted} alerts deleted");
                    _logger.Info($"{cleanDetails.IncidentEntriesDeleted} incidents deleted");
                    _logger.Info($"{cleanDetails.ConditionTriggerEntriesDeleted} condition triggers deleted");
                    _logger.Info($"{cleanDetails.MonitoringRuleEntriesDeleted} monitoring rules deleted");
                }
            }
            else
            {
                cleanDetails.NoWork = true;
                _logger.Info("No performance rules to delete !");
            }

            _logger.Info($"Elapsed time : {cleanDetails.ElapsedTime}");
            return cleanDetails;
        }

        /// <summary>
        /// Walks every monitoring rule, not just old ones. For each rule, in a transaction of its
        /// own, it deletes the acked alerts and acked incidents dated before the cutoff. The logged
        /// count is the number of rules visited, not the number of alerts.
        /// </summary>
        private CleanAckedAlertsDetails CleanAckedAlerts(DaoTransaction daoTransaction, int alertsMaxDays)
        {
            var cleanDetails = new CleanAckedAlertsDetails();

            var daoMonitoringRule = _daoFactory.CreateDaoMonitoringRule(daoTransaction, _logger);
            var daoMonitoringRuleAlert = _daoFactory.CreateDaoMonitoringRuleAlert(daoTransaction, _logger);
            var daoIncidentManagement = _daoFactory.CreateDaoIncidentManagement(daoTransaction, _logger);

            var rules = daoMonitoringRule.GetAll();
            if (rules != null && rules.Count > 0)
            {
                _logger.Info($"{rules.Count} alerts to delete");

                // The cutoff is counted from today's midnight. With 90 days, anything before
                // midnight 90 days ago is eligible, whatever time of day the run starts.
                DateTime expireDate = DateTime.Today - TimeSpan.FromDays(alertsMaxDays);

                DateTime dateTimeBegin = DateTime.Now;
                cleanDetails.DeleteSuccess = true;
                var commitErrorCount = 0;
                foreach (var rule in rules)
                {
                    daoTransaction.Begin(false);

                    long alertResultEntriesDeleted;
                    long alertEntriesDeleted;
                    daoMonitoringRuleAlert.DeleteAckedAlertsForMonitoringRuleOlderThan(rule.Id, expireDate, out alertResultEntriesDeleted, out alertEntriesDeleted);
                    cleanDetails.AlertResultEntriesDeleted += alertResultEntriesDeleted;
                    cleanDetails.AlertEntriesDeleted += alertEntriesDeleted;

                    long incidentEntriesDeleted;
                    daoIncidentManagement.DeleteAckedForMonitoringRuleOlderThan(rule.Id, expireDate, out incidentEntriesDeleted);
                    cleanDetails.IncidentEntriesDeleted += incidentEntriesDeleted;

                    var committed = daoTransaction.Commit(_logger);
                    if (cleanDetails.DeleteSuccess && !committed)
                    {
                        cleanDetails.DeleteSuccess = false;
                    }

                    if (!committed)
                    {
                        commitErrorCount++;
                    }

                    if (TimeoutExceeded)
                    {
                        break;
                    }
                }

                TimeSpan elapsedTime = DateTime.Now - dateTimeBegin;

                cleanDetails.ElapsedTime = elapsedTime;

                if (commitErrorCount > 0)
                {
                    _logger.Info($"{commitErrorCount} commits fails");
                }
                else
                {
                    _logger.Info($"{cleanDetails.AlertResultEntriesDeleted} alert results deleted");
                    _logger.Info($"{cleanDetails.AlertEntriesDeleted} alerts deleted");
                    _logger.Info($"{cleanDetails.IncidentEntriesDeleted} incidents deleted");
                }
            }
            else
            {
                _logger.Info("No acked alerts to delete !");
                cleanDetails.NoWork = true;
            }

            _logger.Info($"Elapsed time : {cleanDetails.ElapsedTime}");
            return cleanDetails;
        }

        /// <summary>
        /// Shared by the removed-rule and level-based passes. criteria picks rules older than
        /// alertsMaxDays, and for each one the alerts and incidents before the cutoff are deleted.
        /// Triggers, assignments, group grants and the rule row are deleted only when the rule is
        /// marked removed, so a live rule keeps its definition and its newer history. Commit,
        /// failure and timeout handling match CleanPerformanceRules.
        /// </summary>
        private CleanMonitoringRulesDetails CleanMonitoringRules(DaoTransaction daoTransaction, int alertsMaxDays, Expression<Func<MonitoringRulePoco, bool>> criteria)
        {
            var cleanDetails = new CleanMonitoringRulesDetails();

            var daoMonitoringRule = _daoFactory.CreateDaoMonitoringRule(daoTransaction, _logger);
            var daoMonitoringRuleAlert = _daoFactory.CreateDaoMonitoringRuleAlert(daoTransaction, _logger);
            var daoIncidentManagement = _daoFactory.CreateDaoIncidentManagement(daoTransaction, _logger);
            var daoConditionTrigger = _daoFactory.CreateDaoConditionTrigger(daoTransaction, _logger);
            var daoMonitoringRuleAssigned = _daoFactory.CreateDaoMonitoringRuleAssigned(daoTransaction, _logger);

            var rules = daoMonitoringRule.GetMonitoringRulesOlderThan(TimeSpan.FromDays(alertsMaxDays), criteria);
            if (rules != null && rules.Count > 0)
            {
                _logger.Info($"{rules.Count} monitoring rules to delete");

                DateTime expireDate = DateTime.Today - TimeSpan.FromDays(alertsMaxDays);

                DateTime dateTimeBegin = DateTime.Now;
                cleanDetails.DeleteSuccess = true;
                var commitErrorCount = 0;
                foreach (var rule in rules)
                {
                    daoTransaction.Begin(false);

                    long alertResultEntriesDeleted;
                    long alertEntriesDeleted;
                    daoMonitoringRuleAlert.DeleteAlertsForMonitoringRuleOlderThan(rule.Id, expireDate, out alertResultEntriesDeleted, out alertEntriesDeleted);
                    cleanDetails.AlertResultEntriesDeleted += alertResultEntriesDeleted;
                    cleanDetails.AlertEntriesDeleted += alertEntriesDeleted;

                    long incidentEntriesDeleted;
                    daoIncidentManagement.DeleteForMonitoringRuleOlderThan(rule.Id, expireDate, out incidentEntriesDeleted);
                    cleanDetails.IncidentEntriesDeleted += incidentEntriesDeleted;

                    // Read from the loaded rule, not from criteria, so a level-based pass also
                    // fully removes a matching rule that is marked removed.
                    if (rule.Removed)
                    {
                        long conditionTriggerEntriesDeleted;
                        daoConditionTrigger.DeleteAllForMonitoringRule(rule.Id, out conditionTriggerEntriesDeleted);
                        cleanDetails.ConditionTriggerEntriesDeleted += conditionTriggerEntriesDeleted;

                        long monitoringRuleAssignedEntriesDeleted;
                        daoMonitoringRuleAssigned.DeleteAllForMonitoringRule(rule.Id, out monitoringRuleAssignedEntriesDeleted);
                        cleanDetails.MonitoringRuleAssignedEntriesDeleted += monitoringRuleAssignedEntriesDeleted;

                        long ruleGroupsGrantedEntriesDeleted;
                        long monitoringRuleEntriesDeleted;
                        daoMonitoringRule.DeleteMonitoringRule(rule.Id, out ruleGroupsGrantedEntriesDeleted, out monitoringRuleEntriesDeleted);
                        cleanDetails.RuleGroupsGrantedEntriesDeleted += ruleGroupsGrantedEntriesDeleted;
                        cleanDetails.MonitoringRuleEntriesDeleted += monitoringRuleEntriesDeleted;
                    }

                    var committed = daoTransaction.Commit(_logger);
                    if (cleanDetails.DeleteSuccess && !committed)
                    {
                        cleanDetails.DeleteSuccess = false;
                    }

                    if (!committed)
                    {
                        commitErrorCount++;
                    }

                    if (TimeoutExceeded)
                    {
                        break;
                    }
                }

                TimeSpan elapsedTime = DateTime.Now - dateTimeBegin;

                cleanDetails.ElapsedTime = elapsedTime;

                if (commitErrorCount > 0)
                {
                    _logger.Info($"{commitErrorCount} commits fails");
                }
                else
                {
                    _logger.Info($"{cleanDetails.AlertResultEntriesDeleted} alert results deleted");
                    _logger.Info($"{cleanDetails.AlertEntriesDeleted} alerts deleted");
                    _logger.Info($"{cleanDetails.IncidentEntriesDeleted} incidents deleted");
                    _logger.Info($"{cleanDetails.ConditionTriggerEntriesDeleted} condition triggers deleted");
                    _logger.Info($"{cleanDetails.MonitoringRuleEntriesDeleted} monitoring rules deleted");
                }
            }
            else
            {
                _logger.Info("No monitoring rules to delete !");
                cleanDetails.NoWork = true;
            }

            _logger.Info($"Elapsed time : {cleanDetails.ElapsedTime}");
            return cleanDetails;
        }

        /// <summary>
        /// Picks stopped tasks dated before the cutoff and deletes them through CleanTasks(int[]).
        /// It then logs the elapsed time that method measures but does not log.
        /// </summary>
        private CleanTasksDetails CleanStoppedTasks(DaoTransaction daoTransaction, int tasksMaxDays)
        {
            DateTime expireDate = DateTime.Today - TimeSpan.FromDays(tasksMaxDays);

            var daoTask = _daoFactory.CreateDaoTask(daoTransaction);

            var tasks = daoTask.GetStoppedTaskIdsOlderThan(expireDate);

            var details = CleanTasks(daoTransaction, tasks.ToArray());

            _logger.Info($"Elapsed time : {details.ElapsedTime}");

            return details;
        }

        /// <summary>
        /// Works like CleanStoppedTasks, but takes its ids from GetObsoleteTaskIdsOlderThan.
        /// </summary>
        private CleanTasksDetails CleanObsoleteTasks(DaoTransaction daoTransaction, int tasksMaxDays)
        {
            DateTime expireDate = DateTime.Today - TimeSpan.FromDays(tasksMaxDays);

            var daoTask = _daoFactory.CreateDaoTask(daoTransaction);

            var tasks = daoTask.GetObsoleteTaskIdsOlderThan(expireDate);

            var details = CleanTasks(daoTransaction, tasks.ToArray());

            _logger.Info($"Elapsed time : {details.ElapsedTime}");

            return details;
        }

        /// <summary>
        /// Deletes the given tasks through DeleteTask, one transaction per id. Foreign-key checks
        /// are off during the deletes: for MySQL inside each transaction, otherwise on all
        /// TablesToClean around the whole loop. Counts are added only for committed tasks. A failed
        /// commit clears DeleteSuccess and is counted, and the timeout check after each task can
        /// end the loop. Null or empty ids only set NoWork.
        /// </summary>
        private CleanTasksDetails CleanTasks(DaoTransaction daoTransaction, int[] taskIds)
        {
            var cleanDetails = new CleanTasksDetails();

            var daoTask = _daoFactory.CreateDaoTask(daoTransaction, _logger);

            if (taskIds != null && taskIds.Length > 0)
            {
                _logger.Info($"{taskIds.Length} tasks to delete");

                // The Stopwatch times the delete loop; the callers log the result.
                var watch = Stopwatch.StartNew();
                cleanDetails.DeleteSuccess = true;
                var commitErrorCount = 0;

                // MariaDB checks foreign keys per connection, not per table: each task's
                // transaction below turns them off on its own connection around its deletes.
                var mySql = DialectExtensions.IsMySqlDialect;
                // For the non-MySQL dialect, NOCHECK is applied once to each listed table before
                // the first task, on the session of the shared transaction.
                foreach (var tableName in mySql ? new string[0] : TablesToClean)
                {
                    QueryUtils.ExecuteRawSql(daoTransaction.Session, $"ALTER TABLE {tableName} NOCHECK CONSTRAINT ALL;");
                }

                foreach (var taskId in taskIds)
                {
                    daoTransaction.Begin(false);

                    if (mySql)
                    {
                        // Checks are turned off and back on within the same transaction, before
                        // the commit, so the connection's setting is restored for whatever the
                        // session runs next.
                        QueryUtils.ExecuteRawSql(daoTransaction.Session, "SET FOREIGN_KEY_CHECKS = 0;");
                    }

                    int fileEntriesUpdated;
                    int commandEntriesDeleted;
                    daoTask.DeleteTask(taskId, out fileEntriesUpdated, out commandEntriesDeleted);

                    if (mySql)
                    {
                        QueryUtils.ExecuteRawSql(daoTransaction.Session, "SET FOREIGN_KEY_CHECKS = 1;");
                    }

                    var committed = daoTransaction.Commit(_logger);
                    if (cleanDetails.DeleteSuccess && !committed)
                    {
                        cleanDetails.DeleteSuccess = false;
                    }

                    if (!committed)
                    {
                        commitErrorCount++;
                    }
                    else
                    {
                        cleanDetails.FileEntriesUpdated += fileEntriesUpdated;
                        cleanDetails.CommandEntriesDeleted += commandEntriesDeleted;
                        // Counts one task per successful commit, so TaskEntriesDeleted equals the
                        // number of committed deletions.
                        cleanDetails.TaskEntriesDeleted++;
                    }

                    if (TimeoutExceeded)
                    {
                        break;
                    }
                }

                foreach (var tableName in mySql ? new string[0] : TablesToClean)
                {
                    // WITH NOCHECK re-enables the constraints without checking rows already in the
                    // tables, so the deletes made with checks off are not validated afterwards.
                    QueryUtils.ExecuteRawSql(daoTransaction.Session, $"ALTER TABLE {tableName} WITH NOCHECK CHECK CONSTRAINT ALL;");
                }

                watch.Stop();

                cleanDetails.ElapsedTime = watch.Elapsed;

                if (commitErrorCount > 0)
                {
                    _logger.Info($"{commitErrorCount} commits fails");
                }
                else
                {
                    _logger.Info($"{cleanDetails.FileEntriesUpdated} files updated");
                    _logger.Info($"{cleanDetails.CommandEntriesDeleted} commands deleted");
                    _logger.Info($"{cleanDetails.TaskEntriesDeleted} tasks deleted");
                }
            }
            else
            {
                _logger.Info("No tasks to delete !");
                cleanDetails.NoWork = true;
            }

            return cleanDetails;
        }

        /// <summary>
        /// Criteria-based variant. GetTaskIdsOlderThan picks the ids of tasks dated before midnight
        /// taskMaxDays ago that match the expression, and CleanTasks(int[]) deletes them.
        /// </summary>
        private CleanTasksDetails CleanTasks(DaoTransaction daoTransaction, int tasksMaxDays, Expression<Func<TaskPoco, bool>> criteria)
        {
            DateTime expireDate = DateTime.Today - TimeSpan.FromDays(tasksMaxDays);

            var daoTask = _daoFactory.CreateDaoTask(daoTransaction, _logger);

            var tasks = daoTask.GetTaskIdsOlderThan(expireDate, criteria);

            var details = CleanTasks(daoTransaction, tasks.ToArray());

            _logger.Info($"Elapsed time : {details.ElapsedTime}");

            return details;
        }

        /// <summary>
        /// Deletes the agent file entries that GetAllOrphan returns, along with their base file
        /// entries and the file stored on disk under the entity's Guid. Each file gets its own
        /// transaction. Any exception is logged and rolled back, and the loop moves on. This step
        /// makes no timeout check, so once started it runs through the whole list.
        /// </summary>
        private void CleanOrphanAgentsFiles(DaoTransaction daoTransaction)
        {
            var daoFileBase = _daoFactory.CreateDaoFileBase(daoTransaction);
            var daoFileAgent = _daoFactory.CreateDaoFileAgent(daoTransaction);

            var fileAgents = daoFileAgent.GetAllOrphan();
            if (fileAgents == null || fileAgents.Count <= 0)
            {
                return;
            }
            _logger.Info($"{fileAgents.Count} orphan agent files to delete. {Miletia.Common.Utils.Utils.FormatSize(fileAgents.Sum(a => a.Size))} space to free");

            foreach (var fileAgent in fileAgents)
            {
                try
                {
                    daoTransaction.Begin(false);

                    // Get.
                    var storedEntity = daoFileAgent.Get(fileAgent.Id);
                    // The entry is re-read inside the transaction, and one that is already gone is
                    // skipped.
                    if (storedEntity == null)
                    {
                        continue;
                    }

                    // The Guid is kept before the deletes because it names the file in the
                    // repository folder.
                    var guid = storedEntity.Guid;

                    // Delete entry in database.
                    daoFileAgent.Delete(fileAgent);
                    // The freshly read entity, not the list item, is passed to the base-file
                    // delete.
                    daoFileBase.Delete(storedEntity);

                    // Delete file in repository.
                    var repositoryFile = Path.Combine(DaoFileBase<FileBasePoco, int>.GetRepositoryFileFolder(), guid.ToString());

                    // The existence check lets a missing file pass while the database rows are
                    // still removed. The file is deleted before the commit, and a failure in
                    // File.Delete goes to the catch, which rolls back the row deletes.
                    if (File.Exists(repositoryFile))
                    {
                        File.Delete(repositoryFile);
                    }

                    daoTransaction.Commit();
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                    daoTransaction.Rollback();
                }
            }
        }

        /// <summary>
        /// Fills report.DatabaseCleanEnabled from clean_enabled. The non-short-circuit &amp;
        /// combines GetConfig's bool result, which elsewhere tells whether the key exists, with the
        /// value it read, so the flag is true only when both are true. On an exception the error is
        /// logged and the report field keeps its earlier value.
        /// </summary>
        public static void PopulateMetricsReport(MetricsReport report, ILogger logger)
        {
            bool on;
            try
            {
                report.DatabaseCleanEnabled = DaoManagerConfiguration.GetConfig("clean_enabled", out on, x => false) & on;
            }
            catch (Exception e)
            {
                logger.Error("Error populating metrics report with database cleaner information", e);
            }
        }
    }
}
