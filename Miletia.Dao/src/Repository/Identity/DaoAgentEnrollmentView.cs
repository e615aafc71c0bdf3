/*
 * Builds a filtered grid listing of agent enrollment records with an NHibernate criteria query.
 * The query starts from the enrollment view entity and joins its tag and computer associations. It
 * projects a fixed set of columns onto AgentEnrollInfo objects. Optional restrictions hide removed
 * devices, limit results to agents named by a detached subquery, or drop Android agents. The
 * query, grid parameters and a field-name-to-projection map then go to QueryUtils.List, which
 * returns the rows and sets totalRows.
 */
namespace Miletia.Dao.Repository.Identity
{
	using System;
	using System.Collections.Generic;

	using NHibernate;
	using NHibernate.Criterion;
	using NHibernate.SqlCommand;
	using NHibernate.Transform;

	using Miletia.Dao.Grids;
	using Miletia.Dao.Utils;
	using Miletia.Dao.Utils.Models;
	using Miletia.Dao.Models;
	using Models = Miletia.Dao.Models;
	using DomainAlias = Miletia.Manager.Common.Domain;

	public class DaoAgentEnrollmentView
		: DaoBase<DomainAlias.Identity.ReadOnly.AgentEnrollmentViewPoco, int>
	{
		public DaoAgentEnrollmentView(DaoTransaction transaction)
			: base(transaction)
		{
		}

		public virtual IList<AgentEnrollInfo> GetEnrollmentView(
			GridParameters gridParameters,
			out int totalRows,
			bool seeHiddenDevices,
			bool excludeAndroidAgents = false,
			DetachedCriteria agentIdentifiers = null)
		{
			// These null locals only serve as alias targets inside the lambda expressions below.
			// They are never dereferenced when the method runs.
			AgentEnrollInfo model = null;
			DomainAlias.Identity.ReadOnly.AgentEnrollmentViewPoco entity = null;
			DomainAlias.Config.ReadOnly.AgentTagsPoco agentEntity = null;
			DomainAlias.Identity.ComputerIdentityPoco computerEntity = null;

			// Resolves a grid field name to the projection it refers to. Enrollment state and tag
			// fields come from the joined tag entity, and hardware and OS fields come from the
			// joined computer entity. Any other name is looked up as a property of the view
			// entity. For example, "Tag3" resolves to agentEntity.Tag3, while "Hostname" falls to
			// the default branch.
			var projectionMap = new ProjectionBuilder(field =>
				{
					switch (field)
					{
						case "EnrollementState":
							return new TypedProjection<DomainAlias.Config.EnrollementState>(
								Projections.Property(() => agentEntity.EnrollementState));
						case "Tag1":
							return new TypedProjection<string>(
								Projections.Property(() => agentEntity.Tag1));
						case "Tag2":
							return new TypedProjection<string>(
								Projections.Property(() => agentEntity.Tag2));
						case "Tag3":
							return new TypedProjection<string>(
								Projections.Property(() => agentEntity.Tag3));
						case "Tag4":
							return new TypedProjection<string>(
								Projections.Property(() => agentEntity.Tag4));
						case "Tag5":
							return new TypedProjection<string>(
								Projections.Property(() => agentEntity.Tag5));
						case "Manufacturer":
							return new TypedProjection<string>(
								Projections.Property(() => computerEntity.Manufacturer));
						case "Model":
							return new TypedProjection<string>(
								Projections.Property(() => computerEntity.Model));
						case "OperatingSystem":
							return new TypedProjection<string>(
								Projections.Property(() => computerEntity.OperatingSystem));
						default:
							return QueryUtils.FindProperty<DomainAlias.Identity.ReadOnly.AgentEnrollmentViewPoco>(() => entity, field);
					}
				});

			var qry = QueryUtils.CreateQuery<DomainAlias.Identity.ReadOnly.AgentEnrollmentViewPoco>(() => entity);

			// Both joins must be created before any projection or restriction refers to
			// agentEntity or computerEntity, because those aliases exist in the query only once
			// joined.
			qry = QueryUtils.CreateCriteria(qry, () => entity.Tag, () => agentEntity);
			qry = QueryUtils.CreateCriteria(qry, () => entity.Computer, () => computerEntity);

			// Each WithAlias names an AgentEnrollInfo property, and the AliasToBean transformer
			// set below fills each result object by matching those names. Adding a column
			// therefore needs both a projection here and a matching settable property on the
			// model.
			qry.SetProjection(Projections.ProjectionList()
				.Add(Projections.Property(() => entity.Id).WithAlias(() => model.Id))
				.Add(Projections.Property(() => entity.AgentIdentifier).WithAlias(() => model.AgentIdentifier))
				.Add(Projections.Property(() => entity.Removed).WithAlias(() => model.Removed))
				.Add(Projections.Property(() => entity.Hostname).WithAlias(() => model.Hostname))
				.Add(Projections.Property(() => entity.IpAddress).WithAlias(() => model.IpAddress))
				.Add(Projections.Property(() => entity.LastViewDateTime).WithAlias(() => model.LastView))
				.Add(Projections.Property(() => entity.FirstViewDateTime).WithAlias(() => model.FirstView))
				.Add(Projections.Property(() => entity.MacAddress).WithAlias(() => model.MacAddress))
				.Add(Projections.Property(() => agentEntity.EnrollementState).WithAlias(() => model.EnrollmentState))
				.Add(Projections.Property(() => entity.Unenrolled).WithAlias(() => model.Unenrolled))
				.Add(Projections.Property(() => computerEntity.Manufacturer).WithAlias(() => model.Manufacturer))
				.Add(Projections.Property(() => computerEntity.Model).WithAlias(() => model.Model))
				.Add(Projections.Property(() => computerEntity.OperatingSystem).WithAlias(() => model.OperatingSystem))
				.Add(Projections.Property(() => entity.AgentVersion).WithAlias(() => model.Version))
				.Add(Projections.Property(() => agentEntity.Tag1).WithAlias(() => model.Tag1))
				.Add(Projections.Property(() => agentEntity.Tag2).WithAlias(() => model.Tag2))
				.Add(Projections.Property(() => agentEntity.Tag3).WithAlias(() => model.Tag3))
				.Add(Projections.Property(() => agentEntity.Tag4).WithAlias(() => model.Tag4))
				.Add(Projections.Property(() => agentEntity.Tag5).WithAlias(() => model.Tag5))
				.Add(Projections.Property(() => entity.Failure).WithAlias(() => model.Failure)));

			qry.SetResultTransformer(Transformers.AliasToBean<AgentEnrollInfo>());

			// When seeHiddenDevices is true, no condition on Removed is added, so removed and
			// present records are both returned.
			if (!seeHiddenDevices)
			{
				qry.Add(Restrictions.Eq(Projections.Property(() => entity.Removed), false));
			}

			// When given, results are limited to rows whose AgentIdentifier appears in the
			// detached criteria's result.
			if (agentIdentifiers != null)
			{
				qry.Add(QueryUtils.PropertyIn(() => entity.AgentIdentifier, agentIdentifiers));
			}

			if (excludeAndroidAgents)
			{
				// Under SQL null rules, NOT (OSFamily = Android) is not true for rows whose
				// OSFamily is null, so those rows are excluded as well.
				ICriterion isAndroid =
					Restrictions.Eq(Projections.Property(() => agentEntity.OSFamily), DomainAlias.Config.OSFamily.Android);
				qry.Add(Restrictions.Not(isAndroid));
			}

			// Passes the assembled query, the root alias, the grid parameters and the field map to
			// the shared list helper. The helper returns the rows and sets totalRows.
			return QueryUtils.List<DomainAlias.Identity.ReadOnly.AgentEnrollmentViewPoco, AgentEnrollInfo>(
				qry,
				() => entity,
				session,
				out totalRows,
				gridParameters,
				projectionMap);
		}
	}
}
