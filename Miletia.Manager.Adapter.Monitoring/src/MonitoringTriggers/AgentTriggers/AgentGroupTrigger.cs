/*
 * Raises a trigger result when an agent's group changes. The result is true when no group is
 * configured in ParamsTrigger or when the agent's new group has that name. Values record the
 * machine name, the new group name and the old group name, with "Unassigned" used for a missing
 * group. Changes to other groups are still recorded, but with the value false. ForceCheck loads
 * from the database each manual group named by ParamsTrigger and raises AgentGroupChanged for each
 * of its agents with no old group. As a result, agents already in the configured group produce
 * results through the same handler path as a real change.
 */
using System;
using Miletia.Common.Monitoring;
using Miletia.Common.Agent;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Manager.Common.Event;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Common.Models;

namespace Miletia.Manager.Adapter.Monitoring.MonitoringTriggers.AgentTriggers
{
    public class AgentGroupTrigger : ManagerMonitoringWatcher
    {
        public AgentGroupTrigger() : base() {}

        public AgentGroupTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentService) {}

        protected override void InitializeAgentAlertWatching()
        {
            base.InitializeAgentAlertWatching();

            // Subscribed after the base call, which creates watchEvent.
            AgentGroupChangedEvent.AgentGroupChanged += new AgentGroupChangedEvent.AgentGroupChangedEventHandler(watchEvent.WatcherTick);
        }

        protected override void watcher_Event(object sender, EventArgs e)
        {
            if (e is AgentGroupChangedEventArgs)
            {
                AgentPoco agent = ((AgentGroupChangedEventArgs)e).Agent;
                GroupManual oldGroup = ((AgentGroupChangedEventArgs)e).OldGroup;

                // An agent without a group is reported as "Unassigned", so a ParamsTrigger of
                // "Unassigned" matches agents that were removed from their group.
                string groupName = (agent.Group != null) ? agent.Group.Name : "Unassigned";
                string oldGroupName = (oldGroup != null) ? oldGroup.Name : "Unassigned";
                
                // Example: with ParamsTrigger "Servers", a move into "Servers" gives true and a
                // move into "Desktops" gives false. A null ParamsTrigger gives true for every
                // change.
                MonitoringAlertResult alertResult = GetAlertResult(
                    ParamsTrigger == null            // Not configured
                    || ParamsTrigger == groupName    // New Group configured
                    );
                alertResult.Values.Add("MachineName", agent.MachineName);
                alertResult.Values.Add("GroupName", groupName);
                alertResult.Values.Add("OldGroupName", oldGroupName);
                
                AddTriggerResult(alertResult);
            }
        }

        public override void StopTrigger()
        {
            // Removes the subscription made in InitializeAgentAlertWatching.
            AgentGroupChangedEvent.AgentGroupChanged -= new AgentGroupChangedEvent.AgentGroupChangedEventHandler(watchEvent.WatcherTick);
        }

        /***
         * ForceCheck overwrite
         */
        public override void ForceCheck()
        {
            // Force create event for each GroupName configured
            var dbFactory = new Dao.DaoFactory();
            // The agent and group DAOs share this transaction.
            var transaction = dbFactory.CreateDaoTransaction();

            var daoAgents = dbFactory.CreateDaoAgent(transaction);
            // Looks up the manual groups whose name equals ParamsTrigger; a null result skips the
            // loop.
            var currentManualGroups = dbFactory.CreateDaoGroupManual(transaction).GetAllByName(ParamsTrigger);

            int count;

            if (currentManualGroups != null)
            {
                foreach (var group in currentManualGroups)
                {
                    // Reads the agents of one group, using a default RequestLimit.
                    var agents = daoAgents.GetAll(group, new Dao.Repository.RequestLimit(), out count);

                    if (agents != null)
                    {
                        foreach (var agent in agents)
                        {
                            // The event is raised through the static AgentGroupChangedEvent with a
                            // null old group, so every subscribed handler receives it and reports
                            // OldGroupName "Unassigned".
                            Common.Event.AgentGroupChangedEvent.AgentGroupChange(this, agent, null);
                        }
                    }
                }
            }

            // The session is closed only after every event has been raised.
            transaction.CloseSession();
        }
    }
}
