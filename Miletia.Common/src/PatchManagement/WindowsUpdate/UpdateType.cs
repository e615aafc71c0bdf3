using System;

namespace Miletia.Common.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Defines the update type.
    /// </summary>

    [Serializable]
    public enum UpdateType
    {
        /// <summary>
        /// The update is a software update.
        /// </summary>
        Software = 1,
        /// <summary>
        /// The update is a driver update
        /// </summary>
        Driver = 2
    }
}
