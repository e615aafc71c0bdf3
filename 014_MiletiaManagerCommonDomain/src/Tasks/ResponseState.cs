namespace Miletia.Manager.Common.Domain.Tasks
{
    public enum ResponseState
    {
        /// <summary>
        /// Error is negative, so it sorts before Published at zero.
        /// </summary>
        Error = -1,
        Published = 0,
        Taken = 1,
        ReturnSuccess = 2,
        ReturnFailed = 3,
        /// <summary>
        /// The Persisted states follow their plain Return states.
        /// </summary>
        ReturnSuccessPersisted = 4,
        ReturnFailedPersisted = 5,
        Scheduled = 6,
        Ignored = 7
    }
}
