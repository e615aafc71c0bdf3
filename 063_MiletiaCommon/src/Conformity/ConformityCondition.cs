
namespace Miletia.Common.Conformity
{

    /// <summary>
    /// These enums have no explicit numbers; reordering changes stored values.
    /// </summary>
    public enum TypeOfHardwareBaseProperty
    {
        Computer,
        Bios,
        MotherBoard,
        Processor
    }

    /// <summary>
    /// Kinds of card and disk data a condition can target.
    /// </summary>
    public enum TypeOfCardsAndDisksProperty
    {
        Network,
        MemoryCards,
        Disks,
        Partitions,
        GraphicCards
    }

    /// <summary>
    /// Kinds of peripheral a condition can target.
    /// </summary>
    public enum TypeOfPeripheralProperty
    {
        Monitor,
        Mouse,
        Keyboard,
        Printer,
        Sound
    }

    /// <summary>
    /// Device level facts a condition can target.
    /// </summary>
    public enum TypeOfDevicesProperty
    {
        DotNetVersion,
        AgentVersion,
        Hostname,
        TimeZone,
        Domain
    }

    /// <summary>
    /// Software and operating system facts a condition can target.
    /// </summary>
    public enum TypeOfSoftwareAndOsProperty
    {
        ApplicationInstalled,
        Os,
        DeviceSecurity,
        RebootRequired
    }

    /// <summary>
    /// Manager side data a condition can target.
    /// </summary>
    public enum TypeOfManagerConfigurationProperty
    {
        Groups,
        Incidents,
        Tags,
        CustomFields
    }
    
    /// <summary>
    /// Tabs that group the condition property kinds.
    /// </summary>
    public enum TypeOfConformityPropertyTab
    {
        HardwareBase,
        HardwareCardsAndDisks,
        DevicePeripherals,
        SoftwareAndOs,
        ManagerConfiguration,
        DeviceConfiguration,
        PatchManagement
    }
}
