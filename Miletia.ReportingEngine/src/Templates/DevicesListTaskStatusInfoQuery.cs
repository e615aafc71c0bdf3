/*
 * Task status template: the base helper properties and enrolment filter, plus task counters and
 * incident and persistence flags per device. It adds no filter of its own, and only MachineName
 * drives the automatic step, which adds a hidden RebootRequired.
 */
using System;
using System.Collections.Generic;
using Miletia.ReportingEngine.Query;

namespace Miletia.ReportingEngine.Templates
{
    [Serializable]
    public class DevicesListTaskStatusInfoQuery : DevicesListBaseQuery
    {
        /// <summary>
        /// Passed to the base constructor, where it becomes QueryIdentifier.
        /// </summary>
        public const string Identifier = "QueryTemplate_DevicesListTaskStatusInfo";

        /// <summary>
        /// Query model
        /// </summary>
        public DevicesListTaskStatusInfoQuery()
            : base(Identifier)
        {
            // Set properties visible on the report logic list and the thumbnail of report
            Properties.AddRange(new List<QueryProperty>
            {
                new QueryProperty("IsOnline"),
                new QueryProperty("MachineName"),
                new QueryProperty("IpAddress"),
                new QueryProperty("SentTasksQuantity"),
                new QueryProperty("FailedTasksQuantity"),
                new QueryProperty("ProcessingTasksQuantity"),
                new QueryProperty("IsInIncident"),
                new QueryProperty("IsInPersistance")
            });
        }
    }
}
