/*
 * Raises a trigger result whenever the manager receives an agent alert.
 * InitializeAgentAlertWatching subscribes AlertReceivedEvent to the watch event, so each alert
 * reaches watcher_Event. That handler checks whether the alert's rule has a condition whose
 * Property matches this trigger's ValueTrigger, ignoring case. On a match, the result value is
 * ValueTrigger and Values holds each alert result's values under its condition property. Otherwise
 * the result is false. Either way, the result is stored through AddTriggerResult.
 */
using System;
using Miletia.Common.Monitoring;
using Miletia.Common.Agent;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Common.Models;
using Miletia.Manager.Common.Event;

namespace Miletia.Manager.Adapter.Monitoring.MonitoringTriggers.AgentTriggers
{
    public class AgentAlertTrigger : ManagerMonitoringWatcher
    {
        public AgentAlertTrigger() : base() {}

        public AgentAlertTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentService) {}

        protected override void InitializeAgentAlertWatching()
        {
            base.InitializeAgentAlertWatching();

            // This runs after the base call, because watchEvent must already exist for its
            // WatcherTick to be subscribed.
            AlertReceivedEvent.AlertReceived += new AlertReceivedEvent.AlertReceivedEventHandler(watchEvent.WatcherTick);
        }

        protected override void watcher_Event(object sender, EventArgs e)
        {
            if (e is AlertReceivedEventArgs)
            {
                // This cast assumes the alert is a MonitoringAlertPoco; any other type throws
                // InvalidCastException.
                var alert = (MonitoringAlertPoco)((AlertReceivedEventArgs)e).Alert;
                MonitoringAlertResult alertResult = null;

                if (HasConditionTrigger(alert.MonitoringRule.ConditionTriggers))
                {
                    // The configured ValueTrigger itself becomes the result value when the alert's
                    // rule contains the matching condition.
                    alertResult = GetAlertResult(ConditionTrigger.ValueTrigger);

                    foreach (var result in alert.AlertResults) {
                        alertResult.Values.Add(result.ConditionTrigger.Property, result.Result.Values);
                    }
                }
                else
                {
                    // The result is recorded even when nothing matches, with false as its value.
                    alertResult = GetAlertResult(false);
                }

                AddTriggerResult(alertResult);
            }
        }

        /// <summary>
        /// This returns true on the first match, without looking further. For example, a condition
        /// property "Cpu" matches ValueTrigger "cpu", because both sides are lowered before
        /// comparing.
        /// </summary>
        private bool HasConditionTrigger(System.Collections.Generic.IList<Common.Domain.Monitoring.ConditionTriggerPoco> alertConditionTriggers)
        {
            bool result = false;
            foreach (var conditionTrigger in alertConditionTriggers) {
                if (conditionTrigger.Property.ToLower() == ConditionTrigger.ValueTrigger.ToString().ToLower())
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        public override void StopTrigger()
        {
            // A newly created delegate for the same target and method removes the earlier
            // subscription under .NET delegate equality.
            AlertReceivedEvent.AlertReceived -= new AlertReceivedEvent.AlertReceivedEventHandler(watchEvent.WatcherTick);
        }

        /***
         * ForceCheck overwrite
         */
        public override void ForceCheck()
        {
            // no havemos nada
        }
    }
}
