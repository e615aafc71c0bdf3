using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using NHibernate.Transform;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Dao.Grids;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Repository.Tasks
{
    /// <summary>
    /// Repository class to handle the commands of the tasks.
    /// </summary>
    public class DaoCommand : DaoBase<CommandPoco, int>
    {
        public DaoCommand(DaoTransaction transaction) : base(transaction)
        {
        }

        /// <summary>
        /// Returns null when no command has this Guid (the web guid of its binary command).
        /// </summary>
        public CommandPoco Get(Guid guid)
        {
            return session.QueryOver<CommandPoco>().Where(x => x.Guid == guid).Take(1).SingleOrDefault();
        }

        /// <summary>
        /// The commands of a task in their order; the caller reads each BinaryCommand, which may
        /// fail to deserialize.
        /// </summary>
        public IList<CommandPoco> GetAllBinaryCommandsForTask(int taskId)
        {
            return session.QueryOver<CommandPoco>().Where(x => x.Task.Id == taskId).OrderBy(x => x.Id).Asc.List();
        }

        /// <summary>
        /// The command responses of the devices the user may see, narrowed to a group (at any
        /// depth, 0 for unassigned) or to one device, for the commands grid and export.
        /// </summary>
        public IList<CommandModel> GetAllCommands(UserPoco user, GridParameters gridParameters, int? breadcrumbGroup, Guid? breadcrumbDevice, bool excludeAndroidAgents)
        {
            CommandResponseViewPoco entity = null;
            AgentEnrolledNetworkViewPoco agent = null;
            TaskViewPoco task = null;
            TaskCommandViewPoco command = null;
            CommandModel model = null;
            var projector = new ProjectionBuilder(field => QueryUtils.FindProperty<CommandResponseViewPoco>(() => entity, field));
            return QueryUtils.CreateQuery(() => entity)
                .CreateCriteria(() => entity.Agent, () => agent)
                .CreateCriteria(() => entity.Task, () => task)
                .CreateCriteria(() => entity.Command, () => command)
                .ApplyUserScope(() => agent, user)
                .ApplyAndroidRestrictions(() => agent, excludeAndroidAgents)
                .ApplyBreadcrumb(() => agent, breadcrumbGroup, breadcrumbDevice)
                .SetProjection(Projections.ProjectionList()
                    .Add(Projections.Property(() => entity.Id).WithAlias(() => model.Id))
                    .Add(Projections.Property(() => task.DateScheduled).WithAlias(() => model.DateScheduled))
                    .Add(Projections.Property(() => entity.DateStart).WithAlias(() => model.DateStart))
                    .Add(Projections.Property(() => entity.DateStop).WithAlias(() => model.DateStop))
                    .Add(Projections.Property(() => agent.MachineName).WithAlias(() => model.Hostname))
                    .Add(Projections.Property(() => agent.IpAddress).WithAlias(() => model.IpAddress))
                    .Add(Projections.Property(() => agent.AgentIdentifier).WithAlias(() => model.AgentIdentifier))
                    .Add(Projections.Property(() => command.BinaryCommand).WithAlias(() => model.BinaryCommand))
                    .Add(Projections.Property(() => command.CommandType).WithAlias(() => model.CommandType))
                    .Add(Projections.Property(() => entity.ResponseState).WithAlias(() => model.ResponseState))
                    .Add(Projections.Property(() => entity.Result).WithAlias(() => model.Result))
                    .Add(Projections.Property(() => task.Id).WithAlias(() => model.TaskId))
                    .Add(Projections.Property(() => task.Name).WithAlias(() => model.TaskName))
                    .Add(Projections.Property(() => task.LocalizedName).WithAlias(() => model.LocalizedTaskName))
                    .Add(Projections.Property(() => task.State).WithAlias(() => model.TaskState)))
                .SetResultTransformer(Transformers.AliasToBean<CommandModel>())
                .List<CommandResponseViewPoco, CommandModel>(() => entity, session, gridParameters, projector);
        }
    }
}
