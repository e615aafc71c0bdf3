/*
 * Maps a second entity onto wp_system_application_installed, the table ApplicationInstalledMap
 * writes. It reads only publisher, name, version and the inventory_Id link. ReadOnly makes the
 * class immutable, so NHibernate does not update these rows.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.ReadOnly;

namespace Miletia.Dao.Mapping.Inventory.ReadOnly
{
	internal sealed class ApplicationDataReadOnlyMap : ClassMap<ApplicationDataReadOnlyPoco>
	{
		public ApplicationDataReadOnlyMap()
		{
			Cache.ReadWrite();
			ReadOnly();
			Table("wp_system_application_installed");

			Id(x => x.Id);
			Map(p => p.Publisher);
			Map(p => p.Name);
			Map(p => p.Version);
			Map(p => p.InventoryId).Column("inventory_Id");
		}
	}
}
