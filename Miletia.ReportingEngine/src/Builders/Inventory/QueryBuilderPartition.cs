/*
 * Turns drive partition column names into NHibernate projections over DrivePartitionPoco for
 * report queries. GetProperty matches the requested name and delegates to a per-column method.
 * That method projects from the inherited rootPoco when the query root T is DrivePartitionPoco,
 * and through the alias partition for any other root. One column name differs from its property:
 * Freespace is served by the Free property. The initialization and join overrides are empty.
 */
#region

using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Inventory.Drive;

#endregion

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderPartition : QueryBuilder<DrivePartitionPoco>
    {
        #region Constructors

        public QueryBuilderPartition(ISession session)
            : base(session)
        {
        }

        #endregion

        #region Methods

        protected override void InitializeSubBuilders()
        {
        }

        protected override void InitializeProperties()
        {
        }

        /// <summary>
        /// Nine names are handled; an unknown or null name returns null. Example:
        /// GetProperty&lt;DrivePartitionPoco&gt;("Letter") goes to GetLetterProjection and yields
        /// rootPoco.Letter.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection p = null;
            switch (property)
            {
                case "FileSystem":
                    p = GetFileSystemProjection<T>();
                    break;
                // The column is requested as Freespace but reads the entity's Free property, so
                // callers must keep using the name Freespace even though the mapped member is
                // Free.
                case "Freespace":
                    p = GetFreespaceProjection<T>();
                    break;
                case "Letter":
                    p = GetLetterProjection<T>();
                    break;
                case "Manufacturer":
                    p = GetManufacturerProjection<T>();
                    break;
                case "Model":
                    p = GetModelProjection<T>();
                    break;
                case "Serial":
                    p = GetSerialProjection<T>();
                    break;
                case "Size":
                    p = GetSizeProjection<T>();
                    break;
                case "Type":
                    p = GetTypeProjection<T>();
                    break;
                case "VolumeName":
                    p = GetVolumeNameProjection<T>();
                    break;
            }
            return p;
        }

        #endregion

        #region Projections

        private IProjection GetFileSystemProjection<T>()
        {
            // Never dereferenced: NHibernate takes the variable name partition from the expression
            // tree as the alias, as in each projection below.
            DrivePartitionPoco partition = null;

            // Only an exact type match selects rootPoco; any other T, including a subclass, uses
            // the partition alias.
            if (typeof (T) == typeof (DrivePartitionPoco))
                return Projections.Property<T>(x => rootPoco.FileSystem);
            return Projections.Property<T>(x => partition.FileSystem);
        }

        private IProjection GetFreespaceProjection<T>()
        {
            DrivePartitionPoco partition = null;

            // Applies the same root-or-alias rule as the other columns, but to Free rather than to
            // a property named Freespace.
            if (typeof (T) == typeof (DrivePartitionPoco))
                return Projections.Property<T>(x => rootPoco.Free);
            return Projections.Property<T>(x => partition.Free);
        }

        private IProjection GetLetterProjection<T>()
        {
            DrivePartitionPoco partition = null;

            if (typeof (T) == typeof (DrivePartitionPoco))
                return Projections.Property<T>(x => rootPoco.Letter);
            return Projections.Property<T>(x => partition.Letter);
        }

        private IProjection GetManufacturerProjection<T>()
        {
            DrivePartitionPoco partition = null;

            if (typeof (T) == typeof (DrivePartitionPoco))
                return Projections.Property<T>(x => rootPoco.Manufacturer);
            return Projections.Property<T>(x => partition.Manufacturer);
        }

        private IProjection GetModelProjection<T>()
        {
            DrivePartitionPoco partition = null;

            if (typeof (T) == typeof (DrivePartitionPoco))
                return Projections.Property<T>(x => rootPoco.Model);
            return Projections.Property<T>(x => partition.Model);
        }

        private IProjection GetSerialProjection<T>()
        {
            DrivePartitionPoco partition = null;

            if (typeof (T) == typeof (DrivePartitionPoco))
                return Projections.Property<T>(x => rootPoco.Serial);
            return Projections.Property<T>(x => partition.Serial);
        }

        private IProjection GetSizeProjection<T>()
        {
            DrivePartitionPoco partition = null;

            if (typeof (T) == typeof (DrivePartitionPoco))
                return Projections.Property<T>(x => rootPoco.Size);
            return Projections.Property<T>(x => partition.Size);
        }

        /// <summary>
        /// Type here is matched as a column-name string, separate from the typeof(T) check used to
        /// pick root or alias.
        /// </summary>
        private IProjection GetTypeProjection<T>()
        {
            DrivePartitionPoco partition = null;

            if (typeof (T) == typeof (DrivePartitionPoco))
                return Projections.Property<T>(x => rootPoco.Type);
            return Projections.Property<T>(x => partition.Type);
        }

        private IProjection GetVolumeNameProjection<T>()
        {
            DrivePartitionPoco partition = null;

            if (typeof (T) == typeof (DrivePartitionPoco))
                return Projections.Property<T>(x => rootPoco.VolumeName);
            return Projections.Property<T>(x => partition.VolumeName);
        }

        #endregion

        /// <summary>
        /// No join is added, so a query over another root must already define the partition alias
        /// for these projections to resolve.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }
    }
}
