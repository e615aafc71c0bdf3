/*
 * Software inventory template: the base helper properties and enrolment filter, plus columns for
 * model, OS, agent version, application and plugin counts, and assigned monitoring rules.
 * DeviceAgentVersion is already seeded hidden by the base constructor, so the list ends up with a
 * hidden entry and a visible entry of that name.
 */
using System;
using System.Collections.Generic;
using Miletia.ReportingEngine.Query;

namespace Miletia.ReportingEngine.Templates
{
    [Serializable]
    public class DevicesListSoftwareInfoQuery : DevicesListBaseQuery
    {
        /// <summary>
        /// Passed to the base constructor, where it becomes QueryIdentifier.
        /// </summary>
        public const string Identifier = "QueryTemplate_DevicesListSoftwareInfo";

        /// <summary>
        /// Query model
        /// </summary>
        public DevicesListSoftwareInfoQuery()
            : base(Identifier)
        {
            // Set properties visible on the report logic list and the thumbnail of report
            Properties.AddRange(new List<QueryProperty>
            {
                new QueryProperty("IsOnline"),
                new QueryProperty("MachineName"),
                new QueryProperty("Inventory.Computer.Model"),
                new QueryProperty("Inventory.OperatingSystem.OsName"),
                new QueryProperty("DeviceAgentVersion"),
                new QueryProperty("Inventory.ApplicationsInstalled.Count"),
                new QueryProperty("Plugins.PluginsQuantity"),
                new QueryProperty("MonitoringRuleAssignedQuantity")
            });
        }
    }
}
