 /*
  * Builds NHibernate projections and joins for the storage part of an inventory report: disks and
  * partitions. Totals such as disk count, total disk size and partition free space are correlated
  * scalar subqueries keyed on the inventory Id, so they need no join. The "Disks.*" and
  * "Partitions.*" column lists instead read through aliases named disk and partition, which are
  * created only when AddJoinAlias receives "Disks" or "Partitions". Each subquery is inlined on
  * MySQL and otherwise registered as a named SQL function. Requesting a column list also replaces
  * the builder's Transformer, which decides the shape of the result rows.
  */
 using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using System.Linq.Expressions;
using Miletia.Dao.Dialect;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.ReportingEngine;

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderStorage : QueryBuilder<InventoryPoco>
    {
        #region Habilitation Statements

        /// <summary>
        /// Subquery templates in which {0} becomes the inventory Id reference. For an inventory
        /// with no disks or partitions, count(*) yields 0, but SUM over no rows yields SQL NULL, so
        /// the size totals come back null rather than zero.
        /// </summary>
        private const string DisksCount = "SELECT count(*) FROM wp_drive_disk disk_ WHERE disk_.inventory_Id = {0}";
        private const string DisksTotalSize = "SELECT sum(disk_.Size) FROM wp_drive_disk disk_ WHERE disk_.inventory_Id = {0}";
        private const string PartitionsCount = "SELECT count(*) FROM wp_drive_partition partition_ WHERE partition_.inventory_Id = {0}";
        private const string PartitionsTotalSize = "SELECT sum(partition_.Size) FROM wp_drive_partition partition_ WHERE partition_.inventory_Id = {0}";
        private const string PartitionsFreeSize = "SELECT sum(partition_.Free) FROM wp_drive_partition partition_ WHERE partition_.inventory_Id = {0}";

        #endregion

        #region Constructors & Initialization

        public QueryBuilderStorage(ISession session) : base(session)
        {}

        /// <summary>
        /// Both sub-builders are marked as collections. Their keys are the prefixes of dotted names
        /// such as "Disks.Count" and the alias names handled by AddJoinAlias.
        /// </summary>
        protected override void InitializeSubBuilders()
        {
            this.SubBuilders.Add("Disks", new QueryBuilderDisk(this.Session) { IsCollection = true });
            this.SubBuilders.Add("Partitions", new QueryBuilderPartition(this.Session) { IsCollection = true });
        }

        /// <summary>
        /// Dotted names refer to a sub-builder collection, while undotted totals such as
        /// DisksTotalSize are computed by subquery. Counts and sums are flagged IsCounter; the "*"
        /// entries have no type because they expand into column lists.
        /// </summary>
        protected override void InitializeProperties()
        {
            this.devicesListProperties.Add((() => "Disks.*"), new Property(null, false, "QueryStorage_Disks"));
            this.devicesListProperties.Add((() => "Disks.Count"), new Property(typeof(int), true, "QueryStorage_DisksCount") { IsCounter = true });
            this.devicesListProperties.Add((() => "Disks.Status"), new Property(typeof(string), true, "QueryStorage_DisksStatus"));
            this.devicesListProperties.Add((() => "DisksTotalSize"), new Property(typeof(long), true, "QueryStorage_DisksTotalSize") { IsCounter = true });
            this.devicesListProperties.Add((() => "Partitions.Count"), new Property(typeof(int), true, "QueryStorage_PartitionsCount") { IsCounter = true });
            this.devicesListProperties.Add((() => "Partitions.*"), new Property(null, false, "QueryStorage_Partitions"));
            this.devicesListProperties.Add((() => "Partitions.Freespace"), new Property(typeof(long), true, "QueryStorage_PartitionsFreespace"));
            this.devicesListProperties.Add((() => "PartitionsFreeSize"), new Property(typeof(long), true, "QueryStorage_PartitionsFreeSize") { IsCounter = true });
            this.devicesListProperties.Add((() => "PartitionsTotalSize"), new Property(typeof(long), true, "QueryStorage_PartitionsTotalSize") { IsCounter = true });
        }

        #endregion

        #region Initialization helpers

        /// <summary>
        /// Names without a case return null. "Disks.Status" and "Partitions.Freespace" are
        /// registered but not handled here, so this method returns null for them.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection projection = null;

            switch (property)
            {
                case "Disks.*":
                    projection = GetDisksDataProjection<T>();
                    break;

                case "Disks.Count":
                    projection = GetDisksQuantityProjection<T>();
                    break;

                case "DisksTotalSize":
                    projection = GetDisksTotalSizeProjection<T>();
                    break;

                case "Partitions.Count":
                    projection = GetPartitionsQuantityProjection<T>();
                    break;

                case "Partitions.*":
                    projection = GetPartitionsDataProjection<T>();
                    break;

                case "PartitionsTotalSize":
                    projection = GetPartitionsTotalSizeProjection<T>();
                    break;

                case "PartitionsFreeSize":
                    projection = GetPartitionsFreeSizeProjection<T>();
                    break;
            }

            return projection;
        }

        /// <summary>
        /// Reads through the alias disk, which only JoinDisks creates, so the Disks join must be in
        /// the query. Setting Transformer makes the result rows DriveDiskPoco, filled from the
        /// column aliases.
        /// </summary>
        private IProjection GetDisksDataProjection<T>()
        {
            DriveDiskPoco disk = null;
            Transformer = new Transformer<DriveDiskPoco>();

            return Projections.ProjectionList()
                .Add(Projections.Property(() => disk.Id), "Id")
                .Add(Projections.Property(() => disk.Model), "Model")
                .Add(Projections.Property(() => disk.Size), "Size")
                .Add(Projections.Property(() => disk.Status), "Status")
                .Add(Projections.Property(() => disk.Description), "Description")
                .Add(Projections.Property(() => disk.Manufacturer), "Manufacturer")
                .Add(Projections.Property(() => disk.Serial), "Serial")
                .Add(Projections.Property(() => disk.Name), "Name")
                .Add(Projections.Property(() => disk.Type), "Type")
                .Add(Projections.Property(() => disk.Version), "Version");
        }

        /// <summary>
        /// Same structure as the other four subquery helpers: choose the Id source from the root
        /// type, build either the inlined MySQL text or a named function, then wrap it as a typed
        /// projection.
        /// </summary>
        private IProjection GetDisksQuantityProjection<T>()
        {
            InventoryPoco inventory = null;
            IProjection[] param;

            // A query rooted at InventoryPoco reads rootPoco.Id; any other root needs an alias
            // named inventory.
            if (typeof(T) == typeof(InventoryPoco))
            {
                param = new IProjection[]
                {
                Projections.Property(() => rootPoco.Id)
                };
            }
            else
            {
                param = new IProjection[]
                {
                    Projections.Property(() => inventory.Id)
                };
            }

            // On MySQL, string.Format(DisksCount, "?1") gives "(SELECT count(*) FROM wp_drive_disk
            // disk_ WHERE disk_.inventory_Id = ?1)", and ?1 takes the Id projection in param.
            // Elsewhere the body uses @InventoryId and is registered under the name DisksCount.
            string function = DialectExtensions.IsMySqlDialect ? "(" + string.Format(DisksCount, "?1") + ")" : CreateSqlFunction("DisksCount", typeof(int), string.Format(DisksCount, "@InventoryId"), new string[] { "@InventoryId varchar(max)" });

            return CreateSqlFunction(function, typeof(int), param);
        }

        /// <summary>
        /// The result type is long, not int, because it sums disk sizes instead of counting rows.
        /// </summary>
        private IProjection GetDisksTotalSizeProjection<T>()
        {
            InventoryPoco inventory = null;
            IProjection[] param;

            if (typeof(T) == typeof(InventoryPoco))
            {
                param = new IProjection[]
                {
                Projections.Property(() => rootPoco.Id)
                };
            }
            else
            {
                param = new IProjection[]
                {
                    Projections.Property(() => inventory.Id)
                };
            }

            // The function name DisksTotalSize is distinct from the other registered names, so
            // each subquery gets its own SQL function.
            string function = DialectExtensions.IsMySqlDialect ? "(" + string.Format(DisksTotalSize, "?1") + ")" : CreateSqlFunction("DisksTotalSize", typeof(long), string.Format(DisksTotalSize, "@InventoryId"), new string[] { "@InventoryId varchar(max)" });

            return CreateSqlFunction(function, typeof(long), param);
        }

        private IProjection GetPartitionsQuantityProjection<T>()
        {
            InventoryPoco inventory = null;
            IProjection[] param;

            if (typeof(T) == typeof(InventoryPoco))
            {
                param = new IProjection[]
                {
                Projections.Property(() => rootPoco.Id)
                };
            }
            else
            {
                param = new IProjection[]
                {
                    Projections.Property(() => inventory.Id)
                };
            }

            string function = DialectExtensions.IsMySqlDialect ? "(" + string.Format(PartitionsCount, "?1") + ")" : CreateSqlFunction("PartitionsCount", typeof(int), string.Format(PartitionsCount, "@InventoryId"), new string[] { "@InventoryId varchar(max)" });

            return CreateSqlFunction(function, typeof(int), param);
        }

        /// <summary>
        /// Reads through the alias partition, created by JoinPartitions, and switches Transformer
        /// to DrivePartitionPoco. If both column lists are requested, the Transformer assigned last
        /// wins.
        /// </summary>
        private IProjection GetPartitionsDataProjection<T>()
        {
            DrivePartitionPoco partition = null;
            Transformer = new Transformer<DrivePartitionPoco>();

            return Projections.ProjectionList()
                .Add(Projections.Property(() => partition.Id), "Id")
                .Add(Projections.Property(() => partition.VolumeName), "VolumeName")
                .Add(Projections.Property(() => partition.Size), "Size")
                .Add(Projections.Property(() => partition.Free), "Free")
                .Add(Projections.Property(() => partition.Letter), "Letter")
                .Add(Projections.Property(() => partition.FileSystem), "FileSystem")
                .Add(Projections.Property(() => partition.Type), "Type")
                .Add(Projections.Property(() => partition.Manufacturer), "Manufacturer")
                .Add(Projections.Property(() => partition.Model), "Model")
                .Add(Projections.Property(() => partition.Serial), "Serial");
        }

        private IProjection GetPartitionsTotalSizeProjection<T>()
        {
            InventoryPoco inventory = null;
            IProjection[] param;

            if (typeof(T) == typeof(InventoryPoco))
            {
                param = new IProjection[]
                {
                Projections.Property(() => rootPoco.Id)
                };
            }
            else
            {
                param = new IProjection[]
                {
                    Projections.Property(() => inventory.Id)
                };
            }

            // Same inline-or-register choice as the disk helpers, with the sum of partition_.Size
            // as the body.
            string function = DialectExtensions.IsMySqlDialect ? "(" + string.Format(PartitionsTotalSize, "?1") + ")" : CreateSqlFunction("PartitionsTotalSize", typeof(long), string.Format(PartitionsTotalSize, "@InventoryId"), new string[] { "@InventoryId varchar(max)" });

            return CreateSqlFunction(function, typeof(long), param);
        }

        /// <summary>
        /// Sums partition_.Free across all of the inventory's partitions; an inventory with no
        /// partitions gives NULL.
        /// </summary>
        private IProjection GetPartitionsFreeSizeProjection<T>()
        {
            InventoryPoco inventory = null;
            IProjection[] param;

            if (typeof(T) == typeof(InventoryPoco))
            {
                param = new IProjection[]
                {
                Projections.Property(() => rootPoco.Id)
                };
            }
            else
            {
                param = new IProjection[]
                {
                    Projections.Property(() => inventory.Id)
                };
            }

            string function = DialectExtensions.IsMySqlDialect ? "(" + string.Format(PartitionsFreeSize, "?1") + ")" : CreateSqlFunction("PartitionsFreeSize", typeof(long), string.Format(PartitionsFreeSize, "@InventoryId"), new string[] { "@InventoryId varchar(max)" });

            return CreateSqlFunction(function, typeof(long), param);
        }

        /// <summary>
        /// Chooses the join by alias name. forceJoin is not read, and any other alias adds no join.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
            switch(alias)
            {
                case "Disks":
                    JoinDisks(query);
                    break;

                case "Partitions":
                    JoinPartitions(query);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// The left outer join keeps inventories that have no disks, with null disk columns, and
        /// otherwise yields one row per disk. The alias must be named disk to match
        /// GetDisksDataProjection. A root of InventoryPoco joins from rootPoco; otherwise the join
        /// starts from an alias named inventory.
        /// </summary>
        private void JoinDisks<T>(IQueryOver<T, T> query) where T : Entity
        {
            InventoryPoco inventory = null;
            DriveDiskPoco disk = null;

            if (typeof(T) == typeof(InventoryPoco))
            {
                query.JoinAlias(() => this.rootPoco.Disks, () => disk, JoinType.LeftOuterJoin);
            }
            else
            {
                query.JoinAlias(() => inventory.Disks, () => disk, JoinType.LeftOuterJoin);
            }

        }

        /// <summary>
        /// Same as JoinDisks, but for partitions. The alias partition must match the one read in
        /// GetPartitionsDataProjection.
        /// </summary>
        private void JoinPartitions<T>(IQueryOver<T, T> query) where T : Entity
        {
            InventoryPoco inventory = null;
            DrivePartitionPoco partition = null;

            if (typeof(T) == typeof(InventoryPoco))
            {
                query.JoinAlias(() => this.rootPoco.Partitions, () => partition, JoinType.LeftOuterJoin);
            }
            else
            {
                query.JoinAlias(() => inventory.Partitions, () => partition, JoinType.LeftOuterJoin);
            }
        }

        #endregion
    }
}
