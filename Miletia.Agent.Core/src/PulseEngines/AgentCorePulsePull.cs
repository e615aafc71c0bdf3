using System.Threading;
using Miletia.Agent.Core.PulseEngine;
using Miletia.Common.Agent;

namespace Miletia.Agent.Core.PulseEngines
{
	/// <summary>
	/// Pull pulse engine: a timer runs a pulse every PulseDelay seconds.
	/// </summary>
	public class AgentCorePulsePull : AgentCorePulseEngine, IAgentPulseEngine
	{
		private readonly Timer timer;

		public AgentCorePulsePull(IAgentCorePulseService service) : base(service)
		{
			timer = new Timer(_ => ExecutePulse(), null, Timeout.Infinite, Timeout.Infinite);
		}

		private int Period => service.AgentConfiguration.PulseDelay * 1000;

		public override void Start()
		{
			logger.Debug("Start pulse engine");
			timer.Change(0, Period);
		}

		public override void UpdatePulseFrequency(bool applyTimerChange = true)
		{
			if (applyTimerChange)
			{
				timer.Change(Period, Period);
			}
		}

		void IAgentPulseEngine.UpdatePulseFrequency()
		{
			UpdatePulseFrequency();
		}

		public override void Stop()
		{
			logger.Debug("Stop pulse engine");
			timer.Change(Timeout.Infinite, Timeout.Infinite);
		}

		public override void Reset()
		{
			timer.Change(0, Period);
		}

		public override void Dispose()
		{
			timer.Dispose();
		}
	}
}
