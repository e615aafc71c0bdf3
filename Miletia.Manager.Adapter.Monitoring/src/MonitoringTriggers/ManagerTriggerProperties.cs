/*
 * Registers the five manager agent triggers, mapping each trigger property name to the trigger
 * class that handles it. The names are kept as constants in the nested Agent class, so rule data
 * and this registration use the same strings. For example, a condition with property "agent_group"
 * is mapped to AgentGroupTrigger.
 */
using Miletia.Common.Monitoring.Triggers;
using Miletia.Manager.Adapter.Monitoring.MonitoringTriggers.AgentTriggers;
using Miletia.Adapter.Common.Monitoring.Triggers;

namespace Miletia.Manager.Adapter.Monitoring.MonitoringTriggers
{
    public class ManagerTriggerProperties : TriggerProperties
    {
        /// <summary>
        /// Each name is added once through the TriggerProperties base collection.
        /// </summary>
        public ManagerTriggerProperties()
        {
            this.Add(Agent.Alert, typeof(AgentAlertTrigger));
            this.Add(Agent.Inventory, typeof(AgentInventoryTrigger));
            this.Add(Agent.Hello, typeof(AgentHelloTrigger));
            this.Add(Agent.Enroll, typeof(AgentEnrollTrigger));
            this.Add(Agent.Group, typeof(AgentGroupTrigger));
        }

        #region Consts

        #region Agent Trigger Properties

        /// <summary>
        /// These string values are the property names that monitoring rules use to select an agent
        /// trigger.
        /// </summary>
        public class Agent
        {
            public const string Alert = "agent_alert";
            public const string Inventory = "agent_inventory";
            public const string Hello = "agent_hello";
            public const string Enroll = "agent_enroll";
            public const string Group = "agent_group";
        }

        #endregion

        #endregion
    }
}
