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
            // GroupManual.ROOT_GROUP (the all-devices group), and Fetch.Join loads the fields together with each
            // device.
            HasManyToMany(x => x.CustomFields)
                .Table("wp_custom_field_groups_granted")
                .PropertyRef("GroupLevel1")
                .ParentKeyColumns.Add("group_manual_id")
                .PropertyRef("GroupLevel2")
                .ParentKeyColumns.Add("group_manual_id")
                .PropertyRef("GroupLevel3")
                .ParentKeyColumns.Add("group_manual_id")
                .PropertyRef("GroupLevel4")
                .ParentKeyColumns.Add("group_manual_id")
                .PropertyRef("GroupLevel5")
                .ParentKeyColumns.Add("group_manual_id")
                .PropertyRef("GroupLevel6")
                .ParentKeyColumns.Add("group_manual_id")
                .PropertyRef("GroupLevel7")
                .Where($"group_manual_id  IN (SELECT rg.Id FROM wp_group_manual rg WHERE rg.Name = '{GroupManual.ROOT_GROUP}')")
                .ChildKeyColumns.Add("custom_field_id")
                .ChildPropertyRef("Id")
                .Fetch.Join();
        }
    }
}
