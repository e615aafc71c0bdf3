using System;
using System.Collections.Generic;
using System.Timers;
using Miletia.Common.Command;
using Miletia.Common.Commands.Plugin;
using Miletia.Common.Models;
using Miletia.Common.Models.Plugin;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.MonitorEvents;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.PulseEngine;
using Miletia.Common.Agent;
using Miletia.Engine.Pulse;

namespace Miletia.Adapter.Common.Monitoring.Triggers.PluginTriggers
{
    /// <summary>
    /// Classe PluginTrigger.
    /// </summary>
    public class PluginTrigger : PoolTrigger
    {
        /// <summary>
        /// Gets the type of the trigger.
        /// </summary>
        /// <value>The type of the trigger.</value>
        public override Type EventTriggerType
        {
            get
            {
                return typeof(PoolEvent);
            }
        }

        /// <summary>
        /// Gets or sets the params trigger.
        /// </summary>
        /// <value>The params trigger.</value>
        protected override string ParamsTrigger
        {
            get;
            set;
        }

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginTrigger"/> class.
        /// </summary>
        public PluginTrigger()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginTrigger"/> class.
        /// </summary>
        /// <param name="monitorRule">The monitor rule.</param>
        /// <param name="conditionTrigger">The condition trigger.</param>
        /// <param name="agentPulseEngine">The agent pulse engine.</param>
        /// <param name="agentService">The agent service.</param>
        public PluginTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger, AgentPulseEngine agentPulseEngine, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
            ParamsTrigger = conditionTrigger.ParamsTrigger;
        }

        #endregion
        /// <summary>
        /// Executes the condition of the trigger(we check if the trigger condition is validate or not).
        /// </summary>
        /// <param name="conditionTrigger">The condition trigger to execute.</param>
        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            // Each run starts from an empty result list and a zero counter, so values from an
            // earlier run never count toward this one.
            this.RunningTimes = 0;
            this.ResultTrigger = new List<ResultValue>();

            // With one check or fewer there is no timer: the plugin is polled once and the result
            // is published at once through Disposed.
            if (this.ConditionTrigger.NbOfCheckingTrigger > 1)
            {
                // Create timer executer
                this.TimerExecuter = new Timer();
                this.TimerExecuter.Elapsed += this.Do;
                // Disposing the timer is what publishes the collected results, so the alert is
                // added only after the last poll has run.
                this.TimerExecuter.Disposed += this.Disposed;

                this.TimerExecuter.Interval = GetInterval(this.ConditionTrigger.FrequencyUnit, this.ConditionTrigger.CheckFrequency);

                // Start timer executer
                this.TimerExecuter.Enabled = true;
                // The first poll runs at once instead of waiting one full interval, so N checks
                // take about N-1 intervals plus one extra tick to dispose.
                Do(null, null);
            }
            else
            {
                Do(null, null);
                Disposed(null, null);
            }
        }

        // Add result previously recover to Monitoring engine
        private void Disposed(object sender = null, EventArgs e = null)
        {
            // Shares the lock with Do, so results are never read while a poll is still adding to
            // the list.
            lock (lockInstance)
            {
                MonitoringAlertResult alertResult = this.GetAlertResult(this.ResultTrigger);

                MonitorEngine.MonitorEngine.AddAlertResult(this.ConditionTrigger.Guid, alertResult);
            }
        }

        // Launch trigger
        private void Do(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                var dt = DateTime.UtcNow;

                // The tick after the last allowed poll disposes the timer; for example, with
                // NbOfCheckingTrigger 3 the polls run at ticks 0, 1 and 2 and tick 3 disposes it.
                if (this.RunningTimes < this.ConditionTrigger.NbOfCheckingTrigger)
                {
                    var cmd = new PluginCommand();
                    var pluginModel = new PluginModel();
                    pluginModel.Action = this.ConditionTrigger.PluginAction;           
                    pluginModel.PluginAgentName = this.ConditionTrigger.PluginName;
                    pluginModel.Parameters = this.ConditionTrigger.ParamsTrigger;

                    cmd.Model = pluginModel;

                    CommandResponse result = this.agentService.ExecuteCommand(cmd);

                    // Error responses and responses that are not a PluginModel add no value, but
                    // they still use up one of the allowed runs.
                    if (!(result.ResponseValue is IModelError))
                    {
                        var pluginReturnModel = result.ResponseValue as PluginModel;

                        if (pluginReturnModel != null)
                        {
                            // Each value keeps the UTC time taken before the command ran, not the
                            // time the reply arrived.
                            this.ResultTrigger.Add(new ResultValue(pluginReturnModel.Result, dt));
                        }
                    }

                    // Counts attempts, not successes, so failed polls cannot make the timer run
                    // forever.
                    this.RunningTimes++;
                }
                else if (this.TimerExecuter != null)
                {
                    this.TimerExecuter.Dispose();
                }
            }
        }
    }
}
