/*
 * Maps running applications to wp_system_application_running, where only the Id is mapped and no
 * other property has a column.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.Dao.Mapping.Inventory.System
{
    internal sealed class ApplicationRunningMap : ClassMap<ApplicationRunningPoco>
    {
        private const string suffixe = "system_application_running";

        public ApplicationRunningMap()
        {
            Table("wp_system_application_running");

            this.Id(x => x.Id);
        }
    }
}
