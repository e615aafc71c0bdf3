/*
 * Read-only view over wp_scheduled_task, keyed by TaskPoco_Id, whose configuration is reached
 * through Configuration_Id and fetched only on first access.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Scheduling.ReadOnly;

namespace Miletia.Dao.Mapping.Scheduling.ReadOnly
{
	internal sealed class TaskScheduledParametersViewMap : ClassMap<TaskScheduledParametersViewPoco>
	{
		public TaskScheduledParametersViewMap()
		{
			ReadOnly();
			Table("wp_scheduled_task");
			Id(x => x.TaskPoco_Id);
			References(x => x.Configuration).Column("Configuration_Id").LazyLoad();
		}
	}
}
