/*
 * Reads per-agent update status rows through NHibernate. It fetches either one agent's row or the
 * counts and id lists of agents whose update processing is blocked (FailureBlock true). Every
 * failure query has the same shape: criteria rooted on the status entity, joined to its Agent
 * under an enrolled-agent alias, passed through QueryUtils.ApplyAgentEnrolledRestriction, then
 * filtered on FailureBlock. The Windows and Linux variants differ only in the OSFamily value. Each
 * OS has a pair that builds one query and either lists it as agent ids or counts it, optionally
 * scoped to a user.
 */
using System.Collections.Generic;
using NHibernate.Criterion;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Repository.Common
{
	public class DaoAgentUpdateStatus : DaoBase<AgentUpdateStatusPoco, int>
	{
		public DaoAgentUpdateStatus(DaoTransaction transaction) : base(transaction) { }

		public AgentUpdateStatusPoco GetFromAgent(int agentId)
		{
			// SingleOrDefault returns null when the agent has no status row and throws if more
			// than one row matches, so at most one status row per agent is expected.
			return session.QueryOver<AgentUpdateStatusPoco>()
				.Where(t => t.Agent.Id == agentId)
				.SingleOrDefault();
		}
		
		public AgentUpdateStatusPoco GetFromAgentProcessingUpdate(int agentId)
		{
			// Same lookup as GetFromAgent, but a row whose Processing flag is false also yields
			// null, so a non-null result means an update is in progress for that agent.
			return session.QueryOver<AgentUpdateStatusPoco>()
				.Where(t => t.Agent.Id == agentId && t.Processing)
				.SingleOrDefault();
		}

		/// Count amount of agents with update processing blocked
		public int CountAllAgentsWithFailure()
		{
			// These null locals only name aliases inside the lambda expressions that NHibernate
			// reads; they are never dereferenced.
			AgentUpdateStatusPoco entity = null;
			AgentEnrolledViewPoco agentEntity = null;
			// Unlike the OS-specific counts, this one covers agents of every OS family and accepts
			// no user scope.
			return QueryUtils.RowCount(
				QueryUtils.ApplyAgentEnrolledRestriction(
						QueryUtils.CreateQuery(() => entity)
							.CreateCriteria(() => entity.Agent, () => agentEntity),
						() => agentEntity)
					.Add(Restrictions.Eq(Projections.Property(() => entity.FailureBlock), true)),
				session);
		}
		
		/// Get all Windows agents Ids with update processing blocked
		public IList<int> GetWindowsAgentsIdWithFailure(UserPoco user = null)
		{
			AgentUpdateStatusPoco entity = null;
			AgentEnrolledViewPoco agentEntity = null;

			DetachedCriteria query = QueryUtils.ApplyAgentEnrolledRestriction(
					QueryUtils.CreateQuery(() => entity)
						.CreateCriteria(() => entity.Agent, () => agentEntity),
					() => agentEntity)
				.Add(Restrictions.Eq(Projections.Property(() => entity.FailureBlock), true))
				.Add(Restrictions.Eq(Projections.Property(() => agentEntity.OSFamily), OSFamily.WINDOWS))
				.SetProjection(Projections.Property(() => agentEntity.Id));

			// With no user, no scope is applied, and ids of all matching enrolled Windows agents
			// are returned.
			if (user != null)
				QueryUtils.ApplyUserScope(query, () => agentEntity, user);
			
			int total;
			return QueryUtils.List<AgentUpdateStatusPoco, int>(query, () => entity, session, out total);
		}
		
		/// Count amount of Windows agents with update processing blocked
		public uint CountWindowsAgentsWithFailure(UserPoco user = null)
		{
			AgentUpdateStatusPoco entity = null;
			AgentEnrolledViewPoco agentEntity = null;
			DetachedCriteria query = QueryUtils.ApplyAgentEnrolledRestriction(
					QueryUtils.CreateQuery(() => entity)
						.CreateCriteria(() => entity.Agent, () => agentEntity),
					() => agentEntity)
				.Add(Restrictions.Eq(Projections.Property(() => entity.FailureBlock), true))
				.Add(Restrictions.Eq(Projections.Property(() => agentEntity.OSFamily), OSFamily.WINDOWS))
				.SetProjection(Projections.Property(() => agentEntity.Id));

			if (user != null)
				QueryUtils.ApplyUserScope(query, () => agentEntity, user);
			
			// Same criteria as GetWindowsAgentsIdWithFailure, counted instead of listed; the int
			// row count is cast to uint to match the return type.
			return (uint)QueryUtils.RowCount(query, session);
		}
		
		/// <summary>
		/// Linux counterpart of GetWindowsAgentsIdWithFailure, differing only in the OSFamily.LINUX
		/// filter; the two should be kept in step when the failure criteria change.
		/// </summary>
		public IList<int> GetLinuxAgentsIdWithFailure(UserPoco user = null)
		{
			AgentUpdateStatusPoco entity = null;
			AgentEnrolledViewPoco agentEntity = null;

			DetachedCriteria query = QueryUtils.ApplyAgentEnrolledRestriction(
					QueryUtils.CreateQuery(() => entity)
						.CreateCriteria(() => entity.Agent, () => agentEntity),
					() => agentEntity)
				.Add(Restrictions.Eq(Projections.Property(() => entity.FailureBlock), true))
				.Add(Restrictions.Eq(Projections.Property(() => agentEntity.OSFamily), OSFamily.LINUX))
				.SetProjection(Projections.Property(() => agentEntity.Id));

			if (user != null)
				QueryUtils.ApplyUserScope(query, () => agentEntity, user);
			
			int total;
			return QueryUtils.List<AgentUpdateStatusPoco, int>(query, () => entity, session, out total);
		}

		/// <summary>
		/// Linux counterpart of CountWindowsAgentsWithFailure, built from the same criteria as
		/// GetLinuxAgentsIdWithFailure but returning the row count.
		/// </summary>
		public uint CountLinuxAgentsWithFailure(UserPoco user = null)
		{
			AgentUpdateStatusPoco entity = null;
			AgentEnrolledViewPoco agentEntity = null;
			
			DetachedCriteria query = QueryUtils.ApplyAgentEnrolledRestriction(
					QueryUtils.CreateQuery(() => entity)
						.CreateCriteria(() => entity.Agent, () => agentEntity),
					() => agentEntity)
				.Add(Restrictions.Eq(Projections.Property(() => entity.FailureBlock), true))
				.Add(Restrictions.Eq(Projections.Property(() => agentEntity.OSFamily), OSFamily.LINUX))
				.SetProjection(Projections.Property(() => agentEntity.Id));

			if (user != null)
				QueryUtils.ApplyUserScope(query, () => agentEntity, user);
			
			return (uint)QueryUtils.RowCount(query, session);
		}
	}
}
