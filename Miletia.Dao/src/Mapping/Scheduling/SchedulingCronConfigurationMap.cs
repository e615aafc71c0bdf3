/*
 * Maps cron schedules to wp_schedule_configuration rows whose ScheduleType is 'CRON', keeping the
 * expression in CronValue.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Mapping.Scheduling
{
	internal sealed class SchedulingCronConfigurationMap : SubclassMap<SchedulingCronConfiguration>
	{
		public SchedulingCronConfigurationMap()
		{
			DiscriminatorValue("CRON");
			Map(x => x.CronExpression).Column("CronValue");
		}
	}
}
