/*
 * Checks on a schedule whether a registry key or value exists and reports the collected checks as
 * one alert result. ExecuteConditionTrigger clears the run count and results, then either runs Do
 * once and reports at once, or starts a timer that calls Do on each interval. Each Do call, under
 * lockInstance, parses ParamsTrigger through a throwaway RegistryTrigger and, for "sys.regexist",
 * records the existence flag with a UTC timestamp. Once NbOfCheckingTrigger runs are done, the
 * next tick disposes the timer, and its Disposed event hands the results to MonitorEngine.
 */
using System;
using System.Collections.Generic;
using Miletia.Adapter.Common.MonitorEngine;
using Miletia.Common.Agent;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.PulseEngine;
using System.Timers;
using Miletia.Common.Commands.WriteFilter;
using Miletia.Common.Logging;
using Miletia.Common.Models.WriteFilter;
using Miletia.Common.Models;
using Miletia.Common.Windows;
using Miletia.Common.Models.Common;
using Microsoft.Win32;
using Miletia.Common.Monitoring.MonitorEvents;

namespace Miletia.Adapter.Windows.Monitoring.MonitoringTriggers.SystemTriggers
{
    /// <summary>
    /// Polls for registry key or value existence, reusing RegistryTrigger's parsing and lookup
    /// without starting a watcher.
    /// </summary>
    public class RegTrigger : PoolTrigger
    {
        /// <summary>
        /// Reported as PoolEvent, since results come from polling rather than from a registry
        /// watcher.
        /// </summary>
        public override Type EventTriggerType
        {
            get { return typeof(PoolEvent); }
        }

        protected override string ParamsTrigger { get; set; }

        /// <summary>
        /// Refilled by ExtractParams on every Do call; keyPath holds the WQL-doubled backslash
        /// form.
        /// </summary>
        private string hive = "";
        private string keyPath = "";
        private string valueName = "";

        public RegTrigger()
        {
        }

        public RegTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger,
AgentPulseEngine agentPulseEngine, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
            // Holds a registry path such as "HKEY_LOCAL_MACHINE\a\b\c", which Do splits into hive
            // "HKEY_LOCAL_MACHINE", key path "a\\b" and value name "c".
            ParamsTrigger = conditionTrigger.ParamsTrigger;
        }


        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            // Reset so that a repeated execution starts with a fresh run count and an empty result
            // list.
            RunningTimes = 0;
            ResultTrigger = new List<ResultValue>();
            // The same schedule as the event-log trigger: repeated checks publish their results
            // when the timer is disposed.
            if (ConditionTrigger.NbOfCheckingTrigger > 1)
            {
                TimerExecuter = new System.Timers.Timer();
                TimerExecuter.Elapsed += Do;
                TimerExecuter.Disposed += Disposed;
                TimerExecuter.Interval = GetInterval(ConditionTrigger.FrequencyUnit,
                    ConditionTrigger.CheckFrequency);
                TimerExecuter.Enabled = true;
                // The first check runs at once; the timer only drives the later ones.
                Do();
            }
            else
            {
                Do();
                // With a single check there is no timer, so the results are reported directly
                // instead of through the timer's Disposed event.
                Disposed();
            }
        }

        private void Disposed(object sender = null, EventArgs e = null)
        {
            // Shares the lock with Do, so reporting cannot overlap a check in progress.
            lock (lockInstance)
            {
                var conditionResult = GetAlertResult(ResultTrigger);
                MonitorEngine.AddAlertResult(ConditionTrigger.Guid, conditionResult);
            }
        }
        public void Do(object sender = null, EventArgs e = null)
        {
            {
                lock (lockInstance)
                {
                    var dateMeasure = DateTime.UtcNow;
                    bool? isKey;
                    // A parameterless RegistryTrigger is enough here: ExtractParams and
                    // RegistryValueExist use only their arguments and the registry.
                    var reg = new RegistryTrigger();
                    if (RunningTimes < ConditionTrigger.NbOfCheckingTrigger)
                    {
                        reg.ExtractParams(this.ParamsTrigger, out hive, out keyPath, out valueName);
                        // Other properties still count as a run, but they add no result.
                        if (ConditionTrigger.PropertyTrigger == "sys.regexist")
                        {
                            ResultTrigger.Add(new ResultValue(reg.RegistryValueExist(hive, keyPath, valueName, out isKey), dateMeasure));
                        }
                        ++RunningTimes;
                    }
                    else
                    {
                        // This is the extra tick after the last check: disposing the timer raises
                        // its Disposed event, which reports the results.
                        TimerExecuter.Dispose();
                    }
                }
            }
        }
    }
}
