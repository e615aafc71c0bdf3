/*
 * Builds NHibernate criteria that restrict agent-group rows in three ways: by a breadcrumb
 * selection (a group id or a device id), by the groups an entity is granted to, and by a user's
 * roles and group rights. It also provides paging, ordering and arithmetic projection helpers.
 * Each public Apply method calls a criterion builder that returns null when no filter applies, and
 * adds the criterion only when it is non-null, so the query is otherwise returned unchanged.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect.Function;
using NHibernate.Transform;
using NHibernate.Type;
using Miletia.Dao.Utils.Models;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;

namespace Miletia.Dao.Utils
{
	public static partial class QueryUtils
	{
		#region -- Breadcrumb --

		/// <summary>
		/// Adds the breadcrumb filter for the aliased agent group, or leaves the criteria as they
		/// are when neither breadcrumb value selects anything.
		/// </summary>
		public static DetachedCriteria ApplyBreadcrumb<T>( this DetachedCriteria criteria,
		                                                   Expression<Func<T>> agentGroupAlias,
		                                                   int? breadcrumbGroup, Guid? breadcrumbDevice )
			where T : AgentGroupBasePoco
		{
			ICriterion criterion = GetBreadcrumbCriterion( agentGroupAlias, breadcrumbGroup, breadcrumbDevice );
			return criterion == null ? criteria : criteria.Add( criterion );
		}

		private static ICriterion GetBreadcrumbCriterion<T>( Expression<Func<T>> agentGroupAlias, int? breadcrumbGroup, Guid? breadcrumbDevice )
			where T : AgentGroupBasePoco
		{
			#region -- Unassigned --

			// Group id 0 means unassigned agents, whose Group is null. This test must come before
			// the HasValue test, because 0 also has a value and would otherwise be matched against
			// the level columns.
			if ( breadcrumbGroup == 0 )
				return Restrictions.IsNull( GetPropertyProjection( agentGroupAlias, x => x.Group ) );

			#endregion

			// An agent matches when any of its seven level columns holds the id. For example,
			// group 12 matches an agent whose GroupLevel3 is 12.
			if ( breadcrumbGroup.HasValue )
				return Restrictions.Disjunction()
				                   .Add( Restrictions.Eq( GetPropertyProjection( agentGroupAlias, x => x.GroupLevel1 ), breadcrumbGroup ) )
				                   .Add( Restrictions.Eq( GetPropertyProjection( agentGroupAlias, x => x.GroupLevel2 ), breadcrumbGroup ) )
				                   .Add( Restrictions.Eq( GetPropertyProjection( agentGroupAlias, x => x.GroupLevel3 ), breadcrumbGroup ) )
				                   .Add( Restrictions.Eq( GetPropertyProjection( agentGroupAlias, x => x.GroupLevel4 ), breadcrumbGroup ) )
				                   .Add( Restrictions.Eq( GetPropertyProjection( agentGroupAlias, x => x.GroupLevel5 ), breadcrumbGroup ) )
				                   .Add( Restrictions.Eq( GetPropertyProjection( agentGroupAlias, x => x.GroupLevel6 ), breadcrumbGroup ) )
				                   .Add( Restrictions.Eq( GetPropertyProjection( agentGroupAlias, x => x.GroupLevel7 ), breadcrumbGroup ) );

			// The device filter applies only when no group was given, so a group selection takes
			// precedence. Guid.Empty is treated the same as no device.
			if ( breadcrumbDevice.HasValue && breadcrumbDevice != Guid.Empty )
				return Restrictions.Eq( GetPropertyProjection( agentGroupAlias, x => x.AgentIdentifier ), breadcrumbDevice );

			// Null tells the callers to add no restriction.
			return null;
		}

		#endregion

		/// <summary>
		/// Joins the entity's GroupsGranted collection and keeps rows where a granted group is the
		/// root group, by name, or has the id of one of the agent's seven level groups. The agent
		/// is dereferenced directly, so it must not be null.
		/// </summary>
		public static ICriteria KeepGrantedTo<T>( this ICriteria criteria, Expression<Func<T>> grantableAlias, AgentGroupBasePoco agent )
			where T : Entity, IGrantable
		{
			// Never assigned; it only gives the lambdas below a typed name for the joined alias.
			GroupManual groupEntity = null;
			var groupsGrantedProperty = GetPropertyExpression( grantableAlias, entity => entity.GroupsGranted );

			return CreateCriteria( criteria, groupsGrantedProperty, () => groupEntity )
				.Add( Restrictions.Disjunction()
				                  .Add( Restrictions.Eq( Projections.Property( () => groupEntity.Name ), GroupManual.ROOT_GROUP ) )
				                  .Add( Restrictions.Eq( Projections.Property( () => groupEntity.Id ), agent.GroupLevel1 ) )
				                  .Add( Restrictions.Eq( Projections.Property( () => groupEntity.Id ), agent.GroupLevel2 ) )
				                  .Add( Restrictions.Eq( Projections.Property( () => groupEntity.Id ), agent.GroupLevel3 ) )
				                  .Add( Restrictions.Eq( Projections.Property( () => groupEntity.Id ), agent.GroupLevel4 ) )
				                  .Add( Restrictions.Eq( Projections.Property( () => groupEntity.Id ), agent.GroupLevel5 ) )
				                  .Add( Restrictions.Eq( Projections.Property( () => groupEntity.Id ), agent.GroupLevel6 ) )
				                  .Add( Restrictions.Eq( Projections.Property( () => groupEntity.Id ), agent.GroupLevel7 ) ) );
		}

		/// <summary>
		/// Same logic as the DetachedCriteria overload below, for an executable ICriteria.
		/// </summary>
		public static ICriteria ApplyUserScope<T>( this ICriteria criteria, Expression<Func<T>> agentGroupAlias, UserPoco user )
			where T : AgentGroupBasePoco
		{
			ICriterion criterion = GetScopeCriterion( user, agentGroupAlias );
			return criterion == null ? criteria : criteria.Add( criterion );
		}

		public static DetachedCriteria ApplyUserScope<T>( this DetachedCriteria criteria, Expression<Func<T>> agentGroupAlias, UserPoco user )
			where T : AgentGroupBasePoco
		{
			ICriterion criterion = GetScopeCriterion( user, agentGroupAlias );
			return criterion == null ? criteria : criteria.Add( criterion );
		}

		/// <summary>
		/// Combines an OS restriction with a group restriction built from the user's rights. It can
		/// return null when the user has full access and a MonitorOnly role.
		/// </summary>
		public static ICriterion GetScopeCriterion<T>( this UserPoco userPoco, Expression<Func<T>> agentGroupAlias ) where T : AgentGroupBasePoco
		{
			if ( userPoco == null )
				throw new ArgumentNullException( nameof( userPoco ) );

			ICriterion criteria = null;
			// Mac agents are excluded unless the user has a MonitorOnly role. Because All is true
			// on an empty sequence, a user with no roles also gets the exclusion.
			if ( userPoco.Roles.All( role => role.RoleEnum != RoleType.MonitorOnly ) )
				criteria = Restrictions.Not( Restrictions.Eq( GetPropertyProjection( agentGroupAlias, x => x.OSFamily ), OSFamily.Mac ) );

			// Super admins and users with access to all groups get only the OS filter, which may
			// be null.
			if ( userPoco.IsSuperAdmin() || userPoco.CanAccessAllGroups() )
				return criteria;

			Junction result = Restrictions.Conjunction();
			if ( criteria != null )
				result.Add( criteria );

			// With rights on all groups, any assigned agent is allowed, meaning any agent whose
			// Group is not null.
			if ( userPoco.hasAllGroupRights() )
				return result.Add( Restrictions.IsNotNull( GetPropertyProjection( agentGroupAlias, x => x.Group ) ) );

			Disjunction grantedGroups = Restrictions.Disjunction();
			// Covers the user's granted groups and, if HasUnassigned is set, unassigned agents.
			// The disjunction is added to the result even when this returns null.
			ICriterion groupCriterion = GetAgentInGroupsRestriction( agentGroupAlias, userPoco.GroupsGranted.ToArray(), userPoco.HasUnassigned );
			if ( groupCriterion != null )
				grantedGroups.Add( groupCriterion );

			return result.Add( grantedGroups );
		}

		#region -- SetPageInfo, SetOrder --

		/// <summary>
		/// Negative values throw. A null value leaves that part of the paging untouched.
		/// </summary>
		private static DetachedCriteria SetPageInfo( this DetachedCriteria query, int? offset = null, int? size = null )
		{
			if ( offset.HasValue && offset.Value < 0 )
				throw new ArgumentOutOfRangeException( nameof( offset ) );
			if ( size.HasValue && size.Value < 0 )
				throw new ArgumentOutOfRangeException( nameof( size ) );

			if ( offset.HasValue )
				query = query.SetFirstResult( offset.Value );
			if ( size.HasValue )
				query = query.SetMaxResults( size.Value );

			return query;
		}

		private static DetachedCriteria SetOrder<T>( this DetachedCriteria query, Expression<Func<T>> orderAlias,
		                                             ProjectionBuilder projectionBuilder, string sidx, string sord ) where T : IEntity
		{
			// Only null or the exact lowercase "asc" sorts ascending. Any other value, including
			// "ASC", sorts descending.
			bool ascending = sord == null || sord == "asc";

			// The builder, if given, maps the column name to a projection. When there is no
			// builder or it returns null, the name is used as a property path. A blank column name
			// adds no primary order.
			IProjection order = string.IsNullOrWhiteSpace( sidx ) ? null : (IProjection)projectionBuilder?.Invoke( sidx ) ?? Projections.Property( sidx );
			if ( order != null )
				query.AddOrder( ascending ? Order.Asc( order ) : Order.Desc( order ) );

			// An Id tie-breaker is appended only when the aliased type is an Entity.
			if ( !typeof(Entity).IsAssignableFrom( orderAlias.Body.Type ) )
				return query;

			TypedProjection idProperty = FindProperty( orderAlias, nameof( Entity.Id ) );
			// Skips the tie-breaker when no Id property is found or when the primary order is
			// already on Id, so the same column is not ordered twice.
			if ( idProperty == null || order is TypedProjection order0 && order0.Equals( idProperty ) )
				return query;

			// Uses the same direction as the primary sort, which gives a deterministic row order
			// across pages when primary values are equal.
			Order orderId = ascending ? Order.Asc( idProperty ) : Order.Desc( idProperty );
			return query.AddOrder( orderId );
		}

		#endregion

		#region -- Column Projection Helper

		#region -- Create// Functions --

		/// <summary>
		///     Utility function to create an addition projection based on a variadic sql function
		///     Only use this function with variadic projection.
		///     You have to build inner projections yourself (CreateAdditionProjection( Projections.Property("Score"), Projections.SqlFunction("ISNULL", NHibernateUtil.Int32, Projections.Constant(0),Projections.Property("ScoreExtra"), Projections.Constant(0)) )
		/// </summary>
		/// <param name="projections">Results in (X + Y + Z)</param>
		public static IProjection CreateAdditionProjection( params IProjection[] projections )
		{
			// VarArgsSQLFunction renders the opening text, the operands joined by the separator,
			// and the closing text. The result is always declared as Int32, whatever the operand
			// types.
			return Projections.SqlFunction( new VarArgsSQLFunction( "(", "+", ")" ), NHibernateUtil.Int32, projections );
		}

		/// <summary>
		///     Utility function to create a substraction projection based on a variadic sql function
		///     Only use this function with variadic projection.
		///     You have to build inner projections yourself (CreateSubtractionProjection(Projections.Property("Score"), Projections.SqlFunction("ISNULL", NHibernateUtil.Int32, Projections.Constant(0),Projections.Property("ScoreExtra"), Projections.Constant(0)) )
		/// </summary>
		/// <param name="projections">Results in (X - Y - Z)</param>
		public static IProjection CreateSubtractionProjection( params IProjection[] projections )
		{
			// SQL evaluates this left to right, so operands 10, 3 and 2 give (10 - 3 - 2), which
			// is 5. The result is declared as Int32.
			return Projections.SqlFunction( new VarArgsSQLFunction( "(", "-", ")" ), NHibernateUtil.Int32, projections );
		}

		/// <summary>
		///     Utility function to create a multiplication projection based on a variadic sql function
		///     Only use this function with variadic projection.
		///     You have to build inner projections yourself (CreateMultiplyProjection(Projections.Property("Score"), Projections.SqlFunction("ISNULL", NHibernateUtil.Int32, Projections.Constant(0),Projections.Property("ScoreExtra"), Projections.Constant(0)) )
		/// </summary>
		/// <param name="projections">Results in (X * Y * Z)</param>
		public static IProjection CreateMultiplyProjection( IType resultType, params IProjection[] projections )
		{
			// Unlike addition and subtraction, the caller chooses the result type here. For
			// example, multiplying decimal columns can keep a decimal type instead of being
			// declared as Int32.
			return Projections.SqlFunction( new VarArgsSQLFunction( "(", "*", ")" ), resultType, projections );
		}

		#endregion

		#endregion
	}
}
