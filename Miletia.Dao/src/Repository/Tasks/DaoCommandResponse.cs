using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Dao.Repository.Tasks
{
    /// <summary>
    /// Repository class to handle the responses of the agents to the task commands.
    /// </summary>
    public class DaoCommandResponse : DaoBase<CommandResponsePoco, int>
    {
        /// <summary>
        /// Number of responses of a task per response state.
        /// </summary>
        public class CommandResponseStates
        {
            public IDictionary<ResponseState, int> Counts { get; } = new Dictionary<ResponseState, int>();

            public int Total => Counts.Values.Sum();

            public int Get(ResponseState state) => Counts.TryGetValue(state, out var count) ? count : 0;
        }

        public DaoCommandResponse(DaoTransaction transaction) : base(transaction)
        {
        }

        /// <summary>
        /// The response of the agent to the command with this Guid, or null.
        /// </summary>
        public CommandResponsePoco Get(AgentPoco agent, Guid commandGuid)
        {
            return GetFromWebGuid(commandGuid, agent);
        }

        public CommandResponsePoco GetFromWebGuid(Guid commandGuid, AgentPoco agent)
        {
            CommandResponsePoco response = null;
            CommandPoco command = null;
            TaskAssignedPoco assigned = null;
            return session.QueryOver(() => response)
                .JoinAlias(() => response.Command, () => command)
                .JoinAlias(() => response.TaskAssigned, () => assigned)
                .Where(() => command.Guid == commandGuid)
                .And(() => assigned.Agent == agent)
                .Take(1).SingleOrDefault();
        }

        public IList<CommandResponsePoco> GetAllFromWebGuid(Guid commandGuid)
        {
            CommandResponsePoco response = null;
            CommandPoco command = null;
            return session.QueryOver(() => response)
                .JoinAlias(() => response.Command, () => command)
                .Where(() => command.Guid == commandGuid)
                .List();
        }

        public IList<CommandResponsePoco> GetAllFromAgent(AgentPoco agent, ResponseState state)
        {
            CommandResponsePoco response = null;
            TaskAssignedPoco assigned = null;
            return session.QueryOver(() => response)
                .JoinAlias(() => response.TaskAssigned, () => assigned)
                .Where(() => assigned.Agent == agent)
                .And(() => response.ResponseState == state)
                .List();
        }

        /// <summary>
        /// Responses of the agent not yet handed to it, oldest first.
        /// </summary>
        public IList<CommandResponsePoco> GetAllFromAgentNotTaken(AgentPoco agent)
        {
            CommandResponsePoco response = null;
            TaskAssignedPoco assigned = null;
            return session.QueryOver(() => response)
                .JoinAlias(() => response.TaskAssigned, () => assigned)
                .Where(() => assigned.Agent == agent)
                .And(() => !response.Taken)
                .OrderBy(() => response.Id).Asc
                .List();
        }

        /// <summary>
        /// Responses of the agent not yet handed to it whose command is the unenrolment (unlistment)
        /// command that Licenses publishes.
        /// </summary>
        public IList<CommandResponsePoco> GetAllUnenrollmentCommand(AgentPoco agent)
        {
            return GetAllFromAgentNotTaken(agent)
                .Where(x => x.Command?.CommandType == typeof(Miletia.Common.Commands.Common.UnlistmentCommand).ToString())
                .ToList();
        }

        public IList<CommandResponsePoco> GetAllFromAgentAndTask(TaskAssignedPoco taskAssigned)
        {
            CommandResponsePoco response = null;
            TaskAssignedPoco assigned = null;
            return session.QueryOver(() => response)
                .JoinAlias(() => response.TaskAssigned, () => assigned)
                .Where(() => assigned.Agent == taskAssigned.Agent)
                .And(() => assigned.Task == taskAssigned.Task)
                .OrderBy(() => response.Id).Asc
                .List();
        }

        public IList<CommandResponsePoco> GetAllFromTask(TaskPoco task)
        {
            CommandResponsePoco response = null;
            TaskAssignedPoco assigned = null;
            return session.QueryOver(() => response)
                .JoinAlias(() => response.TaskAssigned, () => assigned)
                .Where(() => assigned.Task == task)
                .List();
        }

        /// <summary>
        /// Number of responses of the task not answered yet (published, taken or scheduled).
        /// </summary>
        public int CountRemainingForTask(TaskPoco task)
        {
            CommandResponsePoco response = null;
            TaskAssignedPoco assigned = null;
            return session.QueryOver(() => response)
                .JoinAlias(() => response.TaskAssigned, () => assigned)
                .Where(() => assigned.Task == task)
                .WhereRestrictionOn(() => response.ResponseState).IsIn(new object[] { ResponseState.Published, ResponseState.Taken, ResponseState.Scheduled })
                .RowCount();
        }

        public CommandResponseStates GetCommandResponseStates(TaskPoco task)
        {
            CommandResponsePoco response = null;
            TaskAssignedPoco assigned = null;
            var rows = session.QueryOver(() => response)
                .JoinAlias(() => response.TaskAssigned, () => assigned)
                .Where(() => assigned.Task == task)
                .SelectList(list => list
                    .SelectGroup(() => response.ResponseState)
                    .SelectCount(() => response.Id))
                .List<object[]>();
            var states = new CommandResponseStates();
            foreach (var row in rows)
            {
                states.Counts[(ResponseState)row[0]] = Convert.ToInt32(row[1]);
            }
            return states;
        }
    }
}
