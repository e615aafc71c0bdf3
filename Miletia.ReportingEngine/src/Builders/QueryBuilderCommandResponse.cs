using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Tasks;
using NHibernate;
using NHibernate.Criterion;
using System.Linq.Expressions;

namespace Miletia.ReportingEngine.Builders
{
	/// <summary>
	/// The query builder for command responses.
	/// </summary>
	public class QueryBuilderCommandResponse : QueryBuilder<CommandResponsePoco>
	{
		#region constructor(s)

		/// <summary>
		/// Creates a new instance of <see cref="QueryBuilderCommandResponse"/> from the given <see cref="ISession"/>. This
		/// query builder instance will only create the root object.
		/// This root object is responsible for the projection(s). Using a query builder without projection(s) does 
		/// not make sense and should not be supported.
		/// </summary>
		/// <param name="session">The session.</param>
		public QueryBuilderCommandResponse(ISession session) :
			base(session)
		{ }

		/// <summary>
		/// Creates a new instance of <see cref="QueryBuilderCommandResponse"/> from the given <see cref="QueryBuilder"/>. The new
		/// instance will copy the given objects building definitions. This way a presentation projection for the UI can be
		/// enhanced with any kind of sort and filter options.
		/// </summary>
		/// <param name="session">The session.</param>
		/// <param name="query">The request to build from.</param>
		public QueryBuilderCommandResponse(ISession session, Query.ReportingQuery query) :
			base(session, query)
		{
		}

		#endregion

		#region initializer(s)
		/// <summary>
		/// The keys must match the alias names handled in AddJoinAlias, so that joins for
		/// sub-builder columns can be resolved.
		/// </summary>
		protected override void InitializeSubBuilders()
		{
			SubBuilders.Add("TaskAssigned", new QueryBuilderTaskAssigned(Session));
			SubBuilders.Add("Command", new QueryBuilderCommand(Session));
		}

		protected override void InitializeProperties()
		{
			devicesListProperties.Add(() => rootPoco.TaskAssigned, new Property(typeof(string), true, "QueryTaskAssigned_TaskAssigned"));
		}
		#endregion

		#region AddGroupsFiler
        /// <summary>
        /// Add filter by groups
        /// </summary>
        /// <typeparam name="T">Type of query</typeparam>
        /// <param name="groupsId">Ids used to filter in groups</param>
        /// <param name="hasUnassigned">Flag to search by unassigned groups (this param has the priority)</param>
        public override void AddGroupsFilter<T>(int[] groupsId, bool hasUnassigned)
        {
            // These null locals only name the query aliases "agent" and "group". The restrictions
            // are resolved against those aliases, so the query must already have joined them.
            AgentPoco agent = null;
            GroupManual group = null;

            // When unassigned devices are requested, agents with a null Group match. If ids are
            // also given, they are ORed with this, so a device matches either condition.
            ICriterion unassignedGroup = hasUnassigned ? Restrictions.IsNull(Projections.Property(() => agent.Group)) : null;
            if (groupsId != null)
            {
                ICriterion groups = Miletia.Dao.Utils.QueryUtils.In(() => group.Id, groupsId);
                unassignedGroup = unassignedGroup != null ? Restrictions.Or(groups, unassignedGroup) : groups;
            }

            // If groupsId is null and hasUnassigned is false, a null criterion is passed on to
            // AddFilter.
            AddFilter(unassignedGroup);
        }
		#endregion
		#region projection(s)
		/// <summary>
		/// Column names here are report-facing. ReceivedDate maps to DateStart, ResponseDate to
		/// DateStop, and CommandState to ResponseState.
		/// </summary>
		protected override IProjection GetProperty<T>(string projection)
		{
			IProjection result = null;
			switch (projection)
			{
				case "ReceivedDate": result = GetReceivedDateProjection<T>(); break;
				case "ResponseDate": result = GetResponseDateProjection<T>(); break;
                case "CommandState": result = GetCommandStateProjection<T>(); break;
                case "CommandResult": result = GetCommandResultProjection<T>(); break;
                case "Id": result = GetIdProjection<T>(); break;
            }
            return result;
		}

        private IProjection GetIdProjection<T>()
        {
            CommandResponsePoco commandResponse = null;
            // When T is the root type, the root alias is used; otherwise the "commandResponse"
            // alias is used. That alias must match the name given by the joining builder.
            if (typeof(T) == typeof(CommandResponsePoco))
            {
                return Projections.Property<T>(x => rootPoco.Id);
            }
            else
            {
                return Projections.Property<T>(x => commandResponse.Id);
            }
        }

        private IProjection GetReceivedDateProjection<T>()
		{
			CommandResponsePoco commandResponse = null;

			if (typeof(T) == typeof(CommandResponsePoco))
			{
				return Projections.Property<T>(x => rootPoco.DateStart);
			}
			else
			{
				return Projections.Property<T>(x => commandResponse.DateStart);
			}
		}

		private IProjection GetResponseDateProjection<T>()
		{
			CommandResponsePoco commandResponse = null;

			if (typeof(T) == typeof(CommandResponsePoco))
			{
				return Projections.Property<T>(x => rootPoco.DateStop);
			}
			else
			{
				return Projections.Property<T>(x => commandResponse.DateStop);
			}
		}
		private IProjection GetCommandStateProjection<T>()
		{
			CommandResponsePoco commandResponse = null;

			if (typeof(T) == typeof(CommandResponsePoco))
			{
				return Projections.Property<T>(x => rootPoco.ResponseState);
			}
			else
			{
				return Projections.Property<T>(x => commandResponse.ResponseState);
			}
		}
        private IProjection GetCommandResultProjection<T>()
        {
            CommandResponsePoco commandResponse = null;

			IProjection column, otherColumn;

            if (typeof(T) == typeof(CommandResponsePoco))
            {
                column = Projections.Property<T>(x => rootPoco.ResponseValue);
				otherColumn = Projections.Property<T>(x => rootPoco.Result);
            }
            else
            {
				column = Projections.Property<T>(x => commandResponse.ResponseValue);
				otherColumn = Projections.Property<T>(x => commandResponse.Result);
			}
			// The result shows ResponseValue, falling back to Result only when ResponseValue is
			// NULL. An empty ResponseValue is still shown as it is.
			return Projections.Conditional(
				Restrictions.IsNull(column),
				otherColumn,
				column
			);
        }
		#endregion
		#region join alias(es)

		protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
		{
			switch (alias)
			{
				case "TaskAssigned": JoinTaskAssigned(query); break;
				case "Command": JoinCommands(query); break;
			}
		}
		private void JoinTaskAssigned<T>(IQueryOver<T, T> query) where T : Entity
		{
			TaskAssignedPoco taskAssigned = null;
			CommandResponsePoco commandResponse = null;
			if (typeof(T) == typeof(CommandResponsePoco))
			{
				// Left outer joins keep responses that have no task or command, and give nulls for
				// those columns.
				query.JoinAlias(() => rootPoco.TaskAssigned, () => taskAssigned, NHibernate.SqlCommand.JoinType.LeftOuterJoin);
			}
			else {
				query.JoinAlias(() => commandResponse.TaskAssigned, () => taskAssigned, NHibernate.SqlCommand.JoinType.LeftOuterJoin);
			}
		}
		private void JoinCommands<T>(IQueryOver<T, T> query) where T : Entity
		{
			CommandResponsePoco commandResponse = null;
			CommandPoco command = null;
			if (typeof(T) == typeof(CommandResponsePoco))
			{
				query.JoinAlias(() => rootPoco.Command, () => command, NHibernate.SqlCommand.JoinType.LeftOuterJoin);
			}
			else
			{
				query.JoinAlias(() => commandResponse.Command, () => command, NHibernate.SqlCommand.JoinType.LeftOuterJoin);
			}
		}
		#endregion
	}
}
