using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Conformity;

namespace Miletia.Dao.Mapping.Conformity
{
    /// <summary>
    /// One checked property of a conformity template.
    /// </summary>
    internal sealed class ConformityPropertyMap : ClassMap<ConformityPropertyPoco>
    {
        public ConformityPropertyMap()
        {
            Table("wp_conformity_property");
            Id(x => x.Id);
            Map(x => x.Type);
            Map(x => x.ValueType);
            Map(x => x.Property);
            Map(x => x.PropertyType);
            Map(x => x.Value);
            Map(x => x.Comparator);
            Map(x => x.UnitType);
            Map(x => x.PropertyGroupId);
            References(x => x.Template).Column("conformity_template_Id");
        }
    }
}
