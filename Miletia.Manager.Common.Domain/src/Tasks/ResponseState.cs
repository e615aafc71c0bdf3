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
        // Names used by callers; they follow the stored ones. The manager adapter (Miletia.Dao) stores an
        // agent's answer as CommandResponse / CommandErrorResponse / CommandResponseWarning, which the
        // task engine (Miletia.Manager) reads as Ok / Error / Warning: one state each. The publishers (Miletia.Controllers.Web.Common, Miletia.SchedulingEngine)
        // store a new response as Pending, or NotExecutedYet / Future when due later, and Miletia.Manager hands
        // it to the agent as Started: the stored Published, Scheduled and Taken.
        Canceled = 8,
        CanceledByManager = 9,
        CommandErrorResponse = Error,
        CommandErrorResponseWithReboot = Error,
        CommandResponse = ReturnSuccess,
        CommandResponseWarning = Warning,
        CommandResponseWithReboot = ReturnSuccess,
        Exception = 15,
        FailToWrite = 16,
        Failed = 17,
        Finish = 18,
        Future = Scheduled,
        Interrupted = 20,
        None = 21,
        NotExecutedYet = Scheduled,
        NotProcessed = 23,
        Ok = ReturnSuccess,
        Pending = Published,
        Processing = 26,
        Received = 27,
        ServerError = 28,
        Started = Taken,
        SucceedToWrite = 30,
        // The enlistment manager (Miletia.Manager) closes an answered unenrolment command as Success.
        Success = ReturnSuccess,
        TimedOut = 32,
        Timeout = 33,
        Unknown = 34,
        Updated = 35,
        Waiting = 36,
        Warning = 37
    }
}
