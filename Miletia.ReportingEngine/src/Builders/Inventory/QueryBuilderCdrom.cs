/*
 * Turns optical drive field names into NHibernate projections for report queries. GetProperty maps
 * a name to one of eight private methods, and each method picks its source by the query's root
 * type: the root entity itself, or a joined alias taken from a local variable's name. Nothing is
 * registered as a device-list column and no joins are added. A query rooted at another entity
 * works only if the caller has already joined the drive entity under that alias.
 */
using NHibernate;
using NHibernate.Criterion;
using System.Linq.Expressions;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Drive;

namespace Miletia.ReportingEngine.Builders.Inventory
{
    /// <summary>
    /// Maps optical drive report fields to projections.
    /// </summary>
    public class QueryBuilderCdrom : QueryBuilder<DriveCdromPoco>
    {
        /// <summary>
        /// Only the session varies per instance; the class declares no fields of its own.
        /// </summary>
        public QueryBuilderCdrom(ISession session) : base(session, null, 0)
        {
        }

        protected override void InitializeSubBuilders()
        {
        }

        /// <summary>
        /// Registers no properties, so these fields are reachable only by name through GetProperty.
        /// </summary>
        protected override void InitializeProperties()
        {
        }
        /// <summary>
        /// Unknown property names return null.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            // Stays null for any name that no case matches, a null name included, because a switch
            // on null matches none of these labels.
            IProjection projection = null;
            // Labels compare ordinally and case-sensitively: "RevisionLevel" resolves, while
            // "revisionlevel" returns null.
            switch (property)
            {
                case "Caption":
                    projection = GetCaptionProjection<T>();
                    break;
                case "Description":
                    projection = GetDescriptionProjection<T>();
                    break;
                case "Manufacturer":
                    projection = GetManufacturerProjection<T>();
                    break;
                case "MediaType":
                    projection = GetMediaTypeProjection<T>();
                    break;
                case "Model":
                    projection = GetModelProjection<T>();
                    break;
                case "RevisionLevel":
                    projection = GetRevisionLevelProjection<T>();
                    break;
                case "Serial":
                    projection = GetSerialProjection<T>();
                    break;
                case "Size":
                    projection = GetSizeProjection<T>();
                    break;
            }
            return projection;
        }

        /// <summary>
        /// Every projection below reads from rootPoco when DriveCdromPoco is the query root,
        /// otherwise from the cdrom alias, which the caller must join.
        /// </summary>
        private IProjection GetCaptionProjection<T>()
        {
            // Only the variable's name is used: QueryOver reads it from the expression tree as the
            // alias, so the path becomes cdrom.Caption and the null value is never dereferenced.
            // Renaming it renames the alias the caller must join under.
            DriveCdromPoco cdrom = null;
            // This is an exact type test, so a T that merely derives from DriveCdromPoco fails it
            // and takes the alias path.
            if (typeof(T) == typeof(DriveCdromPoco))
            {
                return Projections.Property<T>(x => rootPoco.Caption);
            }

            // Example: with a device entity as root and the drive joined as cdrom, this projects
            // cdrom.Caption. Without that join, NHibernate cannot resolve the cdrom alias when the
            // query runs.
            return Projections.Property<T>(x => cdrom.Caption);
        }

        private IProjection GetDescriptionProjection<T>()
        {
            DriveCdromPoco cdrom = null;
            if (typeof(T) == typeof(DriveCdromPoco))
            {
                return Projections.Property<T>(x => rootPoco.Description);
            }

            return Projections.Property<T>(x => cdrom.Description);
        }

        private IProjection GetManufacturerProjection<T>()
        {
            DriveCdromPoco cdrom = null;
            if (typeof(T) == typeof(DriveCdromPoco))
            {
                return Projections.Property<T>(x => rootPoco.Manufacturer);
            }

            return Projections.Property<T>(x => cdrom.Manufacturer);
        }

        private IProjection GetMediaTypeProjection<T>()
        {
            DriveCdromPoco cdrom = null;
            if (typeof(T) == typeof(DriveCdromPoco))
            {
                return Projections.Property<T>(x => rootPoco.MediaType);
            }

            return Projections.Property<T>(x => cdrom.MediaType);
        }

        private IProjection GetModelProjection<T>()
        {
            DriveCdromPoco cdrom = null;
            if (typeof(T) == typeof(DriveCdromPoco))
            {
                return Projections.Property<T>(x => rootPoco.Model);
            }

            return Projections.Property<T>(x => cdrom.Model);
        }

        private IProjection GetRevisionLevelProjection<T>()
        {
            DriveCdromPoco cdrom = null;
            if (typeof(T) == typeof(DriveCdromPoco))
            {
                return Projections.Property<T>(x => rootPoco.RevisionLevel);
            }

            return Projections.Property<T>(x => cdrom.RevisionLevel);
        }

        private IProjection GetSerialProjection<T>()
        {
            DriveCdromPoco cdrom = null;
            if (typeof(T) == typeof(DriveCdromPoco))
            {
                return Projections.Property<T>(x => rootPoco.Serial);
            }

            return Projections.Property<T>(x => cdrom.Serial);
        }

        private IProjection GetSizeProjection<T>()
        {
            DriveCdromPoco cdrom = null;
            // Same root-or-alias choice as the other methods; Size gets no cast, so its SQL type
            // is whatever the mapping declares.
            if (typeof(T) == typeof(DriveCdromPoco))
            {
                return Projections.Property<T>(x => rootPoco.Size);
            }

            return Projections.Property<T>(x => cdrom.Size);
        }

        /// <summary>
        /// Adds no joins; the cdrom alias must already be joined by the calling query.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }
    }
}
