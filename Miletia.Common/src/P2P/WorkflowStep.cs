namespace Miletia.Common.P2P
{
    /// <summary>
    /// Enumeration of the workflow
    /// </summary>
    public enum WorkflowStep
    {
        /// <summary>
        /// Asking for download
        /// </summary>
        ASK = 0,

        /// <summary>
        /// Identifying the peer
        /// </summary>
        ID = 1,

        /// <summary>
        /// Replying with IP
        /// </summary>
        OK = 2,

        /// <summary>
        /// Downloading the file
        /// </summary>
        DAT = 3
    }
}
