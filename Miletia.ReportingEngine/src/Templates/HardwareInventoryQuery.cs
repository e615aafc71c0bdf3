/*
 * Defines a fixed hardware inventory report as one flat list of columns. It covers BIOS, memory,
 * sound, video, computer, keyboard, monitor, pointing device, printer, CD-ROM, disk, partition,
 * motherboard, operating system, processor and point-of-service data. After those come five tags
 * and seven group-level names. The constructor takes no arguments and sets NeedDeviceFilter,
 * Properties and Filter. It assigns no Orders, so any row order comes from outside this class.
 * Every column here uses the two-argument constructor with false as the second argument, while
 * CommandsListQuery passes a label string in that position.
 */
using System;
using System.Collections.Generic;
using Miletia.Common;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;

namespace Miletia.ReportingEngine.Templates
{
    /// <summary>
    /// Hardware Inventory
    /// </summary>
    [Serializable]
    public class HardwareInventoryQuery : ReportingQuery
    {
        /// <summary>
        /// Template key passed to the base constructor.
        /// </summary>
        public const string Identifier = "QueryTemplate_HardwareInventory";


        /// <summary>
        /// Constructor of HardwareInventory report
        /// </summary>
        public HardwareInventoryQuery() : base(Identifier)
        {
            // This is the only template in this document that sets NeedDeviceFilter. The
            // constructor only raises the flag and does nothing else with it.
            NeedDeviceFilter = true;
            // MachineName comes first and is the only column flagged IdForCount. Columns are
            // grouped by category, and most categories end with the same Manufacturer, Model and
            // Serial triple. There are two exceptions: Partitions has Manufacturer and Serial but
            // no Model, and OperatingSystem has none of the three. Disks and Partitions both
            // expose Size and Freespace. Tag1 to Tag5 and GroupLevel1.Name to GroupLevel7.Name are
            // top-level paths, not under Inventory. A new category can follow the triple pattern,
            // placed before the tag columns to keep the grouping.
            Properties = new List<QueryProperty>
            {
                new QueryProperty("MachineName",false){ IdForCount = true},
                new QueryProperty("Inventory.Bios.Date", false),
                new QueryProperty("Inventory.Bios.Version", false),
                new QueryProperty("Inventory.Bios.Type", false),
                new QueryProperty("Inventory.Bios.AssetTag", false),
                new QueryProperty("Inventory.Bios.Manufacturer", false),
                new QueryProperty("Inventory.Bios.Model", false),
                new QueryProperty("Inventory.Bios.Serial", false),
                new QueryProperty("Inventory.Memories.Size", false),
                new QueryProperty("Inventory.Memories.BankLabel", false),
                new QueryProperty("Inventory.Memories.Type", false),
                new QueryProperty("Inventory.Memories.Speed", false),
                new QueryProperty("Inventory.Memories.SlotNumber", false),
                new QueryProperty("Inventory.Memories.Information", false),
                new QueryProperty("Inventory.Memories.Manufacturer", false),
                new QueryProperty("Inventory.Memories.Model", false),
                new QueryProperty("Inventory.Memories.Serial", false),
                new QueryProperty("Inventory.Sounds.Description", false),
                new QueryProperty("Inventory.Sounds.State", false),
                new QueryProperty("Inventory.Sounds.Manufacturer", false),
                new QueryProperty("Inventory.Sounds.Model", false),
                new QueryProperty("Inventory.Sounds.Serial", false),
                new QueryProperty("Inventory.Videos.Chipset", false),
                new QueryProperty("Inventory.Videos.MemoryQuantity", false),
                new QueryProperty("Inventory.Videos.Resolution", false),
                new QueryProperty("Inventory.Videos.Manufacturer", false),
                new QueryProperty("Inventory.Videos.Model", false),
                new QueryProperty("Inventory.Videos.Serial", false),
                new QueryProperty("Inventory.Computer.Manufacturer", false),
                new QueryProperty("Inventory.Computer.Model", false),
                new QueryProperty("Inventory.Computer.Serial", false),
                new QueryProperty("Inventory.Keyboards.NbFunctionKeys", false),
                new QueryProperty("Inventory.Keyboards.Caption", false),
                new QueryProperty("Inventory.Keyboards.Description", false),
                new QueryProperty("Inventory.Keyboards.Type", false),
                new QueryProperty("Inventory.Keyboards.Manufacturer", false),
                new QueryProperty("Inventory.Keyboards.Model", false),
                new QueryProperty("Inventory.Keyboards.Serial", false),
                new QueryProperty("Inventory.Monitors.Description", false),
                new QueryProperty("Inventory.Monitors.Caption", false),
                new QueryProperty("Inventory.Monitors.MonitorType", false),
                new QueryProperty("Inventory.Monitors.Manufacturer", false),
                new QueryProperty("Inventory.Monitors.Model", false),
                new QueryProperty("Inventory.Monitors.Serial", false),
                new QueryProperty("Inventory.Pointings.Interface", false),
                new QueryProperty("Inventory.Pointings.Manufacturer", false),
                new QueryProperty("Inventory.Pointings.Model", false),
                new QueryProperty("Inventory.Pointings.Serial", false),
                new QueryProperty("Inventory.Printers.Driver", false),
                new QueryProperty("Inventory.Printers.Port", false),
                new QueryProperty("Inventory.Printers.Manufacturer", false),
                new QueryProperty("Inventory.Printers.Model", false),
                new QueryProperty("Inventory.Printers.Serial", false),
                new QueryProperty("Inventory.Cdroms.Caption", false),
                new QueryProperty("Inventory.Cdroms.Description", false),
                new QueryProperty("Inventory.Cdroms.Manufacturer", false),
                new QueryProperty("Inventory.Cdroms.Model", false),
                new QueryProperty("Inventory.Cdroms.Serial", false),
                new QueryProperty("Inventory.Disks.Size", false),
                new QueryProperty("Inventory.Disks.Freespace", false),
                new QueryProperty("Inventory.Disks.Name", false),
                new QueryProperty("Inventory.Disks.Description", false),
                new QueryProperty("Inventory.Disks.Type", false),
                new QueryProperty("Inventory.Disks.Manufacturer", false),
                new QueryProperty("Inventory.Disks.Model", false),
                new QueryProperty("Inventory.Disks.Serial", false),
                new QueryProperty("Inventory.Partitions.Letter", false),
                new QueryProperty("Inventory.Partitions.Type", false),
                new QueryProperty("Inventory.Partitions.FileSystem", false),
                new QueryProperty("Inventory.Partitions.VolumeName", false),
                new QueryProperty("Inventory.Partitions.Size", false),
                new QueryProperty("Inventory.Partitions.Freespace", false),
                new QueryProperty("Inventory.Partitions.Manufacturer", false),
                new QueryProperty("Inventory.Partitions.Serial", false),
                new QueryProperty("Inventory.MotherBoard.Manufacturer", false),
                new QueryProperty("Inventory.MotherBoard.Model", false),
                new QueryProperty("Inventory.MotherBoard.Serial", false),
                new QueryProperty("Inventory.OperatingSystem.OsAndSp", false),
                new QueryProperty("Inventory.OperatingSystem.ProductId", false),
                new QueryProperty("Inventory.OperatingSystem.OsName", false),
                new QueryProperty("Inventory.Processors.Manufacturer", false),
                new QueryProperty("Inventory.Processors.Model", false),
                new QueryProperty("Inventory.Processors.Serial", false),
                new QueryProperty("Inventory.Processors.Frequency", false),
                new QueryProperty("Inventory.Processors.Cores", false),
                new QueryProperty("Inventory.Processors.Architecture", false),
                new QueryProperty("Inventory.PointOfServices.Manufacturer", false),
                new QueryProperty("Inventory.PointOfServices.Model", false),
                new QueryProperty("Inventory.PointOfServices.Serial", false),
                new QueryProperty("Inventory.PointOfServices.LastConnectionDate", false),
                new QueryProperty("Inventory.PointOfServices.Count", false),
                new QueryProperty("Inventory.PointOfServices.CheckHealthState", false),
                new QueryProperty("Inventory.PointOfServices.DeviceCategory", false),
                new QueryProperty("Inventory.PointOfServices.InstallationDate", false),
                new QueryProperty("Inventory.PointOfServices.Interface", false),
                new QueryProperty("Inventory.PointOfServices.FirmwareRevision", false),
                new QueryProperty("Inventory.PointOfServices.State", false),
                new QueryProperty("Tag1", false),
                new QueryProperty("Tag2", false),
                new QueryProperty("Tag3", false),
                new QueryProperty("Tag4", false),
                new QueryProperty("Tag5", false),
                new QueryProperty("GroupLevel1.Name", false),
                new QueryProperty("GroupLevel2.Name", false),
                new QueryProperty("GroupLevel3.Name", false),
                new QueryProperty("GroupLevel4.Name", false),
                new QueryProperty("GroupLevel5.Name", false),
                new QueryProperty("GroupLevel6.Name", false),
                new QueryProperty("GroupLevel7.Name", false)
            };
            // The same two-part filter as ApplicationsListQuery. EnrollementState must equal "1",
            // and Inverse is set on an AgentIdentifier comparison against the same fixed
            // identifier.
            Filter =
                new QueryFilterAnd()
                {
                    Left = new QueryValueFilter()
                    {
                        Property = "EnrollementState",
                        Value = "1"
                    },
                    Right = new QueryValueFilter()
                    {
                        Property = "AgentIdentifier",
                        Value = "ffffffff-ffff-ffff-ffff-ffffffffffff",
                        Inverse = true
                    }
                };
        }
    }
}
