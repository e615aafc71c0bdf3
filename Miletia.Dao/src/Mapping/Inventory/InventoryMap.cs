/*
 * Maps the root InventoryPoco entity to wp_inventory and ties one machine's parts to it. Single
 * parts (Computer, OperatingSystem, Bios, PathAD, MotherBoard) are many-to-one references held by
 * foreign keys on wp_inventory. Repeated parts are one-to-many collections keyed by inventory_Id
 * on the child tables. Every association cascades, so saving or deleting an inventory carries
 * through to its parts.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.Dao.Mapping.Inventory
{
    internal sealed class InventoryMap : ClassMap<InventoryPoco>
    {
        // ReSharper disable once InconsistentNaming
        internal const string suffixe = "inventory";

        public InventoryMap()
        {
            // Entities and collections marked read-write cached are kept in NHibernate's
            // second-level cache only when the session factory has one enabled.
            Cache.ReadWrite();
            Table("wp_inventory");
            Id(x => x.Id);

            //Cascade all et pas de LazyLoad
            References(o => o.Computer).Column("Computer_Id").Cascade.All().Not.LazyLoad();
            // Computer and OperatingSystem are fetched together with the inventory, so they stay
            // usable after the session closes.
            References(o => o.OperatingSystem).Column("OperatingSystem_Id").Cascade.All().Not.LazyLoad();

            //Cascade all et laisse le LazyLoad
            References(o => o.Bios).Column("Bios_Id").Cascade.All().LazyLoad();
            References(o => o.PathAD).Column("AD_Id").Cascade.All().LazyLoad();
            // These three load as proxies on first access, which needs the session still open.
            References(o => o.MotherBoard).Column("MotherBoard_Id").Cascade.All().LazyLoad();

            
            // AllDeleteOrphan deletes a child row once it is removed from the collection.
            // Not.KeyNullable makes NHibernate write inventory_Id in the child insert itself, so
            // that column can be NOT NULL.
            HasMany(l => l.Processors).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.Memories).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.Disks).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.Partitions).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.Cdroms).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.Controllers).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.Sounds).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            // Videos keeps a nullable key, so a video row may be inserted first and get its
            // inventory_Id in a later update.
            HasMany(l => l.Videos).KeyColumn("inventory_Id").Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.Monitors).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.Keyboards).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.PointOfServices).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.Pointings).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.Printers).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.Connectors).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.Qfes).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.ApplicationsInstalled).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            HasMany(l => l.Services).KeyColumn("inventory_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad().Cache.ReadWrite();
            // wp_network also holds the agent's own networks, which have no inventory_Id, so this
            // key stays nullable.
            HasMany(l => l.Networks).KeyColumn("inventory_Id").Cascade.AllDeleteOrphan().LazyLoad();
        }

    }
}
