/*
 * Samples RAM data from the agent one or more times and reports the gathered samples to
 * MonitorEngine for this condition trigger. ExecuteConditionTrigger resets RunningTimes and
 * ResultTrigger. For a single check it calls Do and then Disposed directly. For several checks it
 * starts a timer that calls Do on each tick and sends the report when the timer is disposed. Do
 * and Disposed share lockInstance, so the sample list is never read while a tick is adding to it.
 */
using System;
using System.Collections.Generic;
using System.Timers;

using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Monitor;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Monitor;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.MonitorEvents;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Engine.Pulse;
using Miletia.Common.Plugin;
using Miletia.Common.PulseEngine;

namespace Miletia.Adapter.Common.Monitoring.Triggers.PerformanceTriggers
{
    public class PerfRamTrigger : PoolTrigger
    {
        public override Type EventTriggerType
        {
            get { return typeof(PoolEvent); }
        }

        protected override string ParamsTrigger { get; set; }

        public PerfRamTrigger()
        {
        }

        /// <summary>
        /// The pulse engine is taken as a PulseEngine and passed straight to the base constructor.
        /// </summary>
        public PerfRamTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger, PulseEngine agentPulseEngine, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
        }

        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            RunningTimes = 0;
            ResultTrigger = new List<ResultValue>();

            // For example, with NbOfCheckingTrigger 2, the first sample is taken at once, the
            // first tick takes the second, and the next tick sees RunningTimes at 2 and disposes
            // the timer. That raises Disposed and sends the report.
            if (ConditionTrigger.NbOfCheckingTrigger > 1)
            {
                TimerExecuter = new Timer();
                TimerExecuter.Elapsed += Do;
                TimerExecuter.Disposed += Disposed;
                TimerExecuter.Interval = GetInterval(ConditionTrigger.FrequencyUnit, ConditionTrigger.CheckFrequency);
                TimerExecuter.Enabled = true;
                Do();
            }
            else
            {
                // With a count of 1 or less the report follows right after one Do call. A count of
                // 0 or less yields an empty sample list.
                Do();
                Disposed();
            }
        }

        private void Do(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                // Captured before the request and the 500 ms pause, so each sample is dated at the
                // start of its tick.
                DateTime dateNow = DateTime.UtcNow;

                if (RunningTimes < ConditionTrigger.NbOfCheckingTrigger)
                {
                    // Starts from an empty list so the request below is sent.
                    IModelList<MonitorRamModel> monitorRamModels = new ModelList<MonitorRamModel>();
                    // Asks once per tick, then pauses 500 ms; this blocks while holding the lock.
                    if (monitorRamModels != null && monitorRamModels.Count == 0 || monitorRamModels == null)
                    {
                        var commandResponse = agentService.ExecuteCommand(new MonitorRamCommand());
                        if (!(commandResponse.ResponseValue is IModelError))
                        {
                            monitorRamModels = commandResponse.ResponseValue as IModelList<MonitorRamModel>;
                        }

                        System.Threading.Thread.Sleep(500);
                    }

                    // Only the first RAM entry is kept, stamped with the time the tick began.
                    // A tick that got no RAM list still counts, so the report is always sent.
                    if (monitorRamModels != null && monitorRamModels.Count > 0)
                    {
                        ResultTrigger.Add(new ResultValue(monitorRamModels[0], dateNow));
                    }
                    RunningTimes++;
                }
                else
                {
                    if (TimerExecuter != null)
                    {
                        // Disposing raises Disposed on this thread while lockInstance is held; the
                        // nested lock in Disposed succeeds because C# locks can be re-entered by
                        // the thread that owns them.
                        TimerExecuter.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Sends the whole ResultTrigger list, built into an alert by GetAlertResult, under the
        /// condition trigger's Guid.
        /// </summary>
        private void Disposed(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                MonitoringAlertResult monitoringAlertResult = GetAlertResult(ResultTrigger);

                MonitorEngine.MonitorEngine.AddAlertResult(ConditionTrigger.Guid, monitoringAlertResult);
            }
        }
    }
}
