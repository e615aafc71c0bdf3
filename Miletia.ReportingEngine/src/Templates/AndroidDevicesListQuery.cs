/*
 * Builds the Android device list template. The base constructor adds the hidden helper properties
 * and the enrolment filter, and this constructor adds the visible columns and four hidden Android
 * capability flags. It passes DevicesListQuery.Identifier to the base rather than an identifier of
 * its own, so both templates carry the same QueryIdentifier.
 */
using System;
using System.Collections.Generic;
using Miletia.ReportingEngine.Query;

namespace Miletia.ReportingEngine.Templates
{
    /// <summary>
    /// Because MachineName, TotalAvailableUpdates, DeviceSecurity.State and DeviceHealth.State are
    /// listed, AddAutomaticallyNeededProperties will add their hidden related properties for this
    /// template.
    /// </summary>
    [Serializable]
    public class AndroidDevicesListQuery : DevicesListBaseQuery
    {
        /// <summary>
        /// Query model
        /// </summary>
        public AndroidDevicesListQuery()
            : base(DevicesListQuery.Identifier)
        {
            // Set properties visible on the report logic list and the thumbnail of report
            Properties.AddRange(new List<QueryProperty>
            {
                new QueryProperty("IsOnline"),
                new QueryProperty("MachineName"),
                new QueryProperty("ProductName"),
                new QueryProperty("Inventory.OperatingSystem.OsName"),
                new QueryProperty("Android.ManagementType"),
                new QueryProperty("Android.RebootAvailable") { Hidden = true },
                new QueryProperty("Android.RelinquishOwnershipAvailable") { Hidden = true },
                new QueryProperty("Android.LostModeAvailable") { Hidden = true },
                new QueryProperty("Android.LostModeEnabled") { Hidden = true },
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
