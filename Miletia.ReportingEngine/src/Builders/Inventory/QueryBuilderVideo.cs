/*
 * Turns video card field names into NHibernate projections for report queries. GetProperty maps a
 * name to one of six private methods; each returns a property of the root entity when
 * CardVideoPoco is the query root, or of the alias named video otherwise. No device-list columns
 * are registered and no joins are added, so the caller owns the join that makes the video alias
 * valid.
 */
using NHibernate;
using NHibernate.Criterion;
using System.Linq.Expressions;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Card;

namespace Miletia.ReportingEngine.Builders.Inventory
{
    /// <summary>
    /// Maps video card report fields to projections.
    /// </summary>
    public class QueryBuilderVideo : QueryBuilder<CardVideoPoco>
    {

        /// <summary>
        /// The null and 0 passed to the base are fixed for every instance.
        /// </summary>
        public QueryBuilderVideo(ISession session) : base(session, null, 0)
        {
        }

        protected override void InitializeSubBuilders()
        {
        }

        /// <summary>
        /// Registers no properties; fields are reachable only by name through GetProperty.
        /// </summary>
        protected override void InitializeProperties()
        {
        }

        /// <summary>
        /// Unknown property names return null.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            // Any name outside the six labels, a null name included, leaves this null, and it is
            // returned as is.
            IProjection projection = null;
            // Matching is exact and case-sensitive: "MemoryQuantity" resolves, while "Memory" or
            // "memoryquantity" does not.
            switch (property)
            {
                case "Chipset":
                    projection = GetChipsetProjection<T>();
                    break;
                case "Manufacturer":
                    projection = GetManufacturerProjection<T>();
                    break;
                case "MemoryQuantity":
                    projection = GetMemoryQuantityProjection<T>();
                    break;
                case "Model":
                    projection = GetModelProjection<T>();
                    break;
                case "Resolution":
                    projection = GetResolutionProjection<T>();
                    break;
                case "Serial":
                    projection = GetSerialProjection<T>();
                    break;
            }
            return projection;
        }

        /// <summary>
        /// Each projection reads rootPoco when CardVideoPoco is the root, otherwise the video
        /// alias, which the caller must join.
        /// </summary>
        private IProjection GetChipsetProjection<T>()
        {
            // The variable's name, not its null value, becomes the alias in the expression, giving
            // the path video.Chipset; renaming the local renames the alias in the generated path.
            CardVideoPoco video = null;
            // This is an exact match on the root type, so a subclass of CardVideoPoco as T goes to
            // the alias branch instead.
            if (typeof(T) == typeof(CardVideoPoco))
            {
                return Projections.Property<T>(x => rootPoco.Chipset);
            }

            // Example: a query rooted at a device entity with the card joined as video gets
            // video.Chipset here. If the join used another alias name, this path would not
            // resolve.
            return Projections.Property<T>(x => video.Chipset);
        }


        private IProjection GetManufacturerProjection<T>()
        {
            CardVideoPoco video = null;
            if (typeof(T) == typeof(CardVideoPoco))
            {
                return Projections.Property<T>(x => rootPoco.Manufacturer);
            }

            return Projections.Property<T>(x => video.Manufacturer);
        }

        private IProjection GetMemoryQuantityProjection<T>()
        {
            CardVideoPoco video = null;
            if (typeof(T) == typeof(CardVideoPoco))
            {
                // Returned uncast, so the column keeps the type its mapping gives it.
                return Projections.Property<T>(x => rootPoco.MemoryQuantity);
            }

            return Projections.Property<T>(x => video.MemoryQuantity);
        }

        private IProjection GetModelProjection<T>()
        {
            CardVideoPoco video = null;
            if (typeof(T) == typeof(CardVideoPoco))
            {
                return Projections.Property<T>(x => rootPoco.Model);
            }

            return Projections.Property<T>(x => video.Model);
        }

        private IProjection GetResolutionProjection<T>()
        {
            CardVideoPoco video = null;
            if (typeof(T) == typeof(CardVideoPoco))
            {
                return Projections.Property<T>(x => rootPoco.Resolution);
            }

            return Projections.Property<T>(x => video.Resolution);
        }

        private IProjection GetSerialProjection<T>()
        {
            CardVideoPoco video = null;
            if (typeof(T) == typeof(CardVideoPoco))
            {
                return Projections.Property<T>(x => rootPoco.Serial);
            }

            return Projections.Property<T>(x => video.Serial);
        }

        /// <summary>
        /// Adds no joins; the video alias must already exist in the query.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }
    }
}
