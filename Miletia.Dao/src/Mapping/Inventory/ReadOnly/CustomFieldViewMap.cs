using System.Linq;
using FluentNHibernate;
using FluentNHibernate.Mapping;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Inventory.ReadOnly;
using Miletia.Dao.Mapping.Config.ReadOnly;

namespace Miletia.Dao.Mapping.Inventory.ReadOnly
{
    class CustomFieldViewMap : AgentEnrolledBaseMap<CustomFieldViewPoco>
    {
        public CustomFieldViewMap()
        {
            // Only devices with a production licence, not removed and enrolled are loaded. The
            // enum values are written into the SQL as integers, so renumbering either enum changes
            // which rows match.
            Where($"Licence = {(int)LicenseType.Full} AND Removed = 0 AND EnrollementState = {(int)EnrollementState.Enrolled}");

            // Reaches fields through the same join table that CustomFieldMap uses for
            // GroupsGranted. The Where keeps only grants to the group whose Name equals
            // GroupManual.ROOT_GROUP (the all-devices group; Id and Name are wp_group's columns),
            // and a device's fields are read by a select of their own when first used, so a
            // device with several fields is listed once. The root group heads every device's
            // group chain, so it is the device's GroupLevel1 and the key refers to that level
            // alone (a collection key is one property, matched on all its columns), read as 0 for
            // a device in no group, since a null key cannot be resolved.
            Map(x => x.GroupLevel1Key).Formula("COALESCE(GroupLevel1_Id, 0)");
            HasManyToMany(x => x.CustomFields)
                .Table("wp_custom_field_groups_granted")
                .PropertyRef("GroupLevel1Key")
                .ParentKeyColumns.Add("group_manual_id")
                .Where($"group_manual_id  IN (SELECT rg.Id FROM wp_group rg WHERE rg.Name = '{GroupManual.ROOT_GROUP}')")
                .ChildKeyColumns.Add("custom_field_id")
                .Fetch.Select();
        }
    }
}
