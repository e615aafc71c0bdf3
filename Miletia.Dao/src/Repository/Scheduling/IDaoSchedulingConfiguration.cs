using System;
using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.Dao.Repository.Scheduling
{
    /// <summary>
    /// Schedules read by their identifier (the web manager's library).
    /// </summary>
    public interface IDaoSchedulingConfiguration
    {
        SchedulingConfiguration Get(Guid identifier);
    }
}
