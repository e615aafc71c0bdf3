using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.Manager.Common.Domain.Inventory
{
    /// <summary>
    /// Hardware and software inventory of one device. Its parts are created up front, as AgentPoco
    /// creates its inventory: a new inventory is merged into the stored one part by part
    /// (ManagerAdapter_1_0_0.LoadInventory), including the parts an agent does not report.
    /// </summary>
    [Serializable]
    public class InventoryPoco : Entity
    {
        public virtual ComputerPoco Computer { get; set; } = new ComputerPoco();

        public virtual OperatingSystemPoco OperatingSystem { get; set; } = new OperatingSystemPoco();

        public virtual BiosPoco Bios { get; set; } = new BiosPoco();

        public virtual ActiveDirectoryGroupPathPoco PathAD { get; set; }

        public virtual MotherboardPoco MotherBoard { get; set; } = new MotherboardPoco();

        public virtual IList<ProcessorPoco> Processors { get; set; } = new List<ProcessorPoco>();

        public virtual IList<CardMemoryPoco> Memories { get; set; } = new List<CardMemoryPoco>();

        public virtual IList<DriveDiskPoco> Disks { get; set; } = new List<DriveDiskPoco>();

        public virtual IList<DrivePartitionPoco> Partitions { get; set; } = new List<DrivePartitionPoco>();

        public virtual IList<DriveCdromPoco> Cdroms { get; set; } = new List<DriveCdromPoco>();

        public virtual IList<CardControllerPoco> Controllers { get; set; } = new List<CardControllerPoco>();

        public virtual IList<CardSoundPoco> Sounds { get; set; } = new List<CardSoundPoco>();

        public virtual IList<CardVideoPoco> Videos { get; set; } = new List<CardVideoPoco>();

        public virtual IList<DeviceMonitorPoco> Monitors { get; set; } = new List<DeviceMonitorPoco>();

        public virtual IList<DeviceKeyboardPoco> Keyboards { get; set; } = new List<DeviceKeyboardPoco>();

        public virtual IList<DevicePointOfServicePoco> PointOfServices { get; set; } = new List<DevicePointOfServicePoco>();

        public virtual IList<DevicePointingPoco> Pointings { get; set; } = new List<DevicePointingPoco>();

        public virtual IList<DevicePrinterPoco> Printers { get; set; } = new List<DevicePrinterPoco>();

        public virtual IList<PortConnectorPoco> Connectors { get; set; } = new List<PortConnectorPoco>();

        public virtual IList<QfePoco> Qfes { get; set; } = new List<QfePoco>();

        public virtual IList<ApplicationInstalledPoco> ApplicationsInstalled { get; set; } = new List<ApplicationInstalledPoco>();

        public virtual IList<ApplicationRunningPoco> ApplicationsRunning { get; set; } = new List<ApplicationRunningPoco>();

        public virtual IList<ServicePoco> Services { get; set; } = new List<ServicePoco>();

        public virtual IList<NetworkPoco> Networks { get; set; } = new List<NetworkPoco>();
    }
}
