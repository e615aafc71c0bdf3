/*
 * Hardware inventory template: the base helper properties and enrolment filter, plus inventory
 * columns for BIOS, processors, memory, storage and points of service. It adds no filter of its
 * own. Of the listed names, only MachineName drives the automatic step, which adds a hidden
 * RebootRequired, and MacAddress is already visible, so the unconditional MacAddress addition is
 * skipped.
 */
using System;
using System.Collections.Generic;
using Miletia.ReportingEngine.Query;

namespace Miletia.ReportingEngine.Templates
{
    [Serializable]
    public class DevicesListHardwareInfoQuery : DevicesListBaseQuery
    {
        /// <summary>
        /// Passed to the base constructor, where it becomes QueryIdentifier.
        /// </summary>
        public const string Identifier = "QueryTemplate_DevicesListHardwareInfo";

        /// <summary>
        /// Query model
        /// </summary>
        public DevicesListHardwareInfoQuery()
            : base(Identifier)
        {
            // Set properties visible on the report logic list and the thumbnail of report
            Properties.AddRange(new List<QueryProperty>
            {
                new QueryProperty("IsOnline"),
                new QueryProperty("MachineName"),
                new QueryProperty("MacAddress"),
                new QueryProperty("Inventory.OperatingSystem.OsName"),
                new QueryProperty("Inventory.Bios.Model"),
                new QueryProperty("Inventory.Bios.Serial"),
                new QueryProperty("Inventory.Computer.Manufacturer"),
                new QueryProperty("Inventory.Processors.Quantity"),
                new QueryProperty("Inventory.Processors.UniqModel"),
                new QueryProperty("Inventory.Memories.SlotsQuantity"),
                new QueryProperty("Inventory.Memories.TotalSize"),
                new QueryProperty("Inventory.Storage.Disks.Count"),
                new QueryProperty("Inventory.Storage.DisksTotalSize"),
                new QueryProperty("Inventory.Storage.PartitionsFreeSize"),
                new QueryProperty("Inventory.PointOfServices.Count")
            });
        }
    }
}
