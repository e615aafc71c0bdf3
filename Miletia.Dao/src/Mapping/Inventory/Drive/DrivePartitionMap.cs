/*
 * Maps two drive subclasses, partitions and disks, each to its own table. A partition records
 * DiskIndex and a disk stores its own Index in a column also named DiskIndex. So both tables share
 * that column name, while the partition's own Index is kept in PartitionIndex. The index and
 * system-flag columns are nullable, so inventory rows may lack them.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.Drive;

namespace Miletia.Dao.Mapping.Inventory.Drive
{
    internal sealed class DrivePartitionMap : SubclassMap<DrivePartitionPoco>
    {
        private const string suffixe = "drive_partition";

        public DrivePartitionMap()
        {
            Table("wp_drive_partition");
            Map(p => p.Letter);
            Map(p => p.Type).Column("PartitionType");
            Map(p => p.FileSystem);
            Map(p => p.VolumeName);
            Map(p => p.Size);
            Map(p => p.Free);
            // Not nullable and written through NHibernate's int type, with -1 formatted into the
            // schema default. Rows inserted without a value get -1 rather than failing the NOT
            // NULL rule.
            Map(p => p.ProtectionStatus)
                .Not.Nullable()
                .CustomType(typeof(int))
                .Default(string.Format("{0}", -1));
            // Nullable, with null passed as its default, so a partition row may omit the disk it
            // belongs to.
            Map(x => x.DiskIndex)
                .Nullable()
                .Default((string)null);
            // The partition's Index lives in PartitionIndex, leaving DiskIndex to the parent
            // disk's number.
            Map(x => x.Index)
                .Column("PartitionIndex")
                .Nullable()
                .Default((string)null);
            Map(x => x.SystemPartition)
                .Column("SystemPartition")
                .Nullable()
                .Default((string)null);
        }
    }

    /// <summary>
    /// Maps the disk subclass to wp_drive_disk, with size, free space, name, type, version, status,
    /// interface type and index.
    /// </summary>
    internal sealed class DriveDiskMap : SubclassMap<DriveDiskPoco>
    {
        private const string suffixe = "drive_disk";

        public DriveDiskMap()
        {
            Table("wp_drive_disk");
            Map(p => p.Size);
            Map(p => p.Free);
            Map(p => p.Name);
            Map(p => p.Description);
            Map(p => p.Type).Column("DiskType");
            Map(p => p.Version);
            Map(p => p.Status);
            // The disk's Index is stored under DiskIndex, the same column name partitions use to
            // point at their disk.
            Map(p => p.Index)
                .Column("DiskIndex")
                .Nullable()
                .Default((string)null);
            Map(p => p.InterfaceType);
        }
    }
}
