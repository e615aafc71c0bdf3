/*
 * Template for devices whose LastPulse is not within the last day. It follows the same pattern as
 * the last-inventory template: the base filter becomes the Left side of a new And, and the Right
 * side is a OneDay span filter with Inverse set. Only the filtered property name differs between
 * the two.
 */
using System;
using System.Collections.Generic;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;

namespace Miletia.ReportingEngine.Templates
{
    [Serializable]
    public class DevicesListOfflineSinceMore24HoursQuery : DevicesListBaseQuery
    {
        /// <summary>
        /// Passed to the base constructor, where it becomes QueryIdentifier.
        /// </summary>
        public const string Identifier = "QueryTemplate_DevicesListOfflineSinceMore24Hours";

        /// <summary>
        /// Query model
        /// </summary>
        public DevicesListOfflineSinceMore24HoursQuery()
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

            // Add filter to query, "LastPulse NOT >= 'Time - 1 Day'"
            Filter = new QueryFilterAnd
            {
                Left = Filter,
                Right = new QueryTimeSpanFilter
                {
                    Property = "LastPulse",
                    Time = QueryTimeSpanFilter.TimeSpan.OneDay,
                    Inverse = true
                }
            };
        }
    }
}
