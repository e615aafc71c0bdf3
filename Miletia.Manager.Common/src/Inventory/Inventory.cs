/*
 * Serializable snapshot of one machine's inventory, split into software lists and hardware
 * records. Single items such as Bios, Computer, MotherBoard and OperatingSystem sit beside lists
 * for devices that can occur many times, such as disks, partitions and processors. No constructor
 * is declared, so every list and record starts null until a caller assigns it; readers must check
 * for null rather than expect an empty list. All members are virtual, so a subclass may override
 * any of them.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Manager.Common.Inventory
{
    [Serializable]
    public class Inventory
    {
        #region Software

        public virtual List<ApplicationInstalled> ApplicationsInstalled { get; set; }
        public virtual List<ApplicationRunning> ApplicationsRunning { get; set; }
        public virtual List<Qfe> Qfes { get; set; }
        public virtual List<Service> Services { get; set; }

        #endregion Software

        #region Hardware

        public virtual Bios Bios { set; get; }

        public virtual List<CardController> Controllers { set; get; }
        public virtual List<CardMemory> Memories { set; get; }
        public virtual List<CardSound> Sounds { set; get; }
        public virtual List<CardVideo> Videos { set; get; }

        public virtual Computer Computer { set; get; }
        public virtual List<DeviceKeyboard> Keyboards { set; get; }
        public virtual List<DeviceMonitor> Monitors { set; get; }
        public virtual List<DevicePointing> Pointings { set; get; }
        public virtual List<DevicePrinter> Printers { set; get; }

        public virtual List<DriveCdrom> Cdroms { set; get; }
        public virtual List<DriveDisk> Disks { set; get; }
        public virtual List<DrivePartition> Partitions { set; get; }

        public virtual Motherboard MotherBoard { set; get; }
        /// <summary>
        /// Inside this namespace the name OperatingSystem resolves to the namespace's own
        /// OperatingSystem class, which takes precedence over System.OperatingSystem brought in by
        /// the using directive.
        /// </summary>
        public virtual OperatingSystem OperatingSystem { set; get; }

        public virtual List<PortConnector> Connectors { set; get; }
        public virtual List<Processor> Processors { set; get; }
        #endregion Hardware
    }
}
