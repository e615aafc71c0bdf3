namespace Miletia.Manager.Common.Domain.Inventory.System
{
    /// <summary>
    /// Names start with an underscore because an identifier cannot begin with a digit.
    /// </summary>
    public enum OsArchitecture
    {
        Unknown = 0,
        _64_Bit = 1,
        _32_Bit = 2,
        // Names used by the VNC downloader (Miletia.Manager).
        x64 = _64_Bit,
        x32 = _32_Bit
    }
}
