/*
 * Exposes BIOS fields as report columns through NHibernate projections. InitializeProperties
 * registers seven fields keyed by rootPoco member expressions. GetProperty maps each field name to
 * a projection that reads rootPoco when T is BiosPoco and otherwise the alias named by the null
 * local bios. The class overrides no filter method, its sub-builder and join hooks are empty, and
 * Version is the only field cast to AnsiString.
 */
using System;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Type;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderBios : QueryBuilder<BiosPoco>
    {
        /// <summary>
        /// Passes only the session; the base receives null and 0 for its remaining two arguments.
        /// </summary>
        public QueryBuilderBios(ISession session) : base(session, null, 0)
        {
        }

        protected override void InitializeSubBuilders()
        {
        }

        protected override void InitializeProperties()
        {
            // Keys here are member expressions on rootPoco rather than string literals, and every
            // entry passes true as its second argument.
            devicesListProperties.Add(() => rootPoco.AssetTag, new Property(typeof(String), true, "QueryBios_AssetTag"));
            devicesListProperties.Add(() => rootPoco.Date, new Property(typeof(DateTime), true, "QueryBios_Date"));
            devicesListProperties.Add(() => rootPoco.Manufacturer, new Property(typeof(String), true, "QueryBios_Manufacturer"));
            devicesListProperties.Add(() => rootPoco.Model, new Property(typeof(String), true, "QueryBios_Model"));
            devicesListProperties.Add(() => rootPoco.Serial, new Property(typeof(String), true, "QueryBios_Serial"));
            devicesListProperties.Add(() => rootPoco.Type, new Property(typeof(String), true, "QueryBios_Type"));
            devicesListProperties.Add(() => rootPoco.Version, new Property(typeof(String), true, "QueryBios_Version"));
        }

        /// <summary>
        /// Case-sensitive names match the rootPoco members registered above; any other name,
        /// including one that differs only in case, returns null.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection projection = null;
            switch (property)
            {
                case "AssetTag":
                    projection = GetAssetTagProjection<T>();
                    break;
                case "Date":
                    projection = GetDateProjection<T>();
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
                case "Version":
                    projection = GetVersionProjection<T>();
                    break;
            }
            return projection;
        }

        /// <summary>
        /// The bios local is always null; the lambda uses it only to name an alias, so nothing is
        /// dereferenced when this runs.
        /// </summary>
        private IProjection GetAssetTagProjection<T>()
        {
            BiosPoco bios = null;
            if (typeof(T) == typeof(BiosPoco))
            {
                return Projections.Property<T>(x => rootPoco.AssetTag);
            }

            return Projections.Property<T>(x => bios.AssetTag);
        }

        private IProjection GetDateProjection<T>()
        {
            BiosPoco bios = null;
            if (typeof(T) == typeof(BiosPoco))
            {
                return Projections.Property<T>(x => rootPoco.Date);
            }

            return Projections.Property<T>(x => bios.Date);
        }

        private IProjection GetManufacturerProjection<T>()
        {
            BiosPoco bios = null;
            if (typeof(T) == typeof(BiosPoco))
            {
                return Projections.Property<T>(x => rootPoco.Manufacturer);
            }

            return Projections.Property<T>(x => bios.Manufacturer);
        }

        private IProjection GetModelProjection<T>()
        {
            BiosPoco bios = null;
            if (typeof(T) == typeof(BiosPoco))
            {
                return Projections.Property<T>(x => rootPoco.Model);
            }

            return Projections.Property<T>(x => bios.Model);
        }

        private IProjection GetSerialProjection<T>()
        {
            BiosPoco bios = null;
            if (typeof(T) == typeof(BiosPoco))
            {
                return Projections.Property<T>(x => rootPoco.Serial);
            }

            return Projections.Property<T>(x => bios.Serial);
        }

        private IProjection GetTypeProjection<T>()
        {
            BiosPoco bios = null;
            if (typeof(T) == typeof(BiosPoco))
            {
                return Projections.Property<T>(x => rootPoco.Type);
            }

            return Projections.Property<T>(x => bios.Type);
        }

        /// <summary>
        /// Both branches wrap the column in a cast to AnsiString, so Version reaches the query as a
        /// non-Unicode string while the other six fields keep their mapped types.
        /// </summary>
        private IProjection GetVersionProjection<T>()
        {
            BiosPoco bios = null;
            if (typeof(T) == typeof(BiosPoco))
            {
                return Projections.Cast(NHibernateUtil.AnsiString, Projections.Property<T>(x => rootPoco.Version));
            }

            return Projections.Cast(NHibernateUtil.AnsiString, Projections.Property<T>(x => bios.Version));
        }

        /// <summary>
        /// Empty, so no join is added for this builder and forceJoin has no effect.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }
    }
}
