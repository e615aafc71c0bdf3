/*
 * Read-only view over wp_schedule_configuration that exposes only Id, Identifier and a computed
 * ScheduleType.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Scheduling.ReadOnly;

namespace Miletia.Dao.Mapping.Scheduling.ReadOnly
{
	internal sealed class ScheduledConfigurationViewMap : ClassMap<ScheduledConfigurationViewPoco>
	{
		public ScheduledConfigurationViewMap()
		{
			ReadOnly();
			Table("wp_schedule_configuration");
			Id(x => x.Id);
			Map(x => x.Identifier);
			// The CASE turns the stored discriminator text into a number before the enum
			// conversion: 'INTERVAL' reads as 2, 'CRON' as 1, anything else as 0.
			SchemaUtils.AsEnum<ScheduleType>(Map(x => x.ScheduleType).Formula("CASE ScheduleType WHEN 'INTERVAL' THEN 2 WHEN 'CRON' THEN 1 ELSE 0 END"));
		}
	}
}
