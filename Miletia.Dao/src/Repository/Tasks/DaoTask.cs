using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NHibernate.Criterion;
using NHibernate.Transform;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao.Grids;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Repository.Tasks
{
    /// <summary>
    /// Repository class to handle the tasks.
    /// </summary>
    public class DaoTask : DaoBase<TaskPoco, int>
    {
        public DaoTask(DaoTransaction transaction) : base(transaction)
        {
        }

        public DaoTask(DaoTransaction transaction, ILogger logger) : base(transaction, logger)
        {
        }

        /// <summary>
        /// The machine name of the only agent the task targets, or null when it targets none or
        /// several.
        /// </summary>
        public string GetDeviceName(int taskId)
        {
            TaskAssignedPoco assigned = null;
            AgentPoco agent = null;
            var names = session.QueryOver(() => assigned)
                .JoinAlias(() => assigned.Agent, () => agent)
                .Where(() => assigned.Task.Id == taskId)
                .Select(Projections.Property(() => agent.MachineName))
                .Take(2)
                .List<string>();
            return names.Count == 1 ? names[0] : null;
        }

        /// <summary>
        /// Tasks with a stop date that are still running or waiting to run.
        /// </summary>
        public IList<TaskPoco> GetTasksToSetAsObsolete()
        {
            return session.QueryOver<TaskPoco>()
                .Where(x => !x.Removed && x.DateStop > DateTime.MinValue)
                .WhereRestrictionOn(x => x.State).IsIn(new object[] { TaskPoco.TaskResponseState.Published, TaskPoco.TaskResponseState.Processing, TaskPoco.TaskResponseState.Pending })
                .List();
        }

        /// <summary>
        /// Tasks waiting for their scheduled date.
        /// </summary>
        public IList<TaskPoco> GetTasksToSetAsPublished()
        {
            return GetAllScheduled();
        }

        public IList<TaskPoco> GetAllScheduled()
        {
            return session.QueryOver<TaskPoco>()
                .Where(x => !x.Removed && x.State == TaskPoco.TaskResponseState.Scheduled)
                .OrderBy(x => x.DateScheduled).Asc
                .List();
        }

        public IList<TaskPoco> GetAllNotScheduled()
        {
            return session.QueryOver<TaskPoco>()
                .Where(x => !x.Removed && x.State != TaskPoco.TaskResponseState.Scheduled)
                .OrderBy(x => x.DateScheduled).Desc
                .List();
        }

        /// <summary>
        /// Visible tasks created for an agent unenrollment.
        /// </summary>
        public IList<TaskPoco> GetAllUnlistmentTaskNotHidden()
        {
            return session.QueryOver<TaskPoco>()
                .Where(x => !x.Hidden)
                .And(Restrictions.Disjunction()
                    .Add(Restrictions.On<TaskPoco>(x => x.Name).IsLike("Unlistment", MatchMode.Anywhere))
                    .Add(Restrictions.On<TaskPoco>(x => x.LocalizedName).IsLike("Unlistment", MatchMode.Anywhere)))
                .List();
        }

        public IList<int> GetObsoleteTaskIdsOlderThan(DateTime date)
        {
            return GetTaskIdsOlderThan(date, TaskPoco.TaskResponseState.Obsolete);
        }

        public IList<int> GetStoppedTaskIdsOlderThan(DateTime date)
        {
            return GetTaskIdsOlderThan(date, TaskPoco.TaskResponseState.Stopped);
        }

        private IList<int> GetTaskIdsOlderThan(DateTime date, TaskPoco.TaskResponseState state)
        {
            return session.QueryOver<TaskPoco>()
                .Where(x => x.State == state && x.DateEnd < date)
                .Select(x => x.Id)
                .List<int>();
        }

        public IList<int> GetTaskIdsOlderThan(DateTime date, Expression<Func<TaskPoco, bool>> criteria)
        {
            return session.QueryOver<TaskPoco>()
                .Where(criteria)
                .And(x => x.DateEnd < date)
                .Select(x => x.Id)
                .List<int>();
        }

        /// <summary>
        /// One grid page of the tasks targeting devices the user may see; light mode leaves the
        /// hidden tasks out.
        /// </summary>
        public IList<TaskModel> GetAllTasks(bool lightMode, UserPoco user, GridParameters gridParameters, out int totalRows,
            int? breadcrumbGroup = null, Guid? breadcrumbDevice = null, bool types = false)
        {
            TaskViewPoco entity = null;
            var query = TaskModelQuery(() => entity, user, breadcrumbGroup, breadcrumbDevice, types);
            if (lightMode)
            {
                query.Add(Restrictions.Eq(Projections.Property(() => entity.Hidden), false));
            }
            var projector = new ProjectionBuilder(field => QueryUtils.FindProperty<TaskViewPoco>(() => entity, field));
            return query.List<TaskViewPoco, TaskModel>(() => entity, session, out totalRows, gridParameters, projector);
        }

        public IList<TaskModel> GetAllTasks(bool lightMode, UserPoco user, GridParameters gridParameters, int? breadcrumbGroup, Guid? breadcrumbDevice, bool types)
        {
            return GetAllTasks(lightMode, user, gridParameters, out _, breadcrumbGroup, breadcrumbDevice, types);
        }

        /// <summary>
        /// The tasks scheduled between the two dates (open bounds when null) on the devices the
        /// user may see, for the tasks report.
        /// </summary>
        public IList<TaskModel> GetTasks(UserPoco user, DateTime? start, DateTime? end, int? groupId, Guid? agentIdentifier, bool excludeAndroidAgents)
        {
            TaskViewPoco entity = null;
            var query = TaskModelQuery(() => entity, user, groupId, agentIdentifier, excludeAndroidAgents);
            if (start.HasValue)
            {
                query.Add(Restrictions.Ge(Projections.Property(() => entity.DateScheduled), start.Value));
            }
            if (end.HasValue)
            {
                query.Add(Restrictions.Le(Projections.Property(() => entity.DateScheduled), end.Value));
            }
            return query.AddOrder(Order.Desc(Projections.Property(() => entity.DateScheduled)))
                .GetExecutableCriteria(session).List<TaskModel>();
        }

        /// <summary>
        /// Number of tasks per scheduled day (midnight) and state between the two dates, on the
        /// devices the user may see.
        /// </summary>
        public IList<TaskDetails> GetTasksHistoryForDashboard(UserPoco user, int? groupId, Guid? agentIdentifier, DateTime start, DateTime end)
        {
            TaskViewPoco entity = null;
            var rows = QueryUtils.CreateQuery(() => entity)
                .Add(Subqueries.PropertyIn(nameof(TaskViewPoco.Id), ScopedTaskIds(user, groupId, agentIdentifier, false)))
                .Add(Restrictions.Between(Projections.Property(() => entity.DateScheduled), start, end))
                .SetProjection(Projections.ProjectionList()
                    .Add(Projections.Property(() => entity.DateScheduled))
                    .Add(Projections.Property(() => entity.State)))
                .GetExecutableCriteria(session).List<object[]>();
            return rows
                .GroupBy(x => new { Date = ((DateTime)x[0]).Date, State = (TaskPoco.TaskResponseState)x[1] })
                .Select(x => new TaskDetails { ScheduledDate = x.Key.Date, Status = x.Key.State, Count = x.Count() })
                .ToList();
        }

        /// <summary>
        /// Tasks of the scope projected on TaskModel, with the device counters of their
        /// assignments.
        /// </summary>
        private DetachedCriteria TaskModelQuery(Expression<Func<TaskViewPoco>> alias, UserPoco user, int? breadcrumbGroup, Guid? breadcrumbDevice, bool excludeAndroidAgents)
        {
            TaskViewPoco entity = null;
            TaskModel model = null;
            return QueryUtils.CreateQuery(alias)
                .Add(Subqueries.PropertyIn(nameof(TaskViewPoco.Id), ScopedTaskIds(user, breadcrumbGroup, breadcrumbDevice, excludeAndroidAgents)))
                .SetProjection(Projections.ProjectionList()
                    .Add(Projections.Property(() => entity.Id).WithAlias(() => model.Id))
                    .Add(Projections.Property(() => entity.Name).WithAlias(() => model.Name))
                    .Add(Projections.Property(() => entity.LocalizedName).WithAlias(() => model.LocalizedName))
                    .Add(Projections.Property(() => entity.Acknowledgement).WithAlias(() => model.Acknowledgement))
                    .Add(Projections.Property(() => entity.DateScheduled).WithAlias(() => model.DateScheduled))
                    .Add(Projections.Property(() => entity.DateEnd).WithAlias(() => model.DateEnd))
                    .Add(Projections.Property(() => entity.DateStop).WithAlias(() => model.DateStop))
                    .Add(Projections.Property(() => entity.Hidden).WithAlias(() => model.Hidden))
                    .Add(Projections.Property(() => entity.State).WithAlias(() => model.State))
                    .Add(Projections.Property(() => entity.PublisherId).WithAlias(() => model.PublisherId))
                    .Add(AssignedCount("devices_count", "1 = 1").WithAlias(() => model.DevicesCount))
                    .Add(AssignedCount("devices_waiting", "ta_.Waiting = 1").WithAlias(() => model.DevicesWaiting))
                    .Add(AssignedCount("devices_running", "ta_.Running = 1").WithAlias(() => model.DevicesRunning))
                    .Add(AssignedCount("devices_error", "ta_.Error = 1").WithAlias(() => model.DevicesError))
                    .Add(AssignedCount("devices_ended", "ta_.Waiting = 0 AND ta_.Running = 0").WithAlias(() => model.DevicesEnded)))
                .SetResultTransformer(Transformers.AliasToBean<TaskModel>());
        }

        /// <summary>
        /// Number of assignments of the task row matching the condition on the assignment (ta_).
        /// </summary>
        private static IProjection AssignedCount(string name, string condition)
        {
            return Projections.SqlProjection(
                "(SELECT COUNT(*) FROM wp_task_assigned ta_ WHERE ta_.Task_Id = {alias}.Id AND " + condition + ") AS " + name,
                new[] { name },
                new NHibernate.Type.IType[] { NHibernate.NHibernateUtil.Int32 });
        }

        /// <summary>
        /// Ids of the tasks assigned to at least one device the user may see, narrowed to a group
        /// (at any depth, 0 for unassigned) or to one device.
        /// </summary>
        private static DetachedCriteria ScopedTaskIds(UserPoco user, int? breadcrumbGroup, Guid? breadcrumbDevice, bool excludeAndroidAgents)
        {
            TaskAssignedViewPoco assigned = null;
            AgentEnrolledViewPoco agent = null;
            return QueryUtils.CreateSubQuery(() => assigned)
                .CreateCriteria(() => assigned.Agent, () => agent)
                .ApplyUserScope(() => agent, user)
                .ApplyAndroidRestrictions(() => agent, excludeAndroidAgents)
                .ApplyBreadcrumb(() => agent, breadcrumbGroup, breadcrumbDevice)
                .SetProjection(Projections.Property(() => assigned.Task_Id));
        }

        /// <summary>
        /// Remote control sessions (tasks carrying a VNC proxy command), one row per device:
        /// scheduled date, end date, publishing user, IP address, host name, group name, group
        /// path and task state. A user limits the rows to the tasks that user published; group 0
        /// is the unassigned devices; a device identifier wins over the group.
        /// </summary>
        public IList<object> GetRemoteControl(UserPoco user, DateTime? start, DateTime? end, int? groupId, Guid agentIdentifier, bool excludeAndroidAgents)
        {
            string commandType = typeof(Miletia.Common.Commands.GeneralConfiguration.VncProxyCommand).ToString();
            var query = session.Query<TaskAssignedPoco>()
                .Where(x => !x.Agent.Removed && x.Task.Commands.Any(c => c.CommandType == commandType));
            if (user != null)
            {
                query = query.Where(x => x.Task.PublisherType == PublisherType.User && x.Task.PublisherId == user.Id);
            }
            if (start.HasValue)
            {
                query = query.Where(x => x.Task.DateScheduled >= start.Value);
            }
            if (end.HasValue)
            {
                query = query.Where(x => x.Task.DateScheduled <= end.Value);
            }
            if (excludeAndroidAgents)
            {
                query = query.Where(x => x.Agent.OSFamily != OSFamily.Android);
            }
            if (agentIdentifier != Guid.Empty)
            {
                query = query.Where(x => x.Agent.AgentIdentifier == agentIdentifier);
            }
            else if (groupId == 0)
            {
                query = query.Where(x => x.Agent.Group == null);
            }
            else if (groupId.HasValue)
            {
                query = query.Where(x => x.Agent.Group.Id == groupId.Value);
            }

            var users = new Dictionary<int, string>();
            return query.OrderByDescending(x => x.Task.DateScheduled).ToList().Select(x =>
            {
                if (!users.TryGetValue(x.Task.PublisherId, out string login))
                {
                    login = x.Task.PublisherType == PublisherType.User ? session.Get<UserPoco>(x.Task.PublisherId)?.Login : null;
                    users[x.Task.PublisherId] = login;
                }

                var path = new List<string>();
                for (var group = x.Agent.Group; group != null; group = group.Parent)
                {
                    path.Insert(0, group.Name);
                }

                return (object)new object[]
                {
                    DateTime.SpecifyKind(x.Task.DateScheduled, DateTimeKind.Utc),
                    DateTime.SpecifyKind(x.Task.DateStop, DateTimeKind.Utc),
                    login,
                    x.Agent.IpAddress,
                    x.Agent.MachineName,
                    x.Agent.Group?.Name,
                    string.Join(" > ", path),
                    x.Task.State.StoredName()
                };
            }).ToList();
        }

        public void DeleteWithChilds(TaskPoco task, DaoTransaction daoTransaction)
        {
            DeleteTask(task.Id, out _, out _);
            daoTransaction.Session.Evict(task);
        }

        /// <summary>
        /// Deletes the task with its assignments, commands and responses; agent files keep their
        /// content but lose the link to the deleted responses.
        /// </summary>
        public void DeleteTask(int taskId, out int fileEntriesUpdated, out int commandEntriesDeleted)
        {
            fileEntriesUpdated = session.CreateSQLQuery("UPDATE wp_file_agent SET Response_Id = NULL WHERE Response_Id IN (SELECT Id FROM wp_task_command_response WHERE Task_Id = :taskId)")
                .SetParameter("taskId", taskId).ExecuteUpdate();
            session.CreateSQLQuery("DELETE FROM wp_task_command_response WHERE Task_Id = :taskId").SetParameter("taskId", taskId).ExecuteUpdate();
            commandEntriesDeleted = session.CreateSQLQuery("DELETE FROM wp_task_command WHERE Task_Id = :taskId").SetParameter("taskId", taskId).ExecuteUpdate();
            session.CreateSQLQuery("DELETE FROM wp_task_assigned WHERE Task_Id = :taskId").SetParameter("taskId", taskId).ExecuteUpdate();
            session.CreateSQLQuery("DELETE FROM wp_task WHERE Id = :taskId").SetParameter("taskId", taskId).ExecuteUpdate();
            logger.Debug("Task {0} deleted with {1} commands.", taskId, commandEntriesDeleted);
        }
    }
}
