/*
 * Raises a trigger result each time an agent's inventory changes. InitializeAgentAlertWatching
 * attaches AgentInventoryChanged to the watch event, and watcher_Event turns each change into a
 * result with value true and the agent's MachineName in Values. ParamsTrigger is not consulted, so
 * every inventory change counts.
 */
using System;

using Miletia.Common.Monitoring;
using Miletia.Common.Agent;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Manager.Common.Event;
using Miletia.Common.Models;

namespace Miletia.Manager.Adapter.Monitoring.MonitoringTriggers.AgentTriggers
{
    public class AgentInventoryTrigger : ManagerMonitoringWatcher
    {
        public AgentInventoryTrigger() : base() {}

        public AgentInventoryTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentService) {}

        protected override void InitializeAgentAlertWatching()
        {
            base.InitializeAgentAlertWatching();

            // Subscribed after the base call, which creates watchEvent.
            AgentInventoryEvent.AgentInventoryChanged += new AgentInventoryEvent.AgentInventoryEventHandler(watchEvent.WatcherTick);
        }

        protected override void watcher_Event(object sender, EventArgs e)
        {
            // Event args of any other type are ignored.
            if (e is AgentInventoryEventArgs)
            {
                var agent = ((AgentInventoryEventArgs)e).Agent;
                MonitoringAlertResult alertResult = null;

                alertResult = GetAlertResult(true);
                alertResult.Values.Add("MachineName", agent.MachineName);

                AddTriggerResult(alertResult);
            }
        }

        public override void StopTrigger()
        {
            // Removes the subscription made in InitializeAgentAlertWatching, which requires
            // StartTrigger to have run first.
            AgentInventoryEvent.AgentInventoryChanged -= new AgentInventoryEvent.AgentInventoryEventHandler(watchEvent.WatcherTick);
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
