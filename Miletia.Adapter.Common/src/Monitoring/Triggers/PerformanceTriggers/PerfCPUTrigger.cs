/*
 * Samples CPU data from the agent one or more times and then reports the collected samples to
 * MonitorEngine for this condition trigger. ExecuteConditionTrigger resets the inherited
 * RunningTimes and ResultTrigger. It then either runs Do once and reports at once, or starts a
 * timer whose ticks call Do. In the timer case the report is sent from the timer's Disposed event.
 * Do and Disposed both lock lockInstance, so a tick and the report never interleave.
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
using Miletia.Common.PulseEngine;
using Miletia.Engine.Pulse;

namespace Miletia.Adapter.Common.Monitoring.Triggers.PerformanceTriggers
{
    public class PerfCPUTrigger : PoolTrigger
    {
        public override Type EventTriggerType
        {
            get { return typeof(PoolEvent); }
        }

        protected override string ParamsTrigger { get; set; }

        public PerfCPUTrigger()
        {
        }

        public PerfCPUTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger, AgentPulseEngine agentPulseEngine, IExecutor agentService) : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
        }

        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            RunningTimes = 0;
            ResultTrigger = new List<ResultValue>();

            // For example, with NbOfCheckingTrigger 3, Do runs at once for sample 1 and ticks two
            // and three take samples 2 and 3. The fourth tick finds RunningTimes equal to 3 and
            // disposes the timer, which sends the report one interval after the last sample.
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
                // With a count of 1 or less, one Do call and then a direct report. With 0 or less,
                // Do takes no sample and the report holds an empty list.
                Do();
                Disposed();
            }
        }

        private void Do(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                // The timestamp is taken before the request and the pause, so each sample is dated
                // at the start of its tick.
                DateTime dateNow = DateTime.UtcNow;

                if (RunningTimes < ConditionTrigger.NbOfCheckingTrigger)
                {
                    IModelList<MonitorCpuModel> monitorCpuModels = null;

                    // Asks once per tick, then pauses 500 ms; this blocks while holding the lock.
                    if (monitorCpuModels != null && monitorCpuModels.Count == 0 || monitorCpuModels == null)
                    {
                        var commandResponse = agentService.ExecuteCommand(new MonitorCpuCommand());
                        if (!(commandResponse.ResponseValue is IModelError))
                        {
                            monitorCpuModels = commandResponse.ResponseValue as IModelList<MonitorCpuModel>;
                        }

                        System.Threading.Thread.Sleep(500);
                    }

                    // Only the first CPU entry is kept, stamped with the time the tick began.
                    // A tick that got no CPU list still counts, so the report is always sent.
                    if (monitorCpuModels != null && monitorCpuModels.Count > 0)
                    {
                        ResultTrigger.Add(new ResultValue(monitorCpuModels[0], dateNow));
                    }
                    RunningTimes++;
                }
                else
                {
                    if (TimerExecuter != null)
                    {
                        // Dispose raises Disposed, which takes lockInstance again on this same
                        // thread; C# lock allows that re-entry.
                        TimerExecuter.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Reports everything gathered in ResultTrigger under the condition trigger's Guid, whether
        /// it was reached directly or through the timer's Disposed event.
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
