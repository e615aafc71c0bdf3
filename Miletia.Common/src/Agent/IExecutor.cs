/*
 * Extends the plugin context with what a command executor needs: sending command and monitoring
 * responses, queuing monitor-rule response tasks, refreshing manager communication, and exposing
 * the pulse engine, transfer adapter and reboot flag.
 */
using Miletia.Common.Adapter;
using Miletia.Common.Command;
using Miletia.Common.Monitoring;
using Miletia.Common.Plugin;
using Miletia.Engine.Pulse;

namespace Miletia.Common.Agent
{
    public interface IExecutor : IPluginContext
    {
        void SendCommandResponse(CommandResponse commandResponse);
        void SendCommandResponseMonitoring(CommandResponse commandResponse);
        void AddMonitorRuleResponseTask(MonitorRule monitorRule);
        void RefreshManagerCommunication();
        IPulseEngine AgentPulseEngine { get; }
        IAdapterTransfer AdapterTransfer { get; }
        bool CanReboot { get; set; }
    }
}
