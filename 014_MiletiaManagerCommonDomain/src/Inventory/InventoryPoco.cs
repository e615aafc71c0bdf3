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
    /// Hardware and software inventory of one device. The lists stay null until a parser fills them.
    /// </summary>
    [Serializable]
    public class InventoryPoco : Entity
    {
        public virtual ComputerPoco Computer { get; set; }

        public virtual OperatingSystemPoco OperatingSystem { get; set; }

        public virtual BiosPoco Bios { get; set; }

        public virtual ActiveDirectoryGroupPathPoco PathAD { get; set; }

        public virtual MotherboardPoco MotherBoard { get; set; }

        public virtual IList<ProcessorPoco> Processors { get; set; }

        public virtual IList<CardMemoryPoco> Memories { get; set; }

        public virtual IList<DriveDiskPoco> Disks { get; set; }

        public virtual IList<DrivePartitionPoco> Partitions { get; set; }

        public virtual IList<DriveCdromPoco> Cdroms { get; set; }

        public virtual IList<CardControllerPoco> Controllers { get; set; }

        public virtual IList<CardSoundPoco> Sounds { get; set; }

        public virtual IList<CardVideoPoco> Videos { get; set; }

        public virtual IList<DeviceMonitorPoco> Monitors { get; set; }

        public virtual IList<DeviceKeyboardPoco> Keyboards { get; set; }

        public virtual IList<DevicePointOfServicePoco> PointOfServices { get; set; }

        public virtual IList<DevicePointingPoco> Pointings { get; set; }

        public virtual IList<DevicePrinterPoco> Printers { get; set; }

        public virtual IList<PortConnectorPoco> Connectors { get; set; }

        public virtual IList<QfePoco> Qfes { get; set; }

        public virtual IList<ApplicationInstalledPoco> ApplicationsInstalled { get; set; }

        public virtual IList<ApplicationRunningPoco> ApplicationsRunning { get; set; }

        public virtual IList<ServicePoco> Services { get; set; }

        public virtual IList<NetworkPoco> Networks { get; set; }
    }
}
