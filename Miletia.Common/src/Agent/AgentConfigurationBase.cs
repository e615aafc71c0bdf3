/*
 * Serializable agent settings model that also carries the message number, text and parameters of
 * IModelCommand. The copy constructor builds one from any IAgentConfigurationBase.
 */
using System;
using System.Security;
using System.Security.Principal;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Agent;

namespace Miletia.Common.Agent
{
    [Serializable]
    public class AgentConfigurationBase : IModelCommand, IAgentConfigurationBase
    {
        public int SynchronisationPort { get; set; }
        public int EnlistmentPort { get; set; }
        public int PulseDelay { get; set; }
        public int HelloSleepMin { get; set; }
        public int HelloSleepMax { get; set; }
        public bool InventoryEnabled { get; set; }

        public int MessageNumber { get; set; }
        public string Message { get; set; }
        public string[] MessageParams { get; set; }

        public AgentConfigurationBase() { }

        /// <summary>
        /// Copies the five settings and the inventory flag. MessageNumber, Message and
        /// MessageParams keep their defaults.
        /// </summary>
        public AgentConfigurationBase(IAgentConfigurationBase agentConfigurationBase)
        {
            EnlistmentPort = agentConfigurationBase.EnlistmentPort;
            // Integer division truncates, so a source value of 2500 becomes 2 and 999 becomes 0.
            // HelloSleepMin below is handled the same way.
            HelloSleepMax = agentConfigurationBase.HelloSleepMax / 1000;
            HelloSleepMin = agentConfigurationBase.HelloSleepMin / 1000;
            InventoryEnabled = agentConfigurationBase.InventoryEnabled;
            PulseDelay = agentConfigurationBase.PulseDelay;
            SynchronisationPort = agentConfigurationBase.SynchronisationPort;
        }
    }
}
