/*
 * Raises a trigger result each time an agent sends a hello. InitializeAgentAlertWatching attaches
 * AgentHelloEvent to the watch event, and watcher_Event turns each hello into a result with value
 * true and the agent's MachineName in Values. ParamsTrigger is not consulted, so every hello from
 * any agent counts.
 */
using System;
using Miletia.Common.Monitoring;
using Miletia.Common.Agent;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Manager.Common.Event;
using Miletia.Common.Models;

namespace Miletia.Manager.Adapter.Monitoring.MonitoringTriggers.AgentTriggers
{
    public class AgentHelloTrigger : ManagerMonitoringWatcher
    {
        public AgentHelloTrigger() : base() {}

        public AgentHelloTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentService) {}

        protected override void InitializeAgentAlertWatching()
        {
            base.InitializeAgentAlertWatching();

            // Subscribed after the base call, which creates watchEvent.
            AgentHelloEvent.AgentHello += new AgentHelloEvent.AgentHelloEventHandler(watchEvent.WatcherTick);
        }

        protected override void watcher_Event(object sender, EventArgs e)
        {
            // Event args of any other type are ignored.
            if (e is AgentHelloEventArgs)
            {
                var agent = ((AgentHelloEventArgs)e).Agent;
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
            AgentHelloEvent.AgentHello -= new AgentHelloEvent.AgentHelloEventHandler(watchEvent.WatcherTick);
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
