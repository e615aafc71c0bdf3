using Miletia.Common.Agent;

namespace Miletia.Common.Serialization
{
    /// <summary>
    /// Wrapper that also carries the identity of the sending device, so the manager can find the
    /// agent by its hardware and network fingerprint.
    /// </summary>
    public class ExtendedWrapper : Wrapper
    {
        public AgentIdentity AgentIdentity { get; set; }

        public ExtendedWrapper()
        {
        }

        public ExtendedWrapper(AgentIdentity agentIdentity, object obj)
            : base(obj)
        {
            AgentIdentity = agentIdentity;
        }
    }
}
