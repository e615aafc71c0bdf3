namespace Miletia.Common.ConnectionLauncher
{
    /// <summary>
    /// Gaps at 2 and 5 are left unused; keep numbers stable.
    /// </summary>
    public enum ConnectionType
    {
        RDP = 1, // MSTSC
        VMWARE = 3, // VMWare
        Executable = 4, // Executable(for the tray)
        STOREFRONT = 6 // StoreFront
    }
}
