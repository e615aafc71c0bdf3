/*
 * Maps device administrator accounts onto wp_device_administrator, each tied to an agent group
 * view.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Identity.ReadOnly;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.Dao.Mapping.Inventory
{
    internal sealed class DeviceAdministratorMap : ClassMap<DeviceAdministratorPoco>
    {
        private const string suffixe = "device_administrator";

        public DeviceAdministratorMap()
        {
            Table("wp_device_administrator");

            Id(x => x.Id);
            Map(x => x.Name);
            Map(x => x.Description);
            SchemaUtils.CustomDateTime(Map(x => x.LastLogin));
            Map(x => x.FullName);
            Map(x => x.Membership);
            Map(x => x.Status);
            // No column is named here, so the column name comes from the mapping conventions. With
            // no cascade set, saving an administrator does not save the group view.
            References(x => x.AgentGroupView);
        }
    }
}
