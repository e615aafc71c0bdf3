/*
 * Entity holding an agent's MQTT-connected and online flags, with the agent's id in agent_Id.
 */
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
    public class LastPulseConnectivityPoco : Entity
    {
        public virtual bool MqttConnected { get; set; }
        public virtual bool IsOnline { get; set; }
        public virtual int agent_Id { get; set; }
    }
}
