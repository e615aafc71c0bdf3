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
        // An agent in a duplication conflict (Miletia.Manager sets it on hello and on enlistment) cannot be
        // enrolled until the conflict is solved.
        Aborted = Unenrollable,
        // An enrolled device: enrolment (Miletia.Manager) stores Enrolled; conformity (Miletia.Manager.Conformity), the device lists,
        // the licence report and the inventory schedule (Miletia.Dao, Miletia.AndroidDevicesManagement) read it under these names.
        Accepted = Enrolled,
        Dismissed = 7,
        DuplicationInConflict = Unenrollable,
        Enroll = Enrolled,
        EnrollmentDone = Enrolled,
        Failure = 12,
        // A device the user unenrols from Licenses (Miletia.Web.Manager) waits for its unenrolment command, which
        // the task queue (Miletia.Manager) hands to it in this state.
        Flushed = WaitUnenrollement,
        ManagedNormal = Enrolled,
        NotConfigured = 16,
        UnenrollementInProgress = WaitUnenrollement,
        Unknown = 19,
        Valide = Enrolled,
        Wait = WaitEnrollement,
        // The enrolment engine (Miletia.Manager) sets an agent "in progress" and enrols it from WaitingEnrollment
        // at the same hello; the licence count (Miletia.Dao) and the task queue read it as Waiting.
        // An agent refused for lack of seats is Unenrolled and tried again as New.
        EnrollementInProgress = WaitEnrollement,
        Waiting = WaitEnrollement,
        // A device the user chose to enrol waits for its next hello, as WaitingEnrollment.
        PendingEnrollementByUser = WaitEnrollement,
        New = Unenrolled
    }
}
