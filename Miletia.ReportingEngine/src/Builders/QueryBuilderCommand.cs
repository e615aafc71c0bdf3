using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;
using NHibernate;
using NHibernate.Criterion;
using System.Linq;
using System.Linq.Expressions;
using Utils = Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.ReportingEngine.Builders
{
	/// <summary>
	/// The query builder for commands.
	/// </summary>
	public class QueryBuilderCommand : QueryBuilder<CommandPoco>
	{
		#region constructor(s)

		/// <summary>
		/// Creates a new instance of <see cref="QueryBuilderCommand"/> from the given <see cref="ISession"/>. This
		/// query builder instance will only create the root object.
		/// This root object is responsible for the projection(s). Using a query builder without projection(s) does 
		/// not make sense and should not be supported.
		/// </summary>
		/// <param name="session">The session.</param>
		public QueryBuilderCommand(ISession session) :
			base(session)
		{ }

		/// <summary>
		/// Creates a new instance of <see cref="QueryBuilderCommand"/> from the given <see cref="QueryBuilder"/>. The new
		/// instance will copy the given objects building definitions. This way a presentation projection for the UI can be
		/// enhanced with any kind of sort and filter options.
		/// </summary>
		/// <param name="session">The session.</param>
		/// <param name="query">The request to build from.</param>
		public QueryBuilderCommand(ISession session, Query.ReportingQuery query) :
			base(session, query)
		{
		}

		#endregion

		#region initializer(s)
		/// <summary>
		/// Commands need no nested builders, so this override is intentionally empty.
		/// </summary>
		protected override void InitializeSubBuilders()
		{
		}

		protected override void InitializeProperties()
		{
		}
		#endregion
		#region projection(s)

		/// <summary>
		/// Only "Name" and "CommandType" are known here; any other name returns null so the caller
		/// can treat the column as unsupported by this builder.
		/// </summary>
		protected override IProjection GetProperty<T>(string projection)
		{
			IProjection result = null;
			switch (projection)
			{
				case "Name": result = GetNameProjection<T>(); break;

				case "CommandType": result = GetComandTypeProjection<T>(); break;
			}
			return result;
		}

		/// <summary>
		/// When T is CommandPoco the query root is the command itself; otherwise the property is
		/// addressed through the "command" alias. That alias must match the one joined in
		/// QueryBuilderCommandResponse.JoinCommands.
		/// </summary>
		private IProjection GetNameProjection<T>()
		{
			CommandPoco command = null;
			if (typeof(T) == typeof(CommandPoco))
			{
				// The "Name" column is projected from the BinaryCommand property.
				return Projections.Property<T>(x => rootPoco.BinaryCommand);
			}
			else
			{
				return Projections.Property<T>(x => command.BinaryCommand);
			}
		}
		private IProjection GetComandTypeProjection<T>()
		{
			CommandPoco command = null;
			if (typeof(T) == typeof(CommandPoco))
			{
				return Projections.Property<T>(x => rootPoco.CommandType);
			}
			else
			{
				return Projections.Property<T>(x => command.CommandType);
			}
		}
		#endregion
		#region join alias(es)

		protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
		{
		}

		#endregion
	}

}
