/*
 * Parameterless callback type of the IAgentService.MqttConnected event.
 */
namespace Miletia.Common.Agent
{
    public delegate void MqttConnectedHandler();
}
