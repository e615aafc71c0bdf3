namespace Miletia.Manager.Common.Domain.PatchManagement
{
    /// <summary>
    /// Unknown is zero, so an unchecked device reads as Unknown.
    /// </summary>
    public enum UpdatesCheckStatus
    {
        Unknown = 0,
        Failure = 1,
        Success = 2,
        // Names used by callers for the same states.
        Failed = Failure,
        Succeeded = Success
    }
}
