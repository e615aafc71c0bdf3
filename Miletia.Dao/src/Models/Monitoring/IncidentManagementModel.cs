using System;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Models.Monitoring
{
    /// <summary>
    /// Incident row of the console grid; property names match the projection aliases.
    /// </summary>
    public class IncidentManagementModel
    {
        public int Id { get; set; }
        public Guid AgentIdentifier { get; set; }
        public string Hostname { get; set; }
        public string IpAddress { get; set; }
        public string RuleName { get; set; }
        public MonitorRuleAlertLevel AlertLevel { get; set; }
        public bool Ack { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public IncidentManagementStatus Status { get; set; }
        public string ClosedBy { get; set; }
        public string AlertSummary { get; set; }
        public TimeSpan Duration { get; set; }
        public string Comment { get; set; }
        public int NumberAlerts { get; set; }
    }
}
