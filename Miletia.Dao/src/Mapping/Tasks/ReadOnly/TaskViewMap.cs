/*
 * Read-only projection of wp_task, with indexed schedule, hidden and state columns and lazily
 * loaded scheduling, assignment and command views.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Scheduling.ReadOnly;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;

namespace Miletia.Dao.Mapping.Tasks.ReadOnly
{
	internal sealed class TaskViewMap : ClassMap<TaskViewPoco>
	{
		public TaskViewMap()
		{
			ReadOnly();

			Table("wp_task");

			Id(x => x.Id);
			Map(x => x.Acknowledgement).AsBoolean(false);
			Map(x => x.DateScheduled).AsUtcDateTime().Index("task_state_DateScheduled");
			Map(x => x.DateEnd).AsUtcDateTime();
			Map(x => x.DateStop).AsUtcDateTime();
			Map(x => x.Hidden).AsBoolean(false).Index("task_hidden_index");
			Map(x => x.LocalizedName);
			Map(x => x.Name);
			Map(x => x.State).AsEnum<TaskPoco.TaskResponseState>().Index("task_state_index");
			Map(x => x.Remaining);
			Map(x => x.PublisherId);
			Map(x => x.PublisherType);

			HasOne(x => x.Scheduling).LazyLoad();
			// ExtraLazyLoad lets counts and lookups on assignments run as queries without loading
			// every row. The command views, by contrast, load whole on first access.
			HasMany(x => x.TaskAssignedView).KeyColumn("Task_Id").ExtraLazyLoad();
			HasMany(x => x.TaskCommandView).KeyColumn("Task_Id").LazyLoad();
		}
	}
}
