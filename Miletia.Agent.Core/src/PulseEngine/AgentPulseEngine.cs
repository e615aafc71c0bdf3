/*
 * Holds the service shared by pulse engines and the one pulse step they run: ExecutePulse asks the
 * service for the task queue and only logs any exception, so a failed poll leaves later pulses
 * unaffected.
 */
using System;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.Core.PulseEngine
{
    /// <summary>
    /// Base of the pulse engines driven by an IAgentPulseService: a pulse polls the task queue.
    /// </summary>
    public abstract class AgentPulseEngine : IAgentPulseEngine, IDisposable
    {
        protected AgentPulseEngine(IAgentPulseService service)
        {
            Service = service;
        }

        protected IAgentPulseService Service { get; }

        /// <summary>
        /// Only stored here; subclasses set and read it.
        /// </summary>
        protected bool Started { get; set; }

        protected void ExecutePulse()
        {
            try
            {
                Service.GetTasksQueue();
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("An error occurred while performing request GetTasksQueue.", ex);
            }
        }

        public abstract void Start();

        public abstract void UpdatePulseFrequency();

        public abstract void Stop();

        public abstract void Reset();

        public abstract void Dispose();
    }
}
