namespace Miletia.Manager.Common.Domain.Tasks
{
    /// <summary>
    /// Unknown is zero, with results from Success to Error after it.
    /// </summary>
    public enum CommandResponseResultState
    {
        Unknown = 0,
        Success = 1,
        Warning = 2,
        Error = 3,
        // Names used by callers: the same results keep their numbers, the others follow.
        OK = Success,
        Failed = Error,
        Pending = 4,
        Running = 5,
        NoResult = 6
    }
}
