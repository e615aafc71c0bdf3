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
        Unenrollable = 4,
        // Names used by callers: the same states under other names keep their stored numbers,
        // other states follow.
        ENROLLED = Enrolled,
        NotEnrolled = Unenrolled,
        WaitingEnrollement = WaitEnrollement,
        WaitingEnrollment = WaitEnrollement,
        PendingUneslistment = WaitUnenrollement,
        Aborted = 5,
        Accepted = 6,
        Dismissed = 7,
        DuplicationInConflict = 8,
        Enroll = Enrolled,
        EnrollmentDone = 11,
        Failure = 12,
        Flushed = 13,
        ManagedNormal = 14,
        NotConfigured = 16,
        UnenrollementInProgress = 18,
        Unknown = 19,
        Valide = 20,
        Wait = WaitEnrollement,
        // The enrolment engine (004) sets an agent "in progress" and enrols it from WaitingEnrollment
        // at the same hello; the licence count (061) and the task queue read it as Waiting.
        // An agent refused for lack of seats is Unenrolled and tried again as New.
        EnrollementInProgress = WaitEnrollement,
        Waiting = WaitEnrollement,
        // A device the user chose to enrol waits for its next hello, as WaitingEnrollment.
        PendingEnrollementByUser = WaitEnrollement,
        New = Unenrolled
    }
}
