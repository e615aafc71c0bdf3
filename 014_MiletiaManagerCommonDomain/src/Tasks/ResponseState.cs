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
        Ignored = 7,
        // Names used by callers; they follow the stored ones.
        Canceled = 8,
        CanceledByManager = 9,
        CommandErrorResponse = 10,
        CommandErrorResponseWithReboot = 11,
        CommandResponse = 12,
        CommandResponseWarning = 13,
        CommandResponseWithReboot = 14,
        Exception = 15,
        FailToWrite = 16,
        Failed = 17,
        Finish = 18,
        Future = 19,
        Interrupted = 20,
        None = 21,
        NotExecutedYet = 22,
        NotProcessed = 23,
        Ok = 24,
        Pending = 25,
        Processing = 26,
        Received = 27,
        ServerError = 28,
        Started = 29,
        SucceedToWrite = 30,
        Success = 31,
        TimedOut = 32,
        Timeout = 33,
        Unknown = 34,
        Updated = 35,
        Waiting = 36,
        Warning = 37
    }
}
