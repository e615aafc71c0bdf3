/*
 * Maps interval schedules to wp_schedule_configuration rows whose ScheduleType is 'INTERVAL',
 * keeping the interval in IntervalValue beside its unit.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.Dao.Mapping.Scheduling
{
	internal sealed class SchedulingIntervalConfigurationMap : SubclassMap<SchedulingIntervalConfiguration>
	{
		public SchedulingIntervalConfigurationMap()
		{
			DiscriminatorValue("INTERVAL");
			Map(x => x.Interval).Column("IntervalValue");
			Map(x => x.IntervalUnit);
		}
	}
}
