using System;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Models.Monitoring
{
    /// <summary>
    /// Incident row of the public API; property names match the HQL column aliases.
    /// </summary>
    public class PublicIncident
    {
        public int Id { get; set; }
        public IncidentManagementStatus Status { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool Ack { get; set; }
        public string Comment { get; set; }
        public string ClosedBy { get; set; }
        public TimeSpan Duration { get; set; }
        public int AgentId { get; set; }
        public string Hostname { get; set; }
        public string IpAddress { get; set; }
        public string RuleName { get; set; }
        public MonitorRuleAlertLevel AlertLevel { get; set; }
    }
}
