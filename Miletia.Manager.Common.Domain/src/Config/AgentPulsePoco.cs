namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using Miletia.Manager.Common.Domain.Common;

    /// <summary>
    /// This POCO is used to store an AgentPulse in Database
    /// </summary>
    [Serializable]
    public class AgentPulsePoco : Entity
    {
        /// <summary>
        /// Agent that sends the AgentPulse
        /// </summary>
        public virtual AgentPoco Agent { get; set; }

        /// <summary>
        /// AgentPulse information
        /// </summary>
        public virtual LastPulsePoco PulseInfo { get; set; }
    }
}
