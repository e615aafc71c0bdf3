/*
 * Stores every schedule configuration in the one table wp_schedule_configuration, where the
 * ScheduleType text chooses the subclass: the cron and interval maps claim 'CRON' and 'INTERVAL'.
 * Shared columns hold identifier, enabled flag, UTC start and end dates, timeout, target entity
 * and timezone, plus lazy links to a last entity and a template. A join table lists the granted
 * groups.
 */
using System;
using FluentNHibernate.Mapping;
using NHibernate.Type;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.Dao.Mapping.Scheduling
{
	internal sealed class SchedulingConfigurationMap : ClassMap<SchedulingConfiguration>
	{
		internal const string Suffixe = "schedule_configuration";

		public SchedulingConfigurationMap()
		{
			Table("wp_schedule_configuration");
			Id(x => x.Id);
			DiscriminateSubClassesOnColumn("ScheduleType").Not.Nullable();
			SchemaUtils.CustomGuid(Map(x => x.Identifier));
			Map(x => x.Enabled).Default("1");
			SchemaUtils.CustomDateTime(Map(x => x.StartDate)).CustomType<UtcDateTimeType>();
			SchemaUtils.CustomDateTime(Map(x => x.EndDate)).CustomType<UtcDateTimeType>();
			// The Timeout property lives in column TimeoutValue; the defaults of 0 here and below
			// are column defaults in the generated schema.
			Map(x => x.Timeout).Column("TimeoutValue").Not.Nullable().Default("0");
			Map(x => x.TimeoutUnit).Not.Nullable().Default("0");
			Map(x => x.EntityId).Not.Nullable().Default("0");
			Map(x => x.EntityType).Not.Nullable().Default("0");
			Map(x => x.Timezone);
			References(x => x.LastEntity).LazyLoad().Nullable();
			References(x => x.Template).LazyLoad().Nullable();
			// Join rows pair schedule_configuration_id with group_manual_id; saves cascade to the
			// groups, deletes do not.
			HasManyToMany(x => x.GroupsGranted).Table("wp_schedule_configuration_groups_granted").ParentKeyColumn("schedule_configuration_id").ChildKeyColumn("group_manual_id").Cascade.SaveUpdate();
		}
	}
}
