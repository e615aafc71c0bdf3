/*
 * A Fluent NHibernate convention that gives each string property mapped without an explicit length
 * (Length 0) a column length of 10000, leaving properties with a set length untouched.
 */
using System;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Inspections;
using FluentNHibernate.Conventions.Instances;

namespace Miletia.Dao.Dialect
{
	public class StringColumnLengthConvention : IPropertyConvention, IPropertyConventionAcceptance
	{
		public void Accept(FluentNHibernate.Conventions.AcceptanceCriteria.IAcceptanceCriteria<IPropertyInspector> criteria)
		{
			criteria
				.Expect(x => x.Type == typeof(string))
				.Expect(x => x.Length == 0);
		}

		public void Apply(IPropertyInstance instance)
		{
			instance.Length(10000);
		}
	}
}
