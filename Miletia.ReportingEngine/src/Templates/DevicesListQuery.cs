/*
 * Default device list template. It lists DeviceSecurity.State and DeviceHealth.State, so the
 * automatic step adds their hidden component properties and marks both State columns ExportHidden.
 * Its identifier is also reused by AndroidDevicesListQuery.
 */
using System;
using System.Collections.Generic;
using Miletia.ReportingEngine.Query;

namespace Miletia.ReportingEngine.Templates
{
    [Serializable]
    public class DevicesListQuery : DevicesListBaseQuery
    {
        /// <summary>
        /// Two templates pass this same constant to the base: this one and AndroidDevicesListQuery.
        /// </summary>
        public const string Identifier = "QueryTemplate_DevicesList";

        /// <summary>
        /// Query model
        /// </summary>
        public DevicesListQuery()
            : base(Identifier)
        {
            // Set properties visible on the report logic list and the thumbnail of report
            Properties.AddRange(new List<QueryProperty>
            {
                new QueryProperty("IsOnline"),
                new QueryProperty("MachineName"),
                new QueryProperty("ProductName"),
                new QueryProperty("Inventory.OperatingSystem.OsName"),
                new QueryProperty("TotalAvailableUpdates"),
                new QueryProperty("IpAddress"),
                new QueryProperty("MacAddress"),
                new QueryProperty("InformativeComment"),
                new QueryProperty("DeviceSecurity.State"),
                new QueryProperty("DeviceHealth.State")
            });
        }
    }
}
