/*
 * Maps commands in wp_task_command, each tied to one task and owning the responses that
 * CommandResponseMap links to it through the same task_command_Id column.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Dao.Mapping.Tasks
{
    internal sealed class CommandMap : ClassMap<CommandPoco>
    {
        internal const string suffixe = "task_command";

        public CommandMap()
        {
            Table("wp_task_command");

            this.Id(x => x.Id);

            this.Map(x => x.Guid).CustomType<Utils.StringBackedGuidUserType>().Not.Nullable().Unique();

            Utils.SchemaUtils.CustomSerializable(Map(x => x.BinaryCommand));
            this.Map(x => x.CommandType);

            // The collection is inverse, so only the response side's Command reference sets
            // task_command_Id. Cascade.All saves and deletes responses with their command, and the
            // generated foreign key also deletes them in the database.
            this.HasMany(l => l.Responses).KeyColumn("task_command_Id").ForeignKeyCascadeOnDelete().Cascade.All().LazyLoad().Inverse();

            // The task is fetched together with the command, and Cascade.None means saving a
            // command never saves its task.
            References(x => x.Task).Column("Task_Id").LazyLoad(FluentNHibernate.Mapping.Laziness.False).Cascade.None();
        }
    }
}
