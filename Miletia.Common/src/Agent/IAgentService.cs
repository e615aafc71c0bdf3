/*
 * Adds identity, a manager and a service lifecycle to the executor and plugin-context contracts.
 * Callers start and stop the service, pass on login, logoff and shutdown events, enlist the agent
 * with a manager at an address and port or unlist it, and publish typed payloads on topics.
 * Subscribers learn of API key changes, API key initialization and MQTT connection through the
 * three events.
 */
using System;
using System.ServiceProcess;
using Miletia.Common.Api;
using Miletia.Common.Plugin;
using Miletia.Common.Utils;

namespace Miletia.Common.Agent
{
    public interface IAgentService : IExecutor, IPluginContext
    {
        Guid AgentIdentifier { get; }

        Manager Manager { get; }

        void SendAgentInfo();

        void StartAgentService();

        void StopAgentService(AgentStopReason reason);

        void OnLoginEvent(int sessionId, SessionChangeReason reason);

        void OnLogoffEvent(int sessionId, SessionChangeReason reason);

        void OnShutdownEvent();

        bool EnlistAgent(string managerAddress, int managerPort);

        void UnlistAgent();

        AgentStatus Status { get; }
        string ApiKey { get; }
        event ApiKeyChangedHandler ApiKeyChanged;
        event ApiKeyInitializedHandler ApiKeyInitialized;
        event MqttConnectedHandler MqttConnected;
        void UpdateMqttAuthority(string mqttAuthority);
        /// <summary>
        /// Omitting timeout passes default(TimeSpan), which is TimeSpan.Zero; checkFrequency
        /// defaults to 10.
        /// </summary>
        bool WaitApiAvailable(IApiRequestHelper requestHelper, TimeSpan timeout = default, int checkFrequency = 10);
        string EnabledWriteFilter { get; }
        string JwtSecret { get; set;  }
        bool Publish<T>(string topic, T payload, bool retain = false);
        void PublishRebootRequiredStatus(bool rebootRequired);
    }
}
