/*
 * Looks up conformity templates through NHibernate criteria. A template can be found by one of its
 * properties, by a custom field its properties reference, by a list of ids, or by what is granted
 * to an agent or group.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Miletia.Common.Conformity;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.Dao.Repository.Conformity
{
	public class DaoConformity : DaoBase<ConformityTemplatePoco, int>
	{
		public DaoConformity(DaoTransaction transaction) : base(transaction) { }

		public ConformityTemplatePoco GetTemplateFromProperty(int propertyId)
		{
			ConformityTemplatePoco templateEntity = null;
			ConformityPropertyPoco propertyEntity = null;

			// Joins templates to their Properties collection and keeps the template owning the
			// given property id; UniqueResult gives null when none matches.
			return QueryUtils.CreateCriteria(session, () => templateEntity)
				.CreateCriteria(() => templateEntity.Properties, () => propertyEntity)
				.Add(Restrictions.Eq(Projections.Property(() => propertyEntity.Id), propertyId))
				.UniqueResult<ConformityTemplatePoco>();
		}

		public IList<ConformityTemplatePoco> GetConformityWithCustomField(int customFieldId)
		{
			ConformityTemplatePoco templateEntity = null;
			ConformityPropertyPoco propertyEntity = null;

			// Custom field properties store the field id as a string in Property, hence
			// ToString(). The collection join yields one row per matching property, so Distinct
			// drops repeated templates in memory.
			return QueryUtils.CreateCriteria(session, () => templateEntity)
				.CreateCriteria(() => templateEntity.Properties, () => propertyEntity)
				.Add(Restrictions.Eq(Projections.Property(() => propertyEntity.PropertyType), ConformityPropertyType.CUSTOM_FIELD))
				.Add(Restrictions.Eq(Projections.Property(() => propertyEntity.Property), customFieldId.ToString()))
				.List<ConformityTemplatePoco>().Distinct().ToList();
		}
		
		public virtual IList<ConformityTemplatePoco> GetAll(params int[] templateIds)
		{
			// An empty id list, including a call with no arguments, returns every template from
			// the base GetAll instead of building an In restriction.
			if(templateIds.Length == 0)
				return base.GetAll();

			ConformityTemplatePoco entity = null;
			return QueryUtils.CreateCriteria(session, () => entity)
				.Add(QueryUtils.In(() => entity.Id, templateIds))
				.List<ConformityTemplatePoco>();
		}

		public virtual IList<ConformityTemplatePoco> GetAllGrantedTo(AgentGroupBasePoco agent)
		{
			ConformityTemplatePoco entity = null;
			// Distinct runs in memory after the query, removing templates that appear more than
			// once in the result.
			return QueryUtils.CreateCriteria(session, () => entity)
				.KeepGrantedTo(() => entity, agent)
				.List<ConformityTemplatePoco>().Distinct().ToList();
		}
	}
}
