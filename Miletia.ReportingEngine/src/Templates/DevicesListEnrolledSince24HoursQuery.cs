/*
 * Device list template limited to devices whose EnrollementDate falls within a one-day span. The
 * constructor puts the base filter and a QueryTimeSpanFilter under a new And node. Because Left =
 * Filter is evaluated before Filter is reassigned, the enrolment, licence and removed conditions
 * from the base constructor are kept, so the tree ends up with four leaf conditions.
 */
using System;
using System.Collections.Generic;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;

namespace Miletia.ReportingEngine.Templates
{
    [Serializable]
    public class DevicesListEnrolledSince24HoursQuery : DevicesListBaseQuery
    {
        /// <summary>
        /// Passed to the base constructor, where it becomes QueryIdentifier.
        /// </summary>
        public const string Identifier = "QueryTemplate_DevicesListEnrolledSince24Hours";

        /// <summary>
        /// Query model
        /// </summary>
        public DevicesListEnrolledSince24HoursQuery()
            : base(Identifier)
        {
            // Set properties visible on the report logic list and the thumbnail of report
            Properties.AddRange(new List<QueryProperty>
            {
                new QueryProperty("IsOnline"),
                new QueryProperty("MachineName"),
                new QueryProperty("Inventory.Computer.Model"),
                new QueryProperty("Inventory.OperatingSystem.OsName"),
                new QueryProperty("IpAddress"),
                new QueryProperty("MacAddress")
            });

            // Add filter to query, "EnrollementDate  >= 'Time - 1 Day'"
            Filter = new QueryFilterAnd
            {
                Left = Filter,
                Right = new QueryTimeSpanFilter
                {
                    Property = "EnrollementDate",
                    Time = QueryTimeSpanFilter.TimeSpan.OneDay
                }
            };
        }
    }
}
