using Miletia.Common.Agent;

namespace Miletia.Agent.Core.PulseEngines
{
	/// <summary>
	/// Factory class for creating PulseEngine instances
	/// </summary>
	public sealed class AgentCorePulseFactory
	{
		/// <summary>
		/// Factory method to return an instance of an AgentCorePulseEngine
		/// </summary>
		public AgentCorePulseEngine GetPulseEngine(IAgentCorePulseService service)
		{
            // Every caller gets a new pull-based engine; no other engine type is created here.
            return new AgentCorePulsePull(service);
        }
    }
}
