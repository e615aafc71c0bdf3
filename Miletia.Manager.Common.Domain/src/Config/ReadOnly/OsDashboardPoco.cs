/*
 * Dashboard row for an enrolled agent holding its OS name.
 */
namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
    public class OsDashboardPoco : AgentEnrolledBasePoco
    {
        public virtual string OSName { get; set; }
    }
}
