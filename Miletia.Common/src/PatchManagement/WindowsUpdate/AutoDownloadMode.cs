using System;

namespace Miletia.Common.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Defines whether automatically download updates for this configuration
    /// </summary>    
    [Serializable]
    public enum AutoDownloadMode
    {
        /// <summary>
        /// Allow Windows Update system to decide about automatic downloads.
        /// </summary>
        LetWindowsUpdateDecide = 0,
        /// <summary>
        /// Disable automatic downloads.
        /// </summary>
        NeverAutoDownload = 1,
        /// <summary>
        /// Enable automatic downloads.
        /// </summary>
        AlwaysAutoDownload = 2
    }
}
