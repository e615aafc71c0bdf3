using System;

namespace Miletia.Common.PatchManagement.WindowsUpdate
{

    /// <summary>
    /// Defines a currently configured update server.
    /// </summary>
    [Serializable]
    public enum ServerSelection
    {
        /// <summary>
        /// The server is unknown. This is the default value.
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Windows Update
        /// </summary>
        Default = 0,

        /// <summary>
        /// An Intranet Microsoft Update server
        /// </summary>
        ManagedServer = 1,

        /// <summary>
        /// Windows Update
        /// </summary>
        WindowsUpdate = 2,

        /// <summary>
        /// A file path or other server
        /// </summary>
        Others = 3
    }
}
