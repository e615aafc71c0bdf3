/*
 * A pulse engine that can be started, have its pulse frequency updated, and be stopped.
 */
namespace Miletia.Common.Agent
{
    public interface IAgentCorePulseEngine
    {
        void Start();
        void UpdatePulseFrequency(bool applyTimerChange = true);
        void Stop();
    }
}
