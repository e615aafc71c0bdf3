using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;

namespace Miletia.Dao.Mapping.Tasks.ReadOnly
{
    /// <summary>
    /// Read-only view of the commands of a task.
    /// </summary>
    internal sealed class TaskCommandViewMap : ClassMap<TaskCommandViewPoco>
    {
        public TaskCommandViewMap()
        {
            ReadOnly();
            Table("wp_task_command");
            Id(x => x.Id);
            Map(x => x.CommandType);
            SchemaUtils.CustomSerializable(Map(x => x.BinaryCommand));
        }
    }
}
