using System;

namespace Miletia.Common.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Defines the severity of an update required. Microsoft assigns the MSRC rating. 
    /// </summary>
    [Serializable]
    public enum MSRCSeverity
    {
        /// <summary>
        /// No specific rating has been assigned.
        /// </summary>
        Unspecified = 0,
        /// <summary>
        /// Low
        /// </summary>
        Low = 1,
        /// <summary>
        /// Moderate
        /// </summary>
        Moderate = 2,
        /// <summary>
        /// Important
        /// </summary>
        Important = 3,
        /// <summary>
        /// Critical
        /// </summary>
        Critical = 4
    }
}
