/*
 * Raises a trigger result each time an agent enrolls. InitializeAgentAlertWatching attaches
 * AgentEnrolledEvent to the watch event, and watcher_Event turns each enrollment into a result
 * with value true and the agent's MachineName in Values. ParamsTrigger is not consulted, so every
 * enrollment counts.
 */
using System;

using Miletia.Common.Monitoring;
using Miletia.Common.Agent;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Manager.Common.Event;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Common.Models;

namespace Miletia.Manager.Adapter.Monitoring.MonitoringTriggers.AgentTriggers
{
    public class AgentEnrollTrigger : ManagerMonitoringWatcher
    {
        public AgentEnrollTrigger() : base() {}

        public AgentEnrollTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentService) {}

        protected override void InitializeAgentAlertWatching()
        {
            base.InitializeAgentAlertWatching();

            // Subscribed after the base call, which creates watchEvent.
            AgentEnrolledEvent.AgentEnrolled += new AgentEnrolledEvent.AgentEnrollEventHandler(watchEvent.WatcherTick);
        }

        protected override void watcher_Event(object sender, EventArgs e)
        {
            // Event args of any other type are ignored.
            if (e is AgentEnrolledEventArgs)
            {
                var agent = ((AgentEnrolledEventArgs)e).Agent;
                MonitoringAlertResult alertResult = null;

                // The result is always true, because enrollment itself is the condition being
                // reported.
                alertResult = GetAlertResult(true);
                alertResult.Values.Add("MachineName", agent.MachineName);

                AddTriggerResult(alertResult);
            }
        }

        public override void StopTrigger()
        {
            // Removes the subscription made in InitializeAgentAlertWatching, which requires
            // StartTrigger to have run first.
            AgentEnrolledEvent.AgentEnrolled -= new AgentEnrolledEvent.AgentEnrollEventHandler(watchEvent.WatcherTick);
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
