/*
 * Serves as both the request and the result for hardware inventory. The boolean flags select
 * categories, and HardwareModelsList collects items of HardwareModel subtypes such as
 * ProcessorModel. The constructor starts with an empty list and either leaves every flag false or
 * sets the listed categories at once. Readers then pull one category out of the mixed list with
 * RestrictHardwareInformationToType.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class HardwareInformationModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string Message { get; set; }
        public string[] MessageParams { get; set; }
        /// <summary>
        /// Typed as the interface, so a caller may assign another IModelList; the filter method
        /// below iterates it and needs it to be non-null.
        /// </summary>
        public IModelList<HardwareModel> HardwareModelsList { get; set; }

        /// <summary>
        /// With true, twenty flags become true, but InputDevices, Ports and Slots are not touched
        /// and stay false. With the default false, every flag keeps its false default.
        /// </summary>
        public HardwareInformationModel(bool getAllInformation = false)
        {
            HardwareModelsList = new ModelList<HardwareModel>();

            BaseBoard = getAllInformation;
            Bios = getAllInformation;
            CDRomDrives = getAllInformation;
            ControllerCards = getAllInformation;
            DiskDrives = getAllInformation;
            FloppyDrives = getAllInformation;
            Keyboards = getAllInformation;
            Memories = getAllInformation;
            Modems = getAllInformation;
            Monitors = getAllInformation;
            NetworkCards = getAllInformation;
            Partitions = getAllInformation;
            PointingDevices = getAllInformation;
            PortConnectors = getAllInformation;
            Printers = getAllInformation;
            Processors = getAllInformation;
            SoundCards = getAllInformation;
            TapeDrives = getAllInformation;
            VideoCards = getAllInformation;
            PeripheralPos = getAllInformation;
        }

        public bool BaseBoard { get; set; }
        public bool Bios { get; set; }
        public bool PeripheralPos { get; set; }
        public bool CDRomDrives { get; set; }
        public bool ControllerCards { get; set; }
        public bool DiskDrives { get; set; }
        public bool FloppyDrives { get; set; }
        [Obsolete("The InputDevicesMonitor class is not used in the solution.")]
        public bool InputDevices { get; set; }
        public bool Keyboards { get; set; }
        public bool Memories { get; set; }
        public bool Modems { get; set; }
        public bool Monitors { get; set; }
        public bool NetworkCards { get; set; }
        public bool Partitions { get; set; }
        public bool PointingDevices { get; set; }
        public bool PortConnectors { get; set; }
        [Obsolete("The PortModel class is not used in the solution.")]
        public bool Ports { get; set; }
        public bool Printers { get; set; }
        public bool Processors { get; set; }
        [Obsolete("The SlotModel class is not used in the solution.")]
        public bool Slots { get; set; }
        public bool SoundCards { get; set; }
        public bool TapeDrives { get; set; }
        public bool VideoCards { get; set; }

        /// <summary>
        /// Walks HardwareModelsList in order and copies each entry that is a T, subclasses
        /// included, into a new ModelList&lt;T&gt;. Null entries fail the is test and are dropped.
        /// For example, two ProcessorModel entries and one SoundCardModel give two entries for T =
        /// ProcessorModel, and a type with no match gives an empty list.
        /// </summary>
        public IModelList<T> RestrictHardwareInformationToType<T>() where T : HardwareModel
        {
            IModelList<T> restrictedHardwareInformation = new ModelList<T>();
            foreach (HardwareModel hardwareModel in HardwareModelsList)
            {
                if (hardwareModel is T)
                {
                    // The as cast cannot yield null here because the is test just passed.
                    restrictedHardwareInformation.Add(hardwareModel as T);
                }
            }
            return restrictedHardwareInformation;
        }
    }
}
