/*
 * Quick-report row for an enrolled agent with MAC and IP addresses and the same on/off fields as
 * OnOffDashboardPoco, but no derived Status.
 */
namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
    public class OnOffQuickReportPoco : AgentEnrolledBasePoco
    {
        public virtual string MacAddress { get; set; }
        public virtual string IpAddress { get; set; }
        public virtual bool Unknown { get; set; }
        public virtual bool IsOnline { get; set; }
        public virtual bool MqttConnected { get; set; }
        public virtual Common.AgentConnectionState AgentConnectionState { get; set; }
        public virtual bool InIncident { get; set; }
    }
}
