/*
 * Template for devices whose LastInventory is not within the last day. It reads the base filter
 * into Left before replacing Filter, so the base conditions and the inverted time-span leaf are
 * all required together. Its columns match the enrolled and offline templates, so the three differ
 * only in their filter.
 */
using System;
using System.Collections.Generic;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;

namespace Miletia.ReportingEngine.Templates
{
    [Serializable]
    public class DevicesListLastInventorySinceMore24HoursQuery : DevicesListBaseQuery
    {
        /// <summary>
        /// Passed to the base constructor, where it becomes QueryIdentifier.
        /// </summary>
        public const string Identifier = "QueryTemplate_DevicesListLastInventorySinceMore24Hours";

        /// <summary>
        /// Query model
        /// </summary>
        public DevicesListLastInventorySinceMore24HoursQuery()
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

            // Add filter to query, "LastInventory NOT >= 'Time - 1 Day'"
            Filter = new QueryFilterAnd
            {
                Left = Filter,
                Right = new QueryTimeSpanFilter
                {
                    Property = "LastInventory",
                    Time = QueryTimeSpanFilter.TimeSpan.OneDay,
                    Inverse = true
                }
            };
        }
    }
}
