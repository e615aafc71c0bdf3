/*
 * Creates the agent's pulse engine by giving the base PulseEngine a fixed name and value.
 */
using Miletia.Engine.Pulse;

namespace Miletia.Common.PulseEngine
{
    public class AgentPulseEngine : Engine.Pulse.PulseEngine
    {
        public AgentPulseEngine()
            : base("Miletia.Pulse.Agent", "5000")
        {
        }
    }
}
