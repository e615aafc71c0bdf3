/*
 * Maps report column names for pointing devices to NHibernate projections over DevicePointingPoco.
 * GetProperty is the single dispatch point: it matches the requested name against seven fixed
 * properties and hands off to one helper per property. Each helper picks between two forms of the
 * same column: through rootPoco when the query's type argument is DevicePointingPoco itself, and
 * through an alias named pointing otherwise. No sub-builders, extra properties or joins are set
 * up, so the overrides for those hooks are empty.
 */
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.ReportingEngine;

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderPointing : QueryBuilder<DevicePointingPoco>
    {
        public QueryBuilderPointing(ISession session) : base(session)
        {
        }

        /// <summary>
        /// This and InitializeProperties are left empty, so this builder contributes no nested
        /// builders and no computed columns; only the fixed names in GetProperty are served.
        /// </summary>
        protected override void InitializeSubBuilders()
        {
        }

        protected override void InitializeProperties()
        {
        }

        /// <summary>
        /// Matching is exact and case-sensitive. A name outside the seven cases falls through the
        /// switch and the method returns null, so callers get no projection rather than an
        /// exception. Example: "Model" yields the Model projection, while "model" yields null.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection projection = null;

            switch (property)
            {
                case "Caption":
                    projection = GetCaptionProjection<T>();
                    break;
                case "Description":
                    projection = GetDescriptionProjection<T>();
                    break;
                case "Interface":
                    projection = GetInterfaceProjection<T>();
                    break;
                case "Manufacturer":
                    projection = GetManufacturerProjection<T>();
                    break;
                case "Model":
                    projection = GetModelProjection<T>();
                    break;
                case "Serial":
                    projection = GetSerialProjection<T>();
                    break;
                case "Type":
                    projection = GetTypeProjection<T>();
                    break;
            }

            return projection;
        }

        /// <summary>
        /// When T is DevicePointingPoco the column is read from rootPoco. For any other T the query
        /// must contain DevicePointingPoco joined under the alias pointing, or NHibernate cannot
        /// resolve the path. The six helpers below repeat this pattern with a different property.
        /// </summary>
        private IProjection GetCaptionProjection<T>()
        {
            // Never assigned: only the variable's name matters. NHibernate takes the alias from
            // the captured variable, so the lambda below resolves to the path pointing.Caption and
            // is parsed rather than run against a null object.
            DevicePointingPoco pointing = null;
            if (typeof(T) == typeof(DevicePointingPoco))
            {
                return Projections.Property<T>(x => rootPoco.Caption);
            }
            return Projections.Property<T>(x => pointing.Caption);
        }

        private IProjection GetDescriptionProjection<T>()
        {
            DevicePointingPoco pointing = null;
            if (typeof(T) == typeof(DevicePointingPoco))
            {
                return Projections.Property<T>(x => rootPoco.Description);
            }
            return Projections.Property<T>(x => pointing.Description);
        }

        private IProjection GetInterfaceProjection<T>()
        {
            DevicePointingPoco pointing = null;
            if (typeof(T) == typeof(DevicePointingPoco))
            {
                return Projections.Property<T>(x => rootPoco.Interface);
            }
            return Projections.Property<T>(x => pointing.Interface);
        }

        private IProjection GetManufacturerProjection<T>()
        {
            DevicePointingPoco pointing = null;
            if (typeof(T) == typeof(DevicePointingPoco))
            {
                return Projections.Property<T>(x => rootPoco.Manufacturer);
            }
            return Projections.Property<T>(x => pointing.Manufacturer);
        }

        private IProjection GetModelProjection<T>()
        {
            DevicePointingPoco pointing = null;
            if (typeof(T) == typeof(DevicePointingPoco))
            {
                return Projections.Property<T>(x => rootPoco.Model);
            }
            return Projections.Property<T>(x => pointing.Model);
        }

        private IProjection GetSerialProjection<T>()
        {
            DevicePointingPoco pointing = null;
            if (typeof(T) == typeof(DevicePointingPoco))
            {
                return Projections.Property<T>(x => rootPoco.Serial);
            }
            return Projections.Property<T>(x => pointing.Serial);
        }

        private IProjection GetTypeProjection<T>()
        {
            DevicePointingPoco pointing = null;
            if (typeof(T) == typeof(DevicePointingPoco))
            {
                return Projections.Property<T>(x => rootPoco.Type);
            }
            return Projections.Property<T>(x => pointing.Type);
        }

        /// <summary>
        /// Left empty, so this builder adds no join of its own. When T is not DevicePointingPoco,
        /// the pointing alias used by the helpers has to exist in the query already.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }
    }
}
