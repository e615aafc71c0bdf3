/*
 * Maps ScheduledTaskPoco into wp_scheduled_task with a nullable PreviousState and an eagerly
 * loaded schedule configuration.
 */
using System;
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.Dao.Mapping.Scheduling
{
	public class ScheduledTaskMap : SubclassMap<ScheduledTaskPoco>
	{
		internal const string Suffixe = "scheduled_task";

		public ScheduledTaskMap()
		{
			Table("wp_scheduled_task");
			Map(x => x.PreviousState).Nullable();
			// Saving a task also saves or updates its configuration; deleting the task leaves the
			// configuration row in place.
			References(x => x.Configuration).Column("Configuration_Id").Not.LazyLoad().Cascade.SaveUpdate();
		}
	}
}
