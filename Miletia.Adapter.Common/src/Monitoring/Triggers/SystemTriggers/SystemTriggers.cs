/*
 * Implements monitoring triggers that sample system state (processes, security settings, disk
 * drives, partitions, services and temperature) and post results to MonitorEngine under the
 * condition's Guid. ProcessTrigger reschedules itself with one-shot threading timers, or waits for
 * a watched process to exit. The PoolTrigger subclasses share one scheme. ExecuteConditionTrigger
 * resets RunningTimes and ResultTrigger, takes one sample at once, and either publishes
 * immediately or lets a System.Timers.Timer keep sampling. When the timer is disposed, its
 * Disposed event publishes the collected list. Do and Disposed lock lockInstance so that
 * timer-thread samples and publishing never interleave.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;
using Miletia.Adapter.Common.MonitorEngine;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands;
using Miletia.Common.Commands.DeviceSecurity;
using Miletia.Common.Commands.Inventory;
using Miletia.Common.Commands.Monitor;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Models.Monitor;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.PulseEngine;
using Miletia.Engine.Pulse;

namespace Miletia.Adapter.Common.Monitoring.Triggers.SystemTriggers
{

    /// <summary>
    /// Watches whether processes named by ParamsTrigger are running. With ValueTrigger "True" it
    /// polls for them on every interval. With "False" it posts true while a process exists,
    /// subscribes to that process's exit, and resumes polling only after the exit or when no
    /// process was found.
    /// </summary>
    public class ProcessTrigger : WatchTrigger
    {

        /// <summary>
        /// One-shot timer that calls StartTrigger again after one check interval. It is replaced on
        /// each pass and disposed by StopTrigger.
        /// </summary>
        private System.Threading.Timer RelaunchTimer;

        protected override string ParamsTrigger { get; set; }

        public override Type EventTriggerType
        {
            get { return typeof(Miletia.Common.Monitoring.MonitorEvents.WatchEvent); }
        }
        /// <summary>
        /// Created anew on every StartTrigger pass; its WatchTick is routed to watcher_Event and
        /// its WatcherTick handler receives the watched process's Exited event.
        /// </summary>
        private Miletia.Common.Monitoring.MonitorEvents.WatchEvent watchEvent { get; set; }
        /// <summary>
        /// The process whose Exited event is subscribed; StopTrigger needs it to unsubscribe.
        /// </summary>
        private Process processToWatch { get; set; }


        string hive = "";
        string keyPath = "";
        string valueName = "";
        public ProcessTrigger() { }

        public ProcessTrigger(
            MonitorRule monitorRule,
            ConditionTrigger conditionTrigger,
            IExecutor agentService
            ) : base(monitorRule, conditionTrigger, agentService)
        {
            // ParamsTrigger is later passed to Process.GetProcessesByName, so it holds the process
            // name to look for.
            ParamsTrigger = conditionTrigger.ParamsTrigger;
        }

        /// <summary>
        /// Intentionally empty for this trigger: all work starts in StartTrigger instead.
        /// </summary>
        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
        }

        /// <summary>
        /// Undoes what InitializingProcessWatching set up, so that neither a process exit nor a
        /// pending relaunch starts another pass.
        /// </summary>
        public override void StopTrigger()
        {
            if (processToWatch != null && watchEvent != null)
            {
                // Removal works with a freshly built delegate because delegates compare equal when
                // target and method match.
                processToWatch.Exited -= new EventHandler(watchEvent.WatcherTick);
            }
            RelaunchTimer?.Dispose();
            RelaunchTimer = null;
        }

        /// <summary>
        /// Called both by the engine and by RelaunchTimer callbacks, so each pass re-reads the
        /// process list from scratch.
        /// </summary>
        public override void StartTrigger()
        {
            InitializingProcessWatching();
        }

        private void InitializingProcessWatching()
        {
            try
            {
                // The two boolean and frequency arguments configure the WatchEvent; WatchTick is
                // subscribed before any process exit can be routed to it.
                watchEvent = new Miletia.Common.Monitoring.MonitorEvents.WatchEvent(CheckFrequency, FrequencyUnit, false);
                watchEvent.WatchTick += watcher_Event;

                // Returns an empty array, not null, when no process has that name.
                Process[] processes = Process.GetProcessesByName(ParamsTrigger);

                // ValueTrigger is compared by its text against "True" and "False" exactly. Any
                // other text, including "true" in lower case, matches neither branch, so nothing
                // is posted and no relaunch is scheduled.
                if (ConditionTrigger.ValueTrigger.ToString() == bool.TrueString)
                {
                    // Posts true when at least one matching process exists and false otherwise,
                    // then always schedules the next poll.
                    MonitoringAlertResult alert = GetAlertResult(processes.Length != 0);
                    AddResult(alert);
                    // A due time of one interval and a period of -1 ms (infinite) make this fire
                    // once. Each pass schedules its own successor, and no callback can overlap.
                    RelaunchTimer = new System.Threading.Timer((e) =>
                    {

                        StartTrigger();

                    }, null, GetInterval(FrequencyUnit, CheckFrequency), new TimeSpan(0, 0, 0, 0, -1));


                }
                else if (ConditionTrigger.ValueTrigger.ToString() == bool.FalseString)
                {
                    // In this branch a running process is reported once; the next report comes
                    // from its exit rather than from polling.
                    if (processes.Length != 0)
                    {
                        MonitoringAlertResult alert = GetAlertResult(true);
                        AddResult(alert);
                        if (processes.Length == 1)
                        {
                            try
                            {
                                // Exited is raised only when EnableRaisingEvents is true. Setting
                                // it can throw for processes the agent cannot access, which is
                                // what this inner try handles.
                                processes[0].EnableRaisingEvents = true;
                                processes[0].Exited += new EventHandler(watchEvent.WatcherTick);
                                this.processToWatch = processes[0];
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("An error occurred: " + ex.Message);
                                Logger.GetLogger(this).Error(ex);

                                // The rethrown exception reaches the outer catch, which logs again
                                // and schedules a relaunch so that watching resumes later.
                                throw new Exception(ex.Message);
                            }


                            // Returning here skips the multi-process selection below, since the
                            // single process is already subscribed.
                            return;
                        }


                        // With several matches, only the earliest-started process is watched. Its
                        // exit triggers the false result even if others with the same name still
                        // run.
                        this.processToWatch = processes[0];
                        foreach (Process p in processes)
                        {
                            // Strict comparison keeps the earlier array entry on equal start
                            // times. Reading StartTime can throw, which sends control to the outer
                            // catch and its relaunch.
                            if (p.StartTime < processToWatch.StartTime)
                            {
                                this.processToWatch = p;
                            }
                        }



                        processToWatch.EnableRaisingEvents = true;
                        processToWatch.Exited += new EventHandler(watchEvent.WatcherTick);
                    }
                    else
                    {
                        // No process found: post false and keep polling until one appears.
                        MonitoringAlertResult alert = GetAlertResult(false);
                        AddResult(alert);
                        RelaunchTimer = new System.Threading.Timer((e) =>
                        {

                            StartTrigger();

                        }, null, GetInterval(FrequencyUnit, CheckFrequency), new TimeSpan(0, 0, 0, 0, -1));

                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the pass is logged and the pass is retried after one interval, so
                // a transient error does not stop the trigger.
                Logger.GetLogger(this).Error(ex);
                RelaunchTimer = new System.Threading.Timer((e) =>
                {

                    StartTrigger();

                }, null, GetInterval(FrequencyUnit, CheckFrequency), new TimeSpan(0, 0, 0, 0, -1));
            }
        }

        /// <summary>
        /// Stores the alert under the condition's Guid in MonitorEngine, then raises the base
        /// class's watch event so listeners can read it.
        /// </summary>
        private void AddResult(MonitoringAlertResult alertResult)
        {
            MonitorEngine.MonitorEngine.AddAlertResult(ConditionTrigger.Guid, alertResult);
            OnWatchEvent();
        }



        /// <summary>
        /// Converts a count and unit into a TimeSpan; for example Minute with 5 gives 00:05:00. A
        /// unit not listed leaves the default zero span, which makes the relaunch timer fire
        /// immediately.
        /// </summary>
        private TimeSpan GetInterval(MonitorRuleFrequencyUnit frequencyUnitTrigger, int frequency)
        {
            TimeSpan interval = new TimeSpan();
            switch (frequencyUnitTrigger)
            {
                case MonitorRuleFrequencyUnit.Second:
                    interval = new TimeSpan(0, 0, 0, frequency);
                    break;
                case MonitorRuleFrequencyUnit.Minute:
                    interval = new TimeSpan(0, 0, frequency, 0);
                    break;
                case MonitorRuleFrequencyUnit.Hour:
                    interval = new TimeSpan(0, frequency, 0, 0);
                    break;
                case MonitorRuleFrequencyUnit.Day:
                    interval = new TimeSpan(frequency, 0, 0, 0);
                    break;
            }

            return interval;
        }

        /// <summary>
        /// Reached after the watched process exits. It reports false and schedules a fresh pass,
        /// which will find the process again if it has restarted.
        /// </summary>
        private void watcher_Event(object sender, EventArgs e)
        {
            MonitoringAlertResult alert = GetAlertResult(false);
            AddResult(alert);
            RelaunchTimer = new System.Threading.Timer((m) =>
            {
                StartTrigger();

            }, null, GetInterval(FrequencyUnit, CheckFrequency), new TimeSpan(0, 0, 0, 0, -1));




        }



        /// <summary>
        /// Result is boxed as object so the same builder serves the boolean results of both
        /// branches.
        /// </summary>
        private MonitoringAlertResult GetAlertResult(object result)
        {
            return new MonitoringAlertResult()
            {
                ConditionTriggerGuid = this.ConditionTrigger.Guid,
                ConditionProperty = this.ConditionTrigger.PropertyTrigger,
                Result = result,
                Values = new MonitoringAlertResultMap()
            };

        }
    }
}


namespace Miletia.Adapter.Common.Monitoring.Triggers.SystemTriggers
{
    /// <summary>
    /// Samples one device-security setting, chosen by ParamsTrigger, once or several times per
    /// evaluation, and publishes the dated values as one alert.
    /// </summary>
    public class DeviceSecurityTrigger : PoolTrigger
    {
        public override Type EventTriggerType
        {
            get { return typeof(Miletia.Common.Monitoring.MonitorEvents.PoolEvent); }
        }

        protected override string ParamsTrigger { get; set; }
        protected string ScriptTriggerPath { get; set; }

        public DeviceSecurityTrigger() { }

        public DeviceSecurityTrigger(
            MonitorRule monitorRule,
            ConditionTrigger conditionTrigger,
            AgentPulseEngine agentPulseEngine,
            IExecutor agentService
            ) : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
            ParamsTrigger = conditionTrigger.ParamsTrigger;
        }

        /// <summary>
        /// With NbOfCheckingTrigger 3, Do samples at once (RunningTimes 1), then at the first and
        /// second ticks (2, 3). At the third tick it finds 3 is not below 3 and disposes the timer,
        /// which publishes the three samples. With 1 or less, one sample is published right away.
        /// </summary>
        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            RunningTimes = 0;
            ResultTrigger = new List<ResultValue>();

            if (this.ConditionTrigger.NbOfCheckingTrigger > 1)
            {

                TimerExecuter = new Timer();
                TimerExecuter.Elapsed += Do;
                // Publishing is tied to the timer's Disposed event, so the alert goes out only
                // when Do disposes the timer after the last sample.
                TimerExecuter.Disposed += this.Disposed;
                TimerExecuter.Interval = this.GetInterval(this.ConditionTrigger.FrequencyUnit, this.ConditionTrigger.CheckFrequency);
                TimerExecuter.Enabled = true;
                // The first sample is taken synchronously instead of waiting one interval for the
                // first tick.
                Do();

            }
            else
            {
                Do();
                // No timer exists in this path, so Disposed is called directly to publish the
                // single sample.
                this.Disposed();
            }
        }

        /// <summary>
        /// Takes the same lock as Do so the list is not modified while the alert is built. When Do
        /// disposes the timer while holding the lock, the reentrant lock lets this handler run on
        /// the same thread.
        /// </summary>
        private void Disposed(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                MonitoringAlertResult alert = GetAlertResult(ResultTrigger);

                MonitorEngine.MonitorEngine.AddAlertResult(ConditionTrigger.Guid, alert);
            }
        }

        /// <summary>
        /// Each call adds at most one ResultValue and advances RunningTimes once the count is below
        /// the limit. Otherwise it ends the sequence by disposing the timer.
        /// </summary>
        private void Do(object sender = null, ElapsedEventArgs e = null)
        {
            lock (lockInstance)
            {
                DateTime dateTrigger = DateTime.UtcNow;

                if (RunningTimes < this.ConditionTrigger.NbOfCheckingTrigger)
                {
                    var result = agentService.ExecuteCommand(new DeviceSecurityCommand()
                    {
                        RunForMonitoring = true
                    }).ResponseValue;
                    // Error responses add no value but still count as a check, so a failing
                    // command cannot extend the sampling beyond NbOfCheckingTrigger.
                    if (!(result is IModelError))
                    {
                        var deviceSecurity = result as DeviceSecurityModel;
                        var resultValue = new ResultValue();

                        if (deviceSecurity != null)
                        {
                            // Unrecognised ParamsTrigger text, or a response that is not a
                            // DeviceSecurityModel, leaves Value at the ResultValue default. That
                            // value is still dated and added below.
                            switch (ParamsTrigger)
                            {
                                case "Firewall":
                                    resultValue.Value = deviceSecurity.Firewall;
                                    break;
                                case "AutoUpdate":
                                    resultValue.Value = deviceSecurity.AutoUpdate;
                                    break;
                                case "Antivirus":
                                    resultValue.Value = deviceSecurity.Antivirus;
                                    break;
                                case "Antispyware":
                                    resultValue.Value = deviceSecurity.Antispyware;
                                    break;
                                case "InternetSettings":
                                    resultValue.Value = deviceSecurity.InternetSettings;
                                    break;
                                case "UACControl":
                                    resultValue.Value = deviceSecurity.UACControl;
                                    break;
                                case "WSCService":
                                    resultValue.Value = deviceSecurity.WSCService;
                                    break;
                            }
                        }

                        resultValue.Date = dateTrigger;
                        ResultTrigger.Add(resultValue);
                    }

                    RunningTimes += 1;
                }
                else
                {
                    // Disposing raises the timer's Disposed event, which publishes ResultTrigger
                    // through Disposed.
                    TimerExecuter.Dispose();
                }
            }
        }

        private MonitoringAlertResult GetAlertResult(List<ResultValue> result)
        {
            return new MonitoringAlertResult()
            {
                ConditionTriggerGuid = this.ConditionTrigger.Guid,
                ConditionProperty = this.ConditionTrigger.PropertyTrigger,
                Result = result,
                Values = new MonitoringAlertResultMap()
            };
        }
    }
}


namespace Miletia.Adapter.Common.Monitoring.Triggers.SystemTriggers
{
    /// <summary>
    /// Reports the health status of disk drives, filtered by drive name, using the same sampling
    /// and publishing scheme as DeviceSecurityTrigger.
    /// </summary>
    public class DiskDriveTrigger : PoolTrigger
    {
        public override Type EventTriggerType
        {
            get { return typeof(Miletia.Common.Monitoring.MonitorEvents.PoolEvent); }
        }

        protected override string ParamsTrigger { get; set; }

        public DiskDriveTrigger() { }

        public DiskDriveTrigger(
            MonitorRule monitorRule,
            ConditionTrigger conditionTrigger,
            AgentPulseEngine agentPulseEngine,
            IExecutor agentService
            ) : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
            ParamsTrigger = conditionTrigger.ParamsTrigger;
        }

        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            RunningTimes = 0;
            ResultTrigger = new List<ResultValue>();

            if (this.ConditionTrigger.NbOfCheckingTrigger > 1)
            {

                TimerExecuter = new Timer();
                TimerExecuter.Elapsed += Do;
                TimerExecuter.Disposed += this.Disposed;
                TimerExecuter.Interval = this.GetInterval(this.ConditionTrigger.FrequencyUnit, this.ConditionTrigger.CheckFrequency);
                TimerExecuter.Enabled = true;
                Do();
            }
            else
            {
                Do();
                this.Disposed();
            }
        }

        private void Disposed(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                MonitoringAlertResult alert = GetAlertResult(ResultTrigger);

                MonitorEngine.MonitorEngine.AddAlertResult(ConditionTrigger.Guid, alert);
            }
        }

        private void Do(object sender = null, ElapsedEventArgs e = null)
        {
            lock (lockInstance)
            {
                DateTime dateTrigger = DateTime.UtcNow;

                if (RunningTimes < this.ConditionTrigger.NbOfCheckingTrigger)
                {
                    // Passing false to the model and then setting DiskDrives asks the hardware
                    // command for disk drive data specifically.
                    var result = agentService.ExecuteCommand(new HardwareInformationCommand()
                    {
                        Model = new HardwareInformationModel(false) { DiskDrives = true }
                    }).ResponseValue;
                    if (!(result is IModelError))
                    {
                        var hardwareInformation = result as HardwareInformationModel;
                        if (hardwareInformation != null)
                        {
                            var diskDrives = hardwareInformation.RestrictHardwareInformationToType<DiskDriveModel>();

                            // Only the sys.diskdrive.health property produces values; for any
                            // other property each check adds nothing but still counts.
                            if (ConditionTrigger.PropertyTrigger == "sys.diskdrive.health")
                            {
                                foreach (var diskDrive in diskDrives)
                                {
                                    // With a name given, every drive whose Name matches it exactly
                                    // adds its status, so duplicate names give several values per
                                    // check.
                                    if (!string.IsNullOrEmpty(ConditionTrigger.ParamsTrigger))
                                    {
                                        if (diskDrive.Name == ConditionTrigger.ParamsTrigger)
                                        {
                                            ResultTrigger.Add(new ResultValue(diskDrive.Status, dateTrigger));
                                        }
                                    }
                                    else
                                    {
                                        // Without a name, only the first drive listed is reported,
                                        // and the loop stops after it.
                                        ResultTrigger.Add(new ResultValue(diskDrive.Status, dateTrigger));
                                        break;
                                    }
                                }
                            }

                        }
                    }

                    RunningTimes += 1;
                }
                else
                {
                    TimerExecuter.Dispose();
                }
            }
        }
    }
}


namespace Miletia.Adapter.Common.Monitoring.Triggers.SystemTriggers
{
    /// <summary>
    /// Reports free space of partitions whose letter contains ParamsTrigger, either as a rounded
    /// percentage or as the raw free-space text, using the shared sampling scheme.
    /// </summary>
    public class PartitionTrigger : PoolTrigger
    {
        public override Type EventTriggerType
        {
            get { return typeof(Miletia.Common.Monitoring.MonitorEvents.PoolEvent); }
        }

        protected override string ParamsTrigger { get; set; }

        public PartitionTrigger() { }

        public PartitionTrigger(
            MonitorRule monitorRule,
            ConditionTrigger conditionTrigger,
            PulseEngine agentPulseEngine,
            IExecutor agentService
            ) : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
            ParamsTrigger = conditionTrigger.ParamsTrigger;
        }

        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            RunningTimes = 0;
            ResultTrigger = new List<ResultValue>();

            if (this.ConditionTrigger.NbOfCheckingTrigger > 1)
            {

                TimerExecuter = new Timer();
                TimerExecuter.Elapsed += Do;
                TimerExecuter.Disposed += this.Disposed;
                TimerExecuter.Interval = this.GetInterval(this.ConditionTrigger.FrequencyUnit, this.ConditionTrigger.CheckFrequency);
                TimerExecuter.Enabled = true;
                Do();
            }
            else
            {
                Do();
                this.Disposed();
            }
        }

        private void Disposed(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                MonitoringAlertResult alert = GetAlertResult(ResultTrigger);

                MonitorEngine.MonitorEngine.AddAlertResult(ConditionTrigger.Guid, alert);
            }
        }

        private void Do(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                DateTime dateTrigger = DateTime.UtcNow;

                if (RunningTimes < this.ConditionTrigger.NbOfCheckingTrigger)
                {
                    var result = agentService.ExecuteCommand(new GetPartitionCommand()).ResponseValue;
                    if (!(result is IModelError))
                    {
                        var partitions = result as IModelList<PartitionModel>;

                        // A response that is not a partition list, or any property other than
                        // sys.partition.freespace, adds nothing for this check.
                        if (partitions != null && ConditionTrigger.PropertyTrigger == "sys.partition.freespace")
                        {
                            Logger.GetLogger(this).Debug("{0} trigger is checking data", "sys.partition.freespace");
                            try
                            {
                                foreach (var p in partitions)
                                {
                                    Logger.GetLogger(this).Debug("Partition Letter : '{0}'", p.Letter);
                                    Logger.GetLogger(this).Debug("Trigger parameter : '{0}'", ConditionTrigger.ParamsTrigger);
                                    Logger.GetLogger(this).Debug("Letter and params are the same : {0}", p.Letter.ToLower().Contains(ConditionTrigger.ParamsTrigger.ToLower()));

                                    // Matching is a case-insensitive substring test, so "c"
                                    // matches a letter text such as "C:". Every matching partition
                                    // adds its own value, and an empty parameter matches none.
                                    if (!string.IsNullOrEmpty(ConditionTrigger.ParamsTrigger) && p.Letter.ToLower().Contains(ConditionTrigger.ParamsTrigger.ToLower()))
                                    {
                                        var value = "";
                                        // The unit follows ValueTrigger: if its text contains "%",
                                        // the value becomes a percentage. For example FreeSpace
                                        // "25" and TotalSize "100" give 25 / 100 * 100 = 25,
                                        // stored as "25%". Math.Round rounds midpoints to even, so
                                        // 12.5 becomes 12.
                                        if (ConditionTrigger.ValueTrigger.ToString().Contains("%"))
                                        {
                                            //pourcentage
                                            value = Math.Round((double)long.Parse(p.FreeSpace) / (double)long.Parse(p.TotalSize) * 100) + "%";
                                        }
                                        else
                                        {
                                            //byte
                                            value = p.FreeSpace;
                                        }


                                        Logger.GetLogger(this).Debug("Data for partition '{0}' was added", p.Letter);
                                        ResultTrigger.Add(new ResultValue(value, dateTrigger));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.GetLogger(this).Error(ex);
                            }
                        }
                    }

                    RunningTimes += 1;
                }
                else
                {
                    TimerExecuter.Dispose();
                }
            }
        }
    }
}


namespace Miletia.Adapter.Common.Monitoring.Triggers.SystemTriggers
{
    /// <summary>
    /// Reports whether services matching ParamsTrigger are started, using the shared sampling
    /// scheme.
    /// </summary>
    public class ServiceTrigger : PoolTrigger
    {
        public override Type EventTriggerType
        {
            get { return typeof(Miletia.Common.Monitoring.MonitorEvents.PoolEvent); }
        }

        protected override string ParamsTrigger { get; set; }

        public ServiceTrigger() { }

        public ServiceTrigger(
            MonitorRule monitorRule,
            ConditionTrigger conditionTrigger,
            AgentPulseEngine agentPulseEngine,
            IExecutor agentService
            ) : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
            ParamsTrigger = conditionTrigger.ParamsTrigger;
        }

        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            RunningTimes = 0;
            ResultTrigger = new List<ResultValue>();

            if (this.ConditionTrigger.NbOfCheckingTrigger > 1)
            {

                TimerExecuter = new Timer();
                TimerExecuter.Elapsed += Do;
                TimerExecuter.Disposed += this.Disposed;
                TimerExecuter.Interval = this.GetInterval(this.ConditionTrigger.FrequencyUnit, this.ConditionTrigger.CheckFrequency);
                TimerExecuter.Enabled = true;
                Do();
            }
            else
            {
                Do();
                this.Disposed();
            }
        }

        private void Disposed(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                MonitoringAlertResult alert = GetAlertResult(ResultTrigger);

                MonitorEngine.MonitorEngine.AddAlertResult(ConditionTrigger.Guid, alert);
            }
        }

        private void Do(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                DateTime dateTrigger = DateTime.UtcNow;

                if (RunningTimes < this.ConditionTrigger.NbOfCheckingTrigger)
                {
                    ServiceRunningCommand serviceCommand = new ServiceRunningCommand();

                    var result = agentService.ExecuteCommand(serviceCommand).ResponseValue;
                    if (!(result is IModelError))
                    {
                        var services = result as IModelList<ServiceModel>;

                        if (services != null && ConditionTrigger.PropertyTrigger == "sys.serv.started")
                        {
                            foreach (var service in services)
                            {
                                // A service matches on either its display-style Name or its
                                // TechnicalName, and each matching service adds its Started value.
                                if (service.Name == ConditionTrigger.ParamsTrigger ||
                                    service.TechnicalName == ConditionTrigger.ParamsTrigger)
                                {
                                    ResultTrigger.Add(new ResultValue(service.Started, dateTrigger));
                                }
                            }
                        }
                    }

                    RunningTimes += 1;
                }
                else
                {
                    // The null-conditional covers the single-check path, where no timer was
                    // created.
                    TimerExecuter?.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Base for script-driven triggers. It supplies the shared timer and publishing flow and a
    /// resolved script path, and leaves each sample to Do in subclasses.
    /// </summary>
    public abstract class ShellTrigger : PoolTrigger
    {
        public override Type EventTriggerType
        {
            get { return typeof(Miletia.Common.Monitoring.MonitorEvents.PoolEvent); }
        }

        protected override string ParamsTrigger { get; set; }
        protected string ScriptTriggerPath { get; set; }
        public ShellTrigger() { }
        public ShellTrigger(
            MonitorRule monitorRule,
            ConditionTrigger conditionTrigger,
            AgentPulseEngine agentPulseEngine,
            IExecutor agentService
            ) : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
            ParamsTrigger = conditionTrigger.ParamsTrigger;
            // A nonzero ScriptIdTrigger yields a path of monitoring-rules folder, script Guid and
            // script name joined with the platform separator. For example "/rules", "abc" and
            // "check.sh" give "/rules/abc/check.sh". Zero leaves the path null.
            ScriptTriggerPath = conditionTrigger.ScriptIdTrigger != 0 ?
                $"{this.agentService.AgentConfiguration.MiletiaMonitoringRulesFolder}{Path.DirectorySeparatorChar}{conditionTrigger.ScriptGuidTrigger}{Path.DirectorySeparatorChar}{conditionTrigger.ScriptNameTrigger}"
                : null;
        }

        /// <summary>
        /// Same flow as the other pool triggers; Do here is the subclass implementation.
        /// </summary>
        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            RunningTimes = 0;
            ResultTrigger = new List<ResultValue>();

            if (this.ConditionTrigger.NbOfCheckingTrigger > 1)
            {

                TimerExecuter = new Timer();
                TimerExecuter.Elapsed += Do;
                TimerExecuter.Disposed += this.Disposed;
                TimerExecuter.Interval = this.GetInterval(this.ConditionTrigger.FrequencyUnit, this.ConditionTrigger.CheckFrequency);
                TimerExecuter.Enabled = true;
                Do();
            }
            else
            {
                Do();
                this.Disposed();
            }
        }

        /// <summary>
        /// Wired to the timer's Disposed event in multi-check mode, and called directly in
        /// single-check mode.
        /// </summary>
        private void Disposed(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                MonitoringAlertResult alert = GetAlertResult(ResultTrigger);

                MonitorEngine.MonitorEngine.AddAlertResult(ConditionTrigger.Guid, alert);
            }
        }

        /// <summary>
        /// Implementations should add to ResultTrigger under lockInstance, advance RunningTimes,
        /// and dispose TimerExecuter once the limit is reached, because that disposal is what
        /// publishes the result in multi-check mode.
        /// </summary>
        protected abstract void Do(object sender = null, EventArgs e = null);

    }
}


namespace Miletia.Adapter.Common.Monitoring.Triggers.SystemTriggers
{
    /// <summary>
    /// Reports one temperature reading, in Celsius or Fahrenheit as selected by ValueTrigger's
    /// text, using the shared sampling scheme.
    /// </summary>
    public class TemperatureTrigger : PoolTrigger
    {
        public override Type EventTriggerType
        {
            get { return typeof(Miletia.Common.Monitoring.MonitorEvents.PoolEvent); }
        }

        protected override string ParamsTrigger { get; set; }

        public TemperatureTrigger() { }

        public TemperatureTrigger(
            MonitorRule monitorRule,
            ConditionTrigger conditionTrigger,
            AgentPulseEngine agentPulseEngine,
            IExecutor agentService
            ) : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
            ParamsTrigger = conditionTrigger.ParamsTrigger;
        }

        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            RunningTimes = 0;
            ResultTrigger = new List<ResultValue>();

            if (this.ConditionTrigger.NbOfCheckingTrigger > 1)
            {

                TimerExecuter = new Timer();
                TimerExecuter.Elapsed += Do;
                TimerExecuter.Disposed += this.Disposed;
                TimerExecuter.Interval = this.GetInterval(this.ConditionTrigger.FrequencyUnit, this.ConditionTrigger.CheckFrequency);
                TimerExecuter.Enabled = true;
                Do();
            }
            else
            {
                Do();
                this.Disposed();
            }
        }

        private void Disposed(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                MonitoringAlertResult alert = GetAlertResult(ResultTrigger);

                MonitorEngine.MonitorEngine.AddAlertResult(ConditionTrigger.Guid, alert);
            }
        }

        private void Do(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                DateTime dateTrigger = DateTime.UtcNow;

                if (RunningTimes < this.ConditionTrigger.NbOfCheckingTrigger)
                {
                    var result = agentService.ExecuteCommand(new MonitorTempCommand()).ResponseValue;
                    if (!(result is IModelError))
                    {
                        var monitorTemperatures = result as IModelList<MonitorTempModel>;

                        // Only the sys.temperature property with a temperature list in the
                        // response produces a value.
                        if (monitorTemperatures != null && ConditionTrigger.PropertyTrigger == "sys.temperature")
                        {
                            foreach (var monitorTemperature in monitorTemperatures)
                            {
                                var sign = "°C";
                                // The first test is a case-insensitive search for the letter f in
                                // ValueTrigger's text, so it alone selects Fahrenheit whenever any
                                // of the three tests would.
                                if (ConditionTrigger.ValueTrigger.ToString().ToLower().Contains("f") || ConditionTrigger.ValueTrigger.ToString().ToLower().Contains("°f") || ConditionTrigger.ValueTrigger.ToString().ToLower().Contains("fahrenheit"))
                                {
                                    // Converts in place on the model; for example 30 becomes 30 *
                                    // 9 / 5 + 32 = 86, stored as "86°F".
                                    monitorTemperature.Temperature = (monitorTemperature.Temperature * 9 / 5) + 32;
                                    sign = "°F";
                                }

                                ResultTrigger.Add(new ResultValue(monitorTemperature.Temperature + sign, dateTrigger));
                                // Only the first reading in the list is reported per check.
                                break;
                            }
                        }
                    }

                    RunningTimes += 1;
                }
                else
                {
                    TimerExecuter.Dispose();
                }
            }
        }
    }
}
