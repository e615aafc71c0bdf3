namespace Miletia.Web.Manager.Models.Licenses
{
    /// <summary>
    /// Optional Android filters of the enrollment devices list (bound from the query string).
    /// </summary>
    public class AndroidEnrollmentFilterModel
    {
        public int? AndroidEnterpriseId { get; set; }
        public int? AndroidPolicyId { get; set; }
    }
}
