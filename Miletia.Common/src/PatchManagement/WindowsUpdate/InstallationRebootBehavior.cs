using System;

namespace Miletia.Common.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Defines whether the system needs to restart after installation.
    /// </summary>
    [Serializable]
    public enum InstallationRebootBehavior
    {
        /// <summary>
        /// Never requires a reboot.
        /// </summary>
        NeverReboot = 0,
        /// <summary>
        /// Always requires a reboot to complete the installation.
        /// </summary>
        AlwaysRequiresReboot = 1,
        /// <summary>
        /// Sometimes requires a reboot to complete the installation.
        /// </summary>
        CanRequestReboot = 2
    }
}
