using FluentNHibernate.Utils;

using NHibernate.Criterion;
using NHibernate.Transform;

using System;
using System.Collections.Generic;
using System.Linq;

using Miletia.Dao.Grids;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Common.Logging;
using NHibernate.Criterion.Lambda;

namespace Miletia.Dao.Repository.Tasks
{
	/// <summary>
	/// Repository class to handle the 'tasks assigned' at agents.
	/// </summary>
	public class DaoTaskAssigned : DaoCommon<TaskAssignedPoco, int>
	{
		public DaoTaskAssigned(DaoTransaction transaction)
			: base(transaction)
		{
		}

		/// <summary>
		/// Gets the task to the Agent.
		/// </summary>
		/// <param name="agent">The agent.</param>
		/// <param name="task">The task.</param>
		/// <returns>The task to target agent.</returns>
		public TaskAssignedPoco Get(AgentPoco agent, TaskPoco task)
		{
			// Expects at most one assignment per agent and task pair. NHibernate's SingleOrDefault
			// throws when more than one row matches, and returns null when none does.
			return session
				.QueryOver<TaskAssignedPoco>()
				.Where(t => t.Agent == agent)
				.Where(t => t.Task == task)
				.SingleOrDefault();
		}

		/// <summary>
		/// Gets all Agents from Task.
		/// </summary>
		/// <param name="task">The task.</param>
		/// <returns>The Agents.</returns>
		public IList<AgentPoco> GetAgents( TaskPoco task )
		{
			TaskAssignedPoco taskAssigned = null;
			var query = this.session.QueryOver( () => taskAssigned )
				.Select( _x => _x.Agent )
				.Where( _a => _a.Task.Id == task.Id );

			// RowCount runs a separate count query before the list query. When nothing matches, a
			// new empty list is returned instead of running the list query.
			IList<AgentPoco> listAgents = query.RowCount() > 0 ? query.List<AgentPoco>() : new List<AgentPoco>();
			Logger.GetLogger( this ).Debug( "Gets all Agents from Task ({0}). Return '{1}' Agents.", task.Id, listAgents.Count );

			return listAgents;
		}

        public IList<AgentInfoTask> GetAgentInfos( TaskPoco task, UserPoco user, GridParameters gridParameters, out int totalRows )
		{
			// Only the task is checked; user and gridParameters are passed on unchecked.
			if (task == null)
			{
				throw new ArgumentNullException("task");
			}

			AgentInfoTask model = null;
			TaskDetailsViewPoco entity = null;
			AgentEnrolledNetworkViewPoco agentEntity = null;
			TaskViewPoco taskEntity = null;

			// Maps grid sort and filter field names to columns. MachineName and IpAddress come
			// from the agent network view; every other field name is looked up on the task details
			// view.
			var projection = new ProjectionBuilder(field =>
				  field == "MachineName" || field == "IpAddress" ?
				  QueryUtils.FindProperty<AgentEnrolledNetworkViewPoco>(() => agentEntity, field) :
				  QueryUtils.FindProperty<TaskDetailsViewPoco>(() => entity, field));

			// ApplyUserScope limits rows to agents the user may see, so totalRows counts only
			// those agents and not every assignment of the task.
			return QueryUtils.CreateQuery(() => entity)
				.CreateCriteria(() => entity.Agent, () => agentEntity)
				.CreateCriteria(() => entity.Task, () => taskEntity)
				.ApplyUserScope(() => agentEntity, user)
                    .Add(Restrictions.Eq( Projections.Property( () => taskEntity.Id ), task.Id ))
				.SetProjection(Projections.ProjectionList()
					.Add(Projections.Property(() => agentEntity.Id).WithAlias(() => model.Id))
					.Add(Projections.Property(() => agentEntity.MachineName).WithAlias(() => model.MachineName))
					.Add(Projections.Property(() => agentEntity.IpAddress).WithAlias(() => model.IpAddress))
					.Add(Projections.Property(() => entity.Error).WithAlias(() => model.Error))
                    .Add(Projections.Property(() => entity.Waiting).WithAlias(() => model.Waiting))
                    .Add(Projections.Property(() => entity.Running).WithAlias(() => model.Running))
                    .Add(Projections.Property(() => entity.Ended).WithAlias(() => model.Ended))
					)
				.SetResultTransformer(Transformers.AliasToBean<AgentInfoTask>())
					.List<TaskDetailsViewPoco, AgentInfoTask>(() => entity, session, out totalRows, gridParameters,
						projection, () => agentEntity.Id);

		}

		/// <summary>
		/// Gets all the pending Tasks assigned to the Agent.
		/// </summary>
		/// <param name="agent">The agent.</param>
		/// <returns>The Tasks.</returns>
		public IList<TaskAssignedPoco> GetAll(AgentPoco agent)
		{
			// Passes a default RequestLimit, which gives no paging.
			return this.GetAll( agent, new RequestLimit() );
		}

		/// <summary>
		/// Gets all the pending Tasks assigned to the Agent.
		/// </summary>
		/// <param name="agent">The agent.</param>
		/// <param name="limit">The limit.</param>
		/// <returns>The Tasks.</returns>
		public IList<TaskAssignedPoco> GetAll(AgentPoco agent, RequestLimit limit)
		{
			return GetAll(agent, true, limit);
		}

		/// <summary>
		/// Gets all the pending Tasks assigned to the Agent.
		/// </summary>
		/// <param name="agent">The agent.</param>
		/// <param name="onlyNotPersisted">if set to <c>true</c> [only not persisted].</param>
		/// <returns>The Tasks.</returns>
		public IList<TaskAssignedPoco> GetAll(AgentPoco agent, bool onlyNotPersisted)
		{
			// Passes a default RequestLimit, which gives no paging.
			return GetAll(agent, onlyNotPersisted, new RequestLimit());
		}


		/// <summary>
		/// Get all Tasks with the same command
		/// </summary>
		/// <param name="agent">The agent.</param>
		/// <param name="status">The task status.</param>
		/// <returns>
		/// The Tasks.
		/// </returns>
		public IList<TaskPoco> GetAllWithCommand<T>(AgentPoco agent, TaskPoco.TaskResponseState? status = null) where T: Miletia.Common.Commands.Command
		{
			TaskAssignedPoco taskAssigned = null;
			TaskPoco task = null;
			CommandPoco command = null;
			var taskAssignedQuery = this.session.QueryOver( () => taskAssigned )
				.JoinAlias( x => x.Task, () => task )
				.JoinAlias( x => task.Commands, () => command )
				.Select( Projections.Distinct( Projections.Property<TaskAssignedPoco>( x => x.Task ) ) )
				.Where( x => x.Agent == agent )
				.Where( x => command.CommandType == typeof(T).FullName );

			// A null status means no state filter, so tasks in any state are included.
			if (status.HasValue)
				taskAssignedQuery = taskAssignedQuery.Where( x => task.State == status.Value );

			return taskAssignedQuery.List<TaskPoco>();
		}

		/// <summary>
		/// Count all Tasks with the same command and based on the Status option of that command
		/// </summary>
		public int CountAllWithCommand<T>(AgentPoco agent, TaskPoco.TaskResponseState? status) where T : Miletia.Common.Commands.Command
		{
			TaskAssignedPoco taskAssigned = null;
			TaskPoco task = null;
			CommandPoco command = null;
			var taskAssignedQuery = this.session.QueryOver( () => taskAssigned )
				.JoinAlias( x => x.Task, () => task )
				.JoinAlias( x => task.Commands, () => command )
				.Where( x => x.Agent == agent )
				.Where( x => command.CommandType == typeof(T).FullName );

			if (status.HasValue)
				taskAssignedQuery = taskAssignedQuery.Where( x => task.State == status.Value );

			// This count has no Distinct. A task with two commands of type T counts as two here,
			// so the result can exceed GetAllWithCommand<T>(...).Count.
			return taskAssignedQuery.RowCount();
		}

		/// <summary>
		/// Gets all the pending Tasks assigned to the Agent.
		/// </summary>
		/// <param name="agent">The agent.</param>
		/// <param name="onlyNotPersisted">if set to <c>true</c> [only not persisted].</param>
		/// <param name="limit">The limit.</param>
		/// <returns>The Tasks.</returns>
		public IList<TaskAssignedPoco> GetAll(AgentPoco agent, bool onlyNotPersisted, RequestLimit limit)
		{
			TaskAssignedPoco taskAssigned = null;
			var tasksAssignedQuery = this.session.QueryOver( () => taskAssigned )
				.Where(x => x.Agent == agent)
				.WithSubquery.WhereExists( QueryOver.Of<TaskPoco>()
										.Select( t => t.Id )
										.Where( t => t.Id == taskAssigned.Task.Id )
										.Where( t => t.DateScheduled <= DateTime.Now )
										.Where( t => t.State != TaskPoco.TaskResponseState.Disregarded ) );
					
			// RequestLimit.MinimumValue or below means no offset. A default RequestLimit therefore
			// returns every matching row.
			if (limit.StartResult > RequestLimit.MinimumValue)
				tasksAssignedQuery.Skip(limit.StartResult);

			// RequestLimit.MinimumValue or below means no row cap.
			if (limit.NumberResults > RequestLimit.MinimumValue)
				tasksAssignedQuery.Take(limit.NumberResults);

			return tasksAssignedQuery.List();
		}

		/// <summary>
		/// Gets all the Tasks assigneds.
		/// </summary>
		/// <returns>The Tasks assigneds.</returns>
		public IList<TaskAssignedPoco> GetAll()
		{
			// Passes a default RequestLimit, so every assignment is returned.
			return GetAll(new RequestLimit());
		}

		public bool IsAgentDownloading( int agentId, int taskId )
		{
			// True only when exactly one running assignment matches the agent and task. Zero rows
			// or duplicate rows both give false.
			return session.QueryOver<TaskAssignedPoco>()
									   .Where( t => t.Agent.Id == agentId )
									   .And( x => x.Task.Id == taskId )
									   .And( x => x.Running ).RowCount() == 1;
		}

		/// <summary>
		/// Gets all the Tasks assigneds.
		/// </summary>
		/// <param name="limit">Where start and limit rows.</param>
		/// <returns>The Tasks assigneds.</returns>
		public IList<TaskAssignedPoco> GetAll(RequestLimit limit)
		{
			TaskAssignedPoco taskAssigned = null;
			var query = this.session.QueryOver( () => taskAssigned );
					
			// Same paging rule as above: values at or below RequestLimit.MinimumValue skip nothing
			// and cap nothing.
			if (limit.StartResult > RequestLimit.MinimumValue)
				query.Skip(limit.StartResult);

			if (limit.NumberResults > RequestLimit.MinimumValue)
				query.Take(limit.NumberResults);

			// RowCount sends an extra count query to the database just for this log line.
			Logger.GetLogger( this ).Debug( "Gets all Task. Return '{0}' Task.", query.RowCount() );

			return query.List();
		}

		/// <summary>
		/// Gets all task assigned by its Task
		/// </summary>
		/// <param name="taskPoco">the task</param>
		/// <returns></returns>
		public IList<TaskAssignedPoco> GetAllByTask( TaskPoco taskPoco )
		{
			TaskAssignedPoco taskAssigned = null;
			var query = this.session.QueryOver( () => taskAssigned ).Where(a=> a.Task == taskPoco);
			Logger.GetLogger( this ).Debug("Get all taskAssignedPoco by taskId {0}", taskPoco.Id);
			return query.List();
		}

		/// <summary>
		/// Saves or updates.
		/// </summary>
		/// <param name="entity">The entity.</param>
		public void SaveOrUpdate(TaskAssignedPoco entity)
		{
			// Looks up the existing row by agent and task to choose between Merge and Save. The
			// choice does not use the entity's own Id. Merge copies the entity onto the row loaded
			// here, which may be another instance with the same agent and task.
			TaskAssignedPoco task = Get(entity.Agent, entity.Task);
            if ( task != null )
			{
                session.Merge(entity);
			}
			else
			{
				session.Save(entity);
			}
		}
	}
	/// <summary>
	/// Result row for GetAgentInfos, with one row per agent. Property names must stay equal to the
	/// projection aliases used there.
	/// </summary>
	public class AgentInfoTask
    {
        public int Id { get; set; }
        public string MachineName { get; set; }

        public string IpAddress { get; set; }

        public bool Error { get; set; }
        public bool Waiting { get; set; }
        public bool Running { get; set; }
        public bool Ended { get; set; }
    }
}
