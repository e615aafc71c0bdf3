/*
 * Incident entity linking one monitoring rule to one agent, with status, start and end dates,
 * acknowledgement, alert count, summary, closing user, duration and comment.
 */
using System;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Domain.Monitoring
{
    [Serializable]
    public class IncidentManagementPoco : Common.Entity
    {
        public virtual IncidentManagementStatus Status { get; set; }

        public virtual DateTime StartDate { get; set; }

        public virtual DateTime EndDate { get; set; }

        /// <summary>
        /// Acknowledge (acquittement)
        /// </summary>
        public virtual bool Ack { get; set; }

        public virtual MonitoringRulePoco MonitoringRule { get; set; }

        public virtual AgentPoco Agent { get; set; }

        public virtual int NumberAlerts { get; set; }

        public virtual string AlertSummary { get; set; }

        /// <summary>
        /// External ticket number; as an int it defaults to 0.
        /// </summary>
        public virtual int GlpiTicketId { get; set; }

        public virtual string ClosedBy { get; set; }

        /// <summary>
        /// Stored as its own value; nothing in this class derives it from StartDate and EndDate.
        /// </summary>
        public virtual TimeSpan Duration { get; set; }

        public virtual string Comment { get; set; }
    }
}
