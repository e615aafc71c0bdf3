/*
 * Adds a manager handler URL string to the agent configuration base.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Common
{
    [Serializable()]
    public class AgentConfigurationModel : AgentConfigurationBase
    {
        public String ManagerHandlerURL { get; set; }
    }
}
