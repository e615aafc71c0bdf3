/*
 * Check-in template: the base helper properties and enrolment filter, plus columns for connection
 * state and lifecycle dates. IsOnline and MqttConnected are listed visibly, so the automatic step
 * finds them and adds no hidden copies, while MachineName makes it add RebootRequired.
 */
using System;
using System.Collections.Generic;
using Miletia.ReportingEngine.Query;

namespace Miletia.ReportingEngine.Templates
{
    [Serializable]
    public class DevicesListCheckInInfoQuery : DevicesListBaseQuery
    {
        /// <summary>
        /// Passed to the base constructor, where it becomes QueryIdentifier.
        /// </summary>
        public const string Identifier = "QueryTemplate_DevicesListCheckInInfo";

        /// <summary>
        /// Query model
        /// </summary>
        public DevicesListCheckInInfoQuery()
            : base(Identifier)
        {
            // Set properties visible on the report logic list and the thumbnail of report
            Properties.AddRange(new List<QueryProperty>
            {
                new QueryProperty("IsOnline"),
                new QueryProperty("MachineName"),
                new QueryProperty("Inventory.OperatingSystem.OsName"),
                new QueryProperty("IpAddress"),
                new QueryProperty("CreateDate"),
                new QueryProperty("EnrollementDate"),
                new QueryProperty("AgentStartDate"),
                new QueryProperty("LastInventory"),
                new QueryProperty("MqttConnected")
            });
        }
    }
}
