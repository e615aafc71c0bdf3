using System;

namespace Miletia.Common.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Defines the action for this deployment.
    /// </summary>
    [Serializable]
    public enum DeploymentAction
    {
        /// <summary>
        /// Do nothing. This enum is not in use.
        /// </summary>
        None = 0,
        /// <summary>
        /// Downloads and installs.
        /// </summary>
        Installation = 1,
        /// <summary>
        /// Downloads and uninstalls. If the update is already downloaded, it will download it again from Windows Update.
        /// </summary>
        Uninstallation = 2,
        /// <summary>
        /// Detects this update without downloading or installing it. 
        /// Use this enum to determine whether the updates are already on the client machine.
        /// </summary>
        Detection = 3,
        /// <summary>
        /// Allows the user to select whether to accept this update.
        /// </summary>        
        OptionalInstallation = 4,

        // Short names the manager's queries use; same values.
        Install = Installation,
        Uninstall = Uninstallation,
        Remove = Uninstallation,
        Optional = OptionalInstallation
    }
}
