namespace Miletia.Manager.Common.Domain.Config
{
    /// <summary>
    /// The two Wait states lie between Unenrolled and Enrolled.
    /// </summary>
    public enum EnrollementState
    {
        Unenrolled = 0,
        Enrolled = 1,
        WaitUnenrollement = 2,
        WaitEnrollement = 3,
        Unenrollable = 4
    }
}
