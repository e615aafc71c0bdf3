using System;
using System.Collections.Generic;
using System.IO;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.MonitorEvents;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.PulseEngine;
using Miletia.Common.Agent;

namespace Miletia.Adapter.Common.Monitoring.Triggers.FileTriggers
{
    /// <summary>
    /// Classe FileTrigger.
    /// </summary>
    public class FileTrigger : WatchTrigger
    {
        #region Properties

        private FileSystemWatcher watcher;

        /// <summary>
        /// Gets or sets the params trigger.
        /// </summary>
        /// <value>The params trigger.</value>
        protected override string ParamsTrigger
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the type of the trigger.
        /// </summary>
        /// <value>The type of the trigger.</value>
        public override Type EventTriggerType
        {
            get
            {
                return typeof (WatchEvent);
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="FileTrigger"/> class.
        /// </summary>
        public FileTrigger()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileTrigger"/> class.
        /// </summary>
        /// <param name="monitorRule">The monitor rule.</param>
        /// <param name="conditionTrigger">The condition trigger.</param>
        /// <param name="agentService">The agent service.</param>
        public FileTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentService)
        {
            this.ParamsTrigger = conditionTrigger.ParamsTrigger;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Executes the condition of the trigger(we check if the trigger condition is validate or not).
        /// </summary>
        /// <param name="conditionTrigger">The condition trigger to execute.</param>
        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
           
        }

        #region Interface implementation

        /// <summary>
        /// Launch the watcher.
        /// </summary>
        public override void StartTrigger()
        {
            StartFileWatcher();
        }

        /// <summary>
        /// Stop the watcher
        /// </summary>
        public override void StopTrigger()
        {
            // Only a watcher that is still raising events is disposed, so a second stop call does
            // nothing.
            if (watcher != null && watcher.EnableRaisingEvents)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
        }

        #endregion

        #region FileWatcher

        /// <summary>
        /// Launch File watcher.
        /// </summary>
        private void StartFileWatcher()
        {
            Logger.GetLogger(this).Debug("#### BEGIN StartFileWatcher on path {0}", ConditionTrigger.ParamsTrigger);

            // Every file event goes through this WatchEvent and then on to WatcherFileEvent.
            var watchParams = new WatchEvent(this.CheckFrequency, this.FrequencyUnit, false);
            watchParams.WatchTick += WatcherFileEvent;

            if (!string.IsNullOrEmpty(ConditionTrigger.ParamsTrigger))
            {
                // The parameter may name a file or a directory, so it is read both ways and either
                // one existing is enough.
                var file = new FileInfo(ConditionTrigger.ParamsTrigger);
                var dir = new DirectoryInfo(ConditionTrigger.ParamsTrigger);
                if ((file.Directory != null && file.Directory.Exists) || dir.Exists)
                {
                    // An existing directory is watched itself; otherwise the file's parent directory is watched.
                    var directory = dir.Exists ? dir.FullName : file.Directory.FullName;

                    watcher = new FileSystemWatcher(directory);

                    Logger.GetLogger(this).Debug("Create FileSystemWatcher on directory {0}", directory);

                    switch (ConditionTrigger.PropertyTrigger)
                    {
                        case "file.create":
                            {
                                watcher.NotifyFilter = NotifyFilters.FileName;
                                watcher.Created += watchParams.WatcherTick;
                            }
                            break;
                        // Existence is reported once right away, so the rule has a value before
                        // any change happens on disk.
                        case "file.exist":
                            {
                                var exists = File.Exists(ConditionTrigger.ParamsTrigger);
                                MonitoringAlertResult alertResult = this.GetAlertResult(ConditionTrigger.ParamsTrigger, exists);

                                MonitorEngine.MonitorEngine.AddAlertResult(this.ConditionTrigger.Guid, alertResult);
                                OnWatchEvent();

                                watcher.Renamed += watchParams.WatcherTick;
                                watcher.Created += watchParams.WatcherTick;
                                watcher.Deleted += watchParams.WatcherTick;

                                // Unlike the other properties, repeated ticks are allowed here,
                                // since create, rename and delete can all flip existence.
                                watchParams.AuthorizedSpam = true;
                            }
                            break;
                        case "file.size":
                            {
                                watcher.NotifyFilter = NotifyFilters.Size;
                                watcher.Changed += watchParams.WatcherTick;
                            }
                            break;
                        // For an unknown property the watcher is still enabled but no handler is
                        // attached, so it never reports anything.
                        default:
                            break;
                    }
                    watcher.EnableRaisingEvents = true;
                }
                else
                {
                    Logger.GetLogger(this).Error("Directory or file doesn't exist");
                    // A missing path or directory stops the start with an exception instead of
                    // leaving a trigger that never fires.
                    throw new Exception("Directory or file doesn't exist");
                }
            }
            else
            {
                Logger.GetLogger(this).Error("Params are null cannot create FileWatcher");
                throw new Exception("Params are null cannot create FileWatcher");
            }

            Logger.GetLogger(this).Debug("#### END StartFileWatcher");
        }

        /// <summary>
        /// action to do on watch event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="eventArgs">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void WatcherFileEvent(object sender, EventArgs eventArgs)
        {
            var dt = DateTime.UtcNow;

            var fileEvent = eventArgs as FileSystemEventArgs;

            var path = ConditionTrigger.ParamsTrigger;

            switch (ConditionTrigger.PropertyTrigger)
            {
                case "file.create":
                    // Reports the path of the file that was created, which can be any file in the
                    // watched directory, not only the configured path.
                    if (fileEvent != null && fileEvent.ChangeType == WatcherChangeTypes.Created)
                    {
                        MonitoringAlertResult alertResult = this.GetAlertResult(path, new List<ResultValue> { new ResultValue(fileEvent.FullPath, dt) });

                        MonitorEngine.MonitorEngine.AddAlertResult(this.ConditionTrigger.Guid, alertResult);
                    }
                    break;
                case "file.exist":
                    {
                        // Existence is checked again on each event, because the event itself may
                        // concern some other file in the directory.
                        var exists = File.Exists(path);

                        MonitoringAlertResult alertResult = this.GetAlertResult(path, new List<ResultValue> { new ResultValue(exists, dt) });

                        MonitorEngine.MonitorEngine.AddAlertResult(this.ConditionTrigger.Guid, alertResult);
                    }
                    break;
                case "file.size":
                    // Size changes are only reported for the configured path; FullPath is compared
                    // with its resolved full form, ignoring letter case.
                    if (fileEvent != null && fileEvent.ChangeType == WatcherChangeTypes.Changed && string.Equals(fileEvent.FullPath, new FileInfo(path).FullName, StringComparison.OrdinalIgnoreCase))
                    {
                        var file = new FileInfo(path);

                        // A file deleted between the event and this check adds no result.
                        if (file.Exists)
                        {
                            MonitoringAlertResult alertResult = this.GetAlertResult(path, new List<ResultValue> { new ResultValue(file.Length, dt) });

                            MonitorEngine.MonitorEngine.AddAlertResult(this.ConditionTrigger.Guid, alertResult);
                        }
                    }
                    break;
            }

            // Force notify change for check on sleep
            OnWatchEvent();
        }

        /// <summary>
        /// Gets the alert result.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="result">The result.</param>
        /// <returns>The MonitoringAlertResult.</returns>
        private MonitoringAlertResult GetAlertResult(string path, object result)
        {
            // Result holds a bool in the first file.exist check and a List<ResultValue> everywhere
            // else, and the evaluator deals with both shapes.
            var alertResult = new MonitoringAlertResult
            {
                ConditionTriggerGuid = this.ConditionTrigger.Guid,
                ConditionProperty = this.ConditionTrigger.PropertyTrigger,
                Result = result
            };

            var file = new FileInfo(path);

            alertResult.Values = new MonitoringAlertResultMap();
            // The full path is resolved from the configured parameter, not from the file named in
            // the event.
            alertResult.Values.Add("file.fullname", file.FullName);

            return alertResult;
        }
        #endregion

        #endregion
    }
}
