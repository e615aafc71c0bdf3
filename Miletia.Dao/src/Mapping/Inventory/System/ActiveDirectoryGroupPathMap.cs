/*
 * Maps Active Directory device-group paths to wp_ad_devicegroup, with a flag telling whether the
 * agent's group is up to date.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.Dao.Mapping.Inventory.System
{
    internal sealed class ActiveDirectoryGroupPathMap :
        ClassMap<ActiveDirectoryGroupPathPoco>
    {
        private const string suffixe = "ad_devicegroup";

        public ActiveDirectoryGroupPathMap()
        {
            Table("wp_ad_devicegroup");

            // Assigned means NHibernate generates no key, so callers must set Id before saving.
            Id(x => x.Id).GeneratedBy.Assigned();

            Map(p => p.Path);
            Map(p => p.AgentGroupUpToDate);
        }
    }
}
