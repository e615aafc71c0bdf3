/*
 * Minimal enrolment data for an agent: id, licence kind, removed flag and enrolment state.
 */
namespace Miletia.Manager.Common.Domain.Config
{
    public interface IEnrolledAgentInfo
    {
        int Id { get; set; }
        LicenseType Licence { get; set; }
        bool Removed { get; set; }
        EnrollementState EnrollementState { get; set; }
    }
}
