/*
 * Maps each response row of wp_task_command_response to its command, an optional blocking response
 * and an agent-task assignment. It stores Result as JSON of CommandResponseResult and
 * ResponseValue through the serializable helper.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Dao.Utils;


namespace Miletia.Dao.Mapping.Tasks
{
    internal sealed class CommandResponseMap : ClassMap<CommandResponsePoco>
    {
        internal const string TABLE_NAME = "wp_task_command_response";

        private const string Suffix = "task_command_response";

        public CommandResponseMap()
        {
            Table(TABLE_NAME);

            Id(x => x.Id);

            SchemaUtils.CustomDateTime(Map(x => x.DateStart));
            SchemaUtils.CustomDateTime(Map(x => x.DateStop));
            SchemaUtils.CustomSerializable(Map(x => x.ResponseValue));
            Utils.SchemaUtils.AsJson<CommandResponseResult>(Map(x => x.Result));
            Map(x => x.NotificationResponse);
            Map(x => x.ResponseState);
            Map(x => x.Persisted);
            Map(x => x.Taken);
            Map(x => x.Count);
            Map(x => x.Ack);

            // Cascade.All on this reference and the next two carries save, update and delete from
            // a response on to the referenced rows.
            References(x => x.Command).Column("task_command_Id").Cascade.All();
            References(x => x.BlockingResponse).Column("Blocking_Response_Id").Nullable().Cascade.All();
            // The two columns must stay in the order Agent_Id then Task_Id, because that is the
            // order of TaskAssignedMap's composite key (Agent, then Task).
            References(x => x.TaskAssigned).Columns("Agent_Id", "Task_Id").Cascade.All();
        }
    }
}
