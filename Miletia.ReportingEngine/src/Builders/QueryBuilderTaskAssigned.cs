/*
 * Builds report columns for task-to-agent assignment rows. It nests agent and task builders, whose
 * own columns appear under the Agent and Task properties. GetProperty supplies per-task counts of
 * machines, running, ended and failed assignments as SQL that counts wp_task_assigned rows for a
 * task id. On MySQL that SQL is inlined as a subquery; on other dialects it is wrapped in a named
 * SQL function. AddJoinAlias left-joins the agent or task entity on request, and GetFilter turns
 * the Error property into a restriction on the Error flag.
 */
namespace Miletia.ReportingEngine.Builders
{
    using System.Linq.Expressions;
    using global::Miletia.Dao.Dialect;
    using global::Miletia.Manager.Common.Domain.Common;
    using global::Miletia.Manager.Common.Domain.Config;
    using global::Miletia.Manager.Common.Domain.Tasks;
    using global::Miletia.ReportingEngine.Query;
    using global::Miletia.ReportingEngine.Query.Filters;
    using NHibernate;
    using NHibernate.Criterion;

    public class QueryBuilderTaskAssigned : QueryBuilder<TaskAssignedPoco>
    {
        /// <summary>
        /// {0} receives the task id placeholder in each of these four statements.
        /// </summary>
        const string FailedTasksQuantity = @"SELECT count(*) FROM wp_task_assigned task_assigned WHERE task_assigned.Error = 1 AND task_assigned.Task_Id = {0}";
        /// <summary>
        /// "Ended" means neither running nor waiting.
        /// </summary>
        const string EndedTasksQuantity = @"SELECT count(*) FROM wp_task_assigned task_assigned WHERE task_assigned.Running = 0 AND task_assigned.Waiting = 0 AND task_assigned.Task_Id = {0}";
        const string RunningTasksQuantity = @"SELECT count(*) FROM wp_task_assigned task_assigned WHERE task_assigned.Running = 1 AND task_assigned.Task_Id = {0}";
        /// <summary>
        /// Counts only rows with a non-null Agent_Id.
        /// </summary>
        const string MachineQuantity = "SELECT count(task_assigned.Agent_Id) FROM wp_task_assigned task_assigned WHERE task_assigned.Task_Id = {0}";

        public QueryBuilderTaskAssigned(ISession session) : base(session, null, 0)
        {
        }

        /// <summary>
        /// Same as the session-only constructor, but passes the reporting query to the base.
        /// </summary>
        public QueryBuilderTaskAssigned(ISession session, ReportingQuery query) : base(session, query, 0)
        {
        }

        protected override void InitializeSubBuilders()
        {
            // Keys must equal the member names registered below ("Agent", "Task") for the base
            // class to nest these builders' columns.
            SubBuilders.Add("Agent", new QueryBuilderAgent(Session));
            SubBuilders.Add("Task", new QueryBuilderTask(Session));
        }

        protected override void InitializeProperties()
        {
            // All five use typeof(string), so none is flagged as a date or interval filter.
            devicesListProperties.Add(() => rootPoco.Agent, new Property(typeof(string), true, "QueryTaskAssigned_Agent"));
            devicesListProperties.Add(() => rootPoco.Error, new Property(typeof(string), true, "QueryTaskAssigned_Error"));
            devicesListProperties.Add(() => rootPoco.Running, new Property(typeof(string), true, "QueryTaskAssigned_Running"));
            devicesListProperties.Add(() => rootPoco.Task, new Property(typeof(string), true, "QueryTaskAssigned_Task"));
            devicesListProperties.Add(() => rootPoco.Waiting, new Property(typeof(string), true, "QueryTaskAssigned_Waiting"));
        }

        protected override IProjection GetProperty<T>(string projection)
        {
            IProjection projectionService = null;
            // "MachineCount" and "Ended" have no registered Property. "Agent", "Task", "Waiting"
            // and unknown names return null.
            switch (projection)
            {
                case "MachineCount":
                    projectionService = GetMachineCountProjection<T>();
                    break;
                case "Running":
                    projectionService = GetRunningProjection<T>();
                    break;
                case "Ended":
                    projectionService = GetEndedProjection<T>();
                    break;
                case "Error":
                    projectionService = GetErrorProjection<T>();
                    break;
            }
            return projectionService;
        }

        private IProjection GetMachineCountProjection<T>()
        {
            // The null local only names the alias; the argument reads Id through the "task" alias
            // that JoinTask creates.
            TaskPoco task = null;
            IProjection[] arguments = new IProjection[1]
            {
                Projections.Property(() => task.Id)
            };

            //Proper SQL function for each supported database
            string functionName =
                DialectExtensions.IsMySqlDialect ? "(" + string.Format(MachineQuantity, "?1") + ")" : CreateSqlFunction("MachineQuantity", typeof(int), string.Format(MachineQuantity, "@TaskId"), "@TaskId varchar(max)");

            return CreateSqlFunction(functionName, typeof(int), arguments);
        }

        private IProjection GetErrorProjection<T>()
        {
            TaskPoco task = null;
            IProjection[] arguments = new IProjection[1]
            {
                Projections.Property(() => task.Id)
            };
            //Proper SQL function for each supported database
            string functionName =
                DialectExtensions.IsMySqlDialect ? "(" + string.Format(FailedTasksQuantity, "?1") + ")" : CreateSqlFunction("FailedTasksQuantity", typeof(int), string.Format(FailedTasksQuantity, "@TaskId"), "@TaskId varchar(max)");

            return CreateSqlFunction(functionName, typeof(int), arguments);
        }

        private IProjection GetEndedProjection<T>()
        {
            TaskPoco task = null;
            IProjection[] arguments = new IProjection[1]
            {
                Projections.Property(() => task.Id)
            };
            //Proper SQL function for each supported database
            string functionName =
                DialectExtensions.IsMySqlDialect ? "(" + string.Format(EndedTasksQuantity, "?1") + ")" : CreateSqlFunction("EndedTasksQuantity", typeof(int), string.Format(EndedTasksQuantity, "@TaskId"), "@TaskId varchar(max)");

            return CreateSqlFunction(functionName, typeof(int), arguments);
        }

        private IProjection GetRunningProjection<T>()
        {
            TaskPoco task = null;
            IProjection[] arguments = new IProjection[1]
            {
                Projections.Property(() => task.Id)
            };
            //Proper SQL function for each supported database
            string functionName =
                DialectExtensions.IsMySqlDialect ? "(" + string.Format(RunningTasksQuantity, "?1") + ")" : CreateSqlFunction("RunningTasksQuantity", typeof(int), string.Format(RunningTasksQuantity, "@TaskId"), "@TaskId varchar(max)");

            return CreateSqlFunction(functionName, typeof(int), arguments);
        }

        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
            // Alias names match the sub-builder keys; any other alias adds no join.
            switch (alias)
            {
                case "Agent":
                    JoinAgent(query);
                    break;
                case "Task":
                    JoinTask(query);
                    break;
            }
        }

        private void JoinAgent<T>(IQueryOver<T, T> query) where T : Entity
        {
            TaskAssignedPoco taskAssigned = null;
            AgentPoco agent = null;

            // Rooted at TaskAssignedPoco the join starts from rootPoco; otherwise from the
            // taskAssigned alias. A left outer join keeps assignments that have no agent.
            if (typeof(T) == typeof(TaskAssignedPoco))
                query.JoinAlias(() => rootPoco.Agent, () => agent, NHibernate.SqlCommand.JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => taskAssigned.Agent, () => agent, NHibernate.SqlCommand.JoinType.LeftOuterJoin);
        }

        private void JoinTask<T>(IQueryOver<T, T> query) where T : Entity
        {
            TaskAssignedPoco taskAssigned = null;
            TaskPoco task = null;

            // Same choice as for the agent join, and also a left outer join.
            if (typeof(T) == typeof(TaskAssignedPoco))
                query.JoinAlias(() => rootPoco.Task, () => task, NHibernate.SqlCommand.JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => taskAssigned.Task, () => task, NHibernate.SqlCommand.JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// Only "Error" gives a restriction, matching rows whose Error flag is true; the value
        /// argument is not used, and other names return null.
        /// </summary>
        protected override ICriterion GetFilter<T>(string property, object value)
        {
            ICriterion filter = null;
            if (property == "Error")
                filter = Restrictions.Where<TaskAssignedPoco>(c => c.Error);
            return filter;
        }
    }
}
