/*
 * Describes a fixed incident list. Columns cover the agent's IP address and machine name, the
 * monitoring rule's name and alert level, the alert count, start and end dates, status and
 * acknowledgement. Only Properties is set: unlike the other templates here, no Filter or Orders is
 * assigned.
 */
using System;
using System.Collections.Generic;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;

namespace Miletia.ReportingEngine.Templates
{
    /// <summary>
    /// Incidents List
    /// </summary>
    [System.Serializable]
    public class IncidentsListQuery : ReportingQuery
    {
        public const string Identifier = "QueryTemplate_IncidentsList";

        public IncidentsListQuery()
            : base(Identifier)
        {
            // Id is flagged Hidden and IdForCount. Agent.Groups.CurrentGroup is also hidden but
            // still selected.
            Properties = new List<QueryProperty>
            {
                new QueryProperty("Id", false) { Hidden = true, IdForCount = true },
                new QueryProperty("Agent.IpAddress", false),
                new QueryProperty("Agent.MachineName", false),
                new QueryProperty("MonitoringRule.Name", false),
                new QueryProperty("MonitoringRule.AlertLevel", false),
                new QueryProperty("NumberAlerts", false),
                new QueryProperty("StartDate", false),
                new QueryProperty("EndDate", false),
                new QueryProperty("Status", false),
                new QueryProperty("Ack", false),
                new QueryProperty("Agent.Groups.CurrentGroup", false) {Hidden = true}
            };
        }
    }
}
