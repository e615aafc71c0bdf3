/*
 * Maps DriveCdromPoco as a joined subclass in table wp_drive_cdrom, with five plain columns, each
 * named after its property and typed by NHibernate's defaults.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.Drive;

namespace Miletia.Dao.Mapping.Inventory.Drive
{
    // ReSharper disable once InconsistentNaming
    internal sealed class DriveCdromMap : SubclassMap<DriveCdromPoco>
    {
        private const string suffixe = "drive_cdrom";
        public DriveCdromMap()
        {
            Table("wp_drive_cdrom");

            Map(p => p.Caption);
            Map(p => p.Description);
            Map(p => p.RevisionLevel);
            Map(p => p.MediaType);
            Map(p => p.Size);
        }
    }
}
