/*
 * Dashboard row for an enrolled agent giving health states for free space, CPU and RAM
 * consumption.
 */
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
    public class DeviceHealthDashboardPoco : AgentEnrolledBasePoco
    {
        public virtual HealthStatus FreeSpace { get; set; }
        public virtual HealthStatus CpuConsumption { get; set; }
        public virtual HealthStatus RamConsumption { get; set; }
    }
}
