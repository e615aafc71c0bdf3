using Microsoft.Win32;

namespace Miletia.Common.Windows.RegistryUtils
{
    /// <summary>
    /// Browses HKEY_LOCAL_MACHINE.
    /// </summary>
    public class LocalMachineRegistryUtils : RegistryUtilsBase
    {
        protected override RegistryHive Hive => RegistryHive.LocalMachine;
    }
}
