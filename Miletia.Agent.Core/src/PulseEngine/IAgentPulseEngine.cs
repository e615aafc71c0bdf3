/*
 * Contract for a pulse loop that can be started, stopped and told to reapply its pulse frequency.
 */
using Miletia.Agent.Core.Adapters;
using Miletia.Common.Agent;
using Miletia.Common.Models;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Plugin;
using Miletia.Common.Utils;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.Core.PulseEngine
{
    public interface IAgentPulseEngine
    {
        void Start();

        void UpdatePulseFrequency();

        void Stop();
    }

}
