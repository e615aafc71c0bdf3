using Miletia.Agent.Core.Adapters;
using Miletia.Agent.Core.RemoteServices.JsonRpc;
using Miletia.Agent.Core.RemoteServices.JsonRpc.Commands;
using Miletia.Common.Agent;
using Miletia.Common.Constants;
using Miletia.Common.Models;
using Miletia.Common.Models.Commands;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Plugin;
using Miletia.Common.Utils;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.Core.PulseEngine
{
    /// <summary>
    /// Controls the agent's periodic pulse: start, stop, and reapply the frequency after a
    /// configuration change.
    /// </summary>
    public interface IAgentPulseEngine
    {
        void Start();

        void UpdatePulseFrequency();

        void Stop();
    }

}
