using System;

namespace Miletia.Common.PatchManagement.WindowsUpdate
{

    /// <summary>
    /// Defines an action on the update.
    /// </summary>    
    [Serializable]
    public enum UpdateOperation
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Install
        /// </summary>
        Installation = 1,
        /// <summary>
        /// Uninstall
        /// </summary>
        Uninstallation = 2,
        Install = Installation
    }
}
