using Quartz;
using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.SchedulingEngine.Jobs
{
    public delegate void Fire(int entityId, EntityType entityType, IJobExecutionContext context);
}
