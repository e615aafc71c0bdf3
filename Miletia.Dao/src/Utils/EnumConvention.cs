/*
 * FluentNHibernate property convention. Every mapped property whose type is an enum, or a nullable
 * enum, gets its own type as custom type, so it is persisted through the enum type itself rather
 * than FluentNHibernate's default enum mapping.
 */
using System;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.AcceptanceCriteria;
using FluentNHibernate.Conventions.Instances;

namespace Miletia.Dao.Utils
{
    internal class EnumConvention : IPropertyConvention, IPropertyConventionAcceptance
    {
        public void Apply(IPropertyInstance instance)
        {
            instance.CustomType(instance.Property.PropertyType);
        }

        public void Accept(IAcceptanceCriteria<FluentNHibernate.Conventions.Inspections.IPropertyInspector> criteria)
        {
            // A Nullable<T> is accepted only when its single generic argument is an enum, so int?
            // is rejected while a nullable enum passes.
            criteria.Expect(x => x.Property.PropertyType.IsEnum || 
                                (x.Property.PropertyType.IsGenericType && 
                                (x.Property.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)) &&
                                (x.Property.PropertyType.GetGenericArguments()[0].IsEnum)));
        }
    }
}
