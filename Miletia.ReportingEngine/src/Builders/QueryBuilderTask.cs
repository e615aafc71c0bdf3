/*
 * Builds QueryOver projections for report columns about tasks. GetProperty maps a column name to a
 * projection. Most columns are a plain task property, read from the root alias when the query is
 * over TaskPoco and from an alias named task otherwise, so an enclosing query over another entity
 * must already have joined its task under that name. Three names are computed: IsFinished by a
 * correlated count of assignments still running or waiting, Recurrent by a SQL count over the
 * recurrence table, and "*" by a projection list with a per-task command count that also sets the
 * builder's Transformer.
 */
using Miletia.ReportingEngine.Query;
using Miletia.Manager.Common.Domain.Tasks;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Miletia.Dao.Dialect;
using System.Runtime.CompilerServices;

namespace Miletia.ReportingEngine.Builders
{
    /// <summary>
    /// Defines the <see cref="QueryBuilderTask" />
    /// </summary>
    public class QueryBuilderTask : QueryBuilder<TaskPoco>
    {
        private const string TaskRecurrentQuantity = "SELECT count(task_recurrent.TaskPoco_id) FROM wp_task_recurrent task_recurrent inner join wp_task task on task_recurrent.TaskPoco_id = task.Id WHERE task_recurrent.TaskPoco_id = {0}";

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryBuilderTask"/> class.
        /// </summary>
        /// <param name="session">The session<see cref="ISession"/></param>
        public QueryBuilderTask(ISession session)
            : base(session)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryBuilderTask"/> class.
        /// </summary>
        /// <param name="session">The session<see cref="ISession"/></param>
        /// <param name="query">The query<see cref="ReportingQuery"/></param>
        public QueryBuilderTask(ISession session, ReportingQuery query)
            : base(session, query)
        { }

        /// <summary>
        /// Defines the <see cref="SubBuilders" />
        /// </summary>
        protected override void InitializeSubBuilders()
        {}

        /// <summary>
        /// Defines the <see cref="DevicesListProperties" />
        /// </summary>
        protected override void InitializeProperties()
        {
            // Every column is registered with type string, including the date and flag fields.
            // Recurrent and IsFinished have cases in GetProperty but no registered column.
            devicesListProperties.Add(() => rootPoco.Acknowledgement, new Property(typeof(string), true, "QueryTask_Acknowledgement"));
            devicesListProperties.Add(() => rootPoco.DateEnd, new Property(typeof(string), true, "QueryTask_DateEnd"));
            devicesListProperties.Add(() => rootPoco.DateScheduled, new Property(typeof(string), true, "QueryTask_DateScheduled"));
            devicesListProperties.Add(() => rootPoco.DateStop, new Property(typeof(string), true, "QueryTask_DateStop"));
            devicesListProperties.Add(() => rootPoco.Hidden, new Property(typeof(string), true, "QueryTask_Hidden"));
            devicesListProperties.Add(() => rootPoco.Name, new Property(typeof(string), true, "QueryTask_Name"));
            devicesListProperties.Add(() => rootPoco.Remaining, new Property(typeof(string), true, "QueryTask_Remaining"));
            devicesListProperties.Add(() => rootPoco.Removed, new Property(typeof(string), true, "QueryTask_Removed"));
            devicesListProperties.Add(() => rootPoco.State, new Property(typeof(string), true, "QueryTask_State"));
        }

        /// <summary>
        /// The GetProperty.
        /// </summary>
        /// <param name="property">The property<see cref="string"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection expression = null;

            // A name with no case returns null to the caller.
            switch (property)
            {
                case "*":
                    expression = GetTaskDataProjection<T>();
                    break;
                case "Hidden":
                    expression = GetHiddenProjection<T>();
                    break;
                case "Id":
                    expression = GetIdProjection<T>();
                    break;
                case "Removed":
                    expression = GetRemovedProjection<T>();
                    break;
                case "Acknowledgement":
                    expression = GetAcknowledgementProjection<T>();
                    break;
                case "DateScheduled":
                    expression = GetDateScheduledProjection<T>();
                    break;
                case "DateStop":
                    expression = GetDateStopProjection<T>();
                    break;
                case "DateEnd":
                    expression = GetDateEndProjection<T>();
                    break;
                case "Name":
                    expression = GetNameProjection<T>();
                    break;
                case "Remaining":
                    expression = GetRemainingProjection<T>();
                    break;
                case "State":
                    expression = GetStateProjection<T>();
                    break;
                case "Recurrent":
                    expression = GetRecurrentProjection<T>();
                    break;
                case "IsFinished":
                    expression = GetIsFinishedProjection<T>();
                    break;
            }

            return expression;
        }

        /// <summary>
        /// The GetIsFinishedProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetIsFinishedProjection<T>()
        {
            // task and taskAssigned are alias handles only. Their null values are never
            // dereferenced, and the variable names are the alias names in the SQL, so renaming one
            // changes which alias the subquery refers to.
            TaskPoco task = null;
            TaskAssignedPoco taskAssigned = null;

            // Counts the task's assignments that are running or waiting. Because the filter
            // applies after the left outer join, a task with no assignments has no remaining rows
            // and counts 0.
            var subquery = QueryOver.Of<TaskPoco>()
                .Select(
                    Projections.Count(Projections.Property<TaskPoco>(t => t.AssignedAgents))
                )
                .JoinAlias(t => t.AssignedAgents, () => taskAssigned, JoinType.LeftOuterJoin)
                .And(t => taskAssigned.Running || taskAssigned.Waiting);

            // Correlates the subquery with the outer row, through the root alias on a task query
            // and through the task alias otherwise. Where adds to the same subquery object, so its
            // result need not be reassigned.
            if (typeof(T) == typeof(TaskPoco))
            {
                subquery.Where(t => t.Id == rootPoco.Id);
            }
            else
            {
                subquery.Where(t => t.Id == task.Id);
            }

            // Yields true when no assignment is still active and false otherwise. For example, 3
            // assignments with one running give a count of 1 and so false, while all finished give
            // 0 and so true.
            return Projections.Conditional(
                Restrictions.Eq(
                    Projections.SubQuery<TaskPoco>(subquery),
                    0
                ),
                Projections.Constant(true),
                Projections.Constant(false)
            );
        }

        /// <summary>
        /// The GetIdProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetIdProjection<T>()
        {
            TaskPoco task = null;

            // Uses the same root-or-task alias choice as every single-property projection below;
            // on a non-task query the task alias has to exist already.
            if (typeof(T) == typeof(TaskPoco))
            {
                return Projections.Property<T>(x => rootPoco.Id);
            }

            return Projections.Property<T>(x => task.Id);
        }

        /// <summary>
        /// The GetDateEndProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetDateEndProjection<T>()
        {
            TaskPoco task = null;

            if (typeof(T) == typeof(TaskPoco))
            {
                return Projections.Property<T>(x => rootPoco.DateEnd);
            }

            return Projections.Property<T>(x => task.DateEnd);
        }

        /// <summary>
        /// The GetRecurrentProjection.
        /// </summary>
        /// <param name="T1">The T1<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetRecurrentProjection<T1>()
        {
            // Like the other projections, this uses the root alias when TaskPoco is the root,
            // otherwise the nested task alias.
            TaskPoco task = null;

            // Builds a one-element array holding the chosen task id, which fills the single
            // placeholder of TaskRecurrentQuantity.
            var arguments = new IProjection[] { typeof(T1) == typeof(TaskPoco) ? Projections.Property<T1>(x => rootPoco.Id) : Projections.Property<T1>(x => task.Id) };

            var sqlFunction = "";

            // MySQL inlines the SQL in brackets, for example "(SELECT
            // count(task_recurrent.TaskPoco_id) ... = ?1)". Other dialects pass the text, with
            // @TaskId declared as varchar(max), to CreateSqlFunction under the name
            // "TaskRecurrentQuantity" and use the string it returns.
            if (DialectExtensions.IsMySqlDialect)
            {
                sqlFunction = $"({string.Format(TaskRecurrentQuantity, "?1")})";
            }
            else
            {
                sqlFunction = CreateSqlFunction("TaskRecurrentQuantity", typeof(int), string.Format(TaskRecurrentQuantity, "@TaskId"), "@TaskId varchar(max)");
            }

            // Returns an int-typed projection, so Recurrent is a count rather than a flag; 0 means
            // the task has no recurrence rows.
            return CreateSqlFunction(sqlFunction, typeof(int), arguments);
        }

        /// <summary>
        /// The GetStateProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetStateProjection<T>()
        {
            TaskPoco task = null;

            if (typeof(T) == typeof(TaskPoco))
            {
                return Projections.Property<T>(x => rootPoco.State);
            }

            return Projections.Property<T>(x => task.State);
        }

        /// <summary>
        /// The GetRemainingProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetRemainingProjection<T>()
        {
            TaskPoco task = null;

            if (typeof(T) == typeof(TaskPoco))
            {
                return Projections.Property<T>(x => rootPoco.Remaining);
            }

            return Projections.Property<T>(x => task.Remaining);
        }

        /// <summary>
        /// The GetNameProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetNameProjection<T>()
        {
            TaskPoco task = null;

            if (typeof(T) == typeof(TaskPoco))
            {
                return Projections.Property<T>(x => rootPoco.Name);
            }

            return Projections.Property<T>(x => task.Name);
        }

        /// <summary>
        /// The GetDateStopProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetDateStopProjection<T>()
        {
            TaskPoco task = null;

            if (typeof(T) == typeof(TaskPoco))
            {
                return Projections.Property<T>(x => rootPoco.DateStop);
            }

            return Projections.Property<T>(x => task.DateStop);
        }

        /// <summary>
        /// The GetDateScheduledProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetDateScheduledProjection<T>()
        {
            TaskPoco task = null;

            if (typeof(T) == typeof(TaskPoco))
            {
                return Projections.Property<T>(x => rootPoco.DateScheduled);
            }

            return Projections.Property<T>(x => task.DateScheduled);
        }

        /// <summary>
        /// The GetAcknowledgementProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetAcknowledgementProjection<T>()
        {
            TaskPoco task = null;

            if (typeof(T) == typeof(TaskPoco))
            {
                return Projections.Property<T>(x => rootPoco.Acknowledgement);
            }

            return Projections.Property<T>(x => task.Acknowledgement);
        }

        /// <summary>
        /// The GetTaskDataProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetTaskDataProjection<T>()
        {
            // Both locals are alias handles: command names the joined Commands rows inside the
            // subquery, and task names the outer row it correlates with.
            TaskPoco task = null;
            CommandPoco command = null;
            
            // Sets the builder's Transformer as a side effect, so building "*" alters shared state
            // as well as returning a projection.
            Transformer = new Transformer<TaskPoco>();

            // Correlated on the task alias whatever T is, and counts the commands left-joined to
            // that task; a task with two commands gives 2.
            var subquery = QueryOver.Of<TaskPoco>()
                .Select(
                    Projections.Count(Projections.Property<TaskPoco>(t => t.Commands))
                )
                .JoinAlias(t => t.Commands, () => command, JoinType.LeftOuterJoin)
                .Where(t => t.Id == task.Id);

            // Every column here reads the task alias, never rootPoco, and the alias strings are
            // the names the result rows carry. NbCommands is the only computed column.
            return Projections.ProjectionList()
                    .Add(Projections.Property(() => task.Id), "Id")
                    .Add(Projections.Property(() => task.Name), "Name")
                    .Add(Projections.SubQuery<TaskPoco>(subquery), "NbCommands")
                    .Add(Projections.Property(() => task.DateScheduled), "DateScheduled")
                    .Add(Projections.Property(() => task.DateEnd), "DateEnd")
                    .Add(Projections.Property(() => task.DateStop), "DateStop")
                    .Add(Projections.Property(() => task.State), "State")
                    .Add(Projections.Property(() => task.Acknowledgement), "Acknowledgement")
                    .Add(Projections.Property(() => task.Hidden), "Hidden")
                    .Add(Projections.Property(() => task.Removed), "Removed")
                    .Add(Projections.Property(() => task.Remaining), "Remaining");

        }

        /// <summary>
        /// The GetHiddenProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetHiddenProjection<T>()
        {
            TaskPoco task = null;

            if (typeof(T) == typeof(TaskPoco))
            {
                return Projections.Property<T>(x => rootPoco.Hidden);
            }

            return Projections.Property<T>(x => task.Hidden);
        }

        /// <summary>
        /// The GetRemovedProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetRemovedProjection<T>()
        {
            TaskPoco task = null;

            if (typeof(T) == typeof(TaskPoco))
            {
                // Like every plain projection here, this one relies on an already joined task
                // alias when the root is not TaskPoco, because AddJoinAlias below joins nothing.
                return Projections.Property<T>(x => rootPoco.Removed);
            }

            return Projections.Property<T>(x => task.Removed);
        }

        /// <summary>
        /// The AddJoinAlias.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <param name="query">The query<see cref="IQueryOver{T, T}"/></param>
        /// <param name="alias">The alias<see cref="string"/></param>
        /// <param name="forceJoin">The forceJoin<see cref="bool"/></param>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        { }
    }
}
