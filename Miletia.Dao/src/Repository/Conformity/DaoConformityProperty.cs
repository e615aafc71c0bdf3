/*
 * Queries conformity properties, returning either entities by id or the ids of properties that
 * match a custom field or a set of property types.
 */
using System.Collections.Generic;
using NHibernate.Criterion;
using Miletia.Common.Conformity;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Conformity;

namespace Miletia.Dao.Repository.Conformity
{
	public class DaoConformityProperty : DaoBase<ConformityPropertyPoco, int>
	{
		public DaoConformityProperty(DaoTransaction transaction) : base(transaction) { }

		public virtual IList<int> GetPropertiesForUpdatedCustomField(int customFieldId)
		{
			ConformityPropertyPoco entity = null;
			// Matches the field id as a string, as CUSTOM_FIELD properties store it in Property,
			// and projects only the property ids.
			return QueryUtils.CreateCriteria(session, () => entity)
				.Add(Restrictions.Eq(Projections.Property(() => entity.Property), customFieldId.ToString()))
				.Add(Restrictions.Eq(Projections.Property(() => entity.PropertyType), ConformityPropertyType.CUSTOM_FIELD))
				.SetProjection(Projections.ProjectionList().Add(Projections.Property(() => entity.Id)))
				.List<int>();
		}

		public IList<ConformityPropertyPoco> GetAll(params int[] propertyIds)
		{
			ConformityPropertyPoco entity = null;
			// Unlike DaoConformity.GetAll, an empty id list is not redirected to the base GetAll
			// here; it is passed straight to QueryUtils.In.
			return QueryUtils.CreateCriteria(session, () => entity)
				.Add(QueryUtils.In(() => entity.Id, propertyIds))
				.List<ConformityPropertyPoco>();
		}

		public IList<int> GetProperties(IList<ConformityPropertyType> propertyTypes)
		{
			ConformityPropertyPoco entity = null;

			// One equality per requested type is ORed into a disjunction, so a property matches if
			// its type is any of them; a duplicated type just repeats a term.
			Junction junction = Restrictions.Disjunction();
			foreach (ConformityPropertyType propertyType in propertyTypes)
			{
				junction.Add(Restrictions.Eq(Projections.Property(() => entity.PropertyType), propertyType));
			}

			return QueryUtils.CreateCriteria(session, () => entity)
				.Add(junction)
				.SetProjection(Projections.ProjectionList().Add(Projections.Property(() => entity.Id)))
				.List<int>();
		}
	}
}
