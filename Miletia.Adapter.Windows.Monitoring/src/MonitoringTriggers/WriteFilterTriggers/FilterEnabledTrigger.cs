/*
 * Samples whether any write filter (UWF, FBWF or EWF) is enabled, one or more times, and reports
 * the samples as an alert result. ExecuteConditionTrigger resets the state. It then either runs Do
 * once followed by Disposed, or starts a timer whose ticks call Do until NbOfCheckingTrigger
 * samples exist; after that, the next tick disposes the timer and the Disposed handler publishes
 * ResultTrigger to the monitor engine under the condition's Guid. Unlike the cache size trigger,
 * Do queries every available filter in turn and ORs their states. Both handlers take lockInstance,
 * so overlapping ticks run one at a time.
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
    ///     WriteFilter enabled trigger monitor
    /// </summary>
    /// <seealso cref="PoolTrigger" />
    public class FilterEnabledTrigger : PoolTrigger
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
        ///     Initializes a new instance of the <see cref="FilterEnabledTrigger" /> class.
        /// </summary>
        public FilterEnabledTrigger()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="FilterEnabledTrigger" /> class.
        /// </summary>
        /// <param name="monitorRule">The monitor rule.</param>
        /// <param name="conditionTrigger">The condition trigger.</param>
        /// <param name="agentPulseEngine">The agent pulse engine.</param>
        /// <param name="agentService">The agent service.</param>
        public FilterEnabledTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger,
            AgentPulseEngine agentPulseEngine, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
            // Stores the condition's parameter string; the parameterless constructor leaves it
            // null.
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
            // When Do disposes the timer, this handler runs while Do already holds lockInstance;
            // the lock is reentrant on the same thread, so it does not block.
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
            // Taken before the lock is entered, so a sample carries the time its tick fired.
            var currentDateTime = DateTime.UtcNow;
            lock (lockInstance)
            {
                if (RunningTimes < ConditionTrigger.NbOfCheckingTrigger)
                {
                    var wfc = UtilsWin.GetWriteFiltersAvailability();
                    // Stays null until a filter returns a matching model. A null result records no
                    // sample, though RunningTimes still advances.
                    object result = null;
                    // Holds the combined state of the filters queried so far, so later filters can OR
                    // it into the result.
                    var prevResult = false;
                    if (agentService != null)
                    {
                        // The three filter checks are independent ifs, not else-ifs, so every
                        // filter reported as available is queried on each sample.
                        if (wfc.UwfIsAvailable)
                        {
                            Logger.GetLogger(this).Info("UwfIsAvailable");
                            var commandUwf = new WriteFilterUWFCommand();
                            commandUwf.IsInit = true;

                            var response = agentService.ExecuteCommand(commandUwf);
                            if (response != null)
                            {
                                if (response.ResponseValue is WriteFilterUWFModel)
                                {
                                    result = (response.ResponseValue as WriteFilterModel).CurrentState;
                                    prevResult = (response.ResponseValue as WriteFilterModel).CurrentState;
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

                        // prevResult, not result, feeds the OR, since result is an object that may
                        // still be null here.
                        if (wfc.FbwfIsAvailable)
                        {
                            Logger.GetLogger(this).Info("FbwfIsAvailable");
                            var commandFbwf = new WriteFilterFBWFCommand();
                            commandFbwf.IsInit = true;
                            var response = agentService.ExecuteCommand(commandFbwf);
                            if (response != null)
                            {
                                if (response.ResponseValue is WriteFilterFBWFModel)
                                {
                                    // ORs the FBWF state with the UWF state. Example: UWF false
                                    // and FBWF true gives true. If UWF was unavailable or failed,
                                    // prevResult is still false, so the result equals the FBWF
                                    // state alone.
                                    result = prevResult || (response.ResponseValue as WriteFilterFBWFModel).CurrentState;
                                    prevResult = prevResult || (response.ResponseValue as WriteFilterFBWFModel).CurrentState;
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

                        // Example of the full combination: UWF false, FBWF false and EWF true
                        // yield true. false is recorded only when every filter that answered
                        // reports false.
                        if (wfc.EwfIsAvailable)
                        {
                            Logger.GetLogger(this).Info("EwfIsAvailable");
                            var commandEwf = new WriteFilterEWFCommand();
                            commandEwf.IsInit = true;
                            var response = agentService.ExecuteCommand(commandEwf);
                            if (response != null)
                            {
                                if (response.ResponseValue is WriteFilterEWFModel)
                                {
                                    // EWF is ORed with prevResult, which holds the combined state
                                    // of the filters queried before it.
                                    result = prevResult || (response.ResponseValue as WriteFilterEWFModel).CurrentState;
                                }
                                else
                                {
                                    Logger.GetLogger(this).Error("The response of the EWF command is not a FBWF model...");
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

                    // result is logged even when null, which shows that no filter answered.
                    Logger.GetLogger(this).Info("result : {0}", result);

                    // The boolean is boxed into a ResultValue together with the tick's timestamp.
                    if (result != null)
                        ResultTrigger.Add(new ResultValue(result, currentDateTime));
                    RunningTimes++;
                }
                else
                {
                    // Reached on the tick after NbOfCheckingTrigger samples. Disposing the timer
                    // raises its Disposed event, whose handler publishes the collected samples.
                    // For a limit of 2, the immediate call and the first tick take samples, and
                    // the second tick disposes the timer.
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
            // A fresh list on each execution, so samples from an earlier run are not carried into
            // this one.
            ResultTrigger = new List<ResultValue>();
            // More than one check uses a timer for later samples plus one immediate Do, so the
            // first sample is not delayed by an interval. A single check samples once and
            // publishes at once through a direct Disposed call, with no timer.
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
