using System;

namespace Miletia.Common.PatchManagement.WindowsUpdate
{

    /// <summary>
    /// Defines a combination of the results of multiple group and individual update operations.
    /// </summary>
    [Serializable]
    public enum OperationResultCode
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Not Started
        /// </summary>
        NotStarted = 0,

        /// <summary>
        /// In Progress
        /// </summary>
        InProgress = 1,

        /// <summary>
        /// Succeeded
        /// </summary>
        Succeeded = 2,

        /// <summary>
        /// Succeeded With Errors
        /// </summary>
        SucceededWithErrors = 3,

        /// <summary>
        /// Failed
        /// </summary>
        Failed = 4,

        /// <summary>
        /// Aborted
        /// </summary>
        Aborted = 5
    }
}
