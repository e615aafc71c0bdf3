/*
 * Names product-suite values as distinct powers of two, so a combined value can be tested member
 * by member with a bitwise AND.
 */
namespace Miletia.Adapter.Windows.Inventory.WMI.Enum
{
    /// <see cref="https://msdn.microsoft.com/en-us/library/aa394239(v=vs.85).aspx"/>
    /// <see cref="https://msdn.microsoft.com/en-us/library/windows/desktop/ms724833.aspx"/>
    public enum OsProductSuite
    {
        MicrosoftSmallBusinessServer = 1,
        WindowsServer2008EnterpriseOrWindowsServer2003EnterpriseEditionOrWindows2000AdvancedServerOrWindowsNTServer4EnterpriseEdition = 2,
        WindowsBackOffice = 4,
        CommunicationServer = 8,
        TerminalServices = 16,
        /// <summary>
        /// No member uses 32, so that bit has no name here.
        /// </summary>
        WindowsXPEmbedded = 64,
        WindowsServer2008DatacenterOrWindowsServer2003OrDatacenterEditionOrWindows2000DatacenterServer = 128,
        WindowsXPHomeEdition = 512, // Windows Vista Home
        WindowsServer2003WebEdition = 1024,
        /// <summary>
        /// 2048 and 4096 also have no member.
        /// </summary>
        WindowsStorageServer2003R2 = 8192,
        WindowsServer2003ComputeClusterEdition = 16384 // Windows Server 2008 for Itanium-based systems
    }
}
