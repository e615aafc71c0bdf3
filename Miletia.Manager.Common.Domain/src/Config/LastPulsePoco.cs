/*
 * Holds the latest pulse state of one agent: time, online flag, delay, MQTT connection and current
 * user. It links to the agent only through the integer agent_Id and implements IEntity directly
 * rather than deriving from Entity. The AgentPoco constructor requires an agent that already has a
 * non-zero Id.
 */
namespace Miletia.Manager.Common.Domain.Config
{
    using System;

    using Miletia.Common.Mqtt;
    using Miletia.Common.Utils;
    using Miletia.Manager.Common.Domain.Common;

    /// <summary>
    /// POCO used to store Agent pulse in Database
    /// </summary>
    [Serializable]
    public class LastPulsePoco : IEntity
    {
        /// <summary>
        /// Leaves agent_Id at 0, so the caller must set it afterwards.
        /// </summary>
        public LastPulsePoco()
        {
        }

        /// <exception cref="T:System.ArgumentNullException"><paramref name="agentPoco"/> is null.</exception>
        /// <exception cref="T:System.ArgumentException"><paramref name="agentPoco"/> Id is not initialized.</exception>
        public LastPulsePoco(AgentPoco agentPoco)
        {
            if (agentPoco == null)
            {
                throw new ArgumentNullException(nameof(agentPoco));
            }

            // An Id of 0 means the agent has no Id yet, so the pulse could not be linked to it.
            if (agentPoco.Id == 0)
            {
                throw new ArgumentException("Id is not initialized", nameof(agentPoco));
            }

            // Only the Id is copied, not the reference, so later changes to the agent object do
            // not affect this pulse.
            this.agent_Id = agentPoco.Id;
        }

        [NotReportingExportable]
        public virtual int agent_Id { get; set; }
        public virtual DateTime LastPulse { get; set; }
        public virtual bool IsOnline { get; set; }
        public virtual int PulseDelay { get; set; }
        public virtual bool MqttConnected { get; set; }
        public virtual UserInfo CurrentUser { get; set; }
    }
}
