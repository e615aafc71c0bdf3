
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
        Processor,
        // Names the conformity engine and pages use; distinct values, since both list the members with Enum.GetValues.
        BIOS = 4,
        Motherboard = 5,
        Processors = 6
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
        GraphicCards,
        // Names the conformity engine and pages use for the same kinds (their lists take distinct values).
        Disk = Disks,
        Partition = Partitions,
        Memory = MemoryCards,
        Video = GraphicCards,
        Graphics = GraphicCards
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
        Sound,
        // Names the conformity engine and pages use; distinct values (listed with Enum.GetValues).
        Pointing = 5,
        Pointer = 6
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
        Domain,
        // Names the conformity engine and pages use for the same facts (their lists take distinct values).
        AgentDotNetVersion = DotNetVersion,
        DotNetFrameworkVersion = DotNetVersion,
        DeviceAgentVersion = AgentVersion,
        MachineName = Hostname,
        CurrentTimeZone = TimeZone
    }

    /// <summary>
    /// Software and operating system facts a condition can target.
    /// </summary>
    public enum TypeOfSoftwareAndOsProperty
    {
        ApplicationInstalled,
        Os,
        DeviceSecurity,
        RebootRequired,
        // Names the conformity engine and pages use; distinct values (listed with Enum.GetValues).
        ApplicationsInstalled = 4,
        Application = 5,
        OperatingSystem = 6,
        SecurityProduct = 7,
        Reboot = 8
    }

    /// <summary>
    /// Manager side data a condition can target.
    /// </summary>
    public enum TypeOfManagerConfigurationProperty
    {
        Groups,
        Incidents,
        Tags,
        CustomFields,
        // Names the conformity engine and pages use; distinct values (listed with Enum.GetValues).
        Group = 4,
        MonitoringAndIncident = 5,
        Monitoring = 6,
        Tag = 7,
        CustomTag = 8,
        CustomField = 9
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
        PatchManagement,

        // Tab names the conformity engine and pages use; distinct values (listed with
        // Enum.GetValues).
        UI = 7,
        Peripheral = 8,
        SoftwareAndOS = 9,
        PatchManagementInstalledUpdates = 10,
        Devices = 11,
        OsAndSoftware = 12,
        OsAndSoftward = 13,
        Peripherals = 14,
        HardwareDIskAndCards = 15,
        BaseHardware = 16,
        HardDisksAndController = 17,
        AgentConfiguration = 18
    }
}
