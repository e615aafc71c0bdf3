/*
 * Maps custom field values attached to a group, marked by Type value "CustomFieldGroupPoco", with
 * the group loaded lazily.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.CustomField;

namespace Miletia.Dao.Mapping.Inventory.CustomField
{
    public class CustomFieldGroupMap: SubclassMap<CustomFieldGroupPoco>
    {
        public CustomFieldGroupMap()
        {
            DiscriminatorValue("CustomFieldGroupPoco");
            References(x=>x.Group).LazyLoad();
        }
    }

}
