/*
 * Samples the write filter's overlay cache usage one or more times and reports the collected
 * samples as an alert result. ExecuteConditionTrigger resets the sample state. It then either runs
 * Do once followed by Disposed, or starts a timer whose ticks call Do until NbOfCheckingTrigger
 * samples exist; the next tick disposes the timer, which raises Disposed. Do asks the agent
 * service to run a UWF command, or an FBWF command when UWF is unavailable, and appends the used
 * cache size to ResultTrigger as a raw number or a percentage. Disposed turns ResultTrigger into
 * an alert result and hands it to the monitor engine under the condition's Guid, and both handlers
 * lock lockInstance so ticks never interleave.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.WriteFilter;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.WriteFilter;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.MonitorEvents;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.PulseEngine;
using Miletia.Common.Utils;
using Miletia.Common.Windows;
using PulseEngine = Miletia.Engine.Pulse.PulseEngine;
using Logger = Miletia.Common.Logging.Logger;

namespace Miletia.Adapter.Windows.Monitoring.MonitoringTriggers.WriteFilterTriggers
{
    /// <summary>
    ///     WriteFilter cachesize trigger monitor
    /// </summary>
    /// <seealso cref="PoolTrigger" />
    public class CacheSizeTrigger : PoolTrigger
    {
        /// <summary>
        /// Gets the event trigger type.
        /// </summary>
        /// <value>
        /// The event trigger type.
        /// </value>
        public override Type EventTriggerType
        {
            get { return typeof(PoolEvent); }
        }

        /// <summary>
        /// Gets or sets the parameters trigger.
        /// </summary>
        /// <value>
        /// The parameters trigger.
        /// </value>
        protected override string ParamsTrigger { get; set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="CacheSizeTrigger" /> class.
        /// </summary>
        public CacheSizeTrigger()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="CacheSizeTrigger" /> class.
        /// </summary>
        /// <param name="monitorRule">The monitor rule.</param>
        /// <param name="conditionTrigger">The condition trigger.</param>
        /// <param name="agentPulseEngine">The agent pulse engine.</param>
        /// <param name="agentService">The agent service.</param>
        public CacheSizeTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger,
            AgentPulseEngine agentPulseEngine, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
            // Copies the condition's parameter string at construction; the parameterless
            // constructor leaves it null.
            ParamsTrigger = conditionTrigger.ParamsTrigger;
        }

        #region private

        /// <summary>
        ///     Disposed the specified sender.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void Disposed(object sender = null, EventArgs e = null)
        {
            // When Do disposes the timer, this handler runs on the same thread while Do still
            // holds lockInstance; Monitor locks are reentrant, so it proceeds instead of blocking.
            lock (lockInstance)
            {
                var resultTriggerEventMessage = GetAlertResult(ResultTrigger);

                // Add trigger event to the stack
                Adapter.Common.MonitorEngine.MonitorEngine.AddAlertResult(ConditionTrigger.Guid,
                    resultTriggerEventMessage);
            }
        }

        /// <summary>
        ///     Does the specified sender.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ElapsedEventArgs" /> instance containing the event data.</param>
        private void Do(object sender = null, ElapsedEventArgs e = null)
        {
            // The timestamp is taken before waiting on the lock, so a sample is dated when its
            // tick fired, not when the lock was obtained.
            var currentDateTime = DateTime.UtcNow;
            lock (lockInstance)
            {
                if (RunningTimes < ConditionTrigger.NbOfCheckingTrigger)
                {
                    var wfc = UtilsWin.GetWriteFiltersAvailability();
                    // Both values stay 0 when the agent service is missing, no supported filter is
                    // reported, or the command returns nothing usable; a 0 sample is still
                    // recorded below.
                    long result = 0;
                    long resultTotal = 0;
                    if (agentService != null)
                    {
                        // UWF takes precedence: FBWF is queried only when UWF is not available, so
                        // at most one command runs per sample.
                        if (wfc.UwfIsAvailable)
                        {
                            var commandUwf = new WriteFilterUWFCommand();
                            commandUwf.IsInit = true;
                            var response = agentService.ExecuteCommand(commandUwf);
                            if (response != null)
                            {
                                if (response.ResponseValue is WriteFilterUWFModel)
                                {
                                    result = (response.ResponseValue as WriteFilterUWFModel).CacheSize;
                                    resultTotal = (response.ResponseValue as WriteFilterUWFModel).CacheSizeTotal;
                                }
                                else
                                {
                                    Logger.GetLogger(this).Error("The response of the UWF command is not an UWF model...");
                                }
                            }
                            else
                            {
                                Logger.GetLogger(this).Error("The response of the execution of UWF command is null...");
                            }
                        }
                        else if (wfc.FbwfIsAvailable)
                        {
                            var commandFbwf = new WriteFilterFBWFCommand();
                            commandFbwf.IsInit = true;
                            var response = agentService.ExecuteCommand(commandFbwf);
                            if (response != null)
                            {
                                if (response.ResponseValue is WriteFilterFBWFModel)
                                {
                                    result = (response.ResponseValue as WriteFilterFBWFModel).CacheSize;
                                    resultTotal = (response.ResponseValue as WriteFilterFBWFModel).CacheSizeTotal;
                                }
                                else
                                {
                                    Logger.GetLogger(this).Error("The response of the FBWF command is not a FBWF model...");
                                }
                            }
                            else
                            {
                                Logger.GetLogger(this).Error("The response of the execution of FBWF command is null...");
                            }
                        }
                    }
                    else
                    {
                        Logger.GetLogger(this).Error("The agent service is null...");
                    }

                    // A sample is stored only for the current cache size property. RunningTimes
                    // still advances for any other property name, so those runs end with an empty
                    // result list.
                    if (ConditionTrigger.PropertyTrigger == TriggerWindowsProperties.WriteFilter.CacheSize.Current)
                    {
                        object r = result;
                        // A threshold containing a percent sign switches the sample to a
                        // percentage string. Example: 256 used of 1024 total gives
                        // Math.Round(25.0) = 25, stored as "25%". Math.Round uses banker's
                        // rounding, so 12.5 becomes 12. With a total of 0 the raw used size is
                        // kept and no division happens.
                        if (ConditionTrigger.ValueTrigger.ToString().Contains("%"))
                        {
                            if (resultTotal > 0)
                            {
                                var rstTmp = Math.Round((double)result / (double)resultTotal * 100);
                                r = string.Format("{0}%", rstTmp);
                            }
                        }

                        ResultTrigger.Add(new ResultValue(r, currentDateTime));
                    }
                    RunningTimes++;
                }
                else
                {
                    // Reached once NbOfCheckingTrigger samples exist. For a limit of 3, the
                    // immediate call and the first two ticks each take a sample, and the third
                    // tick disposes the timer, which raises Disposed to publish the results.
                    TimerExecuter.Dispose();
                }
            }
        }

        #endregion

        /// <summary>
        ///     Executes the condition trigger.
        /// </summary>
        /// <param name="conditionTrigger">The condition trigger.</param>
        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            RunningTimes = 0;
            ResultTrigger = new List<ResultValue>();
            // With more than one check, the timer handles later samples and Do runs once right
            // away, so the first sample need not wait a full interval. With one check there is no
            // timer: one sample is taken and Disposed is called directly to publish it.
            if (ConditionTrigger.NbOfCheckingTrigger > 1)
            {
                TimerExecuter = new System.Timers.Timer();
                TimerExecuter.Elapsed += Do;
                TimerExecuter.Disposed += Disposed;
                // GetInterval's value is used as Timer.Interval, which is in milliseconds; setting
                // Enabled starts the ticks.
                TimerExecuter.Interval = GetInterval(ConditionTrigger.FrequencyUnit, ConditionTrigger.CheckFrequency);
                TimerExecuter.Enabled = true;
                Do();
            }
            else
            {
                Do();
                Disposed();
            }
        }
    }
}
